/*
 * Turns a star kind and a body name into a GlowStyle of halo, wind, spike and surface settings.
 * Kind builds a new preset object on every call for each known kind string and returns null for
 * anything else. Any field a preset leaves unset keeps GlowStyle's default, and Known only tests
 * whether Kind returns a preset. For starts from that preset, or from the blue one for an unknown
 * kind. It hashes the body name to a seed with SeedOf, then scales most quantities by factors from
 * Roll, each quantity with its own roll index. The magnetar kind is exempt from several of those
 * changes.
 */
using System;

namespace ValriNex
{
    // How one star's glow is put together - a preset from its `kind`, then varied per star by its name, so two of a kind are never twins.
    public class GlowStyle
    {
        public int Seed;                // the name's seed the variation was rolled from
        /// <summary>
        /// Bloom, Fringe, Boil and Lumpy have no initializer, so they are 0 for any kind that
        /// leaves them out, as dust and hole leave out all but Lumpy's neighbours.
        /// </summary>
        public double Bloom;
        public double Fringe;
        public double Boil;
        public double Lumpy;
        public double Reach = 3.0;      // how far the halo's plumes go past the body (body radii)
        public int Streamers = 8;       // the plumes
        public double Uneven = 0.5;     // how unevenly the plumes reach and brighten around it, 0 even
        public double Flow = 0.1;       // how fast the halo's texture drifts
        public double Spin = 0.004;     // how fast the plumes spin about
        public double Twist = 0.03;     // the twist of the plumes along their span, against the spin
        public double Breathe = 0.03;   // the swell and ebb of the halo's brightness, as a fraction of it
        public double BreathePeriod = 9; // seconds
        public double Rays = 0.8;       // the rays around the halo, their brightness, 0 none
        public double Wisps = 0.3;      // its filaments and streamers, their brightness
        public int Loops;               // coronal loops, 0 none
        public double LoopHeight = 0.5; // their height - fractions of the body's own radius
        public int Shells;              // shells breathing out together - 0 none
        public double ShellPeriod = 20; // seconds
        public int Spikes = 4;          // diffraction spikes at the light, 0 none
        public double SpikeLength = 0.4; // their length - fractions of the body's own radius
        public double SpikeAngle;       // the spikes' turn about the light
        public double Streak = 0.7;     // the anamorphic streak of the light
        public int Ghosts = 4;          // lens ghosts through the light
        public double Ring = 0.3;       // the ring ghost, 0 none
        public double Glow = 1.0;       // the star's own brightness
        public int Surface;             // the star's surface picture - 0 none, otherwise the pattern
        public double LimbDarkening = 0.6; // only with a surface - how much the disc fades toward its limb
        public double Heat = 0.3;       // only with a surface - how strongly its motions show
        public int Spots;               // the number of starspots
        public double SpotSize = 0.06;  // their size as a fraction of the star
        public double SurfaceTurn = 0.004; // only with a surface - how fast its pattern drifts
        /// <summary>
        /// Wind defaults to 0, so only kinds that set it get a wind. For only multiplies it, which
        /// leaves 0 at 0 for dust and hole.
        /// </summary>
        public double Wind;             // the brightness of the particle wind off the star, 0 none
        public double WindReach = 10;   // how far past the body they are thrown
        public double WindSpeed = 0.7;  // their speed
        public double WindWinding = 0.15; // how much the wind winds as it goes out
        public int WindCount = 240;     // how many are on the run at once
        public int WindStreams = 4;     // the streams throwing them out
        /// <summary>
        /// As with Wind, a 0 survives For's scaling, so dwarf, dust, magnetar and hole stay without
        /// ejections.
        /// </summary>
        public double EjectionPeriod;   // seconds between a star's ejections, 0 none
        /// <summary>
        /// Each tint channel defaults to 1. Presets lower some channels, while red raises green
        /// above 1 to 1.1.
        /// </summary>
        public double TintR = 1, TintG = 1, TintB = 1; // the glow's own colour
    }

    /// <summary>
    /// Static lookup of the kind presets, with the per-name variation applied on top of them.
    /// </summary>
    public static class GlowStyles
    {
        // A star kind's glow, a copy each - callers vary what they have.
        private static GlowStyle Kind(string kind)
        {
            // String switch matching is exact and case-sensitive, so "Hot" or " hot" falls through
            // to the null return.
            switch (kind)
            {
                // blue and young - a long wind
                case "hot": return new GlowStyle
                {
                    Bloom = 1.2, Fringe = 0.3, Boil = 0.2,
                    Wind = 0.85, WindReach = 14, WindSpeed = 1.3, WindWinding = 0.1, WindCount = 420, EjectionPeriod = 38,
                    Reach = 3.2, Streamers = 13, Uneven = 0.55, Flow = 0.2,
                    Spin = 0.004, Twist = 0.05, Breathe = 0.03, BreathePeriod = 9,
                    Rays = 0.55, Wisps = 0.22, Spikes = 4, SpikeLength = 0.85, Streak = 1.2, Ghosts = 6, Ring = 0.5,
                    Surface = 1, LimbDarkening = 0.35, Heat = 0.65, SurfaceTurn = 0.01,
                };
                // a blue star, less young than a hot one
                case "blue": return new GlowStyle
                {
                    Bloom = 1.1, Fringe = 0.35, Boil = 0.18,
                    Wind = 0.7, WindReach = 12, WindSpeed = 1.0, WindWinding = 0.12, WindCount = 330, EjectionPeriod = 44,
                    Reach = 2.4, Streamers = 9, Uneven = 0.6, Flow = 0.15,
                    Spin = -0.006, Twist = 0.03, Breathe = 0.03, BreathePeriod = 7,
                    Rays = 0.5, Wisps = 0.2, Loops = 2, LoopHeight = 0.3,
                    Spikes = 4, SpikeLength = 0.6, Streak = 0.8, Ghosts = 4, Ring = 0.35,
                    Surface = 1, LimbDarkening = 0.42, Heat = 0.55, SurfaceTurn = 0.008
                };
                // white - between a blue star and the yellow
                case "white": return new GlowStyle
                {
                    Bloom = 1.0, Fringe = 0.45, Boil = 0.17,
                    Wind = 0.5, WindReach = 9, WindSpeed = 0.8, WindWinding = 0.12, WindCount = 220, EjectionPeriod = 70,
                    Reach = 1.9, Streamers = 10, Uneven = 0.5, Flow = 0.12,
                    Spin = 0.005, Twist = 0.02, Breathe = 0.02, BreathePeriod = 8,
                    Rays = 0.42, Wisps = 0.18, Loops = 2, LoopHeight = 0.22,
                    Spikes = 4, SpikeLength = 0.5, Streak = 0.7, Ghosts = 4, Ring = 0.3,
                    Surface = 2, LimbDarkening = 0.55, Heat = 0.45, SurfaceTurn = 0.006, TintG = 0.98, TintB = 0.93
                };
                // yellow - sunlike, loops and starspots
                case "yellow": return new GlowStyle
                {
                    Bloom = 0.9, Fringe = 1.0, Boil = 0.34,
                    Wind = 0.6, WindReach = 11, WindSpeed = 0.7, WindWinding = 0.24, WindCount = 280, EjectionPeriod = 24,
                    Reach = 1.8, Streamers = 8, Uneven = 0.65, Flow = 0.05,
                    Spin = 0.002, Twist = 0.03, Breathe = 0.02, BreathePeriod = 12,
                    Rays = 0.32, Wisps = 0.28, Loops = 5, LoopHeight = 0.28,
                    Spikes = 4, SpikeLength = 0.42, Streak = 0.6, Ghosts = 3, Ring = 0.25,
                    Surface = 2, LimbDarkening = 0.62, Heat = 0.4, Spots = 4, SpotSize = 0.055, SurfaceTurn = 0.004
                };
                // Of all the presets here, wolf has the brightest wind (1.0), the largest
                // WindCount (560) and the strongest Twist (0.24).
                case "wolf": return new GlowStyle
                {
                    Bloom = 1.2, Fringe = 0.3, Boil = 0.36,
                    Wind = 1.0, WindReach = 18, WindSpeed = 2.0, WindWinding = 0.32, WindCount = 560, EjectionPeriod = 13,
                    Reach = 5.0, Streamers = 5, Uneven = 0.68, Flow = 0.34,
                    Spin = 0.022, Twist = 0.24, Breathe = 0.06, BreathePeriod = 5,
                    Rays = 0.45, Wisps = 0.7, Spikes = 6, SpikeLength = 0.65, Streak = 0.8, Ghosts = 5, Ring = 0.3,
                    Surface = 1, LimbDarkening = 0.3, Heat = 0.6, SurfaceTurn = 0.015
                };
                // Has the most shells (3) and the brightest ring ghost (0.8) of any preset. It
                // shares eight spikes with supergiant.
                case "variable": return new GlowStyle
                {
                    Bloom = 1.15, Fringe = 0.55, Boil = 0.3,
                    Wind = 0.85, WindReach = 14, WindSpeed = 0.6, WindWinding = 0.15, WindCount = 400, EjectionPeriod = 21,
                    Reach = 4.4, Streamers = 7, Uneven = 0.7, Flow = 0.08,
                    Spin = 0.002, Twist = 0.05, Breathe = 0.1, BreathePeriod = 23,
                    Rays = 0.38, Wisps = 0.65, Shells = 3, ShellPeriod = 17,
                    Spikes = 8, SpikeLength = 0.75, Streak = 1.3, Ghosts = 6, Ring = 0.8,
                    Surface = 3, LimbDarkening = 0.4, Heat = 0.55, SurfaceTurn = 0.002, Lumpy = 0.018
                };
                // Six loops, six spikes and five spots of size 0.075. Its limb darkening (0.7) and
                // heat (0.28) fall between yellow's and ember's.
                case "orange": return new GlowStyle
                {
                    Bloom = 0.8, Fringe = 1.0, Boil = 0.32,
                    Wind = 0.58, WindReach = 10, WindSpeed = 0.6, WindWinding = 0.26, WindCount = 250, EjectionPeriod = 28,
                    Reach = 1.8, Streamers = 6, Uneven = 0.45, Flow = 0.05,
                    Spin = 0.003, Twist = 0.04, Breathe = 0.02, BreathePeriod = 13,
                    Rays = 0.35, Wisps = 0.4, Loops = 6, LoopHeight = 0.34,
                    Spikes = 6, SpikeLength = 0.42, Streak = 0.55, Ghosts = 4, Ring = 0.25,
                    Surface = 2, LimbDarkening = 0.7, Heat = 0.28, Spots = 5, SpotSize = 0.075, SurfaceTurn = 0.003
                };
                // The shortest nonzero EjectionPeriod (11), the most loops (8) and the most spots
                // (8) of any preset. It is also the only one combining loops with a shell.
                case "ember": return new GlowStyle
                {
                    Bloom = 0.7, Fringe = 1.0, Boil = 0.3,
                    Wind = 0.62, WindReach = 10, WindSpeed = 0.9, WindWinding = 0.3, WindCount = 260, EjectionPeriod = 11,
                    Reach = 1.9, Streamers = 6, Uneven = 0.7, Flow = 0.08,
                    Spin = 0.004, Twist = 0.05, Breathe = 0.05, BreathePeriod = 6,
                    Rays = 0.28, Wisps = 0.45, Loops = 8, LoopHeight = 0.55, Shells = 1, ShellPeriod = 11,
                    Spikes = 4, SpikeLength = 0.3, Streak = 0.5, Ghosts = 3, Ring = 0.2,
                    Surface = 2, LimbDarkening = 0.72, Heat = 0.18, Spots = 8, SpotSize = 0.11, SurfaceTurn = 0.007
                };
                // Besides blue, the only preset with a negative Spin before For rolls its sign.
                case "red": return new GlowStyle
                {
                    Bloom = 0.65, Fringe = 0.65, Boil = 0.24,
                    Wind = 0.55, WindReach = 7, WindSpeed = 0.22, WindWinding = 0.12, WindCount = 220, EjectionPeriod = 34,
                    Reach = 2.1, Streamers = 5, Uneven = 0.6, Flow = 0.03,
                    Spin = -0.0025, Twist = 0.035, Breathe = 0.09, BreathePeriod = 31,
                    Rays = 0.22, Wisps = 0.7, Loops = 4, LoopHeight = 0.4,
                    Spikes = 6, SpikeLength = 0.36, Streak = 0.5, Ghosts = 3, Ring = 0.2,
                    Surface = 3, LimbDarkening = 0.75, Heat = 0.18, Spots = 2, SpotSize = 0.14,
                    SurfaceTurn = 0.0015, Lumpy = 0.005, TintG = 1.1
                };
                // a carbon star - a dim, slow wind
                case "carbon": return new GlowStyle
                {
                    Bloom = 0.55, Fringe = 0.4, Boil = 0.18,
                    Wind = 0.65, WindReach = 8, WindSpeed = 0.15, WindWinding = 0.08, WindCount = 240, EjectionPeriod = 40,
                    Reach = 3.2, Streamers = 4, Uneven = 0.85, Flow = 0.02,
                    Spin = 0.0012, Twist = 0.05, Breathe = 0.11, BreathePeriod = 41,
                    Rays = 0.12, Wisps = 1.0, Shells = 2, ShellPeriod = 29,
                    Spikes = 6, SpikeLength = 0.32, Streak = 0.5, Ghosts = 3, Ring = 0.25,
                    Surface = 3, LimbDarkening = 0.8, Heat = 0.05, Spots = 4, SpotSize = 0.12, SurfaceTurn = 0.001,
                    Lumpy = 0.022
                };
                // a supergiant
                case "supergiant": return new GlowStyle
                {
                    Bloom = 0.7, Fringe = 0.7, Boil = 0.26,
                    Wind = 0.7, WindReach = 8, WindSpeed = 0.18, WindWinding = 0.1, WindCount = 280, EjectionPeriod = 31,
                    Reach = 2.9, Streamers = 4, Uneven = 0.85, Flow = 0.018,
                    Spin = 0.0015, Twist = 0.045, Breathe = 0.07, BreathePeriod = 47,
                    Rays = 0.2, Wisps = 0.85, Loops = 6, LoopHeight = 0.65,
                    Spikes = 8, SpikeLength = 0.5, Streak = 0.7, Ghosts = 4, Ring = 0.3,
                    Surface = 3, LimbDarkening = 0.82, Heat = 0.1, SurfaceTurn = 0.0008, Lumpy = 0.05, TintG = 0.7, TintB = 0.62
                };
                // a dusty star - no wind, no rays, no spikes
                case "dust": return new GlowStyle
                {
                    Reach = 3.0, Streamers = 3, Uneven = 0.9, Flow = 0.015,
                    Spin = 0.001, Twist = 0.03, Breathe = 0.03, BreathePeriod = 19,
                    Rays = 0.0, Wisps = 0.8, Spikes = 0, SpikeLength = 0,
                    Streak = 0.35, Ghosts = 2, Ring = 0.5, Glow = 0.8
                };
                // a magnetar - spinning hard, with a long fast wind in two streams
                case "magnetar": return new GlowStyle
                {
                    Bloom = 1.0,
                    Wind = 0.9, WindReach = 140, WindSpeed = 22, WindWinding = 0.09, WindCount = 380, WindStreams = 2,
                    Reach = 60.0, Streamers = 2, Uneven = 0.65, Flow = 0.8,
                    Spin = 0.26595744680851063, Twist = 0.18, Breathe = 0.12, BreathePeriod = 3.76,
                    Rays = 0.8, Wisps = 0.2, Shells = 2, ShellPeriod = 3.76,
                    Spikes = 4, SpikeLength = 0.6, Streak = 1.4, Ghosts = 5, Ring = 0.6
                };
                // a dwarf - hot, small, a long thin wind
                case "dwarf": return new GlowStyle
                {
                    Bloom = 1.3, Boil = 0.14,
                    Wind = 0.3, WindReach = 8, WindSpeed = 1.8, WindWinding = 0.2, WindCount = 150,
                    Reach = 3.0, Streamers = 22, Uneven = 0.4, Flow = 0.45,
                    Spin = 0.02, Twist = 0.0, Breathe = 0.02, BreathePeriod = 2.2,
                    Rays = 0.9, Wisps = 0.12, Spikes = 6, SpikeLength = 0.7, Streak = 0.6, Ghosts = 4, Ring = 0.6,
                    Surface = 1, LimbDarkening = 0.25, Heat = 0.75, SurfaceTurn = 0.05,
                    TintR = 0.82, TintG = 0.92
                };
                // a black hole - no glow of its own
                case "hole": return new GlowStyle
                {
                    Reach = 2.8, Streamers = 7, Uneven = 0.75, Flow = 0.55,
                    Spin = 0.09, Twist = 0.08, Breathe = 0.08, BreathePeriod = 3.1,
                    Rays = 0.55, Wisps = 0.55, Spikes = 4, SpikeLength = 0.16, Streak = 1.2, Ghosts = 2, Ring = 0, Glow = 0
                };
            }
            // Reached for any unrecognised kind, including a null string, since no case matches
            // it.
            return null;
        }

        /// <summary>
        /// Builds a whole preset only to test it for null; the object is discarded.
        /// </summary>
        public static bool Known(string kind) => Kind(kind) != null;

        // A name always hashes to the same seed, so a star always looks like itself.
        public static int SeedOf(string name)
        {
            // FNV-1a over the UTF-16 chars, using the standard 32-bit offset basis and prime, with
            // uint arithmetic wrapping on overflow. A null name hashes like an empty one.
            uint h = 2166136261u;
            foreach (char ch in name ?? "") h = (h ^ ch) * 16777619u;
            // Keeps the low 20 bits, so the seed is a nonnegative int from 0 to 1048575. An empty
            // name gives 0x811C9DC5 & 0xfffff = 826821. Different names can share a seed.
            return (int)(h & 0xfffff);
        }

        /// <summary>
        /// For passes a distinct which index per quantity, so no two quantities share one roll
        /// call.
        /// </summary>
        private static double Roll(int seed, int which) => SkyNoise.Hash(seed, which);

        // A kind's style with its quantities varied by rolls from the name's seed; unknown kinds fall back to blue.
        public static GlowStyle For(string kind, string bodyName)
        {
            // Kind returns a new object each call, so the changes below never reach another star's
            // style.
            var s = Kind(kind) ?? Kind("blue");
            int seed = SeedOf(bodyName);
            s.Seed = seed;
            // A roll of 0.5 gives a factor of 1.0, so hot keeps Reach 3.2. A roll of 0 gives 0.85,
            // turning 3.2 into 2.72.
            s.Reach *= 0.85 + 0.3 * Roll(seed, 1);
            // Math.Round rounds halves to even. Dwarf's 22 with a roll of 0 becomes 16.5, which
            // rounds to 16. For magnetar, rolls from 0 to 1 give 1.5 to 2.5, which round to 2
            // either way. Max keeps at least two plumes.
            s.Streamers = Math.Max(2, (int)Math.Round(s.Streamers * (0.75 + 0.5 * Roll(seed, 2))));
            // A magnetar's spin, flow and breathing stay as set - the rest roll.
            if (kind != "magnetar")
            {
                // A roll below 0.5 on index 3 flips the spin's sign, and index 4 scales its size
                // by 0.7 to 1.3. Every preset Twist is 0 or more, so the flip just after leaves
                // the twist's sign opposite a positive spin. Magnetar skips these rolls, so its
                // BreathePeriod stays equal to its ShellPeriod, 3.76.
                s.Spin *= (Roll(seed, 3) < 0.5 ? -1 : 1) * (0.7 + 0.6 * Roll(seed, 4));
                s.Flow *= 0.8 + 0.4 * Roll(seed, 6);
                s.BreathePeriod *= 0.8 + 0.4 * Roll(seed, 7);
            }
            // The twist runs against the spin.
            if (s.Spin > 0) s.Twist = -s.Twist;
            // Turns the whole set of spikes by the roll times π, so a roll of 0.5 gives a quarter
            // turn.
            s.SpikeAngle = Roll(seed, 8) * Math.PI;
            s.SpikeLength *= 0.85 + 0.3 * Roll(seed, 9);
            s.Streak *= 0.85 + 0.3 * Roll(seed, 10);
            s.Wind *= 0.85 + 0.3 * Roll(seed, 11);
            // In the lines after this, every kind but magnetar has WindWinding's sign flipped, so
            // yellow's 0.24 with a roll of 0.5 becomes -0.24. WindStreams becomes 3 plus the
            // truncated 3 × roll, so a roll of 0.4 gives 4 and 0.7 gives 5.
            s.WindSpeed *= 0.8 + 0.4 * Roll(seed, 12);
            // Only a magnetar's wind keeps its winding's sign.
            s.WindWinding *= (kind == "magnetar" ? 1 : -1) * (0.8 + 0.4 * Roll(seed, 13));
            // A magnetar keeps its two streams, other stars roll three to five.
            if (kind != "magnetar") s.WindStreams = 3 + (int)(3 * Roll(seed, 14));
            // A preset EjectionPeriod of 0 stays 0 here, so those stars still never eject.
            s.EjectionPeriod *= 0.8 + 0.4 * Roll(seed, 15);
            return s;
        }
    }
}
