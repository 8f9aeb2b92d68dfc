/*
 * Draws a star's face into a mesh and supplies the noise and sprite textures used for other sky
 * effects. Ball builds one lat-long sheet through Sheet, which uses Frame, Direction, Horizon and
 * OnFace to place each vertex on the side facing an eye at the origin, and calls Shade (through
 * Darkening) for each vertex colour. Spots then lays feathered patches at 1.003 and strokes at
 * 1.0035 of the radius, just above the sheet's 1.002, so the spots sit on top of it. SkyNoise
 * turns integer hashes into smooth repeatable noise, which drives the relief, the spot placement
 * and every texture. SkyTextures maps (u, v) to an intensity clamped to [0, 1].
 */
using System;
using UnityEngine;

namespace ValriNex {
/// <summary>The textured surface of a star: a displaced sheet over the visible side of the ball,
/// shaded darker towards the limb, with dark spots painted on top.</summary>
public static class SkySurface {
	const double TWO_PI = 2.0 * Math.PI;
	const double HALF_PI = Math.PI / 2.0;

	/// <summary>The configured element, with nothing on top.</summary>
	public const int None = 0;
	/// <summary>One smooth disc: the photosphere of a red dwarf, the sea of a flare star.</summary>
	public const int Smooth = 1;
	/// <summary>Convection cells and how they move — the photosphere of every star going.</summary>
	public const int Granules = 2;
	/// <summary>Cellular texture, no limb effects: broth, methane ice, any cloud deck.</summary>
	public const int Cells = 3;

	/// <summary>Longitude across the displaced sheet.</summary>
	public const int Columns = 72;
	/// <summary>Latitude across the displaced sheet.</summary>
	public const int Rows = 36;
	/// <summary>Points round the rim of a painted patch.</summary>
	const int Rim = 14;
	/// <summary>
	/// Number of dashes in each ring drawn by Strokes.
	/// </summary>
	const int StrokeCount = 34;

	/// <summary>How much of the face's brightness survives at a point, given the cosine of the
	/// angle to the viewer: one where the face is square to the eye, falling by the given
	/// strength at the limb.</summary>
	public static double Darkening(double mu, double strength) {
		// Clamping sends points past the horizon to full darkening rather than extrapolating. With
		// strength 0.6: mu 1 gives 1, mu 0.5 gives 1 - 0.6 * (0.4 + 0.15) = 0.67, and mu 0 gives
		// 0.4.
		mu = Math.Max(0.0, Math.Min(1.0, mu));
		return 1.0 - strength * (0.8 * (1.0 - mu) + 0.2 * (1.0 - mu * mu));
	}

	/// <summary>The element lit: its own colour pulled towards white where it faces the viewer,
	/// each channel tinted and darkened towards the limb on its own, so a red element is not
	/// equally bright right across.</summary>
	public static Rgba Shade(Rgba colour, GlowStyle s, double mu, float strength) {
		// Whitening grows with mu, and a negative mu gives none. With Heat 0.5 at mu 1 the colour
		// moves halfway to white.
		float heat = (float)(s.Heat * Math.Max(0, mu));
		Rgba mixed = Rgba.Lerp(colour, new Rgba(1, 1, 1, 1), heat);
		// Red is darkened with three quarters of the strength and blue with one and a quarter
		// (capped at 1), so the limb reddens. With LimbDarkening 0.8 at mu 0, the factors are 0.4
		// for red, 0.2 for green and 0 for blue. Each channel is capped at 1 after tinting, and
		// the alpha is replaced by strength.
		mixed.r = (float)Math.Min(1, Darkening(mu, s.LimbDarkening * 0.75) * s.TintR * mixed.r);
		mixed.g = (float)Math.Min(1, Darkening(mu, s.LimbDarkening) * s.TintG * mixed.g);
		mixed.b = (float)Math.Min(1, Darkening(mu, Math.Min(1, s.LimbDarkening * 1.25)) * s.TintB * mixed.b);
		mixed.a = strength;
		return mixed;
	}

	/// <summary>East and front on the sphere about this pole.</summary>
	public static void Frame(Vec3d pole, out Vec3d east, out Vec3d front) {
		// Front is perpendicular to both the pole and world up. When the pole lies almost along up
		// the cross product vanishes, so world x is used instead.
		front = Vec3d.Cross(pole, new Vec3d(0, 1, 0));
		if (front.Length <= 1e-7) front = Vec3d.Cross(pole, new Vec3d(1, 0, 0));
		front = front.Normalized;
		// East is perpendicular to front and pole, so with a unit pole the three vectors form the
		// frame that Direction expects.
		east = Vec3d.Cross(front, pole).Normalized;
	}

	/// <summary>
	/// Latitude is measured from the equator towards the pole, and longitude from front towards
	/// east. Latitude 0 with longitude 0 gives front, and latitude π/2 gives the pole. The result
	/// is a unit vector when the frame is orthonormal.
	/// </summary>
	public static Vec3d Direction(Vec3d pole, Vec3d east, Vec3d front, double latitude, double longitude) {
		double c = Math.Cos(latitude);
		return pole * Math.Sin(latitude) + (front * Math.Cos(longitude) + east * Math.Sin(longitude)) * c;
	}

	/// <summary>The cosine, measured from the direction to the eye, below which a point on a ball
	/// of this radius is hidden from an eye at the given distance.</summary>
	public static double Horizon(double radius, double distance) {
		// radius / distance is the cosine of the angle at the centre between the eye direction and
		// a tangent point; radius 1 at distance 4 gives 0.25. The 0.9995 cap keeps a small visible
		// cap when the eye is very close, and a distance of zero or less treats the whole
		// hemisphere as visible.
		return distance > 0.0 ? Math.Min(0.9995, radius / distance) : 0.0;
	}

	/// <summary>Where a direction from the centre meets the visible side of the ball, and the
	/// cosine of the angle between the surface there and the line of sight. Directions past the
	/// horizon are pulled onto it.</summary>
	static Vec3d OnFace(Vec3d direction, Vec3d toEye, double radius, double distance, out double mu) {
		double p = Horizon(radius, distance);
		// tz is the cosine between this direction and the direction to the eye.
		double tz = Vec3d.Dot(direction, toEye);
		if (tz >= p) {
			// The surface point is radius * direction, and the vector from it to the eye has
			// length sqrt(d² - 2dr·tz + r²). Its dot with the normal is d·tz - r. With r 1 and d
			// 4, tz 1 gives mu = 3 / 3 = 1, and tz 0.25 gives 0.
			mu = Math.Max(0.0, (distance * tz - radius) / Math.Sqrt(Math.Max(1e-30,
				distance * distance - 2 * distance * radius * tz + radius * radius)));
			return direction;
		}
		mu = 0.0;
		// A hidden direction is moved onto the horizon circle. Its part along toEye is set to p
		// and its sideways part is rescaled to sqrt(1 - p²), so it stays a unit vector, and mu is
		// 0 there.
		return toEye * p + (direction - toEye * tz).Normalized * Math.Sqrt(1 - p * p);
	}

	/// <summary>The photosphere of one star: a sheet just above its radius, carrying the body's
	/// own colour, turning with the surface and made lumpy where the style asks for it.</summary>
	public static void Ball(ISkyMesh face, Vec3d centre, Vec3d pole, double radius,
		GlowStyle s, Rgba colour, double seconds, float strength) {
		if (strength <= 0f || radius <= 0 || s.Surface == None) return;
		// Only the fractional turn is kept, so the angle stays small over long runs. SurfaceTurn
		// 0.01 at 250 seconds gives 2.5 % 1 = 0.5, which is π.
		double phase = TWO_PI * (seconds * s.SurfaceTurn % 1.0);
		// Left null when Lumpy is zero, so Sheet uses the plain size.
		System.Func<double, double, double> swell = null;
		if (s.Lumpy > 0.0) {
			// The relief scales the sheet's radius at each latitude and longitude about the pole.
			swell = delegate(double latitude, double longitude) {
				// Lump lies in [0, 1], so Lumpy 0.05 lifts the sheet by up to 5%.
				return 1 + s.Lumpy * Lump(s.Seed, latitude, longitude, seconds);
			};
		}
		// The sheet is lifted to 1.002 of the radius, and the rotation phase is passed as the
		// longitude offset.
		Sheet(face, centre, pole, radius * 1.002, phase, false,
			delegate(double mu) {
				return Shade(colour, s, mu, strength);
			}, swell);
	}

	/// <summary>A body's relief in [0, 1], from its seed at a direction about its own pole.</summary>
	public static double Lump(int seed, double latitude, double longitude, double seconds) {
		// The angles are turned into a unit vector, so the noise depends on the point rather than
		// on the longitude. This means there is no seam where longitude wraps.
		double a = Math.Cos(latitude), cx = a * Math.Cos(longitude), cz = Math.Sin(latitude), cy = a * Math.Sin(longitude);
		// Time drifts the sample planes slowly, and seed % 31 offsets each body by a whole number.
		double sway = seconds * 0.02 + (seed % 31);
		double raw = (
			SkyNoise.Value(cx * 2.3 + sway, cz * 2.3 + 5.1) +
			SkyNoise.Value(cz * 2.3 + 9.4, cy * 2.3 - sway) +
			SkyNoise.Value(cy * 2.3 - sway + 2.2, cx * 2.3)) / 3.0;
		// Raw values below 0.3 give flat ground. Raw 0.5 gives (0.5 - 0.3) * 2.2 = 0.44, and about
		// 0.755 reaches 1.
		return Math.Max(0.0, Math.Min(1.0, (raw - 0.3) * 2.2));
	}

	/// <summary>Paint a sheet over a sphere of the given size about a pole: a grid of
	/// <see cref="Columns"/> by <see cref="Rows"/>, with quads only where a corner faces the eye,
	/// each vertex shaded by <paramref name="shade"/> on how squarely it faces the eye and scaled
	/// by <paramref name="swell"/> where one is given.</summary>
	public static void Sheet(ISkyMesh face, Vec3d centre, Vec3d pole, double size, double turned,
		bool mirrored, System.Func<double, Rgba> shade, System.Func<double, double, double> swell = null) {
		// The eye is at the origin and centre is relative to it, so the direction from the centre
		// to the eye is -centre.
		Vec3d toEye = (centre * -1.0).Normalized;
		Vec3d east, front;
		Frame(pole, out east, out front);
		double distance = centre.Length;
		double horizon = Horizon(size, distance);
		// Vertex indices of the previous and current column, and whether each row faces the eye.
		int[] p = new int[Rows + 1];
		int[] q = new int[Rows + 1];
		bool[] dp = new bool[Rows + 1], dq = new bool[Rows + 1];
		// Column Columns repeats the position of column 0 with u = 1, so the texture closes across
		// a seam of separate vertices.
		for (int ci = 0; ci <= Columns; ci++) {
			double lon = TWO_PI * ci / Columns + turned;
			// Mirroring flips u and leaves the geometry unchanged.
			float u = mirrored ? 1f - ci / (float)Columns : ci / (float)Columns;
			for (int ri = 0; ri <= Rows; ri++) {
				// Rows run from the south pole at -π/2 to the north pole at +π/2.
				double lat = Math.PI * ri / Rows - HALF_PI;
				Vec3d dir = Direction(pole, east, front, lat, lon);
				// A row counts as facing the eye only when it lies strictly above the horizon.
				dq[ri] = Vec3d.Dot(dir, toEye) > horizon;
				double mu;
				Vec3d pos = OnFace(dir, toEye, size, distance, out mu);
				double radius = size;
				if (swell != null) {
					// The relief longitude leaves out turned, so the relief rides round with the
					// surface. ci % Columns gives the seam column the same relief as column 0.
					double a = lat, b = TWO_PI * (ci % Columns) / Columns;
					if (!dq[ri]) {
						// A vertex pulled onto the horizon takes its relief from where it landed,
						// so the rim follows the lumps in view. The clamp keeps Asin in range
						// despite rounding.
						a = Math.Asin(Math.Max(-1.0, Math.Min(1.0, Vec3d.Dot(pos, pole))));
						b = Math.Atan2(Vec3d.Dot(pos, east), Vec3d.Dot(pos, front)) - turned;
					}
					radius = size * swell(a, b);
				}
				// pos is a unit direction, so scaling it by radius places the vertex at the
				// relief-scaled radius.
				q[ri] = face.Add(centre + pos * radius, u, ri / (float)Rows, shade(mu));
			}
			// A quad is kept when any of its four corners faces the eye. Quads that straddle the
			// horizon are drawn, with their hidden corners folded onto the horizon.
			if (ci > 0) for (int ri = 0; ri < Rows; ri++) {
				if (dp[ri] || dp[ri + 1] || dq[ri] || dq[ri + 1])
					face.Quad(p[ri], p[ri + 1], q[ri], q[ri + 1]);
			}
			// The current column becomes the previous one for the next pass.
			Array.Copy(q, p, q.Length);
			Array.Copy(dq, dp, dq.Length);
		}
	}

	/// <summary>One spot's centre and size, from the style's seed. Every parameter hashes with
	/// its own salt, so the spots do not follow one pattern.</summary>
	public static void SpotPlace(GlowStyle s, int group, double seconds,
		out double latitude, out double longitude, out double size) {
		double hem = SkyNoise.Hash(s.Seed, 500 + group) < 0.5 ? -1 : 1;
		// Mid latitudes, so the darkening is not hidden where a grazing view has thinned it out.
		latitude = hem * (0.09 + 0.5 * SkyNoise.Hash(s.Seed, 520 + group));
		// The rate is 1 at the equator and about 0.94 at latitude 0.59.
		double rate = 1 - 0.2 * Math.Sin(latitude) * Math.Sin(latitude);
		// Longitude turns with the surface, slower towards the poles.
		longitude = TWO_PI * (SkyNoise.Hash(s.Seed, 540 + group) + seconds * s.SurfaceTurn * rate % 1.0);
		// Mostly small, with a few large for real contrast.
		double v = SkyNoise.Hash(s.Seed, 560 + group);
		// Squaring the hash favours small spots. Sizes run from 0.35 to 1.35 of SpotSize, and v =
		// 0.5 gives 0.6.
		size = s.SpotSize * (0.35 + 1.0 * v * v);
	}

	/// <summary>Dark spots scattered over a sheet that has already been painted: each one a dark
	/// patch with a darker pit inside it and a ring of strokes round it. Placement is by the
	/// spot's own longitude, turning under rotation like everything else on the element.</summary>
	public static void Spots(ISkyMesh mesh, Vec3d centre, Vec3d pole, double radius,
		GlowStyle s, Rgba colour, double seconds, float strength) {
		if (strength <= 0f || radius <= 0 || s.Surface == None || s.Spots <= 0) return;
		Vec3d toEye = (centre * -1.0).Normalized;
		Vec3d east, front;
		Frame(pole, out east, out front);
		for (int k = 0; k < s.Spots; k++) {
			double lat, lon, size;
			SpotPlace(s, k, seconds, out lat, out lon, out size);
			// Part j = 0 is the main spot, and parts 1 and 2 are smaller followers.
			for (int j = 0; j < 3; j++) {
				// Followers sit behind the main spot in longitude: about 2.6–3.6 sizes for j = 1
				// and 3.7–4.7 sizes for j = 2.
				double drift = j == 0 ? 0 : size * (1.5 + 1.1 * j + SkyNoise.Hash(s.Seed, 580 + k * 3 + j));
				// Followers shift in latitude by up to one size either way.
				double poleward = lat + (j == 0 ? 0 : size * (SkyNoise.Hash(s.Seed, 600 + k * 3 + j) - 0.5) * 2);
				// Followers are 0.25–0.55 of the main size.
				double patchSize = j == 0 ? size : size * (0.25 + 0.3 * SkyNoise.Hash(s.Seed, 620 + k * 3 + j));
				Vec3d middle = Direction(pole, east, front, poleward, lon - drift);
				// Parts beyond the horizon are skipped before anything is built for them.
				if (Vec3d.Dot(middle, toEye) <= Horizon(radius, centre.Length)) continue;
				double mu;
				OnFace(middle, toEye, radius, centre.Length, out mu);
				// Parts close to the limb are skipped, since mu at or below 0.06 leaves too little
				// to show.
				if (mu <= 0.06) continue;
				// The strength here is 1 because Tone replaces the alpha anyway.
				Rgba lit = Shade(colour, s, mu, 1f);
				float look = strength * (float)SkyShapes.Smooth(0.06, 0.3, mu);
				// The patch and its pit, feathered out over the spot's own width, then a ring of
				// fine strokes round the first spot of each group.
				Patch(mesh, centre, radius, middle, patchSize,
					s.Seed + k * 7 + j, Tone(lit, 0.55f, 0.40f, 0.34f, 0.9f * look));
				// The pit is half the patch's width and darker. It uses a different seed, so its
				// rim wobbles differently from the patch's.
				Patch(mesh, centre, radius, middle, patchSize * 0.5,
					s.Seed + k * 11 + j, Tone(lit, 0.18f, 0.10f, 0.08f, look));
				// Only the main spot of each group gets a ring of strokes.
				if (j == 0)
					Strokes(mesh, centre, radius, middle, patchSize, s.Seed + k * 13,
						Tone(lit, 0.34f, 0.22f, 0.17f, 0.85f * look));
			}
		}
	}

	/// <summary>
	/// Each channel is scaled by its own factor and the alpha is set outright.
	/// </summary>
	static Rgba Tone(Rgba c, float r, float g, float b, float a) {
		return new Rgba(c.r * r, c.g * g, c.b * b, a);
	}

	/// <summary>A ring of fine dashes round a spot, each tapering to a point as it leaves the
	/// spot.</summary>
	static void Strokes(ISkyMesh mesh, Vec3d centre, double radius, Vec3d middle, double size,
		int seed, Rgba colour) {
		Vec3d east, front;
		// The frame is built about the spot's own direction, so the strokes spread over the
		// tangent plane there.
		Frame(middle, out east, out front);
		// Slightly above the patches, which sit at +0.3%.
		double lift = radius * 1.0035;
		for (int i = 0; i < StrokeCount; i++) {
			// Each dash is pushed round by up to 0.6 of a step, so the dashes stay in order and
			// never swap places.
			double angle = TWO_PI * (i + 0.6 * SkyNoise.Hash(seed, i + 40)) / StrokeCount;
			Vec3d outward = east * Math.Cos(angle) + front * Math.Sin(angle);
			Vec3d sideways = front * Math.Cos(angle) - east * Math.Sin(angle);
			// One direction only: always leaving the spot.
			double across = size * 0.42;
			double reach = size * (0.75 + 0.45 * SkyNoise.Hash(seed, i + 80));
			double halfWidth = size * 0.04;
			Rgba faded = colour; faded.a = 0f;
			// The base corners are offset sideways by ±halfWidth and then normalised back onto the
			// sphere. The second corner is used as index a + 1, so Add must number vertices
			// consecutively.
			int a = mesh.Add(centre + (middle + outward * across - sideways * halfWidth).Normalized * lift,
				0.5f, 0.5f, colour);
			mesh.Add(centre + (middle + outward * across + sideways * halfWidth).Normalized * lift,
				0.5f, 0.5f, colour);
			int tip = mesh.Add(centre + (middle + outward * reach).Normalized * lift, 0.5f, 0.5f, faded);
			// Repeating the tip turns the quad into a triangle. Its tip has zero alpha, so each
			// dash fades out.
			mesh.Quad(a, a + 1, tip, tip);
		}
	}

	/// <summary>Paint one patch over an already-painted sheet: solid in the middle, feathering
	/// out to fully transparent at <paramref name="size"/>.</summary>
	public static void Patch(ISkyMesh mesh, Vec3d centre, double radius, Vec3d middle, double size,
		int seed, Rgba colour) {
		Vec3d east, front;
		Frame(middle, out east, out front);
		double lift = radius * 1.003;
		Rgba faded = colour; faded.a = 0f;
		// The centre vertex is the hub of a fan of triangles to the inner ring.
		int mid = mesh.Add(centre + middle * lift, 0.5f, 0.5f, colour);
		int prevInner = -1, prevOuter = -1;
		int firstInner = -1, firstOuter = -1;
		for (int i = 0; i < Rim; i++) {
			double angle = TWO_PI * i / Rim;
			// A wobble of 0.7–1.3 on each rim point makes the outline irregular. The opaque inner
			// ring sits at 0.65 of it.
			double wobble = 0.7 + 0.6 * SkyNoise.Hash(seed, i);
			Vec3d gone = east * Math.Cos(angle) + front * Math.Sin(angle);
			// Offsets are taken in the tangent plane and then normalised, which is close to the
			// sphere for small sizes.
			int inner = mesh.Add(centre + (middle + gone * (size * wobble * 0.65)).Normalized * lift,
				0.5f, 0.5f, colour);
			int outer = mesh.Add(centre + (middle + gone * (size * wobble)).Normalized * lift,
				0.5f, 0.5f, faded);
			// The first ring pair is kept so the last segment can close the loop.
			if (i == 0) { firstInner = inner; firstOuter = outer; }
			else {
				mesh.Quad(mid, prevInner, inner, inner); // degenerate triangle
				// This band feathers from the opaque inner ring to the transparent outer one.
				mesh.Quad(prevInner, prevOuter, inner, outer);
			}
			prevInner = inner; prevOuter = outer;
		}
		// These close the fan and the band from the last rim point back to the first.
		mesh.Quad(mid, prevInner, firstInner, firstInner);
		mesh.Quad(prevInner, prevOuter, firstInner, firstOuter);
	}

	/// <summary>Texture names by surface style, none for <see cref="None"/>.</summary>
	public static readonly string[] Textures = { null, "Smooth", "Granules", "Cells" };
}

/// <summary>Coherent noise with nothing but numbers behind it: integer-hashed lattice values
/// smoothed between, so a position always has the same value on every machine and every run.</summary>
public static class SkyNoise {
	/// <summary>Deterministic integer hash into [0, 1).</summary>
	public static double Hash(int x, int y) {
		// unchecked lets the multiplications wrap even in a checked build.
		unchecked {
			uint h = (uint)(x * 374761393 + y * 668265263 + 1013904223);
			h = (h ^ (h >> 13)) * 1274126177u;
			h ^= h >> 16;
			// The low 24 bits divided by 2^24 give a value in [0, 1). The same (x, y) always gives
			// the same result.
			return (h & 0xFFFFFFu) / 16777216.0;
		}
	}

	/// <summary>Bilinearly interpolated lattice noise in [0, 1].</summary>
	public static double Value(double x, double y) {
		// Floor handles negative input: x = -0.3 gives x0 = -1 and fx = 0.7.
		int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
		double fx = x - x0, fy = y - y0;
		// Hermite smoothing, so every cell meets its neighbours with no slope kink.
		fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
		double a = Hash(x0, y0), b = Hash(x0 + 1, y0), c = Hash(x0, y0 + 1), d = Hash(x0 + 1, y0 + 1);
		// This is the bilinear blend expanded. It gives a at (0, 0) and d at (1, 1), and stays
		// within the range of the corners.
		return a + (b - a) * fx + (c - a) * fy + (a - b - c + d) * fx * fy;
	}

	/// <summary>Value noise whose lattice rows wrap with period <c>period</c> in y, so a texture
	/// built from it closes across v.</summary>
	static double Tiled(double x, double y, int period) {
		int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
		double fx = x - x0, fy = y - y0;
		fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
		// The double modulo maps a negative y0 into range. With period 4, y0 = -1 gives row 3, and
		// rowHigh wraps from period - 1 back to 0.
		int rowLow = ((y0 % period) + period) % period, rowHigh = (rowLow + 1) % period;
		double a = Hash(x0, rowLow), b = Hash(x0 + 1, rowLow), c = Hash(x0, rowHigh), d = Hash(x0 + 1, rowHigh);
		return a + (b - a) * fx + (c - a) * fy + (a - b - c + d) * fx * fy;
	}

	/// <summary>Value noise that repeats with periods (px, py) in cells: both lattice axes wrap,
	/// the 2-D version of <see cref="Tiled"/>. <paramref name="salt"/> separates octaves, so they
	/// do not reuse each other's lattice hashes.</summary>
	static double Wrapped(double x, double y, int px, int py, int salt) {
		int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
		double fx = x - x0, fy = y - y0;
		fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
		int cu0 = ((x0 % px) + px) % px, cu1 = (cu0 + 1) % px;
		int cv0 = ((y0 % py) + py) % py, cv1 = (cv0 + 1) % py;
		// The salt shifts the column after wrapping, so the periods hold while octaves use
		// different hashes.
		double a = Hash(cu0 + salt, cv0), b = Hash(cu1 + salt, cv0), c = Hash(cu0 + salt, cv1), d = Hash(cu1 + salt, cv1);
		return a + (b - a) * fx + (c - a) * fy + (a - b - c + d) * fx * fy;
	}

	/// <summary>Fractal noise wrapping on both axes with period <c>cellsU</c> by <c>cellsV</c>,
	/// so any uv it is sampled at closes in both directions. Normalised, so octaves add structure
	/// without changing the overall range.</summary>
	public static double Torus(double u, double v, int cellsU, int cellsV, int octaves) {
		double sum = 0, amp = 1, norm = 0;
		for (int o = 0; o < octaves; o++) {
			// Each octave doubles both cell counts, so every octave's period stays a whole
			// fraction of 1 and the sum still wraps at u = 1 and v = 1. Three octaves are weighted
			// 1, 0.55 and 0.3025, which sum to 1.8525.
			sum += amp * Wrapped(u * cellsU, v * cellsV, cellsU, cellsV, 31 * o);
			norm += amp;
			amp *= 0.55;
			cellsU *= 2; cellsV *= 2;
		}
		return sum / norm;
	}

	/// <summary>Fractal noise that wraps in v with period <c>cells</c> on every octave, with any
	/// period at all along <paramref name="x"/>.</summary>
	public static double Loop(double x, double v, int cells, int octaves) {
		double sum = 0, amp = 1, norm = 0;
		for (int o = 0; o < octaves; o++) {
			// Only v wraps, at v = 1. x is shifted by 17.3 between octaves, so successive octaves
			// do not line up.
			sum += amp * Tiled(x, v * cells, cells);
			norm += amp;
			amp *= 0.55;
			x = x * 2 + 17.3; // a phase offset between octaves
			cells *= 2;
		}
		return sum / norm;
	}

	/// <summary>Fractal noise without wrapping.</summary>
	public static double Fbm(double x, double y, int octaves) {
		double sum = 0, amp = 1, norm = 0;
		for (int o = 0; o < octaves; o++) {
			// Successive octaves are scaled by 2.03 and halved in weight, so three octaves divide
			// by 1.75.
			sum += amp * Value(x, y);
			norm += amp;
			amp *= 0.5;
			x *= 2.03; y *= 2.03;
		}
		return sum / norm;
	}
}

/// <summary>Procedural textures, each a function of the texture coordinates (u, v) with a value
/// in [0, 1].</summary>
public static class SkyTextures {
	static double Clamp01(double v) { return v < 0 ? 0.0 : v > 1 ? 1.0 : v; }

	/// <summary>
	/// This is a smoothstep from a to b, clamped outside that span.
	/// </summary>
	static double Smooth(double a, double b, double x) {
		double t = Clamp01((x - a) / (b - a));
		return t * t * (3 - 2 * t);
	}
	/// <summary>A gaussian falling to zero at the edge of the unit disc.</summary>
	public static float Glow(float u, float v) {
		double x = u * 2 - 1, y = v * 2 - 1, r2 = x * x + y * y;
		// Subtracting e^-4.5 brings the glow to exactly zero at r = 1, and the centre is about
		// 0.989.
		return r2 >= 1 ? 0f : (float)(Math.Exp(-r2 * 4.5) - Math.Exp(-4.5));
	}

	public static float Star(float u, float v) {
		double x = u * 2 - 1, y = v * 2 - 1, r2 = x * x + y * y;
		double ax = Math.Abs(x), ay = Math.Abs(y);
		// A tight core with a softer halo at half strength.
		double core = Math.Exp(-r2 * 260.0);
		double halo = Math.Exp(-r2 * 30.0) * 0.5;
		// Diffraction spikes: brightest at the centre, fading fast with distance, pinched thin.
		double vert = Math.Exp(-ay * 85.0) * Math.Pow(Math.Max(0.0, 1.0 - ax), 1.7);
		double horiz = Math.Exp(-ax * 85.0) * Math.Pow(Math.Max(0.0, 1.0 - ay), 1.7);
		double spikes = (vert + horiz) * 0.85;
		// A fainter pair along the diagonals, rotated 45 degrees.
		double xr = (x + y) * 0.7071, yr = (x - y) * 0.7071;
		double diag = (Math.Exp(-Math.Abs(yr) * 110.0) * Math.Pow(Math.Max(0.0, 1.0 - Math.Abs(xr)), 3.4) +
			Math.Exp(-Math.Abs(xr) * 110.0) * Math.Pow(Math.Max(0.0, 1.0 - Math.Abs(yr)), 3.4)) * 0.28;
		// Fades the square between 0.8 and 1 of max(|x|, |y|), so the spikes reach zero before the
		// sprite's edge.
		double corner = 1.0 - Smooth(0.8, 1.0, Math.Max(ax, ay));
		return (float)(Clamp01(core + halo + spikes + diag) * corner);
	}

	/// <summary>A ridge of noise: one where n is a half, falling to zero away from it, sharpened
	/// by the exponent.</summary>
	static double Ridge(double n, double sharpness) {
		// n = 0.5 gives 1, and n at or below 0.1875 or at or above 0.8125 gives 0.
		return Math.Pow(Math.Max(0.0, 1.0 - Math.Abs(2.0 * n - 1.0) * 1.6), sharpness);
	}

	/// <summary>Knots along a beam: height, strength and width.</summary>
	static readonly double[,] KnotsAlong = { { 0.11, 1.00, 0.030 }, { 0.29, 0.45, 0.018 },
		{ 0.47, 0.80, 0.045 }, { 0.83, 0.65, 0.024 } };

	/// <summary>A beam along v: a bright core and a wider filamentary body, with knots at fixed
	/// heights and a swell winding beside it.</summary>
	public static float Beam(float u, float v) {
		double x = u * 2 - 1;
		double ax = Math.Abs(x);
		// Outside 98% of the width the beam is empty.
		if (ax >= 0.98) return 0f;
		double core = Math.Exp(-x * x * 34.0);
		double wide = Math.Exp(-x * x * 6.5);
		// The warp is centred on zero and bends the filaments sideways.
		double warp = SkyNoise.Loop(x * 2 + 11, v, 4, 3) - 0.5;
		double filaments = Ridge(SkyNoise.Loop((x + 0.45 * warp) * 6 + 40, v, 5, 4), 3);
		double knots = SkyNoise.Loop(x * 3 + 71, v, 6, 3);
		double axial = 0;
		for (int k = 0; k < KnotsAlong.GetLength(0); k++) {
			// The 0.07·x² term bows each knot along the beam away from the axis.
			double d = v - KnotsAlong[k, 0] + 0.07 * x * x;
			// Because Loop wraps at v = 1, the knot distance is wrapped into [-0.5, 0.5] to match.
			d -= Math.Round(d); // short way round the seam
			// Knots are sharper on the side of higher v and spread wider behind it.
			double width = KnotsAlong[k, 2] * (d > 0 ? 0.55 : 1.6);
			axial += KnotsAlong[k, 1] * Math.Exp(-(d * d) / (width * width));
		}
		axial *= Math.Exp(-x * x * 9.0);
		// A swell winding twice along the beam.
		double lead = x - 0.38 * Math.Sin(4.0 * Math.PI * v + 5.0 * warp);
		double swell = Math.Exp(-lead * lead * 150.0) *
			Math.Max(0.0, SkyNoise.Loop(61, v, 7, 2) * 2 - 0.6);
		double value = wide * (0.14 + 0.62 * filaments + 0.22 * knots) + core * (0.28 + 0.5 * knots) + 0.62 * axial + 0.28 * swell * wide;
		return (float)Clamp01(value * (1.0 - Smooth(0.7, 0.98, ax)));
	}

	/// <summary>The sheath round a beam: a broad band out from the axis with filaments and eddies
	/// in it, fading before the edge.</summary>
	public static float Sheath(float u, float v) {
		double x = u * 2 - 1;
		double ax = Math.Abs(x);
		if (ax >= 0.985) return 0f;
		// A gaussian band that peaks at |x| = 0.64.
		double band = Math.Exp(-(ax - 0.64) * (ax - 0.64) / 0.05);
		double sway = SkyNoise.Loop(x * 2 + 5, v, 6, 3);
		// Where sway exceeds 0.35, the start of the edge fade moves outward, so the sheath's edge
		// is ragged.
		double clean = (0.34 + 0.66 * band) * (1.0 - Smooth(0.68 + 0.2 * Math.Max(0.0, sway - 0.35), 0.985, ax));
		double warp = SkyNoise.Loop(x * 1.5 + 31, v, 3, 3) - 0.5;
		double filaments = Ridge(SkyNoise.Loop((x + 0.5 * warp) * 3.5 + 90, v + 0.17 * x + 0.12 * warp, 4, 4), 2.0);
		double eddies = Ridge(SkyNoise.Loop((x - 0.5 * warp) * 5 + 130, v - 0.23 * x, 6, 3), 3);
		double wind = SkyNoise.Loop(x * 1.2 + 151, v, 3, 2);
		double detail = 0.55 + 0.34 * filaments + 0.2 * eddies + 0.3 * Math.Max(0.0, wind - 0.3);
		// The detail is capped at 1.15 so that strong filaments saturate rather than swamp the
		// band.
		return (float)Clamp01(clean * Math.Min(1.15, detail));
	}

	/// <summary>A bright lobe: a noisy puff with a brighter filamentary arc standing round it.</summary>
	public static float JetLobe(float u, float v) {
		double x = u * 2 - 1, y = v * 2 - 1;
		double r = Math.Sqrt(x * x + y * y);
		if (r >= 1) return 0f;
		// A domain warp of up to ±0.275 distorts the shape, so the arc is not a perfect circle.
		double sx = x + 0.55 * (SkyNoise.Fbm(x * 2.2 + 19, y * 2.2 + 3, 3) - 0.5);
		double sy = y + 0.55 * (SkyNoise.Fbm(x * 2.2 + 7, y * 2.2 + 41, 3) - 0.5);
		double sr = Math.Sqrt(sx * sx + sy * sy);
		double filament = Ridge(SkyNoise.Fbm(sx * 4 + 53, sy * 4 + 29, 4), 2.0);
		double basePuff = Math.Pow(1.0 - r, 1.3) * (0.25 + 1.1 * SkyNoise.Fbm(sx * 3 + 83, sy * 3 + 61, 4));
		// The arc is centred at a warped radius of 0.62.
		double arc = Math.Exp(-(sr - 0.62) * (sr - 0.62) * 22.0);
		double value = basePuff + arc * (0.14 + 0.55 * filament) * Math.Pow(1.0 - r, 0.35);
		return (float)Clamp01(value * (1.0 - Smooth(0.82, 0.99, r)));
	}

	/// <summary>Rays: noise wrapped on both axes so the texture closes at the sprite's edges, with
	/// broken lines and a faint haze over them.</summary>
	public static float Rays(float u, float v) {
		// Every term uses Torus, so the texture tiles in both u and v.
		double angle = SkyNoise.Torus(u, v, 4, 3, 2) - 0.5;
		double lines = SkyNoise.Torus(u + 0.04 * angle, v, 14, 2, 3);
		double breaks = Ridge(SkyNoise.Torus(u + 0.02 * angle + 0.31, v + 0.17, 40, 3, 3), 2.0);
		double haze = SkyNoise.Torus(u + 0.57, v + 0.40, 8, 5, 2);
		// Haze is centred on zero, so it both brightens and darkens.
		return (float)Clamp01(0.08 + 0.85 * Smooth(0.34, 0.78, lines) + 0.34 * breaks + 0.30 * (haze - 0.5));
	}

	public static float Wisp(float u, float v) {
		// Two warp fields, offset by half a tile, displace the body and the threads.
		double dx = SkyNoise.Torus(u, v, 3, 3, 3) - 0.5;
		double dy = SkyNoise.Torus(u + 0.5, v + 0.5, 3, 3, 3) - 0.5;
		double body = SkyNoise.Torus(u + 0.22 * dx, v + 0.22 * dy, 6, 5, 4);
		double threads = Ridge(SkyNoise.Torus(u + 0.2 * dy, v + 0.2 * dx, 9, 7, 3), 3);
		return (float)Clamp01(0.85 * Smooth(0.34, 0.76, body) + 0.4 * threads);
	}

	/// <summary>Trail fibres, strongest along the middle of v and fading towards either edge.</summary>
	public static float Trail(float u, float v) {
		// a runs from -1 at v = 0 to 1 at v = 1, and taper² is zero at both edges.
		double a = v * 2 - 1;
		double warp = SkyNoise.Torus(u, v * 0.5, 5, 2, 2) - 0.5;
		double fibres = SkyNoise.Torus(u + 0.12 * warp, v * 0.5 + 0.25, 6, 4, 4);
		double filaments = Ridge(SkyNoise.Torus(u, v * 0.5 + 0.12 * warp, 5, 14, 3), 3);
		double taper = Math.Max(0.0, 1.0 - a * a);
		return (float)Clamp01((0.95 * Smooth(0.38, 0.80, fibres) + 0.30 * filaments) * taper * taper);
	}

	/// <summary>A parametric puff: its outer boundary modulated by noise so it reads as a wispy
	/// blob rather than a circle, solid in the middle and feathered at the edge.</summary>
	public static float Puff(float u, float v) {
		double x = u * 2 - 1, y = v * 2 - 1;
		double r = Math.Sqrt(x * x + y * y);
		if (r >= 1) return 0f;
		double warpX = SkyNoise.Fbm(u * 4 + 3.1, v * 4 + 7.7, 3) - 0.5;
		double warpY = SkyNoise.Fbm(u * 4 + 11.3, v * 4 + 2.9, 3) - 0.5;
		double body = SkyNoise.Fbm(u * 6 + 3.0 * warpX, v * 6 + 3.0 * warpY, 4);
		// The warp shifts the radius at which the core fades, so the outline is irregular.
		double core = 1.0 - Smooth(0.2, 0.95, r + 1.1 * warpX);
		return (float)Clamp01(core * Smooth(0.22, 0.72, body) * (1.0 - Smooth(0.75, 1, r)));
	}

	/// <summary>The burst's body: clusters about the core whose extent varies with the angle, so
	/// the blast never averages into an orb, over a small bright core. The noise wraps on the
	/// angle, so the clusters close where the angle does.</summary>
	public static float Burst(float u, float v) {
		double x = u * 2 - 1, y = v * 2 - 1;
		double r = Math.Sqrt(x * x + y * y);
		if (r >= 0.99) return 0f;
		// Angle is mapped to [0, 1], and the next line folds a result of exactly 1 back to 0.
		double angle = Math.Atan2(y, x) / (2.0 * Math.PI) + 0.5;
		if (angle >= 1) angle -= 1;
		// Loop wraps at v = 1, so the clusters close where the angle does.
		double clusters = Smooth(0.46, 0.84, SkyNoise.Loop(3.3, angle, 90, 2));
		double brightness = SkyNoise.Loop(9.1, angle, 17, 2);
		// Extent runs from about 0.25 to 1.2, so some angles reach further than others.
		double extent = 0.25 + 0.95 * SkyNoise.Loop(5.7, angle, 37, 1);
		double body = clusters * (0.3 + 0.7 * brightness) * Math.Pow(Math.Max(0.0, 1.0 - r / extent), 1.3);
		double core = 0.55 * Math.Exp(-r * r * 55.0);
		return (float)Clamp01((body + core) * (1.0 - Smooth(0.8, 0.99, r)));
	}

	public static float Point(float u, float v) {
		double x = u * 2 - 1, y = v * 2 - 1;
		double r = Math.Sqrt(x * x + y * y);
		if (r >= 0.96) return 0f;
		// A solid centre up to r = 0.16 with a faint tail before the cut at 0.96.
		return (float)Clamp01(1.0 - Smooth(0.16, 0.50, r) + 0.35 * (0.96 - r) * (0.96 - r));
	}

	/// <summary>A galaxy: a bright core and a clumpy disc, faint rings, and two dust lanes across
	/// the bulge.</summary>
	public static float Galaxy(float u, float v) {
		double x = u * 2 - 1, y = v * 2 - 1;
		double r = Math.Sqrt(x * x + y * y);
		if (r >= 0.97) return 0f;
		// A sharp central peak and an exponential disc, the disc fading out from 0.6.
		double core = 0.85 * Math.Exp(-r * r * 38.0) + 0.55 * Math.Exp(-r * 4.6) * (1.0 - Smooth(0.6, 0.97, r));
		// Clumping and turbulence over the disc.
		double clump = SkyNoise.Fbm(x * 21 + 31, y * 21 + 7, 4) - 0.5;
		double turb = SkyNoise.Fbm(x * 6 + 3, y * 6 + 17, 3) - 0.5;
		double value = core * (1.0 + 0.9 * clump + 0.8 * turb);
		// Faint broken rings away from the core.
		double ridges = SkyNoise.Fbm(x * 3 + 11, y * 3 + 5, 3) - 0.5;
		// sin⁶ makes rings about 2π / 34 ≈ 0.185 apart in r, kept to the span 0.3–0.9.
		double planet = Math.Pow(Math.Max(0, Math.Sin((r + 0.12 * ridges) * 34)), 6) * Smooth(0.30, 0.50, r) * (1 - Smooth(0.65, 0.90, r));
		// The rings are faint and are broken where this noise is low.
		value += 0.030 * planet * Smooth(0.45, 0.62, SkyNoise.Fbm(x * 2.2 + 41, y * 2.2 + 23, 3));
		// The two dust lanes, darkening the light behind them near the bulge. Each runs at a
		// slightly different slope, so the pair closes a wedge between them.
		double lane = Math.Exp(-Math.Pow((y - 0.16 * x + 0.35 * ridges) / 0.030, 2)) +
			0.7 * Math.Exp(-Math.Pow((y + 0.11 + 0.10 * x - 0.45 * ridges) / 0.020, 2));
		// The lanes remove up to 62% of the light, and only inside r ≈ 0.55.
		value *= 1.0 - 0.62 * Clamp01(lane) * (1.0 - Smooth(0.18, 0.55, r));
		return (float)Clamp01(value * (1.0 - Smooth(0.85, 0.97, r)));
	}

	/// <summary>A thin line across the middle, tapering towards each end.</summary>
	public static float Needle(float u, float v) {
		double x = u * 2 - 1, y = v * 2 - 1;
		if (Math.Abs(x) >= 1 || Math.Abs(y) >= 1) return 0f;
		// Normalised so the line is 1 at y = 0 and 0 at |y| = 1.
		double line = (Math.Exp(-y * y * 11.0) - Math.Exp(-11.0)) / (1.0 - Math.Exp(-11.0));
		// An extra narrow peak at x = 0 brightens the middle of the needle.
		double taper = Math.Pow(1.0 - Math.Abs(x), 1.6) + 0.4 * Math.Exp(-x * x * 45.0) * (1.0 - Math.Abs(x));
		return (float)Clamp01(line * taper);
	}

	/// <summary>A single hexagon, brighter towards its edge.</summary>
	public static float Hex(float u, float v) {
		double x = Math.Abs(u * 2 - 1), y = Math.Abs(v * 2 - 1);
		// max(y, cos30°·x + sin30°·y) is the hexagon distance in the folded quadrant. Dividing by
		// 0.84 puts the edge at 0.84.
		double d = Math.Max(y, 0.866 * x + 0.5 * y) / 0.84;
		if (d >= 1) return 0f;
		// A floor of 0.38, brighter from d = 0.6 to 0.9, then faded out by d = 1.
		return (float)Clamp01((0.38 + 0.62 * Smooth(0.6, 0.9, d)) * (1.0 - Smooth(0.9, 1, d)));
	}

	public static float Disc(float u, float v) {
		double x = u * 2 - 1, y = v * 2 - 1;
		double r = Math.Sqrt(x * x + y * y);
		if (r >= 0.96) return 0f;
		// The centre is 0.32, rising towards a bright rim at about 0.82.
		return (float)Clamp01((0.32 + 0.68 * Smooth(0.5, 0.82, r)) * (1.0 - Smooth(0.82, 0.96, r)));
	}

	/// <summary>A thin ring at eight tenths of the radius, zero elsewhere.</summary>
	public static float RingGhost(float u, float v) {
		double x = u * 2 - 1, y = v * 2 - 1;
		double r = Math.Sqrt(x * x + y * y);
		if (r >= 0.98) return 0f;
		// A narrow gaussian at r = 0.8, cut off by 0.98.
		return (float)Clamp01(Math.Exp(-(r - 0.80) * (r - 0.80) * 190.0) * (1.0 - Smooth(0.92, 0.98, r)));
	}

	/// <summary>A noisy blob falling off from the centre, somewhat stronger about half way out.</summary>
	public static float Lobe(float u, float v) {
		double x = u * 2 - 1, y = v * 2 - 1;
		double r = Math.Sqrt(x * x + y * y);
		if (r >= 1) return 0f;
		// Two noise scales are weighted 0.65 and 0.35.
		double noise = SkyNoise.Value(u * 6 + 3, v * 6 + 11) * 0.65 + SkyNoise.Value(u * 17, v * 17) * 0.35;
		// The concentration peaks at r = 0.55, up to 1 from a floor of 0.65.
		double concentration = 0.65 + 0.35 * Math.Exp(-(r - 0.55) * (r - 0.55) * 18.0);
		return (float)Clamp01(Math.Pow(1.0 - r, 1.4) * concentration * (0.25 + 1.5 * noise));
	}

}
}
