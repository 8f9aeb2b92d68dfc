using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValriNex
{
    /// <summary>
    /// Fades Kerbol's own glare as it gets far away, so that it does not draw over the
    /// sky's own star.
    ///
    /// Scatterer's sun flares on the scaled camera are found by name and read by reflection:
    /// their flare colour is scaled, and their flare mesh is switched off once nothing of it
    /// is left. The stock game's flares of Kerbol have their brightness scaled instead.
    /// What each flare had is remembered, and taken again when something else rewrites it.
    /// </summary>
    internal class KerbolDimmer
    {
        private class Scattered
        {
            /// <summary>
            /// Scatterer's SunFlare, whose fields are read by reflection.
            /// </summary>
            public Component Flare;
            public FieldInfo Material;
            public FieldInfo Object;
            public Material Dimmed;
            public Vector4 Own, Written;
            public MeshRenderer Switched;
        }

        private readonly List<Scattered> scattered = new List<Scattered>();

        /// <summary>
        /// Kerbol's stock flares, with the brightness each had when it was found.
        /// </summary>
        private readonly Dictionary<SunFlare, float> stock = new Dictionary<SunFlare, float>();

        private const string Colour = "flareColor";
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private float nextScan;
        private bool reported;

        public void Apply(Camera cam, CelestialBody kerbol, float keep)
        {
            // Rescans happen every 2 s of real time, while dimming happens on every call.
            if (Time.realtimeSinceStartup >= nextScan)
            {
                nextScan = Time.realtimeSinceStartup + 2f;
                Scan(cam, kerbol);
            }
            foreach (Scattered s in scattered)
            {
                Dim(s, keep);
            }
            foreach (KeyValuePair<SunFlare, float> f in stock)
            {
                if (f.Key != null)
                {
                    // Scaling always starts from the remembered brightness, so a keep of 1 gives
                    // back what the flare had.
                    f.Key.brightnessMultiplier = f.Value * keep;
                }
            }
        }

        private void Scan(Camera cam, CelestialBody kerbol)
        {
            scattered.RemoveAll(s => s.Flare == null);
            Camera render = ScaledCamera.Instance != null ? ScaledCamera.Instance.cam : cam;
            MonoBehaviour[] on = render.gameObject.GetComponents<MonoBehaviour>();
            for (int i = 0; i < on.Length; i++)
            {
                MonoBehaviour m = on[i];
                // Flares are matched by type name, so Scatterer is not needed to build; without
                // it, no flare is found.
                if (m == null || m.GetType().FullName != "Scatterer.SunFlare")
                {
                    continue;
                }
                if (scattered.Exists(s => s.Flare == m))
                {
                    continue;
                }
                Type type = m.GetType();
                FieldInfo source = type.GetField("source", Any);
                FieldInfo material = type.GetField("sunglareMaterial", Any);
                // Flares of other suns, or a SunFlare without these fields, are passed over.
                if (source == null || material == null || source.GetValue(m) as CelestialBody != kerbol)
                {
                    continue;
                }
                scattered.Add(new Scattered
                {
                    Flare = m,
                    Material = material,
                    Object = type.GetField("sunflareGameObject", Any),
                });
            }

            List<SunFlare> departed = new List<SunFlare>();
            foreach (SunFlare f in stock.Keys)
            {
                if (f == null)
                {
                    departed.Add(f);
                }
            }
            foreach (SunFlare f in departed)
            {
                stock.Remove(f);
            }
            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(typeof(SunFlare)))
            {
                SunFlare f = o as SunFlare;
                // FindObjectsOfTypeAll also returns inactive objects and assets. Inactive flares
                // are left for a later scan.
                if (f == null || !f.gameObject.activeInHierarchy || f.sun != kerbol || stock.ContainsKey(f))
                {
                    continue;
                }
                // The brightness is read only when a flare is first found, since a known flare
                // already holds a scaled value.
                stock[f] = f.brightnessMultiplier;
            }

            if (!reported && (scattered.Count > 0 || stock.Count > 0))
            {
                reported = true;
                UnityEngine.Debug.Log("[ValriNex] dimming " + kerbol.bodyName + "'s flare with distance: " +
                    scattered.Count + " Scatterer, " + stock.Count + " stock");
            }
        }

        /// <summary>
        /// The material is read back every frame; its own colour is remembered until the
        /// material is replaced or something other than this writes a different colour.
        /// </summary>
        private static void Dim(Scattered s, float keep)
        {
            if (s.Flare == null)
            {
                return;
            }
            Material m = s.Material.GetValue(s.Flare) as Material;
            if (m == null || !m.HasProperty(Colour))
            {
                return;
            }
            Vector4 now = m.GetVector(Colour);
            // A new material, or a colour that differs from the last one written here, is taken as
            // the flare's own. Otherwise keep would multiply a colour already dimmed. Own
            // (1,1,1,1) at keep 0.5 writes 0.5s; next frame that read-back matches Written, so Own
            // stays at 1.
            if (m != s.Dimmed || (now - s.Written).sqrMagnitude > 1e-6f)
            {
                s.Dimmed = m;
                s.Own = now;
            }
            s.Written = s.Own * keep;
            m.SetVector(Colour, s.Written);

            GameObject o = s.Object != null ? s.Object.GetValue(s.Flare) as GameObject : null;
            MeshRenderer r = o != null ? o.GetComponent<MeshRenderer>() : null;
            if (r == null)
            {
                return;
            }
            // Only a renderer switched off here is switched back on; one that something else
            // turned off stays off.
            if (keep <= 0.002f && r.enabled)
            {
                r.enabled = false;
                s.Switched = r;
            }
            else if (keep > 0.002f && s.Switched == r)
            {
                r.enabled = true;
                s.Switched = null;
            }
        }
    }
}
