// Stand-in for the eclipse-shadow add-on (not the real add-on): the shadow on a body's scaled
// model and on its near surface, holding the names ValriNex reaches by reflection. Both put the
// game's main sun into their shadow material.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CelestialShadows
{
    /// <summary>The eclipse on a body's scaled model: the main sun's scaled place and radius.</summary>
    public class ScaledShadowComponent : MonoBehaviour
    {
        public Material shadowMat;
        public CelestialBody body;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnWillRenderObject()
        {
            CelestialBody sun = Planetarium.fetch.Sun;
            shadowMat.SetVector("_SunPos", sun.scaledBody.transform.position);
            shadowMat.SetFloat("_SunRadius", (float)(sun.Radius * ScaledSpace.InverseScaleFactor));
        }
    }

    /// <summary>The eclipse on a body's near surface: the main sun's place and radius.</summary>
    public class LocalShadowComponent : MonoBehaviour
    {
        public Material shadowMaterial;
        public CelestialBody body;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPreCull()
        {
            CelestialBody sun = Planetarium.fetch.Sun;
            shadowMaterial.SetVector("_SunPos", sun.transform.position);
            shadowMaterial.SetFloat("_SunRadius", (float)sun.Radius);
        }
    }
}
