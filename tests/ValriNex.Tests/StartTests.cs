using System.Linq;
using Host;
using UnityEngine;
using ValriNex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValriNex.Tests
{
    /// <summary>The game's start, as the host plays it: one world, booted once, at the main menu.</summary>
    public static class Started
    {
        public static void AtMainMenu()
        {
            Game.Boot();
            if (HighLogic.LoadedScene != GameScenes.LOADING) return;
            // The player has asked for home on one of the pack's worlds, which the host's game does not move.
            GameDatabase.Instance.GetConfigNodes("PHOENIX_HOME")[0].SetValue("HomeSwitch", "PHA_Haven");
            Game.LoadScene(GameScenes.MAINMENU);
            Game.Frame();
        }
    }

    public class StartTests
    {
        [Fact]
        public void LoaderLeavesOneSkyObjectCarryingTheRenderer()
        {
            Started.AtMainMenu();
            GameObject[] sky = Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == "ValriNex").ToArray();
            Assert.Single(sky);
            Assert.NotNull(sky[0].GetComponent<SkyRenderer>());
        }
    }
}
