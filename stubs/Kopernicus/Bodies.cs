// Stand-in for the Kopernicus add-on (not the real add-on): the values it keeps for each body and
// a body's ring, by the names the heat guard and the far-space hooks look up.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Kopernicus
{
    /// <summary>Values kept for each body under a name, such as "barycenter" or "invisibleScaledSpace".</summary>
    public static class Storage
    {
        static readonly Dictionary<(CelestialBody, string), object> values = new Dictionary<(CelestialBody, string), object>();

        public static void Set<T>(CelestialBody body, string name, T value) { values[(body, name)] = value; }

        /// <summary>The value kept for the body under the name, or the fallback when none of that type is kept.</summary>
        public static T Get<T>(CelestialBody body, string name, T fallback) =>
            values.TryGetValue((body, name), out object kept) && kept is T value ? value : fallback;
    }
}

namespace Kopernicus.Components
{
    /// <summary>A body's ring, whose material is told where the sun stands from the body, so the body's shadow falls on it.</summary>
    public class Ring : MonoBehaviour
    {
        public CelestialBody referenceBody;
        public Sun brightestStar;
        public MeshRenderer ringMr;

        /// <summary>Points the ring at the game's main sun.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            ringMr.sharedMaterial.SetVector("sunPosRelativeToPlanet", (Vector3)(Planetarium.fetch.Sun.position - referenceBody.position));
        }
    }
}
