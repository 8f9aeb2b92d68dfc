/*
 * Builds the sky afresh from its ConfigNode settings and reads the result back from the stub's
 * meshes and materials. Each test that edits a setting rebuilds the sky and compares. In a finally
 * block it then restores the setting and rebuilds again, so later tests see the sky as loaded.
 */
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace ValriNex.Tests
{
    public class SkyTests
    {
        /// <summary>
        /// A fixed real time, so two builds that are compared differ only by the setting changed
        /// between them.
        /// </summary>
        const float At = 1000f;

        /// <summary>
        /// Single throws unless exactly one mesh filter carries that name, so every lookup also
        /// checks that the layer exists only once.
        /// </summary>
        static Mesh LayerMesh(string name) =>
            Resources.FindObjectsOfTypeAll<MeshFilter>().Single(f => f.gameObject.name == name).sharedMesh;

        static Vector3[] Layer(string name) => LayerMesh(name).vertices;

        /// <summary>The sky as the loader makes it anew from the settings, drawn for one camera at a fixed time.</summary>
        static void SkyFromSettings()
        {
            // Single also requires exactly one sky object before it is destroyed. A fresh loader
            // then runs two frames, and onPreCull is fired by hand for the scaled camera at the
            // fixed time.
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
            // Saved so the finally can put the setting back.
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
                // xUnit compares arrays element by element, so any moved vertex in the jet core
                // makes this pass.
                Assert.NotEqual(jets, Layer("ValriNex jet core"));
            }
            finally
            {
                sky.SetValue("jetOpening", opening);
                SkyFromSettings();
            }
        }

        [Fact]
        public void JetLayersHoldFiniteColoursAndTheGlowIsDrawn()
        {
            Started.AtMainMenu();
            Game.LoadScene(GameScenes.SPACECENTER);
            Game.Eye = () => World.Kerbin.position + new Vector3d(0, 3e6, 0);
            SkyFromSettings();
            foreach (string jet in new[] { "ValriNex jet glow", "ValriNex jet core", "ValriNex hot spots" })
                Assert.All(LayerMesh(jet).colors, c => Assert.True(float.IsFinite(c.r + c.g + c.b + c.a)));
            Assert.NotEmpty(LayerMesh("ValriNex jet glow").triangles);
        }

        [Fact]
        public void StarShaderSquareCarriesTheColourItsSettingsGive()
        {
            Started.AtMainMenu();
            Game.Fly(World.Craft("Star watcher", FlightGlobals.GetBodyByName("PHA_Haven"), 400000));
            ConfigNode alpha = GameDatabase.Instance.GetConfigNodes("PHOENIX_STAR").Single(n => n.GetValue("body") == "PHA_Alpha");
            string colour = alpha.GetValue("colour");
            // Reads _Colour from the material of star 0. The Vector4 converts implicitly to a
            // Vector3, which drops w.
            Vector3 Square() => Resources.FindObjectsOfTypeAll<MeshRenderer>().Single(r => r.gameObject.name == "ValriNex star 0").sharedMaterial.GetVector("_Colour");
            try
            {
                SkyFromSettings();
                // With the setting as loaded, the colour is (0.7, 0.8, 1). Setting "1,0.5,0.25"
                // must give exactly those three components.
                Assert.Equal(new Vector3(0.7f, 0.8f, 1f), Square());
                alpha.SetValue("colour", "1,0.5,0.25");
                SkyFromSettings();
                Assert.Equal(new Vector3(1f, 0.5f, 0.25f), Square());
            }
            finally
            {
                alpha.SetValue("colour", colour);
                SkyFromSettings();
            }
        }

        [Fact]
        public void PrefabsSharingOneMaterialEachFadeToTheirOwnOpacity()
        {
            Started.AtMainMenu();
            Game.LoadScene(GameScenes.SPACECENTER);
            Game.Eye = () => World.Kerbin.position + new Vector3d(0, 3e6, 0);
            ConfigNode sky = GameDatabase.Instance.GetConfigNodes("VALRINEX")[0];
            string north = sky.GetValue("northJetLength"), south = sky.GetValue("southJetLength");
            ParticleSystemRenderer Prefab(string name) => Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>().Single(r => r.gameObject.name == name);
            ParticleSystemRenderer jets = Prefab("PhoenixA_Jets"), dust = Prefab("PhoenixA_Dust");
            // Kept so the finally can give the jets their own material back.
            Material own = jets.sharedMaterial;
            try
            {
                // Jets short enough to be drawn, fainter than the dust; as a new scene's loader
                // does, the pack puts the prefabs under the hole's model, here with one material between them.
                sky.SetValue("northJetLength", "2.5e19");
                sky.SetValue("southJetLength", "2.5e19");
                // Both prefabs now share the dust's material. The stub's Renderer.material swaps
                // sharedMaterial for a private copy on first use, so each can end with its own
                // opacity.
                jets.sharedMaterial = dust.sharedMaterial;
                foreach (var prefab in new[] { jets, dust }) prefab.transform.SetParent(World.PhoenixA.scaledBody.transform, false);
                SkyFromSettings();
                float jetsShown = jets.sharedMaterial.GetColor("_TintColor").a, dustShown = dust.sharedMaterial.GetColor("_TintColor").a;
                // The jets' alpha must be at least 0.01 and at least 0.01 below the dust's alpha.
                Assert.InRange(jetsShown, 0.01f, dustShown - 0.01f);
            }
            finally
            {
                sky.SetValue("northJetLength", north);
                sky.SetValue("southJetLength", south);
                jets.sharedMaterial = own;
                SkyFromSettings();
            }
        }
    }
}
