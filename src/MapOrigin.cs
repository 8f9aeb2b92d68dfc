/*
 * Steadies the map view when its target lies 1e12 or more from the world origin. Each frame, at
 * the earliest timing stage, the code works in the tracking station or the flight map. It reads
 * the target's true and drawn positions and writes ScaledSpace's private total offset directly, so
 * the drawn position follows the true one. In the tracking station, once our worlds are involved,
 * the floating origin is first moved onto the target. A postfix on ScaledToLocalSpace rescales
 * positions read back from the map.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ValriNex
{
    // ScaledSpace is the scenery squashed to map size, moved by a total
    // offset the game keeps. With the map centred far from the origin, that
    // total is set here from the target itself, so the view holds still.
    internal static class MapOrigin
    {
        /// <summary>
        /// Targets nearer the origin than this are left to the game.
        /// </summary>
        private const double Far = 1e12;

        private static readonly FieldInfo Moved = typeof(ScaledSpace).GetField("totalOffset",
            BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// This becomes true once the tracking station has moved the origin and stays true until
        /// that scene is left, so the move goes on after switching to a world that isn't ours.
        /// </summary>
        private static bool away;

        public static void Hook()
        {
            Patches.Fit("maps of worlds far away may tremble", delegate
            {
                if (Moved == null || Moved.FieldType != typeof(Vector3d))
                    throw new Exception("this game keeps its map another way");
                TimingManager.UpdateAdd(TimingManager.TimingStage.ObscenelyEarly, EachFrame);
            });

            // positions read back from the map are brought in line with the total set here
            Patches.Fit("contract markers of worlds far away may not show on the map", delegate
            {
                Patches.After(Patches.Method(typeof(ScaledSpace), "ScaledToLocalSpace", 1), typeof(MapOrigin), "Exactly");
            });
        }

        private static void EachFrame()
        {
            bool station = HighLogic.LoadedScene == GameScenes.TRACKSTATION;
            if (!station) away = false;

            // the tracking station, or the map view in flight
            if (!(station || HighLogic.LoadedSceneIsFlight) || !MapView.MapIsEnabled || ScaledSpace.Instance == null) return;

            MapObject target = PlanetariumCamera.fetch == null ? null : PlanetariumCamera.fetch.target;
            if (target == null) return;

            CelestialBody body = target.celestialBody;
            if (body == null) body = target.vessel != null ? target.vessel.mainBody : target.GetReferenceBody();
            if (body == null || body.scaledBody == null) return;

            Vector3d center = body.position;
            Vector3d drawn  = body.scaledBody.transform.position;
            // For a vessel target, the vessel's own true and drawn positions replace its body's.
            if (target.vessel != null) { center = target.vessel.GetWorldPos3D(); drawn = target.transform.position; }

            if (double.IsNaN(center.sqrMagnitude) || center.magnitude < Far) return;   // nothing wrong, or not yet settled

            if (station)
            {
                // only once our worlds are involved: the origin is moved onto
                // the target and the offset worked out from zero
                if (!away && !Worlds.Ours(body) && !Worlds.Ours(FlightGlobals.GetHomeBody())) return;

                away = true;
                // The terrain shader offset is reset to match the shifted origin, and center
                // becomes zero because the target now sits at the origin.
                FloatingOrigin.SetOffset(center);
                FloatingOrigin.ResetTerrainShaderOffset();
                center = Vector3d.zero;
            }

            // Offset = true position in scaled units minus drawn position; in the tracking station
            // this comes to minus the drawn position.
            Moved.SetValue(null, (center * (double)ScaledSpace.InverseScaleFactor) - drawn);
        }

        // ScaledToLocalSpace's result, divided by the product of the scale and
        // its inverse, which in floating point need not come out as exactly one
        private static void Exactly(ref Vector3d __result)
        {
            // __result is Harmony's handle on the returned value, so assigning it replaces what
            // callers receive.
            __result = __result / ((double)ScaledSpace.ScaleFactor * ScaledSpace.InverseScaleFactor);
        }
    }
}
