// Stand-in for the Singularity add-on (not the real add-on): a gravitational lens on a body's
// scaled model, holding the fields and methods ValriNex reaches by name.
using System.Globalization;
using UnityEngine;

namespace Singularity
{
    public class SingularityObject : MonoBehaviour
    {
        public float enclosingMeshRadius;
        public GameObject singularityGO;
        public MeshRenderer singularityMeshRenderer;
        public Material singularityMaterial, stackedCopyMaterial;
        public SingularityCubemap singularityCubeMap, wormholeCubeMap;
        public bool useAccretionDisk;

        /// <summary>Puts a lens on the scaled model of each body a Singularity_object config names.</summary>
        public static void LoadAll()
        {
            foreach (ConfigNode holes in GameDatabase.Instance.GetConfigNodes("Singularity"))
                foreach (ConfigNode n in holes.GetNodes("Singularity_object"))
                {
                    CelestialBody body = FlightGlobals.GetBodyByName(n.GetValue("name"));
                    if (body == null || body.scaledBody == null) continue;
                    var lens = body.scaledBody.AddComponent<SingularityObject>();
                    float.TryParse(n.GetValue("scaleEnclosingMesh") ?? "1", NumberStyles.Float, CultureInfo.InvariantCulture, out float scale);
                    lens.enclosingMeshRadius = (float)(body.Radius * ScaledSpace.InverseScaleFactor) * scale;
                    lens.useAccretionDisk = n.GetValue("useAccretionDisk") == "true";
                    lens.SetupGameObject();
                }
        }

        /// <summary>Makes the lens's own object: its sphere, renderer, materials and cube map.</summary>
        public void SetupGameObject()
        {
            singularityGO = new GameObject(gameObject.name + " singularity");
            singularityGO.transform.SetParent(transform, false);
            singularityGO.AddComponent<SphereCollider>().radius = enclosingMeshRadius;
            singularityMaterial = new Material(Shader.Find("Singularity/BlackHoleAccretionDisk"));
            stackedCopyMaterial = new Material(Shader.Find("Singularity/StackedCopy"));
            singularityMeshRenderer = singularityGO.AddComponent<MeshRenderer>();
            singularityMeshRenderer.sharedMaterial = singularityMaterial;
            singularityCubeMap = singularityGO.AddComponent<SingularityCubemap>();
            singularityCubeMap.singularityCubemap = new RenderTexture(1024, 1024, 0);
            singularityCubeMap.singularityCubemap.Create();
            ConfigureAccretionDisk();
        }

        /// <summary>Shows the disk or not, as useAccretionDisk says.</summary>
        public void ConfigureAccretionDisk()
        {
            singularityMaterial.SetFloat("useAccretionDisk", useAccretionDisk ? 1f : 0f);
        }
    }

    public class SingularityCubemap : MonoBehaviour
    {
        public RenderTexture singularityCubemap;
    }
}
