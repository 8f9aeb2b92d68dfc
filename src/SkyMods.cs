/*
 * Rewires lighting in other add-ons, reached by reflection, so it follows the star of the body
 * being lit. Hook checks which add-ons are loaded and passes each hook method to Patches.Fit with
 * a description. Each hook resolves private fields into static FieldInfo slots and registers a
 * SkyMods method to run after one of the add-on's methods; those methods later read and write the
 * add-on objects through the same slots. EachFrame is the per-frame entry: it clears image
 * smoothing once Shifted has flagged a large origin shift, and re-points ground shadows and light
 * volumes at the current star. StarFor decides which star applies to a body, or none.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ValriNex {
    internal static class SkyMods {
        /// <summary>
        /// Matches members of any visibility, on instances or on the type itself, so private add-on
        /// fields can be found.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Read by FlatClouds to take a star's map light; HookClouds refuses to hook when this is
        /// null.
        /// </summary>
        private static readonly FieldInfo MapLight = typeof(Sun).GetField("scaledSunLight", Any);

        public static void Hook() {
            // The air, smoothing and cloud hooks are tried only when a marker class of that add-on
            // exists.
            if (Patches.Class("Scatterer.Scatterer") != null) {
                Patches.Fit("air and seas seen from another system may be lit from the wrong side", HookAir);
                Patches.Fit("the picture may smear after a jump", HookSmoothing);
            }
            if (Patches.Class("Atmosphere.CloudsManager") != null) {
                Patches.Fit("clouds are lit from Kerbol's side", HookClouds);
                Patches.Fit("thick clouds are lit from Kerbol's side", HookThickClouds);
                Patches.Fit("the shadows of clouds fall away from Kerbol", HookGround);
                Patches.Fit("eclipses are Kerbol's", HookEclipses);
            }
            // Tried without a class check; HookRings itself throws when the ring type is absent.
            Patches.Fit("the shadow on rings seen from another system may be wrong", HookRings);
            if (Patches.Class("Singularity.SingularityObject") != null) {
                Patches.Fit("as a flight starts, the game's sunlight may fail for crafts with a lens before their star",
                    HookLenses);
            }
        }

        /// <summary>
        /// Set by HookLenses; holds the lens add-on's field for the GameObject it creates.
        /// </summary>
        private static FieldInfo lensObject;

        private static void HookLenses() {
            Type lens = Patches.Class("Singularity.SingularityObject");
            lensObject = Patches.Field(lens, "singularityGO", typeof(GameObject));
            Patches.After(Patches.Method(lens, "SetupGameObject", 0), typeof(SkyMods), "LensMade");
        }

        // A lens is not solid.
        private static void LensMade(object __instance) {
            // Reads the GameObject made by SetupGameObject and disables its collider; a missing
            // object or collider leaves nothing to do.
            var made = lensObject.GetValue(__instance) as GameObject;
            var collider = made == null ? null : made.GetComponent<Collider>();
            if (collider != null) collider.enabled = false;
        }

        /// <summary>
        /// Each step is skipped until its hook has filled the fields it needs: smoothing is
        /// assigned last in HookSmoothing, and ground or volume only once the shadow or
        /// light-volume types were found.
        /// </summary>
        public static void EachFrame(CelestialBody here) {
            if (smoothing != null && jumped) Forget();
            if (ground != null || volume != null) LightGround(here);
        }

        /// <summary>
        /// Fields of the scattering manager and sky node, filled by HookAir and read by AirToSun
        /// and AirShadows.
        /// </summary>
        private static FieldInfo airSun, airWorld, airCasters, airOf;
        private static FieldInfo sunPlace, firstCasters, lastCasters;

        private static void HookAir() {
            Type prolands = Patches.Class("Scatterer.ProlandManager");
            Type sky = Patches.Class("Scatterer.SkyNode");
            // Both types must exist; otherwise it throws before any field is resolved or any
            // method hooked.
            if (prolands == null || sky == null) throw new Exception("another kind of Scatterer");
            airSun = Patches.Field(prolands, "sunCelestialBody", typeof(CelestialBody));
            airWorld = Patches.Field(prolands, "parentCelestialBody", typeof(CelestialBody));
            airCasters = Patches.Field(prolands, "eclipseCasters", typeof(System.Collections.Generic.List<CelestialBody>));
            airOf = Patches.Field(sky, "prolandManager", prolands);
            sunPlace = Patches.Field(sky, "sunPosRelPlanet", typeof(Vector3));
            firstCasters = Patches.Field(sky, "castersMatrix1", typeof(Matrix4x4));
            lastCasters = Patches.Field(sky, "castersMatrix2", typeof(Matrix4x4));
            MethodInfo toSun = Patches.Method(prolands, "getDirectionToMainSun", 0);
            MethodInfo fillMatrix = Patches.Method(sky, "UpdateEclipseCasters", 0);
            Patches.After(fillMatrix, typeof(SkyMods), "AirShadows");
            Patches.After(toSun, typeof(SkyMods), "AirToSun");
        }

        /// <summary>
        /// Overwrites the manager's sun direction with the unit vector from its planet to its sun
        /// body. In the main menu, or when either body is null, the add-on's own result stands.
        /// </summary>
        private static void AirToSun(object __instance, ref Vector3 __result) {
            if (HighLogic.LoadedScene == GameScenes.MAINMENU) return;
            var sun = airSun.GetValue(__instance) as CelestialBody;
            var world = airWorld.GetValue(__instance) as CelestialBody;
            if (sun != null && world != null) __result = (sun.position - world.position).normalized;
        }

        /// <summary>
        /// In map view only, recomputes the sky node's sun position and eclipse-caster matrices
        /// after the add-on has filled them.
        /// </summary>
        private static void AirShadows(object __instance) {
            if (!MapView.MapIsEnabled) return;
            object prolands = airOf.GetValue(__instance);
            var sun = airSun.GetValue(prolands) as CelestialBody;
            var world = airWorld.GetValue(prolands) as CelestialBody;
            var casters = airCasters.GetValue(prolands) as System.Collections.Generic.List<CelestialBody>;
            if (sun == null || world == null || world.scaledBody == null || casters == null) return;
            // origin plus a body's position equals the planet's scaled-space position times
            // ScaleFactor plus that body's offset from the planet, so the sun and casters are
            // placed around the planet's scaled place, summed in doubles before the cast to
            // floats.
            Vector3d origin = (Vector3d)world.scaledBody.transform.position * ScaledSpace.ScaleFactor - world.position;
            Matrix4x4 first = Matrix4x4.zero;
            Matrix4x4 last = Matrix4x4.zero;
            // At most eight casters fit: indexes 0 to 3 become rows of first and 4 to 7 rows of
            // last, so caster 5 lands in row 1 of last. Each row holds position in xyz and radius
            // in w; null casters and unused slots stay zero rows.
            for (int i = 0; i < casters.Count && i < 8; i++) {
                if (casters[i] == null) continue;
                Vector4 row = (Vector3)(origin + casters[i].position);
                row.w = (float)casters[i].Radius;
                if (i < 4) first.SetRow(i, row); else last.SetRow(i - 4, row);
            }
            sunPlace.SetValue(__instance, (Vector3)(origin + sun.position));
            firstCasters.SetValue(__instance, first);
            lastCasters.SetValue(__instance, last);
        }

        /// <summary>
        /// Smoothing fields resolved by HookSmoothing; jumped is raised by Shifted and cleared by
        /// Forget.
        /// </summary>
        private static FieldInfo accumulatedOffset, lastFrame, firstFrame;
        private static bool jumped;
        private static Type smoothing;

        private static void HookSmoothing() {
            Type taa = Patches.Class("Scatterer.TemporalAntiAliasing");
            // Returns quietly when the offset field is absent, leaving smoothing null so EachFrame
            // never calls Forget.
            if (taa == null || taa.GetField("accumulatedFloatingOriginOffset", Any) == null) return;
            accumulatedOffset = Patches.Field(taa, "accumulatedFloatingOriginOffset", typeof(Vector3d));
            lastFrame = Patches.Field(taa, "previousCameraFrame", typeof(int));
            firstFrame = Patches.Field(taa, "firstFrame", typeof(bool));
            smoothing = taa;
            GameEvents.onFloatingOriginShift.Add(FarSpace.Here.Shifted);
        }

        public static void Shifted(Vector3d by) {
            // Only shifts longer than 1e14 count: a shift of 2e14 along one axis sets the flag,
            // while 1e13 is ignored. The flag is acted on at the next EachFrame.
            if (by.magnitude > 1e14) jumped = true;
        }

        /// <summary>
        /// Resets every smoothing component on every camera as if it had just started: zero
        /// accumulated offset, no previous frame and the first-frame flag set. The flag is cleared
        /// first, so one jump causes one reset.
        /// </summary>
        private static void Forget() {
            jumped = false;
            foreach (var camera in Camera.allCameras) {
                foreach (Component one in camera.GetComponents(smoothing)) {
                    accumulatedOffset.SetValue(one, Vector3d.zero);
                    lastFrame.SetValue(one, -1);
                    firstFrame.SetValue(one, true);
                }
            }
        }

        private static FieldInfo flatLight, flatWorld;

        private static void HookClouds() {
            Type eve = Patches.Class("Atmosphere.Clouds2D");
            if (eve == null) throw new Exception("another kind of EVE");
            if (MapLight == null) throw new Exception("no light of the map");
            flatLight = Patches.Field(eve, "Sunlight", typeof(Light));
            flatWorld = Patches.Field(eve, "celestialBody", typeof(CelestialBody));
            Patches.After(Patches.Method(eve, "Reassign", 4), typeof(SkyMods), "FlatClouds");
        }

        /// <summary>
        /// Chooses the flat cloud layer's light after Reassign. When its current light exists and
        /// is not the main Sun's light, the star's map light is used if there is one, otherwise the
        /// star's own Light. Bodies without a star from StarFor, or a null chosen light, leave it
        /// unchanged.
        /// </summary>
        private static void FlatClouds(object __instance) {
            Sun star = StarFor(flatWorld.GetValue(__instance) as CelestialBody);
            if (star == null) return;
            var light = flatLight.GetValue(__instance) as Light;
            var scaled = star.GetComponent<Light>();
            var map = MapLight.GetValue(star) as Light;
            bool notMainSun = light != null && Sun.Instance != null && light != Sun.Instance.GetComponent<Light>();
            Light chosen = notMainSun && map != null ? map : scaled;
            if (chosen != null) flatLight.SetValue(__instance, chosen);
        }

        private static FieldInfo thickLight, thickWorld;

        private static void HookThickClouds() {
            Type volume = Patches.Class("Atmosphere.CloudsRaymarchedVolume");
            if (volume == null) return;          // an older EVE, without the thick layer
            thickLight = Patches.Field(volume, "sunlight", typeof(Light));
            thickWorld = Patches.Field(volume, "parentCelestialBody", typeof(CelestialBody));
            MethodInfo apply = null;
            // When several methods are named Apply, the loop keeps the last one reflection
            // returns.
            foreach (MethodInfo method in volume.GetMethods(Any)) if (method.Name == "Apply") apply = method;
            if (apply == null) throw new Exception("no Apply in " + volume.Name);
            Patches.After(apply, typeof(SkyMods), "ThickClouds");
            Type lightVolume = Patches.Class("Atmosphere.LightVolume");
            // The light volume is optional; without it volume stays null and LightGround skips
            // that step.
            if (lightVolume == null) return;
            volumeLight = Patches.Field(lightVolume, "sunlight", typeof(Light));
            // Qualified with the class name because the local Type variable here is also called
            // volume.
            SkyMods.volume = Patches.Field(lightVolume, "instance", lightVolume);
        }

        /// <summary>
        /// After Apply, points the thick cloud layer at its star's Light; bodies without a star
        /// keep their current light.
        /// </summary>
        private static void ThickClouds(object __instance) {
            Sun star = StarFor(thickWorld.GetValue(__instance) as CelestialBody);
            Light light = star == null ? null : star.GetComponent<Light>();
            if (light != null) thickLight.SetValue(__instance, light);
        }

        /// <summary>
        /// ground and volume are static instance fields of the add-on, read with a null target.
        /// </summary>
        private static FieldInfo groundLight, groundCameras, cameraLight, volumeLight;
        private static FieldInfo ground, volume;

        private static void HookGround() {
            Type managerType = Patches.Class("Atmosphere.ScreenSpaceShadowsManager");
            Type rendererType = Patches.Class("Atmosphere.ScreenSpaceShadowsRenderer");
            // Returns without resolving anything, leaving ground null so EachFrame skips shadows.
            if (managerType == null || rendererType == null) return;
            groundLight = Patches.Field(managerType, "sunLight", typeof(Light));
            groundCameras = Patches.Field(managerType, "cameraToShadowsRenderer", typeof(System.Collections.IDictionary));
            cameraLight = Patches.Field(rendererType, "light", typeof(Light));
            ground = Patches.Field(managerType, "instance", managerType);
        }

        /// <summary>
        /// Uses the current body's star, falling back to the main Sun when StarFor gives none. The
        /// light volume is updated first, so it still follows the star when no shadow manager
        /// exists. The manager and its per-camera renderers are touched only when the manager's
        /// light actually changes, and only renderers still on the previous light are switched; a
        /// renderer on any other light keeps it.
        /// </summary>
        private static void LightGround(CelestialBody here) {
            Sun star = StarFor(here);
            if (star == null) star = Sun.Instance;
            Light light = star == null ? null : star.GetComponent<Light>();
            if (light == null) return;
            object lightVolume = volume == null ? null : volume.GetValue(null);
            if (lightVolume != null && !ReferenceEquals(volumeLight.GetValue(lightVolume), light)) volumeLight.SetValue(lightVolume, light);
            object manager = ground == null ? null : ground.GetValue(null);
            if (manager == null) return;
            var previous = groundLight.GetValue(manager) as Light;
            if (ReferenceEquals(previous, light)) return;
            groundLight.SetValue(manager, light);
            var cameras = groundCameras.GetValue(manager) as System.Collections.IDictionary;
            if (cameras == null) return;
            foreach (object one in cameras.Values) {
                if (one != null && ReferenceEquals(cameraLight.GetValue(one), previous)) cameraLight.SetValue(one, light);
            }
        }

        private static FieldInfo mapShadow, mapWorld, localShadow, localWorld;

        private static void HookEclipses() {
            Type flat = Patches.Class("CelestialShadows.ScaledShadowComponent");
            Type local = Patches.Class("CelestialShadows.LocalShadowComponent");
            if (flat == null || local == null) return;
            mapShadow = Patches.Field(flat, "shadowMat", typeof(Material));
            mapWorld = Patches.Field(flat, "body", typeof(CelestialBody));
            localShadow = Patches.Field(local, "shadowMaterial", typeof(Material));
            localWorld = Patches.Field(local, "body", typeof(CelestialBody));
            Patches.After(Patches.Method(flat, "OnWillRenderObject", 0), typeof(SkyMods), "MapEclipse");
            Patches.After(Patches.Method(local, "OnPreCull", 0), typeof(SkyMods), "LocalEclipse");
        }

        /// <summary>
        /// Shader property IDs, looked up once, for the eclipse star position and radius.
        /// </summary>
        private static readonly int SunPos = Shader.PropertyToID("_SunPos");
        private static readonly int SunRadius = Shader.PropertyToID("_SunRadius");

        /// <summary>
        /// Sets eclipse star data in scaled-space units: the star's scaled position and its radius
        /// times InverseScaleFactor. A non-null StarFor result implies a non-null world, so
        /// world.scaledBody is reached only for a real body.
        /// </summary>
        private static void MapEclipse(object __instance) {
            if (HighLogic.LoadedScene == GameScenes.MAINMENU) return;
            var world = mapWorld.GetValue(__instance) as CelestialBody;
            Sun star = StarFor(world);
            if (star == null || star.sun.scaledBody == null || world.scaledBody == null) return;
            Vector4 at = star.sun.scaledBody.transform.position;
            float size = (float)(star.sun.Radius * ScaledSpace.InverseScaleFactor);
            Eclipse(mapShadow.GetValue(__instance) as Material, at, size);
            // Also writes to the shared material of each direct child of the scaled body; a
            // sharedMaterial change reaches every renderer that uses that material.
            foreach (Transform one in world.scaledBody.transform) {
                var renderer = one.GetComponent<Renderer>();
                if (renderer != null) Eclipse(renderer.sharedMaterial, at, size);
            }
        }

        /// <summary>
        /// Local counterpart of MapEclipse: uses the star's transform position and its full,
        /// unscaled radius.
        /// </summary>
        private static void LocalEclipse(object __instance) {
            if (HighLogic.LoadedScene == GameScenes.MAINMENU) return;
            Sun star = StarFor(localWorld.GetValue(__instance) as CelestialBody);
            if (star == null) return;
            Eclipse(localShadow.GetValue(__instance) as Material, star.sun.transform.position, (float)star.sun.Radius);
        }

        /// <summary>
        /// Positions arrive as Vector3 widened to Vector4, so w is zero.
        /// </summary>
        private static void Eclipse(Material shadow, Vector4 sun, float radius) {
            if (shadow == null) return;
            shadow.SetVector(SunPos, sun);
            shadow.SetFloat(SunRadius, radius);
        }

        private static FieldInfo ringWorld, ringStar, ringMesh;

        private static void HookRings() {
            Type ring = Patches.Class("Kopernicus.Components.Ring");
            if (ring == null) throw new Exception("another kind of Kopernicus");
            ringWorld = Patches.Field(ring, "referenceBody", typeof(CelestialBody));
            ringStar = Patches.Field(ring, "brightestStar", typeof(Sun));
            ringMesh = Patches.Field(ring, "ringMr", typeof(MeshRenderer));
            Patches.After(Patches.Method(ring, "Update", 0), typeof(SkyMods), "RingToSun");
        }

        private static readonly int RingSun = Shader.PropertyToID("sunPosRelativeToPlanet");

        /// <summary>
        /// After each ring Update, writes the star's offset from the planet, unnormalized and cast
        /// to floats, into the ring's shared material. Rings of bodies Worlds.Ours rejects, or with
        /// any missing piece, are left alone.
        /// </summary>
        private static void RingToSun(object __instance) {
            var planet = ringWorld.GetValue(__instance) as CelestialBody;
            var star = ringStar.GetValue(__instance) as Sun;
            var ring = ringMesh.GetValue(__instance) as MeshRenderer;
            if (planet == null || star == null || star.sun == null || ring == null || ring.sharedMaterial == null || !Worlds.Ours(planet)) return;
            ring.sharedMaterial.SetVector(RingSun, (Vector3)(star.sun.position - planet.position));
        }

        /// <summary>
        /// Returns a star only for a non-null body accepted by Worlds.Ours whose star from
        /// Worlds.StarOf has a sun body, so callers can use star.sun without checking it.
        /// </summary>
        private static Sun StarFor(CelestialBody world) {
            if (world == null || !Worlds.Ours(world)) return null;
            Sun star = Worlds.StarOf(world);
            return star != null && star.sun != null ? star : null;
        }
    }
}
