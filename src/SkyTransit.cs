/*
 * Draws a short flare whose strength follows Envelope over Lasts seconds of elapsed time. Streaks,
 * a pulse and a haze are placed on a plane depth units along the view's forward vector, sized by
 * the view's half-height at that depth. Streak directions, speeds and tints are hashed from a
 * fixed seed, so every flare shows the same pattern moving at the same pace.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ValriNex
{
	/// <summary>
	/// A brief flare in front of the camera. Streaks burst out from its centre, a bright pulse widens
	/// behind them, and a wide haze dies first.
	/// </summary>
	public static class SkyTransit
	{
		/// <summary>Seconds from the first to the last.</summary>
		public const double Lasts = 2.2;
		/// <summary>Seconds over which a flare rises; the rest is the decay curve.</summary>
		private const double Rise = 0.12;
		/// <summary>Streaks in one flare.</summary>
		private const int Streaks = 110;

		/// <summary>
		/// How strong a flare is (0 → 1): a linear rise, then a squared decay. <paramref name="since"/> is
		/// how long the light has run, in seconds; outside a flare's own life there is nothing.
		/// </summary>
		public static double Envelope(double since)
		{
			if (since <= 0 || since >= Lasts) return 0;
			// Linear rise: at 0.06 s the envelope is 0.5.
			if (since < Rise) return since / Rise;
			double fall = (Lasts - since) / (Lasts - Rise);
			// Squared fall from 1 at Rise to 0 at Lasts: at 1.16 s, fall is 1.04 / 2.08 = 0.5,
			// which gives 0.25.
			return fall * fall;
		}

		/// <summary>
		/// One flare at <paramref name="depth"/> in front of the camera, scaled to the view: streaks that
		/// start near its centre and move outward, thinning as they leave the picture.
		/// </summary>
		public static void Draw(ISkyMesh streaks, ISkyMesh glow, FlareView view, Rgba colour, double since,
			float strength, double depth)
		{
			double life = Envelope(since) * strength;
			if (life <= 0 || depth <= 0) return;
			// Half the visible height at that depth; every size below is measured in this unit.
			double span = depth * view.TanHalfHeight;
			/* Streaks can exit through the screen corner, not only along the longer side: include the
			 * corner distance. */
			double far = Math.Sqrt(1 + view.Aspect * view.Aspect) + 0.2;
			var center = view.Forward * depth;
			var white = new Rgba(1, 1, 1, 1);
			for (int s = 0; s < Streaks; s++)
			{
				double bearing = 2 * Math.PI * SkyNoise.Hash(4021, s);
				double speed = 0.9 + 1.8 * SkyNoise.Hash(4021, s + 200);
				/* How far along its own travel it is, 0 → 1, wrapping. */
				double travel = (SkyNoise.Hash(4021, s + 400) + since * speed * 0.6) % 1;
				// Squaring the travel keeps streaks short and near the centre at first, then sends
				// them racing outward as they lengthen; the head sits 0.04 + 0.5 × travel² beyond
				// the tail.
				double from = 0.06 + travel * travel * far, to = from + 0.04 + 0.5 * travel * travel;
				var outward = view.Right * Math.Cos(bearing) + view.Up * Math.Sin(bearing);
				// Perpendicular to outward in the view plane, widening from 0.003 to 0.019
				// half-heights as the streak travels.
				var side = (view.Up * Math.Cos(bearing) - view.Right * Math.Sin(bearing)) * (span * (0.003 + 0.016 * travel));
				var tint = Rgba.Lerp(colour, white, (float) (0.75 * SkyNoise.Hash(4021, s + 600)));
				var tail = tint; var head = tint;
				// The tail end is fully transparent, and the head is brighter the further out it
				// is.
				tail.a = 0; head.a = (float) Math.Max(0, Math.Min(1, life * (0.35 + 0.65 * travel)));
				var k = center + outward * (from * span);
				// The tail end is narrower than the head (0.3 of side). Quad below relies on these
				// four Adds returning consecutive indices.
				int first = streaks.Add(k - side * 0.3, 0, 0.5f, tail);
				streaks.Add(k + side * 0.3, 1, 0.5f, tail);
				streaks.Add(center + outward * (to * span) - side, 0, 0.5f, head);
				streaks.Add(center + outward * (to * span) + side, 1, 0.5f, head);
				streaks.Quad(first, first + 1, first + 2, first + 3);
			}

			/* The pulse: half tinted, widening as the flare runs. */
			var cover = Rgba.Lerp(colour, white, 0.5f);
			cover.a = (float) Math.Min(1, life * 0.55);
			// Grows from 0.25 half-heights to about 2.23 at the end of Lasts.
			double pulse = span * (0.25 + 0.9 * since);
			SkyShapes.Billboard(glow, center, view.Right * pulse, view.Up * pulse, cover);
			/*
			 * A wide haze covering the corners, gone 0.45 seconds in.
			 */
			double haze = Math.Max(0, 1 - since / 0.45) * strength;
			if (haze <= 0) return;
			var coverage = Rgba.Lerp(colour, white, 0.7f);
			coverage.a = (float) Math.Min(1, haze * 0.55);
			double spread = span * far * 2;
			SkyShapes.Billboard(glow, center, view.Right * spread, view.Up * spread, coverage);
		}
	}
}
