/*
 * Builds corona and lamp geometry into caller-supplied meshes, recomputed on each call from the
 * elapsed seconds, so the shapes animate without stored per-frame state. Draw lays down the
 * streamer and bed skins, then the drifting shells and the erupting loops. Lamp instead uses knot
 * skins and two glow billboards. Every ring walks the same precomputed cosine and sine tables.
 * Skins, knots and shells add vertices column by column and join each column to the previous one
 * with quads. The Streamer noise both shortens and dims the skins, so height and brightness follow
 * one pattern.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ValriNex
{
	/// <summary>
	/// A star's corona. Noisy streamer skins rise from the disc's edge, shells drift outward and fade,
	/// and loops erupt along the limb. A lamp is a smaller flickering variant built from the same streamers.
	/// <see cref="Around"/> is the number of segments that every ring shares.
	/// </summary>
	public static class SkyCorona
	{
		/// <summary>One separation for every way a corona is cut up, so they cannot fall out of step.</summary>
		public const int Around = 96;

		/// <summary>Where a smooth skin's base sits, as a share of the radius.</summary>
		private const double Limb = 0.97;

		public const double LampRadii = 1.0;

		/// <summary>How far a lamp's streamers reach, as multiples of its radius.</summary>
		public const double LampReach = 2.4;

		public const double LampHeightRadii = 7.0;

		/// <summary>
		/// The alpha of each layer of a skin: 0.8 at the base, then falling off as (1 − share)^1.7, so the
		/// streamer ends thin.
		/// </summary>
		private static double[] Profile()
		{
			var p = new double[Shares.Length];
			for (int j = 0; j < p.Length; j++)
				p[j] = j == 0 ? 0.8 : Math.Pow(1 - Shares[j], 1.7);
			return p;
		}

		/// <summary>96-segment unit circle, shared by every skin and lamp so they line up exactly.</summary>
		private static double[] Circle(bool sine)
		{
			// One entry more than Around, so index Around comes back to angle 0 and the last
			// column meets the first.
			var c = new double[Around + 1];
			for (int k = 0; k <= Around; k++)
				c[k] = sine ? Math.Sin(2 * Math.PI * k / Around) : Math.Cos(2 * Math.PI * k / Around);
			return c;
		}
		/// <summary>
		/// Must stay declared above Fade: static initialisers run in textual order and Profile
		/// reads this array, so below Fade it would still be null when Fade is built.
		/// </summary>
		private static readonly double[] Shares = { 0.0, 0.05, 0.14, 0.28, 0.46, 0.70, 1.0 };
		private static readonly double[] Fade = Profile();
		private static readonly double[] Cos = Circle(false);
		private static readonly double[] Sin = Circle(true);
		private static readonly Rgba White = new Rgba(1, 1, 1, 1);

		/// <summary>
		/// Fractional part, in 0 to 1 also for negative inputs (−0.3 gives 0.7); it wraps phases
		/// and texture offsets.
		/// </summary>
		private static double Frac(double v) { return v - Math.Floor(v); }

		/// <summary>A deeper tint of a colour: each channel squared, alpha kept.</summary>
		private static Rgba Deep(Rgba c) { return new Rgba(c.r * c.r, c.g * c.g, c.b * c.b, c.a); }

		/// <summary>
		/// How lit a point of the skin is, for <paramref name="turn"/> around it: looping noise with
		/// <see cref="GlowStyle.Streamers"/> cells around the disc, spun by <see cref="GlowStyle.Spin"/>
		/// and smoothed into 0 to 1.
		/// </summary>
		public static double Streamer(GlowStyle s, double turn, double seconds)
		{
			// The seed shifts only the time axis (taken modulo 97), spin turns the pattern around
			// the disc over time, and Frac keeps the angle within one turn.
			double n = SkyNoise.Loop(s.Seed % 97 + seconds * 0.07, Frac(turn + s.Spin * seconds), s.Streamers, 2);
			// The raw noise is remapped through the 0.28 to 0.74 band, which gives the streamers
			// sharper edges than the noise alone.
			return SkyShapes.Smooth(0.28, 0.74, n);
		}

		/// <summary>
		/// The lamp's flicker: two noises blended into a value between 0.4 and 1 (two octaves, so it is
		/// never one smooth wobble). Per lamp, so neighbours do not flash together.
		/// </summary>
		public static double Flicker(int seed, double seconds)
		{
			// Different moduli and offsets give the two noises separate lanes for one seed; the
			// slow 1.7 rate carries most of the swing (0.42) and the fast 6.3 rate adds at most
			// 0.18 of jitter.
			double a = SkyNoise.Value(seconds * 1.7, seed % 101 + 0.5);
			double b = SkyNoise.Value(seconds * 6.3, seed % 89 + 7.5);
			return 0.40 + 0.42 * a + 0.18 * b;
		}

		/// <summary>Whole-disc shares: shells at these, profile fading to nothing at the outside.</summary>
		private static readonly double[] RingAt = { 0.88, 1.0, 1.12 };
		/// <summary>
		/// Alpha at each RingAt radius: zero at the inner and outer rims and full in the middle, so
		/// each plain shell is a soft band.
		/// </summary>
		private static readonly double[] RingLight = { 0, 1, 0 };

		/// <summary>
		/// Gas shells are wider, from 0.74 to 1.16 of the shell radius, with a half-bright shoulder
		/// on either side of the peak at 1.0.
		/// </summary>
		private static readonly double[] GasAt = { 0.74, 0.88, 1.0, 1.07, 1.16 };
		private static readonly double[] GasLight = { 0, 0.45, 1, 0.45, 0 };

		/// <summary>The lamp's layers, as shares of its reach, and their alpha.</summary>
		private static readonly double[] KnotShares = { 0.0, 0.14, 0.30, 0.48, 0.70, 1.0 };
		/// <summary>
		/// Zero at the centre and at the tip, peaking at 0.30 of the reach, so a knot's light is
		/// strongest partway out.
		/// </summary>
		private static readonly double[] KnotFade = { 0.0, 0.55, 1.0, 0.65, 0.28, 0.0 };

		/// <summary>
		/// A star's corona. When <paramref name="skins"/> is set, it draws two breathing skins: the streamers
		/// (<see cref="GlowStyle.Rays"/>) and a lazier outer bed (<see cref="GlowStyle.Wisps"/>). It then adds
		/// the drifting shells (<see cref="GlowStyle.Shells"/>) and the erupting loops
		/// (<see cref="GlowStyle.Loops"/>).
		/// </summary>
		public static void Draw(ISkyMesh rays, ISkyMesh wisps, ISkyMesh strands, Vec3d centre, Vec3d right,
			Vec3d up, double radius, GlowStyle s, Rgba colour, double seconds, float strength, bool skins = true)
		{
			// A zero or negative strength or radius draws nothing.
			if (strength <= 0f || radius <= 0) return;
			// Breathing scale around 1; the seed adds (Seed mod 17)/17 of a cycle so that stars do
			// not pulse together. For example, Breathe 0.1 gives heights between 0.9 and 1.1 of
			// the base.
			double breathe = 1 + s.Breathe * Math.Sin(2 * Math.PI * Frac(seconds / s.BreathePeriod + (s.Seed % 17) / 17.0));
			if (skins)
			{
				// Two skins over one height: the streamers, and the outer bed breathing the other way.
				if (s.Rays > 0)
					Skin(rays, centre, right, up, radius, s, colour, seconds, (float)(strength * s.Rays), breathe, 3, 1.0, 1.0, 1.0);
				if (s.Wisps > 0)
				{
					// The bed's outward tiling shrinks as the reach grows: Reach 3 gives 0.5 × 2 /
					// 4 = 0.25.
					double reach = 0.5 * (s.Reach - 1) / (s.Reach + 1);
					// The bed reads the noise 41 seconds ahead so its pattern differs from the
					// rays, and 2 − breathe makes it swell as the rays shrink (1.1 against 0.9 at
					// Breathe 0.1). It flows at 0.4 of its tiling and twists 1.8 times as much.
					Skin(wisps, centre, right, up, radius, s, colour, seconds + 41, (float)(strength * s.Wisps), 2 - breathe, 2, reach, 0.4 * reach, 1.8);
				}
			}

			// The shells and eruptions are drawn even with the skins off.
			if (s.Shells > 0) Shells(wisps, centre, right, up, radius, s, colour, seconds, strength);
			if (s.Loops > 0) Loops(strands, centre, right, up, radius, s, colour, seconds, strength);
		}

		/// <summary>
		/// The disc itself: a flat fan at the real radius in one colour.
		/// </summary>
		public static void Disk(ISkyMesh glow, Vec3d centre, Vec3d right, Vec3d up, double radius, Rgba colour)
		{
			// The hub and every rim vertex use the texture centre, so the disc takes a flat colour
			// with no texture variation.
			int hub = glow.Add(centre, 0.5f, 0.5f, colour);
			int last = -1;
			for (int k = 0; k <= Around; k++)
			{
				int edge = glow.Add(centre + (right * Cos[k] + up * Sin[k]) * radius, 0.5f, 0.5f, colour);
				// Repeating edge turns each quad into a fan triangle from the hub; the first rim
				// vertex only seeds last.
				if (last >= 0) glow.Quad(hub, last, edge, edge);
				last = edge;
			}
		}

		/// <summary>
		/// One skin over the limb, rising <c>radius × (Reach − 1) × breathe</c> over it. Where
		/// <see cref="GlowStyle.Uneven"/> is set, the streamer noise cuts that height down.
		/// </summary>
		private static void Skin(ISkyMesh mesh, Vec3d centre, Vec3d right, Vec3d up, double radius,
			GlowStyle s, Rgba colour, double seconds, float strength, double breathe,
			int tiles, double outwardTiles, double flow, double twist)
		{
			// Both offsets are wrapped to one unit, so texture coordinates stay small however long
			// the clock has run.
			double scroll = Frac(s.Flow * flow * seconds), turn = Frac(s.Spin * seconds * tiles);
			int rings = Shares.Length;
			int last = -1, first = -1;

			for (int k = 0; k <= Around; k++)
			{
				double ring = k / (double) Around;
				var outward = right * Cos[k] + up * Sin[k];
				// Height above the base, in radii. With Uneven 1, a streamer value of 0 leaves 1 −
				// 0.8 = 0.2 of the full (Reach − 1) × breathe and a value of 1 keeps all of it;
				// Uneven 0 ignores the noise.
				double tip = (s.Reach - 1) * breathe * (1 - s.Uneven * 0.8 * (1 - Streamer(s, ring + s.Twist * twist, seconds)));
				for (int j = 0; j < rings; j++)
				{
					double share = Shares[j];
					/* One factor per point for the streamer's brightness along its whole height. */
					double brightness = 0.45 + 0.55 * Streamer(s, ring + s.Twist * twist * share, seconds);
					/* Deeper outward, and mixed toward white at the inner edge. */
					double finish = 1 - share, at = finish * finish * finish;
					// Tints toward the squared colour by 1.6 × share, then toward white by 0.55 ×
					// (1 − share)³: 0.55 at the base, about 0.21 at share 0.28 and 0 at the tip.
					var colourAt = Rgba.Lerp(Rgba.Lerp(colour, Deep(colour), (float) (1.6 * share)), White, (float) (0.55 * at));
					/* A ragged surface starts dim at its two lowest layers; a smooth one follows the profile. */
					bool ragged = s.Surface != 0;
					// Ragged layers 0 and 1 use 0.1 and 0.55 in place of the profile's 0.8 and
					// about 0.92; higher layers follow the profile.
					double arc = ragged && j == 0 ? 0.1 : ragged && j == 1 ? 0.55 : Fade[j];
					// Clamped to 0 to 1, since strength times the two factors can fall outside
					// that range.
					colourAt.a = (float) Math.Max(0, Math.Min(1, strength * arc * brightness));

					// A ragged skin starts at the true radius and a smooth one at 0.97 of it, just
					// inside the disc edge. The tip is floored at 0, so a reach below 1 cannot
					// turn the skin inward.
					var p = centre + outward * (radius * ((ragged ? 1 : Limb) + Math.Max(0, tip) * share));
					// The angle coordinate shifts by share × twist, so each streamer leans as it
					// rises.
					int v = mesh.Add(p, (float) ((ring + s.Twist * twist * share) * tiles + turn),
						(float) (share * outwardTiles - scroll), colourAt);
					/* Index 0 is the lowest layer. */
					if (j == 0) first = v;
				}
				// Joins this column to the previous one layer by layer. Indexing last + j relies
				// on each column's vertices having been added back to back. The first column only
				// sets last.
				if (last >= 0) for (int j = 0; j < rings - 1; j++)
					mesh.Quad(last + j, last + j + 1, first + j, first + j + 1);
				last = first;
			}
		}

		/// <summary>
		/// Concentric shells that drift outward from the limb to <see cref="GlowStyle.Reach"/> and fade as
		/// they go, one after another. On a gas surface they wave and tear.
		/// </summary>
		private static void Shells(ISkyMesh mesh, Vec3d centre, Vec3d right, Vec3d up, double radius,
			GlowStyle s, Rgba colour, double seconds, float strength)
		{
			bool gassy = s.Surface != 0;
			double[] at = gassy ? GasAt : RingAt, light = gassy ? GasLight : RingLight;
			// Peak alpha: 0.55 for gas shells, 0.65 for plain rings.
			double near = gassy ? 0.55 : 0.65;
			for (int i = 0; i < s.Shells; i++)
			{
				// All shells share one cycle of ShellPeriod × Shells seconds, offset by i /
				// Shells, so a new one starts every ShellPeriod. For example, 3 shells at 4 s each
				// go round in 12 s, 4 s apart.
				double life = Frac(seconds / (s.ShellPeriod * s.Shells) + i / (double) s.Shells);
				// The radius grows linearly with life, from the limb out to Reach radii.
				double shellRadius = radius * (1 + (s.Reach - 1) * life);
				// Fades in over the first tenth of life and out as (1 − life)^1.5; at life 0.5
				// that is about 0.35 of strength × near.
				double lift = strength * near * Math.Pow(1 - life, 1.5) * SkyShapes.Smooth(0, 0.10, life);
				// Skips a shell whose alpha would round to zero in an 8-bit channel.
				if (lift <= 1.0 / 255) continue;
				int first = -1;
				for (int k = 0; k <= Around; k++)
				{
					// The seam column reads the noise at 0, like the first column, so waves and
					// gaps meet without a jump.
					double ring = (k == Around ? 0 : k / (double) Around);
					/*
					 * Gas-lit rings wave in place as they drift, and gaps tear through them; the default ring
					 * is an exact circle.
					 */
					double wave = gassy ? 1 + 0.30 * (SkyNoise.Loop(s.Seed % 53 + i * 7.3 + life * 1.5, ring, 5, 2) - 0.5) : 1;
					// The 0.05 floor leaves torn stretches faintly visible instead of cutting them
					// out.
					double gaps = gassy ? 0.05 + 0.95 * SkyShapes.Smooth(0.34, 0.70, SkyNoise.Loop(s.Seed % 41 + i * 3.1 + life * 2, ring, 7, 2)) : 1;
					var outward = right * Cos[k] + up * Sin[k];
					// Four texture repeats around the shell, shifted per shell so that
					// neighbouring shells do not match.
					float u = (k / (float) Around) * 4 + i * 0.37f;
					int innerIndex = -1;
					for (int band = 0; band < at.Length; band++)
					{
						var c = Rgba.Lerp(colour, White, 0.2f);
						c.a = (float) Math.Min(1, lift * light[band] * gaps);
						// The second texture coordinate rises across the band and slides back with
						// life, so the texture drifts through the shell.
						int v = mesh.Add(centre + outward * (shellRadius * at[band] * wave), u, (float) ((at[band] - at[0]) * 1.4 - life), c);
						if (band == 0) innerIndex = v;
					}
					// Uses the same column stitching as Skin, with innerIndex marking each
					// column's first vertex.
					if (first >= 0) for (int band = 0; band + 1 < at.Length; band++)
						mesh.Quad(first + band, first + band + 1, innerIndex + band, innerIndex + band + 1);
					first = innerIndex;
				}
			}
		}

		/// <summary>
		/// Eruptions: <see cref="GlowStyle.Loops"/> arcs, each on its own seeded period, rising from the limb
		/// and falling back. Each arc lifts by up to <see cref="GlowStyle.LoopHeight"/> radii.
		/// </summary>
		private static void Loops(ISkyMesh mesh, Vec3d centre, Vec3d right, Vec3d up, double radius,
			GlowStyle s, Rgba colour, double seconds, float strength)
		{
			for (int i = 0; i < s.Loops; i++)
			{
				// Each arc has its own period of 16 to 38 seconds for hashes in 0 to 1 (a hash of
				// 0.5 gives 27 s), plus a seeded phase, so arcs do not erupt in step.
				double period = 16 + 22 * SkyNoise.Hash(s.Seed, 20 + i);
				double cycle = seconds / period + SkyNoise.Hash(s.Seed, 40 + i);
				// The whole cycle count selects fresh seeded placement for each eruption; the
				// fraction t is its progress.
				int index = (int) Math.Floor(cycle);
				double t = cycle - index;
				// Zero at the start and end of a cycle and 1 midway; it drives both height and
				// alpha.
				double bell = Math.Sin(Math.PI * t);
				/* The loop's position, angular breadth and height are seeded per cycle; its height
				 * follows the square root of the bell. */
				double center = SkyNoise.Hash(s.Seed + i * 131, index) * 2 * Math.PI;
				// Total angular span in radians, 0.22 to 0.56; the points below run from half a
				// span before the centre to half a span after it.
				double half = 0.22 + 0.34 * SkyNoise.Hash(s.Seed + i * 977, index);
				// The square root makes the arc climb fast: at t 0.1 the bell is about 0.31, but
				// the height factor is already 0.56.
				double height = s.LoopHeight * (0.45 + 0.55 * SkyNoise.Hash(s.Seed + i * 53, index)) * Math.Sqrt(Math.Max(0, bell));
				// Blends 65% toward a fixed red-orange, whatever the star's colour.
				var c = Rgba.Lerp(colour, new Rgba(1.0f, 0.30f, 0.24f, 1), 0.65f);
				c.a = (float) Math.Max(0, Math.Min(1, strength * 0.5 * bell));
				// Invisible arcs are skipped before any vertices are built.
				if (c.a <= 1f / 255) continue;
				for (int pass = 0; pass < 3; pass++)
				{
					/*
					 * Three passes over the same arc: a main one, a lower, narrower inner one and a wide faint one.
					 */
					var passColour = c; passColour.a = (float) (c.a * (pass == 1 ? 0.65 : pass == 0 ? 1.0 : 0.30));
					double passHeight = height * (pass == 1 ? 0.8 : 1), passHalf = half * (pass == 1 ? 0.82 : 1);
					/* The inner pass is turned slightly off the centre. */
					double wobble = pass == 1 ? 0.07 * (SkyNoise.Hash(s.Seed + i, index + 5) - 0.5) : 0, width = pass == 1 ? 0.7 : pass == 0 ? 1.3 : 1.6;
					int prior = -1;
					for (int k = 0; k < 18; k++)
					{
						double sector = k / 17.0;
						// The sine keeps both feet at 0.99 of the radius, just inside the limb,
						// and lifts the middle to the full height.
						double shape = Math.Sin(Math.PI * sector);
						double angle = center + wobble + (sector - 0.5) * passHalf;
						var outward = right * Math.Cos(angle) + up * Math.Sin(angle);
						// A slow ripple of ±8% on the height, offset per point, per loop and per
						// pass.
						double wave = 1.0 + 0.08 * Math.Sin(seconds * 0.9 + k * 0.7 + i + pass * 2.1);
						double distance = radius * (0.99 + passHeight * shape * wave);
						// The half-thickness is 0.01 radius at the feet and 0.02 at the top, times
						// the pass width of 0.7, 1.3 or 1.6.
						double wide = radius * (0.01 + 0.01 * shape) * width;
						int inner = mesh.Add(centre + outward * (distance - wide), 0, 0.5f, passColour);
						mesh.Add(centre + outward * (distance + wide), 1, 0.5f, passColour);
						// Joins this pair to the previous pair; prior + 1 relies on the two Adds
						// above returning consecutive indices.
						if (prior >= 0) mesh.Quad(prior, prior + 1, inner, inner + 1);
						prior = inner;
					}
				}
			}
		}

		/// <summary>
		/// A lamp: two knot skins (rays and wisps) and two glow spots. All four are scaled by the lamp's
		/// <see cref="Flicker"/>.
		/// </summary>
		public static void Lamp(ISkyMesh rays, ISkyMesh wisps, ISkyMesh glow, Vec3d centre, Vec3d right, Vec3d up, double radius,
			GlowStyle s, Rgba colour, double seconds, float strength)
		{
			if (strength <= 0f || radius <= 0) return;
			float flare = (float) Flicker(s.Seed, seconds);
			// Each knot's strength carries the flicker and its layer weight; a weight of zero
			// makes Knot return without drawing.
			Knot(rays, centre, right, up, radius, s, colour, seconds, strength * flare * s.Rays, 3, 1.0, 1.0, 1.0);
			Knot(wisps, centre, right, up, radius, s, colour, seconds + 41, strength * flare * s.Wisps, 2, 0.5, 0.3, 1.8);
			// The outer spot is 1.9 to 2.2 radii across the flicker range, faint and only lightly
			// whitened; the inner one is smaller, brighter and whiter.
			Spot(glow, centre, right, up, radius * (1.9 + 0.3 * flare), Rgba.Lerp(colour, White, 0.2f), 0.30 * strength * flare);
			Spot(glow, centre, right, up, radius * (0.95 + 0.2 * flare), Rgba.Lerp(colour, White, 0.65f), 0.80 * strength * flare);
		}

		/// <summary>One glow billboard, centred on the lamp.</summary>
		private static void Spot(ISkyMesh glow, Vec3d centre, Vec3d right, Vec3d up, double size, Rgba colour, double light)
		{
			colour.a = (float) Math.Max(0, Math.Min(1, light));
			// The height is 1.25 times the width, so the spot is taller than wide.
			SkyShapes.Billboard(glow, centre, right * size, up * (size * 1.25), colour);
		}

		/// <summary>One skin of a lamp: rising from its centre to <see cref="LampReach"/> radii, its height
		/// cut by the streamer noise.</summary>
		private static void Knot(ISkyMesh mesh, Vec3d centre, Vec3d right, Vec3d up, double radius,
			GlowStyle s, Rgba colour, double seconds, double strength, int tiles, double outwardTiles,
			double flow, double twist)
		{
			if (strength <= 0) return;
			double scroll = Frac(s.Flow * flow * seconds), turn = Frac(s.Spin * seconds * tiles);
			int rings = KnotShares.Length;
			int last = -1, first = -1;
			for (int k = 0; k <= Around; k++)
			{
				double ring = k / (double) Around;
				var outward = right * Cos[k] + up * Sin[k];
				// Lamp streamers reach up to LampReach radii. With Uneven 1, a streamer value of 0
				// cuts that to 0.3 of it, or 0.72 radii.
				double height = LampReach * (1 - s.Uneven * 0.7 * (1 - Streamer(s, ring + s.Twist * twist, seconds)));
				for (int j = 0; j < rings; j++)
				{
					double share = KnotShares[j];
					double brightness = 0.45 + 0.55 * Streamer(s, ring + s.Twist * twist * share, seconds);
					// Whitened by 0.5 × (1 − share)²: half at the centre and none at the tip.
					var c = Rgba.Lerp(colour, White, (float) (0.5 * (1 - share) * (1 - share)));
					c.a = (float) Math.Max(0, Math.Min(1, strength * KnotFade[j] * brightness));
					// Every first-layer vertex sits on the centre, so each column fans out from
					// one point.
					int v = mesh.Add(centre + outward * (radius * height * share), (float) ((ring + s.Twist * twist * share) * tiles + turn), (float) (share * outwardTiles - scroll), c);
					if (j == 0) first = v;
				}
				if (last >= 0) for (int j = 0; j < rings - 1; j++)
					mesh.Quad(last + j, last + j + 1, first + j, first + j + 1);
				last = first;
			}
		}
	}
}
