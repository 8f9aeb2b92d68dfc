using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValriNex
{
    // The sky drawing itself. Each piece it draws (an outward jet, an
    // inward stream, a patch of filament) is its own plane, placed in
    // the scaled scene before the scaled camera renders. The arithmetic
    // behind them is in SkyMath and SkyShapes.
    [KSPAddon(KSPAddon.Startup.EveryScene, true)]
    public class SkyRenderer : MonoBehaviour
    {
        SkySettings settings;
        CelestialBody body;

        // One plane per piece of the sky.
        SkyLayer halo;
        SkyLayer filaments;
        SkyLayer lobes;
        SkyLayer hotSpots;
        SkyLayer jetGlow;
        SkyLayer jetCore;
        SkyLayer core;
        SkyLayer diskFar;
        SkyLayer arc;
        SkyLayer shadow;
        SkyLayer ring;
        SkyLayer diskNear;
        SkyLayer glints;
        SkyLayer clouds;
        SkyLayer spikes;
        SkyLayer coronaRays;
        SkyLayer coronaWisps;
        SkyLayer coronaLoops;
        SkyLayer galaxyArt;
        SkyLayer sparks;
        SkyLayer fieldLayer;
        StarField field;
        Vec3d fieldEye;
        double fieldRadius;
        float fieldLight;

        // What goes in front of the stand-in, drawn once it is up: the
        // pieces that fly past the black hole have to show over it.
        SkyLayer nearRays;
        SkyLayer nearWisps;
        SkyLayer nearGlow;
        FlareLayers flat;
        FlareLayers frontFlat;
        GlowStyle holeGlow;
        // The body that sets the light the sky is drawn in.
        CelestialBody skyLight;
        /// <summary>
        /// Slots for star flares in one frame; the black hole's own lamps draw their flares
        /// directly and don't take a slot.
        /// </summary>
        const int MostFlares = 3;
        SkyLayer[] all;
        SkyLayer[] inFront;
        SkyLayers front;
        FrontPass frontPass;
        // Other addons' black holes, each drawn as a compressed copy of
        // the jets on their own body.
        readonly List<SmallJet> smallJets = new List<SmallJet>();

        SkyShapes shapes;
        SkyLayers layers;
        readonly KerbolDimmer dimmer = new KerbolDimmer();
        /// <summary>
        /// 1 means Kerbol is fully kept; lower values let the sprite of it drawn here take over.
        /// </summary>
        float kerbolKept = 1f;
        readonly DecoratorAnchor decor = new DecoratorAnchor();
        // The flares on screen this frame, for picking which ones get
        // the few slots there are.
        readonly List<PendingFlare> flares = new List<PendingFlare>();

        bool ready;
        float nextBodySearch;
        float nextStatusCheck;
        readonly ErrorStreak errors = new ErrorStreak(30);
        /// <summary>
        /// Starting at negative infinity, the first status check counts as long overdue.
        /// </summary>
        double lastStatusAt = double.NegativeInfinity;
        string lastStatusKey = "";
        GameScenes loggedScene;
        Component lens;
        System.Reflection.FieldInfo lensMaterial, lensCopyMaterial, lensRenderer;

        /// <summary>
        /// Set only when this class switched the Singularity mesh off, so it switches back on only
        /// what it hid.
        /// </summary>
        bool standingIn, lensHiddenByUs;
        bool otherDrawsHole;
        float nextLensSearch;
        int lensSearches;
        // What Control+Shift+F10 steps through.
        static readonly string[] DebugModes = new string[] {
            "everything",
            "nothing (all ValriNex drawing off)",
            "no stand-in black hole",
            "no jets",
            "no filaments",
            "no stars",
            "no Unity prefabs",
            "no coronas or lens flares",
        };
        /// <summary>
        /// Index into DebugModes; 0 draws everything and each higher mode turns one part off.
        /// </summary>
        int debugMode;

        /// <summary>
        /// A flare waiting for a slot, with what DrawFlares needs to draw it.
        /// </summary>
        struct PendingFlare
        {
            public Vec3d At;
            public double Strength;
            public GlowStyle Style;
            public Rgba Colour;
            public double Radius;
        }

        void Start()
        {
            try
            {
                settings = SkySettings.Load();
                if (settings == null)
                {
                    // Returning here leaves ready false, so nothing is subscribed or drawn.
                    Debug.Log("[ValriNex] no VALRINEX config, nothing to draw");
                    return;
                }
                ConfigNode hole = StellarEffectsHole(settings.Body);
                otherDrawsHole = hole != null;
                Setup(JetReach(hole));
                FindSmallJets();
                if (otherDrawsHole)
                {
                    Debug.Log("[ValriNex] StellarEffects draws " + settings.Body
                        + ": stand-in black hole off (standIn = always to keep it)");
                }
                ready = true;
                // Subscribed only once setup has succeeded; if Setup or the config load fails,
                // ready stays false and the callback is never added.
                Camera.onPreCull += BeforeCamera;
            }
            catch (Exception e) { Debug.LogError("[ValriNex] setup failed: " + e); }
        }

        // StellarEffects' own black hole cfg for this body; null unless
        // that addon is loaded and has one.
        static ConfigNode StellarEffectsHole(string bodyName)
        {
            bool assemblyLoaded = false;
            foreach (AssemblyLoader.LoadedAssembly assembly in AssemblyLoader.loadedAssemblies)
                if (assembly.name == "StellarEffects") assemblyLoaded = true;
            if (!assemblyLoaded) return null;
            foreach (ConfigNode cfg in GameDatabase.Instance.GetConfigNodes("STELLAREFFECTS_BLACKHOLE"))
                if (cfg.HasValue("body") && cfg.GetValue("body").Trim() == bodyName) return cfg;
            return null;
        }

        // Where the other addon's jets end, in metres: its jet length
        // in horizon radii.
        double JetReach(ConfigNode hole)
        {
            // Any jets value other than "true", in any case and with spaces trimmed, gives 0, so
            // no handover distance.
            if (hole == null || !hole.HasValue("jets")
                || hole.GetValue("jets").Trim().ToLowerInvariant() != "true") return 0;
            double length;
            if (!hole.HasValue("jetLength") || !double.TryParse(hole.GetValue("jetLength"),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out length)) return 0;
            // A jetLength of 50 on a 2,000,000 m horizon gives 100,000,000 m.
            return length * settings.HorizonRadius;
        }

        void OnDestroy()
        {
            // Removing a handler that was never added does nothing, so this is harmless when Start
            // returned early.
            Camera.onPreCull -= BeforeCamera;
            // frontPass is null when Setup never ran.
            if (frontPass != null) frontPass.Detach();
        }

        // Other addons' black holes that have no jets of their own.
        void FindSmallJets()
        {
            foreach (SmallJet j in settings.SmallJets)
            {
                ConfigNode hole = StellarEffectsHole(j.Body);
                if (hole == null) continue;
                if (hole.HasValue("jets") && hole.GetValue("jets").Trim().ToLowerInvariant() == "true")
                {
                    continue;   // that addon draws jets there already
                }
                Vector3d normal = new Vector3d(0, 1, 0);
                string[] parts = hole.HasValue("normal") ? hole.GetValue("normal").Split(',') : new string[0];
                double nx, ny, nz;
                // Invariant culture so "0.3,0.9,0.2" parses the same whatever the player's locale;
                // a zero vector is rejected and the default +y stays.
                if (parts.Length >= 3
                    && double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out nx)
                    && double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out ny)
                    && double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out nz)
                    && nx * nx + ny * ny + nz * nz > 0)
                {
                    normal = new Vector3d(nx, ny, nz).normalized;
                }
                j.Normal = normal;
                // Crossing with z fails when the normal lies near z, so x is used once |z| reaches
                // 0.9; for (0, 1, 0) this gives (1, 0, 0).
                Vector3d across = Vector3d.Cross(normal, Math.Abs(normal.z) < 0.9
                    ? new Vector3d(0, 0, 1) : new Vector3d(1, 0, 0));
                j.Across = across.normalized;
                smallJets.Add(j);
            }
        }

        void Setup(double otherJetReach)
        {
            Shader additive = FindShader("KSP/Particles/Additive",
                                         "Legacy Shaders/Particles/Additive",
                                         "Particles/Additive",
                                         "Sprites/Default");
            Shader alpha = FindShader("KSP/Particles/Alpha Blended",
                                      "Legacy Shaders/Particles/Alpha Blended",
                                      "Particles/Alpha Blended",
                                      "Sprites/Default");
            Debug.Log("[ValriNex] shaders: " + additive.name + " / " + alpha.name);

            Texture2D glow = SkyArt.Glow();           // soft halo
            Texture2D beam = SkyArt.Beam();           // tapered jet, core
            Texture2D lobe = SkyArt.Lobe();           // jet plume
            Texture2D white = SkyArt.White();         // the hole's own shadow
            Texture2D sheath = SkyArt.Sheath();       // defocused broad plume, outward
            Texture2D jetLobe = SkyArt.JetLobe();     // defocused broad plume, inward
            Texture2D disk = SkyArt.Disk(
                KSPUtil.ApplicationRootPath + "GameData/PhoenixA/Textures/PluginData/AccretionDisk.png");

            Transform me = transform;
            // Each plane's number is its place in Unity's transparent
            // queue: where two planes overlap, the higher queue is drawn
            // over the lower, whatever the distances.
            halo = new SkyLayer(me, "galaxy", additive, glow, 2470, false);
            filaments = new SkyLayer(me, "filaments", additive, lobe, 2472, false);
            lobes = new SkyLayer(me, "lobes", additive, jetLobe, 2474, false);
            hotSpots = new SkyLayer(me, "hot spots", additive, glow, 2475, false);
            diskFar = new SkyLayer(me, "disk far", additive, disk, 2481, false);
            arc = new SkyLayer(me, "lensed arc", additive, disk, 2482, false);
            shadow = new SkyLayer(me, "shadow", alpha, white, 2483, false);
            ring = new SkyLayer(me, "photon ring", additive, white, 2484, false);
            diskNear = new SkyLayer(me, "disk near", additive, disk, 2485, false);
            jetGlow = new SkyLayer(me, "jet glow", additive, sheath, 2490, false);
            jetCore = new SkyLayer(me, "jet core", additive, beam, 2491, false);
            core = new SkyLayer(me, "core", additive, glow, 2492, false);
            clouds = new SkyLayer(me, "star clouds", additive, lobe, 2493, false);
            // The galaxy's body, the sparks over it and the far field.
            Texture2D point = SkyArt.Point();
            // The galaxy body and the sparks share queue 2471, so the queue alone does not order
            // these two.
            galaxyArt = new SkyLayer(me, "galaxy body", additive, SkyArt.Galaxy(), 2471, false);
            sparks = new SkyLayer(me, "globular clusters", additive, point, 2471, false);
            fieldLayer = new SkyLayer(me, "star field", additive, point, 2473, false);
            field = new StarField(settings.HorizonRadius, 4111);
            Texture2D rays = SkyArt.Rays();           // corona strands
            Texture2D wisp = SkyArt.Wisp();           // corona wisps
            // All corona layers, behind and in front, share queue 2494, so the queue alone does
            // not order them.
            coronaRays = new SkyLayer(me, "corona rays", additive, rays, 2494, false);
            coronaWisps = new SkyLayer(me, "corona wisps", additive, wisp, 2494, false);
            coronaLoops = new SkyLayer(me, "corona loops", additive, glow, 2494, false);
            glints = new SkyLayer(me, "stars", additive, glow, 2495, false);
            spikes = new SkyLayer(me, "star spikes", additive, SkyArt.Star(), 2496, false);
            nearRays = new SkyLayer(me, "front corona rays", additive, rays, 2494, true);
            nearWisps = new SkyLayer(me, "front corona wisps", additive, wisp, 2494, true);
            nearGlow = new SkyLayer(me, "front corona glow", additive, glow, 2494, true);
            SkyLayer[] frontJets = {
                new SkyLayer(me, "front lobes", additive, jetLobe, 2474, true),
                new SkyLayer(me, "front hot spots", additive, glow, 2475, true),
                new SkyLayer(me, "front jet glow", additive, sheath, 2490, true),
                new SkyLayer(me, "front jet core", additive, beam, 2491, true)};
            front = new SkyLayers { Lobes = frontJets[0], HotSpots = frontJets[1],
                JetGlow = frontJets[2], JetCore = frontJets[3] };
            // The lens flares, at queue 4000, behind and in front of
            // what stands in front of the hole.
            // The image each kind draws with, in the order of the shapes
            // below (glare, needle, hexagon, disc, ring).
            Texture2D[] art = {
                glow, SkyArt.Needle(), SkyArt.Hex(), SkyArt.Disc(), SkyArt.RingGhost() };
            string[] flareKinds = { "glare", "streaks", "hexagons", "discs", "rings" };
            var flatParts = new SkyLayer[5];
            var frontParts = new SkyLayer[5];
            // art and flareKinds are in the same order as the Glow, Needle, Hex, Disc, Ring fields
            // set below; changing one order means changing all three.
            for (int i = 0; i < 5; i++)
            {
                flatParts[i] = new SkyLayer(me, "flare " + flareKinds[i], additive, art[i], 4000, false);
                frontParts[i] = new SkyLayer(me, "front flare " + flareKinds[i], additive, art[i], 4000, true);
            }
            flat = new FlareLayers { Glow = flatParts[0], Needle = flatParts[1], Hex = flatParts[2],
                                     Disc = flatParts[3], Ring = flatParts[4] };
            frontFlat = new FlareLayers { Glow = frontParts[0], Needle = frontParts[1],
                                          Hex = frontParts[2], Disc = frontParts[3], Ring = frontParts[4] };
            holeGlow = GlowStyles.For("hole", settings.Body);

            List<SkyLayer> inFrontList = new List<SkyLayer>(frontJets);
            inFrontList.Add(nearRays);
            inFrontList.Add(nearWisps);
            inFrontList.Add(nearGlow);
            inFrontList.AddRange(frontParts);
            inFront = inFrontList.ToArray();
            frontPass = new FrontPass();
            List<SkyLayer> allList = new List<SkyLayer>();
            allList.Add(halo);
            allList.Add(filaments);
            allList.Add(lobes);
            allList.Add(hotSpots);
            allList.Add(diskFar);
            allList.Add(arc);
            allList.Add(shadow);
            allList.Add(ring);
            allList.Add(diskNear);
            allList.Add(jetGlow);
            allList.Add(jetCore);
            allList.Add(core);
            allList.Add(clouds);
            allList.Add(coronaRays);
            allList.Add(coronaWisps);
            allList.Add(coronaLoops);
            allList.Add(glints);
            allList.Add(spikes);
            allList.Add(galaxyArt);
            allList.Add(sparks);
            allList.AddRange(flatParts);
            // The front layers are added to all as well, so Begin, End and Hide reach them along
            // with everything else.
            allList.AddRange(inFront);
            all = allList.ToArray();
            layers = new SkyLayers { Halo = halo, Filaments = filaments,
                Lobes = lobes, HotSpots = hotSpots, DiskFar = diskFar, Arc = arc,
                Shadow = shadow, Ring = ring, DiskNear = diskNear, JetGlow = jetGlow,
                JetCore = jetCore, Core = core, Spikes = spikes, Glints = glints,
                GalaxyArt = galaxyArt, Sparks = sparks };
            SkyLook look = settings.Look();
            // 0 when the other addon draws no jets.
            look.NearHandover = otherJetReach;
            shapes = new SkyShapes(look);
        }

        // Shaders have no single name across versions, so the first
        // that exists is used.
        static Shader FindShader(params string[] names)
        {
            foreach (string name in names)
            {
                Shader shader = Shader.Find(name);
                if (shader != null) return shader;
            }
            // Thrown into Start's catch, so with no shader nothing is drawn and no callback is
            // added.
            throw new InvalidOperationException("no usable shader among " + string.Join(", ", names));
        }

        static bool SceneHasSky()
        {
            GameScenes scene = HighLogic.LoadedScene;
            return scene == GameScenes.FLIGHT
                || scene == GameScenes.SPACECENTER
                || scene == GameScenes.TRACKSTATION;
        }

        // The camera that draws scaled space: the scaled camera, or the
        // planetarium camera.
        static bool IsScaledCamera(Camera cam)
        {
            if (ScaledCamera.Instance != null && cam == ScaledCamera.Instance.cam) return true;
            return PlanetariumCamera.fetch != null && cam == PlanetariumCamera.Camera;
        }

        void Update()
        {
            // Runs each frame, so leaving a sky scene clears everything and gives the lens back
            // even with no camera drawing.
            if (ready && !SceneHasSky()) HideAll();
            bool chord = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Control+Shift+F10 steps through the parts of the sky.
            if (ready && SceneHasSky() && chord && shiftHeld && Input.GetKeyDown(KeyCode.F10))
            {
                // Wraps from the last mode back to 0, everything.
                debugMode = (debugMode + 1) % DebugModes.Length;
                string said = "ValriNex shows: " + DebugModes[debugMode];
                Debug.Log("[ValriNex] " + said);
                ScreenMessages.PostScreenMessage(said, 4f, ScreenMessageStyle.UPPER_CENTER);
            }
        }

        // Nothing of the sky, and the lens object given back, for as
        // long as nothing is to be drawn.
        void HideAll()
        {
            decor.Hide();
            foreach (SkyLayer layer in all) layer.Hide();
            fieldLayer.Hide();
            frontPass.Clear();
            standingIn = false;
            if (lensHiddenByUs) SyncLens(new Vec3d(), false);
        }

        void BeforeCamera(Camera cam)
        {
            // onPreCull fires for every camera; only the one drawing scaled space gets the sky.
            if (!ready || cam == null || !SceneHasSky() || !IsScaledCamera(cam)) return;
            try
            {
                DimKerbol(cam);
                // Mode 1 hides everything; 0 is the full picture.
                if (debugMode == 1) HideAll(); else Draw(cam);
                errors.Succeeded();
            }
            catch (Exception e)
            {
                bool stop = !errors.Failed();
                // Only the first three errors of a run are logged in full, so a broken frame
                // doesn't flood the log every camera pass.
                if (errors.Run <= 3) {
                    Debug.LogError("[ValriNex] error while drawing (" + errors.Run + "): " + e);
                }
                // HideAll gets its own catch so a second failure while tidying up can't escape the
                // camera callback and skip the stop below.
                try { HideAll(); } catch (Exception) { }
                // ErrorStreak decides whether drawing goes on; when it doesn't, ready is cleared,
                // BeforeCamera returns at once from then on, and Update no longer hides anything
                // either.
                if (stop)
                {
                    ready = false;
                    Debug.LogError("[ValriNex] stopped drawing after " + errors.Run + " errors in a row");
                }
            }
        }

        static Vec3d V(Vector3d v) { return new Vec3d(v.x, v.y, v.z); }

        // Where the body is drawn, measured from the camera: by its
        // scaled body where it has one, else by its world position.
        static Vec3d Seen(CelestialBody b, Camera cam, Vector3d camWorld)
        {
            // A body without a scaled body is placed by its world position.
            if (b.scaledBody == null) return V(b.position - camWorld);
            Vector3 bodyNow = b.scaledBody.transform.position;
            Vector3 camNow = cam.transform.position;
            return SkyMath.FromCamera(new Vec3d(bodyNow.x, bodyNow.y, bodyNow.z),
                new Vec3d(camNow.x, camNow.y, camNow.z), ScaledSpace.ScaleFactor);
        }

        // Crossfade of KSP's own Kerbol: the farther it is, the more it
        // steps aside.
        void DimKerbol(Camera cam)
        {
            if (!settings.DimKerbol || Planetarium.fetch == null || Planetarium.fetch.Sun == null) return;
            CelestialBody star = Planetarium.fetch.Sun;
            // The scaled camera's position in world space, to measure Kerbol from.
            double size = Seen(star, cam, ScaledSpace.ScaledToLocalSpace(cam.transform.position)).Length;
            // While everything is off, Kerbol is kept whole.
            kerbolKept = debugMode == 1
                ? 1f : (float)SkyMath.FarFade(size, settings.KerbolFadeStart, settings.KerbolFadeEnd);
            dimmer.Apply(cam, star, kerbolKept);
        }

        // Every other addon's black hole, drawn as a compressed copy of
        // the jets on its own body.
        void SmallJets(Camera cam, Vector3d camWorld, double seconds, float day)
        {
            foreach (SmallJet j in smallJets)
            {
                if (j.Found == null)
                {
                    if (Time.realtimeSinceStartup < j.NextSearch) continue;
                    j.NextSearch = Time.realtimeSinceStartup + 5;
                    j.Found = FlightGlobals.Bodies.Find(candidate => candidate.bodyName == j.Body);
                    if (j.Found == null) continue;
                }
                CelestialBody b = j.Found;
                Vec3d seen = Seen(b, cam, camWorld);
                double distance = seen.Length;
                double size = j.Radii * b.Radius;
                // The NaN check and the four-radii limit skip a body the camera is at or close to.
                if (double.IsNaN(distance) || distance <= 4 * b.Radius) continue;
                // The jets fade in as their length over distance goes from 0.01 to 0.04: 100 radii
                // of a 1,000 km body seen from 10^10 m give 0.01, so nothing yet.
                float amount = (float)SkyShapes.Smooth(0.01, 0.04, size / distance) * day;
                if (amount <= 0) continue;
                // Built once, on the first frame the body is found and seen, since its radius sets
                // the size.
                if (j.Shapes == null)
                {
                    j.Shapes = new SkyShapes(new SkyLook { HorizonRadius = b.Radius,
                        NorthJet = size, SouthJet = size,
                        Opening = settings.Opening, Wobble = settings.Wobble,
                        Collimation = 10000 * b.Radius,
                        Lobes = false,
                        ThinAngle = 0.35, JetLight = settings.JetLight });
                }
                // The config normal is turned into world space every frame rather than stored
                // turned.
                Vector3d worldNormal = Planetarium.Rotation * j.Normal;
                Vector3d normal = worldNormal.normalized;
                Vector3d across = (Planetarium.Rotation * j.Across).normalized;
                j.Shapes.Jets(layers, seen, seen.Normalized, V(normal),
                    V(across), seconds, amount, front);
            }
        }

        void Draw(Camera cam)
        {
            if (FlightGlobals.Bodies == null) return;   // the game has no universe yet, nothing to measure by
            if (Planetarium.fetch == null || Planetarium.fetch.Sun == null) return;
            if (body == null)
            {
                if (Time.realtimeSinceStartup < nextBodySearch) return;   // one scan of the bodies every five seconds
                nextBodySearch = Time.realtimeSinceStartup + 5;
                body = FlightGlobals.Bodies.Find(b => b.bodyName == settings.Body);
                if (body == null) return;
            }

            Vector3 camWorld = cam.transform.position;
            Vector3d camWorldD = ScaledSpace.ScaledToLocalSpace(camWorld);
            Vec3d star = V(body.position - Planetarium.fetch.Sun.position);
            Vec3d seen = Seen(body, cam, camWorldD);
            double distance = seen.Length;
            // NaN or within 4 horizon radii: nothing is drawn, and HideAll also gives the lens
            // back.
            if (double.IsNaN(distance) || distance <= 4 * settings.HorizonRadius)
            {
                HideAll();
                return;
            }
            // 0 inside the black hole's sphere of influence, 1 once the
            // camera is two more spheres away.
            double stand = body.sphereOfInfluence;
            // For example, at twice the sphere of influence outside is (2 - 1) / 2 = 0.5; from
            // three spheres out it stays at 1.
            float outside = Mathf.Clamp01((float)((distance - stand) / (2 * stand)));
            Vec3d proper = seen.Normalized;
            double drawn = SkyMath.EffectiveDistance(distance, stand, settings.VirtualDistance);
            Vec3d towards = proper * drawn;

            // The disk's normal and the side across it, in the drawn space.
            Vec3d normal = SkyMath.JetAxis(star, new Vec3d(0, 1, 0));
            Vec3d sideways = Vec3d.Cross(normal, star.Normalized);
            Vec3d side = sideways.Normalized;
            // The radius the sky planes are placed at, derived from the camera's far plane.
            double world = SkyMath.ProxyRadius(cam.farClipPlane);
            float daylight = (float)Daylight(camWorldD,
                distance < body.sphereOfInfluence);

            // Every layer in all is opened here and closed at the End loop below; every shape call
            // in between writes into the open layers. The star field is not in all and does its
            // own Begin and End.
            foreach (SkyLayer layer in all) layer.Begin(world);

            double seconds = Time.realtimeSinceStartup;
            // The list is refilled by Stars (through Glows) and emptied by DrawFlares, so Stars
            // has to run before DrawFlares in this frame.
            flares.Clear();
            CelestialBody air = AirBody();
            // skyLight must be set before Stars runs: Glows compares each star with it to keep the
            // flare of the sky's own light up to 0.8 even in low daylight.
            skyLight = air != null ? LightSourceOf(air, distance < body.sphereOfInfluence) : null;
            if (outside > 0) shapes.Galaxy(layers, towards, normal, side, outside * daylight);
            // Zero in mode 5; otherwise it fades out as outside goes to 1 and as daylight drops
            // below 0.95, reaching 0 at 0.45.
            float fieldInner = debugMode == 5 ? 0f : settings.FieldLight * (1 - outside)
                * (float)SkyShapes.Smooth(0.45, 0.95, daylight);
            {
                shapes.Nucleus(layers, towards, normal, fieldInner);
                if (debugMode != 4) shapes.Filaments(layers, towards, normal, side,
                    star.Normalized, daylight);

                standingIn = outside < 1f && debugMode != 2 && SkyMath.StandInWanted(
                    settings.StandIn, SkyMath.NeedsStandIn(distance,
                        62.0 * settings.HorizonRadius, cam.farClipPlane), otherDrawsHole);
                // Where another addon draws the hole nearby, the jets go
                // in front of it.
                bool beyondJets = otherDrawsHole && !standingIn
                    && distance < 2500 * settings.HorizonRadius && !InAir(camWorldD);
                if (debugMode != 3) shapes.Jets(layers, towards, proper, normal, side, seconds, daylight,
                    beyondJets ? front : null);
                // Every other addon's black holes too.
                if (debugMode != 3) SmallJets(cam, camWorldD, seconds, daylight);
                if (outside > 0) shapes.Core(layers, towards,
                    normal, drawn, outside * daylight);

                if (standingIn) shapes.StandIn(layers, towards, proper, normal, side,
                        seconds, daylight);

                // Kerbol itself, as much as it has stepped aside.
                if (debugMode != 5 && kerbolKept < 1)
                {
                    Vec3d sun = Seen(Planetarium.fetch.Sun, cam, camWorldD);
                    Vec3d sunTowards, sunUp;
                    SkyShapes.Facing(sun, normal, out sunTowards, out sunUp);
                    // For example, with kerbolKept at 0.25 the sprite shows at 0.45 of daylight.
                    SkyShapes.StarSprite(layers, sun, sunTowards, sunUp, 0.0014, 0,
                        new Rgba(1f, 0.93f, 0.76f, 1f), 0.6f * (1 - kerbolKept) * daylight);
                }

                if (debugMode != 5) Stars(cam, camWorldD, normal, outside, daylight);

                if (debugMode != 7)
                {
                    // For example, at 400 horizon radii 20 · Rh / d is 0.05, so dot is 0.6; from
                    // 10000 radii out it is 0.002 and dot is 0.
                    double dot = 0.6 * SkyShapes.Smooth(0.002, 0.05,
                        20.0 * (settings.HorizonRadius / distance));
                    // As outside goes from 0 to 1, the amount moves from dot towards a fixed 0.3.
                    double amount = settings.FlareLight * daylight * (dot + (0.3 - dot) * outside);
                    HoleGlows(cam, camWorldD, body, towards, normal, settings.HorizonRadius,
                        holeGlow, new Rgba(0.68f, 0.68f, 1f, 1f), amount,
                        beyondJets, daylight);
                    DrawFlares(cam);
                }

                int unityLayer = SkyMath.SkyLayerFor(cam.cullingMask);
                Field(camWorld, seen * -1, normal, side, star.Normalized,
                    world, fieldInner, unityLayer);

                foreach (SkyLayer layer in all) layer.End(camWorld, unityLayer);
                frontPass.Draw(cam, inFront);

                SyncLens(normal, standingIn || (otherDrawsHole && outside < 1 && debugMode != 2));

                decor.Scan(body);
                if (debugMode != 6 && settings.Decorator != "never"
                    && decor.Count > 0)
                {
                    decor.Place(camWorld, proper, world * 0.9, drawn,
                        settings.HorizonRadius, normal, side, unityLayer,
                        cam.farClipPlane, settings.NorthJet, settings.SouthJet,
                        otherDrawsHole);
                }
                else decor.Hide();
                // A status line every five seconds, logged when it has
                // changed or is due.
                if (UnityEngine.Time.realtimeSinceStartup >= nextStatusCheck) {
                    nextStatusCheck = UnityEngine.Time.realtimeSinceStartup + 5.0f;
                    string camera = "-";
                    if (PlanetariumCamera.fetch != null
                            && PlanetariumCamera.fetch.target != null)
                        camera = PlanetariumCamera.fetch.target.name;
                    string near = "-";
                    // Nearest by drawn distance; its true world distance is logged beside it.
                    double nearestView = double.MaxValue;
                    double nearestWorld = 0;
                    foreach (StarLook other in settings.Stars) {
                        if (other.Found == null) continue;
                        Vec3d onScreen = Seen(other.Found, cam, camWorldD);
                        double onViewDistance = onScreen.Length;
                        if (onViewDistance < nearestView) {
                            nearestView = onViewDistance;
                            near = other.Body;
                            Vector3d worldPos = other.Found.position - camWorldD;
                            nearestWorld = worldPos.magnitude;
                        }
                    }
                    string snapshot = HighLogic.LoadedScene + "|" + camera + "|" + debugMode
                        + "|" + standingIn + "|" + near;
                    if (SkyMath.StatusDue(UnityEngine.Time.realtimeSinceStartup, lastStatusAt, snapshot != lastStatusKey)) {
                        lastStatusAt = UnityEngine.Time.realtimeSinceStartup;
                        lastStatusKey = snapshot;
                        UnityEngine.Debug.Log(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "[ValriNex] status: {0}, distance {1:G3} m, drawn at {2:G3} m, " +
                            "outside {3:F2}, stand-in {4}, day {5:F2}, prefabs {6}, mode {7}, " +
                            "focus {8}, nearest star {9} at {10:G3} m " +
                            "(by world position {11:G3} m)",
                            HighLogic.LoadedScene, distance, drawn, outside,
                            standingIn, daylight, decor.Count, debugMode,
                            camera, near, nearestView, nearestWorld));
                    }
                }
                // Logged once for each scene the camera draws in.
                if (loggedScene != HighLogic.LoadedScene) {
                    loggedScene = HighLogic.LoadedScene;
                    UnityEngine.Debug.Log(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "[ValriNex] {0}: distance {1:G4} m, drawn at {2:G4} m, " +
                        "camera far plane {3:G4}, proxy radius {4:G4}, stand-in {5}, " +
                        "layer {6}, camera mask {7}",
                        loggedScene, distance, drawn, cam.farClipPlane,
                        world, standingIn, unityLayer, cam.cullingMask));
                }
            }
        }

        // How far out the flares are placed from the camera.
        static double FlareDepth(Camera cam)
        {
            // The near plane times 20, never less than 100, times 6000: a 0.5 m near plane gives
            // 600,000, a 10 m one 1,200,000.
            return Math.Max(cam.nearClipPlane * 20.0, 100.0) * 6000.0;
        }

        // The camera's axes and field of view, for placing flares.
        static FlareView View(Camera cam)
        {
            Transform t = cam.transform;
            Vector3 forward = t.forward;
            Vector3 right = t.right;
            Vector3 up = t.up;
            return new FlareView {
                Forward = new Vec3d(forward.x, forward.y, forward.z),
                Right = new Vec3d(right.x, right.y, right.z),
                Up = new Vec3d(up.x, up.y, up.z),
                TanHalfHeight = Math.Tan(cam.fieldOfView * Math.PI / 360.0),
                Aspect = cam.aspect };
        }

        // How much of a light at this place is left uncovered by the
        // bodies nearer to the camera; the black hole's body covers
        // with its shadow's size.
        double Visible(Camera cam, Vector3d camWorld, CelestialBody self, Vec3d at, double radius)
        {
            double distance = at.Length;
            double left = 1;
            // The Min keeps Asin in range when the camera is within radius of the light; the angle
            // is then π/2.
            double lightAngle = Math.Asin(Math.Min(1, radius / distance));
            Vec3d direction = at.Normalized;
            foreach (CelestialBody other in FlightGlobals.Bodies)
            {
                if (other == self) continue;
                Vec3d otherSeen = Seen(other, cam, camWorld);
                double otherDistance = otherSeen.Length;
                if (otherDistance <= 0 || otherDistance >= distance) continue;
                // Other bodies cover with their radius; the black hole's body covers with 2.598
                // times its radius, the same size the star field keeps clear below.
                double cover = other == body ? other.Radius * 2.598 : other.Radius;
                double coverAngle = Math.Asin(Math.Min(1, cover / otherDistance));
                // The ratio is clamped to [-1, 1] because rounding can push it just outside, where
                // Acos returns NaN.
                double apart = Math.Acos(Math.Max(-1, Math.Min(1,
                    Vec3d.Dot(otherSeen, direction) / otherDistance)));
                left *= SkyFlare.Uncovered(apart, coverAngle, lightAngle);
                // Once less than 1% is left, the remaining bodies are not checked.
                if (left < 0.01) return 0;
            }
            return left;
        }

        // A star's corona, and its lens flare queued for DrawFlares.
        void Glows(StarLook star, Camera cam, Vector3d camWorld, Vec3d rel, double distance,
                   Vec3d right, Vec3d up, float day)
        {
            CelestialBody s = star.Found;
            GlowStyle style = star.Glow;
            Rgba colour = new Rgba(star.Colour.r, star.Colour.g, star.Colour.b, 1);
            double beat = star.Look == "pulsar"
                ? 0.35 + 0.65 * SkyMath.Pulse(Time.realtimeSinceStartup) : 1;
            // Fades in as the corona's angular reach goes from 0.003 to 0.012 radians, and from
            // 0.4 to full strength as the distance goes from 1.2 radii out to style.Reach radii
            // out.
            float boost = (float)(settings.CoronaLight * day * beat
                * SkyShapes.Smooth(0.003, 0.012, Math.Asin(Math.Min(1, style.Reach * s.Radius / distance)))
                * (0.4 + 0.6 * SkyShapes.Smooth(1.2, style.Reach, distance / s.Radius)));
            if (boost > 0.01f)
            {
                if (SkyMath.NeedsStandIn(distance, s.Radius, cam.farClipPlane))
                {
                    // Where the star's body itself would fall beyond the far plane, a disk 40%
                    // towards white stands in for its face.
                    Rgba face = Rgba.Lerp(colour, new Rgba(1, 1, 1, 1), 0.4f);
                    face.a = Mathf.Clamp01(boost);
                    SkyCorona.Disk(coronaLoops, rel, right, up, s.Radius, face);
                }
                SkyCorona.Draw(coronaRays, coronaWisps, coronaLoops, rel, right, up, s.Radius,
                    style, colour, Time.realtimeSinceStartup, boost);
                // Logged once per star, the first time its corona shows.
                if (!star.Said)
                {
                    star.Said = true;
                    Debug.Log("[ValriNex] corona on " + star.Body + " (" + star.Kind + ")");
                }
            }
            // The sky's own light keeps at least 0.8 of the flare even when daylight is lower.
            double flare = settings.FlareLight * beat
                * SkyFlare.Strength(star.Luminosity, distance, s.Radius)
                * (s == skyLight ? Math.Max(day, 0.8f) : day);
            // Written as !(x > 0.02) so a NaN strength returns here as well.
            if (!(flare > 0.02)) return;
            flare *= Visible(cam, camWorld, s, rel, s.Radius);
            if (flare > 0.02)
            {
                flares.Add(new PendingFlare { At = rel, Strength = flare, Style = style,
                    Colour = colour, Radius = s.Radius });
            }
        }

        // The strongest queued flares, as many as there are slots.
        void DrawFlares(Camera cam)
        {
            if (flares.Count == 0) return;
            // Strongest first, so the loop below spends the MostFlares slots on the brightest; the
            // rest are dropped this frame.
            flares.Sort((x, y) => y.Strength.CompareTo(x.Strength));
            FlareView view = View(cam);
            for (int i = 0; i < flares.Count && i < MostFlares; i++)
            {
                SkyFlare.Draw(flat, view, flares[i].At, flares[i].Style, flares[i].Colour,
                    Time.realtimeSinceStartup, (float)flares[i].Strength, FlareDepth(cam),
                    flares[i].Radius);
            }
        }

        // The corona lamps on both sides of a black hole along its axis,
        // and the flare of the one facing the camera.
        void HoleGlows(Camera cam, Vector3d camWorld, CelestialBody hole, Vec3d at,
                       Vec3d axis, double radius, GlowStyle style, Rgba colour,
                       double flare, bool late, float day)
        {
            double distance = at.Length;
            Vec3d proper = at.Normalized;
            // 0 when the camera looks down the axis, where the cross product is near 0, rising to
            // full once the sine of the angle off the axis reaches 0.6.
            double face = SkyShapes.Smooth(0.2, 0.6,
                Vec3d.Cross(proper, axis).Length);
            // The lamps sit 7 horizon radii out along the axis on either side: for a 1000 km
            // radius that is 7000 km.
            double width = 7 * radius;
            float boost = (float)(settings.CoronaLight * day * face
                * SkyShapes.Smooth(0.002, 0.01, 4 * radius / distance));
            // at points from the camera to the hole, so side is the axis direction that points
            // back towards the camera; with it, s = +1 below is always the nearer lamp.
            Vec3d side = Vec3d.Dot(axis, proper) < 0 ? axis : axis * -1;
            for (int s = -1; s <= 1; s += 2)
            {
                Vec3d loop = at + side * (s * width);
                Vec3d lookAt, lookUp;
                SkyShapes.Facing(loop, axis, out lookAt, out lookUp);
                // When late is false both lamps stay in the normal layers.
                bool front = late && s > 0;       // only the near one goes in front
                SkyCorona.Lamp(front ? nearRays : coronaRays,
                    front ? nearWisps : coronaWisps,
                    front ? nearGlow : coronaLoops,
                    loop, lookAt, lookUp, radius, style, colour,
                    Time.realtimeSinceStartup, boost);
            }

            Vec3d loops = at + side * width;
            double resolved = flare * face;   // where the side is in view
            // As above, a NaN is rejected here too.
            if (!(resolved > 0.02)) return;
            // The flare's light is treated as 4 radii across when checking how much of it nearer
            // bodies cover.
            resolved *= Visible(cam, camWorld, hole, loops, 4 * radius);
            if (resolved > 0.02)
            {
                SkyFlare.Draw(late ? frontFlat : flat, View(cam),
                    loops, style, colour, Time.realtimeSinceStartup,
                    (float)resolved, FlareDepth(cam), 0);
            }
        }

        // Another black hole's corona and flare, around its own axis.
        void SmallHoleGlows(StarLook star, Camera cam, Vector3d camWorld, Vec3d rel,
                             double distance, float day)
        {
            CelestialBody body = star.Found;
            SmallJet j = smallJets.Find(i => i.Body == star.Body);
            // Black holes with no SmallJet entry get this fixed tilt.
            Vector3d worldNormal = j != null ? j.Normal : new Vector3d(0.3, 0.9, 0.2).normalized;
            Vector3d normal = (Planetarium.Rotation * worldNormal).normalized;
            // Lamps and flare go in front only within 3000 radii of a configured small jet and
            // with the camera out of any atmosphere.
            bool close = j != null && distance < 3000 * body.Radius && !InAir(camWorld);
            double flare = settings.FlareLight * day
                * SkyFlare.Strength(star.Luminosity, distance, body.Radius);
            HoleGlows(cam, camWorld, body, rel, V(normal), body.Radius, star.Glow,
                new Rgba(star.Colour.r, star.Colour.g, star.Colour.b, 1), flare, close, day);
        }

        void Field(Vector3 scaledCamera, Vec3d eye, Vec3d axis, Vec3d side, Vec3d depth,
                   double radius, float light, int unityLayer)
        {
            // Below 0.01 the field is hidden rather than rebuilt at a near-zero light.
            if (light <= 0.01f) { fieldLayer.Hide(); return; }
            Vec3d state = new Vec3d(
                Vec3d.Dot(eye, side), Vec3d.Dot(eye, axis), Vec3d.Dot(eye, depth));
            // Rebuilt when the eye has drifted or the field has changed
            // (light, size), not every frame.
            if (!fieldLayer.Built
                || (state - fieldEye).Length > 1.0e12
                || Math.Abs(light - fieldLight) > 0.01f
                || radius != fieldRadius)
            {
                fieldEye = state;
                fieldLight = light;
                fieldRadius = radius;
                fieldLayer.Begin(radius);
                field.Draw(fieldLayer, state, 2.598 * settings.HorizonRadius, light);
                fieldLayer.End(scaledCamera, unityLayer);
            }
            // The field's forward follows the direction of the star and its up the disk axis.
            Quaternion rotation = Quaternion.LookRotation(
                new Vector3((float)depth.x, (float)depth.y, (float)depth.z),
                new Vector3((float)axis.x, (float)axis.y, (float)axis.z));
            fieldLayer.Show(scaledCamera, rotation, unityLayer);
        }

        // The body whose atmosphere is around the camera, if any: in
        // flight the main body, at the Space Center the home body.
        static CelestialBody AirBody()
        {
            // In map view no atmosphere counts as around the camera.
            if (MapView.MapIsEnabled) return null;
            CelestialBody body = null;
            if (HighLogic.LoadedScene == GameScenes.FLIGHT) body = FlightGlobals.currentMainBody;
            else if (HighLogic.LoadedScene == GameScenes.SPACECENTER)
                body = FlightGlobals.GetHomeBody();
            return body != null && body.atmosphere ? body : null;
        }

        // Whether the camera is inside that body's atmosphere.
        static bool InAir(Vector3d camWorld)
        {
            CelestialBody body = AirBody();
            // Inside means less than atmosphereDepth above the surface.
            return body != null && (camWorld - body.position).magnitude
                - body.Radius < body.atmosphereDepth;
        }

        // How much of the sky shows through the air: 1 without air,
        // fading by height and by how high the light source stands.
        double Daylight(Vector3d camWorld, bool inSystem)
        {
            CelestialBody body = AirBody();
            if (body == null) return 1;
            Vector3d sky = camWorld - body.position;
            double height = sky.magnitude - body.Radius;
            CelestialBody light = LightSourceOf(body, inSystem);
            // The sine of the light's height in the sky: 1 straight overhead, 0 on the horizon,
            // negative below it.
            double sin = Vector3d.Dot((light.position - camWorld).normalized, sky.normalized);
            return SkyMath.DayFade(height, body.atmosphereDepth, sin);
        }

        // Whose light a body is in: walking out along its reference
        // bodies until the black hole, a star or a configured star is
        // met; otherwise the sun, or the black hole when the camera is
        // inside its system.
        CelestialBody LightSourceOf(CelestialBody air, bool inSystem)
        {
            // The walk starts at the reference body, so the air body is never its own light.
            CelestialBody source = air.referenceBody;
            while (source != null && source != body && !source.isStar
                && !settings.Stars.Exists(s => s.Body == source.bodyName))
                source = source.referenceBody;
            if (source != null) return source;
            // With no reference found, the sun lights bodies outside the black hole's system, and
            // the black hole lights those inside it.
            if (!inSystem) return Planetarium.fetch.Sun;
            return body;
        }

        // The configured stars: their glints and spikes, coronas and
        // flares, and the winds and clouds around them.
        void Stars(Camera cam, Vector3d camWorld, Vec3d axis, float outside, float day)
        {
            float planeVisibility = cam.farClipPlane;
            foreach (StarLook star in settings.Stars)
            {
                if (star.Found == null)
                {
                    if (Time.realtimeSinceStartup < star.NextSearch) continue;
                    star.NextSearch = Time.realtimeSinceStartup + 5;
                    star.Found = FlightGlobals.Bodies.Find(b => b.bodyName == star.Body);
                    if (star.Found == null) continue;
                }
                CelestialBody s = star.Found;
                Vec3d seen = Seen(s, cam, camWorld);
                double distance = seen.Length;
                // Skipped at or within 1.05 radii of the star.
                if (double.IsNaN(distance) || distance <= s.Radius * 1.05) continue;

                double glintDistance, glintSize;
                SkyMath.StarGlint(star.Luminosity, distance, s.Radius,
                    planeVisibility, out glintDistance, out glintSize);
                // The glint is never smaller than StarSize gives for this distance.
                glintDistance = Math.Max(glintDistance,
                    SkyMath.StarSize(star.Luminosity, distance, outside));

                float light = settings.StarLight * day;
                float strength = (float)glintSize * light;
                if (star.Look == "pulsar")
                    strength *= (float)SkyMath.Pulse(Time.realtimeSinceStartup);
                Vec3d towards, up;
                SkyShapes.Facing(seen, axis, out towards, out up);
                double total = glintDistance * distance;
                Color colour = star.Colour;
                if (strength > 0.01f)
                {
                    Rgba dot = new Rgba(colour.r, colour.g, colour.b, 1);
                    // A black hole's own star gets no spikes.
                    bool hole = star.Look == "hole";
                    // Black holes get no spikes and a dimmer glint.
                    double length = hole ? 0 : SkyMath.SpikeLength(
                        star.Luminosity, glintDistance);
                    // The spikes go quiet as the star's own flare comes up.
                    if (debugMode != 7)
                    {
                        // Spikes are full while the flare strength is below 0.05 and gone once it
                        // reaches 0.35.
                        length *= 1 - SkyShapes.Smooth(0.05, 0.35,
                            settings.FlareLight * SkyFlare.Strength(
                                star.Luminosity, distance, s.Radius));
                    }
                    SkyShapes.StarSprite(layers, seen, towards, up,
                        glintDistance, length, dot, hole ? strength * 0.6f : strength);
                    if (!hole)
                    {
                        Rgba flash = Rgba.Lerp(dot, new Rgba(1, 1, 1, 1), 0.7f);
                        flash.a = Mathf.Clamp01(strength);
                        SkyShapes.Billboard(layers.Glints, seen,
                            towards * (total * 0.32), up * (total * 0.32), flash);
                    }
                }
                if (debugMode != 7)
                {
                    if (star.Look == "hole") SmallHoleGlows(star, cam, camWorld,
                        seen, distance, day);
                    else Glows(star, cam, camWorld, seen, distance, towards, up, day);
                }

                // outside of at most 0.5 means the camera is within twice the sphere of influence
                // of the black hole.
                if (outside <= 0.5f)
                {
                    if (star.Look == "wind")
                    {
                        // Never smaller than 14 star radii.
                        double size = Math.Max(3.5 * total, 14 * s.Radius);
                        Color cloudColour = star.Colour;
                        cloudColour.a = Mathf.Clamp01(0.16f * light);
                        clouds.Billboard(seen, towards * size, up * size, cloudColour);
                    }
                    else if (star.Look == "cloud")
                    {
                        DustCloud(star, s, seen, distance, total, light);
                    }
                }
            }
        }

        // A dust cloud around a star: one patch stretched along the
        // star's orbital motion, more or less by how far along its orbit
        // it is from the black hole.
        void DustCloud(StarLook star, CelestialBody s, Vec3d rel, double distance,
                       double size, float k)
        {
            if (s.orbit == null || body == null) return;
            double UT = Planetarium.GetUniversalTime();
            // Only the direction of this difference is used, after the line-of-sight part is
            // removed below.
            Vector3d velocity = s.orbit.getPositionAtUT(UT + 100000) - s.orbit.getPositionAtUT(UT);
            Vec3d drift = V(velocity);
            Vec3d proper = rel.Normalized;
            Vec3d side = drift - proper * Vec3d.Dot(drift, proper);
            // Where the motion is along the line of sight, any side will do.
            if (side.Length <= 0 || side.IsBad) side = SkyMath.RibbonSide(rel, new Vec3d(0, 1, 0));
            side = side.Normalized;
            Vec3d normal = Vec3d.Cross(proper, side).Normalized;
            // The orbit's periapsis and apoapsis: a = 10^10 m with e = 0.2 gives 8·10^9 and
            // 1.2·10^10 m.
            double starSize = s.orbit.semiMajorAxis * (1 - s.orbit.eccentricity);
            double starEdge = s.orbit.semiMajorAxis * (1 + s.orbit.eccentricity);
            double stretch = SkyMath.CloudStretch(
                (s.position - body.position).magnitude, starSize, starEdge);
            double width = Math.Max(3 * size, 20 * s.Radius);
            Color colour = star.Colour;
            colour.a = Mathf.Clamp01(0.45f * k);
            // Stretched along the motion by stretch, and narrowed across it by the square root, so
            // a stretch of 4 gives 4 times the width one way and half the other.
            clouds.Billboard(rel, side * (width * stretch),
                normal * (width / Math.Sqrt(stretch)), colour);
        }

        // The Singularity object on the black hole's scaled body: its
        // disk normal follows ours, and its mesh is hidden while this
        // draws the hole, and given back afterwards.
        void SyncLens(Vec3d axis, bool hide)
        {
            try
            {
                if (lens == null)
                {
                    if (body == null || body.scaledBody == null
                        || Time.realtimeSinceStartup < nextLensSearch) return;
                    // One walk over the scaled body's components every two
                    // seconds, later every thirty, until one shows up.
                    nextLensSearch = Time.realtimeSinceStartup + (lensSearches < 5 ? 2 : 30);
                    foreach (MonoBehaviour behaviour in
                        body.scaledBody.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        if (behaviour == null
                            || behaviour.GetType().Name != "SingularityObject") continue;
                        lens = behaviour;
                        lensMaterial = behaviour.GetType().GetField("singularityMaterial",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        lensCopyMaterial = behaviour.GetType().GetField("stackedCopyMaterial",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        lensRenderer = behaviour.GetType().GetField("singularityMeshRenderer",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        Debug.Log("[ValriNex] found Singularity object on " + body.bodyName);
                        break;
                    }
                    if (lens == null)
                    {
                        // Warned once, on the fifth failed walk.
                        if (++lensSearches == 5) Debug.LogWarning("[ValriNex] no Singularity object found on "
                            + body.bodyName);
                        return;
                    }
                }
                // HideAll passes a zero vector; this check keeps that from overwriting the disk
                // normal with zero.
                if (axis.Length > 0.5)
                {
                    Vector3 normal = new Vector3((float)axis.x, (float)axis.y, (float)axis.z);
                    SetNormal(lensMaterial, normal);
                    SetNormal(lensCopyMaterial, normal);
                }
                if (lensRenderer != null)
                {
                    MeshRenderer renderer = lensRenderer.GetValue(lens) as MeshRenderer;
                    // The mesh is only switched off when it is on, and lensHiddenByUs records
                    // that, so only a renderer this class hid is ever switched back on.
                    if (renderer != null && hide && renderer.enabled)
                    {
                        renderer.enabled = false;
                        lensHiddenByUs = true;
                    }
                    else if (renderer != null && !hide && lensHiddenByUs)
                    {
                        renderer.enabled = true;
                        lensHiddenByUs = false;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ValriNex] could not adjust Singularity: " + e.Message);
                // After a failure the lens is dropped and nextLensSearch is pushed to
                // float.MaxValue, so it is never searched for again this session.
                lens = null;
                nextLensSearch = float.MaxValue;
            }
        }
        void SetNormal(System.Reflection.FieldInfo field, Vector3 normal)
        {
            if (field == null) return;
            Material material = field.GetValue(lens) as Material;
            // Sets the disk normal on the Singularity shader through its diskNormal property.
            if (material != null) material.SetVector("diskNormal", normal);
        }
    }
}
