// The game's part, played for ValriNex: loads GameData's configs, makes the bodies, starts the
// [KSPAddon] classes in each scene as the game does, and pumps their frames and events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public static class Game
    {
        public const float FrameSeconds = 0.5f;
        static readonly HashSet<Type> startedOnce = new HashSet<Type>();
        static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        static readonly Assembly AddOn = typeof(ValriNex.FarSpace).Assembly;
        public static Camera ScaledCam;
        /// <summary>Where the player's eye is in the world; the scaled camera follows it.</summary>
        public static Func<Vector3d> Eye;
        static bool booted;

        /// <summary>The game's start: GameData's configs, the loaded assemblies, the bodies and cameras, and the Instantly add-ons.</summary>
        public static void Boot()
        {
            if (booted) return;
            booted = true;
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "GameData"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            KSPUtil.ApplicationRootPath = root.TrimEnd('/') + "/";
            GameDatabase.Instance.Load(Path.Combine(root, "GameData"));
            // Harmony and the other add-ons are among the loaded assemblies, as in the game.
            foreach (Assembly a in new[] { AddOn, typeof(HarmonyLib.Harmony).Assembly, typeof(Singularity.SingularityObject).Assembly,
                typeof(Kopernicus.Components.KopernicusStar).Assembly, typeof(Scatterer.Scatterer).Assembly, typeof(ModularFI.ModularFlightIntegrator).Assembly,
                typeof(Atmosphere.CloudsManager).Assembly, typeof(CelestialShadows.ScaledShadowComponent).Assembly })
                AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(a));
            World.Make();
            Singularity.SingularityObject.LoadAll();
            Kopernicus.RuntimeUtility.RuntimeUtility.CalculateHomeBodySMA();
            PhysicsGlobals.Instance.CalculateValues();
            // The ground station and each craft join the comm network whenever a new one starts.
            GameEvents.CommNet.OnNetworkInitialized.Add(World.JoinNetwork);
            World.JoinNetwork();
            StartAddOns(GameScenes.LOADING);
        }

        /// <summary>Ends the scene, then starts the add-ons for the new one, as the game does.</summary>
        public static void LoadScene(GameScenes scene)
        {
            Object.UnloadScene();
            HighLogic.LoadedScene = scene;
            Time.timeSinceLevelLoad = 0;
            StartAddOns(scene);
            KSP.UI.Screens.ApplicationLauncher.Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }

        /// <summary>Starts a flight with a craft: the floating origin moves onto it and the eye rides above it.</summary>
        public static void Fly(Vessel craft)
        {
            LoadScene(GameScenes.FLIGHT);
            FlightGlobals.ActiveVessel = craft;
            FlightGlobals.ready = true;
            FloatingOrigin.SetOffset(craft.GetWorldPos3D());
            Eye = () => craft.GetWorldPos3D() + new Vector3d(0, 2000, 0);
        }

        /// <summary>Moves a craft into orbit round another body, as the cheat menu's orbit setting does, and fires the game's event.</summary>
        public static void MoveCraft(Vessel craft, CelestialBody to, double altitude)
        {
            CelestialBody from = craft.mainBody;
            Place(craft, to, altitude);
            GameEvents.onVesselSOIChanged.Fire(new GameEvents.HostedFromToAction<Vessel, CelestialBody>(craft, from, to));
        }

        /// <summary>Puts a craft at an altitude over a body, on its day side (toward the body's parent).</summary>
        public static void Place(Vessel craft, CelestialBody body, double altitude)
        {
            craft.mainBody = craft.orbitDriver.orbit.referenceBody = body;
            Vector3d up = body.referenceBody == null ? new Vector3d(1, 0, 0) : (body.referenceBody.position - body.position).normalized;
            craft.orbitDriver.pos = up * (body.Radius + altitude);
            craft.orbitDriver.updateFromParameters();
        }

        /// <summary>Holds keys down and presses one for the next frame.</summary>
        public static void Press(KeyCode key, params KeyCode[] held)
        {
            Input.Held.Clear();
            Input.Held.UnionWith(held);
            Input.Pressed.Add(key);
        }

        static void StartAddOns(GameScenes scene)
        {
            foreach (Type t in AddOn.GetTypes())
            {
                var mark = t.GetCustomAttribute<KSPAddon>();
                if (mark == null || !Wanted(mark.startup, scene) || mark.once && startedOnce.Contains(t)) continue;
                startedOnce.Add(t);
                new GameObject(t.Name).AddComponent(t);
            }
        }

        static bool Wanted(KSPAddon.Startup startup, GameScenes scene)
        {
            switch (startup)
            {
                // Started at the game's start, and again in each scene for one that is not kept once.
                case KSPAddon.Startup.Instantly: return true;
                case KSPAddon.Startup.EveryScene: return scene != GameScenes.LOADING;
                case KSPAddon.Startup.MainMenu: return scene == GameScenes.MAINMENU;
                case KSPAddon.Startup.SpaceCentre: return scene == GameScenes.SPACECENTER;
                case KSPAddon.Startup.Flight: return scene == GameScenes.FLIGHT;
                default: return scene == GameScenes.TRACKSTATION;
            }
        }

        /// <summary>One frame: Start where due, Update, each camera's pre-cull, LateUpdate, then one OnGUI pass.</summary>
        public static void Frame()
        {
            Time.realtimeSinceStartup += FrameSeconds;
            Time.timeSinceLevelLoad += FrameSeconds;
            Planetarium.UniversalTime += FrameSeconds;
            // The game keeps each body's scaled model, and the scaled camera, where the world puts them.
            foreach (CelestialBody b in FlightGlobals.Bodies)
            {
                b.transform.position = (Vector3)b.position;
                b.scaledBody.transform.position = (Vector3)ScaledSpace.LocalToScaledSpace(b.position);
            }
            ScaledCam.transform.position = (Vector3)ScaledSpace.LocalToScaledSpace(Eye());
            Each("Start", b => started.Add(b));
            // The physics step in flight: the early hooks, each craft's sun-body flux pass, the late hooks.
            if (HighLogic.LoadedSceneIsFlight)
            {
                TimingManager.Run(TimingManager.FixedUpdates, TimingManager.TimingStage.ObscenelyEarly, TimingManager.TimingStage.Normal);
                foreach (ModularFI.ModularFlightIntegrator heat in Resources.FindObjectsOfTypeAll<ModularFI.ModularFlightIntegrator>()) heat.CalculateSunBodyFlux();
                TimingManager.Run(TimingManager.FixedUpdates, TimingManager.TimingStage.FashionablyLate, TimingManager.TimingStage.Late);
            }
            Each("Update");
            TimingManager.Run(TimingManager.Updates);
            CommNet.CommNetNetwork.Instance.CommNet.Rebuild();
            foreach (Camera cam in Camera.allCameras) Camera.onPreCull?.Invoke(cam);
            TimingManager.Run(TimingManager.LateUpdates);
            Each("LateUpdate");
            UnityEngine.GUI.Drawn.Clear();
            Each("OnGUI");
            Input.Pressed.Clear();
            Input.Held.Clear();
        }

        static void Each(string message, Func<MonoBehaviour, bool> due = null)
        {
            foreach (MonoBehaviour b in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                if (b == null || !b.enabled || !b.gameObject.activeInHierarchy || b.GetType().Assembly != AddOn) continue;
                if (message != "Start" && !started.Contains(b)) continue;
                if (due != null && !due(b)) continue;
                MethodInfo m = b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                try { m?.Invoke(b, null); }
                catch (TargetInvocationException e) { Console.WriteLine("error: " + b.GetType().Name + "." + message + ": " + e.InnerException); }
            }
        }

        /// <summary>Every layer under the ValriNex object that holds a built, shown mesh, with its vertex count.</summary>
        public static List<KeyValuePair<string, int>> DrawnLayers()
        {
            var list = new List<KeyValuePair<string, int>>();
            foreach (MeshFilter f in Resources.FindObjectsOfTypeAll<MeshFilter>())
            {
                var r = f.GetComponent<MeshRenderer>();
                if (f.sharedMesh != null && f.sharedMesh.vertices.Length > 0 && r != null && r.enabled)
                    list.Add(new KeyValuePair<string, int>(f.gameObject.name, f.sharedMesh.vertices.Length));
            }
            return list;
        }
    }
}
