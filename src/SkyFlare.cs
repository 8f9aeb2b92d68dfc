/*
 * Builds each bright star's lens flare as camera-facing quads spread over several flare meshes.
 * Strength and Uncovered turn a star's luminosity, distance, size and any body in front of it into
 * numbers, and Brightest ranks those numbers into a fixed set of slots. Draw then takes one chosen
 * star, projects its direction onto the picture, and adds glow, burst, streak, spike, ghost and
 * ring quads. Each quad is placed through a Frame, which turns picture coordinates at a fixed
 * depth into camera-relative metres. Every quad's alpha scales with one faded strength, so a star
 * near the picture edge dims all its parts together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValriNex
{
    /// <summary>
    /// The flare of a very bright star: a white core, coloured corona, starburst spikes, and ghost
    /// discs in a line through the picture centre. How many ghosts and which colours are the star's
    /// own and do not change. Only stars bright enough to see get one, and the brightest ones win
    /// when more than the allowance wants one.
    /// </summary>
    public static class SkyFlare
    {
        /// <summary>
        /// Alpha fraction that unhidden must exceed before the burst, spikes and ring are added at
        /// all.
        /// </summary>
        private const double Seen = 0.002;

        private static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }

        /// <summary>How strongly a star shows a flare. Zero when it is too dim, too far, or too small.</summary>
        public static double Strength(double luminosity, double distance, double radius)
        {
            // A star with no light or at zero distance gets nothing, which also keeps the division
            // and the logarithm below away from zero.
            if (luminosity <= 0 || distance <= 0) return 0;
            const double ReferenceMagnitude = 1.36e10;
            double apparent = ReferenceMagnitude / distance;
            // The logarithm of luminosity times the square of the scaled inverse distance measures
            // how bright the star looks, and the flare ramps in between -3.6 and 0.2 on that
            // scale; ten times the distance lowers the value by 2.
            double bright = SkyShapes.Smooth(-3.6, 0.2, Math.Log10(luminosity * apparent * apparent));
            // Angular radius of the star's disc in radians, with the ratio capped at 1 so Asin
            // stays defined when the camera is inside the star.
            double size = Math.Asin(Math.Min(1.0, radius / distance));
            // A disc wider than about 0.06 rad starts to suppress the flare, down to a fifth of it
            // from 0.35 rad.
            return bright * (1 - 0.8 * SkyShapes.Smooth(0.06, 0.35, size));
        }

        /// <summary>
        /// Fills which[0.. return) and strengths[0.. return) with the brightest stars, most
        /// brilliant first. shows(i) tells how much of flare i can be seen, 0 to 1.
        /// </summary>
        public static int Brightest(IList<double> open, Func<int, double> shows, double least, int[] which, double[] strengths)
        {
            // count is how many slots are filled; strengths stays sorted strongest first, so
            // strengths[slots - 1] is the weakest kept.
            int count = 0, slots = which.Length;
            for (int k = 0; k < open.Count; k++)
            {
                // Once every slot is full, an unscaled value no larger than the weakest kept ends
                // the scan. This is right only when open is in descending order and shows returns
                // at most 1, so no later star could do better.
                if (count == slots && open[k] <= strengths[slots - 1]) break;
                double s = open[k] * shows(k);
                // Stars at or below least, or not beating the weakest of a full list, are passed
                // over.
                if (s <= least || (count == slots && s <= strengths[slots - 1])) continue;
                // With room left, the new entry starts in the next free slot; otherwise it
                // replaces the weakest and the loop slides it up. With two slots holding 5 and 3,
                // a new 4 takes slot 1, finds 5 not smaller and stays, giving 5, 4.
                int at = count < slots ? count++ : slots - 1;
                while (at > 0 && strengths[at - 1] < s)
                {
                    strengths[at] = strengths[at - 1]; which[at] = which[at - 1]; at--;
                }
                strengths[at] = s; which[at] = k;
            }
            return count;
        }

        /// <summary>
        /// How much of a star should still be drawn when it sits behind a body. Zero while the star
        /// centre is covered, so its flare disappears with it, and back to full once the star is
        /// clearly out in front, across the kink where a solid body meets the halo around itself.
        /// </summary>
        public static double Uncovered(double apart, double blocker, double source)
        {
            // No blocker means nothing to hide.
            if (blocker <= 0) return 1;
            // The fade is spread over the star's own size, with a floor of 0.004 so a point source
            // still gets a short fade.
            double width = Math.Max(source, 0.004);
            // open is how much is covered: full while apart is below blocker - width, none beyond
            // blocker + width. The squared ratio limits a blocker smaller than the fade width: for
            // blocker 0.002 and width 0.004 it is 0.25, so even a centred star keeps 0.75.
            double open = (1 - SkyShapes.Smooth(blocker - width, blocker + width, apart)) * Math.Min(1.0, blocker / width * (blocker / width));
            return 1 - open;
        }

        /// <summary>
        /// The flare of one star: the corona, the streak, the spike rays, a line of ghost discs
        /// through the picture centre, and a ring around the star itself.
        /// </summary>
        public static void Draw(FlareLayers layers, FlareView view, Vec3d star, GlowStyle s, Rgba colour, double seconds, float strength, double depth, double radius = 0)
        {
            Vec3d direction = star.Normalized;
            double ahead = Vec3d.Dot(direction, view.Forward);
            double tan = view.TanHalfHeight;
            // Nothing is drawn for zero strength, a non-positive TanHalfHeight, or a star whose
            // direction cosine with the view axis is 0.1 or less; this also keeps the divisions by
            // ahead and tan below away from zero.
            if (strength <= 0 || ahead <= 0.1 || tan <= 0) return;

            // Perspective projection in units of the vertical half height: x runs to plus or minus
            // Aspect at the picture edges, y to plus or minus 1.
            double screenX = Vec3d.Dot(direction, view.Right) / ahead / tan;
            double screenY = Vec3d.Dot(direction, view.Up) / ahead / tan;
            // 0 at the centre of the picture, 1 at its edge, relative to the vertical half height.
            double edge = Math.Max(Math.Abs(screenX) / Math.Max(view.Aspect, 0.1), Math.Abs(screenY));
            // Fades out between 0.92 and 1.3 of the way to the edge, and as the direction cosine
            // drops from 0.35 to 0.1, so flares do not pop at the frame border.
            double framed = strength * (1 - SkyShapes.Smooth(0.92, 1.3, edge)) * SkyShapes.Smooth(0.1, 0.35, ahead);
            // Below one 8-bit alpha step nothing would show.
            if (framed <= 1.0 / 255.0) return;

            // All spots of this flare share one view and depth.
            var frame = new Frame { View = view, Depth = depth };
            // The star's own radius on the picture; the larger its disc, the less flare it needs.
            double reach = radius > 0 ? Math.Tan(Math.Asin(Math.Min(0.99, radius / star.Length))) / tan : 0;
            // clear grows from 0 at a disc radius of 0.04 half heights to 1 at 0.22; unhidden is
            // its complement and scales the parts a large disc would swallow.
            double clear = SkyShapes.Smooth(0.04, 0.22, reach);
            double unhidden = 1 - clear;
            int seed = s.Seed;
            // Slow flicker shared by the core, streak, spikes and rings, keyed by the seed so
            // neighbouring stars do not flicker in step.
            double twinkle = 0.88 + 0.12 * SkyNoise.Value(seconds * 3.1, seed % 83 + 0.5);
            var white = new Rgba(1, 1, 1, 1);
            var colourOpaque = colour; colourOpaque.a = 1;

            // 1) Glow — a wide halo, the corona, and a small bright core.
            if (s.Glow > 0)
            {
                // Sizes grow with framed and scale with the style's Glow. The halo is widest and
                // faintest, and the small whitened ring fades out entirely as the disc covers it.
                double halo = (0.2 + 0.55 * framed) * s.Glow;
                frame.Spot(layers.Glow, screenX, screenY, halo, halo, 0, With(colourOpaque, 0.17 * framed * unhidden));
                double corona = (0.08 + 0.2 * framed) * s.Glow;
                frame.Spot(layers.Glow, screenX, screenY, corona, corona, 0, With(colourOpaque, 0.62 * framed * twinkle * (1 - 0.8 * clear)));
                double ring = (0.03 + 0.055 * framed) * s.Glow;
                frame.Spot(layers.Glow, screenX, screenY, ring, ring, 0, With(Rgba.Lerp(colourOpaque, white, 0.75f), framed * (1 - clear)));

                if (layers.Burst != null && unhidden > Seen)
                {
                    // Two burst sprites turning slowly in opposite directions at different rates,
                    // so their spikes keep crossing.
                    double burst = (0.09 + 0.27 * framed) * s.Glow * (0.96 + 0.08 * twinkle);
                    frame.Spot(layers.Burst, screenX, screenY, burst, burst, s.SpikeAngle + seconds * 0.011, With(Rgba.Lerp(colourOpaque, white, 0.4f), 0.75 * framed * unhidden));
                    frame.Spot(layers.Burst, screenX, screenY, burst * 0.7, burst * 0.7, -s.SpikeAngle - seconds * 0.017, With(Rgba.Lerp(colourOpaque, white, 0.6f), 0.55 * framed * twinkle * unhidden));
                }
            }

            // 2) Streak — the horizontal anamorphic bar. The star's colour pulled toward blue,
            //    with a narrow white-blue needle in the middle.
            var blueTint = Rgba.Lerp(colourOpaque, new Rgba(0.5f, 0.68f, 1f, 1), 0.5f);
            // Half length in half heights; the streak lengthens with framed and keeps 45 percent
            // of its length even when faint.
            double streak = s.Streak * (0.45 + 0.55 * framed) * (0.96 + 0.08 * twinkle);
            // Even a disc that fills clear completely keeps 8 percent of the streak.
            double across = 1 - 0.92 * clear;
            frame.Spot(layers.Needle, screenX, screenY, streak, 0.014 + 0.01 * framed, 0, With(blueTint, 0.6 * framed * across));
            frame.Spot(layers.Needle, screenX, screenY, streak * 0.45, 0.006, 0, With(Rgba.Lerp(blueTint, white, 0.6f), 0.55 * framed * twinkle * across));

            // 3) Spikes — half as many rays as the style's spike count, each crossing the star.
            int rays = unhidden > Seen ? s.Spikes / 2 : 0;
            // Each Spot is centred on the star, so one ray shows a spike on both sides, and the
            // rays are spread over half a turn. For Spikes 6 there are three rays at 0, 60 and 120
            // degrees from SpikeAngle, six points in all; odd counts round down.
            for (int k = 0; k < rays; k++)
            {
                double angle = s.SpikeAngle + Math.PI * k / rays + 0.02 * Math.Sin(seconds * 0.23 + k * 1.7);
                // Square root so the spikes stay long while framed is small.
                double length = s.SpikeLength * Math.Sqrt(framed)
                                 * (0.86 + 0.28 * SkyNoise.Value(seconds * 0.9, seed % 71 + k * 3 + 0.5));
                frame.Spot(layers.Needle, screenX, screenY, length, 0.011, angle, With(Rgba.Lerp(colourOpaque, white, 0.35f), 0.8 * framed * twinkle * unhidden));
            }

            // 4) Ghosts — a line through the picture centre, sliding as the observer turns.
            double nearness = SkyShapes.Smooth(0.05, 0.45, Math.Sqrt(screenX * screenX + screenY * screenY));
            for (int k = 0; k < s.Ghosts; k++)
            {
                // Comes only from seed, k and the ghost count, so each star keeps its ghost line.
                // Position 1 puts a ghost at the centre and larger values carry it past to the
                // other side: with the star at x = 0.5, position 1.5 sets it at x = -0.25.
                double position = 0.35 + 1.6 * (k + 0.75 * SkyNoise.Hash(seed, 100 + k)) / Math.Max(1, s.Ghosts);
                double size = SkyNoise.Hash(seed, 200 + k);
                size = 0.03 + 0.11 * size * size;
                // Tints cycle orange, green, violet by index.
                var tone = k % 3 == 0 ? new Rgba(1f, 0.62f, 0.3f, 1) : (k % 3 == 1 ? new Rgba(0.35f, 0.95f, 0.62f, 1) : new Rgba(0.6f, 0.45f, 1f, 1));
                double bright = framed * (0.1 + 0.12 * SkyNoise.Hash(seed, 300 + k)) * (0.3 + 0.7 * nearness)
                         * (0.8 + 0.2 * Math.Sin(seconds * 0.7 + k * 2.3)) * (1 - 0.5 * clear);
                // Even ghosts use the hexagon sprite turned with the spikes, odd ones a round
                // disc.
                bool hexagonal = k % 2 == 0;
                frame.Spot(hexagonal ? layers.Hex : layers.Disc, screenX * (1 - position), screenY * (1 - position),
                    size, size, hexagonal ? s.SpikeAngle : 0, With(Rgba.Lerp(colourOpaque, tone, 0.6f), bright));
            }

            // 5) Ring — three slightly offset rings in red, green and blue around the star.
            if (s.Ring > 0 && unhidden > Seen)
            {
                // The three sizes differ by 4.5 percent either way, red largest and blue smallest.
                double diameter = 0.33 + 0.08 * SkyNoise.Hash(seed, 400);
                double bright = 0.09 * framed * s.Ring * twinkle * unhidden;
                frame.Spot(layers.Ring, screenX, screenY, diameter * 1.045, diameter * 1.045, 0, With(new Rgba(1f, 0.3f, 0.25f, 1), bright));
                frame.Spot(layers.Ring, screenX, screenY, diameter, diameter, 0, With(new Rgba(0.35f, 1f, 0.4f, 1), bright));
                frame.Spot(layers.Ring, screenX, screenY, diameter * 0.955, diameter * 0.955, 0, With(new Rgba(0.35f, 0.45f, 1f, 1), bright));
            }
        }

        /// <summary>
        /// Returns the colour with its alpha replaced by the value clamped to 0..1; the colour
        /// channels are left as they were.
        /// </summary>
        private static Rgba With(Rgba c, double alpha) { c.a = (float)Clamp01(alpha); return c; }

        /// <summary>
        /// Carries the view and depth that every Spot call of one flare uses.
        /// </summary>
        private struct Frame
        {
            public FlareView View;
            public double Depth;

            /// <summary>half is measured as a fraction of the picture height, at the given depth.</summary>
            public void Spot(ISkyMesh mesh, double x, double y, double halfLength, double halfWidth, double angle, Rgba colour)
            {
                // Metres per unit of picture coordinate at this depth. With TanHalfHeight 0.5 and
                // Depth 100 it is 50, so x = 0.2 lands 10 m right of the view axis.
                double perRise = View.TanHalfHeight * Depth;
                Vec3d centre = View.Forward * Depth + View.Right * (x * perRise) + View.Up * (y * perRise);
                double cos = Math.Cos(angle), sin = Math.Sin(angle);
                // halfU points along angle in the picture plane and halfV is perpendicular to it,
                // both scaled into metres.
                Vec3d halfU = (View.Right * cos + View.Up * sin) * (halfLength * perRise);
                Vec3d halfV = (View.Up * cos - View.Right * sin) * (halfWidth * perRise);
                SkyShapes.Billboard(mesh, centre, halfU, halfV, colour);
            }
        }
    }
}
