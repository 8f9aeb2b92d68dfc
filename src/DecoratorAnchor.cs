/*
 * Scan, run at most every three real seconds, drops prefabs whose objects were destroyed, adopts
 * each decorator-named child it finds under the body's scaled mesh, and rebuilds roots from what
 * is known. Adopting detaches the object, makes its particle materials drawable and records their
 * starting tints. Place then runs over roots, setting each prefab's position, rotation, scale and
 * layer and fading it by writing the recorded tint with a scaled alpha, while Hide switches them
 * all off until the next Place shows them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValriNex
{
    // Finds the game's ScaledDecorator prefabs, pulls them out of the body's
    // mesh, and moves them beside the camera every frame.
    internal class DecoratorAnchor
    {
        // One adopted prefab and its particle renderers.
        private class Prefab
        {
            public Transform Root;
            public ParticleSystemRenderer[] Renderers;
            // Each renderer's own colour before we touched it, so the fade
            // scales it down rather than taking it to black.
            public Color[] BaseTint;
            public float Shown = 1f;
        }

        /// <summary>
        /// A destroyed transform stays here as a key that compares equal to null through Unity's
        /// overloaded equality, which is how Scan finds the ones to drop.
        /// </summary>
        private readonly Dictionary<Transform, Prefab> known = new Dictionary<Transform, Prefab>();
        private readonly List<Prefab> roots = new List<Prefab>();
        /// <summary>
        /// The first tint read from each material; materials are shared, so a later prefab using
        /// one that is already faded still gets the colour from before fading.
        /// </summary>
        private readonly Dictionary<Material, Color> tints = new Dictionary<Material, Color>();
        private readonly List<Transform> gone = new List<Transform>();
        private readonly List<Transform> found = new List<Transform>();
        private float nextScan;
        private bool logged;
        private int appliedLayer = -1;
        private bool reportedPlacement;

        public int Count { get { return roots.Count; } }

        // Additive particle shaders to fall back on; the first one found is used.
        private static readonly string[] GameShaders =
        {
            "KSP/Particles/Additive",
            "Legacy Shaders/Particles/Additive",
            "Particles/Additive"
        };

        // Looks for new prefabs under the body's scaled mesh every few seconds.
        public void Scan(CelestialBody body)
        {
            // Real time since startup is used, so the interval does not stretch or shrink with the
            // game's time scale.
            if (Time.realtimeSinceStartup < nextScan) return;
            nextScan = Time.realtimeSinceStartup + 3.0f;

            // Forget prefabs that have been destroyed.
            gone.Clear();
            foreach (Transform t in known.Keys)
                if (t == null) gone.Add(t);
            foreach (Transform t in gone) known.Remove(t);

            if (body != null && body.scaledBody != null)
            {
                found.Clear();
                foreach (Transform child in body.scaledBody.transform)
                    if (SkyMath.IsDecoratorPrefab(child.name)) found.Add(child);

                // Adopting reparents the child, which would change the children being walked,
                // hence the two passes; once detached it is no longer found here, so each prefab
                // is adopted once.
                foreach (Transform child in found) Adopt(child);
            }

            // Rebuilt into its own array so drawing never walks the same
            // container a scan is editing.
            roots.Clear();
            roots.AddRange(known.Values);

            if (roots.Count > 0 && !logged && body != null)
            {
                logged = true;
                Debug.Log("[ValriNex] found " + roots.Count + " ScaledDecorator prefab(s) under " + body.bodyName);
            }
        }

        private void Adopt(Transform t)
        {
            // Lifted out so the body's own scale stops multiplying them.
            t.SetParent(null, false);
            if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(t.gameObject);

            // Shown starts at -1, which no opacity equals, so the first visible Place always
            // writes the tint.
            Prefab record = new Prefab
            {
                Root = t,
                Renderers = t.GetComponentsInChildren<ParticleSystemRenderer>(true),
                Shown = -1f
            };
            record.BaseTint = new Color[record.Renderers.Length];
            for (int i = 0; i < record.Renderers.Length; i++)
            {
                Material m = record.Renderers[i].sharedMaterial;
                Color tint = Color.white;
                if (m != null)
                {
                    // The shader is swapped before the tint property is looked up, so the base
                    // tint is read from whichever shader the material ends up with.
                    MakeDrawable(m);
                    string name = TintOf(m);
                    // Without a tint property the base stays white, and a material already in the
                    // cache reuses its stored colour.
                    if (name != null && !tints.TryGetValue(m, out tint)) tints[m] = tint = m.GetColor(name);
                }
                record.BaseTint[i] = tint;
            }
            known[t] = record;
        }

        private static string TintOf(Material m)
        {
            return m.HasProperty("_Tint") ? "_Tint" : m.HasProperty("_TintColor") ? "_TintColor" : null;
        }

        // Where the material's shader cannot be used here, it is switched to
        // a plain additive particle shader with its tint carried over.
        private void MakeDrawable(Material m)
        {
            Shader shader = m.shader;
            bool strict = Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;
            // Windows players and editors count as strict; SkyMath.NeedsGameShader decides from
            // that, from whether the shader is supported and whether it is the
            // PhoenixA/ParticleAdd shader.
            if (shader == null || !SkyMath.NeedsGameShader(shader.isSupported, shader.name == "PhoenixA/ParticleAdd", strict)) return;

            Shader fallback = null;
            foreach (string name in GameShaders)
                if (fallback == null) fallback = Shader.Find(name);
            if (fallback == null) return;

            Color tint = m.GetColor("_Tint");
            // A tint with alpha 0 or less becomes white, so the carried colour is never fully
            // transparent.
            if (tint.a <= 0f) tint = Color.white;
            m.shader = fallback;
            m.renderQueue = 2497;
            m.DisableKeyword("SOFTPARTICLES_ON");
            // The carried tint is halved in every channel: (1, 0.8, 0.6, 1) becomes (0.5, 0.4,
            // 0.3, 0.5).
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(tint.r * 0.5f, tint.g * 0.5f, tint.b * 0.5f, tint.a * 0.5f));
            Debug.Log("[ValriNex] " + m.name + ": its shader cannot run on this machine, using " + fallback.name);
        }

        // Puts each prefab a fixed distance along the direction from the
        // camera, turned to the given axis, and fades it by how well it fits.
        public void Place(Vector3 cameraPosition, Vec3d toward, double proxyDistance, double drawnMetres,
            double unitMetres, Vec3d axis, Vec3d side, int layer, double farClip, double northMetres,
            double southMetres, bool otherDrawsHole)
        {
            double scale = SkyMath.DecoratorScale(proxyDistance, drawnMetres, unitMetres);
            if (!(scale > 0)) return;

            Vec3d up = Vec3d.Cross(side, axis).Normalized;

            // The prefab's forward axis points along up, the vector across side and axis, and its
            // own up along axis.
            Quaternion rotation = Quaternion.LookRotation(
                new Vector3((float)up.x, (float)up.y, (float)up.z),
                new Vector3((float)axis.x, (float)axis.y, (float)axis.z));

            Vector3 anchor = cameraPosition + new Vector3(
                (float)(toward.x * proxyDistance),
                (float)(toward.y * proxyDistance),
                (float)(toward.z * proxyDistance));

            foreach (Prefab prefab in roots)
            {
                Transform child = prefab.Root;
                if (child == null) continue;

                double extent = SkyMath.DecoratorExtent(child.name, unitMetres, northMetres, southMetres);
                float shown = (float)SkyMath.DecoratorOpacity(SkyMath.DecoratorFit(proxyDistance, scale, extent, farClip));
                if (!SkyMath.DecoratorShown(child.name, otherDrawsHole)) shown = 0;
                // Below 0.002 the whole object is switched off instead of drawn near-invisible,
                // and Shown is set to 0 so it is faded in again when it returns.
                if (shown <= 0.002f)
                {
                    if (child.gameObject.activeSelf) child.gameObject.SetActive(false);
                    prefab.Shown = 0f;
                    continue;
                }

                if (!child.gameObject.activeSelf) child.gameObject.SetActive(true);
                // Changes of 0.004 or less are skipped, so the materials are not rewritten every
                // frame for no visible change.
                if (Mathf.Abs(shown - prefab.Shown) > 0.004f) Fade(prefab, shown);

                // The scale is divided by the parent's, so the size in the
                // world comes out as wanted.
                Vector3 ambient = child.parent != null ? child.parent.lossyScale : Vector3.one;
                child.position = anchor;
                child.rotation = rotation;
                // Dividing by the parent's world scale, clamped at 1e-20 against division by zero,
                // makes the world size equal scale; an unparented prefab divides by 1.
                child.localScale = new Vector3(
                    (float)scale / Mathf.Max(ambient.x, 1e-20f),
                    (float)scale / Mathf.Max(ambient.y, 1e-20f),
                    (float)scale / Mathf.Max(ambient.z, 1e-20f));

                // Layers are set on the whole branch when the wanted layer changed or the root no
                // longer has it.
                if (layer != appliedLayer || child.gameObject.layer != layer) SetLayer(child, layer);
                // The offset is the gap between the set and the read position over the distance
                // from the camera, roughly the angle it is off by as seen from there.
                if (!reportedPlacement) Report(child, scale, layer, Vector3.Distance(child.position, anchor) / proxyDistance);
            }
            appliedLayer = layer;
            if (roots.Count > 0) reportedPlacement = true;
        }

        private static void Fade(Prefab p, float shown)
        {
            p.Shown = shown;
            for (int i = 0; i < p.Renderers.Length; i++)
            {
                if (p.Renderers[i] == null) continue;
                // The renderer's own copy: prefabs may share one material, each at its own opacity.
                Material m = p.Renderers[i].material;
                if (m == null) continue;
                string tint = TintOf(m);
                if (tint == null) continue;
                Color c = p.BaseTint[i];
                // Only alpha is scaled from the recorded base: a base alpha of 0.5 shown at 0.4
                // becomes 0.2, and shown at 1 it is back to 0.5.
                c.a *= shown;
                m.SetColor(tint, c);
            }
        }

        // One line when a prefab appears: whether it has any particle systems
        // at all and how they are set, which is what separates brightness,
        // size and colour bugs from the layer bug.
        private static void Report(Transform t, double scale, int layer, double off)
        {
            ParticleSystem[] systems = t.GetComponentsInChildren<ParticleSystem>(true);
            int playing = 0;
            foreach (ParticleSystem p in systems) if (p.isPlaying) playing++;
            Debug.Log("[ValriNex] prefab " + t.name + ": " + systems.Length + " particle systems (" + playing
                + " playing), scale " + scale.ToString("G4") + ", layer " + layer
                + ", active in hierarchy " + t.gameObject.activeInHierarchy
                + ", off its spot by " + off.ToString("G2") + " rad");
            if (off > 1e-3) Debug.LogWarning("[ValriNex] prefab " + t.name + " is not where it was put: it will jitter");
            if (!t.gameObject.activeInHierarchy) Debug.LogWarning("[ValriNex] prefab " + t.name + " is switched off by its parent, so it will not draw");
            if (systems.Length == 0) Debug.LogWarning("[ValriNex] prefab " + t.name + " has no particle systems: is the bundle the right one?");
        }

        public void Hide()
        {
            // The children keep living outside the mesh, so the body's own
            // show/hide cannot reach them. Switch their whole branch off.
            foreach (Prefab prefab in roots)
                if (prefab.Root != null && prefab.Root.gameObject.activeSelf) prefab.Root.gameObject.SetActive(false);
        }

        private static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            foreach (Transform child in t) SetLayer(child, layer);
        }
    }
}
