/*
 * Hooks the game in two places: UtilMath's two radian clamps get their angle argument passed
 * through SkyMath.FewTurns, and crafts or the current body lying far from the floating origin get
 * the origin moved onto them. Each hook goes in through Patches.Fit with a message naming the
 * trouble it guards against.
 */
using UnityEngine;

namespace ValriNex
{
    // Keeps the game's angle wrapping to a few turns, so a huge angle near
    // Phoenix A cannot keep the map busy for hours.
    internal static class AngleGuard
    {
        public static void Hook()
        {
            Patches.Fit("the game may freeze for hours with the map open round Phoenix A", () =>
            {
                Patches.Before(Patches.Method(typeof(UtilMath), "ClampRadians", 1), typeof(AngleGuard), "FewTurns");
                Patches.Before(Patches.Method(typeof(UtilMath), "ClampRadiansPI", 1), typeof(AngleGuard), "FewTurns");
            });
        }

        /// <summary>
        /// The ref parameter stands for the hooked method's first argument, so assigning it changes
        /// the angle the clamp then works on.
        /// </summary>
        private static void FewTurns(ref double __0)
        {
            __0 = SkyMath.FewTurns(__0);
        }
    }

    // A craft moved far from its body (for instance with the cheat menu) is
    // brought back by moving the map origin onto it.
    internal static class Arrivals
    {
        // Anything nearer is already where it belongs and should be left alone.
        private const double Beside = 1e6;

        public static void Hook()
        {
            GameEvents.onVesselSOIChanged.Add(FarSpace.Here.Arrived);
            Patches.Fit("crafts moved far with the cheat menu may arrive on their side", () =>
                Patches.After(Patches.Method(typeof(FlightGlobals), "PrepForOrbitSet", 0), typeof(Arrivals), "BeforePlacing"));
        }

        // When the active, packed craft arrives at a body while its orbit is
        // being overridden and lies far away, move the origin onto it and
        // recompute its orbit from there.
        public static void Arrived(Vessel craft, CelestialBody world)
        {
            if (!FlightGlobals.overrideOrbit || craft == null || craft != FlightGlobals.ActiveVessel || !craft.packed) return;
            OrbitDriver driver = craft.orbitDriver;
            if (driver == null || driver.orbit == null || driver.orbit.referenceBody != world) return;

            // The body's position plus the driver's offset is where the craft now lies from the
            // origin; at 3e6 m the origin moves onto it, at 5e5 m nothing happens.
            Vector3d offset = world.position + driver.pos;
            // Any NaN component makes sqrMagnitude NaN, so a broken position is never used as an
            // offset.
            if (double.IsNaN(offset.sqrMagnitude) || offset.magnitude < Beside) return;

            FloatingOrigin.SetOffset(offset);
            FloatingOrigin.ResetTerrainShaderOffset();
            driver.updateFromParameters();
        }

        // The current body must be near the map origin. If it is far, step
        // the origin onto it.
        private static void BeforePlacing()
        {
            CelestialBody body = FlightGlobals.currentMainBody;
            if (body == null) return;
            // For example a body 2e10 m out becomes the origin, and one at 5e9 m is left where it
            // is.
            if (body.position.magnitude > 1e10)
                FloatingOrigin.SetOffset(body.position);
        }
    }
}
