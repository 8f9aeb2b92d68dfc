/*
 * Builds a fixed array of stars once in the constructor from five hash draws per star, then
 * redraws all of them on every Draw call. Draw turns each star's distance from the eye into a
 * brightness and a billboard size. It hides stars behind a sphere at the origin as seen from the
 * eye, and writes positions relative to the eye.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ValriNex
{
	/// <summary>
	/// A field of distant stars around a body, hidden behind its shadow. Positions are seeded throughout a
	/// flattened shell from <see cref="Inner"/> to <see cref="Outer"/> radii. Brightness is drawn so most
	/// stars are faint and a few are striking, and the colour comes from a small set. The seen brightness
	/// and size fall off with distance.
	/// </summary>
	public class StarField
	{
		/// <summary>How many stars this field draws.</summary>
		public const int Count = 9000;

		/// <summary>The nearest and furthest a star sits, in horizon radii.</summary>
		private const double Inner = 150, Outer = 16000;

		private struct Star
		{
			public Vec3d At;
			/* Brightness in magnitudes. */
			public double Magnitude;
			public Rgba Colour;
		}

		private readonly Star[] stars = new Star[Count];

		public StarField(double horizonRadius, int seed)
		{
			// The radius runs from 150 to 16000 horizon radii; raising the hash to the 0.85 power
			// leans stars toward the outer part.
			for (int i = 0; i < Count; i++)
			{
				/* Distances spread geometrically between the shells. */
				double radius = horizonRadius * Inner * Math.Pow(Outer / Inner, Math.Pow(SkyNoise.Hash(seed, i * 5), 0.85));
				/* A point on the sphere, squashed so the field lies in a thick disc. */
				double scatter = SkyNoise.Hash(seed, i * 5 + 1) * 2 - 1;
				double turns = SkyNoise.Hash(seed, i * 5 + 2) * 2 * Math.PI;
				// A height in −1 to 1 and a turn angle place a point on the unit sphere; its y is
				// then squashed by 0.65.
				double across = Math.Sqrt(1 - scatter * scatter);
				// For evenly spread hashes, the tone thresholds give the four colours shares of
				// 0.5, 0.2, 0.17 and 0.13.
				double tone = SkyNoise.Hash(seed, i * 5 + 4);
				stars[i] = new Star
				{
					At = new Vec3d(across * Math.Cos(turns) * radius, scatter * radius * 0.65, across * Math.Sin(turns) * radius),
					/* Heavily weighted toward faint: most are dim, a few bright. */
					Magnitude = -0.5 + 4.8 * Math.Pow(SkyNoise.Hash(seed, i * 5 + 3), 5),
					/* Mostly warm, some orange and white, a few blue. */
					Colour = tone < 0.5 ? new Rgba(1f, 0.78f, 0.52f, 1f)
						: tone < 0.7 ? new Rgba(1f, 0.58f, 0.4f, 1f)
						: tone < 0.87 ? new Rgba(1f, 0.95f, 0.86f, 1f)
						: new Rgba(0.7f, 0.81f, 1f, 1f)
				};
			}
		}

		/// <summary>
		/// Draws the stars as seen from <paramref name="eye"/>. Stars behind the body's shadow sphere of
		/// radius <paramref name="shadow"/> are hidden, and a star is softened at the shadow's edge.
		/// <paramref name="strength"/> is the master visibility.
		/// </summary>
		public void Draw(ISkyMesh mesh, Vec3d eye, double shadow, float strength)
		{
			if (strength <= 0f || eye.IsBad) return;
			// Width, in radians, of the soft band just outside the shadow's edge.
			const double gleam = 0.003;
			double distance = eye.Length;
			// Angular radius of the shadow sphere as seen from the eye; from inside the sphere it
			// is π/2.
			double angle = distance > shadow ? Math.Asin(shadow / distance) : Math.PI / 2;
			double onset = Math.Cos(angle), cut = Math.Cos(angle + gleam);
			var toBody = eye.Normalized * -1.0;
			var reference = new Vec3d(0, 1, 0); var alternate = new Vec3d(1, 0, 0);
			for (int i = 0; i < Count; i++)
			{
				var part = stars[i].At - eye;
				double mag = part.Length;
				if (mag <= 0) continue;
				var direction = part * (1 / mag);
				// Cosine between the star's direction and the direction to the body's centre.
				// Stars nearer than the eye's own distance get −1 and are never hidden.
				double cosine = mag > distance ? Vec3d.Dot(direction, toBody) : -1;
				/* Behind the body: hidden. */
				if (cosine > onset) continue;
				// Each tenfold step in distance takes 2 off; at 2e16 units the distance term is
				// zero.
				double apparent = stars[i].Magnitude - 2 * Math.Log10(mag / 2e16);
				// Mapped into 0.2 to 1: a value of 0 gives 0.68 and a value of 1.6 gives 1.
				double alpha = Math.Max(0.2, Math.Min(1, 0.68 + 0.2 * apparent)) * strength;
				/* Faded in across the shadow's edge. */
				if (cosine > cut) alpha *= SkyShapes.Smooth(angle, angle + gleam, Math.Acos(cosine));
				// Fades out stars whose alpha has dropped toward 0.05 or below, as happens when
				// strength is small.
				alpha *= SkyShapes.Smooth(0.01, 0.05, alpha);
				if (alpha <= 0.0005) continue;
				// Proportional to distance, so a star keeps the same apparent size at any range:
				// 0.0019 times a factor of 0.7 to 2.15.
				double size = 0.0019 * Math.Max(0.7, Math.Min(2.15, 1 + 0.24 * apparent)) * mag;
				// Crosses with the y axis unless the direction is nearly vertical, where that
				// product would vanish; then it uses the x axis.
				var right = Vec3d.Cross(direction, Math.Abs(direction.y) < 0.99 ? reference : alternate).Normalized;
				var up = Vec3d.Cross(right, direction);
				var tint = stars[i].Colour;
				tint.a = (float) alpha;
				// Placed at part, relative to the eye, so the mesh is built around the eye.
				SkyShapes.Billboard(mesh, part, right * size, up * size, tint);
			}
		}
	}
}
