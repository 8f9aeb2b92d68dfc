// Stand-in for the cloud add-on (not the real add-on): its marker, the flat and thick cloud
// layers, the light volume and the clouds' shadows on the ground, holding the names ValriNex
// reaches by reflection. Every part is lit by the game's main sun.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Atmosphere
{
    public class CloudsManager : MonoBehaviour
    {
        /// <summary>The main sun's light, which every cloud part takes.</summary>
        public static Light MainLight => Sun.Instance.GetComponent<Light>();
    }

    /// <summary>A flat cloud layer round a body.</summary>
    public class Clouds2D : MonoBehaviour
    {
        public Light Sunlight;
        public CelestialBody celestialBody;

        /// <summary>Moves the layer onto a body: under its parent, at its scale and layer, lit by the main sun.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reassign(CelestialBody body, Transform parent, float scale, int layer)
        {
            celestialBody = body;
            transform.SetParent(parent, false);
            transform.localScale = new Vector3(scale, scale, scale);
            gameObject.layer = layer;
            Sunlight = CloudsManager.MainLight;
        }
    }

    /// <summary>A thick cloud layer round a body.</summary>
    public class CloudsRaymarchedVolume
    {
        public Light sunlight;
        public CelestialBody parentCelestialBody;

        /// <summary>Puts the layer on a body, lit by the main sun.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(CelestialBody body)
        {
            parentCelestialBody = body;
            sunlight = CloudsManager.MainLight;
        }
    }

    /// <summary>The light shining through the clouds: one, lit by the main sun.</summary>
    public class LightVolume : MonoBehaviour
    {
        public static LightVolume instance;
        public Light sunlight;

        void Awake()
        {
            instance = this;
            sunlight = CloudsManager.MainLight;
        }
    }

    /// <summary>The clouds' shadows on the ground: one renderer on each camera, all following the manager's light.</summary>
    public class ScreenSpaceShadowsManager : MonoBehaviour
    {
        public static ScreenSpaceShadowsManager instance;
        public Light sunLight;
        public readonly Dictionary<Camera, ScreenSpaceShadowsRenderer> cameraToShadowsRenderer = new Dictionary<Camera, ScreenSpaceShadowsRenderer>();

        void Awake()
        {
            instance = this;
            sunLight = CloudsManager.MainLight;
            foreach (Camera camera in Camera.allCameras) cameraToShadowsRenderer[camera] = new ScreenSpaceShadowsRenderer { light = sunLight };
        }
    }

    public class ScreenSpaceShadowsRenderer
    {
        public Light light;
    }
}
