/*
 * Builds every shape of the black-hole sky as coloured billboards, ribbons and ring strips,
 * writing them into the ISkyMesh layers of a SkyLayers object. The constructor precomputes each
 * jet's centre-line samples (via SkyMath.BuildJet) and its three helical threads once, in a local
 * frame where y runs along the jet and x to the side. Per frame, Point maps these samples into
 * world space around the hole position. Galaxy, Nucleus, Filaments, Jets, Core and StandIn each
 * add their own shapes. Within Jet, Divide must run first: it fills the shared per-point scratch
 * arrays that Strip and Haze then read, and the north and south jets reuse those arrays in turn.
 * Sizes are mostly scaled by distance from the origin, so shapes keep a steady angular size.
 */
using System;
using System.Collections.Generic;

namespace ValriNex
{
    public class SkyShapes
    {
        /// <summary>
        /// Radii in units of look.HorizonRadius. StandIn multiplies ShadowRadii by the horizon
        /// radius for the black disc and the inner edge of the ring. Its disk arms, built as (3 +
        /// 47 * along) horizon radii, span the same 3 to 50 as DiskInnerRadii and DiskOuterRadii.
        /// </summary>
        public const double ShadowRadii = 2.598;
        public const double DiskInnerRadii = 3;
        public const double DiskOuterRadii = 50;
        public const double LensRadii = 62;

        /// <summary>
        /// One 8-bit alpha step. Strips and threads emit no quad where both ends fall below it, and
        /// threads drop samples under it.
        /// </summary>
        private const float Faint = 1f / 255;

        /// <summary>
        /// MostPoints = 128 * 2 * 2 = 512 sizes every per-point scratch array below. Between stops
        /// inserting new points once more than 374 are placed.
        /// </summary>
        private const int JetSegments = 128;
        private const int Fine = 2;
        private const int MostPoints = JetSegments * Fine * Fine;

        /// <summary>
        /// Upper bound on a filament billboard's half-width as a fraction of its distance. Galaxy
        /// also uses it as the height factor of its narrow bright central billboard.
        /// </summary>
        public const double FilamentMaxAngle = 0.09;

        /// <summary>
        /// Clear fades a piece out as its half-width over distance rises from the close angle to
        /// three times it. With GlowCloseAngle 0.1, a ratio of 0.2 gives 0.5, and 0.3 or more gives
        /// 0.
        /// </summary>
        private const double GlowCloseAngle = 0.1;
        private const double WispCloseAngle = 0.16;
        private const double SpineCloseAngle = 0.05;
        private const double KnotCloseAngle = 0.06;
        private const double HazeCloseAngle = 0.06;
        /// <summary>
        /// Exposure reaches full strength at this many horizon radii and dims as the fourth root
        /// below it. At one sixteenth of 580 horizon radii, a glow strip gets 0.5.
        /// </summary>
        private const double GlowFullLight = 580;
        private const double WispFullLight = 1440;
        private const double SpineFullLight = 2290;

        /// <summary>
        /// Fixed counts of companion galaxies, globular clusters, moving knots per jet, and samples
        /// per thread.
        /// </summary>
        private const int Companions = 14;
        private const int Globulars = 420;
        private const int Knots = 6;
        private const int StrandSamples = 160;

        /// <summary>
        /// Fixed texture v for every thread vertex, so threads sample a single row of their layer's
        /// texture.
        /// </summary>
        private const float ThreadV = 0.63f;
        /// <summary>
        /// Thread half-width as a share of the jet half-width; Threads divides by it to recover the
        /// sheath width. ThreadMinAngle is the smallest half-width, as a fraction of distance, that
        /// thread and glow ribbons are drawn with.
        /// </summary>
        private const double ThreadWidth = 0.16;
        private const double ThreadMinAngle = 0.003;
        /// <summary>
        /// Angular gap above which Between splits a segment; Core also uses it for its wide
        /// billboard's half-size.
        /// </summary>
        private const double PieceAngle = 0.03;
        /// <summary>
        /// Amplitude of the Snake offset as a share of the jet half-width.
        /// </summary>
        public const double SnakeShare = 0.45;
        /// <summary>
        /// Width multipliers of the glow sheath and the wisp strip relative to the jet half-width.
        /// </summary>
        private const double SheathWidth = 1.9;
        private const double WispWidth = 3;
        /// <summary>
        /// A width scale of zero switches Strip into spine mode, where it follows the snaking
        /// centre line and takes its widths from JetSample.Spine.
        /// </summary>
        private const double TheSpine = 0;
        /// <summary>
        /// Number of segments around every ring, disk and annulus.
        /// </summary>
        private const int Around = 96;

        /// <summary>
        /// Jet shapes and threads are built once in the constructor and only read afterwards.
        /// </summary>
        private readonly SkyLook look;
        private readonly List<JetSample> northShape;
        private readonly List<JetSample> southShape;
        private readonly ThreadPoint[][] northThreads;
        private readonly ThreadPoint[][] southThreads;

        /// <summary>
        /// Scratch for one thread at a time, refilled for each of the three strands.
        /// </summary>
        private readonly Vec3d[] strandPoints = new Vec3d[StrandSamples];
        private readonly float[] strandAlpha = new float[StrandSamples];
        private readonly float[] strandSideOn = new float[StrandSamples];

        /// <summary>
        /// Per-jet scratch filled by Divide and reused by the north and then the south jet in each
        /// Jets call. drawn holds samples, line their world points, sideOn the AcrossView factor,
        /// and surging the Surge pulse of each point.
        /// </summary>
        private readonly JetSample[] drawn = new JetSample[MostPoints];
        private readonly Vec3d[] line = new Vec3d[MostPoints];
        private readonly float[] sideOn = new float[MostPoints];
        private readonly float[] surging = new float[MostPoints];

        /// <summary>
        /// World points of the snaking spine and their AcrossView factors, filled only when Strip
        /// runs in spine mode.
        /// </summary>
        private readonly Vec3d[] spine = new Vec3d[MostPoints];
        private readonly float[] spineSideOn = new float[MostPoints];

        /// <summary>
        /// place[s] is the index in drawn and line where original shape sample s was stored, so
        /// Haze can find each sample after subdivision. points counts the entries filled.
        /// </summary>
        private readonly int[] place = new int[JetSegments + 1];
        private int points;

        public static readonly Vec3d Upright = new Vec3d(0, 1, 0);

        /// <summary>
        /// One row per filament branch. Filaments reads column 0 as an angle in degrees in the
        /// side-axis plane, column 1 as a share of FilamentLength, column 2 as a tilt along depth,
        /// and column 3 as the strength of the sideways curve.
        /// </summary>
        private static readonly double[,] FilamentShapes = new double[,]
        {
            { 78, 1.0, 0.10, 0.28 },
            { 104, 0.78, -0.18, -0.35 },
            { 58, 0.55, 0.22, -0.22 },
            { 128, 0.46, 0.05, 0.40 },
            { 262, 0.40, -0.12, 0.30 },
            { 310, 0.30, 0.15, -0.45 },
        };

        /// <summary>
        /// Young colours apply near the jet base and old ones toward the tip. Callers blend them
        /// with Smooth(0.05, 0.9, Fraction) of the sample.
        /// </summary>
        private static readonly Rgba GlowYoung = new Rgba(0.52f, 0.72f, 1.0f, 1);
        private static readonly Rgba GlowOld = new Rgba(0.84f, 0.50f, 0.98f, 1);
        private static readonly Rgba WispYoung = new Rgba(0.34f, 0.52f, 1.0f, 1);
        private static readonly Rgba CoreYoung = new Rgba(0.92f, 0.97f, 1.0f, 1);
        private static readonly Rgba CoreOld = new Rgba(0.84f, 0.72f, 1.0f, 1);
        private static readonly Rgba StrandYoung = new Rgba(0.55f, 0.82f, 1.0f, 1);
        private static readonly Rgba StrandOld = new Rgba(0.80f, 0.60f, 1.0f, 1);

        /// <summary>
        /// Cosine and sine of Around + 1 evenly spaced angles. The last entry repeats angle 2π, so
        /// ring strips close without wrapping indices.
        /// </summary>
        private static readonly double[] RingCos = Ring(false);
        private static readonly double[] RingSin = Ring(true);

        /// <summary>
        /// One precomputed thread sample: its local position along and across the jet, helix radius
        /// (Reach), ribbon half-width, helix phase, flicker-patch phase, and colour with its base
        /// alpha.
        /// </summary>
        private struct ThreadPoint
        {
            public double Along;
            public double Across;
            public double Reach;
            public double Width;
            public double Cos;
            public double Sin;
            public double PatchCos;
            public double PatchSin;
            public Rgba Colour;
        }

        /// <summary>
        /// Builds both jet shapes in the same local frame (y up, x side), starting 3 horizon radii
        /// out with each jet's own length. Jet later places them in world space along the given
        /// axis. Threads for each jet are built from its length.
        /// </summary>
        public SkyShapes(SkyLook look)
        {
            this.look = look;
            var axis = new Vec3d(0, 1, 0);
            var side = new Vec3d(1, 0, 0);
            var reach = 3 * look.HorizonRadius;
            this.northShape = SkyMath.BuildJet(axis, side, reach, look.NorthJet, JetSegments,
                look.Opening, look.Wobble, look.Collimation);
            this.southShape = SkyMath.BuildJet(axis, side, reach, look.SouthJet, JetSegments,
                look.Opening, look.Wobble, look.Collimation);
            this.northThreads = this.BuildThreads(look.NorthJet);
            this.southThreads = this.BuildThreads(look.SouthJet);
        }

        /// <summary>
        /// Adds the four corners with UVs (0,0), (1,0), (0,1) and (1,1) and joins them as one quad.
        /// halfU and halfV are half-extents, so the quad spans twice each.
        /// </summary>
        public static void Billboard(ISkyMesh m, Vec3d centre, Vec3d halfU, Vec3d halfV, Rgba colour)
        {
            int id = m.Add(centre - halfU - halfV, 0, 0, colour);
            int id2 = m.Add(centre + halfU - halfV, 1, 0, colour);
            int id3 = m.Add(centre - halfU + halfV, 0, 1, colour);
            int id4 = m.Add(centre + halfU + halfV, 1, 1, colour);

            m.Quad(id, id2, id3, id4);
        }

        private static float Clamp01(float v)
        {
            return Math.Max(0, Math.Min(1, v));
        }

        /// <summary>
        /// Angles are multiplied by the centre's distance, so the sprite covers the same angle
        /// wherever it is. The spike layer is drawn only for a positive spikeAngle, in a colour
        /// lerped 35% toward white.
        /// </summary>
        public static void StarSprite(SkyLayers layers, Vec3d centre,
            Vec3d right, Vec3d up, double glowAngle, double spikeAngle, Rgba colour, float strength)
        {
            var distance = centre.Length;
            var glowHalf = glowAngle * distance;
            var glow = colour; glow.a = Clamp01(0.85f * strength);
            Billboard(layers.Glints, centre, right * glowHalf, up * glowHalf, glow);
            if (spikeAngle > 0)
            {
                var spikeHalf = spikeAngle * distance;
                var spike = Rgba.Lerp(colour, new Rgba(1, 1, 1, 1), 0.35f); spike.a = Clamp01(0.9f * strength);
                Billboard(layers.Spikes, centre, right * spikeHalf, up * spikeHalf, spike);
            }
        }

        public static Rgba Mix(Rgba a, Rgba b, double t)
        {
            return Rgba.Lerp(a, b, (float)t);
        }

        /// <summary>
        /// Smoothstep: clamps x to 0..1 between from and to, then eases the ends. For example,
        /// Smooth(0, 0.25, 0.125) gives 0.5.
        /// </summary>
        public static double Smooth(double from, double to, double x)
        {
            var value = Math.Max(0, Math.Min(1, (x - from) / (to - from)));
            return value * value * (3 - 2 * value);
        }

        /// <summary>
        /// Returns 1 for pieces narrower than closeAngle and 0 for pieces wider than 3 *
        /// closeAngle, so a shape that fills too much of the view near the camera fades away.
        /// </summary>
        private static float Clear(double halfWidth, double distance, double closeAngle)
        {
            return 1 - (float)Smooth(closeAngle, 3 * closeAngle,
                halfWidth / distance);
        }

        /// <summary>
        /// Fourth root of distance over fullLight horizon radii, capped at 1.
        /// </summary>
        private float Exposure(double distance, double fullLight)
        {
            return (float)Math.Min(1, Math.Sqrt(Math.Sqrt(distance / (fullLight * look.HorizonRadius))));
        }

        /// <summary>
        /// Half-width is at least minAngle times the distance, keeping distant ribbons visible. The
        /// side is flipped when it turns against the previous sample's side, so the ribbon does not
        /// twist between samples. A zero previousSide (the first sample) skips that check.
        /// previousSide is updated for the next call.
        /// </summary>
        private static void RibbonEdges(Vec3d p, Vec3d tangent, double halfWidth, double minAngle,
            ref Vec3d previousSide, out Vec3d left, out Vec3d right)
        {
            var width = Math.Max(halfWidth, minAngle * p.Length);
            var side = SkyMath.RibbonSide(p, tangent);
            if (previousSide.Length > 0.5 && Vec3d.Dot(side, previousSide) < 0)
            {
                side = side * -1;
            }

            previousSide = side;
            var offset = side * width;
            left = p - offset;
            right = p + offset;
        }

        /// <summary>
        /// Grows from 0 at the base to full width by along = 0.25, and narrows toward the tip. For
        /// example, length 100, along 0.5 and tip 0.5 give 100 * 0.035 * 0.675 * 1 = 2.3625.
        /// </summary>
        public static double FilamentHalfWidth(double length, double along, double tip)
        {
            return length * 0.035 * (1 - 0.65 * tip) * Smooth(0, 0.25, along);
        }

        /// <summary>
        /// Builds a right/up pair across the line of sight, with up flipped to lie on the same side
        /// as hint. Billboards then stand upright relative to hint.
        /// </summary>
        public static void Facing(Vec3d view, Vec3d hint, out Vec3d right, out Vec3d up)
        {
            right = SkyMath.RibbonSide(view, hint);
            up = Vec3d.Cross(view.Normalized, right).Normalized;
            if (Vec3d.Dot(up, hint) < 0)
            {
                up = up * -1;
            }
        }

        public static void Facing(Vec3d view, out Vec3d right, out Vec3d up)
        {
            Facing(view, Upright, out right, out up);
        }

        /// <summary>
        /// Blends two extents by aside: at aside 1 it returns along, and at 0 it returns across.
        /// For example, (2.1, 3.2, 0.6) gives sqrt(4.41 * 0.36 + 10.24 * 0.64) ≈ 2.85.
        /// </summary>
        public static double Foreshortened(double along, double across, double aside)
        {
            return Math.Sqrt(along * along * aside * aside + across * across * (1 - aside * aside));
        }

        /// <summary>
        /// Sine of the angle between axis and view, capped at 1: 1 when the axis lies across the
        /// view, 0 when looking straight along it.
        /// </summary>
        private static double Aside(Vec3d view, Vec3d axis)
        {
            return Math.Min(1, Vec3d.Cross(axis.Normalized, view.Normalized).Length);
        }

        /// <summary>
        /// Draws the host galaxy around the hole. Three halo layers are drawn first; the art layers
        /// and star clusters follow only if intensity is positive and their layers exist. Companion
        /// and cluster placements come from fixed SkyNoise hashes, so they stay the same every
        /// frame.
        /// </summary>
        public void Galaxy(SkyLayers layers, Vec3d hole, float strength)
        {
            Facing(hole, out var galacticRight, out var galacticUp);

            // The galaxy's own up is tilted away from the screen-upright frame.
            var galaxyUp = (galacticRight * 0.42 + galacticUp * 0.91).Normalized;
            var galaxyRight = Vec3d.Cross(hole.Normalized, galaxyUp).Normalized;
            // Half-size is capped at hole distance / 1.7, so a nearby galaxy does not outgrow the
            // view.
            var galaxyHalf = Math.Min(look.GalaxyRadius, hole.Length / 1.7);
            var intensity = look.GalaxyLight * strength;

            // These three halos are added even when intensity is zero; they then only carry zero
            // alpha.
            Billboard(layers.Halo, hole, galaxyRight * (galaxyHalf * 0.72),
                galaxyUp * galaxyHalf, new Rgba(1, 0.82f, 0.62f, 0.09f * intensity));
            Billboard(layers.Halo, hole, galaxyRight * (galaxyHalf * 0.30),
                galaxyUp * (galaxyHalf * 0.42), new Rgba(1, 0.86f, 0.66f, 0.13f * intensity));
            Billboard(layers.Halo, hole, galaxyRight * (galaxyHalf * 0.07),
                galaxyUp * (galaxyHalf * FilamentMaxAngle), new Rgba(1, 0.93f, 0.82f, 0.40f * intensity));
            // The negated test also returns when intensity is NaN.
            if (!(intensity > 0))
            {
                return;
            }

            if (layers.GalaxyArt != null)
            {
                Billboard(layers.GalaxyArt, hole, galaxyRight * (galaxyHalf * 0.66),
                    galaxyUp * (galaxyHalf * 0.95),
                    new Rgba(1, 0.86f, 0.68f, Clamp01(0.52f * intensity)));
                // A second, fainter billboard whose axes are rotated from the main one, layered
                // over it.
                var companionNormal = galaxyUp * 0.94 + galaxyRight * 0.34;
                var counterRotate = companionNormal.Normalized;
                var counterUp = Vec3d.Cross(hole.Normalized, counterRotate).Normalized;
                Billboard(layers.GalaxyArt, hole, counterUp * (galaxyHalf * 0.42),
                    counterRotate * (galaxyHalf * 0.56), new Rgba(0.86f, 0.84f, 0.95f, Clamp01(0.22f * intensity)));
                // Each companion reads six hashes at seeds 501, companion * 6 to +5, plus one at
                // seed 502 for its aspect. It sits 0.95 to 1.9 galaxy half-sizes out, in the
                // untilted screen frame; 70% of hash values give a warm colour and the rest a blue
                // one.
                for (var companion = 0; companion < Companions; companion++)
                {
                    var spin = SkyNoise.Hash(501, companion * 6) * 2 * Math.PI;
                    var beyond = galaxyHalf *
                                 (0.95 + 0.95 * SkyNoise.Hash(501, companion * 6 + 1));
                    var centre = hole + (galacticRight * Math.Cos(spin) + galacticUp * Math.Sin(spin)) * beyond;

                    var tiltAngle = SkyNoise.Hash(501, companion * 6 + 2) * 2 * Math.PI;
                    var wingNormal = galacticRight * Math.Cos(tiltAngle) + galacticUp * Math.Sin(tiltAngle);
                    var wingRight = galacticUp * Math.Cos(tiltAngle) - galacticRight * Math.Sin(tiltAngle);

                    // Squaring the hash biases sizes toward the small end of 0.025 to 0.1 galaxy
                    // half-sizes.
                    var size =
                        galaxyHalf * (0.025 + 0.075 * Math.Pow(SkyNoise.Hash(501, companion * 6 + 3), 2));
                    var colour = SkyNoise.Hash(501, companion * 6 + 4) < 0.7
                        ? new Rgba(1, 0.82f, 0.64f, 1)
                        : new Rgba(0.72f, 0.82f, 1, 1);
                    colour.a = Clamp01((0.3f + 0.35f * (float)SkyNoise.Hash(501, companion * 6 + 5))
                                       * intensity);
                    Billboard(layers.GalaxyArt, centre, wingNormal * size,
                        wingRight * (size * (0.4 + 0.6 * SkyNoise.Hash(502, companion))), colour);
                }
            }

            if (layers.Sparks != null)
            {
                for (var cluster = 0; cluster < Globulars; cluster++)
                {
                    var spread = SkyNoise.Hash(601, cluster * 4);
                    // Raising spread to the power 1.5 crowds clusters toward the centre. For
                    // example, spread 0.25 gives 0.04 + 0.96 * 0.125 = 0.16 galaxy half-sizes.
                    var reach = galaxyHalf * (0.04 + 0.96 * spread * Math.Sqrt(spread));
                    var angle = SkyNoise.Hash(601, cluster * 4 + 1) * 2 * Math.PI;
                    // Squeezed to 0.72 sideways and scattered up to ±0.3 reach along the view
                    // line, giving depth.
                    var center = hole + galaxyRight * (Math.Cos(angle) * reach * 0.72)
                                 + galaxyUp * (Math.Sin(angle) * reach)
                                 + hole.Normalized * ((SkyNoise.Hash(601, cluster * 4 + 2) - 0.5) * reach * 0.6);
                    // Hash values above 0.8 give blue clusters. Squared hashes raise alpha from
                    // 0.25 to 0.7 and size from 0.0009 to 0.0018 of distance.
                    var hashed = SkyNoise.Hash(601, cluster * 4 + 3);
                    var colour = hashed > 0.8 ? new Rgba(0.75f, 0.84f, 1, 1) : new Rgba(1, 0.87f, 0.68f, 1);
                    colour.a = Clamp01((float)(0.25 + 0.45 * hashed * hashed) * intensity);
                    var half = center.Length * (0.0009 + 0.0009 * hashed * hashed);
                    Facing(center, out var sparkRight, out var sparkUp);
                    Billboard(layers.Sparks, center, sparkRight * half, sparkUp * half, colour);
                }
            }
        }

        /// <summary>
        /// Two warm glows around the hole, oriented to the jet axis and squashed by Foreshortened
        /// as the axis turns toward the viewer. Nothing is drawn unless strength is positive.
        /// </summary>
        public void Nucleus(SkyLayers layers, Vec3d hole, Vec3d axis, float strength)
        {
            if (!(strength > 0))
            {
                return;
            }

            Facing(hole, axis, out var right, out var up);
            // Half-size is the smaller of 2200 horizon radii and 15% of the hole's distance.
            var half = Math.Min(2200 * look.HorizonRadius, 0.15 * hole.Length);
            var aside = Aside(hole, axis);
            Billboard(layers.Halo, hole, right * (half * 3.2),
                up * (half * Foreshortened(2.1, 3.2, aside)),
                new Rgba(1, 0.76f, 0.54f, Clamp01(0.06f * look.GalaxyLight * strength)));
            Billboard(layers.Halo, hole, right * half, up * (half * Foreshortened(0.7, 1, aside)),
                new Rgba(1, 0.84f, 0.62f, Clamp01(0.09f * look.GalaxyLight * strength)));
        }

        /// <summary>
        /// Draws each branch of FilamentShapes as 37 overlapping billboards along a curve. Alpha
        /// scales by day and GalaxyLight and fades toward the tip.
        /// </summary>
        public void Filaments(SkyLayers layers, Vec3d hole, Vec3d axis, Vec3d side,
            Vec3d depth, float day)
        {
            var layer = layers.Filaments;
            for (var branch = 0; branch < FilamentShapes.GetLength(0); branch++)
            {
                var angle = FilamentShapes[branch, 0] * Math.PI / 180;
                var normal = side * Math.Cos(angle)
                             + axis * Math.Sin(angle)
                             + depth * FilamentShapes[branch, 2];
                var axisRight = (side * -Math.Sin(angle)
                                 + axis * Math.Cos(angle)) * FilamentShapes[branch, 3];
                var branchLength = look.FilamentLength * FilamentShapes[branch, 1];
                for (var segment = 0; segment <= 36; segment++)
                {
                    // Distance runs from 0.02 to 1.0 of the branch length; the axisRight term
                    // grows with its square, bending the branch.
                    var t = segment / 36.0;
                    var distance = 0.02 + t * 0.98;
                    var position = hole + (normal * distance + axisRight * (distance * distance)) * branchLength;
                    var radius = position.Length;
                    // Width follows FilamentHalfWidth but is kept between 0.0012 and
                    // FilamentMaxAngle of the distance.
                    var width = Math.Min(Math.Max(FilamentHalfWidth(branchLength, distance, t),
                        1.2e-3 * radius),
                        FilamentMaxAngle * radius);
                    Facing(position, out var right, out var up);
                    // Each billboard is spun by a different angle, so the sprites along a branch
                    // do not line up.
                    var rotation = branch * 2.1 + segment * 2.399963;
                    var rotatedRight = right * Math.Cos(rotation) + up * Math.Sin(rotation);
                    var rotatedUp = up * Math.Cos(rotation) - right * Math.Sin(rotation);
                    var colour = Rgba.Lerp(new Rgba(1, 0.45f, 0.55f, 1), new Rgba(0.42f, 0.62f, 1, 1),
                        (float)t * 2.2f);
                    // The red-to-blue blend runs at 2.2 times t. This alpha is not clamped.
                    colour.a = 0.16f * (float)(1 - 0.8 * t) * look.GalaxyLight * day;
                    Billboard(layer, position, rotatedRight * width, rotatedUp * width, colour);
                }
            }
        }

        /// <summary>
        /// Draws both jets. When a front layer set is given, the jet whose axis has a negative dot
        /// product with toward goes into it, and the other into the main layers. The south jet uses
        /// the reversed axis and side, and a different noise offset so its pulses differ.
        /// </summary>
        public void Jets(SkyLayers layers, Vec3d hole, Vec3d toward, Vec3d axis, Vec3d side,
            double seconds, float day, SkyLayers front = null)
        {
            var northAway = Vec3d.Dot(axis, toward) < 0;
            var northLayers = front != null && northAway ? front : layers;
            var southLayers = front != null && !northAway ? front : layers;
            Jet(northLayers, northShape, northThreads, hole, toward, axis, side, look.NorthJet,
                seconds, day, 3.1);
            Jet(southLayers, southShape, southThreads, hole, toward, axis * -1, side * -1, look.SouthJet,
                seconds, day, 11.7);
        }

        /// <summary>
        /// Share of the jet length over which the tip fades: 0.12 with lobes, 0.5 without. For
        /// example, with lobes a sample at fraction 0.94 gets 0.06 / 0.12 = 0.5.
        /// </summary>
        private float TipFade
        {
            get { return look.Lobes ? 0.12f : 0.5f; }
        }

        /// <summary>
        /// Fractional part of seconds * rate, used to scroll texture v. For example, 100 s at 0.035
        /// gives 0.5.
        /// </summary>
        private static float Drift(double seconds, double tilesPerSecond)
        {
            return (float)(seconds * tilesPerSecond % 1);
        }

        /// <summary>
        /// Draws one jet. Doppler boosts are computed from how much the axis faces the view, using
        /// a stronger value for the core and a softer one for the glows. Divide, AcrossView and the
        /// surge loop must come first, because Strip and Haze read drawn, line, sideOn, surging and
        /// place. Lobes, cocoon and tip hot spot are added only when look.Lobes is set.
        /// </summary>
        private void Jet(SkyLayers layers, List<JetSample> shape, ThreadPoint[][] threads, Vec3d hole,
            Vec3d toward, Vec3d axis, Vec3d side, double length, double seconds, float day, double which)
        {
            var facing = -Vec3d.Dot(axis, toward);
            var boost = (float)SkyMath.JetDoppler(facing, 0.75);
            var glowBoost = (float)SkyMath.JetDoppler(facing, 0.4);
            Divide(shape, hole, axis, side);
            AcrossView(line, points, sideOn);
            for (var index = 0; index < points; index++)
            {
                surging[index] = (float)Surge(drawn[index].Folds, seconds, which);
            }

            // Folds at shape sample 12 is the reference for a fade-in. Each piece's alpha is
            // scaled by Folds / launched, clamped to 1. The shape must hold at least 13 samples.
            var launched = shape[12].Folds;
            // Three passes share the subdivided points: a wide sheath, a wider faint wisp, and the
            // snaking spine (width scale TheSpine). Each has its own minimum width, close angle,
            // exposure distance, colours, texture tiling, scroll speed and surge depth.
            Strip(layers.JetGlow, launched, axis, side, SheathWidth, ThreadMinAngle * look.ThinAngle,
                GlowCloseAngle, GlowFullLight, GlowYoung, GlowOld, 0.42f * glowBoost, 1.1,
                Drift(seconds, 0.035), day, seconds, 0.35, which);
            Strip(layers.JetGlow, launched, axis, side, WispWidth, 0.005 * look.ThinAngle,
                WispCloseAngle, WispFullLight, WispYoung, GlowOld, 0.13f * glowBoost, 0.7,
                Drift(seconds, 0.015) + 0.37f, day, seconds, 0.2, which);
            Strip(layers.JetCore, launched, axis, side, TheSpine, 0.0014 * look.ThinAngle,
                SpineCloseAngle, SpineFullLight, CoreYoung, CoreOld, 0.86f * boost, 1.7,
                Drift(seconds, 0.09), day, seconds, 0.55, which);
            Haze(layers.HotSpots, shape, axis, launched, glowBoost, day);
            Threads(layers.JetCore, threads, hole, axis, side, boost, seconds, day);
            KnotsAndShocks(layers.HotSpots, hole, axis, side, length, boost, seconds, day, which);
            if (!look.Lobes)
            {
                return;
            }

            // The lobe centre is 8 samples before the end of the shape, with half-size 0.3 of the
            // jet length.
            var lobe = Point(shape[shape.Count - 1 - 8], hole, axis, side);
            Facing(lobe, axis, out var right, out var up);
            var lobeHalf = length * 0.3;
            var aside = Aside(lobe, axis);
            var lobeLight = look.LobeLight * day;
            Billboard(layers.Lobes, lobe, right * (lobeHalf * 0.78),
                up * (lobeHalf * Foreshortened(1, 0.78, aside)),
                new Rgba(1, 0.52f, 0.3f, Clamp01(0.34f * lobeLight)));
            Billboard(layers.Lobes, lobe, up * (lobeHalf * Foreshortened(0.55, 0.5, aside)),
                right * (lobeHalf * 0.5),
                new Rgba(0.75f, 0.42f, 1, Clamp01(0.2f * lobeLight)));

            // The cocoon sits at 72% of the jet length, elongated along the axis when seen
            // side-on.
            var cocoon = Point(Along(length, length * 0.72), hole, axis, side);
            Facing(cocoon, axis, out right, out up);
            Billboard(layers.Lobes, cocoon, right * (length * 0.11),
                up * (length * Foreshortened(0.34, 0.11, Aside(cocoon, axis))),
                new Rgba(0.85f, 0.46f, 0.6f, Clamp01(0.11f * lobeLight)));

            // The hot spot is 2 samples before the end, at least 0.004 of its distance in
            // half-size.
            var tip = Point(shape[shape.Count - 1 - 2], hole, axis, side);
            Facing(tip, axis, out right, out up);
            var tipHalf = Math.Max(length * 0.045, 0.004 * tip.Length);
            Billboard(layers.HotSpots, tip, right * tipHalf, up * tipHalf,
                new Rgba(0.9f, 0.85f, 1, Clamp01(0.55f * glowBoost * lobeLight)));
        }

        /// <summary>
        /// Samples the jet at distance d in the same local frame and settings the constructor used.
        /// </summary>
        private JetSample Along(double length, double d)
        {
            return SkyMath.JetAt(new Vec3d(0, 1, 0), new Vec3d(1, 0, 0), 3 * look.HorizonRadius, length, d,
                look.Opening, look.Wobble, look.Collimation);
        }

        /// <summary>
        /// Maps a local jet sample into world space: Offset.y along axis, Offset.x along side.
        /// </summary>
        private static Vec3d Point(JetSample s, Vec3d hole, Vec3d axis, Vec3d side)
        {
            return hole + axis * s.Offset.y + side * s.Offset.x;
        }

        /// <summary>
        /// Each point takes the smaller SideOn value of the segments before and after it. Start and
        /// end see a zero neighbour, so their entries are never above zero and the ribbon ends fade
        /// out.
        /// </summary>
        private static void AcrossView(Vec3d[] p, int count, float[] across)
        {
            var previous = 0f;
            for (var index = 0; index < count; index++)
            {
                var current = index + 1 < count
                    ? (float)SkyMath.SideOn(p[index + 1] - p[index], p[index + 1] + p[index])
                    : 0f;
                across[index] = Math.Min(previous, current);
                previous = current;
            }
        }

        /// <summary>
        /// Rebuilds drawn and line for one jet. Each original sample is preceded by the points
        /// Between inserts after the previous sample, so the arrays stay in order along the jet.
        /// place records where each original sample lands.
        /// </summary>
        private void Divide(List<JetSample> shape, Vec3d hole, Vec3d axis, Vec3d side)
        {
            points = 0;
            for (var segment = 0; segment < shape.Count; segment++)
            {
                var p = Point(shape[segment], hole, axis, side);
                if (segment > 0)
                {
                    Between(shape[segment - 1], line[points - 1], shape[segment], p, 6);
                }

                place[segment] = points;
                Through(shape[segment], p);
            }
        }

        private void Through(JetSample s, Vec3d p)
        {
            drawn[points] = s;
            line[points++] = p;
        }

        /// <summary>
        /// Recursively halves a segment while it spans more than PieceAngle on screen, up to
        /// halvings levels (at most 63 points for 6 levels). Inserting left half, then the
        /// midpoint, then the right half keeps the points in order.
        /// </summary>
        private void Between(JetSample a, Vec3d from, JetSample b, Vec3d to, int halvings)
        {
            var fromDistance = from.Length;
            var toDistance = to.Length;
            var fromWidth = a.HalfWidth / fromDistance;
            var toWidth = b.HalfWidth / toDistance;
            // Gap is the angular chord between the two directions, plus the change in sheath
            // angular width. A segment that widens sharply is split even when its ends are close
            // in direction.
            var gap = (from * (1 / fromDistance) - to * (1 / toDistance)).Length
                      + SheathWidth * Math.Abs(fromWidth - toWidth);
            if (gap < PieceAngle || halvings == 0 || points > 374)
            {
                return;
            }

            // No splitting once the narrower end's wisp half-width exceeds 0.48 of its distance,
            // where the strip is faded out by Clear anyway.
            if (Math.Min(fromWidth, toWidth) * WispWidth > 0.48)
            {
                return;
            }

            // The midpoint is a plain average of both samples' fields and world points; it is not
            // resampled from the jet shape.
            var middle = new JetSample
            {
                Offset = (a.Offset + b.Offset) * 0.5,
                Tangent = (a.Tangent + b.Tangent) * 0.5,
                Distance = (a.Distance + b.Distance) / 2,
                Fraction = (a.Fraction + b.Fraction) / 2,
                HalfWidth = (a.HalfWidth + b.HalfWidth) / 2,
                Spine = (a.Spine + b.Spine) / 2,
                Folds = (a.Folds + b.Folds) / 2
            };
            var mid = (from + to) * 0.5;
            Between(a, from, middle, mid, halvings - 1);
            Through(middle, mid);
            Between(middle, mid, b, to, halvings - 1);
        }

        /// <summary>
        /// Two noise layers scroll outward along Folds at different speeds; which offsets them per
        /// jet. Smoothstep over 0.22 to 0.78 turns their average into pulses, so an average of 0.5
        /// gives 0.5.
        /// </summary>
        public static double Surge(double folds, double seconds, double which)
        {
            var slow = SkyNoise.Value(folds * 0.7 - seconds * 0.11, which);
            var fast = SkyNoise.Value(folds * 1.5 - seconds * 0.34, which + 7.3);
            return Smooth(0.22, 0.78, 0.5 * slow + 0.5 * fast);
        }

        /// <summary>
        /// Offsets a sample around the axis by an angle advancing with Folds and time. The
        /// amplitude grows from 0 at Folds 0.5 to full at Folds 3.5, where it is 0.45 of the
        /// half-width.
        /// </summary>
        private static Vec3d Snake(JetSample s, Vec3d axis, Vec3d side, double seconds, double which)
        {
            var phase = 2 * Math.PI * (0.42 * s.Folds - seconds * 0.045) + which;
            var across = Vec3d.Cross(axis, side).Normalized;
            return (side * Math.Cos(phase) + across * Math.Sin(phase))
                   * (Smooth(0.5, 3.5, s.Folds) * s.HalfWidth * SnakeShare);
        }

        /// <summary>
        /// Builds one ribbon through all subdivided points, two vertices per point, with the left
        /// vertex always followed by the right.
        /// </summary>
        private void Strip(ISkyMesh layer, double launched, Vec3d axis, Vec3d side,
            double widthScale, double minimumAngle, double closeAngle, double fullLight,
            Rgba young, Rgba old, float alpha, double tiles, float drift, float day,
            double seconds, double surge, double which)
        {
            // Spine mode moves points by Snake, takes tangents from neighbouring moved points
            // (clamped at the ends) and uses the darker of the two side-on factors.
            var aligned = widthScale == 0;
            var last = -1;
            var lastAlpha = 0f;
            var lastFace = default(Vec3d);
            if (aligned)
            {
                for (var y = 0; y < points; y++)
                {
                    spine[y] = line[y] + Snake(drawn[y], axis, side, seconds, which);
                }

                AcrossView(spine, points, spineSideOn);
            }

            for (var index = 0; index < points; index++)
            {
                var sample = drawn[index];
                var p = aligned ? spine[index] : line[index];
                var tangent = aligned
                    ? spine[Math.Min(index + 1, points - 1)] - spine[Math.Max(index - 1, 0)]
                    : axis * sample.Tangent.y + side * sample.Tangent.x;
                var halfWidth = aligned ? sample.Spine : sample.HalfWidth * widthScale;
                var distance = p.Length;
                RibbonEdges(p, tangent, halfWidth, minimumAngle, ref lastFace,
                    out var left, out var right);
                var across = aligned ? Math.Min(sideOn[index], spineSideOn[index]) : sideOn[index];
                var portion = (float)sample.Fraction;
                var colour = Mix(young, old, Smooth(SpineCloseAngle, 0.9, sample.Fraction));
                // Maps the pulse 0..1 to 1 - surge..1 + surge. With surge 0.35, for example, it
                // ranges from 0.65 to 1.35.
                var surged = (float)(1 - surge + 2 * surge * surging[index]);
                // Alpha combines brightness, pulse, a 50% fade along the jet, Exposure, Clear, the
                // tip fade, the launch fade, day, the near handover and the side-on factor.
                colour.a = Clamp01(Clamp01(alpha * look.JetLight) * surged)
                           * (1 - 0.5f * portion)
                           * Exposure(distance, fullLight)
                           * Clear(halfWidth, distance, closeAngle)
                           * Clamp01((1 - portion) / TipFade)
                           * Clamp01((float)(sample.Folds / launched)) * day
                           * (float)SkyMath.Handover(sample.Distance, look.NearHandover)
                           * across;

                // v advances with Folds and scrolls by drift, so texture moves along the jet over
                // time.
                var v = (float)(tiles * sample.Folds) - drift;
                // lastFace already holds this point's ribbon side. When it opposes the side
                // computed from the axis, u is swapped, keeping the texture's left and right
                // consistent.
                var flipped = Vec3d.Dot(lastFace, SkyMath.RibbonSide(p, axis)) < 0 ? 1f : 0f;
                var vertex = layer.Add(left, flipped, v, colour);

                layer.Add(right, 1 - flipped, v, colour);
                // Vertices are always added, but a quad is emitted only where one end is at least
                // Faint.
                if (last >= 0)
                {
                    if (colour.a >= Faint || lastAlpha >= Faint)
                    {
                        layer.Quad(last, last + 1, vertex, vertex + 1);
                    }
                }

                lastAlpha = colour.a;
                last = vertex;
            }
        }

        /// <summary>
        /// One billboard per original shape sample except the first, found through place. Samples
        /// are skipped where the jet is fully side-on or Clear gives nothing.
        /// </summary>
        private void Haze(ISkyMesh layer, List<JetSample> shape, Vec3d axis, double launched,
            float boost, float day)
        {
            for (var segment = 1; segment < shape.Count; segment++)
            {
                var sample = shape[segment];
                var point = line[place[segment]];
                var facing = 1 - sideOn[place[segment]];
                if (facing <= 0)
                {
                    continue;
                }

                var distance = point.Length;
                var tight = sample.HalfWidth * 2.4;
                var clear = Clear(tight, distance, HazeCloseAngle);
                if (clear <= 0)
                {
                    continue;
                }

                // Half-size is 2.4 half-widths, but at least 0.004 of the distance.
                var minimumWidth = Math.Max(tight, 0.004 * distance);
                // corner * distance approximates the on-screen spacing to the previous sample.
                // Where it is under half the billboard size (samples bunched when looking along
                // the jet), alpha drops, but not below 0.06.
                var corner = Vec3d.Cross(point.Normalized, line[place[segment - 1]].Normalized).Length;
                var across = Math.Max(0.06f, Clamp01((float)(corner * distance / (0.5 * minimumWidth))));
                var portion = (float)sample.Fraction;
                var colour = Mix(GlowYoung, GlowOld, Smooth(SpineCloseAngle, 0.9, sample.Fraction));
                colour.a = Clamp01(0.3f * boost * look.JetLight) * facing * across * clear
                           * (1 - 0.5f * portion)
                           * Clamp01((1 - portion) / TipFade)
                           * Clamp01((float)(sample.Folds / launched))
                           * day * (float)SkyMath.Handover(sample.Distance, look.NearHandover);
                Vec3d up, right;
                Facing(point, axis, out right, out up);
                Billboard(layer, point, right * minimumWidth, up * minimumWidth, colour);
            }
        }

        /// <summary>
        /// Builds three helical strands per jet with samples spaced evenly in log distance.
        /// Positions, phases and base alpha are fixed here; only rotation and flicker are applied
        /// per frame.
        /// </summary>
        private ThreadPoint[][] BuildThreads(double length)
        {
            var reach = 3 * look.HorizonRadius;
            var width = Math.Log(length / reach);

            var result = new ThreadPoint[3][];
            for (var i = 0; i < 3; i++)
            {
                var pitch = new[]
                {
                    0.22,
                    0.34,
                    0.52
                }[i];
                result[i] = new ThreadPoint[StrandSamples];
                for (var sample = 0; sample < StrandSamples; sample++)
                {
                    // Log spacing from reach to length. For example, if length is e^4 reach,
                    // sample 80 has u ≈ 2.01 and sits at about 7.5 reach.
                    var u = width * sample / (StrandSamples - 1);

                    var distance = reach * Math.Exp(u);
                    var jetSample = Along(length, distance);
                    // Strands turn at 0.22, 0.34 and 0.52 turns per unit of u, start 2.1 radians
                    // apart, and use helix radii of 0.42, 0.54 and 0.66 half-widths.
                    var rotation = 2 * Math.PI * pitch * u + i * 2.1;
                    var patch = u * (SheathWidth + 0.7 * i) + 4.1 * i;
                    var portion = (float)jetSample.Fraction;
                    var strand = Mix(StrandYoung, StrandOld, Smooth(SpineCloseAngle, 0.9, jetSample.Fraction));
                    // Alpha fades along the jet, vanishes over the last 15% of fraction, fades in
                    // from sample 8 to 48, and follows the near handover.
                    strand.a = (1 - 0.7f * portion) *
                               Clamp01((1 - portion) / 0.15f) *
                               Clamp01((sample - 8) / 40f) *
                               (float)SkyMath.Handover(distance, look.NearHandover);
                    result[i][sample] = new ThreadPoint
                    {
                        Along = jetSample.Offset.y,
                        Across = jetSample.Offset.x,
                        Reach = jetSample.HalfWidth * (0.42 + 0.12 * i),
                        Width = jetSample.HalfWidth * ThreadWidth,
                        Cos = Math.Cos(rotation),
                        Sin = Math.Sin(rotation),
                        PatchCos = Math.Cos(patch),
                        PatchSin = Math.Sin(patch),
                        Colour = strand
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Each frame, turns every strand and moves its flicker patches, then computes per-sample
        /// alpha and draws each strand as a ribbon broken wherever alpha drops out.
        /// </summary>
        private void Threads(ISkyMesh layer, ThreadPoint[][] threads, Vec3d hole,
            Vec3d axis, Vec3d side, float boost, double seconds, float day)
        {
            var binormal = Vec3d.Cross(axis, side).Normalized;
            var turnCos = Math.Cos(seconds * 0.25);
            var turnSin = Math.Sin(seconds * 0.25);
            var patchCos = Math.Cos(seconds * 0.12);
            var patchSin = Math.Sin(seconds * 0.12);
            var light = Clamp01(0.34f * boost * look.JetLight) * day;

            for (var i = 0; i < threads.Length; i++)
            {
                var list = threads[i];
                var points = strandPoints;
                var alpha = strandAlpha;
                for (var c = 0; c < StrandSamples; c++)
                {
                    // Angle-difference identities give cos and sin of (helix phase - 0.25 *
                    // seconds), so the helix spins with time without a trig call per sample.
                    var across = list[c].Cos * turnCos + list[c].Sin * turnSin;
                    var beside = list[c].Sin * turnCos - list[c].Cos * turnSin;
                    points[c] = hole + axis * list[c].Along
                                + side * (list[c].Across + across * list[c].Reach)
                                + binormal * (beside * list[c].Reach);
                    // patchSine is sin(patch phase - 0.12 * seconds). Only its positive half is
                    // drawn, and its square root broadens the lit patches.
                    var patchSine = list[c].PatchSin * patchCos - list[c].PatchCos * patchSin;
                    alpha[c] = patchSine > 0
                        ? light * list[c].Colour.a * (float)Math.Sqrt(patchSine)
                        : 0;
                }

                AcrossView(points, StrandSamples, strandSideOn);

                for (var point = 0; point < StrandSamples; point++)
                {
                    if (alpha[point] < Faint)
                    {
                        continue;
                    }

                    var distance = points[point].Length;
                    var exposure = Exposure(distance, GlowFullLight);
                    // Exposure is squared here. Width / ThreadWidth * SheathWidth recovers the
                    // sheath half-width, so threads fade with the sheath near the camera.
                    alpha[point] *= exposure * exposure * Clear(list[point].Width / ThreadWidth * SheathWidth,
                        distance, GlowCloseAngle);

                    // Threads narrower than ThreadMinAngle of their distance are drawn at that
                    // width by RibbonEdges, so their alpha is cut in proportion instead.
                    var thinness = list[point].Width / (ThreadMinAngle * distance);
                    if (thinness < 1)
                    {
                        alpha[point] *= (float)thinness;
                    }

                    alpha[point] *= strandSideOn[point] *
                                    (float)SkyMath.SideOn(axis, points[point]);
                }

                var previous = -1;
                var last = default(Vec3d);
                for (var index = 0; index < StrandSamples; index++)
                {
                    var tangent = points[Math.Min(index + 1, StrandSamples - 1)] -
                                  points[Math.Max(index - 1, 0)];
                    RibbonEdges(points[index], tangent, list[index].Width, ThreadMinAngle, ref last,
                        out var leftEdge, out var rightEdge);
                    // A sample is dropped only when it and both neighbours are below Faint;
                    // resetting previous starts a new ribbon piece after the gap.
                    if (alpha[index] < Faint
                        && (index == 0 || alpha[index - 1] < Faint)
                        && (index == StrandSamples - 1 || alpha[index + 1] < Faint))
                    {
                        previous = -1;
                        continue;
                    }

                    var strand = list[index].Colour;
                    strand.a = alpha[index];
                    var left = layer.Add(leftEdge, 0, ThreadV, strand);
                    layer.Add(rightEdge, 1, ThreadV, strand);
                    if (previous >= 0)
                    {
                        layer.Quad(previous, previous + 1, left, left + 1);
                    }

                    previous = left;
                }
            }
        }

        /// <summary>
        /// Draws moving knots, fixed shocks, and a bright spot near the jet base. All positions are
        /// snake-offset except the base spot's.
        /// </summary>
        private void KnotsAndShocks(ISkyMesh layer, Vec3d hole, Vec3d axis, Vec3d side,
            double length, float boost, double seconds, float day, double which)
        {
            var reach = 3 * look.HorizonRadius;
            double dimension = Math.Log(length / reach);
            for (var c = 0; c < Knots; c++)
            {
                // Each knot moves outward through 0..1 and wraps, taking about 59 s per lap. For
                // example, knot 0 of the north jet at 0 s has section 0.031.
                var section = (c / 6.0 + seconds * 0.017 + 0.07 * c * c + 0.01 * which) % 1;
                var distance = reach * Math.Exp(dimension * section);
                // Brightness rises over the first 5% of the path and falls as (1 - section) ^ 1.1.
                // At section 0.031, the rise is Smooth(0, 0.05, 0.031) ≈ 0.68.
                var knotAlpha = Clamp01(0.95f * boost * look.JetLight *
                                    (float)Math.Pow(1 - section, 1.1) *
                                    (float)Smooth(0, 0.05, section)) * day;
                var fraction = Smooth(SpineCloseAngle, 0.9, distance / length);
                // Each knot is three spots: a broad glow, a bright core, and a sheath spot 7%
                // further out.
                Spot(layer, hole, axis, side, length, distance, 2.6, 0.009, 1.5,
                    Mix(GlowYoung, GlowOld, fraction), knotAlpha * 0.38f, seconds, which);
                Spot(layer, hole, axis, side, length, distance, 1.2, 0.0045, 2.4,
                    Mix(new Rgba(0.88f, 0.95f, 1, 1), new Rgba(0.88f, 0.7f, 1, 1), fraction),
                    knotAlpha, seconds, which);
                Spot(layer, hole, axis, side, length, distance * 1.07, SheathWidth, 0.006, 0.3,
                    Mix(new Rgba(0.7f, 0.86f, 1, 1), new Rgba(0.86f, 0.62f, 1, 1), fraction),
                    knotAlpha * 0.6f, seconds, which);
            }

            // Shocks sit at 1, 3.2 and 11 times Collimation. A shock beyond 80% of the length is
            // placed at that limit with zero alpha.
            for (var i = 0; i < 3; i++)
            {
                var shock = look.Collimation *
                            new[]
                            {
                                1
                                , 3.2
                                , 11
                            }[i];
                var shockAlpha = shock < 0.8 * length ? Clamp01(0.55f * boost * look.JetLight) * day : 0f;
                Spot(layer, hole, axis, side, length, Math.Min(shock, 0.8 * length), 0.86, 0.0028, 2.8,
                    new Rgba(0.92f, 0.96f, 1, 1), shockAlpha, seconds, which);
            }

            // A spot 1.15 reach out, with half-size at least 0.35 reach, faded by the handover and
            // by Clear at 0.06.
            var sample = Along(length, reach * 1.15);
            var point = hole + axis * sample.Offset.y + side * sample.Offset.x;
            var size = Math.Max(reach * 0.35, ThreadMinAngle * point.Length);
            Facing(point, axis, out var right, out var up);
            var alpha = Clamp01(0.8f * boost * look.JetLight) * day
                            * (float)SkyMath.Handover(reach * 1.15, look.NearHandover)
                            * Clear(reach * 0.35, point.Length, 0.06);
            Billboard(layer, point, right * size, up * size,
                new Rgba(0.9f, 0.95f, 1, alpha));
        }

        /// <summary>
        /// Draws one spot at distance d along the jet, moved by Snake so it follows the spine.
        /// </summary>
        private void Spot(ISkyMesh layer, Vec3d hole, Vec3d axis, Vec3d side, double length,
            double d, double widths, double minimumAngle, double stretch, Rgba colour,
            float alpha, double seconds, double which)
        {
            var jetSample = Along(length, d);
            var point = Point(jetSample, hole, axis, side)
                        + Snake(jetSample, axis, side, seconds, which);
            var distance = point.Length;
            var diameter = jetSample.Spine * widths;
            Facing(point, axis, out var right, out var up);
            colour.a = alpha * (float)SkyMath.Handover(d, look.NearHandover) *
                       Clear(diameter, distance, KnotCloseAngle);
            // Half-size is the spine width times widths, but at least minimumAngle of the
            // distance; it collapses to zero when alpha is zero.
            var half = colour.a > 0 ? Math.Max(diameter, minimumAngle * distance) : 0;
            // Stretches the spot along up by up to stretch when the axis lies across the view. For
            // example, stretch 2.4 at sine 0.5 gives 1.7.
            var elongation = 1 + (stretch - 1) * Vec3d.Cross(axis, point.Normalized).Length;
            Billboard(layer, point, right * half, up * (half * elongation), colour);
        }

        /// <summary>
        /// Four billboards centred on the hole, sized as fractions of distance: 0.006 and 0.6 of
        /// that for the bright core, 0.03 for a warm surround, and 0.05 on the spike layer.
        /// </summary>
        public void Core(SkyLayers layers, Vec3d hole, double distance,
            float strength)
        {
            Facing(hole, out var down, out var atLayer);

            var light = look.CoreLight * strength;
            var coreHalf = distance * 0.006;
            var spikeHalf = distance * PieceAngle;
            Billboard(layers.Core, hole, down * spikeHalf, atLayer * spikeHalf,
                new Rgba(1, 0.78f, 0.55f, Clamp01(0.5f * light)));
            Billboard(layers.Core, hole, down * coreHalf, atLayer * coreHalf,
                new Rgba(1, 0.97f, 0.92f, Clamp01(light)));
            Billboard(layers.Core, hole, down * (coreHalf * 0.6), atLayer * (coreHalf * 0.6),
                new Rgba(1, 1, 1, Clamp01(light)));

            var cornerHalf = distance * 0.05;
            Billboard(layers.Spikes, hole, down * cornerHalf, atLayer * cornerHalf,
                new Rgba(1, 0.93f, 0.8f, Clamp01(0.9f * light)));
        }

        /// <summary>
        /// Builds the RingCos and RingSin tables.
        /// </summary>
        private static double[] Ring(bool sine)
        {
            var result = new double[Around + 1];
            for (var point = 0; point <= Around; point++)
            {
                var angle = point / (double)Around * 2 * Math.PI;
                result[point] = sine ? Math.Sin(angle) : Math.Cos(angle);
            }

            return result;
        }

        /// <summary>
        /// Draws two thin disk sheets, a halo, the black shadow disc, a bright ring, and a wider
        /// arc band.
        /// </summary>
        public void StandIn(SkyLayers layers, Vec3d hole, Vec3d toward, Vec3d axis,
            Vec3d side, double seconds, float day)
        {
            var horizon = look.HorizonRadius;
            var tangent = side;
            var binormal = Vec3d.Cross(axis, side).Normalized;

            var drift = (float)(seconds * 0.003 % 1);

            // The sheets sit on opposite sides of the mid-plane, each 0.035 of its radius away, so
            // the disk thickens outward.
            for (var sign = -1; sign <= 1; sign += 2)
            {
                for (var sample = 0; sample < Around; sample++)
                {
                    var reaching = (sample + 0.5) / Around * 2 * Math.PI;
                    // Each of the 96 wedges goes into the near or far disk mesh, depending on
                    // whether its centre direction has a negative dot product with toward.
                    var near = Vec3d.Dot(tangent * Math.Cos(reaching) + binormal * Math.Sin(reaching), toward) < 0;
                    var mesh = near ? layers.DiskNear : layers.DiskFar;
                    var previous = -1;
                    for (var ring = 0; ring <= 6; ring++)
                    {
                        var along = ring / 6.0;
                        // Seven rings from 3 to 50 horizon radii. Each ring adds both wedge edges
                        // as a vertex pair joined to the previous ring's pair.
                        var arm = (3 + 47 * along) * horizon;
                        var start = -1;
                        for (var step = 0; step < 2; step++)
                        {
                            var outward = tangent * RingCos[sample + step] + binormal * RingSin[sample + step];
                            var position = hole + outward * arm + axis * (sign * 0.035 * arm);
                            // Disk motion runs perpendicular to outward. Beaming brightens parts
                            // moving along the view line.
                            var motion = tangent * RingSin[sample + step] - binormal * RingCos[sample + step];
                            var beaming =
                                (float)SkyMath.Beaming(-Vec3d.Dot(motion, position.Normalized), 0.35);
                            var colour = new Rgba(1, 1, 1, Clamp01(0.55f * beaming * day));
                            // u wraps the texture three times around the disk and scrolls slowly;
                            // v runs from the inner to the outer edge.
                            var vertex = mesh.Add(position, (sample + step) / (float)Around * 3 + drift,
                                (float)along, colour);
                            if (step == 0)
                            {
                                start = vertex;
                            }
                        }

                        if (previous >= 0)
                        {
                            mesh.Quad(previous, previous + 1, start, start + 1);
                        }

                        previous = start;
                    }
                }
            }

            // right and up face the view, with up on the side of the jet axis.
            Facing(hole, axis, out var right, out var up);
            Billboard(layers.Halo, hole, right * (16 * horizon), up * (16 * horizon),
                new Rgba(1, 0.72f, 0.42f, Clamp01(0.22f * day)));
            Billboard(layers.Halo, hole, right * (7 * horizon), up * (7 * horizon),
                new Rgba(1, 0.85f, 0.6f, Clamp01(0.3f * day)));

            // The shadow is an annulus with a zero inner radius, so it fills a disc.
            Annulus(layers.Shadow, hole, right, up, 0, ShadowRadii * horizon,
                _ => new Rgba(0, 0, 0, 1),
                _ => new Rgba(0, 0, 0, 1), 0f);
            Annulus(layers.Ring, hole, right, up, ShadowRadii * horizon, 2.85 * horizon,
                _ => new Rgba(1, 0.9f, 0.7f, Clamp01(1f * day)),
                _ => new Rgba(1, 0.72f, 0.42f, Clamp01(0.3f * day)), 0f);

            // Band alpha depends on angle and on how side-on the axis is. Face-on gives 0.65 * 0.9
            // = 0.585. Fully side-on gives 0.9 at angle π/2 and 0.3 * 0.6 = 0.18 at angle 0.
            var aside = (float)Aside(toward, axis);
            Annulus(layers.Arc, hole, right, up, 2.85 * horizon, 7.5 * horizon,
                angle =>
                {
                    var sin = (float)Math.Sin(angle);
                    var mix = 0.65f + aside * (0.7f * sin * sin - 0.35f);
                    return new Rgba(1, 1, 1, Clamp01(mix * (0.9f - 0.3f * aside * (float)Math.Cos(angle))
                                                       * day));
                },
                _ => new Rgba(1, 1, 1, 0), 4f);
        }

        /// <summary>
        /// Builds a closed strip of Around + 1 vertex pairs, inner then outer, joined by quads. The
        /// colour functions receive each point's angle in radians.
        /// </summary>
        private static void Annulus(ISkyMesh layer, Vec3d centre, Vec3d right, Vec3d up, double inner,
            double outer, Func<double, Rgba> innerColour, Func<double, Rgba> outerColour, float uvScale)
        {
            var previous = -1;
            for (var point = 0; point <= Around; point++)
            {
                var angle = point / (double)Around * 2 * Math.PI;
                var normal = right * RingCos[point] + up * RingSin[point];
                // With uvScale 0, every vertex samples the texture centre; otherwise u wraps
                // uvScale times around, with v 0 inside and 1 outside.
                var u = uvScale > 0 ? point / (float)Around * uvScale : 0.5f;
                var next = layer.Add(centre + normal * inner, u, uvScale > 0 ? 0 : 0.5f, innerColour(angle));
                layer.Add(centre + normal * outer, u, uvScale > 0 ? 1 : 0.5f, outerColour(angle));
                if (previous >= 0)
                {
                    layer.Quad(previous, previous + 1, next, next + 1);
                }

                previous = next;
            }
        }
    }
}
