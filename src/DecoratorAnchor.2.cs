using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValriNex
{
    /// <summary>
    /// Draws the decorator prefabs found under a body's scaled object in the sky, at the
    /// place where that body really is.
    ///
    /// Each prefab is made of particle systems. It is moved to where its object would
    /// really be, is oriented so that its poles line up with the jets, is blended out as
    /// it grows past the sky, and is not drawn at all where another draws a hole for it.
    /// </summary>
    internal class DecoratorAnchor
    {
        private class Prefab
        {
            public Transform Root;
            public ParticleSystemRenderer[] Renderers;

            /// <summary>Every renderer's own colour, as the bundle made it.</summary>
            public Color[] BaseTint;

            /// <summary>What it was last drawn at, so that we leave the renderers alone when it has not changed.</summary>
            public float Shown = 1f;
        }

        private readonly Dictionary<Transform, Prefab> known = new Dictionary<Transform, Prefab>();
        private readonly List<Prefab> roots = new List<Prefab>();

        /// <summary>
        /// Each material's own colour, read once, so that fading always starts from
        /// that colour and not from one already faded.
        /// </summary>
        private readonly Dictionary<Material, Color> tints = new Dictionary<Material, Color>();

        /// <summary>
        /// These lists are kept between scans, so scanning allocates no new lists.
        /// </summary>
        private readonly List<Transform> gone = new List<Transform>();
        private readonly List<Transform> found = new List<Transform>();

        private float nextScan;
        private bool logged, reportedPlacement;
        private int appliedLayer = -1;

        public int Count { get { return roots.Count; } }

        /// <summary>Finds any new prefabs, and forgets the ones that have gone.</summary>
        public void Scan(CelestialBody body)
        {
            if (Time.realtimeSinceStartup < nextScan)
            {
                return;
            }
            // Real time is used, so scans happen every 3 s whatever the game's time scale.
            nextScan = Time.realtimeSinceStartup + 3f;

            gone.Clear();
            // Destroyed transforms compare equal to null under Unity's ==. They are removed after
            // the walk, because a Dictionary cannot change while its keys are enumerated.
            foreach (Transform t in known.Keys)
            {
                if (t == null)
                {
                    gone.Add(t);
                }
            }
            foreach (Transform t in gone)
            {
                known.Remove(t);
            }

            if (body != null && body.scaledBody != null)
            {
                found.Clear();
                // The children are collected first because Adopt moves each one out from under the
                // body, which would change the children being walked.
                foreach (Transform child in body.scaledBody.transform)
                {
                    if (SkyMath.IsDecoratorPrefab(child.name))
                    {
                        found.Add(child);
                    }
                }
                foreach (Transform t in found)
                {
                    Adopt(t);
                }
            }

            roots.Clear();
            roots.AddRange(known.Values);
            if (roots.Count > 0 && !logged && body != null)
            {
                logged = true;
                UnityEngine.Debug.Log("[ValriNex] found " + roots.Count + " ScaledDecorator prefab(s) under " + body.bodyName);
            }
        }

        /// <summary>Takes the prefab out from under its body, keeps it across scene loads, and
        /// remembers its renderers' own colours.</summary>
        private void Adopt(Transform t)
        {
            // DontDestroyOnLoad only keeps root objects, so the prefab is detached first. Once
            // detached it is no longer found under the body, so each prefab is adopted only once.
            t.SetParent(null, false);
            if (Application.isPlaying)
            {
                UnityEngine.Object.DontDestroyOnLoad(t.gameObject);
            }
            Prefab p = new Prefab
            {
                Root = t,
                Renderers = t.GetComponentsInChildren<ParticleSystemRenderer>(true),
                Shown = -1f
            };
            p.BaseTint = new Color[p.Renderers.Length];
            for (int i = 0; i < p.Renderers.Length; i++)
            {
                Material m = p.Renderers[i].sharedMaterial;
                Color c = Color.white;
                // A material shared between renderers is read only the first time, so a later
                // prefab does not take an already faded alpha as its own. Without a material or a
                // _Tint, the colour stays white.
                if (m != null && m.HasProperty("_Tint") && !tints.TryGetValue(m, out c))
                {
                    tints[m] = c = m.GetColor("_Tint");
                }
                p.BaseTint[i] = c;
            }
            known[t] = p;
        }

        /// <summary>
        /// Puts each prefab where its star would be: <paramref name="toward"/> is the
        /// direction from the camera, <paramref name="proxyDistance"/> is how far away
        /// the scene puts that direction, and <paramref name="drawnMetres"/> is how far
        /// off it really is.
        /// </summary>
        /// <remarks>
        /// The scale is DecoratorScale's, and the opacity comes from how that scale fits
        /// the prefab's extent within the far clip.
        /// </remarks>
        public void Place(Vector3 cameraPosition, Vec3d toward, double proxyDistance, double drawnMetres,
                          double unitMetres, Vec3d axis, Vec3d side, int layer, double farClip, double northMetres, double southMetres, bool otherDrawsHole)
        {
            double scale = SkyMath.DecoratorScale(proxyDistance, drawnMetres, unitMetres);
            // With no positive scale, every prefab is left just as the last call set it, active
            // ones included.
            if (scale <= 0)
            {
                return;
            }

            // Turned so that its poles line up with the jets' axis.
            Vec3d twist = Vec3d.Cross(side, axis).Normalized;
            Quaternion rotation = Quaternion.LookRotation(
                new Vector3((float)twist.x, (float)twist.y, (float)twist.z),
                new Vector3((float)axis.x, (float)axis.y, (float)axis.z));

            // toward must be of unit length for the prefab to sit exactly proxyDistance from the
            // camera.
            Vector3 position = cameraPosition + new Vector3(
                (float)(toward.x * proxyDistance), (float)(toward.y * proxyDistance), (float)(toward.z * proxyDistance));

            foreach (Prefab p in roots)
            {
                Transform t = p.Root;
                if (t == null)
                {
                    continue;
                }
                // How far the prefab reaches decides how much of it is shown; one whose
                // place is drawn as a hole by another is not shown.
                double extent = SkyMath.DecoratorExtent(t.name, unitMetres, northMetres, southMetres);
                float opacity = (float)SkyMath.DecoratorOpacity(
                    SkyMath.DecoratorFit(proxyDistance, scale, extent, farClip));
                if (!SkyMath.DecoratorShown(t.name, otherDrawsHole))
                {
                    opacity = 0;
                }
                if (opacity <= 0.002f)
                {
                    if (t.gameObject.activeSelf)
                    {
                        t.gameObject.SetActive(false);
                    }
                    // Setting Shown to 0 means a return above 0.004 rewrites the tint.
                    p.Shown = 0;
                    continue;
                }
                if (!t.gameObject.activeSelf)
                {
                    t.gameObject.SetActive(true);
                }

                // The tint is only rewritten when the opacity has changed noticeably.
                if (Mathf.Abs(opacity - p.Shown) > 0.004f)
                {
                    Fade(p, opacity);
                }

                // The scale is in sky units, which a parent would scale again, so that
                // parent's scale is divided out.
                Vector3 parent = t.parent != null ? t.parent.lossyScale : Vector3.one;
                t.position = position;
                t.rotation = rotation;
                t.localScale = new Vector3(
                    (float)scale / Mathf.Max(parent.x, 1e-20f),
                    (float)scale / Mathf.Max(parent.y, 1e-20f),
                    (float)scale / Mathf.Max(parent.z, 1e-20f));

                // Put on the sky's layer, so that the camera that draws the sky draws it.
                if (layer != appliedLayer || t.gameObject.layer != layer)
                {
                    SetLayer(t, layer);
                }
                // Reported once a prefab is really being drawn, with how far off its spot it is.
                if (!reportedPlacement)
                {
                    // Read back after setting, the position differs only by float rounding far
                    // from the origin. Divided by proxyDistance this is roughly an angle: 100 m
                    // off at 100 km is 0.001 rad, the warning limit.
                    Report(t, scale, layer, Vector3.Distance(t.position, position) / proxyDistance);
                }
            }
            appliedLayer = layer;
            if (roots.Count > 0)
            {
                // This is only set once there were prefabs, so an empty first call does not use up
                // the report.
                reportedPlacement = true;
            }
        }

        /// <summary>Sets the renderers' own colours for how much the prefab is being drawn.</summary>
        private static void Fade(Prefab p, float shown)
        {
            p.Shown = shown;
            for (int i = 0; i < p.Renderers.Length; i++)
            {
                if (p.Renderers[i] == null)
                {
                    continue;
                }
                // The renderer's own copy: prefabs may share one material, each at its own opacity.
                Material m = p.Renderers[i].material;
                if (m == null || !m.HasProperty("_Tint"))
                {
                    continue;
                }
                // Fading always starts from the bundle's colour. A base alpha of 0.8 shown at 0.5
                // gives 0.4, and fading to 0.5 twice still gives 0.4, not 0.2.
                Color c = p.BaseTint[i];
                c.a *= shown;
                m.SetColor("_Tint", c);
            }
        }

        private static void Report(Transform t, double scale, int layer, double off)
        {
            ParticleSystem[] systems = t.GetComponentsInChildren<ParticleSystem>(true);
            int playing = 0;
            foreach (ParticleSystem ps in systems)
            {
                if (ps.isPlaying)
                {
                    playing++;
                }
            }
            UnityEngine.Debug.Log("[ValriNex] prefab " + t.name + ": " + systems.Length +
                " particle systems (" + playing + " playing), scale " + scale.ToString("G4") + ", layer " +
                layer + ", active in hierarchy " + t.gameObject.activeInHierarchy +
                ", off its spot by " + off.ToString("G2") + " rad");
            if (off > 0.001)
            {
                UnityEngine.Debug.LogWarning("[ValriNex] prefab " + t.name + " is not where it was put: it will jitter");
            }
            if (!t.gameObject.activeInHierarchy)
            {
                UnityEngine.Debug.LogWarning("[ValriNex] prefab " + t.name + " is switched off by its parent, so it will not draw");
            }
            if (systems.Length == 0)
            {
                UnityEngine.Debug.LogWarning("[ValriNex] prefab " + t.name + " has no particle systems: is the bundle the right one?");
            }
        }

        /// <summary>Switches the prefabs off, for where the sky is not drawn.</summary>
        public void Hide()
        {
            foreach (Prefab p in roots)
            {
                if (p.Root != null && p.Root.gameObject.activeSelf)
                {
                    p.Root.gameObject.SetActive(false);
                }
            }
        }

        private static void SetLayer(Transform t, int layer)
        {
            // Children do not take their parent's layer, so every descendant is set. Otherwise its
            // particle systems stay on their old layer and the sky's camera does not draw them.
            t.gameObject.layer = layer;
            foreach (Transform child in t)
            {
                SetLayer(child, layer);
            }
        }
    }
}
