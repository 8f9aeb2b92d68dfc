// A star's wind: bands winding out along its streams, streaks running out along them
// and across the sky, and now and then an ejection, a cloud of puffs behind a bright front.

using System;

namespace ValriNex
{
	/// <summary>
	/// Builds three kinds of wind geometry into ISkyMesh buffers, positioned relative to the camera
	/// with the star at centre: spiral bands, short streaks and periodic ejections.
	/// </summary>
	public static class SkyWind
	{
		/// <summary>
		/// Counts of puffs per ejection cloud, points along an ejection's front, and points along
		/// each band.
		/// </summary>
		const int CloudPuffs = 90;
		const int FrontPoints = 24;
		const int BandPoints = 40;

		static readonly Rgba White = new Rgba(1f, 1f, 1f, 1f);

		/// <summary>
		/// Fractional part in [0, 1), also for negatives: -0.25 gives 0.75.
		/// </summary>
		static double Frac(double v)
		{
			return v - Math.Floor(v);
		}

		static double Clamp01(double v)
		{
			if (v < 0) return 0;
			if (v > 1) return 1;
			return v;
		}

		static Rgba With(Rgba c, double alpha)
		{
			c.a = (float)Clamp01(alpha);
			return c;
		}

		// How much of a point shows past the star: all of it beside the disc, only `across` of
		// it where it lies in front of the disc, and none where the disc hides it.
		public static double Shows(Vec3d point, Vec3d centre, double radius, double across)
		{
			double dist = point.Length;
			if (!(dist > 0)) return 1;
			double along = Vec3d.Dot(centre, point) / dist;
			if (!(along > 0)) return 1;
			double off = Vec3d.Cross(centre, point).Length / dist;
			double clear = SkyShapes.Smooth(0.88 * radius, radius, off);
			return clear + (1 - clear) * (along < dist ? 0 : across);
		}

		public static void Draw(ISkyMesh streaks, ISkyMesh puffs, Vec3d centre, Vec3d pole,
			Vec3d meridian, double radius, GlowStyle s, Rgba colour, double seconds, float strength,
			ISkyMesh bands = null)
		{
			// Nothing is built unless strength, radius and Wind are positive and WindReach exceeds
			// 1.5 radii; NaN fails each of these tests. Wind scales the strength of every part.
			if (!(strength > 0) || !(radius > 0) || !(s.Wind > 0) || !(s.WindReach > 1.5)) return;
			Frame f = new Frame(pole, meridian);
			// Without a bands mesh, bands and ejection fronts go into the puffs mesh.
			Bands(bands ?? puffs, f, centre, radius, s, colour, seconds, strength * s.Wind);
			Streaks(streaks, f, centre, radius, s, colour, seconds, strength * s.Wind);
			if (s.EjectionPeriod > 0)
				Ejections(puffs, bands ?? puffs, f, centre, radius, s, colour, seconds, strength * s.Wind);
		}

		static void Stream(GlowStyle s, int k, int streams, out double latitude, out double longitude)
		{
			// Latitude lies within ±0.45 radians. Longitudes are spaced evenly, each jittered by
			// up to half a slot: with 4 streams, k = 1 and hash 0.5, the longitude is 2π·1.25/4 =
			// 1.96 radians.
			latitude = (SkyNoise.Hash(s.Seed + k, 604) - 0.5) * 0.9;
			longitude = 2 * Math.PI * (k + 0.5 * SkyNoise.Hash(s.Seed + k, 606)) / streams;
		}

		static void Bands(ISkyMesh mesh, Frame f, Vec3d centre, double radius, GlowStyle s,
			Rgba colour, double seconds, double strength)
		{
			// reach is the wind's length past the surface, in radii. drift turns the whole pattern
			// over time.
			double reach = s.WindReach - 1;
			double drift = s.WindWinding * s.WindSpeed;
			int streams = Math.Max(1, s.WindStreams);
			for (int k = 0; k < streams; k++)
			{
				double latitude, longitude;
				Stream(s, k, streams, out latitude, out longitude);
				longitude += drift * seconds;
				// The texture offset cycles with time and is the same for every stream.
				double scroll = Frac(s.WindSpeed * seconds / 4);
				int last = -1;
				for (int n = 0; n < BandPoints; n++)
				{
					double along = n / (BandPoints - 1.0);
					// Runs from 1.05 to 1.05 + 0.85·reach radii; WindReach 5 gives up to 4.45.
					double r = 1.05 + reach * 0.85 * along;
					// Longitude lags by WindWinding per radius out, which winds the band into a
					// spiral. The point 0.1 radius further out gives the ribbon's direction.
					Vec3d p = centre + f.Direction(latitude, longitude - s.WindWinding * (r - 1)) * (radius * r);
					Vec3d ahead = centre + f.Direction(latitude, longitude - s.WindWinding * (r - 0.9))
						* (radius * (r + 0.1));
					double dist = p.Length;
					double lump = SkyNoise.Value((r - s.WindSpeed * seconds) * 1.3, k * 7.3 + s.Seed % 41);
					// Fades in over the first 12 percent and out toward the tip. The lump term
					// brightens clumps that move outward with time, the distance term dims the
					// band close to the camera, and Shows dims it where the disc covers it.
					double alpha = strength * 0.24 * SkyShapes.Smooth(0, 0.12, along) * Math.Pow(1 - along, 1.3)
						* (0.1 + 2.4 * lump * lump) * SkyShapes.Smooth(0.5, 2.5, dist / radius)
						* Shows(p, centre, radius, 0.15);
					// Width is capped at 5 percent of the distance from the camera.
					double width = Math.Min(radius * (0.09 + 0.09 * r) * (0.55 + 0.9 * lump), 0.05 * dist);
					Vec3d side = SkyMath.RibbonSide(p, ahead - p) * width;
					Rgba c = With(Rgba.Lerp(colour, White, (float)(0.3 * (1 - along))), alpha);
					float u = (float)((r - 1.05) / 4 - scroll + 0.37 * k);
					// Two vertices per point, at v 0 and 1. Each quad joins the previous pair to
					// this one, and last = -1 starts a fresh strip for every stream.
					int first = mesh.Add(p - side, u, 0f, c);
					mesh.Add(p + side, u, 1f, c);
					if (last >= 0) mesh.Quad(last, last + 1, first, first + 1);
					last = first;
				}
			}
		}

		static void Streaks(ISkyMesh mesh, Frame f, Vec3d centre, double radius, GlowStyle s,
			Rgba colour, double seconds, double strength)
		{
			double reach = s.WindReach - 1;
			double drift = s.WindWinding * s.WindSpeed;
			int streams = Math.Max(1, s.WindStreams);
			for (int i = 0; i < s.WindCount; i++)
			{
				int seed = s.Seed + i * 13;
				// The streak's life phase in [0, 1). Its speed is 0.75 to 1.25 times WindSpeed per
				// reach, and a hash sets its starting offset.
				double age = Frac(seconds * s.WindSpeed * (0.75 + 0.5 * SkyNoise.Hash(seed, 601)) / reach
					+ SkyNoise.Hash(seed, 602));
				// A quick rise over the first 7 percent of life, then a fade, with brightness
				// varying by streak.
				double alpha = 0.36 * strength * SkyShapes.Smooth(0, 0.07, age) * Math.Pow(1 - age, 1.1)
					* (0.45 + 0.55 * SkyNoise.Hash(seed, 603));
				// Streaks fainter than one 8-bit step are skipped.
				if (!(alpha > 1 / 255.0)) continue;

				// Three in five ride a stream; the rest go out anywhere.
				double latitude, longitude;
				// i % streams spreads the stream riders across all streams.
				if (i % 5 < 3)
				{
					Stream(s, i % streams, streams, out latitude, out longitude);
					latitude += (SkyNoise.Hash(seed, 605) - 0.5) * 0.35;
					longitude += (SkyNoise.Hash(seed, 607) - 0.5) * 0.4;
					alpha *= 1.2;
				}
				else
				{
					// h is in [-1, 1). Raising it to the 1.4 power before asin pulls streaks
					// toward the equator.
					double h = 2 * SkyNoise.Hash(seed, 608) - 1;
					latitude = Math.Asin(Math.Sign(h) * Math.Pow(Math.Abs(h), 1.4));
					longitude = 2 * Math.PI * SkyNoise.Hash(seed, 609);
				}
				longitude += drift * seconds;

				// The head runs from 1.06 radii at birth to the reach at age 1, and the tail
				// trails it. A head at 3 radii puts the tail at max(1.01, 2.67).
				double outer = 1.06 + (reach - 0.06) * Math.Pow(age, 1.2);
				double inner = Math.Max(1.01, outer - 0.18 - 0.05 * outer);
				Vec3d head = centre + f.Direction(latitude, longitude - s.WindWinding * (outer - 1)) * (radius * outer);
				Vec3d tail = centre + f.Direction(latitude, longitude - s.WindWinding * (inner - 1)) * (radius * inner);
				Vec3d along = head - tail;
				double dist = head.Length;
				if (!(dist > 0 && along.Length > 0)) continue;

				// Dims the streak near the camera, and cuts it as its length on screen grows past
				// a tenth to a fifth of its distance.
				alpha *= SkyShapes.Smooth(0.2, 1.5, dist / radius)
					* (1 - SkyShapes.Smooth(0.1, 0.2, along.Length / dist));
				double headAlpha = alpha * Shows(head, centre, radius, 0.2);
				double tailAlpha = alpha * Shows(tail, centre, radius, 0.2);
				if (!(Math.Max(headAlpha, tailAlpha) > 1 / 255.0)) continue;

				// Width is clamped to between 0.28 and 1.1 percent of the distance.
				double width = radius * (0.035 + 0.011 * outer);
				width = Math.Min(Math.Max(width, 0.0028 * dist), 0.011 * dist);
				Vec3d side = SkyMath.RibbonSide(head, along) * width;
				Rgba c = Rgba.Lerp(colour, White, (float)(0.4 * (1 - age)));
				// One quad per streak, with the tail at u 0 and the head at u 1, each carrying its
				// own alpha.
				int first = mesh.Add(tail - side, 0f, 0f, With(c, tailAlpha));
				mesh.Add(tail + side, 0f, 1f, With(c, tailAlpha));
				mesh.Add(head - side, 1f, 0f, With(c, headAlpha));
				mesh.Add(head + side, 1f, 1f, With(c, headAlpha));
				mesh.Quad(first, first + 1, first + 2, first + 3);
			}
		}

		// The latest two ejections: a cloud of puffs and the bright front that leads it.
		static void Ejections(ISkyMesh mesh, ISkyMesh arc, Frame f, Vec3d centre, double radius,
			GlowStyle s, Rgba colour, double seconds, double strength)
		{
			double reach = s.WindReach * 1.1;
			double speed = s.WindSpeed * 1.5;
			// The current period and the one before are both tried, so an ejection still in flight
			// from the last period keeps drawing.
			int current = (int)Math.Floor(seconds / s.EjectionPeriod);
			for (int k = current - 1; k <= current; k++)
			{
				int seed = s.Seed + k * 7919;
				// Each ejection starts within the first 60 percent of its period. A negative age
				// means it has not started yet.
				double age = seconds - (k + 0.6 * SkyNoise.Hash(seed, 700)) * s.EjectionPeriod;
				if (!(age > 0)) continue;
				// The front grows linearly in radii and is dropped on reaching the reach. With
				// WindReach 4, WindSpeed 0.01 and age 100, front is 2.5 and progress is 1.5/3.4 =
				// 0.44.
				double front = 1 + speed * age;
				if (front >= reach) continue;
				double progress = (front - 1) / (reach - 1);
				double alpha = strength * SkyShapes.Smooth(0, 0.06, progress) * Math.Pow(1 - progress, 1.3);
				if (!(alpha > 1 / 255.0)) continue;

				// Latitude stays within asin(±0.8), about ±53 degrees.
				double latitude = Math.Asin(1.6 * SkyNoise.Hash(seed, 701) - 0.8);
				double longitude = 2 * Math.PI * SkyNoise.Hash(seed, 702);
				Vec3d dir = f.Direction(latitude, longitude);
				// across is built from the pole, or from One when dir lies within about 26 degrees
				// of the pole. beside completes a basis around dir.
				Vec3d across = Vec3d.Cross(dir, Math.Abs(Vec3d.Dot(dir, f.Pole)) < 0.9 ? f.Pole : f.One).Normalized;
				Vec3d beside = Vec3d.Cross(dir, across).Normalized;
				Rgba hot = Rgba.Lerp(colour, new Rgba(1f, 0.45f, 0.3f, 1f), 0.35f);

				for (int n = 0; n < CloudPuffs; n++)
				{
					// Each puff's direction is offset from dir by up to 0.5 radians at a random
					// turn. The square root spreads puffs evenly over the cone rather than
					// bunching them at its axis.
					double spread = 0.5 * Math.Sqrt(SkyNoise.Hash(seed, 800 + n));
					double turn = 2 * Math.PI * SkyNoise.Hash(seed, 900 + n);
					Vec3d way = (dir + (across * Math.Cos(turn) + beside * Math.Sin(turn)) * Math.Tan(spread)).Normalized;
					// Puffs lag behind the front at 68 to 98 percent of its radius, never below
					// 1.05.
					double r = Math.Max(1.05, front * (0.68 + 0.3 * SkyNoise.Hash(seed, 1000 + n)));
					Vec3d p = centre + way * (radius * r);
					double shown = Shows(p, centre, radius, 0.12);
					if (!(shown > 0)) continue;
					Vec3d right, up;
					SkyShapes.Facing(p, f.Pole, out right, out up);
					// Puff size is capped at 7 percent of the distance. Spin gives each puff a
					// fixed angle plus a slow drift with age.
					double size = Math.Min(radius * (0.13 + 0.075 * r) * (0.6 + 0.9 * SkyNoise.Hash(seed, 1100 + n)),
						0.07 * p.Length);
					double spin = 2 * Math.PI * SkyNoise.Hash(seed, 1200 + n)
						+ age * 0.3 * (SkyNoise.Hash(seed, 1300 + n) - 0.5);
					Vec3d x = right * Math.Cos(spin) + up * Math.Sin(spin);
					Vec3d y = up * Math.Cos(spin) - right * Math.Sin(spin);
					SkyShapes.Billboard(mesh, p, x * size, y * size,
						With(hot, alpha * 0.4 * SkyShapes.Smooth(0.2, 1.5, p.Length / radius) * shown));
				}

				// bend is perpendicular to both the view of the star and dir, so the front's arc
				// lies across the line of sight. It falls back to across when dir points nearly
				// along that line.
				Vec3d bend = Vec3d.Cross(centre.Normalized, dir);
				bend = bend.Length > 0.001 ? bend.Normalized : across;
				int last = -1;
				for (int n = 0; n < FrontPoints; n++)
				{
					double along = n / (FrontPoints - 1.0);
					// The arc spans ±0.55 radians around dir.
					double angle = (along - 0.5) * 1.1;
					Vec3d way = dir * Math.Cos(angle) + bend * Math.Sin(angle);
					double ripple = 1 + 0.08 * (SkyNoise.Value(along * 5 + seed % 41, seconds * 0.4) - 0.5);
					Vec3d p = centre + way * (radius * front * ripple);
					double width = Math.Min(radius * (0.09 + 0.06 * front), 0.045 * p.Length);
					// sin(π·along) brings both ends of the front to zero.
					Rgba c = With(Rgba.Lerp(hot, White, 0.35f), alpha * 1.3 * Math.Sin(Math.PI * along)
						* SkyShapes.Smooth(0.2, 1.5, p.Length / radius) * Shows(p, centre, radius, 0.1));
					float u = (float)(along * 1.6 + seed % 7 * 0.13);
					// The ribbon is widened along way, so its thickness runs outward from the
					// star.
					int first = arc.Add(p - way * width, u, 0f, c);
					arc.Add(p + way * width, u, 1f, c);
					if (last >= 0) arc.Quad(last, last + 1, first, first + 1);
					last = first;
				}
			}
		}

		/// <summary>
		/// An orthonormal basis: Pole, then One as the meridian with its pole component removed,
		/// then Two as Pole × One.
		/// </summary>
		struct Frame
		{
			public Vec3d One;
			public Vec3d Two;
			public Vec3d Pole;

			public Frame(Vec3d pole, Vec3d meridian)
			{
				Pole = pole.Normalized;
				Vec3d flat = meridian - Pole * Vec3d.Dot(meridian, Pole);
				// When the meridian is parallel to the pole, the x axis or, if the pole lies near
				// it, the z axis stands in for it.
				if (!(flat.Length > 1e-6))
					flat = Vec3d.Cross(Pole, Math.Abs(Pole.x) < 0.9 ? new Vec3d(1, 0, 0) : new Vec3d(0, 0, 1));
				One = flat.Normalized;
				Two = Vec3d.Cross(Pole, One).Normalized;
			}

			/// <summary>
			/// Latitude is measured from the equator toward Pole. Longitude 0 points along One and
			/// π/2 along Two.
			/// </summary>
			public Vec3d Direction(double latitude, double longitude)
			{
				double c = Math.Cos(latitude);
				return One * (c * Math.Cos(longitude)) + Two * (c * Math.Sin(longitude)) + Pole * Math.Sin(latitude);
			}
		}
	}
}
