using System;

namespace ValriNex
{
    /// <summary>
    /// Cheap procedural texture masters, each mapping texture coordinates to a brightness in 0..1.
    /// </summary>
    public static class SkyTextures
    {
        static double Clamp01(double v)
        {
            return v < 0 ? 0 : v > 1 ? 1 : v;
        }

        static double Smooth(double a, double b, double x)
        {
            // a must differ from b; equal bounds give NaN or infinity here, and Clamp01 passes NaN
            // through.
            var t = Clamp01((x - a) / (b - a));
            return t * t * (3 - 2 * t);
        }

        /// <summary>Soft round glow.</summary>
        public static float Glow(float u, float v)
        {
            double x = u * 2 - 1;
            double y = v * 2 - 1;
            var d2 = x * x + y * y;
            if (d2 >= 1)
            {
                return 0;
            }

            // Lift the core, fade to zero at the rim, so additive stacking never makes a box.
            return (float)(Math.Exp(-d2 * 4.5) - Math.Exp(-4.5));
        }

        /// <summary>A star: a bright core and halo, cross beams along the axes and faint diagonal spikes.</summary>
        public static float Star(float u, float v)
        {
            double x = u * 2 - 1;
            double y = v * 2 - 1;
            var r2 = x * x + y * y;
            var ax = Math.Abs(x);
            var ay = Math.Abs(y);
            var core = Math.Exp(-r2 * 260);
            var halo = Math.Exp(-r2 * 30) * 0.5;
            var beamX = Math.Pow(Math.Max(0, 1 - ax), 1.7);
            var beamY = Math.Pow(Math.Max(0, 1 - ay), 1.7);
            // Each beam is thin across its axis and fades along it toward the quad edge.
            var cross = (Math.Exp(-ay * 85) * beamX + Math.Exp(-ax * 85) * beamY) * 0.85;
            // Scaling by 0.7071 (about 1/√2) rotates the axes by 45° for the diagonal spikes.
            var diag = (x + y) * 0.7071;
            var diag2 = (x - y) * 0.7071;
            var spikes = (Math.Exp(-Math.Abs(diag2) * 110) * Math.Pow(Math.Max(0, 1 - Math.Abs(diag)), 3.4) +
                          Math.Exp(-Math.Abs(diag) * 110) * Math.Pow(Math.Max(0, 1 - Math.Abs(diag2)), 3.4)) *
                         0.28;
            // Fades to zero between 0.8 and 1 of the larger axis distance, so the quad border is
            // black.
            var taper = 1 - Smooth(0.8, 1.0, Math.Max(ax, ay));
            return (float)(Clamp01(core + halo + cross + spikes) * taper);
        }

        /// <summary>A ridge that peaks where <paramref name="n" /> is 0.5 and falls to zero away from it.</summary>
        static double Ridge(double n, double sharpness)
        {
            // Zero once |2n - 1| reaches 0.625, so only n between about 0.19 and 0.81 lights.
            return Math.Pow(Math.Max(0, 1 - Math.Abs(2 * n - 1) * 1.6), sharpness);
        }

        // Bright along-jet knots as { position, brightness, width }.
        static readonly double[,] KnotsAlong = { { 0.11, 1.00, 0.03 }, { 0.29, 0.45, 0.018 }, { 0.47, 0.80, 0.045 }, { 0.83, 0.65, 0.024 } };

        /// <summary>A beam running along v: brightest on its axis, with noise filaments, knots and a winding streak along its length.</summary>
        public static float Beam(float u, float v)
        {
            double x = u * 2 - 1;
            var a = Math.Abs(x);
            if (a >= 0.98)
            {
                return 0;
            }

            var core = Math.Exp(-x * x * 34);
            var upper = Math.Exp(-x * x * 6.5);
            var rot = SkyNoise.Loop((x * 2) + 11, v, 4, 3) - 0.5;
            var fil = Ridge(SkyNoise.Loop(((x + (0.45 * rot)) * 6) + 40, v, 5, 4), 3);
            var cl = SkyNoise.Loop((x * 3) + 71, v, 6, 3);
            double knots = 0;
            for (var n = 0; n < KnotsAlong.GetLength(0); n++)
            {
                var d = v - KnotsAlong[n, 0] + (0.07 * x * x);
                // Wraps d into [-0.5, 0.5], so the knots repeat with v period 1 in step with the
                // wrapping noise.
                d -= Math.Round(d);
                // Knots are narrow ahead (d > 0) and long behind.
                var w = KnotsAlong[n, 2] * (d > 0 ? 0.55 : 1.6);
                knots += KnotsAlong[n, 1] * Math.Exp(-(d * d) / (w * w));
            }

            knots *= Math.Exp(-x * x * 9);
            // The constant is 4π, giving two windings per unit of v, so the streak also wraps at v
            // = 1.
            var xk = x - (0.38 * Math.Sin(12.566370614359172 * v + (5 * rot)));
            var streak = Math.Exp(-xk * xk * 150) * Math.Max(0, (SkyNoise.Loop(61, v, 7, 2) * 2) - 0.6);
            var open = 0.14 + (0.62 * fil) + (0.22 * cl);
            var t = (upper * open) + (core * (0.28 + (0.5 * cl))) + (0.62 * knots) + (0.28 * streak * upper);
            // Reaches zero at |x| = 0.98, where the early return starts.
            return (float)Clamp01(t * (1 - Smooth(0.7, 0.98, a)));
        }

        /// <summary>A sheath around a beam: a bright band on each side of the axis with a dimmer middle, filaments running along v and a ragged outer edge.</summary>
        public static float Sheath(float u, float v)
        {
            double x = u * 2 - 1;
            var a = Math.Abs(x);
            if (a >= 0.985)
            {
                return 0;
            }

            // The bright band peaks at |x| = 0.64 on each side.
            var rise = Math.Exp(-(a - 0.64) * (a - 0.64) / 0.05);
            var flutter = SkyNoise.Loop((x * 2) + 5, v, 6, 3);
            // Flutter above 0.35 pushes the fade start out from 0.68 to at most about 0.81.
            var m = (0.34 + (0.66 * rise)) * (1 - Smooth(0.68 + (0.2 * Math.Max(0, flutter - 0.35)), 0.985, a));
            var ruffle = SkyNoise.Loop((x * 1.5) + 31, v, 3, 3) - 0.5;
            // The v offsets shear the filaments, and because Loop wraps v itself, the result still
            // tiles.
            var f1 = Ridge(SkyNoise.Loop(((x + (0.5 * ruffle)) * 3.5) + 90, v + (0.17 * x) + (0.12 * ruffle), 4, 4), 2);
            var f2 = Ridge(SkyNoise.Loop(((x - (0.5 * ruffle)) * 5) + 130, v - (0.23 * x), 6, 3), 3);
            var cl = SkyNoise.Loop((x * 1.2) + 151, v, 3, 2);
            var t = 0.55 + (0.34 * f1) + (0.2 * f2) + (0.3 * Math.Max(0, cl - 0.3));
            // The Min caps t at 1.15 so it can brighten m a little without spreading the bright
            // areas.
            return (float)Clamp01(m * Math.Min(1.15, t));
        }

        /// <summary>A lobe: a cloudy glow that fades from the centre, with a shredded, warped ring part way out.</summary>
        public static float JetLobe(float u, float v)
        {
            double x = u * 2 - 1;
            double y = v * 2 - 1;
            var r = Math.Sqrt((x * x) + (y * y));
            if (r >= 1)
            {
                return 0;
            }

            // Domain warp: each offset is at most ±0.275, and the ring below is measured in the
            // warped frame.
            var xw = x + (0.55 * (SkyNoise.Fbm((x * 2.2) + 19, (y * 2.2) + 3, 3) - 0.5));
            var yw = y + (0.55 * (SkyNoise.Fbm((x * 2.2) + 7, (y * 2.2) + 41, 3) - 0.5));
            var rw = Math.Sqrt((xw * xw) + (yw * yw));
            var shred = Ridge(SkyNoise.Fbm((xw * 4) + 53, (yw * 4) + 29, 4), 2);
            var cloud = Math.Pow(1 - r, 1.3) * (0.25 + (1.1 * SkyNoise.Fbm((xw * 3) + 83, (yw * 3) + 61, 4)));
            var axis = Math.Exp(-(rw - 0.62) * (rw - 0.62) * 22);
            // Ring brightness near the rim is kept by the low 0.35 power of 1 - r.
            var t = cloud + (axis * (0.14 + (0.55 * shred)) * Math.Pow(1 - r, 0.35));
            return (float)Clamp01(t * (1 - Smooth(0.82, 0.99, r)));
        }

        /// <summary>Tiling rays: stretched striations with fine strands and a little foam.</summary>
        public static float Rays(float u, float v)
        {
            // The warp terms are themselves Torus noise, so every texture built from them still
            // tiles at u and v of 1.
            var ruffle = SkyNoise.Torus(u, v, 4, 3, 2) - 0.5;
            var sharp = SkyNoise.Torus(u + (0.04 * ruffle), v, 14, 2, 3);
            var strand = Ridge(SkyNoise.Torus(u + (0.02 * ruffle) + 0.31, v + 0.17, 40, 3, 3), 2);
            var foam = SkyNoise.Torus(u + 0.57, v + 0.4, 8, 5, 2);
            return (float)Clamp01(0.08 + (0.85 * Smooth(0.34, 0.78, sharp)) + (0.34 * strand) + (0.3 * (foam - 0.5)));
        }

        /// <summary>Tiling wisps: a warped noise field with thin threads through it.</summary>
        public static float Wisp(float u, float v)
        {
            var rot = SkyNoise.Torus(u, v, 3, 3, 3) - 0.5;
            var scale = SkyNoise.Torus(u + 0.5, v + 0.5, 3, 3, 3) - 0.5;
            var field = SkyNoise.Torus(u + (0.22 * rot), v + (0.22 * scale), 6, 5, 4);
            var thread = Ridge(SkyNoise.Torus(u + (0.2 * scale), v + (0.2 * rot), 9, 7, 3), 3);
            return (float)Clamp01((0.85 * Smooth(0.34, 0.76, field)) + (0.4 * thread));
        }

        /// <summary>A round point with a flat bright centre and a soft edge.</summary>
        public static float Point(float u, float v)
        {
            double x = u * 2 - 1;
            double y = v * 2 - 1;
            var r = Math.Sqrt((x * x) + (y * y));
            if (r >= 0.96)
            {
                return 0;
            }

            // The extra term is zero at r = 0.96, so the cut is seamless. The centre goes above 1
            // and is clamped flat.
            return (float)Clamp01(1 - Smooth(0.16, 0.5, r) + (0.35 * (0.96 - r) * (0.96 - r)));
        }

        /// <summary>A galaxy: a bright centre, a faint disc with spiral arms and dark dust lanes.</summary>
        public static float Galaxy(float u, float v)
        {
            double x = u * 2 - 1;
            double y = v * 2 - 1;
            var r = Math.Sqrt((x * x) + (y * y));
            if (r >= 0.97)
            {
                return 0;
            }

            var core = (0.85 * Math.Exp(-r * r * 38)) + (0.55 * Math.Exp(-r * 4.6) * (1 - Smooth(0.6, 0.97, r)));
            var dust = SkyNoise.Fbm((x * 21) + 31, (y * 21) + 7, 4) - 0.5;
            var disk = SkyNoise.Fbm((x * 6) + 3, (y * 6) + 17, 3) - 0.5;
            var t = core * (1 + (0.9 * dust) + (0.8 * disk));
            var arms = SkyNoise.Fbm((x * 3) + 11, (y * 3) + 5, 3) - 0.5;
            var spiral = Math.Pow(Math.Max(0, Math.Sin((r + (0.12 * arms)) * 34)), 6) * Smooth(0.3, 0.5, r) * (1 - Smooth(0.65, 0.9, r));
            t += 0.03 * spiral * Smooth(0.45, 0.62, SkyNoise.Fbm((x * 2.2) + 41, (y * 2.2) + 23, 3));
            var lane = Math.Exp(-Math.Pow((y - (0.16 * x) + (0.35 * arms)) / 0.03, 2)) +
                       (0.7 * Math.Exp(-Math.Pow((y + 0.11 + (0.1 * x) - (0.45 * arms)) / 0.02, 2)));
            // Lanes darken by at most 62%, and only inside r < 0.55.
            t *= 1 - (0.62 * Clamp01(lane) * (1 - Smooth(0.18, 0.55, r)));
            return (float)Clamp01(t * (1 - Smooth(0.85, 0.97, r)));
        }

        /// <summary>A long glowing needle: thin across, brightest at its middle.</summary>
        public static float Needle(float u, float v)
        {
            double x = u * 2 - 1;
            double y = v * 2 - 1;
            if (Math.Abs(x) >= 1 || Math.Abs(y) >= 1)
            {
                return 0;
            }

            // Normalised to 1 on the axis and 0 at |y| = 1.
            var thin = (Math.Exp(-y * y * 11) - Math.Exp(-11)) / (1 - Math.Exp(-11));
            // Gives 1.4 at the middle before the clamp, so the centre saturates.
            var along = Math.Pow(1 - Math.Abs(x), 1.6) + (0.4 * Math.Exp(-x * x * 45) * (1 - Math.Abs(x)));
            return (float)Clamp01(thin * along);
        }

        /// <summary>A hexagonal blister with a brighter rim.</summary>
        public static float Hex(float u, float v)
        {
            var x = Math.Abs((u * 2) - 1);
            var y = Math.Abs((v * 2) - 1);
            // Hexagon distance from the flat top and the 30° edges (0.866 ≈ √3/2); dividing by
            // 0.84 puts the edge at 0.84 of the half size.
            var r = Math.Max(y, (0.866 * x) + (0.5 * y)) / 0.84;
            if (r >= 1)
            {
                return 0;
            }

            // Brightness is 0.38 inside, rises to the rim from 0.6 to 0.9, then fades out by r =
            // 1.
            return (float)Clamp01(((0.38 + (0.62 * Smooth(0.6, 0.9, r))) * (1 - Smooth(0.9, 1.0, r))));
        }

        /// <summary>A round blister with a brighter rim and a soft edge.</summary>
        public static float Disc(float u, float v)
        {
            double x = (u * 2) - 1;
            double y = (v * 2) - 1;
            var r = Math.Sqrt((x * x) + (y * y));
            if (r >= 0.96)
            {
                return 0;
            }

            // Brightness is 0.32 in the middle and reaches full at r = 0.82, just before the edge
            // fades.
            return (float)Clamp01((0.32 + (0.68 * Smooth(0.5, 0.82, r))) * (1 - Smooth(0.82, 0.96, r)));
        }

        /// <summary>A thin, faint ring near the edge.</summary>
        public static float RingGhost(float u, float v)
        {
            double x = (u * 2) - 1;
            double y = (v * 2) - 1;
            var r = Math.Sqrt((x * x) + (y * y));
            if (r >= 0.98)
            {
                return 0;
            }

            // A narrow Gaussian centred on r = 0.8.
            return (float)Clamp01(Math.Exp(-(r - 0.8) * (r - 0.8) * 190) * (1 - Smooth(0.92, 0.98, r)));
        }

        /// <summary>A mottled disc: a glow fading from the centre, broken into knots by value noise.</summary>
        public static float Lobe(float u, float v)
        {
            double x0 = (u * 2) - 1;
            double y0 = (v * 2) - 1;
            var r = Math.Sqrt((x0 * x0) + (y0 * y0));
            if (r >= 1)
            {
                return 0;
            }

            var k = (0.65 * SkyNoise.Value((u * 6) + 3, (v * 6) + 11)) + (0.35 * SkyNoise.Value(u * 17, v * 17));
            // k is in [0, 1], so the noise scales brightness by 0.25 to 1.75, plus a bump near r =
            // 0.55.
            var a = Math.Pow(1 - r, 1.4) * (0.65 + (0.35 * Math.Exp(-(r - 0.55) * (r - 0.55) * 18))) * (0.25 + (1.5 * k));
            return (float)Clamp01(a);
        }
    }
}
