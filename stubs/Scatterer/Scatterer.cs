// Stand-in for the Scatterer add-on (not the real add-on): the marker class, the image smoothing
// that ValriNex resets after a long jump, and the air of one body (its manager and sky node), holding
// the names it reaches by reflection. The air knows one sun: the game's main sun.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Scatterer
{
    public class Scatterer : MonoBehaviour { }

    /// <summary>Image smoothing on a camera, which keeps what it blends with from frame to frame.</summary>
    public class TemporalAntiAliasing : MonoBehaviour
    {
        public Vector3d accumulatedFloatingOriginOffset;
        public int previousCameraFrame = -1;
        public bool firstFrame = true;
    }

    /// <summary>The air of one body: the body, its sun and the bodies that cast eclipses on it.</summary>
    public class ProlandManager
    {
        public CelestialBody parentCelestialBody, sunCelestialBody;
        public List<CelestialBody> eclipseCasters = new List<CelestialBody>();

        /// <summary>The unit vector from the body to the game's main sun.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 getDirectionToMainSun() => ((Vector3)(Planetarium.fetch.Sun.position - parentCelestialBody.position)).normalized;
    }

    /// <summary>The sky drawn round the body: where the sun stands and the eclipse casters, from the scaled models.</summary>
    public class SkyNode
    {
        public ProlandManager prolandManager;
        public Vector3 sunPosRelPlanet;
        public Matrix4x4 castersMatrix1, castersMatrix2;

        /// <summary>The main sun's and up to eight casters' scaled places times ScaleFactor, each caster's radius in w.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateEclipseCasters()
        {
            sunPosRelPlanet = Planetarium.fetch.Sun.scaledBody.transform.position * ScaledSpace.ScaleFactor;
            castersMatrix1 = castersMatrix2 = Matrix4x4.zero;
            for (int i = 0; i < prolandManager.eclipseCasters.Count && i < 8; i++)
            {
                CelestialBody b = prolandManager.eclipseCasters[i];
                Vector4 row = b.scaledBody.transform.position * ScaledSpace.ScaleFactor;
                row.w = (float)b.Radius;
                if (i < 4) castersMatrix1.SetRow(i, row); else castersMatrix2.SetRow(i - 4, row);
            }
        }
    }
}
