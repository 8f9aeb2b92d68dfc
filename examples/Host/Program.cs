// Starts the game's part and prints what ValriNex did in each step.
using System;
using System.Linq;
using Kopernicus.Components;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    /// <summary>
    /// Runs a scripted session against the ValriNex add-on and prints what it changed at each step.
    /// Game.Boot comes first, then each scene change goes through Game.LoadScene, or Game.Fly for
    /// flight, and is followed by Game.Frame so that newly made add-ons get Start and then their
    /// per-frame calls. Between frames it edits the world's bodies, crafts, config nodes,
    /// UnityEngine.GUI.Click and the held keys directly, and reads the results back from the other
    /// add-ons' objects, KopernicusStar.Current and Game.DrawnLayers.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Boot loads GameData into GameDatabase, so the config edit below must follow it; a
            // second call returns at once.
            Game.Boot();
            Console.WriteLine("== the player asks for home on PHA_Haven (HomeSwitch.cfg)");
            // Indexing [0] throws if no PHOENIX_HOME node was loaded; the edit lands before the
            // main menu so that add-ons starting there read PHA_Haven.
            GameDatabase.Instance.GetConfigNodes("PHOENIX_HOME")[0].SetValue("HomeSwitch", "PHA_Haven");

            Console.WriteLine("== main menu");
            Game.LoadScene(GameScenes.MAINMENU);
            // An add-on made by LoadScene gets Update and later calls only after a frame has run
            // its Start, because Each skips unstarted behaviours for every other message.
            Game.Frame();
            // First throws if no object named ValriNex exists after that frame.
            GameObject sky = Resources.FindObjectsOfTypeAll<GameObject>().First(g => g.name == "ValriNex");
            Console.WriteLine("ValriNex object carries: " + string.Join(", ", sky.GetComponents<Component>().Select(c => c.GetType().Name)));
            Console.WriteLine("angle of 1e15 rad wrapped by the game: " + UtilMath.ClampRadians(1e15));
            Console.WriteLine("how far contracts reach round Kerbol: " + FinePrint.Utilities.CelestialUtilities.GetSolarExtents().ToString("G4") + " m");
            CelestialBody haven = FlightGlobals.GetBodyByName("PHA_Haven");
            // A negative rotation period makes the body turn backwards; CBUpdate recomputes
            // solarDayLength from it.
            haven.rotationPeriod = -30000;
            haven.CBUpdate();
            Console.WriteLine("solar day of PHA_Haven, which turns backwards: " + haven.solarDayLength.ToString("0") + " s");

            Console.WriteLine("== space center: the sky, and the home switch's warning");
            Game.LoadScene(GameScenes.SPACECENTER);
            // Six frames advance every clock by 6 × 0.5 = 3 s.
            for (int i = 0; i < 6; i++) Game.Frame();
            Drawn();

            Console.WriteLine("== flight from Kerbin; the cheat menu sets the orbit round PHA_Haven");
            Vessel probe = World.Craft("Phoenix Probe", World.Kerbin, 100000);
            Game.Fly(probe);
            Game.Frame();
            Console.WriteLine("star in charge: " + KopernicusStar.Current.sun.bodyName);
            FlightGlobals.overrideOrbit = probe.packed = true;
            // MoveCraft puts the probe 400 km over PHA_Haven on the side facing PHA_Alpha and
            // fires onVesselSOIChanged from Kerbin to PHA_Haven.
            Game.MoveCraft(probe, haven, 400000);
            Console.WriteLine("craft from the origin after arriving: " + probe.GetWorldPos3D().magnitude.ToString("G3") + " m");
            var smoothing = Game.ScaledCam.GetComponent<Scatterer.TemporalAntiAliasing>();
            // These two known values are planted so that the print after three frames shows
            // whether the jump reset them.
            smoothing.previousCameraFrame = 40;
            smoothing.firstFrame = false;
            for (int i = 0; i < 3; i++) Game.Frame();
            Console.WriteLine("image smoothing after the jump: previous frame " + smoothing.previousCameraFrame + ", first frame " + smoothing.firstFrame);
            Console.WriteLine("star in charge: " + KopernicusStar.Current.sun.bodyName + ", Kopernicus's switcher on: " + Object.FindObjectOfType<Kopernicus.RuntimeUtility.StarLightSwitcher>().enabled);
            Console.WriteLine("the craft is warmed by " + FlightIntegrator.sunBody.bodyName + ": solar flux " + probe.GetComponent<ModularFI.ModularFlightIntegrator>().solarFlux.ToString("G4") + " W/m2");
            Drawn();
            // With no enabled renderer of that name, FirstOrDefault and ?. leave face null and the
            // other message is printed.
            Material face = Resources.FindObjectsOfTypeAll<MeshRenderer>().FirstOrDefault(r => r.gameObject.name == "ValriNex star 0" && r.enabled)?.sharedMaterial;
            Console.WriteLine(face == null ? "PHA_Alpha's face drawn without the star shader (starShaders = false in Sky.cfg)"
                : "PHA_Alpha's face, a square through the star shader " + face.shader.name + ": colour " + (Vector3)face.GetVector("_Colour")
                + " (Sky.cfg: " + GameDatabase.Instance.GetConfigNodes("PHOENIX_STAR").First(n => n.GetValue("body") == "PHA_Alpha").GetValue("colour") + ")");
            Console.WriteLine("Kerbol's flare, dimmed this far out: " + Object.FindObjectOfType<SunFlare>().brightnessMultiplier);

            Console.WriteLine("== the other add-ons round PHA_Haven: their sun is Kerbol until ValriNex turns it to PHA_Alpha");
            CelestialBody alpha = FlightGlobals.GetBodyByName("PHA_Alpha");
            // PHA_Haven sits a quarter turn round PHA_Alpha, so these two unit vectors point well
            // apart.
            Console.WriteLine("toward PHA_Alpha " + Toward(alpha, haven) + ", toward Kerbol " + Toward(World.Kerbol, haven));
            Console.WriteLine("the air's sun direction: " + World.Air.getDirectionToMainSun());
            // The eclipse casters are taken in map view only for this call; the map is switched
            // off again before later frames.
            MapView.MapIsEnabled = true;
            World.AirSky.UpdateEclipseCasters();
            MapView.MapIsEnabled = false;
            // Scaling the model's position back up by ScaleFactor gives world metres, the same
            // units as sunPosRelPlanet and the casters' rows.
            Vector3d place = (Vector3d)haven.scaledBody.transform.position * ScaledSpace.ScaleFactor;
            Console.WriteLine("the air's sun in map view: " + ((Vector3d)World.AirSky.sunPosRelPlanet - place).magnitude.ToString("G3") + " m from PHA_Haven; first eclipse caster: "
                + ((Vector3d)(Vector3)World.AirSky.castersMatrix1.row0 - place).magnitude.ToString("G3") + " m away, radius " + World.AirSky.castersMatrix1.row0.w + " m");
            // Both take CloudsManager.MainLight, the light on Sun.Instance, at the time of the
            // call; the following frame shows which light each part ends up holding.
            World.Clouds.Reassign(haven, haven.scaledBody.transform, 1.01f, 10);
            World.ThickClouds.Apply(haven);
            Game.Frame();
            var shadows = Atmosphere.ScreenSpaceShadowsManager.instance;
            Console.WriteLine("clouds lit by " + World.Clouds.Sunlight.name + ", thick clouds by " + World.ThickClouds.sunlight.name + ", the light volume by " + Atmosphere.LightVolume.instance.sunlight.name
                + ", the clouds' shadows by " + shadows.sunLight.name + " (on each camera: " + string.Join(", ", shadows.cameraToShadowsRenderer.Values.Select(r => r.light.name)) + ")");
            // These are called directly because Each only runs behaviours from the add-on's own
            // assembly.
            World.MapShadow.OnWillRenderObject();
            World.NearShadow.OnPreCull();
            Console.WriteLine("eclipses: the sun's radius " + World.NearShadow.shadowMaterial.GetFloat("_SunRadius").ToString("G3") + " m, in map view "
                + World.MapShadow.shadowMat.GetFloat("_SunRadius").ToString("G3") + " at " + (Toward(World.MapShadow.shadowMat.GetVector("_SunPos"), haven.scaledBody.transform.position)) + " from PHA_Haven's model");
            World.Ring.Update();
            Console.WriteLine("the ring's sun: " + ((Vector3)World.Ring.ringMr.sharedMaterial.GetVector("sunPosRelativeToPlanet")).magnitude.ToString("G3") + " m from PHA_Haven");

            Console.WriteLine("== the map zoomed far out puts PHA_Haven's model to sleep; the craft coasts to its night side");
            SphereCollider shape = haven.scaledBody.GetComponent<SphereCollider>();
            // The model's own collider is switched off here and back on afterwards; the print
            // counts every SphereCollider on the model, to show any the add-on added meanwhile.
            shape.enabled = false;
            // Negating the position puts the craft opposite the star-facing point where Place left
            // it.
            probe.orbitDriver.pos = -probe.orbitDriver.pos;
            probe.orbitDriver.updateFromParameters();
            Game.Frame();
            Console.WriteLine("solar flux on the craft: " + probe.GetComponent<ModularFI.ModularFlightIntegrator>().solarFlux + " W/m2; shapes on PHA_Haven's model: "
                + haven.scaledBody.GetComponents<SphereCollider>().Length + ", its own still asleep: " + !shape.enabled);
            shape.enabled = true;

            Console.WriteLine("== through the gate PHA_GateK to PHA_GateP");
            // Each move gets a frame, so the add-on sees entering PHA_GateK and then PHA_GateP as
            // separate events.
            Game.MoveCraft(probe, FlightGlobals.GetBodyByName("PHA_GateK"), 50000);
            Game.Frame();
            Game.MoveCraft(probe, FlightGlobals.GetBodyByName("PHA_GateP"), 50000);
            Game.Frame();
            Game.Frame();
            Console.WriteLine("transit flare: " + string.Join(", ", Game.DrawnLayers().Where(l => l.Key.Contains("transit")).Select(l => l.Key + " (" + l.Value + " vertices)")));

            Console.WriteLine("== crafts on either side of the gate, their signal home");
            // The new craft joins the network, and the frame's Rebuild links it before paths are
            // sought.
            Vessel near = World.Craft("Near Probe", FlightGlobals.GetBodyByName("PHA_GateK"), 50000);
            Game.Frame();
            foreach (Vessel craft in new[] { near, probe })
            {
                var path = new System.Collections.Generic.List<CommNet.CommNode>();
                // World.Links holds only crafts made by World.Craft; FindHome fills path and
                // returns whether the ground station was reached.
                bool home = CommNet.CommNetNetwork.Instance.CommNet.FindHome(World.Links[craft], path);
                Console.WriteLine(craft.vesselName + " by " + craft.mainBody.bodyName + ", path home: " + (home ? string.Join(" -> ", path.Select(n => n.displayName)) : "none"));
            }

            Console.WriteLine("== the atlas: its toolbar button, then a road home to Kerbin");
            // The last button on the launcher is pressed.
            KSP.UI.Screens.ApplicationLauncher.Instance.Buttons.Last().SetTrue();
            // Each string is the click for one frame; the closing null frame clicks nothing, and
            // since GUI.Drawn is cleared before every OnGUI pass, it then holds only that frame's
            // lines.
            foreach (string click in new[] { "+ Home", "    Kerbin", null })
            {
                UnityEngine.GUI.Click = click;
                Game.Frame();
            }
            foreach (string line in UnityEngine.GUI.Drawn) Console.WriteLine("atlas: " + line);

            Console.WriteLine("== Ctrl+Shift+F10, twice");
            for (int i = 0; i < 2; i++)
            {
                // The chord has to be pressed again each time, because Frame clears both Pressed
                // and Held at its end.
                Game.Press(KeyCode.F10, KeyCode.LeftControl, KeyCode.LeftShift);
                Game.Frame();
                Console.WriteLine("layers drawn: " + Game.DrawnLayers().Count);
            }

            Console.WriteLine("== the editor, a scene without sky, then the tracking station");
            // Wanted has no case for EDITOR, so only Instantly and EveryScene add-ons can start
            // here.
            Game.LoadScene(GameScenes.EDITOR);
            Game.Frame();
            Console.WriteLine("layers drawn in the editor: " + Game.DrawnLayers().Count);
            Game.LoadScene(GameScenes.TRACKSTATION);
            Game.Frame();
            Console.WriteLine("layers drawn in the tracking station: " + Game.DrawnLayers().Count);
        }

        /// <summary>
        /// The difference is cast to single precision before it is normalized.
        /// </summary>
        static Vector3 Toward(CelestialBody to, CelestialBody from) => ((Vector3)(to.position - from.position)).normalized;
        static Vector3 Toward(Vector3 to, Vector3 from) => (to - from).normalized;

        static void Drawn()
        {
            // Only meshes with vertices and an enabled renderer are listed.
            foreach (var layer in Game.DrawnLayers()) Console.WriteLine("drawn: " + layer.Key + " (" + layer.Value + " vertices)");
        }
    }
}
