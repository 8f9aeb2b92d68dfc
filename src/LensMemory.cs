/*
 * Releases Singularity's lens maps and switches off lens renderers that are not needed. Each
 * Update makes three passes. It finds each lens lazily on its world's scaled body and judges it
 * near from its pixel size. It then finds which lens each near lens's wormhole map shows. Finally
 * SkyGate.MapsWanted picks the maps to keep, and maps and renderers are created, released and
 * toggled to match. Any exception stops all of this for good and turns the renderers back on.
 * Shrink separately caps the cube map sizes in the config database.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValriNex
{
    /// <summary>
    /// Memory for Singularity's lens maps. A lens too far away to be seen has
    /// its renderer switched off, and a lens whose cube map is not wanted
    /// (neither near nor looked into by a near lens) has its map released;
    /// each comes back as its lens comes into view.
    /// </summary>
    internal class LensMemory
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        readonly Lens[] lenses;
        /// <summary>
        /// near, wanted and looksInto share the index of lenses and are rebuilt each pass;
        /// looksInto holds -1 where a lens shows no other.
        /// </summary>
        readonly bool[] near, wanted;
        readonly int[] looksInto;
        bool told;
        /// <summary>
        /// Set by the first exception in Update, after which Update does nothing.
        /// </summary>
        bool broken;

        /// <summary>
        /// The order of bodies fixes each lens's index.
        /// </summary>
        public LensMemory(List<string> bodies)
        {
            lenses = new Lens[bodies.Count];
            for (int i = 0; i < lenses.Length; i++) lenses[i] = new Lens { Body = bodies[i] };
            near = new bool[lenses.Length]; wanted = new bool[lenses.Length]; looksInto = new int[lenses.Length];
        }

        /// <summary>
        /// Caps every Singularity_config's object map at size and its galaxy map at twice that, and
        /// reports whether anything was lowered. With size 512, 1024 becomes 512 and 2048 becomes
        /// 1024, while a galaxy map of 800 is left alone.
        /// </summary>
        public static bool Shrink(int size)
        {
            bool changed = false;
            foreach (ConfigNode holes in GameDatabase.Instance.GetConfigNodes("Singularity"))
                foreach (ConfigNode lens in holes.GetNodes("Singularity_config"))
                {
                    changed |= AtMost(lens, "objectCubemapResolution", size);
                    changed |= AtMost(lens, "galaxyCubemapResolution", size * 2);
                }
            return changed;
        }

        static bool AtMost(ConfigNode node, string key, int size)
        {
            int had;
            // A missing or unparsable value is left as it is.
            if (!int.TryParse(node.GetValue(key), out had) || had <= size) return false;
            node.SetValue(key, size.ToString(), false);
            return true;
        }

        // One pass: which lenses are near, which lens each near one looks
        // into, and then the maps and renderers switched to match.
        public void Update(Camera scaled)
        {
            if (broken || FlightGlobals.Bodies == null) return;
            try
            {
                Vector3 eyes = scaled.transform.position;
                for (int i = 0; i < lenses.Length; i++)
                {
                    Lens lens = lenses[i];
                    // Each lens starts the pass as far and looking into nothing, and one not found
                    // yet stays far.
                    near[i] = false; looksInto[i] = -1;
                    if (lens.Object == null && !Find(lens)) continue;
                    // Pixel size comes from the lens radius, its distance from the scaled camera,
                    // the screen height and the field of view; LensNear is also given the lens's
                    // previous state.
                    double apparent = SkyGate.LensPixels(lens.Radius,
                        (lens.Object.transform.position - eyes).magnitude, Screen.height, scaled.fieldOfView);
                    near[i] = lens.Near = SkyGate.LensNear(apparent, lens.Near);
                }
                for (int i = 0; i < lenses.Length; i++)
                {
                    if (!near[i] || lenses[i].Through == null) continue;
                    RenderTexture through = MapOf(lenses[i].Through.GetValue(lenses[i].Object) as Component);
                    if (through == null) continue;
                    // The wormhole map is matched to a lens by the RenderTexture it holds; when
                    // several lenses match, the last one wins.
                    for (int other = 0; other < lenses.Length; other++)
                        if (lenses[other].Map == through) looksInto[i] = other;
                }
                SkyGate.MapsWanted(near, looksInto, wanted);
                int freed = 0;
                for (int i = 0; i < lenses.Length; i++)
                {
                    Lens lens = lenses[i];
                    if (lens.Object == null) continue;
                    // A wanted map is created again before its lens is shown.
                    if (wanted[i] && !lens.Map.IsCreated()) lens.Map.Create();
                    // Only renderers switched off here are marked, so only those are switched back
                    // on.
                    if (!near[i] && lens.Renderer.enabled) { lens.Renderer.enabled = false; lens.SwitchedOff = true; }
                    else if (near[i] && lens.SwitchedOff) { lens.Renderer.enabled = true; lens.SwitchedOff = false; }
                    // Freed maps are counted for a single log, written the first time any are let
                    // go.
                    if (!wanted[i] && lens.Map.IsCreated()) { lens.Map.Release(); freed++; }
                }
                if (freed > 0 && !told)
                {
                    told = true;
                    Debug.Log("[ValriNex] let go of " + freed + " of Singularity's lens maps; each comes back as its lens comes into view");
                }
            }
            catch (Exception oops)
            {
                broken = true;
                // Renderers switched off here come back on, and Update returns at once from now
                // on.
                Restore();
                Debug.LogWarning("[ValriNex] leaving Singularity's lens maps alone: " + oops.Message);
            }
        }

        // The renderers switched off here are put back on.
        public void Restore()
        {
            foreach (Lens lens in lenses) if (lens.SwitchedOff && lens.Renderer != null) { lens.Renderer.enabled = true; lens.SwitchedOff = false; }
        }

        // Its map by its field's name (no field type from Singularity's DLL).
        static RenderTexture MapOf(Component cubeMap)
        {
            if (cubeMap == null) return null;
            FieldInfo map = cubeMap.GetType().GetField("singularityCubemap", Any);
            return map == null ? null : map.GetValue(cubeMap) as RenderTexture;
        }

        // The lens's object, radius, renderer and maps on its world's scaled
        // body, looked for at most every two seconds.
        bool Find(Lens l)
        {
            // Searches run at most every two seconds of real time per lens, so Find returns false
            // in between.
            if (Time.realtimeSinceStartup < l.NextSearch) return false;
            l.NextSearch = Time.realtimeSinceStartup + 2;
            CelestialBody body = FlightGlobals.Bodies.Find(delegate(CelestialBody b) { return b.bodyName == l.Body; });
            if (body == null || body.scaledBody == null) return false;
            foreach (MonoBehaviour behaviour in body.scaledBody.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null || behaviour.GetType().Name != "SingularityObject") continue;
                Type type = behaviour.GetType();
                FieldInfo radius = type.GetField("enclosingMeshRadius", Any), onTime = type.GetField("singularityMeshRenderer", Any), map = type.GetField("singularityCubeMap", Any);
                // A Singularity built differently throws here; Update catches it and gives up for
                // good.
                if (radius == null || onTime == null || map == null) throw new MissingFieldException("this Singularity is built differently");
                var renderer = onTime.GetValue(behaviour) as MeshRenderer;
                RenderTexture composite = MapOf(map.GetValue(behaviour) as Component);
                // A lens found before its renderer or map exists is tried again at the next
                // search.
                if (renderer == null || composite == null) return false;
                l.Radius = Convert.ToSingle(radius.GetValue(behaviour));
                l.Renderer = renderer; l.Map = composite;
                l.Through = type.GetField("wormholeCubeMap", Any);
                // A lens found anew starts as far and not switched off by this class.
                l.Near = l.SwitchedOff = false;
                return (l.Object = behaviour) != null;
            }
            return false;
        }

        /// <summary>
        /// One record per world name. The reflected wormhole field in Through may be null, in which
        /// case the lens never looks into another.
        /// </summary>
        class Lens
        {
            public string Body;
            public Component Object;
            public MeshRenderer Renderer;
            public RenderTexture Map;
            public FieldInfo Through;
            public float Radius, NextSearch;
            public bool Near, SwitchedOff;
        }
    }
}
