/*
 * Keeps scaled-space rounding from giving a vessel the wrong sunlight, shadow or heat. Early in
 * each flight physics step, and around each ModularFlightIntegrator sun-flux pass, the code checks
 * whether the scaled body models disagree with the true positions around the craft. If they do,
 * LayOut re-centres the scaled-space offset on the craft and moves nearby models into place,
 * recording each change. PutBack undoes all of it after the flux pass, late in the same physics
 * step and again early in LateUpdate. All state is static and shared, and it holds at most one
 * layout at a time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValriNex
{
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class HeatGuard : MonoBehaviour
    {
        /// <summary>
        /// Private static scaled-space offset: LayOut swaps it for a craft-centred value and
        /// PutBack restores the saved one, so Hook refuses to run unless the field exists and is a
        /// Vector3d.
        /// </summary>
        static readonly FieldInfo Offset = typeof(ScaledSpace).GetField("totalOffset", BindingFlags.Static | BindingFlags.NonPublic);
        static readonly FieldInfo World = typeof(FlightIntegrator).GetField("currentMainBody", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// near keeps insertion order for moving, and nearSet rejects duplicates; Learn rebuilds
        /// both whenever the main body changes.
        /// </summary>
        static readonly List<CelestialBody> near = new List<CelestialBody>();
        static readonly HashSet<CelestialBody> nearSet = new HashSet<CelestialBody>();
        static readonly List<CelestialBody> others = new List<CelestialBody>();
        static readonly List<Transform> moved = new List<Transform>();
        /// <summary>
        /// moved and from are parallel: from[i] is the position moved[i] had before LayOut, and
        /// PutBack restores them pair by pair.
        /// </summary>
        static readonly List<Vector3> from = new List<Vector3>();
        static readonly List<CelestialBody> shading = new List<CelestialBody>();
        /// <summary>
        /// shading and shapes are parallel lists: each nearby non-star body and the SphereCollider
        /// on its scaled model.
        /// </summary>
        static readonly List<SphereCollider> shapes = new List<SphereCollider>();
        /// <summary>
        /// Maps a model's own collider to an added copy that stands in while the original is
        /// disabled; copies are kept for reuse and only disabled, and standing lists the ones
        /// enabled in the current layout.
        /// </summary>
        static readonly Dictionary<SphereCollider, SphereCollider> twins = new Dictionary<SphereCollider, SphereCollider>();
        static readonly List<SphereCollider> standing = new List<SphereCollider>();
        const double WakeDistance = 10000000;
        /// <summary>
        /// Kopernicus's Storage.Get closed over bool, or null when no match was found; without it
        /// NoShadow treats every body as shadowless.
        /// </summary>
        static MethodInfo stored;
        static CelestialBody known;
        static CelestialBody star;
        static bool shadowless;
        /// <summary>
        /// True from the moment LayOut changes the offset until PutBack restores it, so a second
        /// layout is never stacked on the first.
        /// </summary>
        static bool held;
        static bool reported;
        static bool timed;
        static object offset;
        /// <summary>
        /// laidOut is the integrator whose flux pass made its own layout; jumped is the one whose
        /// flux results are to be undone, and light, reflected, ground and air hold its values from
        /// before the pass.
        /// </summary>
        static FlightIntegrator laidOut;
        static FlightIntegrator jumped;
        static double light, reflected, ground, air;

        void Start()
        {
            string why = Hook();
            if (why == null) Debug.Log("[ValriNex] watching that the map's rounding does not heat crafts");
            else Debug.LogWarning("[ValriNex] crafts may overheat while the map is zoomed far out, or in a gate: " + why);
            // Kopernicus storage is optional: heat is still guarded, but with no storage no body's
            // sleeping collider is ever woken.
            if (why == null && stored == null) Debug.LogWarning("[ValriNex] a craft's night may be lost while the map is zoomed far out: this Kopernicus keeps its bodies another way");
        }

        static string Hook()
        {
            // Every failing check returns before anything is registered, so either the whole guard
            // is installed or none of it is.
            if (Offset == null || Offset.FieldType != typeof(Vector3d)) return "this game keeps its map another way";
            if (World == null) return "this game keeps a craft's world another way";
            Type heat = null;
            foreach (AssemblyLoader.LoadedAssembly asm in AssemblyLoader.loadedAssemblies)
                if (asm.name == "ModularFlightIntegrator") heat = asm.assembly.GetType("ModularFI.ModularFlightIntegrator");
            if (heat == null) return "no ModularFlightIntegrator";
            MethodInfo pre = heat.GetMethod("RegisterCalculateSunBodyFluxPre");
            MethodInfo post = heat.GetMethod("RegisterCalculateSunBodyFluxPost");
            if (pre == null || post == null) return "this ModularFlightIntegrator is too old";
            // Looks for a public static generic Get with three parameters, the first a
            // CelestialBody and the second a string; if several match, the last one wins.
            foreach (AssemblyLoader.LoadedAssembly asm in AssemblyLoader.loadedAssemblies)
            {
                Type storage = asm.name == "Kopernicus" ? asm.assembly.GetType("Kopernicus.Storage") : null;
                if (storage == null) continue;
                foreach (MethodInfo get in storage.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    ParameterInfo[] ps = get.GetParameters();
                    if (get.Name == "Get" && get.IsGenericMethodDefinition && ps.Length == 3
                        && ps[0].ParameterType == typeof(CelestialBody) && ps[1].ParameterType == typeof(string))
                        stored = get.MakeGenericMethod(typeof(bool));
                }
            }
            BindingFlags ours = BindingFlags.Static | BindingFlags.NonPublic;
            // Each delegate is built for whatever delegate type its register method takes, so the
            // private handlers only have to match that signature.
            Delegate before = Delegate.CreateDelegate(pre.GetParameters()[0].ParameterType, typeof(HeatGuard).GetMethod("BeforeHeat", ours));
            Delegate after = Delegate.CreateDelegate(post.GetParameters()[0].ParameterType, typeof(HeatGuard).GetMethod("AfterHeat", ours));
            post.Invoke(null, new object[] { after });
            pre.Invoke(null, new object[] { before });
            // BeforeParts lays out early in each physics step, PutBack undoes it late in
            // FixedUpdate, and it runs again at the very start of LateUpdate so nothing stays
            // moved for rendering.
            TimingManager.FixedUpdateAdd(TimingManager.TimingStage.Earlyish, BeforeParts);
            TimingManager.FixedUpdateAdd(TimingManager.TimingStage.FashionablyLate, PutBack);
            TimingManager.LateUpdateAdd(TimingManager.TimingStage.ObscenelyEarly, PutBack);
            return null;
        }

        static void BeforeHeat(FlightIntegrator heat)
        {
            // Cleared first so an integrator left from an earlier pass is never restored.
            jumped = null;
            Vessel craft = heat == null ? null : heat.Vessel;
            if (craft == null || craft.mainBody == null) return;
            CelestialBody on = World.GetValue(heat) as CelestialBody;
            bool warm = LocalSun.Warm(on, craft.GetWorldPos3D());
            // When LocalSun.Warm answers false, or the integrator's current body is not the
            // vessel's main body, the pass still runs, but its solar, albedo, emissive and
            // atmosphere temperature offset values are saved first and written back in AfterHeat,
            // so the pass leaves them unchanged.
            if (!warm || !object.ReferenceEquals(on, craft.mainBody))
            {
                jumped = heat;
                light = heat.solarFlux;
                reflected = heat.bodyAlbedoFlux;
                ground = heat.bodyEmissiveFlux;
                air = heat.atmosphereTemperatureOffset;
                return;
            }
            // A layout from BeforeParts already covers this step; laidOut stays null, so AfterHeat
            // leaves that layout for the step's own PutBack.
            if (held) return;
            LayOut(craft, false);
            laidOut = heat;
        }

        static void AfterHeat(FlightIntegrator heat)
        {
            if (jumped != null && jumped == heat)
            {
                heat.solarFlux = light;
                heat.bodyAlbedoFlux = reflected;
                heat.bodyEmissiveFlux = ground;
                heat.atmosphereTemperatureOffset = air;
            }
            jumped = null;
            // Undoes only a layout this pass made; if LayOut declined to move anything, PutBack
            // just clears laidOut.
            if (laidOut != null) PutBack();
        }

        static void BeforeParts()
        {
            if (!HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready) return;
            // Drops any leftover layout so the step starts from the game's own positions.
            PutBack();
            Vessel craft = FlightGlobals.ActiveVessel;
            if (craft != null) LocalSun.Warm(craft.mainBody, craft.GetWorldPos3D());
            LayOut(craft, true);
        }

        static Vec3d V(Vector3d v)
        {
            return new Vec3d(v.x, v.y, v.z);
        }

        static void LayOut(Vessel craft, bool physics)
        {
            // Returns with nothing changed and held untouched when there is no craft, body, scaled
            // space, star model or known-body model, when the position is not finite, or when
            // Needed finds no mismatch.
            if (craft == null || craft.mainBody == null || ScaledSpace.Instance == null) return;
            if (craft.mainBody != known) Learn(craft.mainBody);
            if (star == null || star.scaledBody == null || known.scaledBody == null) return;
            double scale = ScaledSpace.ScaleFactor;
            Vector3d at = craft.transform.position;
            if (!Finite(at)) return;
            if (!Needed(craft, at, scale, physics)) return;
            System.Diagnostics.Stopwatch beganAt = physics && !timed ? System.Diagnostics.Stopwatch.StartNew() : null;
            offset = Offset.GetValue(null);
            held = true;
            try
            {
                // Makes the craft map to the scaled-space origin, so the positions Move computes
                // through LocalToScaledSpace are relative to the craft.
                Offset.SetValue(null, at * ScaledSpace.InverseScaleFactor);
                foreach (CelestialBody b in near) Move(b);
                // A physics step moves every active model; a flux pass moves only the models that
                // already sit closer to the new origin than the star's model, measured after the
                // near bodies have moved.
                if (physics)
                {
                    foreach (CelestialBody b in others) if (b != null && b.scaledBody != null && b.scaledBody.activeInHierarchy) Move(b);
                }
                else
                {
                    Vector3 beside = star.scaledBody.transform.position;
                    float range = beside.magnitude;
                    foreach (CelestialBody b in others)
                        if (b != null && b.scaledBody != null && b.scaledBody.transform.position.magnitude < range) Move(b);
                }
                // A model asleep at the craft's place has its shape out of the sweep all
                // the frame; the shape is put back for the frame.
                for (int i = 0; i < shading.Count; i++)
                    if (Sleeps(i) && (shading[i].position - at).magnitude < WakeDistance * scale) Stand(shapes[i]);
                // Pushes the moved transforms and enabled twins into the physics scene before this
                // step's queries.
                Physics.SyncTransforms();
                if (beganAt != null)
                {
                    timed = true;
                    Debug.Log("[ValriNex] the physics step's layout: " + moved.Count + " models in " + beganAt.Elapsed.TotalMilliseconds.ToString("0.00") + " ms");
                }
            }
            catch
            {
                // A failure part way through restores whatever was already changed, and then the
                // exception is rethrown.
                PutBack();
                throw;
            }
            if (reported) return;
            reported = true;
            Debug.Log("[ValriNex] the map's rounding would have given this craft the wrong heat: worked out round the craft instead");
        }

        static void Move(CelestialBody b)
        {
            if (b == null || b.scaledBody == null) return;
            Transform t = b.scaledBody.transform;
            moved.Add(t);
            from.Add(t.position);
            t.position = (Vector3)ScaledSpace.LocalToScaledSpace(b.position);
        }

        static bool Needed(Vessel craft, Vector3d at, double scale, bool physics) {
            // Any one mismatch is enough. Three suns are checked: the known body's star, the
            // game's main sun and the integrator's sun body. Then come sleeping colliders and the
            // craft's own night, and in a physics step only, other loaded vessels around the same
            // body.
            if (Astray(star, at, scale) || Astray(Planetarium.fetch.Sun, at, scale) || Astray(FlightIntegrator.sunBody, at, scale)) return true;
            if (Asleep(at, scale)) return true;
            if (NightLost(at, scale)) return true;
            if (!physics) return false;
            List<Vessel> loaded = FlightGlobals.VesselsLoaded;
            for (int i = 0; loaded != null && i < loaded.Count; i++)
            {
                Vessel remote = loaded[i];
                if (remote == null || remote == craft || remote.mainBody != known) continue;
                Vector3d there = remote.transform.position;
                if (!Finite(there) || !NightLost(there, scale)) continue;
                return true;
            }
            return false;
        }

        static bool Astray(CelestialBody sun, Vector3d craft, double scale)
        {
            if (sun == null || sun.scaledBody == null) return false;
            Vector3d where = (Vector3d)sun.scaledBody.transform.position;
            // Compares the sun model's offset from the craft in scaled space, scaled back to
            // metres, with the true vector; when the known body's model is placed, it also
            // compares the sun's offset from that model with the two bodies' true offset.
            return SkyMath.Astray(V((where - ScaledSpace.LocalToScaledSpace(craft)) * scale), V(sun.position - craft))
                || (Placed() && SkyMath.Astray(V((where - known.scaledBody.transform.position) * scale), V(sun.position - known.position)));
        }

        static bool Placed()
        {
            // A body flagged as barycenter or invisible, or one whose model is inactive, has no
            // model worth comparing.
            return !shadowless && known.scaledBody != null && known.scaledBody.activeInHierarchy;
        }

        static bool NightLost(Vector3d craft, double scale)
        {
            Vector3d fromBody = craft - known.position;
            double range = fromBody.magnitude, height = range - known.Radius;
            Vector3d there = ScaledSpace.LocalToScaledSpace(craft);
            // actual is how many metres the known body's model sits from its true place relative
            // to the craft; it is zero when the model is not placed.
            double actual = Placed()
                ? (((Vector3d)known.scaledBody.transform.position - there) * scale - (known.position - craft)).magnitude
                : 0;
            if (height > 0.5)
            {
                // The scaled position rounded to single precision and back; times scale, this is
                // how far the stored model position drifts from the exact one.
                Vector3d rounding = (Vector3d)(Vector3)there - there;
                double travelled = rounding.magnitude * scale;
                // Allowed error is half the height, capped at 2% of the radius and never below one
                // metre: for a 600000 m radius at 1000 m up, min(12000, 500) gives 500 m.
                double headroom = Math.Max(1, Math.Min(0.02 * known.Radius, 0.5 * height));
                if (actual > headroom) return true;
                if (travelled + actual <= headroom) return false;
                // along is the cosine between local up and the direction to the star; night is
                // lost once the star is below the horizon or within (travelled + actual) / range
                // plus 0.035 above it. With 600 m of error at 601000 m from the centre, the bound
                // is about 0.001 + 0.035.
                double along = Vector3d.Dot((craft - known.position) / range, (star.position - craft).normalized);
                return along <= Math.Min(1, (travelled + actual) / range) + 0.035;
            }
            // At half a metre of height or less, only an error over 2% of the radius counts.
            return actual > 0.02 * known.Radius;
        }

        static bool Asleep(Vector3d craft, double scale)
        {
            for (int i = 0; i < shading.Count; i++)
                if (Sleeps(i) && (shading[i].position - craft).magnitude < WakeDistance * scale) return true;
            return false;
        }

        static bool Sleeps(int i) {
            SphereCollider c = shapes[i];
            // A collider that is disabled on an active model counts as asleep; a missing collider
            // or one on an inactive model does not.
            return c != null && !c.enabled && c.gameObject.activeInHierarchy;
        }

        static void Stand(SphereCollider shape)
        {
            SphereCollider twin;
            // A twin is made once per collider, or again if the old one was destroyed, and reused
            // in later layouts.
            if (!twins.TryGetValue(shape, out twin) || twin == null)
            {
                twin = shape.gameObject.AddComponent<SphereCollider>();
                twins[shape] = twin;
            }
            twin.center = shape.center;
            twin.radius = shape.radius;
            twin.isTrigger = shape.isTrigger;
            twin.enabled = true;
            standing.Add(twin);
        }

        static bool NoShadow(CelestialBody b)
        {
            // With no storage, or when the call fails, the body counts as shadowless, so Learn
            // then leaves it out of shading.
            if (stored == null) return true;
            try { return (bool)stored.Invoke(null, new object[] { b, "barycenter", false }) || (bool)stored.Invoke(null, new object[] { b, "invisibleScaledSpace", false }); }
            catch (Exception) { return true; }
        }

        static bool Finite(Vector3d v)
        {
            // Tests the sum, so any NaN or infinite component, or components whose sum overflows,
            // fail.
            return !(double.IsNaN(v.x + v.y + v.z) || double.IsInfinity(v.x + v.y + v.z));
        }

        static void PutBack()
        {
            laidOut = null;
            if (!held) return;
            held = false;
            // Twins are disabled first, leaving only the original, still-disabled colliders; then
            // the saved offset and each recorded position are restored and the records emptied for
            // the next layout.
            for (int i = 0; i < standing.Count; i++) if (standing[i] != null) standing[i].enabled = false;
            standing.Clear();
            Offset.SetValue(null, offset);
            for (int i = 0; i < moved.Count; i++) if (moved[i] != null) moved[i].position = from[i];
            moved.Clear();
            from.Clear();
        }

        static void Learn(CelestialBody main)
        {
            // Runs only when the main body changes, so near, others and shading reflect the bodies
            // as they were at that moment.
            known = main;
            shadowless = stored != null && NoShadow(main);
            Sun starOf = Worlds.StarOf(main);
            star = starOf != null ? starOf.sun : Planetarium.fetch.Sun;
            ICollection<CelestialBody> stars = Worlds.Stars;
            near.Clear();
            nearSet.Clear();
            foreach (CelestialBody b in stars) Add(b);
            // Walks up the reference chain to the root, whose reference body is itself; Add drops
            // repeats.
            for (CelestialBody c = main; c != null; c = c.referenceBody)
            {
                Add(c);
                if (c.referenceBody == c) break;
            }
            foreach (CelestialBody b in main.orbitingBodies) Add(b);
            // A moon's sibling moons join near, but a planet whose parent is a star does not pull
            // in the other planets.
            if (main.referenceBody != null && main.referenceBody != main && !stars.Contains(main.referenceBody))
                foreach (CelestialBody b in main.referenceBody.orbitingBodies) Add(b);
            others.Clear();
            foreach (CelestialBody b in FlightGlobals.Bodies) if (!nearSet.Contains(b)) others.Add(b);
            shading.Clear();
            shapes.Clear();
            foreach (CelestialBody b in near)
            {
                // Stars and shadowless bodies never get a sleeping collider woken.
                if (stars.Contains(b) || b.scaledBody == null || NoShadow(b)) continue;
                SphereCollider shape = b.scaledBody.GetComponent<SphereCollider>();
                if (shape == null) continue;
                shading.Add(b);
                shapes.Add(shape);
            }
        }

        static void Add(CelestialBody b)
        {
            // HashSet.Add returns false for a repeat, so near keeps each body once, in first-added
            // order.
            if (b == null || !nearSet.Add(b)) return;
            near.Add(b);
        }
    }
}
