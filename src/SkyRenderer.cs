using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace ValriNex {
    /// <summary>
    /// Lives on a Unity object: Start runs once, Update every frame, and BeforeCamera for every
    /// camera about to cull, though it only acts on the scaled-space and planetarium cameras.
    /// Fields below are shared across these calls; most layers are null until Setup has run.
    /// </summary>
    public class SkyRenderer : MonoBehaviour {
        /// <summary>
        /// One layer per star surface kind, indexed by GlowStyle.Surface. Slot 0 is never created,
        /// because Setup's loops start at 1 and Face returns before FaceLayer when Surface is 0.
        /// </summary>
        readonly SkyLayer[] faces = new SkyLayer[SkySurface.Textures.Length];
        readonly StarUniforms starNumbers = new StarUniforms();
        /// <summary>
        /// Remembers arrivals at wormhole bodies; WatchForTransit replaces it with a fresh one
        /// whenever the scene is not flight, so nothing carries over between flights.
        /// </summary>
        GateWatch gateWatch = new GateWatch();
        /// <summary>
        /// A negative value means no transit is playing; Transit puts it back to -1 once 2.2 s have
        /// passed.
        /// </summary>
        float transitAt = -1f;                                  // when this run stepped through a gate
        /// <summary>
        /// Body names from StellarEffects' neutron star and black hole configs, filled only when it
        /// is installed and can draw here; Face, Magnetar and Glows skip or trim their own drawing
        /// for these bodies.
        /// </summary>
        readonly HashSet<string> drawnByStellarEffects = new HashSet<string>();
        private const int MostFlares = 3;
        /// <summary>
        /// A star's lens flare, recorded by Glows while Stars walks the stars and drawn only later
        /// by DrawFlares, once all candidates are known and can be ranked.
        /// </summary>
        private struct PendingFlare { public Vec3d At; public CelestialBody Body; public double Strength; public GlowStyle Style; public Rgba Colour; public double Radius; }
        readonly List<PendingFlare> flares = new List<PendingFlare>();
        /// <summary>
        /// The flare strengths in sorted order, cleared and refilled each frame, so one list serves
        /// every frame.
        /// </summary>
        private readonly List<double> unhidden = new List<double>();
        /// <summary>
        /// Output arrays handed to SkyFlare.Brightest: indices into the sorted flares list and the
        /// faded strengths to draw them at.
        /// </summary>
        private readonly int[] brightest = new int[MostFlares];
        private readonly double[] strengths = new double[MostFlares];

        SkySettings settings;
        readonly List<SmallJet> smallJets = new List<SmallJet>();
        /// <summary>
        /// Applies and later restores the fading of Kerbol's own drawing; BeforeCamera calls its
        /// Restore when drawing stops for good.
        /// </summary>
        readonly KerbolDimmer dimmer = new KerbolDimmer();
        /// <summary>
        /// Below 1, Draw adds a replacement star sprite at 0.6 × (1 − kerbolKept) × daylight: kept
        /// at 0.25 in full dark gives 0.45.
        /// </summary>
        float kerbolKept = 1f;                                  // set by DimKerbol every frame

        readonly DecoratorAnchor decor = new DecoratorAnchor();
        /// <summary>
        /// Counts failed frames in a row; BeforeCamera reports each success and, after each
        /// failure, asks it whether to keep drawing.
        /// </summary>
        readonly ErrorStreak errors = new ErrorStreak(30);
        /// <summary>
        /// Both feed SkyMath.StatusDue, which decides from the time of the last status line and
        /// whether the key has changed.
        /// </summary>
        double lastStatusAt = double.NegativeInfinity;
        string lastStatusKey = "";

        /// <summary>
        /// Filled by FindDarkDisks; RestoreDisks sets an entry's Lit once it has found that body's
        /// Singularity object and skips the entry from then on.
        /// </summary>
        readonly List<DarkDisk> disksToRestore = new List<DarkDisk>();

        static readonly string[] DebugModes = new string[] {
            "everything",
            "nothing (all ValriNex drawing off)",
            "no stand-in black hole",
            "no jets",
            "no filaments",
            "no stars",
            "no Unity prefabs",
            "no coronas or lens flares",
            "no solar wind, bow shocks, meteors or wormhole effects",
        };
        /// <summary>
        /// The configured black hole body; Draw looks it up by name at most every 5 s until found,
        /// and returns without drawing until then.
        /// </summary>
        CelestialBody body;
        SkyLayer halo, filaments, lobes, hotSpots, jetGlow, jetCore, core, diskFar, arc, shadow, ring, diskNear, glints, clouds, spikes, coronaRays, coronaWisps, coronaLoops, spots;
        SkyLayer boil;
        SkyLayer rim;
        StarShaderPool starShaders;
        /// <summary>
        /// Set by Draw just before Stars, so that Face can hand the proxy radius, the camera's
        /// scaled position and its Unity layer to the star shader pool.
        /// </summary>
        double proxyRadius;
        Vector3 eyeAt;
        int eyeLayer;
        SkyLayer windStreaks, windPuffs, windBands;
        SkyLayer gateLight, gateFlow, gateMotes, gateGlint, gateSpikes;
        GateLayers gateLayers;
        SkyLayer meteors;
        SkyLayer transitStreaks, transitGlow;
        Rgba transitColour;
        SkyLayer galaxyArt, sparks, fieldLayer;
        /// <summary>
        /// The star field is cached: Field rebuilds it only when the eye moves more than 1e12, the
        /// light changes by more than 0.01, or the proxy radius changes.
        /// </summary>
        StarField field;
        Vec3d fieldEye;
        double fieldRadius;
        float fieldLight;
        SkyLayer nearRays, nearWisps, nearGlow;
        FlareLayers flat, frontFlat;
        GlowStyle holeGlow;
        /// <summary>
        /// The star whose light the current atmosphere is in, or null when no atmosphere applies;
        /// set by Draw before Stars and Meteors read it.
        /// </summary>
        CelestialBody skyLight;
        /// <summary>
        /// After Setup, all also holds the screen flares, star faces, spots, network, limb and
        /// every front layer, and Draw begins and ends each of them every frame; fieldLayer and the
        /// star shader pool are not in it, so HideAll hides them separately.
        /// </summary>
        SkyLayer[] all;                                          // for HideAll, which must hide every one
        SkyLayer[] inFront;                                      // drawn again after the scene, close in front
        /// <summary>
        /// Passed to the jet drawing as its target when the jets should be drawn close in front;
        /// null is passed when they belong on the sky.
        /// </summary>
        SkyLayers front;                                          // the jets, close in front, when the hole's
                                                                 // own jets are drawn too
        FrontPass frontPass;
        /// <summary>
        /// Created only when SaveLensMemory is set; it is updated on the scaled camera and restored
        /// when drawing stops.
        /// </summary>
        LensMemory lensMemory;
        SkyShapes shapes;
        SkyLayers layers;
        /// <summary>
        /// True only after Start completed; BeforeCamera clears it after too many failed frames in
        /// a row, which turns both Update and drawing off for good.
        /// </summary>
        bool ready;
        float nextBodySearch, nextStatusCheck;
        GameScenes loggedScene;

        /// <summary>
        /// Singularity's object on the hole body and the fields read from it by reflection, found
        /// by SyncLens; any of the three fields may be null if that version lacks it.
        /// </summary>
        Component lens;
        FieldInfo lensMaterial, lensCopyMaterial, lensRenderer;
        /// <summary>
        /// lensHiddenByUs records that this code switched Singularity's renderer off, so only then
        /// is it switched back on. otherDrawsHole is true when StellarEffects has a hole config for
        /// the configured body and can draw it.
        /// </summary>
        bool standingIn, lensHiddenByUs, otherDrawsHole;
        float nextDiskCheck, nextLensSearch;
        /// <summary>
        /// Failed lens searches so far: the first five retry every 2 s, later ones every 30 s.
        /// </summary>
        int lensSearches;
        /// <summary>
        /// Index into DebugModes, stepped by the hotkey in Update and wrapped back to 0.
        /// </summary>
        int debugMode;

        /// <summary>
        /// Sets up once, in order: settings, lens map size, then layers, small jets, StellarEffects
        /// stars and dark disks. Any exception is logged and leaves ready false with no camera
        /// hook, so nothing is drawn.
        /// </summary>
        void Start() {
            try {
                settings = SkySettings.Load();
                if (settings == null) {
                    Debug.Log("[ValriNex] no VALRINEX config, nothing to draw");
                    return;
                }
                // Runs before Setup, whose LensMemory is built from the same lens configs.
                FitLensesToThisComputer();
                ConfigNode otherHole = StellarEffectsHole(settings.Body);
                otherDrawsHole = otherHole != null;
                // The other hole's jet reach becomes SkyLook.NearHandover; it is 0 when
                // StellarEffects does not draw the hole or draws it without jets.
                Setup(JetReach(otherHole));
                FindSmallJets();
                FindStellarEffectsStars();
                FindDarkDisks();
                if (otherDrawsHole)
                    Debug.Log("[ValriNex] StellarEffects draws " + settings.Body + ": stand-in black hole off (standIn = always to keep it)");
                ready = true;
                // Hooked last, so BeforeCamera never runs on a half-built renderer; OnDestroy
                // unhooks it.
                Camera.onPreCull += BeforeCamera;
            } catch (Exception e) {
                Debug.LogError("[ValriNex] setup failed: " + e);
            }
        }

        // Whether StellarEffects is loaded.
        static bool StellarEffectsInstalled() {
            // Matches the assembly name exactly, case included.
            foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                if (a.name == "StellarEffects") return true;
            return false;
        }

        // Whether StellarEffects' black hole shader is there and can draw on this machine.
        static bool StellarEffectsCanDraw() {
            // Only the first shader with this exact name is judged; SkyMath.OthersCanDraw decides
            // from whether it was found, whether the GPU supports it, and whether this is the
            // Windows player.
            bool windows = Application.platform == RuntimePlatform.WindowsPlayer;
            foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
                if (s != null && s.name == "Hidden/StellarEffects/BlackHole")
                    return SkyMath.OthersCanDraw(true, s.isSupported, windows);
            return SkyMath.OthersCanDraw(false, false, windows);
        }

        static ConfigNode StellarEffectsHole(string bodyName) {
            // Returns the first config whose trimmed body value equals bodyName exactly, or null
            // when StellarEffects is absent or cannot draw, so callers treat "cannot draw" like
            // "no config".
            if (!StellarEffectsInstalled() || !StellarEffectsCanDraw())
                return null;
            foreach (ConfigNode cn in GameDatabase.Instance.GetConfigNodes("STELLAREFFECTS_BLACKHOLE"))
                if (cn.HasValue("body") && cn.GetValue("body").Trim() == bodyName)
                    return cn;
            return null;
        }

        // Neutron stars and black holes both.
        void FindStellarEffectsStars() {
            // Only when StellarEffects will really draw; otherwise the set stays empty and this
            // renderer draws those stars itself.
            if (!StellarEffectsInstalled() || !StellarEffectsCanDraw())
                return;
            string[] k = new string[] { "STELLAREFFECTS_NEUTRONSTAR", "STELLAREFFECTS_BLACKHOLE" };
            // Names are trimmed; a body listed more than once is kept once by the set.
            foreach (string kind in k)
                foreach (ConfigNode cn in GameDatabase.Instance.GetConfigNodes(kind))
                    if (cn.HasValue("body"))
                        drawnByStellarEffects.Add(cn.GetValue("body").Trim());
        }

        // When StellarEffects cannot draw here, its black holes are remembered so that Singularity's
        // disk can be switched back on for them.
        void FindDarkDisks() {
            // The opposite case to the methods above: StellarEffects is installed but cannot draw
            // here, so its holes would have no disk unless Singularity draws one.
            disksToRestore.Clear();
            if (!StellarEffectsInstalled() || StellarEffectsCanDraw())
                return;
            foreach (ConfigNode cn in GameDatabase.Instance.GetConfigNodes("STELLAREFFECTS_BLACKHOLE")) {
                // SkyMath.DiskIsOurs decides, from the configured body and this one, which holes
                // get their Singularity disk back.
                if (cn.HasValue("body") && SkyMath.DiskIsOurs(settings.Body, cn.GetValue("body").Trim())) {
                    DarkDisk dd = new DarkDisk();
                    dd.Body = cn.GetValue("body").Trim();
                    disksToRestore.Add(dd);
                }
            }
            // Logged whenever StellarEffects is installed but cannot draw, even when no disk was
            // added.
            Debug.Log("[ValriNex] StellarEffects cannot draw on this machine "
                + "(its shaders are built for Windows): drawing without it");
        }

        // Every 2 s rather than every frame.
        void RestoreDisks() {
            // Throttled to every 2 s by real time, and a no-op once the list is empty.
            if (disksToRestore.Count == 0 || Time.realtimeSinceStartup < nextDiskCheck)
                return;
            nextDiskCheck = Time.realtimeSinceStartup + 2f;
            foreach (DarkDisk dd in disksToRestore) {
                if (dd.Lit != null) continue;
                string name = dd.Body;
                // Body lookup by exact name; bodies not yet loaded or without a scaled body are
                // tried again on a later check.
                CelestialBody b = FlightGlobals.Bodies.Find(delegate(CelestialBody x) { return x.bodyName == name; });
                if (b == null || b.scaledBody == null) continue;
                // Includes inactive children, so a Singularity object on a disabled child is still
                // found.
                foreach (MonoBehaviour script in b.scaledBody.GetComponentsInChildren<MonoBehaviour>(true)) {
                    if (script == null || script.GetType().Name != "SingularityObject") continue;
                    // Marked before the reflection below, so a disk that is already on, or that
                    // fails to switch, is never tried again.
                    dd.Lit = script;
                    try {
                        FieldInfo useDisk = script.GetType().GetField("useAccretionDisk",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        MethodInfo configure = script.GetType().GetMethod("ConfigureAccretionDisk",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                        if (useDisk == null || configure == null)
                            Debug.LogWarning("[ValriNex] this Singularity has no way to switch a disk on");
                        else if (!(bool)useDisk.GetValue(script)) {
                            useDisk.SetValue(script, true);
                            configure.Invoke(script, null);
                            Debug.Log("[ValriNex] Singularity's disk switched back on for " + name);
                        }
                    } catch (Exception e) {
                        Debug.LogWarning("[ValriNex] could not switch on the disk of " + name + ": " + e.Message);
                    }
                    // Only the first SingularityObject on a body is handled.
                    break;
                }
            }
        }

        // The star's own surface and the activity above it. Returns how much of the star is drawn as a
        // face rather than a glow, so the glow is not doubled on top of it.
        float Face(StarLook star, Vec3d rel, double distance, float day) {
            CelestialBody b = star.Found; GlowStyle g = star.Glow;
            star.Shaded = false;                    // set again below when the shader draws it this frame
            // Holes, pulsars, clouds and bodies StellarEffects draws get no face, and 0 tells
            // Stars nothing of the glow is covered.
            if (!settings.Surfaces || g.Surface == 0
                || star.Look == "hole" || star.Look == "pulsar" || star.Look == "cloud"
                || drawnByStellarEffects.Contains(star.Body))
                return 0f;
            // Angular radius of the star; the Min keeps Asin's argument at most 1, so a camera
            // closer than one radius gets π/2 instead of NaN. A 7e8 m star 3e11 m away gives about
            // 0.0023 rad, between the 0.0012 and 0.0025 edges of the Smooth call below.
            double face = Math.Asin(Math.Min(1d, b.Radius / distance));
            float cover = (float)SkyShapes.Smooth(0.0012, 0.0025, face);
            // Also rejects a NaN cover.
            if (!(cover > 0f))
                return 0f;
            Vec3d pole = V(Pole(g));
            Rgba tint = new Rgba(star.Colour.r, star.Colour.g, star.Colour.b, 1f);
            double now = Time.realtimeSinceStartup;
            float lit = cover * day;
            // The same picture from a shader over the star's own sphere, when there is one.
            if (settings.StarShaders && starShaders.Ready) {
                // The corona amount the shader gets is forced to 0 in debug mode 7 and otherwise
                // kept between 0 and 1.
                float amount = debugMode == 7 ? 0f : Mathf.Clamp01(CoronaStrength(star, distance, day));
                // Both the uniform fill and the pool's draw must succeed; if either fails, the
                // sprite-based surface below draws the star instead.
                if (StarImpostor.Fill(starNumbers, rel, V(Planetarium.Rotation * new Vector3d(0, 1, 0)),
                        pole, b.Radius, g, tint, now, cover, amount)
                    && starShaders.Draw(starNumbers, proxyRadius, eyeAt, eyeLayer)) {
                    // Read later by Glows, which passes !Shaded to SkyCorona.Draw.
                    star.Shaded = true;
                    // Over the shader only the arches and flares are added; the halo and fringe of
                    // the other path are left out here.
                    if (debugMode != 7 && lit > 0.01f) {
                        float bright = (float)(settings.CoronaLight * lit);
                        SkyActivity.Arches(coronaLoops, rel, pole, b.Radius, g, tint, now, bright);
                        SkyActivity.Flares(rim, coronaLoops, rel, pole, b.Radius, g, tint, now, bright);
                    }
                    return cover;
                }
            }
            // The same look from sprites: surface, network and spots, all scaled by cover.
            SkySurface.Ball(FaceLayer(g.Surface), rel, pole, b.Radius, g, tint, now, cover);
            SkyActivity.Boil(NetworkLayer(), rel, pole, b.Radius, g, tint, now, cover);
            SkySurface.Spots(spots, rel, pole, b.Radius, g, tint, now, cover);
            // The activity above the surface, drawn over the picture.
            if (debugMode != 7 && lit > 0.01f) {
                float bright = (float)(settings.CoronaLight * lit);
                SkyActivity.Halo(rim, rel, b.Radius, g, tint, now, bright);
                SkyActivity.Fringe(rim, rel, b.Radius, g, tint, now, bright);
                SkyActivity.Arches(coronaLoops, rel, pole, b.Radius, g, tint, now, bright);
                SkyActivity.Flares(rim, coronaLoops, rel, pole, b.Radius, g, tint, now, bright);
            }
            return cover;
        }

        // Painted on first use.
        SkyLayer FaceLayer(int surface) {
            // Painted from the PNG on first use; Setup paints all of them up front when the star
            // shader pool cannot be used.
            SkyLayer l = faces[surface];
            if (!l.HasPicture)
                l.Paint(SkyArt.Surface(StarPicture(SkySurface.Textures[surface])));
            return l;
        }

        SkyLayer NetworkLayer() {
            // Same lazy painting for the single network layer shared by all star kinds.
            if (!boil.HasPicture)
                boil.Paint(SkyArt.Network(StarPicture("Flecks")));
            return boil;
        }

        static string StarPicture(string name) {
            // Pictures are read from the game's install folder under
            // GameData/PhoenixA/Textures/PluginData/Stars.
            return KSPUtil.ApplicationRootPath + "GameData/PhoenixA/Textures/PluginData/Stars/" + name + ".png";
        }

        // A neutron star with a magnetic field: the beams along it and the loop of light round it.
        void Magnetar(StarLook star, Vec3d rel, double distance, float day) {
            CelestialBody b = star.Found;
            // Only pulsars, and not in debug mode 7.
            if (star.Look != "pulsar" || debugMode == 7 || drawnByStellarEffects.Contains(star.Body))
                return;                          // its shader draws the beams and the loop itself
            // Fades in with the angular size of 40 stellar radii, so the beams show from far
            // farther away than the star's own face.
            float k = (float)(settings.CoronaLight * day
                * SkyShapes.Smooth(0.004, 0.02, Math.Asin(Math.Min(1d, 40d * b.Radius / distance))));
            if (!(k > 0.01f))
                return;
            Rgba tint = new Rgba(star.Colour.r, star.Colour.g, star.Colour.b, 1f);
            double now = Time.realtimeSinceStartup;
            SkyActivity.Halo(rim, rel, b.Radius, star.Glow, tint, now, k);
            SkyActivity.Magnet(coronaLoops, rel, V(Pole(star.Glow)),
                V(Planetarium.Rotation * new Vector3d(1, 0, 0)), b.Radius, star.Glow, tint, now, k);
        }

        // One star with the system's other, or the black hole it feeds.
        void Pair(StarLook star, Camera cam, Vector3d camWorld, Vec3d rel, float day) {
            // ShockWith wins when both are set; with neither there is nothing to draw.
            string other = star.ShockWith ?? star.Feeds;
            if (other == null || debugMode == 7)
                return;
            if (star.Partner == null) {
                // The partner is looked up by name at most every 5 s until found, then kept.
                if (Time.realtimeSinceStartup < star.NextPartnerSearch)
                    return;
                star.NextPartnerSearch = Time.realtimeSinceStartup + 5f;
                star.Partner = FlightGlobals.Bodies.Find(delegate(CelestialBody b) { return b.bodyName == other; });
                if (star.Partner == null)
                    return;
            }
            Vec3d theirs = Seen(star.Partner, cam, camWorld);
            double sep = (theirs - rel).Length;
            double size = Math.Max(rel.Length, theirs.Length);
            // Strength follows how far apart the two look relative to the farther one, so a pair
            // nearly lined up with the camera fades out; the ratio passes through SkyShapes.Smooth
            // with edges 0.008 and 0.035.
            float k = (float)(settings.CoronaLight * day * SkyShapes.Smooth(0.008, 0.035, sep / size));
            if (!(k > 0.01f))
                return;
            Rgba tint = new Rgba(star.Colour.r, star.Colour.g, star.Colour.b, 1f);
            double now = Time.realtimeSinceStartup;
            // A shock pair draws only the shock and never the stream.
            if (star.ShockWith != null) {
                SkyActivity.Shock(coronaWisps, coronaLoops, theirs, rel, tint, now, k);
                return;
            }
            // Without an orbit there is no direction of motion, so no stream is drawn.
            if (star.Found.orbit != null) {
                // Where it is going right now, from its orbit (30 s ahead).
                double t = Planetarium.GetUniversalTime();
                Vector3d current = star.Found.orbit.getPositionAtUT(t);
                Vector3d future = star.Found.orbit.getPositionAtUT(t + 30d);
                // The 30 s displacement gives the stream's direction; its length is not normalised
                // here.
                SkyActivity.Stream(coronaLoops, rel, theirs, star.Found.Radius, V(future - current), tint, now, k);
            }
        }

        // Which way a star's activity goes round it: near its own poles.
        static Vector3d Pole(GlowStyle g) {
            // The seed modulo 360 is used as an angle in degrees; the axis leans 0.28 off the
            // planetarium's up in that direction, so each star's poles tilt differently but stay
            // near up. Seed 90 gives (0, 1, 0.28) before normalising and rotating.
            double spin = (g.Seed % 360) * Math.PI / 180d;
            return (Planetarium.Rotation * new Vector3d(0.28 * Math.Cos(spin), 1d,
                0.28 * Math.Sin(spin)).normalized).normalized;
        }

        void Wind(StarLook star, Vec3d rel, double distance, float day) {
            CelestialBody b = star.Found; GlowStyle g = star.Glow;
            // Holes, clouds and stars whose Wind is not above 0 (NaN included) blow no wind.
            if (star.Look == "hole" || star.Look == "cloud" || !(g.Wind > 0))
                return;
            // Fades in with the angular size of the wind's reach, WindReach stellar radii, rather
            // than of the star itself.
            double face = Math.Asin(Math.Min(1d, g.WindReach * b.Radius / distance));
            float k = (float)(settings.WindLight * day * SkyShapes.Smooth(0.008, 0.04, face));
            if (!(k > 0.01f))
                return;
            SkyWind.Draw(windStreaks, windPuffs, rel, V(Pole(g)),
                V(Planetarium.Rotation * new Vector3d(1, 0, 0)), b.Radius, g,
                new Rgba(star.Colour.r, star.Colour.g, star.Colour.b, 1f),
                Time.realtimeSinceStartup, k, windBands);
        }

        // Wormholes: a beacon while far off, and the gate itself once its throat can be made out.
        void Gates(Camera cam, Vector3d camWorld, float day) {
            // Each gate's body is searched by name every 5 s until found; the loop continues past
            // missing ones.
            Vec3d up = V(Planetarium.Rotation * new Vector3d(0, 1, 0));
            double now = Time.realtimeSinceStartup;
            float k = settings.GateLight * day;
            foreach (GateLook gate in settings.Gates) {
                if (gate.Found == null) {
                    if (Time.realtimeSinceStartup < gate.NextSearch)
                        continue;
                    gate.NextSearch = Time.realtimeSinceStartup + 5f;
                    gate.Found = FlightGlobals.Bodies.Find(delegate(CelestialBody b) { return b.bodyName == gate.Body; });
                    if (gate.Found == null)
                        continue;
                }
                Vec3d rel = Seen(gate.Found, cam, camWorld);
                double distance = rel.Length;
                // Skips NaN, infinite distances and cameras within 1000 m.
                if (double.IsNaN(distance) || double.IsInfinity(distance) || distance <= 1000d)
                    continue;
                double face = Math.Asin(Math.Min(1d, gate.Throat / distance));
                // cover is the gate itself, fading in with the throat's angular size; lit is the
                // far-off beacon, from SkyGate.BeaconShows. Both are scaled by GateLight ×
                // daylight and either, or both, may draw.
                float cover = (float)(k * SkyShapes.Smooth(0.0015, 0.006, face));
                float lit = (float)(k * SkyGate.BeaconShows(face, distance));
                if (cover <= 0.01f && lit <= 0.01f)
                    continue;
                Rgba tint = new Rgba(gate.Colour.r, gate.Colour.g, gate.Colour.b, 1f);
                Vec3d right, across; SkyShapes.Facing(rel, up, out right, out across);
                if (lit > 0.01f)
                    SkyGate.Beacon(gateGlint, gateSpikes, rel, right, across, gate.Seed, tint, now, lit);
                if (cover > 0.01f) {
                    // Drawn at a scaled-down depth; only the distance it is drawn at is scaled.
                    double depthScale = SkyGate.DepthScale(distance, gate.Lens, 3f * cam.nearClipPlane * SkyMath.MetresPerScaledUnit);
                    SkyGate.Draw(gateLayers, rel * depthScale, right, across,
                        gate.Throat * depthScale, gate.Seed, tint, now, cover);
                    // Logged once per gate, when its throat first draws.
                    if (!gate.Said) {
                        gate.Said = true;
                        Debug.Log(string.Format(CultureInfo.InvariantCulture,
                            "[ValriNex] wormhole {0} at {1:G3} m", gate.Body, distance));
                    }
                }
            }
        }

        // How far a black hole's own jets reach, from the config StellarEffects reads.
        double JetReach(ConfigNode hole) {
            // Jets must be the string "true" after trimming, in any case; anything else gives no
            // reach.
            if (hole == null || !hole.HasValue("jets") || hole.GetValue("jets").Trim().ToLowerInvariant() != "true")
                return 0;
            double length;
            if (!hole.HasValue("jetLength") || !double.TryParse(hole.GetValue("jetLength"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out length))
                return 0;
            // jetLength is in horizon radii: "40" with HorizonRadius 1e6 m gives 4e7 m.
            return length * settings.HorizonRadius;
        }

        void OnDestroy() {
            // Removing the hook is harmless even when Start never added it.
            Camera.onPreCull -= BeforeCamera;
            if (frontPass != null) frontPass.Detach();
        }

        void FindSmallJets() {
            foreach (SmallJet jet in settings.SmallJets) {
                ConfigNode cn = StellarEffectsHole(jet.Body);
                // Only holes StellarEffects can draw and whose jets are not "true"; a missing jets
                // value counts as no jets, so those get small jets here.
                if (cn == null || (cn.HasValue("jets") && cn.GetValue("jets").Trim().ToLowerInvariant() == "true"))
                    continue;                       // already drawn by StellarEffects' own jet shader, whatever its size
                double x = 0, y = 1, z = 0;
                // The normal comes from "x,y,z" in invariant culture; anything unparsable, short
                // or zero-length falls back to straight up.
                string[] n = cn.HasValue("normal") ? cn.GetValue("normal").Split(',') : null;
                if (n != null && n.Length >= 3 && double.TryParse(n[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        && double.TryParse(n[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                        && double.TryParse(n[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z) && x * x + y * y + z * z > 0)
                    jet.Normal = new Vector3d(x, y, z).normalized;
                else
                    jet.Normal = new Vector3d(0, 1, 0);
                // Crossing with z unless the normal lies within about 26° of z, then with x, so
                // the cross product never collapses to near zero.
                Vector3d a = Vector3d.Cross(jet.Normal, Math.Abs(jet.Normal.z) < 0.9 ? new Vector3d(0, 0, 1) : new Vector3d(1, 0, 0));
                jet.Across = a.normalized;
                smallJets.Add(jet);
            }
        }

        void Setup(double otherJetReach) {
            // The first of these that is found is used.
            Shader additive = FindShader("KSP/Particles/Additive", "Legacy Shaders/Particles/Additive",
                "Particles/Additive", "Sprites/Default");
            Shader blended = FindShader("KSP/Particles/Alpha Blended", "Legacy Shaders/Particles/Alpha Blended",
                "Particles/Alpha Blended", "Sprites/Default");
            // FindShader throws when no candidate exists, which aborts Setup and leaves the
            // renderer off.
            Debug.Log("[ValriNex] shaders: " + additive.name + " / " + blended.name);

            Texture2D soft = SkyArt.Glow(), beam = SkyArt.Beam(), lobe = SkyArt.Lobe(), white = SkyArt.White(), sheath = SkyArt.Sheath();
            Texture2D jetLobe = SkyArt.JetLobe();
            // The disk picture is read from the pack's PluginData folder; the same texture serves
            // the far disk, lensed arc and near disk.
            Texture2D diskArt = SkyArt.Disk(KSPUtil.ApplicationRootPath + "GameData/PhoenixA/Textures/PluginData/AccretionDisk.png");

            Transform t = transform;
            // Layers are made under this object's transform with their own name, shader, texture
            // and an ordering number; the ones given true are also drawn again in front of the
            // scene.
            halo      = new SkyLayer(t, "galaxy",      additive, soft,   2470);
            filaments = new SkyLayer(t, "filaments",   additive, lobe,   2472);
            lobes     = new SkyLayer(t, "lobes",       additive, jetLobe, 2474);
            hotSpots  = new SkyLayer(t, "hot spots",   additive, soft,   2475);
            diskFar   = new SkyLayer(t, "disk far",    additive, diskArt, 2481);
            arc       = new SkyLayer(t, "lensed arc",  additive, diskArt, 2482);
            shadow    = new SkyLayer(t, "shadow",       blended,  white,  2483);
            ring      = new SkyLayer(t, "photon ring", additive, white, 2484);
            diskNear  = new SkyLayer(t, "disk near",   additive, diskArt, 2485);
            jetGlow   = new SkyLayer(t, "jet glow",    additive, sheath, 2490);
            jetCore   = new SkyLayer(t, "jet core",    additive, beam,  2491);
            core      = new SkyLayer(t, "core",        additive, soft,  2492);

            clouds    = new SkyLayer(t, "star clouds", additive, lobe, 2493);
            Texture2D point = SkyArt.Point();
            galaxyArt = new SkyLayer(t, "galaxy body", additive, SkyArt.Galaxy(), 2471);
            sparks    = new SkyLayer(t, "globular clusters", additive, point, 2471);
            fieldLayer = new SkyLayer(t, "star field", additive, point, 2473);
            field = new StarField(settings.HorizonRadius, 4111);
            Texture2D rays = SkyArt.Rays(), wisp = SkyArt.Wisp();
            // Starts at 1; slot 0 stays empty. The texture is null until FaceLayer paints it.
            for (int i = 1; i < faces.Length; i++)        // one surface picture per kind of star
                faces[i] = new SkyLayer(t, "star face " + SkySurface.Textures[i], blended, null, 2493);
            spots      = new SkyLayer(t, "star spots",  blended, white, 2495);
            boil       = new SkyLayer(t, "star network", additive, null, 2494);
            rim        = new SkyLayer(t, "star limb",   additive, white, 2496);

            coronaRays  = new SkyLayer(t, "corona rays",  additive, rays, 2496);
            coronaWisps = new SkyLayer(t, "corona wisps", additive, wisp, 2496);
            coronaLoops = new SkyLayer(t, "corona loops", additive, soft, 2496);
            glints    = new SkyLayer(t, "stars",       additive, soft,  2496);

            Texture2D needle = SkyArt.Needle(), star = SkyArt.Star();
            windStreaks = new SkyLayer(t, "solar wind",   additive, soft,             2496);
            windPuffs   = new SkyLayer(t, "eruptions",    additive, SkyArt.Puff(),    2496);
            windBands   = new SkyLayer(t, "wind streams", additive, SkyArt.Trail(),   2496);

            // In front, like a jet. The soft ones first, the sharp ones last, so a beacon's spikes are
            // not washed out by the light around it.
            gateLight   = new SkyLayer(t, "gate light",    additive, white, 2600, true);
            gateFlow    = new SkyLayer(t, "gate arms",     additive, wisp,  2600, true);
            gateMotes   = new SkyLayer(t, "gate sparks",   additive, soft,  2600, true);
            gateGlint   = new SkyLayer(t, "gate beacons",  additive, soft,  2600, true);
            gateSpikes  = new SkyLayer(t, "gate beacon spikes", additive, star, 2600, true);
            // The gate light, arms and sparks go together to SkyGate.Draw; the beacon glint and
            // spikes are passed separately.
            gateLayers  = new GateLayers { Light = gateLight, Flow = gateFlow, Motes = gateMotes };
            meteors     = new SkyLayer(t, "meteors",       additive, soft,  2496);

            // Wormhole transit effect.
            transitStreaks = new SkyLayer(t, "gate transit", additive, soft, 4000);
            transitGlow    = new SkyLayer(t, "gate transit light", additive, soft, 4000);

            spikes      = new SkyLayer(t, "star spikes", additive, star, 2497);

            // The corona drawn in front of the scene.
            nearRays = new SkyLayer(t, "front corona rays", additive, rays, 2494, true);
            nearWisps = new SkyLayer(t, "front corona wisps", additive, wisp, 2494, true);
            nearGlow = new SkyLayer(t, "front corona glow", additive, soft, 2494, true);

            // The other hole's jets, drawn in front of the scene.
            SkyLayer[] frontJets = new SkyLayer[] {
                new SkyLayer(t, "front lobes",    additive, jetLobe, 2474, true),
                new SkyLayer(t, "front hot spots", additive, soft,   2475, true),
                new SkyLayer(t, "front jet glow", additive, sheath,  2490, true),
                new SkyLayer(t, "front jet core", additive, beam,    2491, true),
            };
            // Only the jets have front copies; Draw hands these to the jet drawing when late is
            // true, and SmallJets always passes them.
            front = new SkyLayers {
                Lobes = frontJets[0], HotSpots = frontJets[1], JetGlow = frontJets[2], JetCore = frontJets[3],
            };

            // The six flare textures are paired by index with flareNames and the FlareLayers
            // members below, so all three must keep the same order.
            Texture2D[] flareArt = new Texture2D[] { soft, needle, SkyArt.Hex(), SkyArt.Disc(), SkyArt.RingGhost(), SkyArt.Burst() };
            string[] flareNames = new string[] { "glare", "streaks", "hexagons", "discs", "rings", "rays" };
            SkyLayer[] onSky = new SkyLayer[flareArt.Length], frontFlares = new SkyLayer[flareArt.Length];
            for (int i = 0; i < flareArt.Length; i++) {
                onSky[i] = new SkyLayer(t, "flare " + flareNames[i], additive, flareArt[i], 4000);
                frontFlares[i] = new SkyLayer(t, "front flare " + flareNames[i], additive, flareArt[i], 4000, true);
            }
            flat = new FlareLayers { Glow = onSky[0], Needle = onSky[1], Hex = onSky[2], Disc = onSky[3], Ring = onSky[4], Burst = onSky[5] };
            frontFlat = new FlareLayers { Glow = frontFlares[0], Needle = frontFlares[1], Hex = frontFlares[2], Disc = frontFlares[3], Ring = frontFlares[4], Burst = frontFlares[5] };
            holeGlow = GlowStyles.For("hole", settings.Body);
            // Built before the surfaces below, which ask whether the pool could draw instead of painting
            // pictures they would never see.
            if (settings.StarShaders)
                StarShaderPool.Load();
            // Made whether or not StarShaders is set; its Ready then decides whether Face uses it.
            starShaders = new StarShaderPool(t);
            // Surfaces are pre-painted only when they will really be drawn as sprites.
            if (settings.Surfaces && (!settings.StarShaders || !starShaders.Ready)) {
                for (int i = 1; i < faces.Length; i++)
                    FaceLayer(i);
                NetworkLayer();
            }
            if (settings.SaveLensMemory)
                lensMemory = new LensMemory(PackLenses());

            // Drawn again over the scene (see FrontPass).
            List<SkyLayer> near = new List<SkyLayer>(frontJets) {
                nearRays, nearWisps, nearGlow,
                gateFlow, gateLight, gateMotes, gateGlint, gateSpikes,
            };
            // Front jets, front corona, gate layers and front flares, redrawn by FrontPass after
            // the scene.
            near.AddRange(frontFlares);
            inFront = near.ToArray();
            frontPass = new FrontPass();
            // First the named sky layers, then rebuilt below with everything else, so Begin, End
            // and HideAll reach every layer Draw can fill.
            all = new List<SkyLayer> {
                halo, filaments, lobes, hotSpots, diskFar, arc, shadow, ring, diskNear,
                jetGlow, jetCore, core,
                clouds, coronaRays, coronaWisps, coronaLoops, glints, spikes, galaxyArt, sparks, windStreaks, windPuffs, windBands, meteors, transitStreaks, transitGlow,
            }.ToArray();
            List<SkyLayer> everyLayer = new List<SkyLayer>(all);
            everyLayer.AddRange(onSky);
            for (int i = 1; i < faces.Length; i++)
                everyLayer.Add(faces[i]);
            everyLayer.Add(spots);
            everyLayer.Add(boil);
            everyLayer.Add(rim);
            everyLayer.AddRange(inFront);
            all = everyLayer.ToArray();
            layers = new SkyLayers {
                Halo = halo, Filaments = filaments, Lobes = lobes, HotSpots = hotSpots,
                DiskFar = diskFar, Arc = arc, Shadow = shadow, Ring = ring, DiskNear = diskNear,
                JetGlow = jetGlow, JetCore = jetCore, Core = core, Spikes = spikes, Glints = glints,
                GalaxyArt = galaxyArt, Sparks = sparks,
            };
            // The near handover is the other hole's jet reach, 0 when it draws no jets.
            SkyLook look = settings.Look();
            look.NearHandover = otherJetReach;
            shapes = new SkyShapes(look);
        }

        // The lenses Singularity's configs make for this pack's bodies.
        static List<string> PackLenses() {
            List<string> names = new List<string>();
            foreach (ConfigNode config in GameDatabase.Instance.GetConfigNodes("Singularity")) {
                foreach (ConfigNode cn in config.GetNodes("Singularity_object")) {
                    string name = cn.GetValue("name");
                    // Only the pack's own bodies, whose names start with PHA_, compared ordinally.
                    if (name != null && name.StartsWith("PHA_", StringComparison.Ordinal))
                        names.Add(name);
                }
            }
            return names;
        }

        // Singularity's lens maps, made as large as this computer's memory allows.
        void FitLensesToThisComputer() {
            int graphicsMemory = SystemInfo.graphicsMemorySize;
            int systemMemory = SystemInfo.systemMemorySize;
            // The size follows lensQuality and the two memory sizes in MB; 0 or less leaves the
            // maps as they are, and the line is logged only when Shrink reports a change.
            int mapSize = SkyGate.LensMapSize(settings.LensQuality, graphicsMemory, systemMemory);
            if (mapSize > 0 && LensMemory.Shrink(mapSize))
                Debug.Log("[ValriNex] Singularity's lens maps made " + mapSize + " pixels for this computer"
                    + " (graphics memory " + graphicsMemory + " MB, memory " + systemMemory + " MB); lensQuality = high"
                    + " in PhoenixA/Configs/Sky.cfg keeps them full size");
        }

        static Shader FindShader(params string[] names) {
                    foreach (string n in names) {
                Shader s = Shader.Find(n);
                if (s != null)
                    return s;
            }
            // Reached only when none of the names resolve.
            throw new InvalidOperationException("no usable shader among " + string.Join(", ", names));
        }

        // The scenes that show the sky.
        static bool SceneHasSky() {
            GameScenes scene = HighLogic.LoadedScene;
            return scene == GameScenes.FLIGHT || scene == GameScenes.SPACECENTER || scene == GameScenes.TRACKSTATION;
        }

        // The scaled-space camera, or the planetarium's own.
        static bool IsScaledCamera(Camera cam) {
            // Both the scaled-space camera and the planetarium camera count; all other cameras are
            // ignored.
            if (ScaledCamera.Instance != null && cam == ScaledCamera.Instance.cam)
                return true;
            return PlanetariumCamera.fetch != null && cam == PlanetariumCamera.Camera;
        }

        // Notes the active vessel arriving at a wormhole's body in flight, so the transit effect plays.
        void WatchForTransit() {
            // Leaving flight cancels any transit and forgets past arrivals.
            if (HighLogic.LoadedScene != GameScenes.FLIGHT) {
                gateWatch = new GateWatch();
                transitAt = -1f;
                return;
            }
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null || v.mainBody == null)
                return;
            string to = v.mainBody.bodyName;
            foreach (GateLook gate in settings.Gates) {
                if (gate.Body != to)
                    continue;
                // GateWatch decides from the vessel's id, the body and the time whether this is a
                // fresh arrival.
                if (gateWatch.Seen(v.id.ToString(), to, Time.realtimeSinceStartup)) {
                    transitAt = Time.realtimeSinceStartup;
                    transitColour = new Rgba(gate.Colour.r, gate.Colour.g, gate.Colour.b, 1f);
                    Debug.Log("[ValriNex] through a wormhole to " + to);
                }
                // Only the first gate on this body is checked.
                return;
            }
        }

        /// <summary>
        /// Runs every frame: hides everything in scenes without a sky (BeforeCamera draws nothing
        /// there either), watches for wormhole arrivals and reads the debug hotkey.
        /// </summary>
        void Update() {
            // Nothing of ours is left on the screen in a scene without a sky.
            if (ready && !SceneHasSky())
                HideAll();
            if (ready)
                WatchForTransit();
            // Ctrl+Shift+F10 steps through the debug modes.
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (ready && SceneHasSky()) {
                if (ctrl && shift && Input.GetKeyDown(KeyCode.F10)) {
                    // Wraps after the last mode, e.g. from 8 back to 0.
                    debugMode = (debugMode + 1) % DebugModes.Length;
                    string msg = "ValriNex shows: " + DebugModes[debugMode];
                    Debug.Log("[ValriNex] " + msg);
                    ScreenMessages.PostScreenMessage(msg, 4f, ScreenMessageStyle.UPPER_LEFT);
                }
            }
        }

        // Hides everything drawn, and gives Singularity its own ball back.
        void HideAll() {
            // Safe to call every frame; it also clears standingIn, so a later frame recomputes it.
            decor.Hide();
            foreach (SkyLayer l in all)
                l.Hide();
            fieldLayer.Hide();
            starShaders.Hide();
            frontPass.Clear();
            standingIn = false;
            // The renderer is given back only when this code hid it; the zero axis keeps SyncLens
            // from touching the disk normal.
            if (lensHiddenByUs && lens != null)
                SyncLens(default(Vec3d), false);
        }

        void BeforeCamera(Camera cam) {
            if (!ready || cam == null || !SceneHasSky() || !IsScaledCamera(cam))
                return;
            try {
                // Kerbol is dimmed before Draw, so kerbolKept is current when Draw decides on
                // Kerbol's replacement sprite.
                if (body != null)
                    DimKerbol(cam);
                // Lens memory follows only the scaled-space camera, not the planetarium camera.
                if (lensMemory != null && ScaledCamera.Instance != null && cam == ScaledCamera.Instance.cam)
                    lensMemory.Update(cam);
                if (debugMode == 1)                        // nothing of ours drawn
                    HideAll();
                else
                    Draw(cam);
                errors.Succeeded();
            } catch (Exception e) {
                // Only the first three errors of a streak are logged; HideAll runs in its own try
                // so a failure there cannot escape the handler.
                bool goOn = errors.Failed();
                if (errors.Run <= 3)
                    Debug.LogError("[ValriNex] error while drawing (" + errors.Run + "): " + e);
                try { HideAll(); } catch (Exception) { }
                if (goOn)
                    return;
                // Too many in a row: stop, and put the game back as it was.
                ready = false;
                Debug.LogError("[ValriNex] stopped drawing after " + errors.Run + " errors in a row");
                // Once stopped, ready stays false, so the hook remains attached but returns at
                // once; the lens memory and Kerbol's drawing are put back.
                try { if (lensMemory != null) lensMemory.Restore(); dimmer.Restore(); } catch (Exception) { }
            }
        }

        // Unity's vectors only ever cross here.
        static Vec3d V(Vector3d v) { return new Vec3d(v.x, v.y, v.z); }

        /// <summary>
        /// Where a body appears from the camera: from the scaled-space transforms and
        /// ScaledSpace.ScaleFactor when it has a scaled body, otherwise from world positions.
        /// </summary>
        static Vec3d Seen(CelestialBody b, Camera cam, Vector3d camWorld) {
            if (b.scaledBody == null)
                return V(b.position - camWorld);
            Vector3 sp = b.scaledBody.transform.position;
            Vector3 cp = cam.transform.position;
            return SkyMath.FromCamera(new Vec3d(sp.x, sp.y, sp.z), new Vec3d(cp.x, cp.y, cp.z), ScaledSpace.ScaleFactor);
        }

        // Kerbol's own drawing, faded with distance.
        void DimKerbol(Camera cam) {
            CelestialBody kerbol = Worlds.Kerbol();
            if (!settings.DimKerbol || kerbol == null)
                return;
            // The camera's world position is recovered from its scaled-space position.
            double distance = Seen(kerbol, cam, ScaledSpace.ScaledToLocalSpace(cam.transform.position)).Length;
            // 1 means no change.
            kerbolKept = debugMode == 1 ? 1f
                : (float)SkyMath.FarFade(distance, settings.KerbolFadeStart, settings.KerbolFadeEnd);
            dimmer.Apply(cam, kerbol, kerbolKept);
        }

        // The jets of the other black holes whose own config draws none.
        void SmallJets(Camera cam, Vector3d camWorld, double seconds, float day) {
            foreach (SmallJet j in smallJets) {
                if (j.Found == null) {
                    if (Time.realtimeSinceStartup < j.NextSearch)
                        continue;
                    j.NextSearch = Time.realtimeSinceStartup + 5f;
                    j.Found = FlightGlobals.Bodies.Find(delegate(CelestialBody b) { return b.bodyName == j.Body; });
                    if (j.Found == null)
                        continue;
                }
                CelestialBody b = j.Found;
                Vec3d rel = Seen(b, cam, camWorld);
                double dist = rel.Length;
                double radius = j.Radii * b.Radius;
                // Skips holes SkyMath.SkyShows rules out at this distance.
                if (!SkyMath.SkyShows(dist, b.Radius))
                    continue;
                // Fades in with the jets' length over distance: 100 radii of 1e4 m seen from 5e7 m
                // gives 0.02, between the 0.01 and 0.04 edges.
                float k = (float)SkyShapes.Smooth(0.01, 0.04, radius / dist) * day;
                if (k <= 0f)
                    continue;
                // Built once, on first sight, from that body's radius and the current jet
                // settings; later changes to those settings are not picked up.
                if (j.Shapes == null)
                    j.Shapes = new SkyShapes(new SkyLook {
                        HorizonRadius = b.Radius, NorthJet = radius, SouthJet = radius,
                        Opening = settings.Opening, Wobble = settings.Wobble,
                        Collimation = 10000d * b.Radius,
                        Lobes = false, ThinAngle = 0.35, JetLight = settings.JetLight,
                    });
                // The stored normal and across vectors are turned into the current planetarium
                // frame every frame.
                Vector3d normal = Planetarium.Rotation * j.Normal;
                Vec3d axis = V(normal.normalized);
                Vector3d side = (Planetarium.Rotation * j.Across).normalized;
                j.Shapes.Jets(layers, rel, rel.Normalized, axis, V(side),
                    seconds, k, front);
            }
        }

        void Draw(Camera cam) {
            // Nothing is drawn until the bodies, the planetarium and its sun exist.
            if (FlightGlobals.Bodies == null || Planetarium.fetch == null || Planetarium.fetch.Sun == null)
                return;

            // The configured hole is searched by name at most every 5 s; the layers are not begun
            // or hidden while it is missing.
            if (body == null) {
                if (Time.realtimeSinceStartup < nextBodySearch)
                    return;
                nextBodySearch = Time.realtimeSinceStartup + 5f;
                body = FlightGlobals.Bodies.Find(delegate(CelestialBody b) { return b.bodyName == settings.Body; });
                if (body == null)
                    return;
            }

            Vector3 scaled = cam.transform.position;                   // origin of ScaledSpace, near the camera
            Vector3d camWorld = ScaledSpace.ScaledToLocalSpace((Vector3d)scaled);
            // The direction from the sun to the hole, which sets the jets' axis and the filaments
            // and star field frame.
            Vec3d rel = V(body.position - Planetarium.fetch.Sun.position);
            Vec3d camV = Seen(body, cam, camWorld);
            double distance = camV.Length;
            // Too far or too close for the sky to show the hole: everything is hidden this frame.
            if (!SkyMath.SkyShows(distance, settings.HorizonRadius)) {
                HideAll();
                return;
            }

            double soi = body.sphereOfInfluence;
            // 0 inside the sphere of influence, rising to 1 at three times its radius: at twice
            // the radius it is (2 − 1)/2 = 0.5.
            float outside = Mathf.Clamp01((float)((distance - soi) / (2d * soi)));

            Vec3d axis = camV.Normalized;
            // The distance the hole is drawn at, from SkyMath.EffectiveDistance with the real
            // distance, the SOI and VirtualDistance, along the true direction.
            double effective = SkyMath.EffectiveDistance(distance, soi, settings.VirtualDistance);
            Vec3d pos = axis * effective;
            Vec3d towardSun = rel;
            Vec3d lift = SkyMath.JetAxis(towardSun, new Vec3d(0, 1, 0)); // the jets' axis
            Vec3d across = Vec3d.Cross(lift, towardSun.Normalized);
            Vec3d side = across.Normalized;

            // The radius the sky proxy is made at: well inside the far plane, so it is never clipped.
            double proxy = SkyMath.ProxyRadius(cam.farClipPlane);
            // Daylight scales almost everything below, so a bright sky inside an atmosphere dims
            // the whole picture.
            float daylight = (float)Daylight(
                camWorld, distance < soi);        // dim it out in a bright sky
            // Called every frame but throttled inside to every 2 s.
            RestoreDisks();

            // Every layer must be begun before any shape is drawn into it, and ended after, below.
            foreach (SkyLayer l in all)
                l.Begin(proxy);
            double now = Time.realtimeSinceStartup;
            // Emptied before Stars adds this frame's candidate flares.
            flares.Clear();

            CelestialBody skyBody = AirBody();
            // Set before Stars, Glows and Meteors read it.
            skyLight = skyBody != null ? LightSourceOf(skyBody, distance < soi) : null;
            if (outside > 0)
                shapes.Galaxy(layers, pos, outside * daylight);
            // The star field fades out by day through the 0.45 to 0.95 edges on daylight, and with
            // outside, so it is gone beyond three SOI radii.
            float field = debugMode == 5 ? 0f : (settings.FieldLight * (1f - outside)
                * (float)ValriNex.SkyShapes.Smooth(0.45, 0.95, daylight));  // none by day
            shapes.Nucleus(layers, pos, lift, field);
            if (debugMode != 4)
                shapes.Filaments(layers, pos, lift, side, towardSun.Normalized, daylight);

            standingIn = outside < 1f && debugMode != 2 && SkyMath.StandInWanted(settings.StandIn,
                SkyMath.NeedsStandIn(distance, 62d * settings.HorizonRadius, cam.farClipPlane),
                otherDrawsHole);

            bool late = otherDrawsHole && !standingIn
                && distance < 2500d * settings.HorizonRadius && !InAir(camWorld);
            if (debugMode != 3) {
                shapes.Jets(layers, pos, axis, lift, side, now, daylight, late ? front : null);
                SmallJets(cam, camWorld, now, daylight);                 // other holes' own jets
            }
            // The galaxy and the core appear only beyond the SOI and grow with outside.
            if (outside > 0)
                shapes.Core(layers, pos, effective, outside * daylight);
            if (standingIn)
                shapes.StandIn(layers, pos, axis, lift, side, now, daylight);

            // Kerbol as a star while its own drawing is dimmed.
            if (debugMode != 5 && kerbolKept < 1f && Worlds.Kerbol() != null) {
                Vec3d sun = Seen(Worlds.Kerbol(), cam, camWorld);
                Vec3d right, up;
                SkyShapes.Facing(sun, out right, out up);
                SkyShapes.StarSprite(layers, sun, right, up, 0.0014, 0, new Rgba(1f, 0.93f, 0.76f, 1f),
                    0.6f * (1f - kerbolKept) * daylight);
            }
            // Kept for Face, which runs inside Stars.
            proxyRadius = proxy;
            eyeAt = scaled;
            eyeLayer = SkyMath.SkyLayerFor(cam.cullingMask);
            // Begin and End bracket Stars, because Face draws star shaders through the pool.
            starShaders.Begin();
            if (debugMode != 5)
                Stars(cam, camWorld, lift, outside, daylight);
            starShaders.End();
            // Debug mode 8 turns off gates, meteors and the transit effect together.
            if (debugMode != 8) {
                Gates(cam, camWorld, daylight);
                Meteors(cam, camWorld);
                Transit(cam);
            }
            if (debugMode != 7) {
                // stream is 0.6 at most and grows as 20 horizon radii take up more of the sky.
                double stream = 0.6 * SkyShapes.Smooth(0.002, 0.05, 20d * settings.HorizonRadius / distance);
                // Blends from stream inside the SOI to 0.3 at three SOI radii: with outside 1 the
                // flare is FlareLight × daylight × 0.3 whatever stream is.
                double flare = settings.FlareLight * daylight * (stream + (0.3 - stream) * outside);
                HoleGlows(cam, camWorld, body, pos, lift, settings.HorizonRadius, holeGlow,
                    new Rgba(0.68f, 0.68f, 1f, 1f), flare, late, daylight);
                // After Stars, so every star flare of this frame is in the list.
                DrawFlares(cam, camWorld);
            }

            int unityLayer = SkyMath.SkyLayerFor(cam.cullingMask);
            // The eye is taken from the hole toward the camera, hence camV reversed.
            Field(scaled, camV * -1, lift, side, towardSun.Normalized, proxy, field, unityLayer);
            foreach (SkyLayer l in all)
                l.End(scaled, unityLayer);
            // Front layers are drawn again over the scene only after every layer has ended.
            frontPass.Draw(cam, inFront);
            SyncLens(lift, standingIn || (otherDrawsHole && outside < 1f && debugMode != 2));
            // Prefabs are found on the hole body before being placed or hidden.
            decor.Scan(body);
            // The prefabs, placed with the sky.
            if (debugMode != 6 && settings.Decorator != "never" && decor.Count > 0)
                decor.Place(scaled, axis, proxy * 0.9, effective, settings.HorizonRadius,
                    lift, side, unityLayer, cam.farClipPlane, settings.NorthJet, settings.SouthJet,
                    otherDrawsHole);
            else
                decor.Hide();

            // Checked every 5 s; SkyMath.StatusDue decides whether to write, given the last time
            // and whether the key changed.
            if (Time.realtimeSinceStartup >= nextStatusCheck) {
                nextStatusCheck = Time.realtimeSinceStartup + 5f;
                string focus = "-";
                if (PlanetariumCamera.fetch != null && PlanetariumCamera.fetch.target != null)
                    focus = PlanetariumCamera.fetch.target.name;
                string nearStar = "-"; double nearby = double.MaxValue; double nearWorld = 0;
                foreach (StarLook star in settings.Stars) {
                    if (star.Found == null)
                        continue;
                    Vec3d s = Seen(star.Found, cam, camWorld);
                    double d = s.Length;
                    // The nearest star is chosen by its Seen distance; its world-position distance
                    // is logged beside it for comparison.
                    if (d < nearby) { nearby = d; nearStar = star.Body; Vector3d v = star.Found.position - camWorld; nearWorld = v.magnitude; }
                }
                string key = HighLogic.LoadedScene + "|" + focus + "|" + debugMode + "|" + standingIn + "|" + nearStar;
                if (SkyMath.StatusDue(Time.realtimeSinceStartup, lastStatusAt, key != lastStatusKey)) {
                    lastStatusAt = Time.realtimeSinceStartup;
                    lastStatusKey = key;
                    Debug.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "[ValriNex] status: {0}, distance {1:G3} m, drawn at {2:G3} m, outside {3:F2}, stand-in {4}, day {5:F2}, prefabs {6}, mode {7}, focus {8}, nearest star {9} at {10:G3} m (by world position {11:G3} m)",
                        HighLogic.LoadedScene, distance, effective, outside, standingIn, daylight, decor.Count, debugMode, focus, nearStar, nearby, nearWorld));
                }
            }
            // Once on each scene change, too.
            if (loggedScene != HighLogic.LoadedScene) {
                // Logged once per scene, the first time Draw gets this far in it.
                loggedScene = HighLogic.LoadedScene;
                Debug.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "[ValriNex] {0}: distance {1:G4} m, drawn at {2:G4} m, camera far plane {3:G4}, proxy radius {4:G4}, stand-in {5}, layer {6}, camera mask {7}",
                    loggedScene, distance, effective, cam.farClipPlane, proxy, standingIn, unityLayer, cam.cullingMask));
            }
        }

        // Meteor trails over a world of this pack with an atmosphere, by night.
        void Meteors(Camera cam, Vector3d camWorld) {
            // Only over the pack's own worlds (PHA_ names) with an atmosphere, outside the map
            // view, with a light source and MeteorLight above 0.
            CelestialBody b = AirBody();
            if (b == null || skyLight == null || !(settings.MeteorLight > 0)
                    || !b.bodyName.StartsWith("PHA_", StringComparison.Ordinal))
                return;
            Vector3d relV = camWorld - b.position;
            // Cosine between the way to the light and the local up: near 1 at noon, near −1 at
            // midnight, passed with height and atmosphere depth to SkyMeteors.Night.
            double toward = Vector3d.Dot((skyLight.position - camWorld).normalized, relV.normalized);
            float light = (float)(settings.MeteorLight * SkyMeteors.Night(
                toward, relV.magnitude - b.Radius, b.atmosphereDepth));
            if (!(light > 0.01f))
                return;
            // At least 120000, or further when the near plane is large.
            double depth = Math.Max(120000d, 4f * cam.nearClipPlane * SkyMath.MetresPerScaledUnit);
            SkyMeteors.Draw(meteors, V(relV), depth, GlowStyles.SeedOf(b.bodyName),
                Time.realtimeSinceStartup, light);
        }

        // Streaks past the camera for a moment after each arrival through a wormhole.
        void Transit(Camera cam) {
            // Nothing plays until WatchForTransit sets transitAt.
            if (transitAt < 0f)
                return;
            double age = Time.realtimeSinceStartup - transitAt;
            // Plays for 2.2 s of real time, then switches itself off.
            if (age >= SkyTransit.Lasts) {
                transitAt = -1f;
                return;
            }
            SkyTransit.Draw(transitStreaks, transitGlow, View(cam), transitColour, age,
                settings.GateLight, FlareDepth(cam));
        }

        // A bow shock ahead of a star that orbits the black hole, along the way it is moving.
        void Bow(StarLook star, Vec3d rel, double distance, float day) {
            CelestialBody starBody = star.Found; GlowStyle g = star.Glow;
            // Only stars with wind, or cloud stars, that orbit the hole itself.
            if (star.Look == "hole" || (!(g.Wind > 0) && star.Look != "cloud")
                    || starBody.referenceBody != body || starBody.orbit == null)
                return;
            // The shock stands at 0.55 of the wind's reach, and fades in with the angular size of
            // three times that distance.
            double reach = 0.55 * g.WindReach * starBody.Radius;
            double face = Math.Asin(Math.Min(1d, 3d * reach / distance));
            // Nothing while the shock is too far off, or the star too close to matter.
            float k = (float)(settings.WindLight * day
                * SkyShapes.Smooth(0.008, 0.04, face)
                * SkyShapes.Smooth(1.5, 5d, distance / reach));
            // The second Smooth factor has edges 1.5 and 5 on distance over reach, so a camera
            // within about 1.5 reaches sees no shock.
            if (!(k > 0.01f))
                return;
            // The 30 s displacement gives the direction of motion; divided by 30 it is a speed in
            // m/s, e.g. 3e5 m gives 1e4 m/s for BowStrength.
            Vector3d v = starBody.orbit.getPositionAtUT(Planetarium.GetUniversalTime() + 30d)
                       - starBody.orbit.getPositionAtUT(Planetarium.GetUniversalTime());
            k *= (float)SkyActivity.BowStrength(v.magnitude / 30d);
            if (!(k > 0.01f))
                return;
            ValriNex.SkyActivity.Bow(coronaWisps, coronaLoops, rel, V(v), reach,
                new Rgba(star.Colour.r, star.Colour.g, star.Colour.b, 1f), Time.realtimeSinceStartup, k);
        }

        static double FlareDepth(Camera cam) {
            // A near plane of 0.5 gives max(10, 100) × 6000 = 600000.
            return Math.Max(cam.nearClipPlane * 20d, 100d) * SkyMath.MetresPerScaledUnit;
        }

        static FlareView View(Camera cam) {
            Transform t = cam.transform;
            Vector3 f = t.forward, r = t.right, u = t.up;
            // The half-height tangent comes from the vertical field of view in degrees: 60° gives
            // tan(30°) ≈ 0.577.
            return new FlareView {
                Forward = new Vec3d(f.x, f.y, f.z), Right = new Vec3d(r.x, r.y, r.z), Up = new Vec3d(u.x, u.y, u.z),
                TanHalfHeight = Math.Tan(cam.fieldOfView * Math.PI / 360d), Aspect = cam.aspect,
            };
        }

        // How much of a source is not covered by the bodies in front of it.
        double Visible(Camera cam, Vector3d camWorld, CelestialBody self, Vec3d at, double radius) {
            // Multiplies together the share each nearer body leaves uncovered, from the angle
            // between the two directions and both angular sizes.
            double dist = at.Length;
            double open = 1d;
            double onFlare = Math.Asin(Math.Min(1d, radius / dist));
            Vec3d direction = at.Normalized;
            foreach (CelestialBody b in FlightGlobals.Bodies) {
                if (b == self)
                    continue;
                Vec3d toBody = Seen(b, cam, camWorld);
                double bodyDistance = toBody.Length;
                // Skips bodies at zero or NaN distance and bodies at or behind the source.
                if (!(bodyDistance > 0d) || bodyDistance >= dist)
                    continue;
                // The black hole blocks a wider patch than its radius, 2.598 times it.
                double size = b == body ? b.Radius * SkyShapes.ShadowRadii : b.Radius;
                double blocker = Math.Asin(Math.Min(1d, size / bodyDistance));
                double angle = Math.Acos(Math.Max(-1d, Math.Min(1d, Vec3d.Dot(toBody, direction) / bodyDistance)));
                open *= SkyFlare.Uncovered(angle, blocker, onFlare);
                // Below 1% open the source counts as hidden, and the rest are not checked.
                if (open < 0.01)
                    return 0;
            }
            return open;
        }

        // How bright a star's corona is, from its size on the sky and how close it is.
        float CoronaStrength(StarLook star, double distance, float day) {
            CelestialBody b = star.Found; GlowStyle g = star.Glow;
            // Pulsars pulse between 0.35 and 1 of their glow, following SkyMath.Pulse.
            double pulse = star.Look == "pulsar" ? 0.35 + 0.65 * SkyMath.Pulse(Time.realtimeSinceStartup) : 1d;
            // Three factors: CoronaLight × daylight × pulse, the angular size of the corona's
            // reach of g.Reach radii, and 0.4 + 0.6 × a ramp on distance in radii between 1.2 and
            // g.Reach, so up close the corona keeps at least 40%.
            return (float)(settings.CoronaLight * day * pulse
                * SkyShapes.Smooth(0.003, 0.012, Math.Asin(Math.Min(1d, g.Reach * b.Radius / distance)))
                * (0.4 + 0.6 * SkyShapes.Smooth(1.2, g.Reach, distance / b.Radius)));
        }

        // A star's corona, drawn now, and its lens flare, kept for DrawFlares.
        void Glows(StarLook star, Camera cam, Vector3d camWorld, Vec3d rel, double distance, Vec3d right, Vec3d up, float day) {
            CelestialBody b = star.Found; GlowStyle g = star.Glow;
            Rgba tint = new Rgba(star.Colour.r, star.Colour.g, star.Colour.b, 1f);
            double pulse = star.Look == "pulsar"
                ? 0.35 + 0.65 * SkyMath.Pulse(Time.realtimeSinceStartup) : 1d;

            float corona = CoronaStrength(star, distance, day);
            if (corona > 0.01f) {
                // A star with a face drawn by Face needs no extra disc; the disc is added only
                // when SkyMath.NeedsStandIn says the body itself cannot be shown at this range.
                bool faced = settings.Surfaces && g.Surface != 0 && !drawnByStellarEffects.Contains(star.Body);
                if (!faced && SkyMath.NeedsStandIn(distance, b.Radius, cam.farClipPlane)) {
                    Rgba disc = Rgba.Lerp(tint, new Rgba(1f, 1f, 1f, 1f), 0.4f);
                    disc.a = Mathf.Clamp01(corona);
                    SkyCorona.Disk(coronaLoops, rel, right, up, b.Radius, disc);
                }
                // The last argument is false when the star's shader drew it this frame.
                SkyCorona.Draw(coronaRays, coronaWisps, coronaLoops, rel, right, up, b.Radius, g, tint,
                    Time.realtimeSinceStartup, corona, !star.Shaded);
                // Logged once per star, when its corona first shows.
                if (!star.Said) {
                    star.Said = true;
                    Debug.Log("[ValriNex] corona on " + star.Body + " (" + star.Kind + ")");
                }
            }
            // The star lighting the current atmosphere keeps at least 0.8 of its flare however
            // bright the day; other stars fade with daylight.
            double strength = settings.FlareLight * pulse
                * SkyFlare.Strength(star.Luminosity, distance, b.Radius)
                * (b == skyLight ? Math.Max(day, 0.8f) : day);
            // Flares at or below 0.02 are not kept.
            if (strength > 0.02)
                flares.Add(new PendingFlare { At = rel, Body = b, Strength = strength, Style = g, Colour = tint, Radius = b.Radius });
        }

        // The brightest flares that can be seen, each faded by whatever covers it.
        void DrawFlares(Camera cam, Vector3d camWorld) {
            if (flares.Count == 0)
                return;
            // Strongest first, so SkyFlare.Brightest can stop early.
            flares.Sort(delegate(PendingFlare a, PendingFlare b) { return b.Strength.CompareTo(a.Strength); });
            unhidden.Clear();
            foreach (PendingFlare f in flares)
                unhidden.Add(f.Strength);
            // SkyFlare.Brightest checks visibility through the delegate, only as far as it needs,
            // and writes up to MostFlares indices and faded strengths above 0.02.
            int n = SkyFlare.Brightest(unhidden,
                delegate(int i) { return Visible(cam, camWorld, flares[i].Body, flares[i].At, flares[i].Radius); },
                0.02, brightest, strengths);
            FlareView view = View(cam);
            double depth = FlareDepth(cam);
            for (int i = 0; i < n; i++) {
                PendingFlare f = flares[brightest[i]];
                SkyFlare.Draw(flat, view, f.At, f.Style, f.Colour, Time.realtimeSinceStartup,
                    (float)strengths[i], depth, f.Radius);
            }
        }

        // A black hole's own glow, on both sides along its axis, and its flare.
        void HoleGlows(Camera cam, Vector3d camWorld, CelestialBody hole, Vec3d at, Vec3d axis, double rs, GlowStyle g, Rgba colour, double flare, bool late, float day) {
            double distance = at.Length;
            Vec3d direction = at.Normalized;
            // Faded where the axis points at the camera.
            double perpendicular = SkyShapes.Smooth(0.2, 0.6, Vec3d.Cross(direction, axis).Length);
            // The lamps sit 7 horizon radii up and down the axis and are one radius deep; the
            // corona fades in with 4 radii over distance.
            double depth = 1d * rs, offset = 7d * rs;
            float corona = (float)(settings.CoronaLight * day * perpendicular
                * SkyShapes.Smooth(0.002, 0.01, 4d * depth / distance));
            // Picks the sign of the axis that points back toward the camera, since direction runs
            // from camera to hole.
            Vec3d down = Vec3d.Dot(axis, direction) < 0 ? axis : axis * -1;
            for (int side = -1; side <= 1; side += 2) {
                Vec3d centre = at + down * (side * offset);
                Vec3d right, up; SkyShapes.Facing(centre, axis, out right, out up);
                // Only the lamp on the camera's side goes to the front layers when late.
                bool near = late && side > 0;
                SkyCorona.Lamp(near ? nearRays : coronaRays, near ? nearWisps : coronaWisps,
                    near ? nearGlow : coronaLoops, centre, right, up, depth, g, colour,
                    Time.realtimeSinceStartup, corona);
            }
            // The flare comes from the camera-side lamp, and bodies are checked against a 4-radius
            // patch there.
            Vec3d flarePoint = at + down * offset;
            double flareStrength = flare * perpendicular;
            // An axis within about 12° of the line of sight makes perpendicular 0 (sine below
            // 0.2), so no flare is drawn.
            if (!(flareStrength > 0.02))
                return;
            flareStrength *= Visible(cam, camWorld, hole, flarePoint, 4d * rs);
            if (flareStrength > 0.02)
                SkyFlare.Draw(late ? frontFlat : flat, View(cam), flarePoint, g, colour,
                    Time.realtimeSinceStartup, (float)flareStrength, FlareDepth(cam), 0);
        }

        // A star drawn as a black hole: its glows along its configured axis.
        void SmallHoleGlows(StarLook star, Camera cam, Vector3d camWorld, Vec3d rel, double distance, float day) {
            CelestialBody b = star.Found;
            // The axis comes from this star's small-jet entry when it has one, otherwise from a
            // fixed tilted default.
            SmallJet jet = smallJets.Find(delegate(SmallJet j) { return j.Body == star.Body; });
            Vector3d normal = jet != null ? jet.Normal : new Vector3d(0.3, 0.9, 0.2).normalized;
            Vector3d rotated = Planetarium.Rotation * normal;
            Vec3d axis = V(rotated.normalized);
            // The glows go in front only for holes with small jets, within 3000 radii and outside
            // an atmosphere.
            bool late = jet != null && distance < 3000d * b.Radius && !InAir(camWorld);
            double flareStrength = settings.FlareLight * day * SkyFlare.Strength(star.Luminosity, distance, b.Radius);
            HoleGlows(cam, camWorld, b, rel, axis, b.Radius, star.Glow,
                new Rgba(star.Colour.r, star.Colour.g, star.Colour.b, 1f), flareStrength, late, day);
        }

        // The star field round the hole, built again only when the eye, light or radius has changed,
        // and turned with the hole's axes every frame.
        void Field(Vector3 scaledCamera, Vec3d eye, Vec3d axis, Vec3d side, Vec3d depth, double radius, float light, int unityLayer) {
            // No light means the cached field is hidden, not rebuilt.
            if (!(light > 0.01f)) {
                fieldLayer.Hide();
                return;
            }
            // The eye in the hole's own frame: x along side, y along the jet axis, z toward the
            // sun.
            Vec3d at = new Vec3d(Vec3d.Dot(eye, side), Vec3d.Dot(eye, axis), Vec3d.Dot(eye, depth));
            // Rebuilding is costly, so it happens only on a big move, a light change above 0.01, a
            // new radius or an unbuilt layer.
            if (!fieldLayer.Built || (at - fieldEye).Length > 1e12
                    || Math.Abs(light - fieldLight) > 0.01f || radius != fieldRadius) {
                fieldEye = at;
                fieldLight = light;
                fieldRadius = radius;
                fieldLayer.Begin(radius);
                field.Draw(fieldLayer, at, SkyShapes.ShadowRadii * settings.HorizonRadius, light);
                fieldLayer.End(scaledCamera, unityLayer);
            }
            // Rotation from the hole's frame into the sky, with depth forward and the jet axis up,
            // applied every frame to the cached field.
            Quaternion turn = Quaternion.LookRotation(new Vector3((float)depth.x, (float)depth.y, (float)depth.z),
                new Vector3((float)axis.x, (float)axis.y, (float)axis.z));
            fieldLayer.Show(scaledCamera, turn, unityLayer);
        }

        // The atmosphere this camera may be inside, or null: none in the map view.
        static CelestialBody AirBody() {
            if (MapView.MapIsEnabled)
                return null;
            CelestialBody body = null;
            // Flight uses the current main body and the space centre the home body; every other
            // scene, and any body without an atmosphere, gives null.
            if (HighLogic.LoadedScene == GameScenes.FLIGHT)
                body = FlightGlobals.currentMainBody;
            else if (HighLogic.LoadedScene == GameScenes.SPACECENTER)
                body = FlightGlobals.GetHomeBody();
            return body != null && body.atmosphere ? body : null;
        }

        static bool InAir(Vector3d camWorld) {
            CelestialBody body = AirBody();
            // Height above the surface, compared with the atmosphere's depth.
            return body != null
                && (camWorld - body.position).magnitude - body.Radius < body.atmosphereDepth;
        }

        // How much of the sky is wanted in this frame. Outside an atmosphere this is always 1; inside
        // one it is what SkyMath.DayFade gives.
        double Daylight(Vector3d camWorld, bool inSystem) {
            CelestialBody body = AirBody();
            if (body == null)
                return 1d;
            // Height above the surface and how far the light is overhead, both handed to
            // SkyMath.DayFade.
            Vector3d air = camWorld - body.position;
            double height = air.magnitude - body.Radius;
            CelestialBody from = LightSourceOf(body, inSystem);
            double facing = Vector3d.Dot((from.position - camWorld).normalized, air.normalized);
            return SkyMath.DayFade(height, body.atmosphereDepth, facing);
        }

        // The light an atmosphere is drawn in is its own star's, which is not always Kerbol: found by
        // climbing reference bodies until the chain reaches a star, one the configuration names, or
        // the black hole.
        CelestialBody LightSourceOf(CelestialBody air, bool inSystem) {
            // Starts at the atmosphere's parent, never the body itself, and stops at the hole, a
            // star or a configured star.
            CelestialBody at = air.referenceBody;
            while (at != null && at != body && !at.isStar
                    && !settings.Stars.Exists(delegate(StarLook s) { return s.Body == at.bodyName; }))
                at = at.referenceBody;
            if (at != null)
                return at;
            // A chain that ends without one falls back to the Sun when outside the SOI and to the
            // hole inside it.
            return !inSystem ? Planetarium.fetch.Sun : body;
        }

        // The configured stars, with their surfaces, coronas, flares, wind and clouds.
        void Stars(Camera cam, Vector3d camWorld, Vec3d axis, float outside, float day) {
            float farClip = cam.farClipPlane;
            foreach (StarLook star in settings.Stars) {
                if (star.Found == null) {
                    if (Time.realtimeSinceStartup < star.NextSearch)
                        continue;
                    star.NextSearch = Time.realtimeSinceStartup + 5f;
                    star.Found = FlightGlobals.Bodies.Find(delegate(CelestialBody b) { return b.bodyName == star.Body; });
                    if (star.Found == null)
                        continue;
                }
                CelestialBody b = star.Found;
                Vec3d rel = Seen(b, cam, camWorld);
                double distance = rel.Length;
                // Skips NaN distances and cameras within 5% of the star's radius.
                if (double.IsNaN(distance) || distance <= b.Radius * 1.05)
                    continue;       // at or inside its own body

                if (debugMode != 8) {
                    Wind(star, rel, distance, day);
                    Bow(star, rel, distance, day);
                }

                double glint, core;
                // StarGlint gives the glint size and core brightness; the glint is then kept at
                // least as large as SkyMath.StarSize gives.
                SkyMath.StarGlint(star.Luminosity, distance, b.Radius, farClip, out glint, out core);
                glint = Math.Max(glint, SkyMath.StarSize(star.Luminosity, distance, outside));
                float k = settings.StarLight * day;
                float quality = (float)core * k;
                if (star.Look == "pulsar")
                    quality *= (float)SkyMath.Pulse(Time.realtimeSinceStartup);

                Vec3d right, up; SkyShapes.Facing(rel, out right, out up);
                double diameter = glint * distance;
                Color c = star.Colour;
                // Face must run before quality is reduced below, which uses what it returns.
                float covered = Face(star, rel, distance, day);   // its own surface, if it has one; how much of it
                Magnetar(star, rel, distance, day);               // is seen as a face rather than as this glow
                Pair(star, cam, camWorld, rel, day);
                // A fully faced star large on the sky keeps 20% of its glow: covered 1 with radius
                // over distance at or above 0.006 gives × (1 − 0.8).
                quality *= 1f - 0.8f * covered * (float)SkyShapes.Smooth(0.002, 0.006, b.Radius / distance);
                if (quality > 0.01f) {
                    Rgba tint = new Rgba(c.r, c.g, c.b, 1);
                    bool hole = star.Look == "hole";
                    // Diffraction spikes: none on a hole, and shorter where a lens flare is drawn.
                    double spike = hole ? 0 : SkyMath.SpikeLength(star.Luminosity, glint);
                    if (debugMode != 7)
                        spike *= 1d - SkyShapes.Smooth(0.05, 0.35, settings.FlareLight * SkyFlare.Strength(star.Luminosity, distance, b.Radius));
                    SkyShapes.StarSprite(layers, rel, right, up, glint, spike, tint,
                        hole ? quality * 0.6f : quality);
                    if (!hole) {
                        // A hot centre, 70% of the way to white, about a third of the glow's
                        // diameter.
                        Rgba hot = Rgba.Lerp(tint, new Rgba(1f, 1f, 1f, 1f), 0.7f);
                        hot.a = Mathf.Clamp01(quality);
                        SkyShapes.Billboard(layers.Glints, rel, right * (diameter * 0.32),
                            up * (diameter * 0.32), hot);
                    }
                }

                // The star's halo and lens flare.
                if (debugMode != 7) {
                    // Holes get their axis glows; other stars their corona and a queued flare.
                    if (star.Look == "hole") SmallHoleGlows(star, cam, camWorld, rel, distance, day);
                    else Glows(star, cam, camWorld, rel, distance, right, up, day);
                }

                // Clouds fade out as outside goes from 0.2 to 0.5, so none show far beyond the
                // SOI.
                float atmosphere = 1f - (float)SkyShapes.Smooth(0.2, 0.5, outside);
                if (!(atmosphere > 0f)) continue;
                // A star with a common hull: a soft cloud round it, growing with its size.
                if (star.Look == "wind") {
                    // The hull is at least 14 stellar radii, and grows with the glow's diameter.
                    double size = Math.Max(3.5 * diameter, 14d * b.Radius);
                    Color hullColour = star.Colour;
                    hullColour.a = Mathf.Clamp01(0.16f * k * atmosphere);
                    clouds.Billboard(rel, right * size, up * size, hullColour);
                } else if (star.Look == "cloud") DustCloud(star, b, rel, distance, diameter, k * atmosphere);
            }
        }

        // The dust round a star, stretched along its orbit, less so the more head-on the orbit is seen.
        void DustCloud(StarLook star, CelestialBody s, Vec3d rel, double distance, double size, float k) {
            if (s.orbit == null || body == null)
                return;
            double t = Planetarium.GetUniversalTime();
            // 100000 s of motion gives the direction along the orbit.
            Vector3d motion = s.orbit.getPositionAtUT(t + 100000d) - s.orbit.getPositionAtUT(t);
            Vec3d v = V(motion);
            Vec3d toward = rel.Normalized;
            Vec3d lengthwise = v - toward * Vec3d.Dot(v, toward);
            // sideOn is the share of that motion across the line of sight: 1 when seen side-on,
            // near 0 when the star moves toward the camera.
            double sideOn = v.Length > 0 ? Math.Min(1d, lengthwise.Length / v.Length) : 1d;
            // Motion along the line of sight, or NaN, falls back to SkyMath.RibbonSide.
            if (!(lengthwise.Length > 0) || lengthwise.IsBad)
                lengthwise = SkyMath.RibbonSide(rel, new Vec3d(0, 1, 0));
            lengthwise = lengthwise.Normalized;
            Vec3d across = Vec3d.Cross(toward, lengthwise).Normalized;
            // The stretch comes from the current distance to the hole, periapsis and apoapsis,
            // taken from the star's own orbit.
            double elliptic = SkyMath.CloudStretch(
                (s.position - body.position).magnitude,
                s.orbit.semiMajorAxis * (1 - s.orbit.eccentricity),
                s.orbit.semiMajorAxis * (1 + s.orbit.eccentricity));
            double longside = Math.Max(3d * size, 20d * s.Radius);
            // Area is kept by the stretch: elliptic 4 makes the long side 4 × longside before
            // foreshortening and the short side longside / 2.
            double shortside = longside / Math.Sqrt(elliptic);
            Color tint = star.Colour;
            tint.a = Mathf.Clamp01(0.45f * k);
            clouds.Billboard(rel, lengthwise * SkyShapes.Foreshortened(longside * elliptic, shortside, sideOn),
                across * shortside, tint);
        }

        // Singularity's lens: its disk normal set every frame, and its own ball hidden while ours stands in.
        void SyncLens(Vec3d axis, bool hide) {
            try {
                if (lens == null) {
                    if (body == null || body.scaledBody == null || Time.realtimeSinceStartup < nextLensSearch)
                        return;
                    // The first five tries retry every 2 s, later ones every 30 s.
                    nextLensSearch = Time.realtimeSinceStartup + (lensSearches < 5 ? 2f : 30f);
                    foreach (MonoBehaviour b in body.scaledBody.GetComponentsInChildren<MonoBehaviour>(true)) {
                        if (b == null || b.GetType().Name != "SingularityObject")
                            continue;
                        // Found: the count resets and the three fields are read once by name, any
                        // of which may come back null.
                        lens = b;
                        lensSearches = 0;
                        lensMaterial = b.GetType().GetField("singularityMaterial",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        lensCopyMaterial = b.GetType().GetField("stackedCopyMaterial",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        lensRenderer = b.GetType().GetField("singularityMeshRenderer",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        Debug.Log("[ValriNex] found Singularity object on " + body.bodyName);
                        break;
                    }
                    if (lens == null) {
                        // Warned once, on the fifth failed search.
                        if (++lensSearches == 5)
                            Debug.LogWarning("[ValriNex] no Singularity object found on " + body.bodyName);
                        return;
                    }
                }
                // A zero axis, as HideAll passes, leaves the disk normal alone.
                if (axis.Length > 0.5) {
                    Vector3 normal = new Vector3((float)axis.x, (float)axis.y, (float)axis.z);
                    SetNormal(lensMaterial, normal);             // lit the right way
                    SetNormal(lensCopyMaterial, normal);
                }
                // The renderer is turned off only if it is on, and back on only if this code
                // turned it off, so a renderer hidden by someone else is left as it is.
                if (lensRenderer != null) {
                    MeshRenderer r = lensRenderer.GetValue(lens) as MeshRenderer;
                    if (r != null && hide && r.enabled) {
                        r.enabled = false;                        // the floating ball stands in for it
                        lensHiddenByUs = true;
                    } else if (r != null && !hide && lensHiddenByUs) {
                        r.enabled = true;
                        lensHiddenByUs = false;
                    }
                }
            } catch (Exception e) {
                Debug.LogWarning("[ValriNex] could not adjust Singularity: " + e.Message);
                // After any failure the lens is dropped and, with the search time set to the
                // largest float, never looked for again.
                lens = null;
                nextLensSearch = float.MaxValue;   // give up after the first failure
            }
        }

        void SetNormal(FieldInfo field, Vector3 normal) {
            // Sets the material's diskNormal vector; a missing field or non-material value does
            // nothing.
            if (field == null) return;
            Material m = field.GetValue(lens) as Material;
            if (m != null)
                m.SetVector("diskNormal", normal);
        }
    }
}
