/*
 * Ties lighting and heating to the right star while the world at hand is one of ours. Hook
 * resolves Kopernicus's star types and members by reflection; if any is missing, fitted stays
 * false and EachFrame does nothing. EachFrame takes the world from Here, turns Kopernicus's
 * switcher off inside our worlds and back on outside, and activates the switcher entry for that
 * world's star. Warm then reads the current Kopernicus star and lends it to the flight integrator.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace ValriNex
{
    // in the black hole's worlds the star in charge of the light is the one
    // that belongs to the world being visited; Kopernicus's own switcher is
    // held off there and left to itself everywhere else
    internal static class LocalSun
    {
        private static MonoBehaviour switcher;
        private static Type switcherType;
        private static FieldInfo choices;
        private static FieldInfo current;
        private static PropertyInfo bodyOf;
        private static MethodInfo choose;
        private static CelestialBody lent;          // the star handed to the flight integrator in stock's place
        private static bool fitted;
        private static float nextLook;              // the switcher is looked for again after this time

        public static void Hook()
        {
            fitted = Patches.Fit("worlds of the black hole may have the wrong star in charge", delegate
            {
                Type core  = Patches.Class("Kopernicus.Components.KopernicusStar");
                Type proxy = Patches.Class("Kopernicus.RuntimeUtility.StarComponent");
                switcherType = Patches.Class("Kopernicus.RuntimeUtility.StarLightSwitcher");
                if (core == null || proxy == null || switcherType == null) throw new Exception("another kind of Kopernicus");

                current  = Patches.Field(core,  "Current",  typeof(Sun));
                choices  = Patches.Field(switcherType, "stars", typeof(IList));
                choose   = Patches.Method(proxy, "SetAsActive", 0);
                bodyOf   = proxy.GetProperty("CelestialBody");
                if (bodyOf == null) throw new Exception("no CelestialBody in StarComponent");
            });
        }

        // the world to work out the light for: the one being visited, the
        // home world at the space centre, or the one the map is centred on
        public static CelestialBody Here()
        {
            // The result is null in flight with no active vessel, and in any scene other than
            // flight, space centre or tracking station.
            if (HighLogic.LoadedSceneIsFlight) return FlightGlobals.ActiveVessel == null ? null : FlightGlobals.ActiveVessel.mainBody;
            if (HighLogic.LoadedScene == GameScenes.SPACECENTER) return FlightGlobals.GetHomeBody();
            if (HighLogic.LoadedScene != GameScenes.TRACKSTATION)  return null;

            MapObject target = PlanetariumCamera.fetch == null ? null : PlanetariumCamera.fetch.target;
            if (target == null) return null;
            // A body target answers for itself, a vessel target gives the body it orbits, and
            // anything else falls back to its reference body.
            return target.celestialBody != null ? target.celestialBody
                 : target.vessel  != null       ? target.vessel.mainBody
                 :                                target.GetReferenceBody();
        }

        // called once a frame, before the star is asked for its direction -
        // choosing a star sets Kopernicus's sun, and the direction follows it
        public static void EachFrame(CelestialBody here)
        {
            if (!fitted) return;

            bool inBH = here != null && Worlds.Ours(here);

            if (switcher == null)
            {
                // The search runs only inside our worlds and at most once every five real seconds,
                // since FindObjectOfType scans the whole scene.
                if (!inBH || Time.realtimeSinceStartup < nextLook) return;
                nextLook = Time.realtimeSinceStartup + 5f;
                switcher = UnityEngine.Object.FindObjectOfType(switcherType) as MonoBehaviour;
                if (switcher == null) return;
            }

            // the switcher works only outside our worlds
            if (switcher.enabled == inBH) switcher.enabled = !inBH;
            if (!inBH) return;

            Sun wanted = Worlds.StarOf(here);
            Sun actual = current.GetValue(null) as Sun;
            if (wanted == null || actual == wanted) return;

            // The switcher's own entry for the star is made active, so Kopernicus updates its
            // current star itself; with no matching entry the current star stays.
            foreach (object choice in (IList)choices.GetValue(switcher))
                if (choice != null && ReferenceEquals(bodyOf.GetValue(choice, null), wanted.sun))
                { choose.Invoke(choice, null); return; }
        }

        // the star that warms a vessel: stock's, unless Kopernicus's current
        // star is one of ours. A world with an atmosphere outside that star's
        // system keeps stock's star, and is warmed only when our star is the nearer.
        public static bool Warm(CelestialBody world, Vector3d at)
        {
            CelestialBody stock  = Planetarium.fetch.Sun;
            CelestialBody answer = stock;

            // Any other choice of sun is left alone: only stock's star or a star lent here earlier
            // gets replaced.
            if (FlightIntegrator.sunBody != stock && FlightIntegrator.sunBody != lent) return true;

            Sun  chosen = fitted ? current.GetValue(null) as Sun : null;
            bool passes = true;
            // Example: a vessel at an atmospheric world outside the chosen star's system, 3e12
            // from that star and 5e12 from stock's, gives 9e24 <= 2.5e25, so passes is true while
            // stock's star stays assigned.
            if (chosen != null && chosen.sun != null && Worlds.Ours(chosen.sun))
            {
                if (!Throws(world, chosen.sun)) answer = chosen.sun;
                else passes = (chosen.sun.position - at).sqrMagnitude <= (stock.position - at).sqrMagnitude;
            }
            if (FlightIntegrator.sunBody != answer)
            {
                FlightIntegrator.sunBody = answer;
                // lent records the substituted star so that the next call still treats it as ours
                // to change; a return to stock's star clears it.
                lent = answer == stock ? null : answer;
            }
            // This is false only for an atmospheric world outside the chosen star's system whose
            // stock star is the nearer.
            return passes;
        }

        // a world with an atmosphere that does not orbit, however far up, the star
        private static bool Throws(CelestialBody world, CelestialBody sun)
        {
            if (world == null || world == sun || !world.atmosphere) return false;
            // The loop climbs parent by parent. It stops early at a body whose parent is the star,
            // meaning inside that system. Reaching a body with no orbit means the climb went past
            // the star.
            CelestialBody saw = world;
            while (saw.orbit != null && saw.orbit.referenceBody != null && saw.orbit.referenceBody != sun) saw = saw.orbit.referenceBody;
            return saw.orbit == null;
        }
    }
}
