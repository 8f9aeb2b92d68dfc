/*
 * Decides, for each of a fixed number of slots, whether a meteor is in flight at a given time. It
 * uses only hashes of the seed, slot and meteor number, so any moment can be drawn without stored
 * state. Draw asks Alive for each slot, derives that meteor's start, heading, size and colour from
 * its number, and builds a tapered tail strip plus a head billboard into one mesh. Night is a
 * separate factor; Draw takes only a strength and never looks at the sun.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ValriNex
{
	/// <summary>
	/// Shooting stars in the night sky. A few slots each run on their own seeded schedule, and each meteor
	/// is a glowing head with a tail that reaches behind it and fades. They are gated by the local star's
	/// height (see <see cref="Night"/>) and drawn over the sky, so they are only ever seen against the dark.
	/// </summary>
	public static class SkyMeteors
	{
		/// <summary>How many can be in the air at once, each on its own schedule.</summary>
		public const int Slots = 4;

		/// <summary>Segments along a tail: enough to taper it smoothly without costing anything.</summary>
		private const int Segments = 10;

		/// <summary>
		/// How visible meteors are here, from 0 to 1. They appear as the sun sinks below the horizon
		/// (<paramref name="sunElevationSine"/> is the sine of its height). They fade out in the upper
		/// part of the atmosphere, and there are none outside it.
		/// </summary>
		public static double Night(double sunElevationSine, double altitude, double atmosphereDepth)
		{
			// No atmosphere, or an eye at or above its top, gives no meteors.
			if (atmosphereDepth <= 0 || altitude >= atmosphereDepth) return 0;
			// Darkness climbs as the sun's sine falls from −0.02 to −0.14, roughly 1 to 8 degrees
			// below the horizon.
			double dark = 1 - SkyShapes.Smooth(-0.14, -0.02, sunElevationSine);
			// Visibility then fades with height, between half and three quarters of the
			// atmosphere's depth.
			return dark * (1 - SkyShapes.Smooth(0.5, 0.75, altitude / atmosphereDepth));
		}

		/// <summary>
		/// Whether a slot has a meteor in the air at <paramref name="seconds"/>. Each slot has its own seeded
		/// period. <paramref name="number"/> counts that slot's meteors, and <paramref name="life"/> is how
		/// far the current one has run, from 0 to 1.
		/// </summary>
		public static bool Alive(int seed, int slot, double seconds, out int number, out double life)
		{
			// Each slot's period is 12 to 40 seconds for hashes in 0 to 1, with a seeded phase on
			// the next line.
			double period = 12 + 28 * SkyNoise.Hash(seed, slot * 31 + 1);
			double cycle = seconds / period + SkyNoise.Hash(seed, slot * 31 + 2);
			double whole = Math.Floor(cycle);
			// Reduced modulo 1000003 so the count fits an int however long the clock runs.
			number = (int) (whole % 1000003);
			life = 0;
			double duration = 0.5 + 0.8 * SkyNoise.Hash(seed + slot * 7919, number);
			// Each meteor starts at a seeded delay inside its cycle that still leaves room for its
			// duration. With a 20 s period, a 1 s duration and a hash of 0.5, it starts 9.5 s in
			// and ends at 10.5 s.
			double since = (cycle - whole) * period - SkyNoise.Hash(seed + slot * 104729, number) * (period - duration);
			if (since < 0 || since > duration) return false;
			life = since / duration;
			return true;
		}

		/// <summary>
		/// Draws every live meteor on a sphere <paramref name="far"/> away around <paramref name="up"/>. Each
		/// one starts at a seeded point above the horizon and falls along a seeded heading. A tenth of them
		/// are brighter and greener.
		/// </summary>
		public static void Draw(ISkyMesh mesh, Vec3d up, double far, int seed, double seconds, float strength)
		{
			if (strength <= 0f || far <= 0 || up.Length <= 0) return;
			up = up.Normalized;
			Vec3d east, north;
			SkySurface.Frame(up, out east, out north);
			for (int slot = 0; slot < Slots; slot++)
			{
				int number;
				double life;
				if (!Alive(seed, slot, seconds, out number, out life)) continue;
				int key = seed + 1009 * (slot + 1);
				// Eight hash indices are reserved per meteor and six are used below, so different
				// meteors never share draws.
				int at = number * 8;
				double bearing = 2 * Math.PI * SkyNoise.Hash(key, at);
				// Elevation is 0.45 to 1.25 radians for hashes below 1, always short of straight
				// up, so start is never parallel to up and down can be normalised.
				double height = 0.45 + 0.8 * SkyNoise.Hash(key, at + 1);
				var start = up * Math.Sin(height) + (east * Math.Cos(bearing) + north * Math.Sin(bearing)) * Math.Cos(height);
				// Removes start's own component from −up, leaving the direction along the sky
				// toward the horizon.
				var down = (start * Vec3d.Dot(up, start) - up).Normalized;
				var side = Vec3d.Cross(start, down);
				// Up to ±1.1 radians off straight down, turned through side.
				double tilt = (SkyNoise.Hash(key, at + 2) - 0.5) * 2.2;
				var heading = down * Math.Cos(tilt) + side * Math.Sin(tilt);
				bool bright = SkyNoise.Hash(key, at + 3) < 0.1;
				double travel = 0.1 + 0.18 * SkyNoise.Hash(key, at + 4);
				double head = travel * life;
				// The tail never exceeds the distance travelled, so it never reaches behind the
				// start point; bright meteors get 1.5 times the length.
				double tail = Math.Min(head, (0.07 + 0.07 * SkyNoise.Hash(key, at + 5)) * (bright ? 1.5 : 1));
				double width = bright ? 0.0044 : 0.0024;
				// The square root of a sine of life: zero at birth and at death, and quick to
				// brighten.
				double light = strength * (bright ? 1 : 0.9) * Math.Sqrt(Math.Max(0, Math.Sin(Math.PI * life)));
				var headColour = bright ? new Rgba(0.82f, 1f, 0.88f, 1f) : new Rgba(1f, 0.96f, 0.86f, 1f);
				var tailColour = new Rgba(1f, 0.55f, 0.28f, 1f);
				int prior = -1;
				var tip = start;
				for (int segment = 0; segment <= Segments; segment++)
				{
					double along = segment / (double) Segments;
					// Angle along the great circle from start toward heading; along 0 is the
					// tail's end and 1 is the head.
					double angle = head - tail * (1 - along);
					var direction = start * Math.Cos(angle) + heading * Math.Sin(angle);
					// The half-width tapers from 0.15 of full at the tail end to full at the head.
					var half = Vec3d.Cross(direction, heading).Normalized * (far * width * (0.15 + 0.85 * along));
					tip = direction * far;
					var c = Rgba.Lerp(tailColour, headColour, (float) along);
					// Alpha follows along^1.3, so the tail end is transparent.
					c.a = (float) Math.Max(0, Math.Min(1, light * Math.Pow(along, 1.3)));
					int v = mesh.Add(tip - half, 0, 0.5f, c);
					mesh.Add(tip + half, 1, 0.5f, c);
					if (prior >= 0) mesh.Quad(prior, prior + 1, v, v + 1);
					prior = v;
				}
				Vec3d right, upward;
				// After the loop, tip holds the head's position from the last segment, which is
				// where the glow billboard goes.
				SkyShapes.Facing(tip, up, out right, out upward);
				double size = far * width * 3;
				var glow = headColour;
				glow.a = (float) Math.Max(0, Math.Min(1, light));
				SkyShapes.Billboard(mesh, tip, right * size, upward * size, glow);
			}
		}
	}
}
