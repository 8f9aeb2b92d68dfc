/*
 * Builds the arch around a stargate from strips of vertices added to three meshes, and also holds
 * sizing rules that decide lens maps and visibility. Draw turns the throat radius into an
 * on-screen unit with Seen. The glow bands, drifting threads and closing ring then lie flat in the
 * right/up plane, while the arms and falling sparks use a plane tipped towards the view as the
 * gate gets farther away. Each strip adds a column of vertices and joins it by quads to the column
 * before, which relies on each mesh's Add returning consecutive indices. Motion comes only from
 * seconds and hashes of the seed, so every call rebuilds the arch without keeping state.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValriNex
{
    /// <summary>The three layers a lensing arch is drawn from.</summary>
    public class GateLayers
    {
        /// <summary>The corona: the throat's glow and the thread wrapped round it.</summary>
        public ISkyMesh Light;

        /// <summary>The streamers thrown out of the wrap, sampled over their own length.</summary>
        public ISkyMesh Flow;

        /// <summary>The sparks falling back towards the gate.</summary>
        public ISkyMesh Motes;
    }

    /// <summary>
    /// The arch at a stargate, seen from outside: bands of glow round the throat, five arms and
    /// three fainter ones winding out from it, sparks falling back in with trails behind them,
    /// threads drifting round the ring, and now and then a ring closing in on the throat. All of it
    /// is drawn in the gate's own colour, mixed towards white.
    /// </summary>
    public static class SkyGate
    {
        /// <summary>Points round the ring in each band.</summary>
        public const int Around = 180;

        /// <summary>Points climbed along one of the arms.</summary>
        public const int ArmPoints = 72;

        /// <summary>The main arms, evenly spaced round the plane.</summary>
        public const int Arms = 5;

        /// <summary>The fainter arms between them.</summary>
        public const int BackArms = 3;

        /// <summary>Sparks on the stream; each is a moving dot with its own trail.</summary>
        public const int Trail = 8;

        /// <summary>Sparks on the stream; each is a moving dot with its own trail.</summary>
        public const int Sparks = 84;

        /// <summary>Faint threads round the ring, drifting.</summary>
        public const int Threads = 3;

        /// <summary>Sample points along one thread, round the whole ring.</summary>
        public const int ThreadPoints = 160;

        /// <summary>How far out the main arms start, in units of the ring's radius.</summary>
        public const double Reach = 4.4;

        /// <summary>How far the arcs lift out of the plane of the ring, accumulating outward.</summary>
        private const double Tilt = 0.55;

        /// <summary>One sweep of the opening and closing of the wrap.</summary>
        private const double PulseSeconds = 4.4;

        /// <summary>
        /// Tints mixed into the glow bands; the gate's own colour is moved towards each of them.
        /// </summary>
        private static readonly Rgba White = new Rgba(1, 1, 1, 1);
        private static readonly Rgba Bluer = new Rgba(0.45f, 0.68f, 1f, 1);
        private static readonly Rgba Redder = new Rgba(1f, 0.42f, 0.32f, 1f);

        // Where the glow's bands sit, as ratios of the ring's radius.
        private static readonly double[] GlowRadii =
        {
            0.975, 0.99, 1.005, 1.02, 1.035, 1.05, 1.065, 1.08, 1.095, 1.11,
            1.13, 1.155, 1.185, 1.22, 1.26, 1.31, 1.375, 1.465, 1.585, 1.745,
            1.975, 2.3, 2.75, 3.4
        };

        // One strip's worth of thickness, across it.
        private static readonly double[] Across = { -1, -0.5, 0, 0.5, 1 };       // offsets across, in units of the half width
        /// <summary>
        /// Pairs with Across by index: alpha peaks in the middle of a strip and is zero at both
        /// edges.
        /// </summary>
        private static readonly double[] Soft = { 0, 0.55, 1, 0.55, 0 };        // the shape it holds across it

        /// <summary>The throat's own radius in the scene's metres, the unit every other radius is measured from.</summary>
        public static double Throat(double gravity)
        {
            // Negative gravity gives a zero throat, which makes Draw return early. Gravity 4 gives
            // 5 × 2 × 6000 = 60000 m.
            return 5.0 * Math.Sqrt(Math.Max(0, gravity)) * SkyMath.MetresPerScaledUnit;
        }

        /// <summary>The radius the lensing around a gate reaches out to, in the scene's metres.</summary>
        public static double Lens(double gravity, double meshScale)
        {
            // Uses the magnitude of both inputs, so their signs are ignored; for the same gravity
            // the lens is 24 × |meshScale| times the throat.
            return Math.Abs(meshScale) * Math.Sqrt(Math.Abs(gravity)) * 120.0 * SkyMath.MetresPerScaledUnit;
        }

        /// <summary>
        /// How far behind a star's centre anything may be taken to be, as a fraction of its distance,
        /// so a star's disc and its lens are judged with the same depth.
        /// </summary>
        public static double DepthScale(double distance, double lens, double nearest)
        {
            // With the camera inside the lens radius everything counts at full depth.
            if (distance <= lens) return 1;
            // Otherwise the depth starts just in front of the lens's near side, but no nearer than
            // nearest. Distance 1000, lens 100, nearest 10: max(895, 10) / 1000 = 0.895.
            return Math.Min(1, Math.Max(distance - 1.05 * lens, nearest) / distance);
        }

        /// <summary>
        /// How big a lens's map should be: 0, 1024 or 512, from the options menu's quality or,
        /// where that says nothing, from the machine's graphics and system memory.
        /// </summary>
        public static int LensMapSize(string quality, int graphicsMemory, int systemMemory)
        {
            // A null quality reads as empty and, like any word not listed, falls through to the
            // memory checks.
            switch ((quality ?? "").Trim().ToLowerInvariant())
            {
                case "high":
                    return 0;
                case "medium":
                    return 1024;
                case "low":
                    return 512;
            }

            // 0 means the device did not say, so it is never assumed to be missing memory.
            if (graphicsMemory <= 0 || systemMemory <= 0) return 0;
            // Either memory under its threshold gives the smallest map. This is checked before the
            // large-graphics case, so 12000 graphics with 8000 system still gets 512.
            if (graphicsMemory < 5000 || systemMemory < 11000) return 512;
            if (graphicsMemory >= 11000) return 0;
            return 1024;                                                      // everything in between
        }

        /// <summary>
        /// How many pixels across a lens's disc reads as, from how tall the screen is, its field of
        /// view in degrees, the lens's own radius and how far away it is.
        /// </summary>
        public static double LensPixels(double radius, double distance, double screenHeight, double fieldOfView)
        {
            // A camera at or inside the centre reads as infinitely large, so the lens counts as
            // near.
            if (distance <= 0) return double.MaxValue;
            // radius / distance is the small-angle size in radians, 57.29578 turns it into
            // degrees, and screenHeight / fieldOfView is pixels per degree. Radius 1 at 1000 on a
            // 1080-pixel, 60-degree view gives about 1.03 pixels.
            return radius / distance * 57.29578 * screenHeight / fieldOfView;
        }

        /// <summary>Whether a lens near enough to be drawn over counts as that, with a quarter pixel of slack either way so it does not flicker around the line itself.</summary>
        public static bool LensNear(double pixels, bool wasNear)
        {
            // A lens becomes near above half a pixel and stays near until it falls to a quarter.
            return pixels > (wasNear ? 0.25 : 0.5);
        }

        /// <summary>
        /// Which backdrops have to be built this pass: those of the stars near enough to be drawn
        /// over, and the backdrop each of them looks into.
        /// </summary>
        public static void MapsWanted(bool[] near, int[] looksInto, bool[] wanted)
        {
            // Each star near enough is wanted itself.
            for (int i = 0; i < near.Length; i++) wanted[i] = near[i];
            // A negative looksInto means none; otherwise the backdrop it points to is wanted too,
            // even if that backdrop's own star is not near. wanted must be at least as long as
            // near and cover every index in looksInto.
            for (int i = 0; i < near.Length; i++) if (near[i] && looksInto[i] >= 0) wanted[looksInto[i]] = true;
        }

        /// <summary>
        /// How visible a natural beacon is: it fades out as its angular size grows past a small
        /// threshold, and as its distance grows from 5e9 to 5e10 metres.
        /// </summary>
        public static double BeaconShows(double angle, double distance)
        {
            // The size fade ramps between 0.004 and 0.014; the distance fade works on a log10
            // scale, and clamping to 1 keeps the logarithm defined for zero or negative distances.
            double size = 1 - SkyShapes.Smooth(0.004, 0.014, angle);
            double near = 1 - SkyShapes.Smooth(Math.Log10(5000000000.0), Math.Log10(50000000000.0), Math.Log10(Math.Max(1, distance)));
            return size * near;
        }

        /// <summary>
        /// Fractional part in [0, 1), also for negatives: -0.25 gives 0.75, so loops driven by time
        /// wrap cleanly.
        /// </summary>
        private static double Frac(double v) { return v - Math.Floor(v); }

        private static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }

        private static Rgba With(Rgba c, double alpha)
        {
            c.a = (float)Clamp01(alpha);
            return c;
        }

        /// <summary>A soft band peaking at r = at.</summary>
        private static double Bell(double r, double at, double wide)
        {
            // Gaussian: 1 at r = at, about 0.61 one wide away, about 0.14 two away.
            double t = (r - at) / wide;
            return Math.Exp(-0.5 * t * t);
        }

        /// <summary>
        /// How wide, in the scene's metres, the ring reads from the camera: the distance to it times
        /// the tangent of the half-angle of a sphere of radius <paramref name="throat"/>.
        /// </summary>
        public static double Seen(double throat, double distance)
        {
            // half is the sine of the angle the throat sphere subtends. Capping it at 0.95 keeps
            // the square root away from zero when the camera is at or inside the throat, and the
            // distance floor avoids division by zero.
            double half = Math.Min(0.95, throat / Math.Max(distance, 1e-9));
            // sin over sqrt(1 - sin²) is the tangent, so the result is distance × tan. Throat 3 at
            // distance 5: half 0.6, 5 × 0.6 / 0.8 = 3.75.
            return distance * half / Math.Sqrt(1 - half * half);
        }

        /// <summary>Draws one gate's arch. <paramref name="throat"/> is the throat's radius in the scene's metres.</summary>
        public static void Draw(GateLayers layers, Vec3d centre, Vec3d right, Vec3d up, double throat, int seed,
                                 Rgba colour, double seconds, float strength)
        {
            double distance = centre.Length;
            // Returns before Seen and the ratios below divide by distance or throat.
            if (strength <= 0 || throat <= 0 || distance <= 0) return;

            // The same angle the ring is seen at as the lens's own width, so the corkscrew wraps over
            // the picture's own arch instead of a throat-sized one that does not line up with it.
            double unit = Seen(throat, distance);
            // Close up the whole arch is drawn at 0.55 of strength, rising to full once the camera
            // is five throat radii away.
            double amount = strength * (Tilt + (1 - Tilt) * SkyShapes.Smooth(1.5, 5.0, distance / throat));
            // Spin direction and speed are fixed per gate by the seed; rotation is in radians per
            // second.
            int turn = SkyNoise.Hash(seed, 1) < 0.5 ? -1 : 1;
            double rotation = turn * (0.22 + 0.10 * SkyNoise.Hash(seed, 2));
            // A gentle 8 percent swelling of the glow's base band, passed to Glow as breathe.
            double pulse = 1 + 0.08 * Math.Sin(seconds * 0.7 + seed % 7);

            Glow(layers.Light, centre, right, up, unit, seed, colour, seconds, amount, pulse);

            // Unit direction from the camera to the gate.
            Vec3d away = centre * (1 / distance);
            double axis = 2 * Math.PI * SkyNoise.Hash(seed, 3);
            // outward is a seeded direction in the picture plane. inward is perpendicular to it
            // and tipped towards the view direction by lift, which grows from 0 to 0.55 radians as
            // distance goes from 2.5 to 9 throat radii; the arms and sparks lie in this plane.
            Vec3d outward = right * Math.Cos(axis) + up * Math.Sin(axis);
            double lift = Tilt * SkyShapes.Smooth(2.5, 9.0, distance / throat);
            Vec3d inward = (up * Math.Cos(axis) - right * Math.Sin(axis)) * Math.Cos(lift) + away * Math.Sin(lift);

            for (int i = 0; i < Arms; i++)
            {
                // Five arms a fifth of a turn apart, turning together. Each winds 2.7 radians in
                // the spin direction from Reach inwards, and its own texture offset keeps the flow
                // patterns from matching.
                double start = 2 * Math.PI * i / Arms + rotation * seconds;
                Arm(layers.Flow, layers.Light, centre, outward, inward, unit, start, Math.Sign(rotation) * 2.7, Reach, 1.0, colour, seconds,
                    amount * 0.62, amount * 0.13, i * 0.21);
            }

            // The fainter ones between them: shorter, slower, and rotating the other way.
            for (int i = 0; i < BackArms; i++)
            {
                // Set 0.4 of their spacing apart from the main arms, counter-rotating at 0.6 of
                // the speed, winding 1.7 radians the other way from 0.74 of Reach, 1.7 times
                // wider, and with no body strip.
                double start = 2 * Math.PI * (i + 0.4) / BackArms - 0.6 * rotation * seconds;
                Arm(layers.Flow, null, centre, outward, inward, unit, start, -Math.Sign(rotation) * 1.7, Reach * 0.74, 1.7,
                    colour, seconds, amount * 0.22, 0, 0.5 + i * 0.33);
            }

            // Sparks start at angles turned by the same rotation as the arms, so they keep their
            // place relative to them.
            Falling(layers.Motes, centre, outward, inward, away, unit, seed, Math.Sign(rotation), rotation * seconds,
                colour, seconds, amount);

            // These two add to the Light mesh after Glow and the arm bodies, so their vertices
            // continue the same index run.
            Drifting(layers.Light, centre, right, up, unit, seed, colour, seconds, amount);
            Closing(layers.Light, centre, right, up, unit, seed, colour, seconds, amount);
        }

        /// <summary>
        /// The glow round the throat: each of GlowRadii is a ring of points round the whole circle,
        /// joined to the next into bands, mixing the gate's colour with whiter, bluer and redder tones.
        /// </summary>
        private static void Glow(ISkyMesh mesh, Vec3d centre, Vec3d right, Vec3d up, double unit, int seed,
                                  Rgba colour, double seconds, double strength, double breathe)
        {
            // The four tones are weighted by the band profiles below: a0 keeps the gate colour, a1
            // whitens, a2 blues and a3 reddens.
            var whiter = Rgba.Lerp(colour, White, 0.7f);
            var bluer = Rgba.Lerp(colour, Bluer, 0.65f);
            var redder = Rgba.Lerp(colour, Redder, 0.65f);

            int count = GlowRadii.Length;
            int first = -1, previous = -1;
            // Runs Around + 1 columns; the last lands on the same angle as the first and closes
            // the ring with its own vertices instead of wrapping indices.
            for (int i = 0; i <= Around; i++)
            {
                double angle = 2 * Math.PI * i / Around;
                Vec3d at = right * Math.Cos(angle) + up * Math.Sin(angle);
                // Three noise patterns round the ring, each sliding at its own rate and direction,
                // modulate the white, blue and red bands.
                double slow = 0.75 + 0.5 * SkyNoise.Loop(seed % 89 + seconds * 0.08, Frac(i / (double)Around + seconds * 0.01), 3, 1);
                double fast = 0.45 + 1.1 * SkyNoise.Loop(seed % 71 + 9 + seconds * 0.06, Frac(i / (double)Around - seconds * 0.014), 3, 1);
                double loose = 0.45 + 1.1 * SkyNoise.Loop(seed % 61 + 23 + seconds * 0.05, Frac(i / (double)Around + seconds * 0.019), 3, 1);

                for (int k = 0; k < count; k++)
                {
                    double r = GlowRadii[k];
                    // Base glow is flat out to r 1.10, then decays exponentially over 0.6 radii
                    // and is cut away between 2.0 and 3.4.
                    double a0 = 0.30 * Math.Exp(-Math.Max(0, r - 1.10) / 0.6) * (1 - SkyShapes.Smooth(2.0, 3.4, r)) * breathe;
                    double a1 = 0.58 * Bell(r, 1.095, 0.056) * slow;
                    double a2 = 0.17 * Bell(r, 1.042, 0.034) * fast;
                    double a3 = 0.19 * Bell(r, 1.215, 0.055) * loose;

                    double total = a0 + a1 + a2 + a3;
                    Rgba tone = colour;
                    // Weighted average of the tones; where every weight is negligible the plain
                    // colour is kept, which avoids dividing by zero.
                    if (total > 1e-6)
                    {
                        tone = new Rgba(
                            (float)((colour.r * a0 + whiter.r * a1 + bluer.r * a2 + redder.r * a3) / total),
                            (float)((colour.g * a0 + whiter.g * a1 + bluer.g * a2 + redder.g * a3) / total),
                            (float)((colour.b * a0 + whiter.b * a1 + bluer.b * a2 + redder.b * a3) / total),
                            1);
                    }

                    // Faded at the inner rim so there is no hard edge to the tube.
                    int v = mesh.Add(centre + at * (unit * r), 0.5f, 0.5f,
                        With(tone, total * SkyShapes.Smooth(0.975, 1.08, r) * strength));
                    // The column's vertices are consecutive, so band k of this column is first +
                    // k.
                    if (k == 0) first = v;
                }

                if (previous >= 0)
                {
                    // Joins band k to band k + 1 between the previous column and this one.
                    for (int k = 0; k + 1 < count; k++)
                        mesh.Quad(previous + k, previous + k + 1, first + k, first + k + 1);
                }
                previous = first;
            }
        }

        /// <summary>
        /// Adds one cross-section of a strip: five vertices spaced along across and centred on at,
        /// with texture u running from u to u + 2 × spread and alpha light × Soft. Passing -1 as
        /// previous starts a strip; passing the returned first index back joins the next section to
        /// this one with four quads.
        /// </summary>
        private static int Section(ISkyMesh mesh, Vec3d at, Vec3d across, Rgba colour, double light,
                                    float u, float spread, float v, int previous)
        {
            int first = -1;
            for (int k = 0; k < Across.Length; k++)
            {
                int vertex = mesh.Add(at + across * Across[k], u + spread * (float)(Across[k] + 1), v,
                    With(colour, light * Soft[k]));
                if (k == 0) first = vertex;
            }
            if (previous >= 0)
            {
                for (int k = 0; k + 1 < Across.Length; k++)
                    mesh.Quad(previous + k, previous + k + 1, first + k, first + k + 1);
            }
            return first;
        }

        /// <summary>
        /// One of the arms, climbing in from its outer radius towards the throat and winding round
        /// it. Drawn on <paramref name="skin"/> and, with a wider and fainter strip, on
        /// <paramref name="body"/> where there is one.
        /// </summary>
        private static void Arm(ISkyMesh skin, ISkyMesh body, Vec3d centre, Vec3d one, Vec3d two, double unit,
                                 double start, double wind, double outer, double width, Rgba colour,
                                 double seconds, double strength, double glow, double offset)
        {
            // The gate's colour squared, a deeper tone for the outer end.
            var deepTone = new Rgba(colour.r * colour.r, colour.g * colour.g, colour.b * colour.b, 1);

            // Start of the previous section in each strip; -1 starts a fresh strip.
            int fillFirst = -1, deepFirst = -1;
            // Texture scroll along the arm, repeating about every 9.1 seconds.
            double scroll = Frac(seconds * 0.11);
            for (int i = 0; i < ArmPoints; i++)
            {
                double s = i / (double)(ArmPoints - 1);
                // Geometric step from outer at s = 0 to 1.27 at s = 1; with outer 4.4, halfway is
                // sqrt(4.4 × 1.27), about 2.36.
                double radius = outer * Math.Pow(1.27 / outer, s);
                // Widest mid-arm and narrowed towards the throat end by up to 0.55; the cap below
                // limits it to 0.083 at radius 1.27.
                double half = (0.06 + 0.28 * Math.Pow(Math.Sin(Math.PI * s), 0.8) * (1 - Tilt * s)) * width;
                // Kept narrow near the throat so the arm never reaches inside it.
                half = Math.Min(half, (radius - 1.2) * 0.9 + 0.02);
                // The arm turns by wind radians from start to end, which makes the spiral.
                double phase = start + wind * s;
                Vec3d at = one * Math.Cos(phase) + two * Math.Sin(phase);

                // Fades in from the outer end and out again just before the throat.
                double fade = SkyShapes.Smooth(0.0, 0.35, s) * (Tilt + (1 - Tilt) * s)
                               * (1 - SkyShapes.Smooth(0.82, 1.0, s));
                // The colour runs from the squared tone at the outer end to the gate colour by s
                // 0.6, then up to half white at the throat end.
                Rgba bleached = Rgba.Lerp(Rgba.Lerp(deepTone, colour, (float)SkyShapes.Smooth(0.0, 0.6, s)), White, (float)(0.5 * s * s));

                Vec3d position = centre + at * (unit * radius);

                // The strip is widened along at, the radial direction, so its width lies along the
                // radius; v runs along the arm and scrolls with scroll.
                fillFirst = Section(skin, position, at * (unit * half), bleached, strength * fade, (float)offset, 0.1f,
                    (float)(s * 0.95 - scroll + offset), fillFirst);

                if (body != null)
                {
                    // The body strip is 1.25 times wider, untextured at uv 0.5, and uses its own
                    // strength.
                    deepFirst = Section(body, position, at * (unit * half * 1.25), bleached, glow * fade,
                        0.5f, 0, 0.5f, deepFirst);
                }
            }
        }

        /// <summary>The grains drifting in from the tail of the wrap, returning to the star as they go.</summary>
        private static void Falling(ISkyMesh mesh, Vec3d centre, Vec3d one, Vec3d two, Vec3d forward,
                                     double unit, int seed, int way, double turned, Rgba colour, double seconds, double strength)
        {
            for (int i = 0; i < Sparks; i++)
            {
                // Speed, start phase, angle, outer radius and height come from the seed and the
                // spark's index, so each spark repeats the same path, one trip taking 1 / speed
                // seconds.
                double speed = 0.07 + 0.07 * SkyNoise.Hash(seed, 1000 + i);
                double t = Frac(seconds * speed + SkyNoise.Hash(seed, 2000 + i));
                double angle = 2 * Math.PI * SkyNoise.Hash(seed, 3000 + i) + turned;
                double far = 2.4 + 2.0 * SkyNoise.Hash(seed, 4000 + i);
                double high = (SkyNoise.Hash(seed, 5000 + i) - 0.5) * 0.5;

                // Fades in as it sets out and dies out before it reaches the throat.
                double fade = strength * 0.62 * SkyShapes.Smooth(0, 0.3, t) * (1 - SkyShapes.Smooth(0.82, 1.0, t));
                // A spark too faint for one alpha step adds no vertices at all.
                if (fade <= 1.0 / 255.0) continue;

                // Whitens as it falls in, from 0.3 to 0.85 of the way to white.
                var brightest = Rgba.Lerp(colour, White, (float)(0.3 + Tilt * t));
                int first = -1;
                for (int k = 0; k < Trail; k++)
                {
                    // Each trail point samples the path a little earlier, with the spacing growing
                    // as t grows; the clamp at 0 bunches early trails at the start.
                    double back = Math.Max(0, t - 0.014 * k * (0.6 + t));

                    // thickness falls from 1 at the head to 0 at the last point, narrowing the
                    // ribbon to 0.3 of its width and fading its alpha out.
                    double thickness = 1 - k / (double)(Trail - 1);
                    Vec3d at = Spark(centre, one, two, forward, unit, angle, way, far, high, back);
                    // Direction from a small step further along the path.
                    Vec3d dir = Spark(centre, one, two, forward, unit, angle, way, far, high, back + 0.004) - at;
                    Vec3d across = SkyMath.RibbonSide(at, dir) * (unit * 0.026 * (0.3 + 0.7 * thickness));

                    int head;
                    if (k == 0)
                    {
                        // A transparent pair ahead of the head and half as wide, so the head
                        // tapers in.
                        Vec3d tip = at + dir * 1.6;
                        first = mesh.Add(tip - across * 0.5, 0.5f, 0f, With(brightest, 0));
                        mesh.Add(tip + across * 0.5, 0.5f, 1f, With(brightest, 0));
                    }
                    head = mesh.Add(at - across, 0.5f, 0f, With(brightest, fade * thickness));
                    mesh.Add(at + across, 0.5f, 1f, With(brightest, fade * thickness));
                    // Joins the previous pair to this one; because Add returns consecutive
                    // indices, first + 1 and head + 1 are the second vertices of each pair.
                    mesh.Quad(first, first + 1, head, head + 1);
                    first = head;
                }
            }
        }

        /// <summary>Where one spark's head is, as it swings from its outer radius in towards the star.</summary>
        private static Vec3d Spark(Vec3d centre, Vec3d one, Vec3d two, Vec3d forward, double unit,
                                    double start, int way, double far, double high, double t)
        {
            // Radius eases from far at t = 0 to 1.3 at t = 1, and the angle swings 3.4 radians in
            // direction way, both faster towards the end, while the height along forward shrinks
            // linearly to zero. With far 4.4 at t = 0.5 the radius is 3.625 and the swing 0.85
            // radians.
            double radius = 1.3 + (far - 1.3) * (1 - t * t);
            double angle = start + way * 3.4 * t * t;
            return centre + (one * Math.Cos(angle) + two * Math.Sin(angle)) * (unit * radius) + forward * (unit * high * (1 - t));
        }

        /// <summary>Threads lying on the throat, wound round it, drifting steadily round the dome.</summary>
        private static void Drifting(ISkyMesh mesh, Vec3d centre, Vec3d right, Vec3d up, double unit, int seed,
                                      Rgba colour, double seconds, double strength)
        {
            var thread = Rgba.Lerp(colour, White, 0.45f);
            for (int i = 0; i < Threads; i++)
            {
                int first = -1;
                // Neighbouring threads drift opposite ways, at 0.020, -0.029 and 0.038 turns per
                // second.
                double flow = (i % 2 == 0 ? 1 : -1) * (0.020 + 0.009 * i);
                // ThreadPoints + 1 sections, so the thread closes on itself.
                for (int k = 0; k <= ThreadPoints; k++)
                {
                    double along = k / (double)ThreadPoints;
                    double slow = Frac(along + flow * seconds);
                    double swell = SkyNoise.Loop(seed % 53 + 7 * i + seconds * 0.14, slow, 3, 1);
                    double glint = SkyNoise.Loop(seed % 31 + 13 * i + seconds * 0.22, Frac(along - flow * seconds), 3, 1);
                    // Each thread sits 0.075 radii farther out than the one before and wobbles by
                    // 0.18 × (swell - 0.5).
                    double radius = 1.26 + 0.075 * i + 0.18 * (swell - 0.5);
                    double angle = 2 * Math.PI * along;
                    Vec3d at = right * Math.Cos(angle) + up * Math.Sin(angle);

                    // The width is fixed; glint below 0.2 hides a section and above 0.85 shows it
                    // fully, which breaks the thread into moving dashes.
                    first = Section(mesh, centre + at * (unit * radius), at * (unit * 0.034), thread,
                        strength * 0.34 * SkyShapes.Smooth(0.2, 0.85, glint), 0.5f, 0, 0.5f, first);
                }
            }
        }

        /// <summary>
        /// A ring closing in from outside the arch towards the throat once every pulse, fading in
        /// as it starts and out before it arrives.
        /// </summary>
        private static void Closing(ISkyMesh mesh, Vec3d centre, Vec3d right, Vec3d up, double unit,
                                     int seed, Rgba colour, double seconds, double strength)
        {
            // Phase within the current pulse, offset per gate by the seed.
            double pulse = Frac(seconds / PulseSeconds + SkyNoise.Hash(seed, 4));
            // Squared so the ring speeds up inwards: 3.10 at the start, about 2.64 halfway and
            // 1.25 at the end.
            double radius = 3.10 - 1.85 * pulse * pulse;
            // Fades in over the first 0.45 of the pulse and out from 0.70 on.
            double bright = strength * 0.17 * SkyShapes.Smooth(0, 0.45, pulse) * (1 - SkyShapes.Smooth(0.70, 1.0, pulse));
            var edge = Rgba.Lerp(colour, White, 0.35f);

            const int Bands = 9;
            // Offsets across the ring in radii; with Bell width 0.085 the weight at 0.17 is about
            // 0.14.
            var offsets = new[] { -0.24, -0.17, -0.11, -0.055, 0, 0.055, 0.11, 0.17, 0.24 };

            int first = -1, previous = -1;
            for (int i = 0; i <= Around; i++)
            {
                double angle = 2 * Math.PI * i / Around;
                Vec3d at = right * Math.Cos(angle) + up * Math.Sin(angle);

                for (int k = 0; k < Bands; k++)
                {
                    // The outermost offsets are left dark so the ring has soft edges.
                    double weight = (k == 0 || k == Bands - 1) ? 0 : Bell(offsets[k], 0, 0.085);
                    int vertex = mesh.Add(centre + at * (unit * (radius + offsets[k])), 0.5f, 0.5f,
                        With(edge, bright * weight));
                    if (k == 0) first = vertex;
                }

                if (previous >= 0)
                {
                    for (int k = 0; k + 1 < Bands; k++)
                        mesh.Quad(previous + k, previous + k + 1, first + k, first + k + 1);
                }
                previous = first;
            }
        }

        /// <summary>
        /// A pulsing light at a gate, varying over about 3.2 seconds. Two layers over the same pulse:
        /// a glow, and a wider spike star.
        /// </summary>
        public static void Beacon(ISkyMesh glow, ISkyMesh spikes, Vec3d centre, Vec3d right, Vec3d up,
                                   int seed, Rgba colour, double seconds, float strength)
        {
            double distance = centre.Length;
            if (strength <= 0 || distance <= 0) return;

            // wave runs from 0 to 1 and back every 3.2 seconds, phase-shifted per gate.
            double wave = 0.5 + 0.5 * Math.Sin(2 * Math.PI * Frac(seconds / 3.2 + SkyNoise.Hash(seed, 5)));

            // Scaling by distance keeps the beacon the same size on screen; the spike star is
            // about 3.5 times the size of the glow.
            double radius = distance * 0.0055 * (0.85 + 0.2 * wave);
            SkyShapes.Billboard(glow, centre, right * radius, up * radius,
                With(Rgba.Lerp(colour, White, 0.2f), strength * (0.65 + 0.28 * wave)));

            double starRadius = distance * 0.019 * (0.85 + 0.2 * wave);
            SkyShapes.Billboard(spikes, centre, right * starRadius, up * starRadius,
                With(Rgba.Lerp(colour, White, 0.3f), strength * (0.4 + 0.3 * wave)));
        }
    }
}
