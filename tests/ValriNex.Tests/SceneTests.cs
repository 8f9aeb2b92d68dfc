/*
 * Drives the sky through scene loads, key presses and craft moves. Results are read from the
 * on-screen messages and from Game.DrawnLayers. GateWatch is also checked on its own, with no game
 * running.
 */
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace ValriNex.Tests
{
    /// <summary>SkyRenderer.Update's jobs: the debug key, scenes without sky, and the gate transit.</summary>
    public class SceneTests
    {
        /// <summary>
        /// Boots, loads the space center and fixes the eye 3e6 above Kerbin's centre. One frame
        /// then runs so the sky layers exist before a test looks.
        /// </summary>
        static void AtSpaceCenter()
        {
            Started.AtMainMenu();
            Game.LoadScene(GameScenes.SPACECENTER);
            Game.Eye = () => World.Kerbin.position + new Vector3d(0, 3e6, 0);
            Game.Frame();
        }

        /// <summary>
        /// F10 with right control and left shift. The latest message is returned, so callers rely
        /// on each press showing one.
        /// </summary>
        static string PressDebugKey()
        {
            Game.Press(KeyCode.F10, KeyCode.RightControl, KeyCode.LeftShift);
            Game.Frame();
            return ScreenMessages.Shown.Last();
        }

        [Fact]
        public void DebugKeyStepsThroughTheModesAndWrapsBack()
        {
            AtSpaceCenter();
            Assert.Equal("ValriNex shows: nothing (all ValriNex drawing off)", PressDebugKey());
            Assert.Empty(Game.DrawnLayers());
            // With the first press and the one below, nine presses in all bring the display back
            // to everything.
            for (int i = 0; i < 7; i++) PressDebugKey();
            Assert.Equal("ValriNex shows: everything", PressDebugKey());
            Assert.NotEmpty(Game.DrawnLayers());
        }

        [Fact]
        public void DebugKeyWantsControlAndShift()
        {
            AtSpaceCenter();
            int shown = ScreenMessages.Shown.Count;
            // Without control held, the press must add no message.
            Game.Press(KeyCode.F10, KeyCode.LeftShift);
            Game.Frame();
            Assert.Equal(shown, ScreenMessages.Shown.Count);
        }

        [Fact]
        public void SceneWithoutSkyHidesEverythingUntilBackInASkyScene()
        {
            AtSpaceCenter();
            Assert.NotEmpty(Game.DrawnLayers());
            // The editor draws nothing. The tracking station draws again, which shows that the
            // hiding is undone.
            Game.LoadScene(GameScenes.EDITOR);
            Game.Frame();
            Assert.Empty(Game.DrawnLayers());
            Game.LoadScene(GameScenes.TRACKSTATION);
            Game.Frame();
            Assert.NotEmpty(Game.DrawnLayers());
        }

        [Fact]
        public void CraftPassingThroughAGateDrawsTheTransitFlare()
        {
            Started.AtMainMenu();
            Vessel craft = World.Craft("Gate Runner", World.Kerbin, 100000);
            Game.Fly(craft);
            // At 5000 above GateK no flare is drawn. After the move to GateP, two frames later the
            // flare layer must be present.
            Game.MoveCraft(craft, FlightGlobals.GetBodyByName("PHA_GateK"), 5000);
            Game.Frame();
            Assert.DoesNotContain(Game.DrawnLayers(), l => l.Key == "ValriNex gate transit");
            Game.MoveCraft(craft, FlightGlobals.GetBodyByName("PHA_GateP"), 5000);
            Game.Frame();
            Game.Frame();
            Assert.Contains(Game.DrawnLayers(), l => l.Key == "ValriNex gate transit");
        }

        [Fact]
        public void GateWatchCountsOnlyTheSameCraftChangingGateWithinAMoment()
        {
            // Seen takes a craft, a gate and a time. Going from K at 10 to P at 12 counts. A null
            // sighting at 11 does not clear K. Seeing P again, or K at 16 (3.5 to 4 seconds after
            // P), does not count. Craft b has no earlier gate.
            var watch = new GateWatch();
            Assert.False(watch.Seen("a", "K", 10));
            Assert.False(watch.Seen("a", null, 11));
            Assert.True(watch.Seen("a", "P", 12));
            Assert.False(watch.Seen("a", "P", 12.5));
            Assert.False(watch.Seen("a", "K", 16));
            Assert.False(watch.Seen("b", "P", 16.5));
        }
    }
}
