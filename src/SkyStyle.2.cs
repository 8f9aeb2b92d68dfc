using System;
using UnityEngine;

namespace ValriNex
{
    /// <summary>
    /// One recipe for a thing that gives off light.
    /// </summary>
    public class GlowStyle
    {
        public int Seed;
        public double Reach = 3.0;              // how far the corona sticks out
        public int Streamers = 8;               // how many lanes of warmth around it

        public double Uneven = 0.5;             // how much of the outer edge is switched off
        public double Flow = 0.1;               // how fast the streaks move out from the body
        public double Spin = 0.004;             // how fast the whole corona turns
        public double Twist = 0.03;             // how much that turning shears near the surface
        public double Breathe = 0.03;           // how much the size itself swells
        public double BreathePeriod = 9;

        public double Rays = 0.8;               // strength of the radial fibre knot
        public double Wisps = 0.3;              // strength of the tangled ring around it
        public int Loops;                       // arcs that rise off the surface and sink back
        public double LoopHeight = 0.5;
        public int Shells;                      // waves of gas that leave and go out
        public double ShellPeriod = 20;         // seconds for one full sweep out

        public int Spikes = 4;                  // thin rays that cross it all
        public double SpikeLength = 0.4;        // each ray's length, as a fraction of the reach
        public double SpikeAngle;               // where the first of them starts
        public double Streak = 0.7;             // how long the elongated ghosts of the spikes are
        public int Ghosts = 4;                  // copies of the spiked core set along those rays
        public double Ring = 0.3;               // a hollow bright ring around the reach

        public double Glow = 1.0;               // strength of the little round pool of light itself
    }

    /// <summary>
    /// The kind of light each body gives off.
    /// </summary>
    public static class GlowStyles
    {
        /// <summary>
        /// What each kind looks like before its own seeded variation has been applied.
        /// </summary>
        static GlowStyle Kind(string kind)
        {
            // Every call builds a fresh instance. For scales the fields in place, so a shared
            // instance would compound on each call.
            switch (kind)
            {
                case "hot":        // white-hot, convecting hard
                    return new GlowStyle
                    {
                        Reach = 4.4, Streamers = 13, Uneven = 0.55, Flow = 0.20,
                        Spin = 0.004, Twist = 0.05, Breathe = 0.03, BreathePeriod = 9,
                        Rays = 0.85, Wisps = 0.32, Spikes = 4, SpikeLength = 0.85,
                        Streak = 1.2, Ghosts = 6, Ring = 0.5,
                    };
                case "blue":
                    return new GlowStyle
                    {
                        Reach = 3.1, Streamers = 9, Uneven = 0.6, Flow = 0.15,
                        Spin = -0.006, Twist = 0.03, Breathe = 0.03, BreathePeriod = 7,
                        Rays = 0.85, Wisps = 0.30, Loops = 2, LoopHeight = 0.35,
                        Spikes = 4, SpikeLength = 0.6, Streak = 0.8, Ghosts = 4, Ring = 0.35,
                    };
                case "wolf":       // Wolf-Rayet: stripped bare by its own wind
                    return new GlowStyle
                    {
                        Reach = 5.6, Streamers = 5, Uneven = 0.68, Flow = 0.34,
                        Spin = 0.022, Twist = 0.24, Breathe = 0.06, BreathePeriod = 5,
                        Rays = 0.55, Wisps = 0.8, Spikes = 6, SpikeLength = 0.65,
                        Streak = 0.8, Ghosts = 5, Ring = 0.3,
                    };
                case "variable":   // a pulsing variable with outgoing shells
                    return new GlowStyle
                    {
                        Reach = 4.8, Streamers = 7, Uneven = 0.7, Flow = 0.08,
                        Spin = 0.002, Twist = 0.05, Breathe = 0.10, BreathePeriod = 23,
                        Rays = 0.45, Wisps = 0.75, Shells = 3, ShellPeriod = 17,
                        Spikes = 8, SpikeLength = 0.75, Streak = 1.3, Ghosts = 6, Ring = 0.8,
                    };
                case "orange":     // an evolved giant, not much weather
                    return new GlowStyle
                    {
                        Reach = 2.3, Streamers = 6, Uneven = 0.45, Flow = 0.05,
                        Spin = 0.003, Twist = 0.04, Breathe = 0.02, BreathePeriod = 13,
                        Rays = 0.68, Wisps = 0.65, Loops = 6, LoopHeight = 0.45,
                        Spikes = 6, SpikeLength = 0.42, Streak = 0.55, Ghosts = 4, Ring = 0.25,
                    };
                case "red":        // red dwarf: small, dim, slow
                    return new GlowStyle
                    {
                        Reach = 2.7, Streamers = 5, Uneven = 0.6, Flow = 0.03,
                        Spin = -0.0025, Twist = 0.035, Breathe = 0.09, BreathePeriod = 31,
                        Rays = 0.40, Wisps = 1.05, Loops = 4, LoopHeight = 0.55,
                        Spikes = 6, SpikeLength = 0.36, Streak = 0.50, Ghosts = 3, Ring = 0.20,
                    };
                case "supergiant": // red supergiant: faint at its edge, breathing slowly
                    return new GlowStyle
                    {
                        Reach = 3.3, Streamers = 4, Uneven = 0.85, Flow = 0.018,
                        Spin = 0.0015, Twist = 0.045, Breathe = 0.07, BreathePeriod = 47,
                        Rays = 0.35, Wisps = 1.2, Loops = 6, LoopHeight = 0.80,
                        Spikes = 8, SpikeLength = 0.5, Streak = 0.7, Ghosts = 4, Ring = 0.3,
                    };
                case "dust":
                    return new GlowStyle
                    {
                        Reach = 3.0, Streamers = 3, Uneven = 0.9, Flow = 0.015,
                        Spin = 0.001, Twist = 0.03, Breathe = 0.03, BreathePeriod = 19,
                        Rays = 0.0, Wisps = 0.8, Spikes = 0, SpikeLength = 0.0,
                        Streak = 0.35, Ghosts = 2, Ring = 0.5, Glow = 0.8,
                    };
                case "magnetar":   // hot, magnetised, fast
                    return new GlowStyle
                    {
                        Reach = 60, Streamers = 2, Uneven = 0.65, Flow = 0.8,
                        Spin = 0.26595744680851063, Twist = 0.18, Breathe = 0.12, BreathePeriod = 3.76,
                        Rays = 0.8, Wisps = 0.2, Shells = 2, ShellPeriod = 3.76,
                        Spikes = 4, SpikeLength = 0.6, Streak = 1.4, Ghosts = 5, Ring = 0.6,
                    };
                case "dwarf":      // small, compact, fast
                    return new GlowStyle
                    {
                        Reach = 3.0, Streamers = 22, Uneven = 0.4, Flow = 0.45,
                        Spin = 0.02, Twist = 0.0, Breathe = 0.02, BreathePeriod = 2.2,
                        Rays = 0.9, Wisps = 0.12, Spikes = 6, SpikeLength = 0.7,
                        Streak = 0.6, Ghosts = 4, Ring = 0.6,
                    };
                case "hole":       // the black component: no ring and no glow of its own
                    return new GlowStyle
                    {
                        Reach = 2.8, Streamers = 7, Uneven = 0.75, Flow = 0.55,
                        Spin = 0.09, Twist = 0.08, Breathe = 0.08, BreathePeriod = 3.1,
                        Rays = 0.55, Wisps = 0.55, Spikes = 4, SpikeLength = 0.16,
                        Streak = 1.2, Ghosts = 2, Ring = 0.0, Glow = 0.0,
                    };
                // Unknown kinds give null. Known reports them, and For falls back to "blue".
                default:
                    return null;
            }
        }

        public static bool Known(string kind)
        {
            return Kind(kind) != null;
        }

        /// <summary>
        /// A stable seed from a body's name, so a named star always looks as itself.
        /// </summary>
        public static int SeedOf(string name)
        {
            unchecked
            {
                // This is 32-bit FNV-1a: each UTF-16 char is XORed in, then the hash is multiplied
                // by the FNV prime, wrapping modulo 2^32.
                uint hash = 2166136261u;
                // A null name hashes like an empty one, so both give the same seed.
                string s = name ?? "";
                for (int i = 0; i < s.Length; i++) { hash = (hash ^ s[i]) * 16777619u; }
                // Only the low 20 bits are kept, so the seed lies in 0 to 1048575 and the modulo
                // offsets the corona takes from it are never negative.
                return (int)(hash & 0xFFFFF);
            }
        }

        /// <summary>
        /// Each body's glow is its kind varied by its own seed: size, streamer count,
        /// spin direction and speed, flow and breathing. Magnetars keep their timing.
        /// </summary>
        static double Roll(int seed, int which)
        {
            // Each field reads its own index, so a draw can be added without shifting the others.
            return SkyNoise.Hash(seed, which);
        }

        public static GlowStyle For(string kind, string bodyName)
        {
            // Unknown kinds look like "blue", but the magnetar test below still reads the name as
            // given.
            GlowStyle s = Kind(kind) ?? Kind("blue");
            int seed = SeedOf(bodyName);
            s.Seed = seed;
            // A roll of 0.5 leaves Reach unchanged (0.85 + 0.15). The other scales here are
            // centred the same way.
            s.Reach *= 0.85 + 0.3 * Roll(seed, 1);
            // There are at least two lanes. Math.Round rounds halves to even: "red" with a roll of
            // 0.3 gives 5 × 0.9 = 4.5, which becomes 4.
            s.Streamers = Math.Max(2, (int)Math.Round(s.Streamers * (0.75 + 0.5 * Roll(seed, 2))));
            // Magnetar spin, twist, flow and breathing stay as set, so its 3.76-second rhythms
            // stay in step.
            if (kind != "magnetar")
            {
                // Roll 3 picks the direction and roll 4 the speed.
                s.Spin *= (Roll(seed, 3) < 0.5 ? -1 : 1) * (0.7 + 0.6 * Roll(seed, 4));
                s.Twist *= (Roll(seed, 5) < 0.5 ? -1 : 1);
                s.Flow *= 0.8 + 0.4 * Roll(seed, 6);
                s.BreathePeriod *= 0.8 + 0.4 * Roll(seed, 7);
            }
            s.SpikeAngle = Roll(seed, 8) * Math.PI;
            s.SpikeLength *= 0.85 + 0.3 * Roll(seed, 9);
            s.Streak *= 0.85 + 0.3 * Roll(seed, 10);
            return s;
        }
    }

    /// <summary>
    /// The moving corona around a body: streamers that brighten and die around the
    /// ring, shells of gas going out, and loops lighting one at a time.
    /// </summary>
    public static class SkyCorona
    {
        /// <summary>
        /// Cos and Sin hold Around + 1 samples, with the last repeating the first, so loops that
        /// run up to Around close the ring.
        /// </summary>
        public const int Around = 96;
        /// <summary>
        /// Skins start at 97% of the radius, just inside the body's edge.
        /// </summary>
        const double Limb = 0.97;
        public const double LampRadii = 1.0;
        public const double LampReach = 2.4;
        public const double LampHeightRadii = 7.0;

        /// <summary>
        /// These are positions along a skin, from the limb (0) to its full reach (1). Fade has one
        /// entry for each.
        /// </summary>
        static readonly double[] Shares = { 0, 0.05, 0.14, 0.28, 0.46, 0.70, 1.0 };
        /// <summary>
        /// Static fields initialise in textual order, so this must stay below Shares or Profile
        /// reads null.
        /// </summary>
        static readonly double[] Fade = Profile();
        // sampled once around the circle.
        static readonly double[] Cos = Circle(false);
        static readonly double[] Sin = Circle(true);
        static readonly Rgba White = new Rgba(1.0f, 1.0f, 1.0f, 1.0f);
        /// <summary>
        /// KnotShares and KnotFade must be the same length. The fade is zero at the centre and at
        /// the outer edge, and peaks at share 0.3.
        /// </summary>
        static readonly double[] KnotShares = { 0, 0.14, 0.3, 0.48, 0.7, 1.0 };
        static readonly double[] KnotFade = { 0, 0.55, 1.0, 0.65, 0.28, 0 };

        /// <summary>
        /// Bright at the limb, fading outward: written the way a gradient is written,
        /// by where it stops and what it is there.
        /// </summary>
        static double[] Profile()
        {
            var fade = new double[Shares.Length];
            for (int i = 0; i < fade.Length; i++)
            {
                // The limb is held at 0.8 rather than 1, so the brightest ring lies just outside
                // it. Share 0.05 gives about 0.92, share 0.46 about 0.35, and the outer edge 0.
                fade[i] = i == 0 ? 0.8 : Math.Pow(1.0 - Shares[i], 1.7);
            }
            return fade;
        }

        static double[] Circle(bool sine)
        {
            var v = new double[Around + 1];
            for (int i = 0; i <= Around; i++)
            {
                v[i] = sine ? Math.Sin(2 * Math.PI * i / Around) : Math.Cos(2 * Math.PI * i / Around);
            }
            return v;
        }

        static double Frac(double v)
        {
            // The result is in [0, 1) for negatives too: Frac(-0.25) is 0.75, so a negative spin
            // wraps.
            return v - Math.Floor(v);
        }

        static Rgba Deep(Rgba c)
        {
            // Squaring darkens and saturates: 0.8 becomes 0.64 and 0.5 becomes 0.25. Alpha is
            // kept.
            return new Rgba(c.r * c.r, c.g * c.g, c.b * c.b, c.a);
        }

        /// <summary>
        /// Around the edge, some lanes are bright and some are nothing, and each star
        /// takes different lanes.
        /// </summary>
        public static double Streamer(GlowStyle s, double turn, double seconds)
        {
            // The turn is spun and wrapped into one revolution. Seed % 97 puts each star on its
            // own stretch of noise, and seconds * 0.07 lets the lanes change slowly.
            double lane = SkyNoise.Loop(s.Seed % 97 + seconds * 0.07, Frac(turn + s.Spin * seconds), s.Streamers, 2);
            return SkyShapes.Smooth(0.28, 0.74, lane);
        }

        /// <summary>
        /// Two rates beating against each other.
        /// </summary>
        public static double Flicker(int seed, double seconds)
        {
            double slow = SkyNoise.Value(seconds * 1.7, seed % 101 + 0.5);
            double quick = SkyNoise.Value(seconds * 6.3, seed % 89 + 7.5);
            // The weights add to 1, so with both noises in 0 to 1 the result stays between 0.4 and
            // 1.0.
            return 0.4 + 0.42 * slow + 0.18 * quick;
        }

        /// <summary>
        /// Skins around one body's edge: rays, the wisps around them, and the shells and
        /// loops where the style has them.
        /// </summary>
        public static void Draw(ISkyMesh rays, ISkyMesh wisps, ISkyMesh strands,
            Vec3d centre, Vec3d right, Vec3d up, double radius, GlowStyle s, Rgba colour,
            double seconds, float strength)
        {
            if (strength <= 0 || radius <= 0)
            {
                return;
            }
            // The phase is offset by Seed % 17 so that bodies of one kind do not swell in step.
            // Breathe 0.03 gives a factor between 0.97 and 1.03.
            double breathe = 1.0 + s.Breathe * Math.Sin(2 * Math.PI * Frac(seconds / s.BreathePeriod + (s.Seed % 17) / 17.0));
            if (s.Rays > 0)
            {
                Skin(rays, centre, right, up, radius, s, colour, seconds,
                    (float)(strength * s.Rays), breathe, 3, 1.0, 1.0, 1.0);
            }
            if (s.Wisps > 0)
            {
                // Reach 3 gives 0.5 × 2 / 4 = 0.25 of a texture tile outward for the wisps.
                double room = 0.5 * (s.Reach - 1) / (s.Reach + 1);
                // With 2 - breathe the wisps swell while the rays shrink. The 41-second shift
                // moves them onto other noise.
                Skin(wisps, centre, right, up, radius, s, colour, seconds + 41,
                    (float)(strength * s.Wisps), 2.0 - breathe, 2, room, 0.4 * room, 1.8);
            }
            if (s.Shells > 0)
            {
                // Shells share the wisp mesh; loops use the strand mesh.
                Shells(wisps, centre, right, up, radius, s, colour, seconds, strength);
            }
            if (s.Loops > 0)
            {
                Loops(strands, centre, right, up, radius, s, colour, seconds, strength);
            }
        }

        /// <summary>
        /// One opaque disk over the body, in a single colour.
        /// </summary>
        public static void Disk(ISkyMesh glow, Vec3d centre, Vec3d right, Vec3d up, double radius, Rgba colour)
        {
            // Every vertex takes UV (0.5, 0.5), so the whole disk samples one texel and shows one
            // flat colour.
            int middle = glow.Add(centre, 0.5f, 0.5f, colour);
            int previous = -1;
            for (int i = 0; i <= Around; i++)
            {
                int edge = glow.Add(centre + (right * Cos[i] + up * Sin[i]) * radius, 0.5f, 0.5f, colour);
                if (previous >= 0)
                {
                    // Repeating edge makes each quad one triangle of a fan around the middle.
                    glow.Quad(middle, previous, edge, edge);
                }
                previous = edge;
            }
        }

        /// <summary>
        /// One skin, as a fraction of the corona's whole reach: spun, twisted, and its
        /// length following the streamers.
        /// </summary>
        static void Skin(ISkyMesh mesh, Vec3d centre, Vec3d right, Vec3d up, double radius,
            GlowStyle s, Rgba colour, double seconds, float strength, double breathe,
            int tiles, double outwardTiles, double flow, double twist)
        {
            // Drift and rotate wrap to one texture period, so the UVs stay small as seconds grow.
            double drift = Frac(s.Flow * flow * seconds);
            double rotate = Frac(s.Spin * seconds * tiles);

            // This relies on Add returning consecutive ids. Each column adds count vertices in a
            // row; outer is the first of them, and previous is the first of the column before.
            int count = Shares.Length;
            int outer = -1;
            int previous = -1;

            for (int around = 0; around <= Around; around++)
            {
                // 96.0 is Around, so angle runs from 0 to one full turn.
                double angle = around / 96.0;
                Vec3d across = right * Cos[around] + up * Sin[around];
                // Reach counts radii from the centre, so the skin runs Reach - 1 radii past the
                // edge. A dead lane shortens it by 0.8 × Uneven; Uneven 0.5 leaves 60%.
                double size = (s.Reach - 1) * breathe * (1.0 - s.Uneven * 0.8 * (1.0 - Streamer(s, angle + s.Twist * twist, seconds)));

                for (int i = 0; i < count; i++)
                {
                    double share = Shares[i];
                    // The twist grows with share, so outer vertices read a lane further round and
                    // the skin shears.
                    double bright = 0.45 + 0.55 * Streamer(s, angle + s.Twist * twist * share, seconds);
                    double heat = 1.0 - share;
                    // The colour deepens outward and whitens near the limb: 0.55 × heat³ is 55%
                    // white at the limb and about 9% at share 0.46.
                    var here = Rgba.Lerp(Rgba.Lerp(colour, Deep(colour), (float)(1.6 * share)),
                        White, (float)(0.55 * heat * heat * heat));
                    here.a = (float)Math.Max(0.0, Math.Min(1.0, strength * Fade[i] * bright));

                    // Max keeps a negative size from folding the skin inward.
                    Vec3d at = centre + across * (radius * (Limb + Math.Max(0.0, size) * share));
                    // U repeats the texture tiles times around the ring. Subtracting drift from V
                    // moves the texture outward over time.
                    int id = mesh.Add(at, (float)((angle + s.Twist * twist * share) * tiles + rotate),
                        (float)(share * outwardTiles - drift), here);
                    if (i == 0)
                    {
                        outer = id;
                    }
                }

                if (previous >= 0)
                {
                    for (int i = 0; i < count - 1; i++)
                    {
                        mesh.Quad(previous + i, previous + i + 1, outer + i, outer + i + 1);
                    }
                }
                previous = outer;
            }
        }

        /// <summary>
        /// Shells of gas sweeping out from the body, each a thin ring that fades as it
        /// goes out.
        /// </summary>
        static void Shells(ISkyMesh mesh, Vec3d centre, Vec3d right, Vec3d up,
            double radius, GlowStyle s, Rgba colour, double seconds, float strength)
        {
            for (int shell = 0; shell < s.Shells; shell++)
            {
                // Each shell takes ShellPeriod × Shells seconds to sweep out, and the shells are
                // evenly staggered. Three shells with a 17-second period each last 51 seconds, and
                // a new one starts every 17.
                double sweep = Frac(seconds / (s.ShellPeriod * s.Shells) + (double)shell / s.Shells);
                double size = radius * (1.0 + (s.Reach - 1) * sweep);
                // The shell fades in over the first 10% of its sweep and fades out to zero at the
                // end.
                double fade = strength * 0.65 * Math.Pow(1.0 - sweep, 1.5) * SkyShapes.Smooth(0, 0.10, sweep);
                // Below one 8-bit alpha step nothing would show, so the shell is skipped.
                if (fade <= 1.0 / 255)
                {
                    continue;
                }

                int previous = -1;
                for (int around = 0; around <= Around; around++)
                {
                    Vec3d across = right * Cos[around] + up * Sin[around];
                    // U repeats four times around the ring, offset per shell so the shells do not
                    // line up.
                    float x = around / (float)Around * 4 + shell * 0.37f;
                    int outer = -1;
                    // Three rows span 0.88 to 1.12 of the size. Only the middle row is lit, so the
                    // ring fades to nothing on both sides.
                    for (int edge = 0; edge < 3; edge++)
                    {
                        var c = Rgba.Lerp(colour, White, 0.2f);
                        c.a = edge == 1 ? (float)Math.Min(1.0, fade) : 0f;
                        int id = mesh.Add(centre + across * (size * (0.88 + 0.12 * edge)), x,
                            (float)(0.17 * edge + sweep), c);
                        if (edge == 0)
                        {
                            outer = id;
                        }
                    }
                    if (previous >= 0)
                    {
                        for (int b = 0; b < 2; b++)
                        {
                            mesh.Quad(previous + b, previous + b + 1, outer + b, outer + b + 1);
                        }
                    }
                    previous = outer;
                }
            }
        }

        /// <summary>
        /// The arcs that rise off the surface and fall back into it, each one lit in turn.
        /// </summary>
        static void Loops(ISkyMesh mesh, Vec3d centre, Vec3d right, Vec3d up,
            double radius, GlowStyle s, Rgba colour, double seconds, float strength)
        {
            for (int loop = 0; loop < s.Loops; loop++)
            {
                // Each loop takes its own cycle length and phase from the seed. spell counts the
                // completed cycles.
                double life = 16 + 22 * SkyNoise.Hash(s.Seed, 20 + loop);
                double turn = seconds / life + SkyNoise.Hash(s.Seed, 40 + loop);
                int spell = (int)Math.Floor(turn);
                double sweep = turn - spell;
                double alive = Math.Sin(Math.PI * sweep);

                // Seat, width and height are drawn anew each spell, so the arc rises somewhere
                // else each time. The different seed offsets keep the three draws apart.
                double seat = SkyNoise.Hash(s.Seed + loop * 131, spell) * 2 * Math.PI;
                double width = 0.22 + 0.34 * SkyNoise.Hash(s.Seed + loop * 977, spell);
                // The square root lets the arc reach its height sooner than its full brightness.
                double height = s.LoopHeight * (0.45 + 0.55 * SkyNoise.Hash(s.Seed + loop * 53, spell)) * Math.Sqrt(Math.Max(0.0, alive));

                var c = Rgba.Lerp(colour, White, 0.25f);
                c.a = (float)Math.Max(0.0, Math.Min(1.0, strength * 0.6 * alive));
                if (c.a <= 1f / 255)
                {
                    continue;
                }

                int previous = -1;
                // There are 18 steps from foot to foot, two vertices each (inner and inner + 1),
                // again relying on consecutive ids.
                for (int step = 0; step < 18; step++)
                {
                    double along = step / 17.0;
                    double rise = Math.Sin(Math.PI * along);
                    double lean = seat + (along - 0.5) * width;
                    Vec3d outward = right * Math.Cos(lean) + up * Math.Sin(lean);
                    double bright = 1.0 + 0.08 * Math.Sin(seconds * 0.9 + step * 0.7 + loop);
                    // 0.99 starts the feet just inside the edge.
                    double level = radius * (0.99 + height * rise * bright);
                    double thick = radius * (0.014 + 0.016 * rise);

                    int inner = mesh.Add(centre + outward * (level - thick), 0, 0.5f, c);
                    mesh.Add(centre + outward * (level + thick), 1, 0.5f, c);
                    if (previous >= 0)
                    {
                        mesh.Quad(previous, previous + 1, inner, inner + 1);
                    }
                    previous = inner;
                }
            }
        }

        /// <summary>
        /// A flickering lamp: two knots of rays and wisps, and the glow around them.
        /// </summary>
        public static void Lamp(ISkyMesh rays, ISkyMesh wisps, ISkyMesh glow,
            Vec3d centre, Vec3d right, Vec3d up, double radius, GlowStyle s, Rgba colour,
            double seconds, float strength)
        {
            if (strength <= 0 || radius <= 0)
            {
                return;
            }
            // One glimmer drives both knots and both spots, so they flicker together.
            float glimmer = (float)Flicker(s.Seed, seconds);
            Knot(rays, centre, right, up, radius, s, colour, seconds, strength * glimmer * s.Rays, 3, 1.0, 1.0, 1.0);
            Knot(wisps, centre, right, up, radius, s, colour, seconds + 41, strength * glimmer * s.Wisps, 2, 0.5, 0.3, 1.8);

            // At a glimmer of 1 the outer spot spans 2.2 radii at 0.3 strength, and the inner spot
            // 1.15 radii at 0.8 and whiter.
            Spot(glow, centre, right, up, radius * (1.9 + 0.3 * glimmer), Rgba.Lerp(colour, White, 0.2f), 0.3 * strength * glimmer);
            Spot(glow, centre, right, up, radius * (0.95 + 0.2 * glimmer), Rgba.Lerp(colour, White, 0.65f), 0.8 * strength * glimmer);
        }

        static void Spot(ISkyMesh glow, Vec3d centre, Vec3d right, Vec3d up, double size, Rgba colour, double light)
        {
            colour.a = (float)Math.Max(0.0, Math.Min(1.0, light));
            // The vertical extent is 1.25 times the horizontal.
            SkyShapes.Billboard(glow, centre, right * size, up * (size * 1.25), colour);
        }

        /// <summary>
        /// The same knot Skin draws, with the lamp's reach and its own shares, starting
        /// at the centre rather than the limb.
        /// </summary>
        static void Knot(ISkyMesh mesh, Vec3d centre, Vec3d right, Vec3d up,
            double radius, GlowStyle s, Rgba colour, double seconds, double strength,
            int tiles, double outwardTiles, double flow, double twist)
        {
            // A style with Rays 0, such as "dust", skips its ray knot here.
            if (strength <= 0)
            {
                return;
            }
            double drift = Frac(s.Flow * flow * seconds);
            double rotate = Frac(s.Spin * seconds * tiles);
            int count = KnotShares.Length;
            int outer = -1;
            int previous = -1;

            for (int around = 0; around <= Around; around++)
            {
                double angle = around / 96.0;
                Vec3d across = right * Cos[around] + up * Sin[around];
                // Unlike in Skin, the reach is LampReach radii measured from the centre. A dead
                // lane shortens it by 0.7 × Uneven.
                double reach = LampReach * (1.0 - s.Uneven * 0.7 * (1.0 - Streamer(s, angle + s.Twist * twist, seconds)));
                for (int i = 0; i < count; i++)
                {
                    double share = KnotShares[i];
                    double bright = 0.45 + 0.55 * Streamer(s, angle + s.Twist * twist * share, seconds);
                    var here = Rgba.Lerp(colour, White, (float)(0.5 * (1.0 - share) * (1.0 - share)));
                    here.a = (float)Math.Max(0.0, Math.Min(1.0, strength * KnotFade[i] * bright));

                    // Share 0 sits at the centre, where KnotFade is zero.
                    int id = mesh.Add(centre + across * (radius * reach * share),
                        (float)((angle + s.Twist * twist * share) * tiles + rotate),
                        (float)(share * outwardTiles - drift), here);
                    if (i == 0)
                    {
                        outer = id;
                    }
                }
                if (previous >= 0)
                {
                    for (int i = 0; i < count - 1; i++)
                    {
                        mesh.Quad(previous + i, previous + i + 1, outer + i, outer + i + 1);
                    }
                }
                previous = outer;
            }
        }
    }

    /// <summary>
    /// The field behind everything: nine thousand stars, each with its own colour and
    /// brightness. Seeded, so the same index always falls on the same star.
    /// </summary>
    public class StarField
    {
        public const int Count = 9000;
        const double Inner = 150;          // nothing stands inside this many horizon radii
        const double Outer = 16000;        // nor beyond this many

        /// <summary>
        /// A star's place, magnitude and colour, drawn once at the seed.
        /// </summary>
        struct Star
        {
            public Vec3d At;
            public double Magnitude;
            public Rgba Colour;
        }

        readonly Star[] stars = new Star[Count];

        public StarField(double horizonRadius, int seed)
        {
            for (int n = 0; n < Count; n++)
            {
                // Distances fall between Inner and Outer horizon radii, even in log distance
                // before the 0.85 power pushes draws outward. A draw of 0.5 lands near 2,000
                // radii.
                double distance = horizonRadius * Inner * Math.Pow(Outer / Inner, Math.Pow(SkyNoise.Hash(seed, n * 5 + 0), 0.85));
                // A uniform cosine and a uniform angle spread directions evenly over the sphere.
                double cos = SkyNoise.Hash(seed, n * 5 + 1) * 2 - 1;
                double on = SkyNoise.Hash(seed, n * 5 + 2) * 2 * Math.PI;
                double ring = Math.Sqrt(1.0 - cos * cos);
                // Each star uses five hash indices of its own. The fifth power keeps most
                // magnitudes near -0.5: a draw of 0.5 gives -0.35, and the top is 4.3. The colour
                // chain reuses one draw: half warm, a fifth orange, 17% near white and 13% blue.
                // The vertical axis is squashed to 0.65.
                stars[n] = new Star
                {
                    At = new Vec3d(ring * Math.Cos(on) * distance, cos * distance * 0.65, ring * Math.Sin(on) * distance),
                    Magnitude = -0.5 + 4.8 * Math.Pow(SkyNoise.Hash(seed, n * 5 + 3), 5),
                    Colour = SkyNoise.Hash(seed, n * 5 + 4) < 0.5 ? new Rgba(1.00f, 0.78f, 0.52f, 1)
                        : SkyNoise.Hash(seed, n * 5 + 4) < 0.7 ? new Rgba(1.00f, 0.58f, 0.40f, 1)
                        : SkyNoise.Hash(seed, n * 5 + 4) < 0.87 ? new Rgba(1.00f, 0.95f, 0.86f, 1)
                        : new Rgba(0.70f, 0.81f, 1.00f, 1),
                };
            }
        }

        /// <summary>
        /// Stars behind the body being passed are left out, or they would shine
        /// straight through the disc.
        /// </summary>
        public void Draw(ISkyMesh mesh, Vec3d eye, double shadow, float strength)
        {
            if (strength <= 0 || eye.IsBad)
            {
                return;
            }
            double distance = eye.Length;
            // This is the angular radius of the shadow sphere around the origin. From inside the
            // sphere the cone widens to a full hemisphere.
            double shadow_angle = distance > shadow ? Math.Asin(shadow / distance) : Math.PI / 2;
            double cos_shadow = Math.Cos(shadow_angle);
            // aim points from the eye to the origin, where the shadowing body is taken to be.
            Vec3d aim = eye.Normalized * -1;     // the centre, so the cone can be set aside
            var up = new Vec3d(0, 1, 0);
            var side = new Vec3d(1, 0, 0);
            for (int n = 0; n < Count; n++)
            {
                Vec3d to = stars[n].At - eye;
                double range = to.Length;
                // A star exactly at the eye would divide by zero below.
                if (range <= 0)
                {
                    continue;
                }
                Vec3d dir = to * (1 / range);
                // A star is dropped only if it is both farther than the origin and inside the
                // cone; nearer stars may stand in front.
                if (range > distance && Vec3d.Dot(dir, aim) > cos_shadow)
                {
                    continue;
                }
                // magnitude → flux
                double flux = stars[n].Magnitude - 2 * Math.Log10(range / 2e16);
                // Alpha is held between 0.2 and 1 before strength, so a star is dropped only when
                // strength is below 0.1.
                double a = Math.Max(0.2, Math.Min(1, 0.68 + 0.2 * flux)) * strength;
                if (a < 0.02)
                {
                    continue;
                }
                // Size grows with range, so each star keeps a fixed angular size, scaled 0.7 to
                // 2.15 by flux.
                double size = 0.0019 * Math.Max(0.7, Math.Min(2.15, 1 + 0.24 * flux)) * range;
                // Near-vertical directions cross with the x axis instead, so the cross product
                // never nears zero.
                Vec3d sx = Vec3d.Cross(dir, Math.Abs(dir.y) < 0.99 ? up : side).Normalized;
                // sx and dir are perpendicular unit vectors, so sy has unit length too.
                Vec3d sy = Vec3d.Cross(sx, dir);
                var c = stars[n].Colour;
                c.a = (float)a;
                SkyShapes.Billboard(mesh, to, sx * size, sy * size, c);
            }
        }
    }

    /// <summary>
    /// The separate meshes a flare draws into.
    /// </summary>
    public class FlareLayers
    {
        public ISkyMesh Glow, Needle, Hex, Disc, Ring;
    }
}
