/*
 * Runs the game through the host to check several far-space behaviours. A packed craft sent far
 * away under the orbit cheat must pull the floating origin onto itself. Image smoothing must reset
 * only after a long origin jump. Star choice, lighting seen by other add-ons, the home-switch
 * message, angle wrapping and the sign of the solar day must come out as expected. Every test
 * reaches the booted game at the main menu through Started.AtMainMenu. The tests that change the
 * orbit cheat or Kerbin's rotation put those values back in finally blocks.
 */
using System;
using System.Linq;
using Host;
using Kopernicus.Components;
using Kopernicus.RuntimeUtility;
using UnityEngine;
using Xunit;

namespace ValriNex.Tests
{
    /// <summary>The helpers FarSpace hooks, run through the game as the host plays it.</summary>
    public class FarSpaceTests
    {
        /// <summary>
        /// Looked up by name on each access, so a test always gets the body the booted game
        /// currently holds.
        /// </summary>
        static CelestialBody Haven => FlightGlobals.GetBodyByName("PHA_Haven");

        /// <summary>
        /// Boots to the main menu if needed, then places a new craft 100000 above the given body
        /// and makes it the flown craft. The craft is returned so tests can move or inspect it.
        /// </summary>
        static Vessel FlyingAt(CelestialBody body)
        {
            Started.AtMainMenu();
            Vessel craft = World.Craft("Test craft", body, 100000);
            Game.Fly(craft);
            return craft;
        }

        [Fact]
        public void ArrivalFarAwayWithTheOrbitCheatMovesTheOriginOntoTheCraft()
        {
            Vessel craft = FlyingAt(World.Kerbin);
            try
            {
                // One assignment sets both flags to true. overrideOrbit is static and shared by
                // every test, which is why the finally below clears it.
                FlightGlobals.overrideOrbit = craft.packed = true;
                Game.MoveCraft(craft, Haven, 400000);
                // A world position under 1e6 from the origin shows the origin was shifted onto the
                // craft. The later check above 1e17 shows it stayed far away.
                Assert.True(craft.GetWorldPos3D().magnitude < 1e6);
                // An unpacked craft is the game's own business: the origin stays.
                craft.packed = false;
                Game.MoveCraft(craft, World.Kerbin, 100000);
                Assert.True(craft.GetWorldPos3D().magnitude > 1e17);
            }
            finally { FlightGlobals.overrideOrbit = false; }
        }

        [Fact]
        public void OnlyALongOriginShiftResetsTheImageSmoothing()
        {
            FlyingAt(World.Kerbin);
            // Any jump of the flight's own start is seen to first.
            Game.Frame();
            var smoothing = Game.ScaledCam.GetComponent<Scatterer.TemporalAntiAliasing>();
            // Seeds non-reset values, so a reset is seen as previousCameraFrame going to -1 and
            // firstFrame going back to true.
            smoothing.previousCameraFrame = 40;
            smoothing.firstFrame = false;
            // A shift of 1e13 leaves the smoothing untouched, while the 2e14 shift below resets
            // it. The point where a shift counts as long lies somewhere between these two lengths.
            FloatingOrigin.SetOffset(new Vector3d(1e13, 0, 0));
            Game.Frame();
            Assert.Equal(40, smoothing.previousCameraFrame);
            FloatingOrigin.SetOffset(new Vector3d(0, 2e14, 0));
            Game.Frame();
            Assert.Equal(-1, smoothing.previousCameraFrame);
            Assert.True(smoothing.firstFrame);
        }

        [Fact]
        public void TheVisitedWorldsStarTakesChargeInsideTheSystemOnly()
        {
            var switcher = UnityEngine.Object.FindObjectOfType<StarLightSwitcher>();
            FlyingAt(Haven);
            Game.Frame();
            // At Haven, Haven's star PHA_Alpha becomes the current sun and the switcher is off.
            // Back at Kerbin the switcher is enabled again.
            Assert.Equal("PHA_Alpha", KopernicusStar.Current.sun.bodyName);
            Assert.False(switcher.enabled);
            FlyingAt(World.Kerbin);
            Game.Frame();
            Assert.True(switcher.enabled);
        }

        [Fact]
        public void OtherAddOnsLightOurWorldFromItsStarAndKerbinFromKerbol()
        {
            FlyingAt(Haven);
            Game.Frame();
            CelestialBody alpha = FlightGlobals.GetBodyByName("PHA_Alpha");
            // The unit vector from Haven towards Alpha. The direction that other add-ons read must
            // match it within 1e-4.
            Vector3 toStar = ((Vector3)(alpha.position - Haven.position)).normalized;
            Assert.True((World.Air.getDirectionToMainSun() - toStar).magnitude < 1e-4);
            World.Ring.Update();
            // A ratio of 1 to four places means the ring material's sun position carries the full
            // Haven-to-Alpha distance, not only its direction.
            Assert.Equal(1, ((Vector3)World.Ring.ringMr.sharedMaterial.GetVector("sunPosRelativeToPlanet")).magnitude / (alpha.position - Haven.position).magnitude, 4);
            // Applying the clouds for each body must pick that body's own star light: Alpha's for
            // Haven and Kerbol's for Kerbin.
            World.ThickClouds.Apply(Haven);
            Assert.Same(alpha.GetComponent<Light>(), World.ThickClouds.sunlight);
            World.ThickClouds.Apply(World.Kerbin);
            Assert.Same(World.Kerbol.GetComponent<Light>(), World.ThickClouds.sunlight);
        }

        [Fact]
        public void HomeSwitchThatDidNotTakeIsSaidAtTheSpaceCenter()
        {
            Started.AtMainMenu();
            Game.LoadScene(GameScenes.SPACECENTER);
            // Six frames pass before looking, so a message shown on any of the first frames at the
            // space center is caught. The message follows from the HomeSwitch value that
            // Started.AtMainMenu sets.
            for (int i = 0; i < 6; i++) Game.Frame();
            Assert.Contains(ScreenMessages.Shown, m => m.StartsWith("Phoenix A: HomeSwitch = PHA_Haven has not moved the Space Center: home is Kerbin"));
        }

        [Fact]
        public void HugeAnglesAreWrappedQuickly()
        {
            Started.AtMainMenu();
            double turn = 2 * Math.PI;
            // The expected value is C#'s floating remainder of 1e15 by 2π, compared to six places.
            // The 0.5 check below shows that a small angle comes back unchanged.
            Assert.Equal(1e15 % turn, UtilMath.ClampRadians(1e15), 6);
            double back = UtilMath.ClampRadiansPI(-1e15);
            Assert.InRange(back, -Math.PI, Math.PI);
            Assert.Equal(0.5, UtilMath.ClampRadians(0.5));
        }

        [Fact]
        public void StockSeesKerbolsOwnSystemAndForwardDaysOnOurWorlds()
        {
            Started.AtMainMenu();
            Assert.Equal(3e10, FinePrint.Utilities.CelestialUtilities.GetSolarExtents(), 0);
            double kerbinTurn = World.Kerbin.rotationPeriod;
            try
            {
                // A negative rotation period is set on both bodies. Afterwards Haven's solar day
                // must stay positive while Kerbin's turns negative. The finally restores only
                // Kerbin's period and recomputes it.
                Haven.rotationPeriod = World.Kerbin.rotationPeriod = -30000;
                Haven.CBUpdate();
                World.Kerbin.CBUpdate();
                Assert.True(Haven.solarDayLength > 0);
                Assert.True(World.Kerbin.solarDayLength < 0);
            }
            finally { World.Kerbin.rotationPeriod = kerbinTurn; World.Kerbin.CBUpdate(); }
        }
    }
}
