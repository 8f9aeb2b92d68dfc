/*
 * Scales the power of the pack's stars by how a chosen orbit compares with the one Kopernicus
 * counts from, reading and writing Kopernicus's fields through reflection. Hook finds those fields
 * and runs AsFromKerbin after Kopernicus counts its home orbit, and LikeKopernicus after the game
 * counts its own solar values. AsFromKerbin writes the chosen orbit into Kopernicus where home is
 * one of the pack's worlds. It then works out a factor that Apply and Scale multiply into each of
 * the pack's stars, always starting from the power first found. Keep retries at most once a second
 * until home is counted and the stars are reached in the current scene. Unmoved leaves a Warning
 * that Say posts once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValriNex
{
    /// <summary>
    /// Every star's strength as the pack made it, with home moved to one of
    /// this pack's worlds. Kopernicus counts the stars' strength from home's
    /// own orbit, so here it is counted from Kerbin's orbit instead, and the
    /// stars that light this pack's worlds are scaled to match. This class
    /// also warns when another mod's home switch is on as well.
    /// </summary>
    internal static class HomeLight
    {
        /// <summary>
        /// Reflected Kopernicus fields: reference is the static home orbit, stars the static star
        /// list, shifter each star's light shifter, power each shifter's luminosity, panels the
        /// static solar-panel count (null when missing or not a double), and gameCount the game's
        /// own luminosity field.
        /// </summary>
        static FieldInfo reference, panels, stars, shifter, power, gameCount;
        /// <summary>
        /// Set once AsFromKerbin has found home and two positive orbits; from then on Keep calls
        /// Apply instead of counting again.
        /// </summary>
        static bool counted;
        static float nextTry;
        static bool warnedPanels;

        // Each star's power as it was found before the first scaling.
        static readonly Dictionary<object, double> made = new Dictionary<object, double>();
        /// <summary>
        /// factor is the one last worked out (the square of the ratio of orbits) and told is the
        /// factor last logged; both start at 1, so an unchanged sky logs nothing.
        /// </summary>
        static double factor = 1, told = 1;
        static string countedFrom = "";
        static bool scaledAll = true;
        static GameScenes scaledIn;

        public static void Hook()
        {
            Patches.Fit("with home on another world than Kerbin, stars may shine with another strength", () =>
            {
                var star = Patches.Class("Kopernicus.Components.KopernicusStar");
                var runtimeUtility = Patches.Class("Kopernicus.RuntimeUtility.RuntimeUtility");
                var lightShifter = Patches.Class("Kopernicus.Components.LightShifter");
                if (star == null || runtimeUtility == null || lightShifter == null)
                    throw new Exception("this Kopernicus keeps its stars another way");
                reference = Patches.Field(star, "HomeBodySMA", typeof(double));
                stars = Patches.Field(star, "Stars", typeof(IList));
                shifter = Patches.Field(star, "shifter", lightShifter);
                power = Patches.Field(lightShifter, "solarLuminosity", typeof(double));
                panels = lightShifter.GetField("SolarIntensityAtHomeMultiplier", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (panels != null && panels.FieldType != typeof(double)) panels = null;
                Patches.After(Patches.Method(runtimeUtility, "CalculateHomeBodySMA", 0), typeof(HomeLight), "AsFromKerbin");
                AsFromKerbin();
            });
            // The game's count is only corrected when the Kopernicus home orbit field was found.
            if (reference != null)
            Patches.Fit("with home out here, the game's own count of the stars' strength is far off for a moment as a flight starts", () =>
            {
                gameCount = Patches.Field(typeof(PhysicsGlobals), "solarLuminosity", typeof(double));
                Patches.After(Patches.Method(typeof(PhysicsGlobals), "CalculateValues", 0), typeof(HomeLight), "LikeKopernicus");
            });
            Unmoved();
        }

        // The game's own count of the stars' strength, put right from the
        // orbit Kopernicus counts from, where home is one of this pack's worlds.
        static void LikeKopernicus()
        {
            double orbit = (double)reference.GetValue(null);
            CelestialBody home = FlightGlobals.GetHomeBody();
            // !(orbit > 0) also turns away NaN, and nothing is written unless home is one of the
            // pack's worlds.
            if (!(orbit > 0) || PhysicsGlobals.Instance == null || home == null || !Worlds.Ours(home)) return;
            // The luminosity that gives SolarLuminosityAtHome at the orbit Kopernicus now holds,
            // as 4·pi·orbit²·flux: an orbit of 1e10 m and a flux of 1360 give about 1.709e24.
            double right = Math.Pow(orbit, 2) * 4 * Math.PI * PhysicsGlobals.SolarLuminosityAtHome;
            // Written through the reflected field on the instance, and only when it differs.
            if (PhysicsGlobals.SolarLuminosity != right) gameCount.SetValue(PhysicsGlobals.Instance, right);
        }

        // Tried once a second: until home has been counted, and again in
        // every scene where not all of the stars have been scaled.
        public static void Keep()
        {
            // Nothing runs before Hook has found reference, nor more than once a second in real
            // time.
            if (reference == null || Time.realtimeSinceStartup < nextTry) return;
            if (counted && scaledAll && HighLogic.LoadedScene == scaledIn) return;
            nextTry = Time.realtimeSinceStartup + 1;
            if (!counted) AsFromKerbin(); else Apply();
        }

        static void Apply()
        {
            scaledIn = HighLogic.LoadedScene;
            // With factor at 1 and no power kept, there is nothing to scale and Scale is not called.
            // With factor at 1 and power kept, Scale(1) puts each star back at its first power.
            // Otherwise the stars count as reached only if Scale touched one.
            scaledAll = factor == 1 && made.Count == 0 || Scale(factor) || factor == 1;
            if (scaledAll && factor != told)
            {
                Debug.Log("[ValriNex] " + countedFrom + ": this pack's stars are scaled by " + factor.ToString("G4") + " to shine as they were made");
                told = factor;
            }
        }

        // Kopernicus counts its stars from home's own orbit. Where home is one
        // of this pack's worlds, Kerbin's orbit is put in its place (and in the
        // solar panels' count); the stars are then scaled by the square of the
        // ratio between Kerbin's orbit and the one counted from.
        static void AsFromKerbin()
        {
            CelestialBody home = FlightGlobals.GetHomeBody();
            double orbit = MadeFor();
            double said = (double)reference.GetValue(null);
            // Any missing value leaves counted false, so Keep tries again a second later.
            if (home == null || !(orbit > 0) || !(said > 0)) return;
            counted = true;
            if (Worlds.Ours(home))
            {
                if (said != orbit)
                {
                    reference.SetValue(null, orbit);
                    Debug.Log("[ValriNex] home is " + home.bodyName + ": every star keeps the strength it was made with, counted from Kerbin's orbit (" + orbit.ToString("0") + " m, not " + said.ToString("0") + " m)");
                }
                // With home one of the pack's worlds, the orbit counted from becomes the chosen
                // one, so factor comes to 1 below and any earlier scaling is undone.
                said = orbit;
                // The solar panels are counted from 4 * pi * SMA * SMA: from
                // Kerbin's orbit too.
                double right = Math.Pow(orbit, 2) * 4 * Math.PI;
                // With no panels field, given equals right, so the write is skipped and the else
                // branch warns once instead.
                double given = panels == null ? right : (double)panels.GetValue (null);
                if (given != right)
                {
                    panels.SetValue (null, right);
                    // The old count is turned back into the orbit it stood for: 4·pi·(7e9)² logs
                    // 7000000000 m. A zero count is overwritten without a log.
                    if (given != 0) Debug.Log ("[ValriNex] the solar panels counted from " + Math.Sqrt (given / (4 * Math.PI)).ToString ("0") + " m: now from Kerbin's orbit too");
                }
                else
                    if (panels == null && !warnedPanels)
                {
                    warnedPanels = true;
                    Debug.LogWarning("[ValriNex] this Kopernicus keeps the solar panels' count another way: with home on " + home.bodyName + ", crafts with solar panels may take the wrong light");
                }
            }
            // The square of the ratio: a chosen orbit of 1.2e10 m against 6e9 m held by Kopernicus
            // gives 4, so the pack's stars shine at four times their first power.
            factor = orbit / said * (orbit / said);
            if (Math.Abs(factor - 1) < 0.000001) factor = 1;
            countedFrom = "home is " + home.bodyName + ", counted from " + said.ToString("0") + " m";
            Apply();
        }

        /// <summary>
        /// Reads each yardstick world's orbit by name (0 where missing) and lets SkyMath.Stretched
        /// compare them with their expected orbits. A positive result scales a fixed length;
        /// otherwise the orbit comes from FromStar, which gives 0 if Kerbin is missing too.
        /// </summary>
        static double MadeFor()
        {
            var orbits = new double[SkyMath.Yardsticks.Length];
            for (int i = 0; i < orbits.Length; i++)
            {
                CelestialBody body = FlightGlobals.GetBodyByName(SkyMath.Yardsticks[i]);
                orbits[i] = body != null && body.orbit != null ? body.orbit.semiMajorAxis : 0;
            }
            double stretched = SkyMath.Stretched(orbits, SkyMath.YardstickOrbits);
            // None of the yardstick worlds found: counted from the star that
            // Kerbin hangs on.
            return stretched > 0 ? 1.3599840256e+10 * stretched : FromStar(FlightGlobals.GetBodyByName("Kerbin"));
        }

        // The orbit of the body that hangs on one of the pack's stars
        // (walking up its own chain of parent bodies).
        static double FromStar(CelestialBody b)
        {
            // Climbs at most eight steps up the parent chain and returns the orbit of the first
            // body whose parent is a listed star. A moon of a planet gives the planet's orbit on
            // the second step; the result is 0 when the chain ends or nothing matches.
            var list = stars.GetValue(null) as IList;
            if (b == null || list == null) return 0;
            for (int step = 0; step < 8 && b.orbit != null && b.referenceBody != null; step++, b = b.referenceBody)
                foreach (object raw in list)
                {
                    var sun = raw as Sun;
                    if (sun != null && sun.sun == b.referenceBody)
                        return b.orbit.semiMajorAxis;
                }
            return 0;
        }

        // The stars that light this pack's worlds are scaled from the power
        // they were found with.
        static bool Scale(double by)
        {
            if (!(stars.GetValue(null) is IList list)) return false;
            bool any = false;
            foreach (object s in list)
            {
                var sun = s as Sun;
                // Only stars whose own body is one of the pack's worlds are touched; all others
                // keep whatever power they have.
                object lightShifter = sun == null || sun.sun == null || !Worlds.Ours(sun.sun) ? null : shifter.GetValue(s);
                if (lightShifter != null)
                {
                    double was;
                    // The power first found is kept per star, so scaling never compounds: a star
                    // found at 2 and scaled by 4 gives 8, and a later factor of 1 gives 2 again.
                    if (!made.TryGetValue(s, out was)) made[s] = was = (double)power.GetValue(lightShifter);
                    power.SetValue(lightShifter, was * by);
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Set by Warn and cleared by Say once posted, so each warning shows once.
        /// </summary>
        public static string Warning { get; private set; }

        public static void Say()
        {
            if (Warning == null || ScreenMessages.Instance == null) return;
            ScreenMessages.PostScreenMessage(Warning, 20, ScreenMessageStyle.UPPER_LEFT);
            Warning = null;
        }

        // A warning when the home switch asked for has not moved the Space
        // Center, or when another mod's home switch is on as well.
        static void Unmoved()
        {
            try
            {
                CelestialBody home = FlightGlobals.GetHomeBody();
                var saved = GameDatabase.Instance.GetConfigNodes("PHOENIX_HOME");
                // Only the first PHOENIX_HOME node's HomeSwitch counts; a switch that is off, or
                // an unknown home, means no warning.
                string asked = saved.Length == 0 ? "" : (saved[0].GetValue("HomeSwitch") ?? "").Trim();
                if (home == null || SkyMath.SwitchOff(asked)) return;
                var theirs = new List<string>();
                foreach (UrlDir.UrlConfig pack in GameDatabase.Instance.root.AllConfigs)
                {
                    TheirSwitch(pack.config, theirs);
                    foreach (ConfigNode node in pack.config.GetNodes()) TheirSwitch(node, theirs);
                }
                // With home not on the pack's worlds, the switch asked for did not take; the
                // warning blames the other switches if any were found.
                if (!Worlds.Ours(home))
                {
                    if (theirs.Count > 0)
                        Warn("HomeSwitch = " + asked + " has not moved the Space Center: another mod's home switch has put it on " + Shown(home) + " (" + string.Join(", ", theirs.ToArray()) + "). Use one home switch at a time: set this one to False, or turn the other off");
                    else Warn("HomeSwitch = " + asked + " has not moved the Space Center: home is " + Shown(home) + ". Use one of the nine names in GameData/PhoenixA/HomeSwitch.cfg");
                }
                else
                {
                    // Other claimants are bodies flagged as home world, Kopernicus Body nodes with
                    // a SpaceCenter other than home, and the other mods' switches found.
                    var claimants = new List<string> ();
                    foreach (CelestialBody body in FlightGlobals.Bodies)
                        if (body != null && body != home && body.isHomeWorld) claimants.Add (body.bodyName);
                    foreach (ConfigNode kopernicus in GameDatabase.Instance.GetConfigNodes ("Kopernicus"))
                        foreach (ConfigNode body in kopernicus.GetNodes ("Body"))
                        {
                            string name = body.GetValue ("name");
                            if (name != null && name != home.bodyName && body.HasNode ("SpaceCenter") && !claimants.Contains (name))
                                claimants.Add (name);
                        }
                    foreach (string said in theirs)
                        if (!claimants.Contains(said)) claimants.Add(said);
                    if (claimants.Count > 0)
                        Warn("the Space Center is on " + Shown(home) + ", but another mod's home switch is on as well (" + string.Join(", ", claimants.ToArray()) + "). Turn one of them off, then start a new game");
                }
            }
            catch (Exception oops) { Debug.LogWarning("[ValriNex] could not read the home switch: " + oops.Message); }
        }

        // Another mod's own home switch: on whenever it is not switched off,
        // and either its enabled flag says True or, without such a flag, it
        // names a world.
        static void TheirSwitch(ConfigNode node, List<string> found)
        {
            // Our own node is skipped, so only other mods' switches are listed.
            if (node == null || node.name == "PHOENIX_HOME") return;
            string asked = (node.GetValue("HomeSwitch") ?? "").Trim();
            if (SkyMath.SwitchOff(asked)) return;
            string enabled = node.GetValue("HomeSwitchEnabled");
            // With an enabled flag, only True (in any case) counts; without one, the switch must
            // name a body exactly.
            if (!(enabled != null ? enabled.Trim().Equals("True", StringComparison.OrdinalIgnoreCase) : AWorld(asked))) return;
            // A trailing Settings is cut to give the mod's name: FooSettings gives Foo, while a
            // node named just Settings keeps its name.
            string pack = node.name.EndsWith("Settings") && node.name.Length > 8 ? node.name.Substring(0, node.name.Length - 8) : node.name;
            string said = pack + "'s HomeSwitch = " + asked;
            if (!found.Contains(said)) found.Add(said);
        }

        static bool AWorld(string name)
        {
            foreach (CelestialBody body in FlightGlobals.Bodies)
                if (body != null && string.Equals(body.bodyName, name, StringComparison.Ordinal)) return true;
            return false;
        }

        // A world's name for showing: its display name up to any '^'.
        static string Shown(CelestialBody b)
        {
            // Falls back to bodyName when there is no display name; Foo^N gives Foo.
            string shown = b.displayName ?? b.bodyName;
            int cut = shown.IndexOf('^');
            return cut < 0 ? shown : shown.Substring(0, cut);
        }

        static void Warn(string text)
        {
            Warning = "Phoenix A: " + text + ".";
            Debug.LogWarning("[ValriNex] " + Warning);
        }
    }
}
