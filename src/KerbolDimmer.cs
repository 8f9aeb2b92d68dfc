/*
 * Dims Kerbol's flares by a strength the caller passes every frame. Every two seconds Apply
 * searches for Scatterer's flare components on the scaled camera and for the stock SunFlare
 * objects, and keeps each one's undimmed value. Each frame it writes that value times the
 * strength. Restore writes the undimmed values back. Scatterer is reached only through type and
 * field names by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValriNex
{
    /// <summary>
    /// Kerbol's lens flares dimmed with distance. Two kinds are dimmed:
    /// - Scatterer's sun flares under the scaled camera, whose material's
    ///   "flareColor" is scaled down; at the lowest strength the flare's
    ///   mesh is switched off as well;
    /// - the stock SunFlare components for Kerbol, whose brightness
    ///   multiplier is scaled down.
    /// </summary>
    internal class KerbolDimmer
    {
        const string Colour = "flareColor";
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        readonly List<Scattered> scattered = new List<Scattered>();
        /// <summary>
        /// Each stock flare with the brightness it had when first found; that value is never
        /// refreshed.
        /// </summary>
        readonly Dictionary<SunFlare, float> stock = new Dictionary<SunFlare, float>();
        float nextScan;
        /// <summary>
        /// Searches made in the current scene, counted from 0 again after each scene change.
        /// </summary>
        int scans;
        GameScenes scene;
        bool reported;

        // One of Scatterer's flares for Kerbol: its fields, and the colour it
        // had and was given here.
        class Scattered
        {
            public Component Flare;
            public FieldInfo Material, Object;
            public Material Dimmed;
            /// <summary>
            /// Own is the base colour and Written is the last colour set here, so a colour set by
            /// anyone else can be told apart.
            /// </summary>
            public Vector4 Own, Written;
            public MeshRenderer Switched;      // switched off here at the lowest strength
        }

        // Flares are looked for every two seconds (the stock ones on the first
        // five searches of a scene and every fifteenth after), and dimmed
        // every frame.
        public void Apply(Camera cam, CelestialBody kerbol, float keep)
        {
            // A new scene searches at once and starts the stock schedule over.
            if (HighLogic.LoadedScene != scene) { scene = HighLogic.LoadedScene; scans = 0; nextScan = 0; }
            if (Time.realtimeSinceStartup >= nextScan)
            {
                nextScan = Time.realtimeSinceStartup + 2;
                FindScatterers(cam, kerbol);
                // Stock searches run on searches 0 to 4, then on 15, 30, 45 and so on.
                if (scans < 5 || scans % 15 == 0) FindStock(kerbol);
                scans++;
                Report(kerbol);
            }
            foreach (Scattered flare in scattered) Dim(flare, keep);
            foreach (KeyValuePair<SunFlare, float> taken in stock)
                if (taken.Key != null) taken.Key.brightnessMultiplier = taken.Value * keep;
        }

        public void Restore()
        {
            // A strength of 1 writes each base colour back and turns on any mesh switched off
            // here.
            foreach (Scattered flare in scattered) Dim(flare, 1);
            foreach (KeyValuePair<SunFlare, float> taken in stock)
                if (taken.Key != null) taken.Key.brightnessMultiplier = taken.Value;
        }

        // Scatterer's own sun flares under the scaled camera, by name: only
        // those whose source is Kerbol.
        void FindScatterers(Camera cam, CelestialBody kerbol)
        {
            scattered.RemoveAll(s => s.Flare == null);
            var owner = ScaledCamera.Instance != null ? ScaledCamera.Instance.cam : cam;
            foreach (MonoBehaviour component in owner.GetComponents<MonoBehaviour>())
            {
                // Matched by full type name, so no Scatterer type is needed at build time.
                if (component == null || component.GetType().FullName != "Scatterer.SunFlare") continue;
                if (scattered.Exists(s => s.Flare == component)) continue;
                Type type = component.GetType();
                FieldInfo star = type.GetField("source", Any), material = type.GetField("sunglareMaterial", Any);
                // A flare missing either field, or lit by another body, is skipped.
                if (star == null || material == null || star.GetValue(component) as CelestialBody != kerbol) continue;
                scattered.Add(new Scattered { Flare = component, Material = material,
                    Object = type.GetField("sunflareGameObject", Any) });
            }
        }

        // The active stock flares for Kerbol, each with its own brightness
        // kept as it was found.
        void FindStock(CelestialBody kerbol)
        {
            var gone = new List<SunFlare>();
            foreach (SunFlare flare in stock.Keys)
                if (flare == null) gone.Add(flare);
            // Destroyed flares are collected first and removed afterwards, since the keys cannot
            // change while they are being walked.
            foreach (SunFlare taken in gone) stock.Remove(taken);
            // FindObjectsOfTypeAll also returns inactive objects, hence the activeInHierarchy
            // check.
            foreach (UnityEngine.Object raw in Resources.FindObjectsOfTypeAll(typeof(SunFlare)))
                if (raw is SunFlare flare && flare.gameObject.activeInHierarchy && flare.sun == kerbol
                        && !stock.ContainsKey(flare)) stock[flare] = flare.brightnessMultiplier;
        }

        void Report(CelestialBody kerbol)
        {
            // Logged once, and only after a search has found at least one flare.
            if (reported || scattered.Count == 0 && stock.Count == 0) return;
            reported = true;
            Debug.Log("[ValriNex] dimming " + kerbol.bodyName + "'s flare with distance: " + scattered.Count
                      + " Scatterer, " + stock.Count + " stock");
        }

        // The base colour is followed at all times: a colour that was not
        // written here becomes the new base to dim.
        static void Dim(Scattered s, float keep)
        {
            if (s.Flare == null) return;
            var material = s.Material.GetValue(s.Flare) as Material;
            if (material == null || !material.HasProperty(Colour)) return;
            Vector4 now = material.GetVector(Colour);
            // A new material, or a colour that moved off what was written here (squared distance
            // over 1e-6), becomes the new base. For example, base (1,1,1,1) at strength 0.5 writes
            // (0.5,0.5,0.5,0.5); if another writer then sets (2,2,2,1), that becomes the base on
            // the next frame.
            if (material != s.Dimmed || (now - s.Written).sqrMagnitude > 0.000001f) { s.Dimmed = material; s.Own = now; }
            s.Written = s.Own * keep;
            material.SetVector(Colour, s.Written);

            // At the lowest strength the flare's mesh goes off, and comes back
            // on when the flare rises again.
            GameObject mesh = s.Object != null ? s.Object.GetValue(s.Flare) as GameObject : null;
            var renderer = mesh != null ? mesh.GetComponent<MeshRenderer>() : null;
            if (renderer == null) return;
            // At 0.002 or below, an enabled mesh is switched off and remembered. Only a mesh
            // switched off here is turned back on, so one turned off elsewhere stays off.
            if (keep <= 0.002f && renderer.enabled) { renderer.enabled = false; s.Switched = renderer; }
            else if (keep > 0.002f && s.Switched == renderer) { renderer.enabled = true; s.Switched = null; }
        }
    }
}
