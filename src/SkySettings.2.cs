using System.Collections.Generic;
using UnityEngine;

namespace ValriNex
{
    /// <summary>
    /// The VALRINEX node: which body carries the bundle, which stand-in to draw beneath
    /// it, how large the jets are, and how bright each part is drawn.
    /// </summary>
    internal class SkySettings
    {
        public string Body = "PhoenixA";
        public string StandIn = "auto";
        /// <summary>
        /// The decorator prefabs, drawn where their objects are.
        /// </summary>
        public string Decorator = "auto";
        /// <summary>
        /// These fields have no defaults here; Load gives them theirs, so a SkySettings made any
        /// other way starts at zero.
        /// </summary>
        public double HorizonRadius, VirtualDistance;
        public double NorthJet, SouthJet;
        public double GalaxyRadius, FilamentLength;
        public readonly List<SmallJet> SmallJets = new List<SmallJet>();
        public double Opening, Wobble;
        public float JetLight = 1f, LobeLight = 1f, GalaxyLight = 1f, CoreLight = 1f;
        public float StarLight = 1f, CoronaLight = 1f, FlareLight = 1f, FieldLight = 1f;
        public bool DimKerbol = true;
        public double KerbolFadeStart, KerbolFadeEnd;

        /// <summary>
        /// Each star body drawn as its packaged look (a PHOENIX_STAR cfg node): its look,
        /// its glare kind, its colour and its luminosity against the mod's.
        /// </summary>
        public readonly List<StarLook> Stars = new List<StarLook>();

        /// <summary>
        /// The settings that decide what the sky's shapes look like.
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

        /// <summary>
        /// The packaged look of each star body (a PHOENIX_STAR node): its look, its glare kind,
        /// its colour and its luminosity, which is relative to the mod's own star.
        /// </summary>
        private static void LoadStars(SkySettings s)
        {
            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("PHOENIX_STAR"))
            {
                // A star without a body or a colour is skipped. Without look or corona it keeps
                // "star" and "blue", and without luminosity it gets 1.
                if (!n.HasValue("body") || !n.HasValue("colour"))
                {
                    continue;
                }
                StarLook star = new StarLook();
                star.Body = n.GetValue("body").Trim();
                if (n.HasValue("look")) star.Look = n.GetValue("look").Trim().ToLowerInvariant();
                if (n.HasValue("corona")) star.Kind = n.GetValue("corona").Trim().ToLowerInvariant();
                star.Luminosity = Number(n, "luminosity", 1);
                // Only "r,g,b" with at least three parts is read: fewer gives white, and extra
                // parts are ignored. A part that fails to parse becomes 0, not 1, because TryParse
                // clears its output on failure. The invariant culture keeps the decimal point a
                // dot in any locale.
                string[] cc = n.GetValue("colour").Split(',');
                float r = 1, g = 1, b = 1;
                if (cc.Length >= 3)
                {
                    float.TryParse(cc[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out r);
                    float.TryParse(cc[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out g);
                    float.TryParse(cc[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out b);
                }
                star.Colour = new Color(r, g, b);
                star.Glow = GlowStyles.For(star.Kind, star.Body);
                s.Stars.Add(star);
            }
        }

        public static SkySettings Load()
        {
            ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("VALRINEX");
            // Without a VALRINEX node there are no settings and the caller gets null. With
            // several such nodes, only the first is read.
            if (nodes == null || nodes.Length == 0)
            {
                return null;
            }
            ConfigNode n = nodes[0];
            SkySettings s = new SkySettings();
            // The body name keeps its case as written, while standIn and decorator are
            // lower-cased.
            if (n.HasValue("body")) s.Body = n.GetValue("body").Trim();
            if (n.HasValue("standIn")) s.StandIn = n.GetValue("standIn").Trim().ToLowerInvariant();
            s.HorizonRadius = Length(n, "horizonRadius", 2.954e13);
            s.VirtualDistance = Length(n, "virtualDistance", 3e20);
            s.NorthJet = Length(n, "northJetLength", 4.011e19);
            s.SouthJet = Length(n, "southJetLength", 6.171e19);
            s.GalaxyRadius = Length(n, "galaxyRadius", 1.697e20);
            s.FilamentLength = Length(n, "filamentLength", 9e19);
            if (n.HasValue("decorator")) s.Decorator = n.GetValue("decorator").Trim().ToLowerInvariant();
            s.Opening = Number(n, "jetOpening", 0.018);
            s.Wobble = Number(n, "jetWobble", 0.035);
            s.JetLight = (float)Number(n, "jetBrightness", 1);
            s.LobeLight = (float)Number(n, "lobeBrightness", 1);
            s.GalaxyLight = (float)Number(n, "galaxyBrightness", 1);
            s.CoreLight = (float)Number(n, "coreBrightness", 1);
            s.StarLight = (float)Number(n, "starBrightness", 1);
            s.CoronaLight = (float)Number(n, "coronaBrightness", 1);
            s.FlareLight = (float)Number(n, "flareBrightness", 1);
            s.FieldLight = (float)Number(n, "fieldBrightness", 1);
            if (n.HasValue("dimDistantKerbol"))
            {
                // Anything other than "false", after trimming and lower-casing, counts as true, so
                // "no" or "0" leave the dimming on.
                s.DimKerbol = n.GetValue("dimDistantKerbol").Trim().ToLowerInvariant() != "false";
            }
            s.KerbolFadeStart = Length(n, "kerbolFadeStart", 2e12);
            s.KerbolFadeEnd = Length(n, "kerbolFadeEnd", 5e13);
            foreach (ConfigNode sj in n.GetNodes("SMALL_JET"))
            {
                // A SMALL_JET without a body is skipped; its length defaults to 450.
                if (!sj.HasValue("body"))
                {
                    continue;
                }
                s.SmallJets.Add(new SmallJet
                {
                    Body = sj.GetValue("body").Trim(),
                    Radii = Length(sj, "length", 450)
                });
            }
            // PHOENIX_STAR nodes are read from the whole game database, not from inside
            // VALRINEX, and only when a VALRINEX node exists.
            LoadStars(s);
            return s;
        }

        private static double Number(ConfigNode n, string key, double fallback)
        {
            return SkyMath.Setting(n.HasValue(key) ? n.GetValue(key) : null, fallback, false);
        }

        private static double Length(ConfigNode n, string key, double fallback)
        {
            return SkyMath.Setting(n.HasValue(key) ? n.GetValue(key) : null, fallback, true);
        }
    }

    /// <summary>
    /// A small jet carried by another body (a SMALL_JET node), with its length.
    /// </summary>
    internal class SmallJet
    {
        public string Body;
        public double Radii;
        public Vector3d Normal;
        public Vector3d Across;
        public CelestialBody Found;
        public SkyShapes Shapes;
        public float NextSearch;
    }

    /// <summary>
    /// A star body drawn as its packaged look: its look, its glare kind, its colour and
    /// its luminosity against the mod's.
    /// </summary>
    internal class StarLook
    {
        public string Body;
        public string Look = "star";
        public string Kind = "blue";
        public Color Colour = Color.white;
        public GlowStyle Glow;
        public bool Said;
        public double Luminosity;
        public CelestialBody Found;
        public float NextSearch;
    }
}
