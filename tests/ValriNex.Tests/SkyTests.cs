using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace ValriNex.Tests
{
    public class SkyTests
    {
        const float At = 1000f;

        static Vector3[] Layer(string name) =>
            Resources.FindObjectsOfTypeAll<MeshFilter>().Single(f => f.gameObject.name == name).sharedMesh.vertices;

        /// <summary>The sky as the loader makes it anew from the settings, drawn for one camera at a fixed time.</summary>
        static void SkyFromSettings()
        {
            Object.Destroy(Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == "ValriNex"));
            new GameObject("loader").AddComponent<ValriNexLoader>();
            Game.Frame();
            Game.Frame();
            Time.realtimeSinceStartup = At;
            Camera.onPreCull(Game.ScaledCam);
        }

        [Fact]
        public void PreCullDrawsTheHoleAndAStarFromTheSettings()
        {
            Started.AtMainMenu();
            Game.LoadScene(GameScenes.SPACECENTER);
            Game.Eye = () => World.Kerbin.position + new Vector3d(0, 3e6, 0);
            ConfigNode sky = GameDatabase.Instance.GetConfigNodes("VALRINEX")[0];
            string opening = sky.GetValue("jetOpening");
            try
            {
                SkyFromSettings();
                Vector3[] jets = Layer("ValriNex jet core");
                Assert.NotEmpty(jets);
                Assert.NotEmpty(Layer("ValriNex galaxy body"));
                Assert.NotEmpty(Layer("ValriNex stars"));

                sky.SetValue("jetOpening", "0.05");
                SkyFromSettings();
                Assert.NotEqual(jets, Layer("ValriNex jet core"));
            }
            finally
            {
                sky.SetValue("jetOpening", opening);
                SkyFromSettings();
            }
        }
    }
}
