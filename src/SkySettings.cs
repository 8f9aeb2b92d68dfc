/*
 * Reads the sky's configuration from the game database into plain settings objects. Load takes the
 * first VALRINEX node and fills each setting from its key or a built-in default. It also
 * collects the SMALL_JET nodes inside that node, then gathers every PHOENIX_STAR and PHOENIX_GATE
 * node in the database. Gates also draw on Singularity's config to size each hole's throat and
 * lens. StarLook, GateLook, SmallJet and DarkDisk hold config values beside fields for later
 * runtime state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ValriNex
{
    // the sky's settings, read from the VALRINEX node, with its stars and rims
    internal class SkySettings
    {
        public string Body = "PhoenixA";
        public string StandIn = "auto";
        public string LensQuality = "auto";
        public string Decorator = "auto";
        public double HorizonRadius;
        public double VirtualDistance;
        public double NorthJet, SouthJet;
        public double GalaxyRadius, FilamentLength;
        public double Opening, Wobble;
        /// <summary>
        /// Brightness scales, 1 unless the node sets another figure.
        /// </summary>
        public float JetLight = 1, LobeLight = 1, GalaxyLight = 1, CoreLight = 1, StarLight = 1,
                     CoronaLight = 1, FlareLight = 1, FieldLight = 1, WindLight = 1, GateLight = 1, MeteorLight = 1;
        public bool  DimKerbol = true;
        public bool  Surfaces = true;
        public bool  StarShaders = true;
        public bool  SaveLensMemory = true;
        public double KerbolFadeStart, KerbolFadeEnd;
        public readonly List<SmallJet> SmallJets = new List<SmallJet>();
        public readonly List<StarLook> Stars     = new List<StarLook>();        // each lit star and how its glow shows itself
        public readonly List<GateLook> Gates     = new List<GateLook>();        // the bright rim round each black hole

        /// <summary>
        /// Only the jet, galaxy and core shape and brightness figures are copied; the virtual
        /// distance, the other brightness scales and the lists are not carried into the SkyLook.
        /// </summary>
        public SkyLook Look()
        {
            return new SkyLook
            {
                HorizonRadius = HorizonRadius, NorthJet = NorthJet, SouthJet = SouthJet,
                GalaxyRadius = GalaxyRadius, FilamentLength = FilamentLength,
                Opening = Opening, Wobble = Wobble,
                JetLight = JetLight, LobeLight = LobeLight, GalaxyLight = GalaxyLight, CoreLight = CoreLight
            };
        }

        private static void LoadStars(SkySettings s)
        {
            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("PHOENIX_STAR"))
            {
                // A star node needs both body and colour; a node missing either is skipped without
                // a warning.
                if (!n.HasValue("body") || !n.HasValue("colour")) continue;
                StarLook one = new StarLook();
                one.Body = n.GetValue("body").Trim();
                // look and corona are trimmed and lower-cased, so letter case in config doesn't
                // matter.
                if (n.HasValue("look"))      one.Look = n.GetValue("look").Trim().ToLowerInvariant();
                if (n.HasValue("corona"))    one.Kind = n.GetValue("corona").Trim().ToLowerInvariant();
                one.Luminosity = Number(n, "luminosity", 1);
                one.Colour = ReadColour(n);
                // The glow style depends on the corona kind and the body, so it is picked only
                // after Kind is final.
                one.Glow = GlowStyles.For(one.Kind, one.Body);
                if (n.HasValue("shockWith")) one.ShockWith = n.GetValue("shockWith").Trim();
                if (n.HasValue("feeds"))     one.Feeds = n.GetValue("feeds").Trim();
                s.Stars.Add(one);
            }
        }

        // each rim takes its hole's measures from Singularity's own config
        private static void LoadGates(SkySettings s)
        {
            // Singularity_object entries are keyed by name, so a later entry with the same name
            // replaces an earlier one.
            Dictionary<string, ConfigNode> holes = new Dictionary<string, ConfigNode>();
            foreach (ConfigNode outer in GameDatabase.Instance.GetConfigNodes("Singularity"))
                foreach (ConfigNode n in outer.GetNodes("Singularity_object"))
                    if (n.HasValue("name")) holes[n.GetValue("name").Trim()] = n;

            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("PHOENIX_GATE"))
            {
                if (!n.HasValue("body")) continue;
                GateLook one = new GateLook();
                one.Body = n.GetValue("body").Trim();
                ConfigNode hole;
                // A gate whose body has no Singularity entry is skipped, so it needs both configs.
                if (!holes.TryGetValue(one.Body, out hole)) continue;
                // A missing gravity counts as 0.5 and a missing scaleEnclosingMesh as 0.3 before
                // SkyGate turns them into throat and lens sizes.
                double gravity = Number(hole, "gravity", 0.5);
                one.Throat = SkyGate.Throat(gravity);
                one.Lens   = SkyGate.Lens(gravity, Number(hole, "scaleEnclosingMesh", 0.3));
                // Unlike for stars, colour is optional here; without it the rim is white.
                one.Colour = ReadColour(n);
                one.Seed   = GlowStyles.SeedOf(one.Body);
                s.Gates.Add(one);
            }
        }

        private static Color ReadColour(ConfigNode n)
        {
            // With fewer than three comma-separated parts the colour is white; parts past the
            // third are ignored.
            string[] parts = n.HasValue("colour") ? n.GetValue("colour").Split(',') : new string[0];
            float r = 1, g = 1, b = 1;
            if (parts.Length >= 3)
            {
                // A part that fails to parse becomes 0, since TryParse zeroes its output:
                // "1,x,0.5" gives (1, 0, 0.5).
                float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out r);
                float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out g);
                float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out b);
            }
            return new Color(r, g, b);
        }

        public static SkySettings Load()
        {
            ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("VALRINEX");
            // With no VALRINEX node this returns null, so callers must handle a missing sky;
            // with several nodes, only the first is read.
            if (nodes == null || nodes.Length == 0) return null;
            ConfigNode n = nodes[0];

            SkySettings s = new SkySettings();
            if (n.HasValue("body"))       s.Body = n.GetValue("body").Trim();
            if (n.HasValue("standIn"))    s.StandIn = n.GetValue("standIn").Trim().ToLowerInvariant();
            // Distances go through Length and other figures through Number; both fall back to the
            // default given here.
            s.HorizonRadius  = Length(n, "horizonRadius", 2.954e13);
            s.VirtualDistance = Length(n, "virtualDistance", 3e20);
            s.NorthJet = Length(n, "northJetLength", 4.011e19);
            s.SouthJet = Length(n, "southJetLength", 6.171e19);
            s.GalaxyRadius = Length(n, "galaxyRadius", 1.697e20);
            s.FilamentLength = Length(n, "filamentLength", 9e19);

            if (n.HasValue("decorator")) s.Decorator = n.GetValue("decorator").Trim().ToLowerInvariant();

            s.Opening = Number(n, "jetOpening", 0.018);
            s.Wobble  = Number(n, "jetWobble", 0.035);

            s.JetLight  = (float)Number(n, "jetBrightness", 1);
            s.LobeLight = (float)Number(n, "lobeBrightness", 1);
            s.GalaxyLight = (float)Number(n, "galaxyBrightness", 1);
            s.CoreLight   = (float)Number(n, "coreBrightness", 1);
            s.StarLight    = (float)Number(n, "starBrightness", 1);
            s.CoronaLight  = (float)Number(n, "coronaBrightness", 1);
            s.FlareLight   = (float)Number(n, "flareBrightness", 1);
            s.FieldLight   = (float)Number(n, "fieldBrightness", 1);
            s.WindLight    = (float)Number(n, "windBrightness", 1);
            s.GateLight    = (float)Number(n, "gateBrightness", 1);
            s.MeteorLight  = (float)Number(n, "meteorBrightness", 1);
            // Any value except "false", ignoring case and spaces, leaves these switches on, so
            // "no" or "0" still mean true.
            s.DimKerbol = !n.HasValue("dimDistantKerbol") || n.GetValue("dimDistantKerbol").Trim().ToLowerInvariant() != "false";
            s.Surfaces = !n.HasValue("starSurfaces") || n.GetValue("starSurfaces").Trim().ToLowerInvariant() != "false";
            s.StarShaders = !n.HasValue("starShaders") || n.GetValue("starShaders").Trim().ToLowerInvariant() != "false";
            s.SaveLensMemory = !n.HasValue("saveLensMemory") || n.GetValue("saveLensMemory").Trim().ToLowerInvariant() != "false";
            // This is taken as written, unlike the other text settings, which are trimmed and
            // lower-cased.
            if (n.HasValue("lensQuality")) s.LensQuality = n.GetValue("lensQuality");

            s.KerbolFadeStart = Length(n, "kerbolFadeStart", 2e12);
            s.KerbolFadeEnd   = Length(n, "kerbolFadeEnd", 5e13);

            // A SMALL_JET without a body is skipped, and its length defaults to 450.
            foreach (ConfigNode j in n.GetNodes("SMALL_JET"))
            {
                if (!j.HasValue("body")) continue;
                s.SmallJets.Add(new SmallJet
                {
                    Body = j.GetValue("body").Trim(),
                    Radii = Length(j, "length", 450)
                });
            }
            // Stars and gates come from their own top-level nodes anywhere in the database, not
            // from inside VALRINEX.
            LoadStars(s);
            LoadGates(s);
            return s;
        }

        private static double Number(ConfigNode n, string key, double fallback)
        {
            // A missing key reaches SkyMath.Setting as null along with the default; false marks a
            // plain number, where Length passes true.
            return SkyMath.Setting(n.HasValue(key) ? n.GetValue(key) : null, fallback, false);
        }

        // a length
        private static double Length(ConfigNode n, string key, double fallback)
        {
            return SkyMath.Setting(n.HasValue(key) ? n.GetValue(key) : null, fallback, true);
        }
    }

    // a lit star and how its glow shows itself
    internal class StarLook
    {
        public string  Body;                  // the star
        public string  Look = "star";
        public string  Kind = "blue";         // the corona's kind
        public string  ShockWith;             // the star it collides with, if any
        /// <summary>
        /// Read from luminosity, 1 when absent.
        /// </summary>
        public double  Luminosity;            // that star's own figure
        public Color   Colour = Color.white;
        public string  Feeds;                 // the star this one feeds, if any
        /// <summary>
        /// Partner, Found, Said and the search times are not set by loading; they start at their
        /// defaults.
        /// </summary>
        public CelestialBody Partner;
        public float   NextPartnerSearch;
        public GlowStyle Glow;                // the colour and pattern of this one's envelope
        public bool    Said;
        public bool    Shaded;                // the shading is on for this star's surface
        public CelestialBody Found;
        public float NextSearch;
    }

    // a black hole's bright rim, bound to the throat it borders
    internal class GateLook
    {
        public string  Body;
        /// <summary>
        /// SkyGate works both out from the hole's gravity, and the lens also from its mesh scale.
        /// </summary>
        public double  Throat;                // the throat's size
        public double  Lens;                  // where the lens closes
        public Color   Colour = Color.white;
        /// <summary>
        /// From GlowStyles.SeedOf on the body name.
        /// </summary>
        public int     Seed;
        public CelestialBody Found;
        public float NextSearch;
        public bool  Said;
    }

    internal class SmallJet
    {
        public string Body;
        public double Radii;
        public Vector3d Normal, Across;
        public CelestialBody Found;
        public SkyShapes Shapes;
        public float NextSearch;
    }

    // a star whose ring is followed
    internal class DarkDisk
    {
        public string Body;                   // the star whose ring is to be followed
        public Component Lit;
    }
}
