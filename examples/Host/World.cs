// The bodies, cameras and globals the game makes before any add-on starts.
using System;
using Kopernicus.Components;
using Kopernicus.RuntimeUtility;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public static class World
    {
        public static CelestialBody Kerbol, Kerbin, PhoenixA;
        public static CommNet.CommNetHome Home;
        /// <summary>Each craft's node on the comm network.</summary>
        public static readonly System.Collections.Generic.Dictionary<Vessel, CommNet.CommNode> Links = new System.Collections.Generic.Dictionary<Vessel, CommNet.CommNode>();

        public static void Make()
        {
            Kept<FlightGlobals>("FlightGlobals"); FlightGlobals.fetch = Object.FindObjectOfType<FlightGlobals>();
            Planetarium.fetch = Kept<Planetarium>("Planetarium");
            ScaledSpace.Instance = Kept<ScaledSpace>("ScaledSpace");
            PhysicsGlobals.Instance = Kept<PhysicsGlobals>("PhysicsGlobals");
            ScreenMessages.Instance = Kept<ScreenMessages>("ScreenMessages");

            Kept<StarLightSwitcher>("StarLightSwitcher");
            // The game's own name for Kerbol is Sun.
            Kerbol = Body("Sun", null, 261600000, 0, star: true);
            Kerbol.bodyDisplayName = "Kerbol";
            Planetarium.fetch.Sun = Kerbol;
            Sun.Instance = KopernicusStar.Current = Kerbol.GetComponent<KopernicusStar>();
            Kept<SunFlare>("Kerbol's flare").sun = Kerbol;
            Kerbin = Body("Kerbin", Kerbol, 600000, 13599840256, atmosphere: 70000);
            Kerbin.isHomeWorld = true;
            Body("Duna", Kerbol, 320000, 20726155264);
            // The black hole, far out round Kerbol, with its stars, a world and a gate pair.
            PhoenixA = Body("PhoenixA", Kerbol, 2.954e13, 1.1e18);
            PhoenixA.sphereOfInfluence = 5e17;
            CelestialBody alpha = Body("PHA_Alpha", PhoenixA, 7e8, 4e15, star: true);
            CelestialBody ember = Body("PHA_Ember", PhoenixA, 3e8, 6e15, star: true);
            // A quarter turn round its star from the line of the others, so that its star and Kerbol lie apart in its sky.
            Body("PHA_Haven", alpha, 500000, 2e10, atmosphere: 50000, phase: Math.PI / 2);
            Body("PHA_Cinder", ember, 300000, 1e10);
            Body("PHA_GateK", Kerbol, 20000, 3e10);
            Body("PHA_GateP", alpha, 20000, 5e11);

            // The comm network, with the space center's ground station on Kerbin.
            CommNet.CommNetNetwork.Instance = Kept<CommNet.CommNetNetwork>("CommNetNetwork");
            CommNet.CommNetNetwork.Instance.CommNet = new CommNet.CommNetwork();
            CommNet.CommNetNetwork.Initialized = true;
            Kerbin.transform.position = (Vector3)Kerbin.position;
            var station = new GameObject("KSC");
            station.transform.SetParent(Kerbin.transform, false);
            station.transform.localPosition = new Vector3(0, 0, 600080);
            Home = station.AddComponent<CommNet.CommNetHome>();
            Home.nodeTransform = station.transform;

            // The toolbar and the map's camera.
            KSP.UI.Screens.ApplicationLauncher.Instance = Kept<KSP.UI.Screens.ApplicationLauncher>("ApplicationLauncher");
            PlanetariumCamera.fetch = Kept<PlanetariumCamera>("PlanetariumCamera");
            PlanetariumCamera.Camera = PlanetariumCamera.fetch.gameObject.AddComponent<Camera>();
            PlanetariumCamera.Camera.enabled = false;

            // The pack's decorator prefabs, placed under the hole's model as their loader does: blank
            // placeholders for art not held here, each one particle renderer.
            foreach (string prefab in new[] { "PhoenixA_Jets", "PhoenixA_Dust" })
            {
                var g = new GameObject(prefab);
                g.transform.SetParent(PhoenixA.scaledBody.transform, false);
                var material = new Material(Shader.Find("PhoenixA/ParticleAdd"));
                material.SetColor("_TintColor", new Color(1f, 0.8f, 0.6f, 1f));
                g.AddComponent<ParticleSystemRenderer>().sharedMaterial = material;
                g.AddComponent<ParticleSystem>().isPlaying = true;
            }

            // The scaled-space camera, which follows the eye: 3000 km above Kerbin to begin with.
            Game.Eye = () => Kerbin.position + new Vector3d(0, 3e6, 0);
            Game.ScaledCam = Kept<Camera>("ScaledCamera");
            Game.ScaledCam.cullingMask = 1 << 10;
            Game.ScaledCam.farClipPlane = 3e7f;
            Game.ScaledCam.gameObject.AddComponent<ScaledCamera>().cam = Game.ScaledCam;
            ScaledCamera.Instance = Game.ScaledCam.GetComponent<ScaledCamera>();
            Game.ScaledCam.gameObject.AddComponent<Scatterer.TemporalAntiAliasing>();

            // What Kopernicus keeps for each body: the black hole's model is hidden, its own shape invisible.
            Kopernicus.Storage.Set(PhoenixA, "invisibleScaledSpace", true);
            OtherAddOns(FlightGlobals.GetBodyByName("PHA_Haven"));
        }

        public static Scatterer.ProlandManager Air;
        public static Scatterer.SkyNode AirSky;
        public static Atmosphere.Clouds2D Clouds;
        public static Atmosphere.CloudsRaymarchedVolume ThickClouds;
        public static CelestialShadows.ScaledShadowComponent MapShadow;
        public static CelestialShadows.LocalShadowComponent NearShadow;
        public static Ring Ring;

        /// <summary>The other add-ons' objects for a world, as they make them: its air, clouds and their light and
        /// shadows, the eclipse shadows on its model and surface, and a ring.</summary>
        static void OtherAddOns(CelestialBody world)
        {
            CelestialBody star = world.referenceBody;
            Air = new Scatterer.ProlandManager { parentCelestialBody = world, sunCelestialBody = star };
            Air.eclipseCasters.AddRange(world.orbitingBodies);
            Air.eclipseCasters.Add(FlightGlobals.GetBodyByName("PHA_GateP"));
            AirSky = new Scatterer.SkyNode { prolandManager = Air };
            Kept<Atmosphere.CloudsManager>("CloudsManager");
            Clouds = Kept<Atmosphere.Clouds2D>(world.bodyName + " clouds");
            ThickClouds = new Atmosphere.CloudsRaymarchedVolume();
            Kept<Atmosphere.LightVolume>("LightVolume");
            Kept<Atmosphere.ScreenSpaceShadowsManager>("ScreenSpaceShadowsManager");
            MapShadow = world.scaledBody.AddComponent<CelestialShadows.ScaledShadowComponent>();
            MapShadow.body = world;
            MapShadow.shadowMat = new Material(Shader.Find("CelestialShadows/Scaled"));
            NearShadow = world.gameObject.AddComponent<CelestialShadows.LocalShadowComponent>();
            NearShadow.body = world;
            NearShadow.shadowMaterial = new Material(Shader.Find("CelestialShadows/Local"));
            Ring = world.scaledBody.AddComponent<Ring>();
            Ring.referenceBody = world;
            Ring.brightestStar = star.GetComponent<KopernicusStar>();
            var ring = new GameObject(world.bodyName + " ring");
            ring.transform.SetParent(world.scaledBody.transform, false);
            Ring.ringMr = ring.AddComponent<MeshRenderer>();
            Ring.ringMr.sharedMaterial = new Material(Shader.Find("Kopernicus/Ring"));
        }

        /// <summary>The ground station makes its node anew, and it and every craft join the current network.</summary>
        public static void JoinNetwork()
        {
            Home.CreateNode();
            CommNet.CommNetwork network = CommNet.CommNetNetwork.Instance.CommNet;
            network.Add(Home.comm);
            foreach (CommNet.CommNode node in Links.Values) network.Add(node);
        }

        /// <summary>A craft on a circular orbit at an altitude over a body, loaded and kept.</summary>
        public static Vessel Craft(string name, CelestialBody body, double altitude)
        {
            Vessel v = Kept<Vessel>(name);
            v.vesselName = name;
            v.orbitDriver = new OrbitDriver { vessel = v, orbit = new Orbit { semiMajorAxis = body.Radius + altitude, referenceBody = body } };
            Game.Place(v, body, altitude);
            v.gameObject.AddComponent<ModularFI.ModularFlightIntegrator>();
            FlightGlobals.VesselsLoaded.Add(v);
            var node = new CommNet.CommNode(v.transform) { name = name, displayName = name };
            node.antennaTransmit.power = 5e9;
            node.OnNetworkPreUpdate = () => node.precisePosition = v.GetWorldPos3D();
            CommNet.CommNetNetwork.Instance.CommNet.Add(node);
            Links[v] = node;
            return v;
        }

        static T Kept<T>(string name) where T : Component, new()
        {
            var g = new GameObject(name);
            Object.DontDestroyOnLoad(g);
            return g.AddComponent<T>();
        }

        /// <summary>A body on a circular orbit round its parent, with its scaled-space model and map object.</summary>
        public static CelestialBody Body(string name, CelestialBody parent, double radius, double orbit, bool star = false, double atmosphere = 0, double phase = 0)
        {
            CelestialBody b = Kept<CelestialBody>(name);
            b.bodyName = b.bodyDisplayName = name;
            b.Radius = radius;
            b.isStar = star;
            b.atmosphere = atmosphere > 0;
            b.atmosphereDepth = atmosphere;
            b.rotationPeriod = 21600;
            b.referenceBody = parent;
            if (parent != null)
            {
                parent.orbitingBodies.Add(b);
                b.orbit = new Orbit { semiMajorAxis = orbit, referenceBody = parent, meanAnomalyAtEpoch = phase, period = 2 * Math.PI * Math.Sqrt(orbit * orbit * orbit / (6.67e-11 * 1e30)) };
                b.position = b.orbit.getPositionAtUT(0);
                b.sphereOfInfluence = orbit * 0.05;
            }
            if (star)
            {
                // Each star's sun is Kopernicus's, and goes on its switcher's list.
                b.gameObject.AddComponent<Light>();
                var sun = b.gameObject.AddComponent<KopernicusStar>();
                sun.sun = b;
                sun.shifter.solarLuminosity = 1;
                KopernicusStar.Stars.Add(sun);
                Object.FindObjectOfType<StarLightSwitcher>().stars.Add(new StarComponent(sun));
            }
            b.gameObject.AddComponent<CommNet.CommNetBody>();
            b.scaledBody = new GameObject(name + " (scaled)");
            Object.DontDestroyOnLoad(b.scaledBody);
            b.scaledBody.layer = 10;
            b.scaledBody.AddComponent<SphereCollider>().radius = (float)(radius * ScaledSpace.InverseScaleFactor);
            b.MapObject = b.scaledBody.AddComponent<MapObject>();
            b.MapObject.celestialBody = b;
            FlightGlobals.Bodies.Add(b);
            return b;
        }
    }
}
