using System;
using System.Collections.Generic;

namespace ValriNex
{
    // The quads, sprites, rings and ribbons of the sky: the galaxy, its core and
    // filaments, both jets and the stand-in hole. Each builder draws into a layer.
    public class SkyShapes
    {
        // The shadow's radius, the disc's inner and outer radii and the lensed ring's
        // radius, in horizon radii: the shadow of a non-rotating hole is √27/2 of them.
        public const double ShadowRadii = 2.598;
        /// <summary>
        /// The disc runs 3 to 50 horizon radii, matching StandIn's ring radii of (3 + 47·g)·rh for
        /// g from 0 to 1.
        /// </summary>
        public const double DiskInnerRadii = 3.0;
        public const double DiskOuterRadii = 50.0;
        public const double LensRadii = 62.0;

        // The faintest alpha worth drawing.
        private const float Faint = 1f / 255f;
        // Each jet's segment count.
        private const int JetSegments = 64;

        // The largest angular half-width a filament, a jet's glow and a jet's core may reach.
        public const double FilamentMaxAngle = 0.09;
        public const double JetGlowMaxAngle = 0.09;
        public const double JetCoreMaxAngle = 0.025;

        // The Companions: bright stars scattered around the galaxy.
        private const int Companions = 14;
        // The Globulars: small sparks concentrated round the galaxy's core.
        private const int Globulars = 420;

        // The Knots: the travelling bright features down each jet.
        private const int Knots = 6;

        // Samples along each thread, from the jet's root to its mouth.
        private const int StrandSamples = 160;

        // A thread's sample: its place in the jet's plane, how far it winds out and how
        // wide it is, its twist and brightness-patch phases, and its colour.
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

        // The v coordinate every thread vertex carries.
        private const float ThreadV = 0.63f;
        // A thread's half-width against the column's.
        private const double ThreadWidth = 0.16;

        // Slices around a ring. Each ring table below is one entry longer, with the
        // first entry repeated at the end.
        private const int Around = 96;

        // Scratch buffers for one thread's positions and alphas.
        private readonly Vec3d[] strandPoints = new Vec3d[StrandSamples];
        /// <summary>
        /// These are overwritten for every thread of every jet, so they hold only the thread being
        /// drawn.
        /// </summary>
        private readonly float[] strandAlpha = new float[StrandSamples];

        // How side-on each jet sample's track lies to the view.
        private readonly float[] sideOn = new float[JetSegments + 1];


        private readonly SkyLook look;
        private readonly List<JetSample> northShape;
        private readonly List<JetSample> southShape;
        private readonly ThreadPoint[][] northThreads, southThreads;

        public SkyShapes(SkyLook look)
        {
            this.look = look;

            // Both jets are baked on the same north axis and side. Jets mirrors the south one by
            // negating axis and side when placing it.
            var north = new Vec3d(0, 1, 0);
            var side = new Vec3d(1, 0, 0);
            double start = 3.0 * look.HorizonRadius;
            northShape = SkyMath.BuildJet(north, side, start, look.NorthJet, JetSegments, look.Opening, look.Wobble, look.Collimation);
            southShape = SkyMath.BuildJet(north, side, start, look.SouthJet, JetSegments, look.Opening, look.Wobble, look.Collimation);

            northThreads = BuildThreads(look.NorthJet);
            southThreads = BuildThreads(look.SouthJet);
        }

        // A quad at the given world position, spanning ±halfU and ±halfV.
        public static void Billboard(ISkyMesh m, Vec3d centre, Vec3d halfU, Vec3d halfV, Rgba colour)
        {
            // Each Add returns the new vertex's index. Corners go bottom-left, bottom-right,
            // top-left, top-right, the same pair order the ribbons pass to Quad.
            int a = m.Add(centre - halfU - halfV, 0, 0, colour);
            int b = m.Add(centre + halfU - halfV, 1, 0, colour);
            int c = m.Add(centre - halfU + halfV, 0, 1, colour);
            int d = m.Add(centre + halfU + halfV, 1, 1, colour);
            m.Quad(a, b, c, d);
        }

        static float Clamp01(float v) { return Math.Max(0f, Math.Min(1f, v)); }

        // A star: its glow, then its spikes tinted toward white. Both are sized by
        // angle, so their world size is the distance times the angle.
        public static void StarSprite(
            SkyLayers layers, Vec3d centre, Vec3d right, Vec3d up,
            double glowAngle, double spikeAngle, Rgba colour, float strength)
        {
            // Positions are relative to the viewer at the origin, so Length is the distance and
            // angle × distance is a world size.
            double distance = centre.Length;
            double glow = glowAngle * distance;

            var glowColour = colour;
            glowColour.a = Clamp01(0.85f * strength);
            Billboard(layers.Glints, centre, right * glow, up * glow, glowColour);

            if (spikeAngle > 0)
            {
                double spike = spikeAngle * distance;
                var spikeColour = Rgba.Lerp(colour, new Rgba(1f, 1f, 1f, 1f), 0.35f);
                spikeColour.a = Clamp01(0.9f * strength);
                Billboard(layers.Spikes, centre, right * spike, up * spike, spikeColour);
            }
        }

        // A linear lerp of two colours.
        public static Rgba Mix(Rgba a, Rgba b, double t) { return Rgba.Lerp(a, b, (float)t); }

        // Hermite's smooth step between two values: zero at `from`, one at `to`, flat at
        // both ends.
        public static double Smooth(double from, double to, double x)
        {
            // `from` must differ from `to`. Example: Smooth(0, 0.25, 0.125) gives t = 0.5 and
            // returns 0.5.
            double t = Math.Max(0.0, Math.Min(1.0, (x - from) / (to - from)));
            return t * t * (3.0 - 2.0 * t);
        }

        // A ribbon's two edges at a point: its half-width held between the minimum and
        // maximum angle at that distance, across the tangent and the sight line.
        public static void RibbonEdges(
            Vec3d p, Vec3d tangent, double halfWidth,
            double minAngle, double maxAngle, out Vec3d left, out Vec3d right)
        {
            // A zero side carries nothing, so this overload never flips.
            var sagitta = default(Vec3d);
            RibbonEdges(p, tangent, halfWidth, minAngle, maxAngle, ref sagitta, out left, out right);
        }

        // `RibbonEdges` with the side carried row to row: the side is flipped whenever
        // it would point against the previous row's, so the ribbon does not twist over.
        public static void RibbonEdges(
            Vec3d p, Vec3d tangent, double halfWidth,
            double minAngle, double maxAngle, ref Vec3d previousSide, out Vec3d left, out Vec3d right)
        {
            double distance = p.Length;
            // The floor is applied before the cap, so if minAngle exceeded maxAngle the cap would
            // win. At distance 1000 with angles 0.003 and 0.09, the width stays between 3 and 90.
            double width = Math.Max(halfWidth, minAngle * distance);
            width = Math.Min(width, maxAngle * distance);

            var side = SkyMath.RibbonSide(p, tangent);
            // The default zero vector fails the 0.5 test, so the first row keeps its own side.
            if (previousSide.Length > 0.5 && Vec3d.Dot(side, previousSide) < 0.0)
                side = side * -1.0;
            previousSide = side;

            var offset = side * width;
            left = p - offset;
            right = p + offset;
        }

        // A filament's half-width: 3.5% of its length, tapering 0.65 toward the tip and
        // rising from nothing over the first quarter.
        public static double FilamentHalfWidth(double length, double along, double tip)
        {
            // Example: length 100, along 0.125, tip 0 gives 3.5 × 1 × 0.5 = 1.75. At along ≥ 0.25
            // and tip 1 it gives 3.5 × 0.35 = 1.225.
            return length * 0.035 * (1.0 - 0.65 * tip) * Smooth(0, 0.25, along);
        }

        // The sprite basis at a point: the side across the view and the hint, and the up
        // across the view and the side, turned to agree with the hint.
        public static void Facing(
            Vec3d view, Vec3d hint, out Vec3d right, out Vec3d up)
        {
            right = SkyMath.RibbonSide(view, hint);
            up = Vec3d.Cross(view.Normalized, right).Normalized;
            if (Vec3d.Dot(up, hint) < 0.0) up = up * -1.0;
        }

        // The core's bulge: two faint flares about the hole, capped near it.
        public void Nucleus(SkyLayers layers, Vec3d hole, Vec3d axis, float strength)
        {
            // Written as a negation so a NaN strength also returns.
            if (!(strength > 0f)) return;
            Vec3d right, up;
            Facing(hole, axis, out right, out up);
            double radius = Math.Min(
                2200.0 * look.HorizonRadius, 0.15 * hole.Length);
            Billboard(
                layers.Halo, hole, right * (radius * 3.2), up * (radius * 2.1),
                new Rgba(1f, 0.76f, 0.54f, Clamp01(0.06f * look.GalaxyLight * strength)));
            Billboard(
                layers.Halo, hole, right * radius, up * (radius * 0.7),
                new Rgba(1f, 0.84f, 0.62f, Clamp01(0.09f * look.GalaxyLight * strength)));
        }

        // The galaxy about the hole: a layered glow, its art band and dust lane, the
        // bright companions and the globular sparks.
        public void Galaxy(SkyLayers layers, Vec3d hole, Vec3d axis, Vec3d side, float strength)
        {
            Vec3d a, b;
            Facing(hole, axis, out a, out b);
            // gc is the galaxy's long axis, tilted from the sprite up. depth is perpendicular to
            // both gc and the sight line.
            Vec3d gc = (a * 0.42 + b * 0.91).Normalized, cross = Vec3d.Cross(hole.Normalized, gc);
            Vec3d depth = cross.Normalized;
            // Example: a hole 1700 away caps the radius at 1000.
            double radius = Math.Min(look.GalaxyRadius, hole.Length / 1.7);
            float s = look.GalaxyLight * strength;
            // These three quads come before the strength test, so they are added even when their
            // alpha is zero.
            Billboard(layers.Halo, hole, depth * (radius * 0.72), gc * radius, new Rgba(1f, 0.82f, 0.62f, 0.09f * s));
            Billboard(layers.Halo, hole, depth * (radius * 0.3), gc * (radius * 0.42), new Rgba(1f, 0.86f, 0.66f, 0.13f * s));
            Billboard(layers.Halo, hole, depth * (radius * 0.07), gc * (radius * 0.09), new Rgba(1f, 0.93f, 0.82f, 0.4f * s));
            // Also returns on NaN.
            if (!(s > 0f)) return;
            if (layers.GalaxyArt != null)
            {
                var band = layers.GalaxyArt;

                Billboard(
                    band, hole, depth * (radius * 0.66), gc * (radius * 0.95),
                    new Rgba(1f, 0.86f, 0.68f, Clamp01(0.52f * s)));
                Vec3d dust = gc * 0.94 + depth * 0.34;
                var dustAxis = dust.Normalized;
                var right = Vec3d.Cross(hole.Normalized, dustAxis).Normalized;
                Billboard(
                    band, hole, right * (radius * 0.42), dustAxis * (radius * 0.56),
                    new Rgba(0.86f, 0.84f, 0.95f, Clamp01(0.22f * s)));
                for (int g = 0; g < Companions; g++)
                {
                    // Each companion draws six hashes at keys g·6 to g·6+5, so no two companions
                    // share a key. Seed 502 gives its seventh value.
                    double angle = SkyNoise.Hash(501, g * 6) * 2.0 * Math.PI;
                    // A hash of 0 puts the star at 0.95 radii, a hash of 1 at 1.9.
                    double distance = radius * (0.95 + 0.95 * SkyNoise.Hash(501, g * 6 + 1));
                    var star = hole + (a * Math.Cos(angle) + b * Math.Sin(angle)) * distance;
                    double rotation = SkyNoise.Hash(501, g * 6 + 2) * 2.0 * Math.PI;
                    var direction = a * Math.Cos(rotation) + b * Math.Sin(rotation);
                    // direction turned a quarter turn in the a–b plane, so the quad is an ellipse
                    // rotated by `rotation`.
                    var face = b * Math.Cos(rotation) - a * Math.Sin(rotation);
                    // The squared hash favours small stars. A hash of 0.5 gives 0.025 + 0.075 ×
                    // 0.25 = 0.04375 radii.
                    double r = radius * (0.025 + 0.075 * Math.Pow(SkyNoise.Hash(501, g * 6 + 3), 2.0));
                    var colour = SkyNoise.Hash(501, g * 6 + 4) < 0.7
                        ? new Rgba(1f, 0.82f, 0.64f, 1f) : new Rgba(0.72f, 0.82f, 1f, 1f);
                    colour.a = Clamp01((0.3f + 0.35f * (float)SkyNoise.Hash(501, g * 6 + 5)) * s);
                    Billboard(
                        band, star, direction * r,
                        face * (r * (0.4 + 0.6 * SkyNoise.Hash(502, g))), colour);
                }
            }
            // The globulars: sparks concentrated toward the core, most warm, a few blue.
            var sparks = layers.Sparks;
            if (sparks != null)
            {
                for (int g = 0; g < Globulars; g++)
                {
                    double u = SkyNoise.Hash(601, g * 4);
                    // u^1.5 crowds sparks toward the core. u = 0.25 gives 0.04 + 0.96 × 0.125 =
                    // 0.16 radii.
                    double distance = radius * (0.04 + 0.96 * u * Math.Sqrt(u));
                    double rotation = SkyNoise.Hash(601, g * 4 + 1) * 2.0 * Math.PI;
                    // Flattened by 0.72 along depth like the galaxy quads, and scattered along the
                    // sight line by up to ±0.3 of the distance.
                    var star = hole
                        + depth * (Math.Cos(rotation) * distance * 0.72)
                        + gc * (Math.Sin(rotation) * distance)
                        + hole.Normalized * ((SkyNoise.Hash(601, g * 4 + 2) - 0.5) * distance * 0.6);
                    // One hash sets colour, alpha and size, so the blue sparks (h > 0.8) are
                    // always the brightest and largest.
                    double h = SkyNoise.Hash(601, g * 4 + 3);
                    var colour = h > 0.8
                        ? new Rgba(0.75f, 0.84f, 1f, 1f) : new Rgba(1f, 0.87f, 0.68f, 1f);
                    colour.a = Clamp01((float)(0.25 + 0.45 * h * h) * s);
                    // Size proportional to the spark's distance keeps its angle between 0.0009 and
                    // 0.0018.
                    double r = star.Length * (0.0009 + 0.0009 * h * h);
                    Facing(star, axis, out var right, out var up);
                    Billboard(sparks, star, right * r, up * r, colour);
                }
            }
        }

        // The Filaments: the core's looping threads, each a chain of sprites twisting
        // along a bent path and fading toward its tip.
        public void Filaments(
            SkyLayers layers, Vec3d hole, Vec3d axis, Vec3d side,
            Vec3d depth, float day)
        {
            ISkyMesh layer = layers.Filaments;
            for (int f = 0; f < FilamentShapes.GetLength(0); f++)
            {
                double rotation = FilamentShapes[f, 0] * Math.PI / 180.0;
                var direction = side * Math.Cos(rotation) + axis * Math.Sin(rotation)
                    + depth * FilamentShapes[f, 2];
                var spread = (side * -Math.Sin(rotation) + axis * Math.Cos(rotation))
                    * FilamentShapes[f, 3];
                double length = look.FilamentLength * FilamentShapes[f, 1];
                const int SAMPLES = 36;
                for (int s = 0; s <= SAMPLES; s++)
                {
                    double t = s / (double)SAMPLES;
                    // along runs from 0.02 to 1, so no filament starts exactly at the hole.
                    double along = 0.02 + t * (1 - 0.02);
                    // The spread term grows with along², bending the path sideways toward its tip.
                    var p = hole + (direction * along + spread * (along * along)) * length;
                    double r = p.Length;
                    double halfWidth = Math.Min(
                        Math.Max(FilamentHalfWidth(length, along, t), 0.0012 * r), 0.09 * r);
                    Facing(p, axis, out var right, out var up);
                    // Each sprite turns about 2.4 rad from the previous one, and each filament
                    // starts 2.1 rad on from the last.
                    double turn = f * 2.1 + s * 2.399963;
                    var glowSide = right * Math.Cos(turn) + up * Math.Sin(turn);
                    var glowNormal = up * Math.Cos(turn) - right * Math.Sin(turn);
                    var colour = Rgba.Lerp(
                        new Rgba(1f, 0.45f, 0.55f, 1f), new Rgba(0.42f, 0.62f, 1f, 1f),
                        (float)t * 2.2f);
                    // Alpha falls from 0.16 at the root to 0.032 at the tip, before light and day.
                    // It is not clamped here.
                    colour.a = 0.16f * (float)(1 - 0.8 * t) * look.GalaxyLight * day;
                    Billboard(layer, p, glowSide * halfWidth, glowNormal * halfWidth, colour);
                }
            }
        }

        // Both jets. Given a front set of layers, whichever jet points at the camera is
        // drawn into it, over the star.
        public void Jets(
            SkyLayers layers, Vec3d hole, Vec3d toward, Vec3d axis, Vec3d side,
            double seconds, float day, SkyLayers front = null)
        {
            // The north jet goes to `front` when its axis points against `toward`. Without a front
            // set, both jets share `layers`.
            bool northInFront = Vec3d.Dot(axis, toward) < 0.0;
            var layerA = front != null && northInFront ? front : layers;
            var layerB = front != null && !northInFront ? front : layers;
            Jet(layerA, northShape, northThreads, hole, toward, axis, side,
                look.NorthJet, seconds, day);
            Jet(layerB, southShape, southThreads, hole, toward, axis * -1.0, side * -1.0,
                look.SouthJet, seconds, day);
        }

        // The fraction of a jet's length over which its tip fades out.
        float TipFade { get { return look.Lobes ? 0.12f : 0.5f; } }

        // A tile offset scrolling with time, wrapped to one tile.
        static float Drift(double seconds, double tilesPerSecond)
        {
            // C# `%` keeps the dividend's sign, so negative seconds give an offset in (-1, 0].
            // Example: 10 s at 0.035 tiles/s gives 0.35.
            return (float)((seconds * tilesPerSecond) % 1.0);
        }

        void Jet(
            SkyLayers layers, List<JetSample> shape, ThreadPoint[][] threads, Vec3d hole,
            Vec3d toward, Vec3d axis, Vec3d side, double length, double seconds, float day)
        {
            // How the jet points against the view: the Doppler strengths of its approaching
            // and receding light.
            double sideOn = -Vec3d.Dot(axis, toward);
            float al = (float)SkyMath.JetDoppler(sideOn, 0.75);          // alignment
            float an = (float)SkyMath.JetDoppler(sideOn, 0.4);           // anti
            for (int i = 0; i < shape.Count; i++)
                this.sideOn[i] = AcrossView(shape, i, hole, axis, side);

            // The glow sheet, the wider wisp sheet and the core strip.
            Strip(
                layers.JetGlow, shape, hole, axis, side,
                widthScale: 1.9, minimumAngle: 0.003 * look.ThinAngle,
                maximumAngle: JetGlowMaxAngle, young: GlowYoung, old: GlowOld,
                alpha: 0.42f * an, tiles: 1.1, drift: Drift(seconds, 0.035), day);
            Strip(
                layers.JetGlow, shape, hole, axis, side,
                widthScale: 3.0, minimumAngle: 0.005 * look.ThinAngle,
                maximumAngle: JetGlowMaxAngle, young: WispYoung, old: GlowOld,
                alpha: 0.13f * an, tiles: 0.7, drift: Drift(seconds, 0.015) + 0.37f, day);
            Strip(
                layers.JetCore, shape, hole, axis, side,
                widthScale: 1.05, minimumAngle: 0.0014 * look.ThinAngle,
                maximumAngle: JetCoreMaxAngle, young: CoreYoung, old: CoreOld,
                alpha: 0.95f * al, tiles: 1.7, drift: Drift(seconds, 0.09), day);
            Haze(layers.HotSpots, shape, hole, axis, side, boost: an, day);
            Threads(layers.JetCore, threads, hole, axis, side, al, seconds, day);
            KnotsAndShocks(layers.HotSpots, hole, axis, side, length, al, seconds, day);

            // The lobes: an inner lobe near the jet's end, a fainter one further out, and
            // a hot spot at the tip.
            if (!look.Lobes) return;
            // Needs at least five samples. The lobes sit at the fifth and second samples from the
            // end.
            JetSample mid = shape[shape.Count - 5];
            var midPos = hole + axis * mid.Offset.y + side * mid.Offset.x;
            Facing(midPos, axis, out var right, out var up);
            double extent = length * 0.3;
            float pulse = look.LobeLight * day;
            Billboard(layers.Lobes, midPos, right * (extent * 0.78), up * extent,
                new Rgba(1f, 0.52f, 0.3f, Clamp01(0.34f * pulse)));
            Billboard(layers.Lobes, midPos, up * (extent * 0.55), right * (extent * 0.5),
                new Rgba(0.75f, 0.42f, 1f, Clamp01(0.2f * pulse)));
            JetSample far = Along(length, length * 0.72);
            var farPos = hole + axis * far.Offset.y + side * far.Offset.x;
            Facing(farPos, axis, out right, out up);
            Billboard(layers.Lobes, farPos, right * (length * 0.11), up * (length * 0.34),
                new Rgba(0.85f, 0.46f, 0.6f, Clamp01(0.11f * pulse)));
            JetSample parallel = shape[shape.Count - 2];
            var bright = hole + axis * parallel.Offset.y + side * parallel.Offset.x;
            Facing(bright, axis, out right, out up);
            double knotExtent = Math.Max(length * 0.045, 0.004 * bright.Length);
            Billboard(
                layers.HotSpots, bright, right * knotExtent, up * knotExtent,
                new Rgba(0.9f, 0.85f, 1f, Clamp01(0.55f * an * pulse)));
        }

        // A jet's sample at any distance along it, off the baked samples.
        JetSample Along(double length, double d)
        {
            // Must use the same root, axes and parameters as the constructor's BuildJet, or
            // threads and knots would leave the strips. Offsets come back in the jet's own plane:
            // x across, y along.
            return SkyMath.JetAt(
                new Vec3d(0, 1, 0), new Vec3d(1, 0, 0), 3.0 * look.HorizonRadius, length,
                d, look.Opening, look.Wobble, look.Collimation);
        }

        // A jet sample's world position.
        static Vec3d Point(JetSample s, Vec3d hole, Vec3d axis, Vec3d side)
        {
            return hole + axis * s.Offset.y + side * s.Offset.x;
        }

        // How side-on a track through a point lies to the view: the lesser over the
        // segments before and after it.
        static float AcrossView(Vec3d before, Vec3d p, Vec3d after)
        {
            double d0 = SkyMath.SideOn(p - before, p + before);
            double d1 = SkyMath.SideOn(after - p, after + p);
            return (float)Math.Min(d0, d1);
        }

        static float AcrossView(List<JetSample> shape, int i, Vec3d hole, Vec3d axis, Vec3d side)
        {
            var p = Point(shape[i], hole, axis, side);
            // At either end the missing neighbour is the sample itself.
            var before = Point(shape[Math.Max(i - 1, 0)], hole, axis, side);
            var after = Point(shape[Math.Min(i + 1, shape.Count - 1)], hole, axis, side);
            return AcrossView(before, p, after);
        }

        // One belt along a jet's shape: a ribbon pinched where its track faces the view,
        // coloured from young to old, faded in at the root and out past `TipFade`, and
        // tiled by log distance.
        void Strip(
            ISkyMesh layer, List<JetSample> shape, Vec3d hole, Vec3d axis, Vec3d side,
            double widthScale, double minimumAngle, double maximumAngle,
            Rgba young, Rgba old, float alpha, double tiles, float drift, float day)
        {
            // The root distance: log(distance / visible) is zero there, so texture v starts near
            // zero at the root.
            double visible = 3.0 * look.HorizonRadius;
            int lastRing = -1;
            float lastAlpha = 0f;
            Vec3d sagitta = default;
            for (int i = 0; i < shape.Count; i++)
            {
                var sample = shape[i];
                var sp = hole + axis * sample.Offset.y + side * sample.Offset.x;
                var du = axis * sample.Tangent.y + side * sample.Tangent.x;
                var ds = widthScale * sample.HalfWidth;
                RibbonEdges(sp, du, ds, minimumAngle, maximumAngle,
                    ref sagitta, out var lp, out var rp);
                // Narrowed where the track is seen end on, and near the root.
                float across = sideOn[i];
                // Width scale runs from 0.3 when the track is seen end on to 1 when side-on. The
                // root ramp starts at 0.12 at i = 0 and passes 1 at i = 8 (0.12 + 8/9).
                double pinch = 0.3 + 0.7 * across;
                double weaken = pinch * Math.Min(1, 0.12 + i / 9.0);
                var last = (lp + rp) * 0.5;
                // Edges are scaled about the ribbon's centre, so narrowing keeps it on its track.
                lp = last + (lp - last) * weaken;
                rp = last + (rp - last) * weaken;

                float fraction = (float)sample.Fraction;
                var colour = Mix(young, old, Smooth(0.05, 0.9, sample.Fraction));
                // ds is the width before RibbonEdges capped it. Past the cap alpha falls by √(cut
                // / ds); twice the cap gives about 0.71.
                double halfWidth = ds, cut = maximumAngle * sp.Length;
                // Clamp01(i / 6) makes the first row transparent. With Lobes the tip fade starts
                // at fraction 0.88, without it at 0.5.
                colour.a = Clamp01(alpha * look.JetLight) * (1f - 0.5f * fraction)
                    * (halfWidth > cut ? (float)Math.Sqrt(cut / halfWidth) : 1f)
                    * Clamp01((1f - fraction) / TipFade) * Clamp01(i / 6f) * day
                    * (float)SkyMath.Handover(sample.Distance, look.NearHandover)
                    * across;
                // Example: at e times the root distance with 1.1 tiles, v is 1.1 minus the drift.
                float s = (float)(tiles * Math.Log(sample.Distance / visible)) - drift;
                // The right vertex is taken as a0 + 1, so the two Adds must stay adjacent.
                int a0 = layer.Add(lp, 0, s, colour);
                layer.Add(rp, 1, s, colour);
                // A quad is kept if either of its rows is visible, so the ribbon fades out rather
                // than stopping sharply. lastRing still advances past dropped quads.
                if (lastRing >= 0 && (colour.a >= Faint || lastAlpha >= Faint))
                    layer.Quad(lastRing, lastRing + 1, a0, a0 + 1);
                lastAlpha = colour.a;
                lastRing = a0;
            }
        }

        // Soft sprites along a jet, stronger where its track faces the view.
        void Haze(
            ISkyMesh layer, List<JetSample> shape, Vec3d hole, Vec3d axis, Vec3d side,
            float boost, float day)
        {
            // Starts at 1 because each sample needs the one before it.
            for (int i = 1; i < shape.Count; i++)
            {
                var sample = shape[i];
                var prev = shape[i - 1];
                var sp = hole + axis * sample.Offset.y + side * sample.Offset.x;
                // The reverse of Strip's weighting: strongest end on, and skipped where fully
                // side-on.
                float across = 1 - sideOn[i];
                if (across <= 0) continue;
                double r = sp.Length;
                double halfWidth = Math.Min(Math.Max(sample.HalfWidth * 2.4, 0.004 * r), 0.06 * r);
                var prevSp = hole + axis * prev.Offset.y + side * prev.Offset.x;
                // The sine of the angle between neighbouring samples seen from the viewer. Times
                // r, it approximates their spacing on screen in world units.
                double pitch = Vec3d.Cross(sp.Normalized, prevSp.Normalized).Length;
                // Faded where consecutive samples overlap on the screen.
                float up = Math.Max(0.06f, Clamp01((float)(pitch * r / (0.5 * halfWidth))));
                float fraction = (float)sample.Fraction;
                var colour = Mix(GlowYoung, GlowOld, Smooth(0.05, 0.9, sample.Fraction));
                colour.a = Clamp01(0.3f * boost * look.JetLight) * across * up
                    * (1f - 0.5f * fraction) * Clamp01((1f - fraction) / TipFade)
                    * Clamp01(i / 6f) * day
                    * (float)SkyMath.Handover(sample.Distance, look.NearHandover);
                Facing(sp, axis, out var right, out var same);
                Billboard(layer, sp, right * halfWidth, same * halfWidth, colour);
            }
        }

        // Each thread's samples, baked once: place in the jet's plane, reach and width,
        // twist and brightness-patch phases, and colour with its fades.
        ThreadPoint[][] BuildThreads(double length)
        {
            const int lanes = 3;
            var result = new ThreadPoint[lanes][];
            double visible = 3.0 * look.HorizonRadius;
            // Samples run log-spaced from the root at `visible` out to `length`. Example: length =
            // 1000 × visible gives start ≈ 6.91.
            double start = Math.Log(length / visible);
            for (int t = 0; t < lanes; t++)
            {
                double twist = t == 0 ? 0.22 : t == 1 ? 0.34 : 0.52;
                result[t] = new ThreadPoint[StrandSamples];
                for (int i = 0; i < StrandSamples; i++)
                {
                    double y = start * i / (StrandSamples - 1);
                    double distance = visible * Math.Exp(y);
                    var sample = Along(length, distance);
                    // The twist is turns per unit of log distance. Each lane starts 2.1 rad from
                    // the one before.
                    double rotation = 2.0 * Math.PI * twist * y + t * 2.1;
                    double patch = y * (1.9 + 0.7 * t) + 4.1 * t;
                    float fraction = (float)sample.Fraction;
                    var colour = Mix(StrandYoung, StrandOld, Smooth(0.05, 0.9, sample.Fraction));
                    // Zero for the first nine samples (i ≤ 8) and full from i = 48. The tip fades
                    // over the last 15% of the jet.
                    colour.a = (1f - 0.7f * fraction) * Clamp01((1f - fraction) / 0.15f)
                        * Clamp01((i - 8) / 40f)
                        * (float)SkyMath.Handover(distance, look.NearHandover);
                    result[t][i] = new ThreadPoint
                    {
                        Along = sample.Offset.y, Across = sample.Offset.x,
                        Reach = sample.HalfWidth * (0.42 + 0.12 * t), Width = sample.HalfWidth * ThreadWidth,
                        Cos = Math.Cos(rotation), Sin = Math.Sin(rotation),
                        PatchCos = Math.Cos(patch), PatchSin = Math.Sin(patch),
                        Colour = colour,
                    };
                }
            }
            return result;
        }

        // The threads wound round a jet, turning and flickering with time.
        void Threads(
            ISkyMesh layer, ThreadPoint[][] threads, Vec3d hole, Vec3d axis, Vec3d side,
            float boost, double seconds, float day)
        {
            var up = Vec3d.Cross(axis, side).Normalized;
            // With the baked cos and sin, curl works out to cos(rotation − 0.25·s) and shaping to
            // sin(rotation − 0.25·s), with no trig per sample.
            double precession = Math.Cos(seconds * 0.25), sweep = Math.Sin(seconds * 0.25);
            double patch = Math.Cos(seconds * 0.12), patchSweep = Math.Sin(seconds * 0.12);
            float scalar = Clamp01(0.34f * boost * look.JetLight) * day;
            for (int t = 0; t < threads.Length; t++)
            {
                var line = threads[t];
                var position = strandPoints;
                var alpha = strandAlpha;
                int last = StrandSamples - 1;
                for (int i = 0; i < StrandSamples; i++)
                {
                    double curl = line[i].Cos * precession + line[i].Sin * sweep;
                    double shaping = line[i].Sin * precession - line[i].Cos * sweep;
                    position[i] = hole + axis * line[i].Along
                        + side * (line[i].Across + curl * line[i].Reach)
                        + up * (shaping * line[i].Reach);
                    // Equals sin(patch − 0.12·s). The negative half is dark, and the square root
                    // widens the lit part.
                    double bright = line[i].PatchSin * patch - line[i].PatchCos * patchSweep;
                    alpha[i] = bright > 0
                        ? scalar * line[i].Colour.a * (float)Math.Sqrt(bright) : 0f;
                }
                // Dimmed where too wide for its distance, and where seen end on.
                for (int i = 0; i < StrandSamples; i++)
                {
                    // Undoes ThreadWidth to get the jet's half-width × 1.9, the glow strip's
                    // width, and caps it at 0.09 of the distance as JetGlowMaxAngle does. Dimming
                    // here is linear, not the strip's square root.
                    double width = line[i].Width / ThreadWidth * 1.9;
                    double cut = 0.09 * position[i].Length;
                    if (width > cut) alpha[i] *= (float)(cut / width);
                    alpha[i] *= AcrossView(position[Math.Max(i - 1, 0)], position[i],
                            position[Math.Min(i + 1, StrandSamples - 1)])
                        * (float)SkyMath.SideOn(axis, position[i]);
                }
                // The ribbon, broken where a sample and both its neighbours are too faint.
                int lastA = -1;
                var sagitta = new Vec3d();
                for (int i = 0; i < StrandSamples; i++)
                {
                    var span = position[Math.Min(i + 1, StrandSamples - 1)] - position[Math.Max(i - 1, 0)];
                    RibbonEdges(position[i], span, line[i].Width, 0.0012, 0.012,
                        ref sagitta, out var left, out var right);
                    // A faint sample next to a visible one is still emitted, so the ribbon fades
                    // into it. Resetting lastA keeps a quad from bridging the gap.
                    if (alpha[i] < Faint
                        && (i == 0 || alpha[i - 1] < Faint)
                        && (i == last || alpha[i + 1] < Faint))
                    {
                        lastA = -1;
                        continue;
                    }

                    var colour = line[i].Colour;
                    colour.a = alpha[i];
                    int a0 = layer.Add(left, 0, ThreadV, colour);
                    layer.Add(right, 1, ThreadV, colour);
                    if (lastA >= 0) layer.Quad(lastA, lastA + 1, a0, a0 + 1);
                    lastA = a0;
                }
            }
        }

        // The Knots travelling down a jet, the standing shocks at multiples of the
        // collimation distance, and a bright spot just past the jet's root.
        void KnotsAndShocks(
            ISkyMesh layer, Vec3d hole, Vec3d axis, Vec3d side,
            double length, float boost, double seconds, float day)
        {
            double visible = 3.0 * look.HorizonRadius;
            double start = Math.Log(length / visible);
            const int KnotCount = Knots;
            for (int k = 0; k < KnotCount; k++)
            {
                const double PitRise = 0.05;
                // Nonnegative seconds keep progress in [0, 1). Knots cross the jet every 1/0.012 ≈
                // 83 s, staggered by 0.07·k². Example: k = 2 at s = 0 gives 1/3 + 0.28 ≈ 0.61.
                double progress = (k / (double)KnotCount + seconds * 0.012 + 0.07 * k * k) % 1.0;
                double distance = visible * Math.Exp(start * progress);
                // Brightness rises over the first 5% of the path, then falls as (1 −
                // progress)^1.3.
                float bright = Clamp01(
                    0.7f * boost * look.JetLight * (float)Math.Pow(1 - progress, 1.3)
                    * (float)Smooth(0, PitRise, progress)) * day;
                Spot(layer, hole, axis, side, length, distance, 1.2, 0.004, 0.026, 2.2,
                    Mix(new Rgba(0.85f, 0.93f, 1f, 1f), new Rgba(0.85f, 0.65f, 1f, 1f),
                        Smooth(0.05, 0.9, distance / length)), bright);
            }

            // The standing shocks, drawn only while they lie within 0.8 of the jet's length.
            for (int j = 0; j < 3; j++)
            {
                double reach = look.Collimation * new[] { 1.0, 3.2, 11.0 }[j];
                // Past 0.8 of the length the spot is placed at the limit with zero alpha, but it
                // is still added.
                double distance = Math.Min(reach, 0.8 * length);
                float shock = reach < 0.8 * length
                    ? Clamp01(0.55f * boost * look.JetLight) * day : 0f;
                Spot(layer, hole, axis, side, length, distance, 0.9, 0.0028, 0.016, 2.8,
                    new Rgba(0.92f, 0.96f, 1f, 1f), shock);
            }

            // The bright spot near the root.
            double d = visible * 1.15;
            var sample = Along(length, d);
            var p = hole + axis * sample.Offset.y + side * sample.Offset.x;
            double size = Math.Min(Math.Max(visible * 0.55, 0.003 * p.Length), 0.05 * p.Length);
            Facing(p, axis, out var right, out var up);
            float intensity = Clamp01(0.8f * boost * look.JetLight) * day
                * (float)SkyMath.Handover(d, look.NearHandover);
            Billboard(layer, p, right * size, up * size,
                new Rgba(0.9f, 0.95f, 1f, intensity));
        }

        // A knot sprite at a distance along a jet, its size held between two angles and
        // stretched along the axis as the jet turns side-on.
        void Spot(
            ISkyMesh layer, Vec3d hole, Vec3d axis, Vec3d side,
            double length, double d, double widths, double minimumAngle, double maximumAngle,
            double stretch, Rgba colour, float alpha)
        {
            var sample = Along(length, d);
            var position = hole + axis * sample.Offset.y + side * sample.Offset.x;
            double size = Math.Min(
                Math.Max(sample.HalfWidth * widths, minimumAngle * position.Length),
                maximumAngle * position.Length);
            Facing(position, axis, out var right, out var up);
            colour.a = alpha * (float)SkyMath.Handover(d, look.NearHandover);
            // Stretch scales with the sine of the angle between the axis and the sight line: 1 end
            // on, the full `stretch` side-on.
            double lengthen = 1 + (stretch - 1) * Vec3d.Cross(axis, position.Normalized).Length;
            Billboard(layer, position, right * size, up * (size * lengthen), colour);
        }

        // The galaxy's bright core: a warm glow, a white centre, and its spikes.
        public void Core(SkyLayers layers, Vec3d hole, Vec3d axis, double distance, float strength)
        {
            Vec3d right, up;
            Facing(hole, axis, out right, out up);
            float light = look.CoreLight * strength;
            // Sizes proportional to distance keep fixed angles: 0.006, 0.03 and 0.05.
            double inner = distance * 0.006;
            double outer = distance * 0.03;
            Billboard(layers.Core, hole, right * outer, up * outer,
                new Rgba(1f, 0.78f, 0.55f, Clamp01(0.5f * light)));
            Billboard(layers.Core, hole, right * inner, up * inner,
                new Rgba(1f, 0.97f, 0.92f, Clamp01(light)));
            Billboard(layers.Core, hole, right * (inner * 0.6), up * (inner * 0.6),
                new Rgba(1f, 1f, 1f, Clamp01(light)));
            double spike = distance * 0.05;
            Billboard(layers.Spikes, hole, right * spike, up * spike,
                new Rgba(1f, 0.93f, 0.8f, Clamp01(0.9f * light)));
        }

        // The cosine or sine of each slice's angle around a ring, the first repeated at
        // the end.
        static double[] Ring(bool sine)
        {
            // The extra entry lets callers read index i + 1 and k = Around without wrapping.
            var values = new double[Around + 1];
            for (int i = 0; i <= Around; i++)
            {
                double angle = i * 2.0 * Math.PI / Around;
                values[i] = sine ? Math.Sin(angle) : Math.Cos(angle);
            }
            return values;
        }

        // The stand-in hole: a beamed disc above and below its plane, split into near
        // and far halves, a glow, the shadow, the photon ring and the lensed arc.
        public void StandIn(
            SkyLayers layers, Vec3d hole, Vec3d toward, Vec3d axis, Vec3d side,
            double seconds, float day)
        {
            double rh = look.HorizonRadius;
            var up = Vec3d.Cross(axis, side).Normalized;

            var spin = (float)((seconds * 0.003) % 1.0);
            // Two sheets, below (−1) and above (+1) the disc plane, each 0.035 of the radius off
            // it.
            for (int side0 = -1; side0 <= 1; side0 += 2)
            {
                for (int i = 0; i < Around; i++)
                {
                    // `i + 0.5` — between consecutive samples, so no sample sits on a sign reversal.
                    double angle = (i + 0.5) / Around * 2.0 * Math.PI;
                    // The whole slice goes to one layer, chosen at its mid angle.
                    bool near = Vec3d.Dot(
                        side * Math.Cos(angle) + up * Math.Sin(angle), toward) < 0.0;
                    var m = near ? layers.DiskNear : layers.DiskFar;
                    int g0 = -1;
                    for (int r = 0; r <= 6; r++)
                    {
                        double g = r / 6.0;
                        // Seven rings from 3 to 50 horizon radii. Example: r = 3 gives 26.5.
                        double radius = (3.0 + 47.0 * g) * rh;
                        int a0 = -1;
                        for (int d = 0; d < 2; d++)
                        {
                            var dir = side * RingCos[i + d] + up * RingSin[i + d];
                            var p = hole + dir * radius + axis * (side0 * 0.035 * radius);
                            var tangent = up * RingCos[i + d] - side * RingSin[i + d];
                            // Beaming uses the orbit tangent's component along the sight line.
                            float dopp = (float)SkyMath.Beaming(-Vec3d.Dot(tangent, p.Normalized), 0.35);
                            var colour = new Rgba(1f, 1f, 1f, Clamp01(0.55f * dopp * day));
                            // u wraps three times round the disc plus the slow spin. v runs 0 to 1
                            // outward.
                            int added = m.Add(p, (i + d) / (float)Around * 3f + spin, (float)g, colour);
                            if (d == 0) a0 = added;
                        }
                        if (g0 >= 0) m.Quad(g0, g0 + 1, a0, a0 + 1);
                        g0 = a0;
                    }
                }
            }
            Facing(hole, axis, out var right, out var glowUp);
            Billboard(
                layers.Halo, hole, right * (16 * rh), glowUp * (16 * rh),
                new Rgba(1f, 0.72f, 0.42f, Clamp01(0.22f * day)));
            Billboard(
                layers.Halo, hole, right * (7 * rh), glowUp * (7 * rh),
                new Rgba(1f, 0.85f, 0.6f, Clamp01(0.3f * day)));

            // An inner radius of 0 makes a full disc. uScale 0 puts every vertex at (0.5, 0.5).
            Annulus(layers.Shadow, hole, right, glowUp,
                0.0, ShadowRadii * rh, a => new Rgba(0, 0, 0, 1), a => new Rgba(0, 0, 0, 1),
                0f);
            Annulus(layers.Ring, hole, right, glowUp,
                ShadowRadii * rh, 2.85 * rh,
                a => new Rgba(1f, 0.9f, 0.7f, Clamp01(1f * day)),
                a => new Rgba(1f, 0.72f, 0.42f, Clamp01(0.3f * day)), 0f);
            Annulus(layers.Arc, hole, right, glowUp,
                2.85 * rh, 7.5 * rh,
                a => new Rgba(1f, 1f, 1f, Clamp01((0.3f + 0.7f * (float)Math.Sin(a) * (float)Math.Sin(a))
                    * (0.9f + 0.3f * (float)Math.Cos(a)) * day)),
                a => new Rgba(1f, 1f, 1f, 0f), 4f);
        }

        // An annulus of `Around` slices between two radii about a centre, coloured per
        // angle at its inner and outer edge. With a `uScale` its u coordinate runs around
        // it and its v across it; otherwise every vertex sits at the texture's centre.
        static void Annulus(
            ISkyMesh m, Vec3d centre, Vec3d right, Vec3d up,
            double inner, double outer,
            System.Func<double, Rgba> colourInner, System.Func<double, Rgba> colourOuter,
            float uScale)
        {
            int a0 = -1;
            for (int k = 0; k <= Around; k++)
            {
                // The same angle the tables hold at k, passed to the colour functions.
                double angle = k / (double)Around * 2.0 * Math.PI;
                var position = right * RingCos[k] + up * RingSin[k];
                float u = uScale > 0f ? k / (float)Around * uScale : 0.5f;

                float v = uScale > 0f ? 0f : 0.5f;
                int added = m.Add(centre + position * inner, u, v, colourInner(angle));
                m.Add(centre + position * outer, u, v + (uScale > 0f ? 1f : 0f), colourOuter(angle));
                if (a0 >= 0) m.Quad(a0, a0 + 1, added, added + 1);
                a0 = added;
            }
        }

        // Each filament's heading in degrees, its length against the filament length,
        // its lean toward the depth and its curl.
        private static readonly double[,] FilamentShapes =
        {
            { 78.0, 1.0, 0.1, 0.28 },
            { 104.0, 0.78, -0.18, -0.35 },
            { 58.0, 0.55, 0.22, -0.22 },
            { 128.0, 0.46, 0.05, 0.4 },
            { 262.0, 0.4, -0.12, 0.3 },
            { 310.0, 0.3, 0.15, -0.45 },
        };

        private static readonly Rgba GlowYoung = new Rgba(0.52f, 0.72f, 1f, 1f);
        private static readonly Rgba GlowOld = new Rgba(0.84f, 0.5f, 0.98f, 1f);
        private static readonly Rgba WispYoung = new Rgba(0.34f, 0.52f, 1f, 1f);
        private static readonly Rgba CoreYoung = new Rgba(0.92f, 0.97f, 1f, 1f);
        private static readonly Rgba CoreOld = new Rgba(0.84f, 0.72f, 1f, 1f);
        private static readonly Rgba StrandYoung = new Rgba(0.55f, 0.82f, 1f, 1f);
        private static readonly Rgba StrandOld = new Rgba(0.8f, 0.6f, 1f, 1f);

        /// <summary>
        /// Ring reads only the constant Around, so these can initialise after FilamentShapes.
        /// </summary>
        private static readonly double[] RingCos = Ring(false);
        private static readonly double[] RingSin = Ring(true);
    }
}
