/*
 * Emits animated, coloured geometry for the activity around one star or a pair of stars into
 * ISkyMesh buffers. Each public method is independent: it takes positions measured from the eye at
 * the origin, a GlowStyle, a base colour, time in seconds and a strength, and it returns early
 * when the strength or size is not positive. Halo and Fringe share the Limb basis. Arches and
 * Flares share GroupPlace. Ribbons and ring sheets are built by adding vertices column by column
 * and joining each column to the previous one with Quad, which relies on Add returning consecutive
 * indices. Stream fills the static path and wide buffers on every call and then reads them back
 * within the same call.
 */
using System;

namespace ValriNex
{
    /// <summary>
    /// Activity primitives around a star. These read the GlowStyle
    /// vocabulary and decide; they do not add to it.
    /// </summary>
    public static class SkyActivity
    {
        /// <summary>
        /// Angular steps around a ring. Loops run from 0 to Around inclusive, so Around + 1 columns
        /// are made and the last column repeats angle 2π to close the ring.
        /// </summary>
        public const int Around = 144;
        /// <summary>
        /// Number of rays that Fringe scatters around the limb; each ray costs three vertices.
        /// </summary>
        public const int Fringes = 420;
        /// <summary>
        /// Samples in the stream's fall from the donor. Together with Wind it sizes the path and
        /// wide buffers (132 samples).
        /// </summary>
        const int Fall = 36;
        /// <summary>
        /// Samples in the spiral around the taker. The first of them, path[Fall], is where Stream
        /// places the impact spot.
        /// </summary>
        const int Wind = 96;
        /// <summary>
        /// Rings along the bow shell from the apex outward, giving BowRings + 1 vertices per
        /// column.
        /// </summary>
        const int BowRings = 18;
        /// <summary>
        /// Angle in radians from the flow axis where the bow shell stops. BowRadius(2.1) works out
        /// to about 3.0, so the open rim lies about three standoffs from the star.
        /// </summary>
        const double BowEnd = 2.1;

        static readonly Rgba White = new Rgba(1f, 1f, 1f, 1f);
        static readonly Rgba Red = new Rgba(1f, 0.34f, 0.27f, 1f);

        #region Corona

        // Shell shares and light levels of the corona stack.
        static readonly double[] CapShares = { 0.0, 0.30, 0.55, 0.76, 0.90, 1.0 };
        /// <summary>
        /// Heat weight per cap shell, index-aligned with CapShares. It multiplies Heat squared, so
        /// hot stars gain light near the disc centre and almost none at the limb.
        /// </summary>
        static readonly double[] CapHeat = { 0.42, 0.34, 0.20, 0.08, 0.02, 0.0 };
        /// <summary>
        /// Base light per cap shell, rising from about 0.015 at the face centre to 0.27 at the
        /// limb.
        /// </summary>
        static readonly double[] CapLight = { 0.015, 0.018, 0.028, 0.06, 0.13, 0.27 };
        /// <summary>
        /// Distance of each outer ring beyond the limb in star radii, before spreadScale.
        /// CapShares.Length + HaloOut.Length gives the 12 vertices of one Halo column.
        /// </summary>
        static readonly double[] HaloOut = { 0.02, 0.06, 0.14, 0.30, 0.62, 1.20 };
        /// <summary>
        /// Light of each outer ring. The last entry is zero, so the halo's outer edge fades to
        /// transparent.
        /// </summary>
        static readonly double[] HaloLight = { 0.290, 0.220, 0.140, 0.072, 0.026, 0.0 };

        // Field-line shells, in star radii.
        static readonly double[] Shells = { 7.0, 15.0, 32.0 };

        // Stream path and widths: the fall over L1 followed by the wind.
        static readonly Vec3d[] path = new Vec3d[Fall + Wind];
        /// <summary>
        /// Half-widths per path sample, index-aligned with path. Both buffers are static and
        /// rewritten by each Stream call, so their contents only mean something during that call.
        /// </summary>
        static readonly double[] wide = new double[Fall + Wind];

        /// <summary>
        /// Fractional part, which stays in [0, 1) for negatives as well: -0.25 gives 0.75. Time
        /// multiplied by a rate goes through this to become a repeating phase.
        /// </summary>
        static double Frac(double v) { return v - Math.Floor(v); }
        static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }

        /// <summary>
        /// Carries brightness in the alpha channel. Clamp01 means any intensity above 1 saturates
        /// at 1 and any negative value becomes 0.
        /// </summary>
        static Rgba With(Rgba c, double alpha)
        {
            c.a = (float)Clamp01(alpha);
            return c;
        }

        /// <summary>
        /// Squares each colour channel, so 0.5 becomes 0.25, which darkens and saturates the tint
        /// while alpha is kept.
        /// </summary>
        static Rgba Deep(Rgba c) { return new Rgba(c.r * c.r, c.g * c.g, c.b * c.b, c.a); }

        /// <summary>The limb basis shared by every push-out layer, or
        /// false when the star is too close for one to exist.</summary>
        static bool Limb(Vec3d centre, double size, out Vec3d toEye,
            out Vec3d a, out Vec3d b, out double cos, out double sin)
        {
            // The eye sits at the origin, so centre.Length is the viewing distance and -centre
            // points from the star back to the eye.
            double length = centre.Length;
            toEye = new Vec3d(); a = new Vec3d(); b = new Vec3d(); cos = sin = 0;
            // Inside 1.01 sizes no limb is drawn. This also keeps cos below 1, so the Sqrt on the
            // next lines never sees a negative value.
            if (length <= size * 1.01) return false;
            toEye = centre.Normalized * -1.0;
            // Frame supplies a and b, which the callers use as the two axes of the limb circle
            // around toEye.
            SkySurface.Frame(toEye, out a, out b);
            // cos is the cosine of the angle at the star centre between the eye direction and a
            // limb point. With the eye at 2 sizes, cos is 0.5 and sin is 0.866, so the limb circle
            // sits half a size toward the eye with a radius of 0.866 sizes.
            cos = size / length; sin = Math.Sqrt(1.0 - cos * cos);
            return true;
        }

        /// <summary>
        /// The photometric corona. Per limb sample, a cap stack that leans
        /// over the visible face, then a stack that only rises off the limb.
        /// </summary>
        public static void Halo(ISkyMesh mesh, Vec3d centre, double radius,
            GlowStyle s, Rgba colour, double seconds, float strength)
        {
            // Bloom scales the whole halo, so a zero or negative Bloom skips it.
            if (strength <= 0 || radius <= 0 || s.Bloom <= 0) return;
            double size = radius * 1.004;
            Vec3d toEye, a, b;
            double cos, sin;
            if (!Limb(centre, size, out toEye, out a, out b, out cos, out sin)) return;

            // Distance in radii runs through Smooth between 1.05 and 2.2 radii. The 0.25 floor
            // keeps a quarter of the light when the eye is close to the star.
            double scale = strength * s.Bloom
                * (0.25 + 0.75 * SkyShapes.Smooth(1.05, 2.2, centre.Length / radius));
            double spreadScale = 0.55 + 0.45 * s.Bloom;
            int count = CapShares.Length + HaloOut.Length;
            int first = -1;
            int previous = -1;
            // The angle at the centre from the sub-eye point to the limb. A cap shell at CapShares
            // share 1.0 lands exactly on the limb, so the cap and the outer rings meet there.
            double share = Math.Acos(cos);
            // Centre of the limb circle, which is the base point for the outer rings.
            Vec3d limb = centre + toEye * (size * cos);
            for (int i = 0; i <= Around; i++)
            {
                double f = i / (double)Around;
                double angle = 2.0 * Math.PI * f;
                Vec3d side = a * Math.Cos(angle) + b * Math.Sin(angle);
                // Noise around the ring in f and in slow time; the seed modulo 53 gives each star
                // its own pattern. Only the outer rings use it.
                double ripple = 0.78 + 0.44 * SkyNoise.Loop(
                    (s.Seed % 53) + seconds * 0.11, f, 9, 2);
                for (int j = 0; j < count; j++)
                {
                    Vec3d position; double intensity; Rgba tone;
                    if (j < CapShares.Length)
                    {
                        // The sweep turns from toEye toward side. Sweep 0 is the point facing the
                        // eye and sweep equal to share is the limb, so the cap leans over the
                        // visible face.
                        double sweep = CapShares[j] * share;
                        position = centre + (toEye * Math.Cos(sweep) + side * Math.Sin(sweep)) * size;
                        // Example: at shell 0 with Heat 1, intensity is scale × (0.015 + 1.8 ×
                        // 0.42) = 0.771 × scale. At the limb shell it is 0.27 × scale.
                        intensity = scale * (CapLight[j] + 1.8 * CapHeat[j] * s.Heat * s.Heat);
                        tone = Rgba.Lerp(colour, White, (float)(0.25 + 0.35 * s.Heat * (1.0 - CapShares[j])));
                    }
                    else
                    {
                        int outer = j - CapShares.Length;
                        // Outer rings stay in the limb plane and move outward from the limb circle
                        // by HaloOut × radius × spreadScale. With Bloom 1 the last ring is 1.2
                        // radii out.
                        position = limb + side * (size * sin + radius * HaloOut[outer] * spreadScale);
                        intensity = scale * HaloLight[outer] * ripple;
                        // The blend toward Deep grows by 0.25 for each ring outward. Only the
                        // innermost ring is also whitened.
                        tone = Rgba.Lerp(colour, Deep(colour), (float)(0.25 * outer));
                        tone = Rgba.Lerp(tone, White, outer == 0 ? 0.25f : 0f);
                    }
                    int v = mesh.Add(position, 0.5f, 0.5f, With(tone, intensity));
                    // Records the column's first index. Later rows are addressed as first + j,
                    // which assumes the column's 12 Add calls return consecutive indices.
                    if (j == 0) first = v;
                }
                if (previous >= 0)
                    for (int j = 0; j + 1 < count; j++)
                        mesh.Quad(previous + j, previous + j + 1, first + j, first + j + 1);
                previous = first;
            }
        }

        #endregion

        #region Fringe

        /// <summary>
        /// The limb fringe: a thin sheet around the limb, plus short rays
        /// that rise off it and flicker.
        /// </summary>
        public static void Fringe(ISkyMesh mesh, Vec3d centre, double radius,
            GlowStyle s, Rgba colour, double seconds, float strength)
        {
            if (strength <= 0 || radius <= 0 || s.Fringe <= 0) return;
            double size = radius * 1.003;
            Vec3d toEye, a, b;
            double cos, sin;
            if (!Limb(centre, size, out toEye, out a, out b, out cos, out sin)) return;

            // Angular radius of the star as seen from the eye, clamped to π/2 when the eye is
            // inside the star.
            double disc = Math.Asin(Math.Min(1.0, radius / centre.Length));
            // Smooth on the angular size fades the fringe on distant stars whose disc is small,
            // and Smooth on distance fades it when the eye is within about 1.4 radii.
            double scale = strength * s.Fringe
                * SkyShapes.Smooth(0.012, 0.05, disc)
                * SkyShapes.Smooth(1.03, 1.4, centre.Length / radius);
            // Below 0.01 the fringe would add nothing visible, so both the sheet and the 420 rays
            // are skipped.
            if (scale <= 0.01) return;

            // Cool stars, those with Heat below 0.45, get a reddened fringe. Hotter ones get a
            // slightly whitened one.
            Rgba shade = s.Heat < 0.45 ? Rgba.Lerp(colour, Red, 0.7f) : Rgba.Lerp(colour, White, 0.3f);

            // The sheet.
            Vec3d limb = centre + toEye * (size * cos);
            double arc = size * sin;
            int previous = -1;
            // Three rings: one just inside the limb, a bright one just outside it, and a
            // transparent outer edge.
            double[] offset = { -0.004, 0.006, 0.022 };
            double[] brightness = { 0.03, 0.13, 0.0 };
            for (int f = 0; f <= Around; f++)
            {
                double angle = 2.0 * Math.PI * f / Around;
                Vec3d side = a * Math.Cos(angle) + b * Math.Sin(angle);
                int first = -1;
                for (int j = 0; j < 3; j++)
                {
                    int v = mesh.Add(limb + side * (arc + radius * offset[j]),
                        0.5f, 0.5f, With(shade, scale * brightness[j]));
                    if (j == 0) first = v;
                }
                // Two quads per column pair, stitched with the same consecutive-index rule as
                // Halo.
                if (previous >= 0)
                    for (int j = 0; j < 2; j++) mesh.Quad(
                        previous + j, previous + j + 1, first + j, first + j + 1);
                previous = first;
            }

            // The rays, scattered rather than even around the limb.
            for (int r = 0; r < Fringes; r++)
            {
                // Each ray gets its own slot r / Fringes, jittered by up to 0.8 of a slot. For
                // example, r = 10 with a hash of 0.5 gives 10.4 / 420.
                double sweep = (r + 0.8 * SkyNoise.Hash(s.Seed + r, 61)) / Fringes;
                double around = 2.0 * Math.PI * sweep;
                Vec3d along = a * Math.Cos(around) + b * Math.Sin(around);
                // The circle's tangent at this angle, perpendicular to along in the limb plane. It
                // sets the ray's base width and its lean.
                Vec3d across = b * Math.Cos(around) - a * Math.Sin(around);
                double flick = SkyNoise.Value(seconds * 0.55 + r * 0.73, r * 0.19 + s.Seed % 29);
                // Slow noise around the limb, squared in the length, so long rays cluster along
                // stretches of the limb.
                double rhythm = SkyNoise.Loop(s.Seed % 31 + seconds * 0.02, sweep, 23, 2);
                // Example: flick 0.5 and rhythm 0.5 give radius × (0.004 + 0.08 × 0.125) = 0.014
                // radius.
                double length = radius * (0.004 +
                    0.05 * flick * rhythm * rhythm * 1.6);
                double width = radius * 0.0028;
                double lean = length * 0.7 * (SkyNoise.Hash(s.Seed + r, 62) - 0.5);
                Vec3d foot = limb + along * (arc + radius * 0.002);
                int j = mesh.Add(foot - across * width, 0.5f, 0.5f, With(shade, scale * 0.62));
                mesh.Add(foot + across * width, 0.5f, 0.5f, With(shade, scale * 0.62));
                // The tip vertex has zero alpha, so each ray fades to nothing at its end.
                int tip = mesh.Add(foot + along * (length) + across * lean,
                    0.5f, 0.5f, With(shade, 0.0));
                // Passing the tip twice collapses the quad into a triangle. This relies on the
                // second base vertex having index j + 1.
                mesh.Quad(j, j + 1, tip, tip);
            }
        }

        #endregion

        #region Boil and arches

        /// <summary>Photospheric supergranulation: a sheet two generations
        /// deep, sweeping the face with slowly breathing knots.</summary>
        public static void Boil(ISkyMesh mesh, Vec3d centre, Vec3d pole, double radius,
            GlowStyle s, Rgba colour, double seconds, float strength)
        {
            // A Surface value of zero disables this and the other surface effects (Arches,
            // Flares).
            if (strength <= 0 || radius <= 0 || s.Boil <= 0 || s.Surface == 0) return;
            Rgba tone = Rgba.Lerp(colour, White, 0.3f);
            for (int layer = 0; layer < 2; layer++)
            {
                // Layer 0 turns at 1.9 times SurfaceTurn and layer 1 at 0.45 times. The 0.37 phase
                // offset keeps the two sheets apart.
                double rate = layer == 0 ? 1.9 : 0.45;
                double sweep = 2.0 * Math.PI * Frac(seconds * s.SurfaceTurn * rate + 0.37 * layer);
                // Both layers follow the same 9-second sine with opposite signs, so one brightens
                // as the other dims. At sine 1, layer 0 is 1.0 and layer 1 is 0.5.
                double breath = 0.75 + (layer == 0 ? 0.25 : -0.25)
                    * Math.Sin(2.0 * Math.PI * Frac(seconds / 9.0 + (s.Seed % 7) / 7.0));
                double light = strength * s.Boil * 1.5 * breath;
                // Layer 1 sits 0.0004 radii higher so the two sheets do not coincide.
                SkySurface.Sheet(mesh, centre, pole, radius * (1.003 + 0.0004 * layer),
                    sweep, layer == 1,
                    (mu) => With(tone, light * SkyShapes.Smooth(0.04, 0.3, mu) * (0.6 + 0.6 * (1 - mu))));
            }
        }

        /// <summary>
        /// A group's place on a given hour, offset for its k-th neighbour.
        /// </summary>
        static void GroupPlace(GlowStyle s, int group, int k, double seconds,
            out double latitude, out double longitude, out double size)
        {
            // For k = 0 the result is the group's own place.
            SkySurface.SpotPlace(s, group, seconds, out latitude, out longitude, out size);
            if (k == 0) return;
            // Neighbour k sits up to ±size off in latitude and 1.5 + 1.1k to 2.5 + 1.1k sizes back
            // in longitude, so neighbour 2 lies beyond neighbour 1. The stride of 3 per group
            // keeps the hash keys of k = 1 and k = 2 distinct.
            latitude += size * (SkyNoise.Hash(s.Seed, 600 + group * 3 + k) - 0.5) * 2.0;
            longitude -= size * (1.5 + 1.1 * k + SkyNoise.Hash(s.Seed, 580 + group * 3 + k));
        }

        /// <summary>
        /// Loop systems. One arcade is two footpoints of a group and the
        /// arch slung between them, rising and fading on its own period.
        /// </summary>
        public static void Arches(ISkyMesh mesh, Vec3d centre, Vec3d pole, double radius,
            GlowStyle s, Rgba colour, double seconds, float strength)
        {
            if (strength <= 0 || radius <= 0 || s.Spots <= 0 || s.Surface == 0) return;
            double disc = Math.Asin(Math.Min(1.0, radius / centre.Length));
            // Same fade on angular size as Fringe, with lower thresholds, so arches stay on
            // smaller discs.
            double scale = strength * SkyShapes.Smooth(0.006, 0.03, disc);
            if (scale <= 0.01) return;
            Vec3d east, north;
            SkySurface.Frame(pole, out east, out north);
            Rgba tone = Rgba.Lerp(Rgba.Lerp(colour, new Rgba(1f, 0.62f, 0.4f, 1f), 0.45f), White, 0.25f);

            for (int g = 0; g < s.Spots; g++)
            {
                for (int k = 0; k < 5; k++)
                {
                    double fLat, fLon, fSize, tLat, tLon, tSize;
                    // Across the five arcades of a group, span runs 1, 2, 1, 2, 1.
                    int span = 1 + (k % 2);   // alternate near and far neighbours
                    // A unique index for each arcade, used to key every hash and noise call below.
                    int ak = g * 5 + k;
                    GroupPlace(s, g, 0, seconds, out fLat, out fLon, out fSize);
                    GroupPlace(s, g, span, seconds, out tLat, out tLon, out tSize);
                    // Feet are jittered by ±0.65 of the group size around the group and its
                    // neighbour.
                    double part = fSize * 1.3;
                    Vec3d foot = SkySurface.Direction(pole, east, north,
                        fLat + part * (SkyNoise.Hash(s.Seed, 900 + ak) - 0.5),
                        fLon + part * (SkyNoise.Hash(s.Seed, 940 + ak) - 0.5));
                    Vec3d far = SkySurface.Direction(pole, east, north,
                        tLat + part * (SkyNoise.Hash(s.Seed, 980 + ak) - 0.5),
                        tLon + part * (SkyNoise.Hash(s.Seed, 1020 + ak) - 0.5));
                    // Each arcade lives 15 to 29 seconds with its own random phase.
                    double period = 15.0 + 14.0 * SkyNoise.Hash(s.Seed, 1060 + ak);
                    double phase = Frac(seconds / period + SkyNoise.Hash(s.Seed, 1100 + ak));
                    // Zero at birth and death and 1 at mid-life. The square root widens the
                    // plateau: phase 0.1 gives sin 0.309, which becomes 0.556.
                    double life = Math.Sqrt(Math.Sin(Math.PI * phase));
                    // Crest height in radii runs from 0.025 to 0.145, shrinks to 0.55 of that
                    // while the arcade is young or old, and wobbles by ±12%.
                    double crest = (0.025 + 0.12 * SkyNoise.Hash(s.Seed, 1140 + ak))
                        * (0.55 + 0.45 * life) * (1.0 + 0.12 * Math.Sin(seconds * 0.4 + ak));

                    // A warm thread and a wider, paler sheath.
                    for (int layer = 0; layer < 2; layer++)
                    {
                        int steps = 24;
                        Vec3d previous = new Vec3d();
                        int first = -1;
                        double previousVisible = 0;
                        for (int i = 0; i < steps; i++)
                        {
                            double t = i / (double)(steps - 1);
                            // Height profile along the arch, zero at both feet and 1 at the middle
                            // sample.
                            double arc = Math.Sin(Math.PI * t);
                            // Direction between the two footpoints.
                            Vec3d mix = foot * (1.0 - t) + far * t;
                            // Blending the two foot directions and normalising gives a path on the
                            // sphere between the feet. The apex is then raised by crest × arc.
                            Vec3d radial = mix.Normalized;
                            Vec3d apex = centre + radial * (radius * (1.004 + crest * arc));
                            // A second sample 0.04 further along gives the ribbon its direction.
                            // The Min keeps the sine argument at or below π past the last foot.
                            Vec3d dir = foot * (1.0 - t - 0.04) + far * (t + 0.04);
                            Vec3d next = centre + dir.Normalized *
                                (radius * (1.004 + crest * Math.Sin(Math.PI * Math.Min(1.0, t + 0.04))));
                            double visible = SkyWind.Shows(apex, centre, radius, 1.0);
                            // Half-width in radii. Layer 0 widens by 1.2 + 2.2 × arc toward the
                            // top. Both layers are capped at 0.013 + crest × arc.
                            double share = Math.Min(
                                (0.005 + 0.0055 * arc) * (layer == 0 ? 1.2 + 2.2 * arc : 1.0),
                                0.013 + crest * arc);
                            // The cap proportional to apex.Length limits the width to a fixed
                            // fraction of the viewing distance: 0.014 for layer 0 and 0.006 for
                            // layer 1.
                            double width = Math.Min(radius * share,
                                (layer == 0 ? 0.014 : 0.006) * apex.Length);
                            // The last sample has no next point, so its direction comes from the
                            // previous apex instead. That is the only place previous is read.
                            Vec3d side = SkyMath.RibbonSide(apex, i + 1 < steps ? next - apex : apex - previous) * width;
                            previous = apex;
                            // Noise moving along the arch over time, which makes brightness travel
                            // along the loop.
                            double arcGlow = 0.35 + 1.0 * SkyNoise.Value(t * 7.0 - seconds * 0.9, ak + 0.5);
                            Rgba lit = With(
                                layer == 0 ? Rgba.Lerp(tone, Red, 0.35f) : Rgba.Lerp(tone, White, 0.3f),
                                scale * (layer == 0 ? 0.2 : 0.6) * life * arcGlow * visible);
                            int j = mesh.Add(apex - side, 0f, 0.5f, lit);
                            mesh.Add(apex + side, 1f, 0.5f, lit);
                            // A segment is drawn if either end is visible, so hidden stretches
                            // leave gaps while the edge segment still fades out.
                            if (first >= 0)
                                if (visible > 0d || previousVisible > 0d)
                                    mesh.Quad(first, first + 1, j, j + 1);
                            first = j;
                            previousVisible = visible;
                        }
                    }
                }
            }
        }

        #endregion

        #region Flares and ejections

        /// <summary>
        /// Flare envelope for one group on a given hour: a quick rise, then
        /// an exponential decay. A nonzero ejection period scales the cadence.
        /// </summary>
        public static double FlareEnvelope(GlowStyle s, int group, double seconds)
        {
            // A rate of EjectionPeriod / 22, clamped to 0.55–1.8. A zero or negative period counts
            // as 30, which gives a rate of 1.364.
            double rate = Math.Max(0.55, Math.Min(1.8,
                (s.EjectionPeriod > 0 ? s.EjectionPeriod : 30.0) / 22.0));
            // Each group's cycle is 18 to 52 seconds times the rate, with its own random offset.
            // The phase is expressed in seconds into the cycle.
            double period = (18.0 + 34.0 * SkyNoise.Hash(s.Seed, 720 + group)) * rate;
            double phase = Frac(seconds / period + SkyNoise.Hash(s.Seed, 740 + group)) * period;
            // The envelope rises linearly over 0.6 s to 1 and then decays with a 1.7 s time
            // constant. Phase 0.3 gives 0.5, and phase 2.3 gives 0.368. It drops below 0.01 about
            // 8.4 s into the cycle.
            return phase < 0.6 ? phase / 0.6 : Math.Exp(-(phase - 0.6) / 1.7);
        }

        /// <summary>
        /// Flares and ejections: flash ribbons as surface patches, and the
        /// ejection as a billboard glow just off the surface.
        /// </summary>
        public static void Flares(ISkyMesh patches, ISkyMesh glows, Vec3d centre, Vec3d pole,
            double radius, GlowStyle s, Rgba colour, double seconds, float strength)
        {
            if (strength <= 0 || radius <= 0 || s.Spots <= 0 || s.Surface == 0) return;
            Vec3d toEye = centre.Normalized * -1.0;
            Vec3d east, north;
            SkySurface.Frame(pole, out east, out north);
            double horizon = SkySurface.Horizon(radius, centre.Length);
            for (int g = 0; g < s.Spots; g++)
            {
                // Most of each cycle the envelope is below 0.01, and the group is skipped.
                double envelope = FlareEnvelope(s, g, seconds);
                if (envelope < 0.01) continue;

                double latitude, longitude, size;
                GroupPlace(s, g, 1, seconds, out latitude, out longitude, out size);
                // The flare sits at the first neighbour of the group, one group size further along
                // in longitude.
                Vec3d where = SkySurface.Direction(pole, east, north, latitude, longitude + size);

                // Eases to nothing toward the far side rather than cutting sharply.
                envelope *= SkyShapes.Smooth(horizon, horizon + 0.2 * (1.0 - horizon),
                    Vec3d.Dot(where, toEye));
                if (envelope <= 0.01) continue;

                // Flash ribbons on both sides of the group.
                Rgba flash = Rgba.Lerp(colour, White, 0.75f);
                // Eight patches in all: on each side of the group, four steps that move outward in
                // latitude (0.45 to 0.81 sizes) and back in longitude (1.8 to -0.9 sizes).
                for (int side = -1; side <= 1; side += 2)
                    for (int morph = 0; morph < 4; morph++)
                    {
                        Vec3d end = SkySurface.Direction(pole, east, north,
                            latitude + side * size * (0.45 + 0.12 * morph),
                            longitude + size * (1.8 - 0.9 * morph));
                        // The seed differs for every group, step and side so that no two patches
                        // match.
                        SkySurface.Patch(patches, centre, radius * 1.002, end, size * 0.42,
                            s.Seed + g * 31 + morph + side * 7, With(flash, strength * envelope * 0.85));
                    }

                // The ejection, carried on a billboard glow.
                Vec3d bulk = centre + where * (radius * 1.02);
                Vec3d right, up;
                SkyShapes.Facing(bulk, pole, out right, out up);
                // The glow grows from 0.6 to 1 of its size as the envelope rises, and it is capped
                // at 0.12 of the viewing distance.
                double extent = Math.Min(radius * size * 3.2 * (0.6 + 0.4 * envelope), 0.12 * bulk.Length);
                SkyShapes.Billboard(glows, bulk, right * extent, up * extent,
                    With(flash, strength * envelope * 0.55));
            }
        }

        #endregion

        #region Magnet footprints

        /// <summary>
        /// Magnetic field lines around a tilted, spinning axis on several
        /// shells, plus two polar jets along that axis.
        /// </summary>
        public static void Magnet(ISkyMesh mesh, Vec3d centre, Vec3d pole, Vec3d meridian,
            double radius, GlowStyle s, Rgba colour, double seconds, float strength)
        {
            if (strength <= 0 || radius <= 0) return;
            Vec3d magnet = pole.Normalized;
            // Removes the pole component from meridian to get a perpendicular reference. If
            // meridian is parallel to the pole, RibbonSide with the x axis supplies one.
            Vec3d tilt = meridian - magnet * Vec3d.Dot(meridian, magnet);
            tilt = tilt.Length > 1e-6 ? tilt.Normalized : SkyMath.RibbonSide(magnet, new Vec3d(1, 0, 0));
            Vec3d crossTilt = Vec3d.Cross(magnet, tilt).Normalized;

            // The magnetic axis leans 0.45 rad off the pole and spins around it.
            double spin = 2.0 * Math.PI * Frac(seconds / 3.76);
            double leanAngle = 0.45;
            // Both parts are unit and perpendicular, so leaning is a unit axis at exactly 0.45 rad
            // from the pole. That also means Dot(magnet, leaning) equals cos 0.45.
            Vec3d leaning = (magnet * Math.Cos(leanAngle)
                + (tilt * Math.Cos(spin) + crossTilt * Math.Sin(spin)) * Math.Sin(leanAngle)).Normalized;
            // Magnet minus its projection on leaning, which gives a direction perpendicular to the
            // magnetic axis. North completes the frame.
            Vec3d east = (magnet - leaning * Math.Cos(leanAngle)).Normalized;
            Vec3d north = Vec3d.Cross(leaning, east).Normalized;
            Rgba shade = Rgba.Lerp(colour, new Rgba(0.55f, 0.7f, 1f, 1f), 0.6f);
            for (int i = 0; i < Shells.Length; i++)
            {
                for (int k = 0; k < 7; k++)
                {
                    double shell = Shells[i];
                    // Seven lines per shell, spaced evenly around the axis. Each shell is rotated
                    // by a further 0.45 rad so the lines do not align.
                    double sweep = 2.0 * Math.PI * k / 7.0 + 0.45 * i;
                    // The angle at which r = shell × cos² reaches one star radius, so each line
                    // starts and ends on the surface. For shell 7, cos² = 1/7 and the angle is
                    // 1.183 rad.
                    double offset = Math.Acos(Math.Sqrt(1.0 / shell));
                    Vec3d along = east * Math.Cos(sweep) + north * Math.Sin(sweep);

                    int previous = -1;
                    Vec3d prior = new Vec3d();
                    double priorVisible = 0;
                    for (int g = 0; g < 48; g++)
                    {
                        // Dipole line: r = shell * cos^2(latitude).
                        double angle = offset * (2.0 * g / 47.0 - 1.0);
                        double latitude = Math.Cos(angle);
                        // The bracket is a unit direction at this angle from the equator plane.
                        // Scaling it by shell × cos² radii traces the dipole loop.
                        Vec3d position = centre + (along * latitude + leaning * Math.Sin(angle)) * (radius * shell * latitude * latitude);
                        double next = angle + 0.02;
                        double nextLatitude = Math.Cos(next);
                        Vec3d ahead = centre + (along * nextLatitude + leaning * Math.Sin(next)) * (radius * shell * nextLatitude * nextLatitude);
                        // Width grows with the square root of the shell and is capped at 0.003 of
                        // the viewing distance.
                        double width = Math.Min(radius * 0.11 * Math.Sqrt(shell), 0.003 * position.Length);
                        double visible = SkyWind.Shows(position, centre, radius, 1.0);
                        Vec3d sideways = SkyMath.RibbonSide(position, g + 1 < 48 ? ahead - position : position - prior) * width;
                        prior = position;
                        double glow = 0.45 + 1.1 * SkyNoise.Value(angle * 7.0 - seconds * 3.1, k + i * 11 + 0.5);
                        // Brightness falls with the shell index as 1, 0.707 and 0.577, and
                        // visibility zeroes it where SkyWind.Shows returns 0.
                        Rgba lit = With(shade, strength * 0.55 * glow / Math.Sqrt(1 + i) * visible);
                        int j = mesh.Add(position - sideways, 0f, 0.5f, lit);
                        mesh.Add(position + sideways, 1f, 0.5f, lit);
                        if (previous >= 0)
                            if (visible > 0d || priorVisible > 0d) mesh.Quad(previous, previous + 1, j, j + 1);
                        previous = j;
                        priorVisible = visible;
                    }
                }
            }

            // Polar jets along the magnetic axis, a core and a wider sheath.
            Rgba bright = Rgba.Lerp(shade, White, 0.3f);
            // The jets point along the leaning axis, one for each sign, so they spin with it.
            for (int sign = -1; sign <= 1; sign += 2)
            {
                for (int layer = 0; layer < 2; layer++)
                {
                    int previous = -1;
                    for (int step = 0; step < 40; step++)
                    {
                        double t = step / 39.0;
                        // Reach grows quadratically from 1.2 to 421.2 radii. Half way, at t = 0.5,
                        // it is 106.2 radii.
                        double reach = radius * (1.2 + 420.0 * t * t);
                        Vec3d point = centre + leaning * (sign * reach);
                        // The sheath is 3.2 times as wide as the core. The cap of 0.009 times the
                        // distance applies before that factor.
                        double width = Math.Min(radius * 0.35 + reach * 0.028, 0.009 * point.Length)
                            * (layer == 0 ? 1.0 : 3.2);
                        Vec3d side = SkyMath.RibbonSide(point, leaning) * width;
                        double flicker = 0.75 + 0.5 * SkyNoise.Value(t * 30.0 - seconds * 9.0, sign + 3.5);
                        // The (1 - t)^1.4 factor brings each jet to zero alpha at its far end. The
                        // jets are not gated by visibility.
                        Rgba lit = With(bright, strength * (layer == 0 ? 0.75 : 0.2) * Math.Pow(1.0 - t, 1.4) * flicker);
                        int j = mesh.Add(point - side, 0f, 0.5f, lit);
                        mesh.Add(point + side, 1f, 0.5f, lit);
                        if (previous >= 0) mesh.Quad(previous, previous + 1, j, j + 1);
                        previous = j;
                    }
                }
            }
        }

        #endregion

        #region Streams and bow shocks

        /// <summary>
        /// The matter stream from a donor star over L1 toward the taker:
        /// a lofted fall, then a wind spiralling in around the taker, with
        /// droplets along the path, the donor's transfer face, the hot
        /// impact point and the taker itself.
        /// </summary>
        public static void Stream(ISkyMesh glows, Vec3d donor, Vec3d taker, double donorRadius, Vec3d heading,
            Rgba colour, double seconds, float strength)
        {
            Vec3d reach = taker - donor;
            double span = reach.Length;
            // No stream is drawn when the taker lies within the donor's radius.
            if (strength <= 0 || span <= donorRadius) return;
            Vec3d ahead = reach * (1.0 / span);
            // The heading component perpendicular to the donor–taker line sets the side the stream
            // bends toward. A parallel heading falls back to RibbonSide with the y axis.
            Vec3d aside = heading - ahead * Vec3d.Dot(heading, ahead);
            aside = aside.Length > 1e-9 ? aside.Normalized : SkyMath.RibbonSide(ahead, new Vec3d(0, 1, 0));
            // The fall stops 17% of the separation short of the taker and 16% of it off to the
            // side. Those two lengths set where the spiral begins.
            double transfer = span * 0.17;
            double lift = span * 0.16;
            for (int i = 0; i < Fall; i++)
            {
                // Dividing by Fall rather than Fall - 1 means fraction never reaches 1: the last
                // fall sample is at 35/36.
                double fraction = i / (double)Fall;
                path[i] = donor + ahead * (donorRadius * 0.97 + fraction * (span - transfer - donorRadius * 0.97))
                    + aside * (lift * fraction * fraction);
                // Width narrows from 0.3 donor radii at the donor face toward 0.09.
                wide[i] = donorRadius * (0.3 - 0.21 * Math.Sqrt(fraction));
            }

            // The wind spirals in around the taker.
            double azimuth = Math.Atan2(lift, transfer);
            double orbit = Math.Sqrt(transfer * transfer + lift * lift);
            for (int i = 0; i < Wind; i++)
            {
                double fraction = i / (double)(Wind - 1);
                // A sweep of 4.2π makes 2.1 turns, while the distance shrinks geometrically to 10%
                // of orbit.
                double sweep = azimuth + fraction * 4.2 * Math.PI;
                double distance = orbit * Math.Pow(0.1, fraction);
                path[Fall + i] = taker + (ahead * -Math.Cos(sweep) + aside * Math.Sin(sweep)) * distance;
                // Example widths in donor radii: 0.07 at the start, 0.133 at fraction 0.4 and 0.07
                // at the end.
                wide[Fall + i] = donorRadius * 0.07 * (1.0 - 0.6 * fraction) * (1.0 + 1.5 * SkyShapes.Smooth(0, 0.4, fraction));
            }

            Rgba gas = Rgba.Lerp(colour, new Rgba(1f, 0.52f, 0.26f, 1f), 0.65f);
            for (int layer = 0; layer < 2; layer++)
            {
                int previous = -1;
                for (int i = 0; i < path.Length; i++)
                {
                    Vec3d point = path[i];
                    // Forward difference for the direction, with a backward one at the final
                    // sample.
                    Vec3d step = i + 1 < path.Length ? path[i + 1] - point : point - path[i - 1];
                    double width = Math.Min(wide[i] * (layer == 0 ? 0.9 : 3.2), 0.050 * point.Length);
                    Vec3d side = SkyMath.RibbonSide(point, step) * width;
                    // Fraction of the whole path, fall and spiral together. It drives the fade at
                    // both ends and the whitening near the taker.
                    double frac = (double)i / (path.Length - 1);
                    double glow = SkyNoise.Value(frac * 26.0 - seconds * 1.1, layer * 3.5);
                    double visible = SkyShapes.Smooth(0, 0.04, frac) * (1.0 - SkyShapes.Smooth(0.82, 1.0, frac));
                    Rgba lit = With(Rgba.Lerp(gas, White, (float)(0.75 * frac * frac)),
                        strength * visible * (layer == 0 ? 0.42 : 0.20) * (0.35 + 1.3 * glow));
                    int j = glows.Add(point - side, 0f, 0.5f, lit);
                    glows.Add(point + side, 1f, 0.5f, lit);
                    // One continuous ribbon per layer runs through both parts. Layer 0 is the
                    // narrow core and layer 1 the halo 3.2 times as wide.
                    if (previous >= 0) glows.Quad(previous, previous + 1, j, j + 1);
                    previous = j;
                }
            }

            // Bright droplets drifting along the path.
            for (int i = 0; i < 220; i++)
            {
                // Each droplet has its own start and all of them drift 0.035 of the path per
                // second, so a droplet crosses it in about 28.6 seconds.
                double fraction = Frac((i + SkyNoise.Hash(i, 77)) / 220.0 + seconds * 0.035);
                double position = fraction * (path.Length - 1);
                // The Min keeps index + 1 inside the buffer. For example, fraction 0.5 gives
                // position 65.5, index 65 and a blend of 0.5.
                int index = Math.Min(path.Length - 2, (int)position);
                Vec3d droplet = path[index] + (path[index + 1] - path[index]) * (position - index);
                Vec3d across = SkyMath.RibbonSide(droplet, path[index + 1] - path[index]);
                double spread = wide[index] * 2.2;
                // Droplets scatter by up to ±1.1 local widths across the path and ±0.44 along
                // aside.
                droplet = droplet + across * (spread * (SkyNoise.Hash(i, 78) - 0.5))
                    + aside * (spread * 0.4 * (SkyNoise.Hash(i, 79) - 0.5));
                double reveal = SkyShapes.Smooth(0, 0.05, fraction) * (1.0 - SkyShapes.Smooth(0.80, 1.0, fraction));
                double diameter = Math.Min(
                    wide[index] * (0.8 + 2.0 * SkyNoise.Hash(i, 80)), 0.050 * droplet.Length);
                Vec3d right, up;
                SkyShapes.Facing(droplet, aside, out right, out up);
                SkyShapes.Billboard(glows, droplet, right * diameter, up * diameter,
                    With(Rgba.Lerp(gas, White, (float)(0.6 * fraction)), strength * reveal * (0.1 + 0.2 * SkyNoise.Hash(i, 81))));
            }

            // The donor's transfer face.
            Vec3d face = donor + ahead * donorRadius;
            Vec3d differentialPole, gradient;
            SkyShapes.Facing(face, aside, out differentialPole, out gradient);
            // The glow is capped at 0.1 of the distance to the face.
            double faceSize = Math.Min(donorRadius * 0.6, 0.10 * face.Length);
            SkyShapes.Billboard(glows, face, differentialPole * faceSize, gradient * faceSize, With(gas, strength * 0.45));

            // The hot impact point where the fall meets the wind.
            Vec3d impact = path[Fall];
            SkyShapes.Facing(impact, aside, out differentialPole, out gradient);
            // The pulse runs from 0.6 to 1.0 of 0.65 × strength.
            double spot = Math.Min(span * 0.08, 0.08 * impact.Length);
            SkyShapes.Billboard(glows, impact, differentialPole * spot, gradient * spot,
                With(Rgba.Lerp(gas, White, 0.55f), strength * 0.65 * (0.8 + 0.2 * Math.Sin(seconds * 3.3))));

            // The taker itself stays visible on the star.
            double core = Math.Min(spot, 0.08 * taker.Length) * 0.8;
            SkyShapes.Facing(taker, aside, out differentialPole, out gradient);
            SkyShapes.Billboard(glows, taker, differentialPole * core, gradient * core, With(White, strength * 0.7));
        }

        /// <summary>
        /// How bright the bow is for a star moving at this speed: a smooth
        /// ramp in log speed between 800000 and 6000000.
        /// </summary>
        public static double BowStrength(double speed)
        {
            // Speed is clamped to at least 1 so the logarithm stays defined, which makes zero and
            // negative speeds give Smooth(5.903, 6.778, 0).
            return SkyShapes.Smooth(
                Math.Log10(800000.0), Math.Log10(6e6),
                Math.Log10(Math.Max(1.0, speed)));
        }

        /// <summary>
        /// The bow shell's radius over the standoff distance at an angle
        /// from the flow axis; one on the axis.
        /// </summary>
        public static double BowRadius(double angle)
        {
            angle = Math.Abs(angle);
            // On the axis the formula is 0/0, so the limit of 1 is returned directly.
            if (angle < 1e-4) return 1.0;
            // Example: at 1 rad, tan is 1.557, 1 - 0.642 = 0.358, Sqrt(1.074) = 1.036, and
            // dividing by sin 0.841 gives 1.232 standoffs.
            return Math.Sqrt(3.0 * (1.0 - angle / Math.Tan(angle))) / Math.Sin(angle);
        }

        /// <summary>
        /// Draws a bow shell in front of a star, apex toward way at the standoff distance, as two
        /// ring sheets plus a glow billboard at the apex. Only the direction of way is used, and a
        /// zero way, standoff or strength draws nothing.
        /// </summary>
        public static void Bow(ISkyMesh sheet, ISkyMesh glows, Vec3d star, Vec3d way, double standoff,
            Rgba colour, double seconds, float strength)
        {
            double length = way.Length;
            if (strength <= 0 || length <= 0 || standoff <= 0) return;
            Vec3d ahead = way * (1.0 / length);
            Vec3d aside, gradient;
            SkySurface.Frame(ahead, out aside, out gradient);
            Rgba bright = Rgba.Lerp(colour, new Rgba(1f, 0.52f, 0.36f, 1f), 0.6f);

            // The arc: a ring sheet per layer along the bow shell.
            for (int layer = 0; layer < 2; layer++)
            {
                int previous = -1;
                // A scroll phase in [0, 1) for the v texture coordinate, which makes the sheets
                // flow at different rates per layer.
                double dwell = Frac(seconds * (layer == 0 ? 0.11 : 0.07));
                for (int i = 0; i <= Around; i++)
                {
                    double f = i / (double)Around;
                    double side = 2.0 * Math.PI * f;
                    Vec3d around = aside * Math.Cos(side) + gradient * Math.Sin(side);
                    int first = -1;
                    for (int j = 0; j <= BowRings; j++)
                    {
                        double v = j / (double)BowRings;
                        double wedge = v * BowEnd;
                        // Unit direction from the star at angle wedge off the axis. The shell
                        // point lies along it at BowRadius(wedge) standoffs, and layer 1 is 1.2%
                        // further out.
                        Vec3d normal = ahead * Math.Cos(wedge) + around * Math.Sin(wedge);
                        Vec3d position = star + normal * (standoff * (1.0 + 0.012 * layer) * BowRadius(wedge));
                        // The absolute cosine between that direction and the line of sight to the
                        // point. A star at the eye falls back to 1.
                        double squarely = position.Length > 0 ? Math.Abs(Vec3d.Dot(normal, position.Normalized)) : 1.0;
                        // Brightest, up to 1.0, where the shell is seen edge-on, and down to 0.22
                        // where the line of sight runs straight along the radial direction.
                        double limb = 0.22 + 0.78 * (1.0 - squarely) * (1.0 - squarely);
                        double breathing = SkyNoise.Loop(v * 5.0 - seconds * 0.4 + layer * 7, f, 7, 3);
                        // The (1 - v)^1.5 factor fades each sheet to zero at its open rim.
                        double light = strength * (layer == 0 ? 2.4 : 1.6)
                            * Math.Pow(1.0 - v, 1.5) * limb * (0.35 + 1.3 * breathing * breathing);
                        // The u coordinate wraps four times around the shell, and layer 1's offset
                        // of 0.4 keeps the two sheets' textures apart.
                        int k = sheet.Add(position, (float)(f * 4.0 + layer * 0.4),
                            (float)(v * 1.6 - dwell), With(Rgba.Lerp(bright, White, (float)(0.65 * (1 - v) * (1 - v))), light));
                        if (j == 0) first = k;
                    }
                    if (previous >= 0)
                        for (int j = 0; j < BowRings; j++)
                            sheet.Quad(previous + j, previous + j + 1, first + j, first + j + 1);
                    previous = first;
                }
            }

            // The stagnation brush where the wind meets the star head-on.
            Vec3d flare = star + ahead * standoff;
            Vec3d right, up;
            SkyShapes.Facing(flare, ahead, out right, out up);
            double extent = Math.Min(standoff * 0.55, 0.18 * flare.Length);
            SkyShapes.Billboard(glows, flare, right * extent, up * extent,
                With(Rgba.Lerp(bright, White, 0.45f), strength * 0.5 * (0.85 + 0.15 * Math.Sin(seconds * 1.7))));
        }

        /// <summary>
        /// Colliding-wind shock surface between the two stars of a binary:
        /// a paraboloid sweeping back from a focus between them, toward
        /// the weaker wind's star.
        /// </summary>
        public static void Shock(ISkyMesh sheet, ISkyMesh glows, Vec3d stronger, Vec3d weaker, Rgba colour,
            double seconds, float strength)
        {
            Vec3d span = weaker - stronger;
            double spacing = span.Length;
            if (strength <= 0 || spacing <= 0) return;
            Vec3d ahead = span * (1.0 / spacing);
            Vec3d aside, gradient;
            SkySurface.Frame(ahead, out aside, out gradient);

            // The inner focus of the cavity, where the two winds stall.
            Vec3d focus = stronger + ahead * (spacing * 0.56);
            Rgba tone = Rgba.Lerp(colour, new Rgba(0.6f, 0.72f, 1f, 1f), 0.4f);
            for (int layer = 0; layer < 2; layer++)
            {
                int previous = -1;
                double dwell = Frac(seconds * (layer == 0 ? 0.09 : 0.055));
                for (int i = 0; i <= Around; i++)
                {
                    double f = i / (double)Around;
                    double side = 2.0 * Math.PI * f;
                    Vec3d around = aside * Math.Cos(side) + gradient * Math.Sin(side);
                    int first = -1;
                    for (int j = 0; j <= 14; j++)
                    {
                        double v = j / 14.0;
                        // A parabola sweeping back along the axis from the focus.
                        double reach = v * 0.62 * spacing;
                        // Axial offset 0.6 × reach² / spacing. At v = 1, reach is 0.62 spacing and
                        // the rim sits 0.23 spacing further toward the weaker star, at 0.79
                        // spacing from the stronger one. Layer 1 is moved 0.02 spacing along the
                        // axis.
                        Vec3d position = focus + ahead * (0.6 * reach * reach / spacing + 0.02 * layer * spacing)
                            + around * reach;
                        // The profile's slope is 1.2 × reach / spacing, so this vector is
                        // perpendicular to the surface along each ring's meridian.
                        Vec3d normal = (ahead - around * (1.2 * reach / spacing)).Normalized;
                        double squarely = position.Length > 0 ? Math.Abs(Vec3d.Dot(normal, position.Normalized)) : 1.0;
                        double breathing = SkyNoise.Loop(v * 4.0 - seconds * 0.35 + layer * 9, f, 9, 3);
                        // Unlike the bow, the surface is brightest where it faces the eye squarely
                        // (factor up to 1.0) and dimmest edge-on (0.28).
                        double light = strength * (layer == 0 ? 2.1 : 1.6)
                            * Math.Pow(1.0 - v, 1.4) * (0.2 + 2.2 * breathing * breathing) * (0.28 + 0.72 * squarely * squarely);
                        int k = sheet.Add(position, (float)(f * 5.0 + layer * 0.4), (float)(v * 1.3 - dwell),
                            With(Rgba.Lerp(tone, White, (float)(0.6 * (1 - v) * (1 - v))), light));
                        if (j == 0) first = k;
                    }
                    if (previous >= 0)
                        for (int j = 0; j < 14; j++) sheet.Quad(previous + j, previous + j + 1, first + j, first + j + 1);
                    previous = first;
                }
            }
            Vec3d stagnation, lateral;
            SkyShapes.Facing(focus, ahead, out stagnation, out lateral);
            // The glow at the focus is capped at 0.26 of the separation and at 0.2 of its viewing
            // distance.
            double magnitude = Math.Min(spacing * 0.26, 0.20 * focus.Length);
            SkyShapes.Billboard(glows, focus, stagnation * magnitude, lateral * magnitude,
                With(Rgba.Lerp(tone, White, 0.4f), strength * 0.42 * (0.85 + 0.15 * Math.Sin(seconds * 2.1))));
        }
        #endregion
    }
}
