// Stand-in for the Unity engine (not the real engine): cameras, meshes, materials, textures and
// renderers as plain records. Nothing is drawn; what would be drawn is kept to be read back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        /// <summary>Called for each camera before it culls; the host fires it.</summary>
        public static CameraCallback onPreCull;
        public static Camera[] allCameras => Live.OfType<Camera>().Where(c => c.enabled && c.gameObject.activeInHierarchy).ToArray();

        public float fieldOfView = 60f, aspect = 16f / 9f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public int cullingMask = -1;
        public Matrix4x4 projectionMatrix = Matrix4x4.identity, worldToCameraMatrix = Matrix4x4.identity;
        internal readonly List<CommandBuffer> buffers = new List<CommandBuffer>();

        /// <summary>
        /// The event argument is ignored here. Unity runs the buffer at that point of the camera's
        /// rendering, while this stub only keeps it in a list, and removal drops the first matching
        /// entry whatever event is given.
        /// </summary>
        public void AddCommandBuffer(CameraEvent when, CommandBuffer buffer) { buffers.Add(buffer); }
        public void RemoveCommandBuffer(CameraEvent when, CommandBuffer buffer) { buffers.Remove(buffer); }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public bool isSupported = true;
        Shader(string name) { this.name = name; }
        /// <summary>The shader of that name; the stand-in engine holds every shader asked for.</summary>
        public static Shader Find(string name) =>
            Live.OfType<Shader>().FirstOrDefault(s => s.name == name) ?? new Shader(name);
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public int renderQueue;
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        public Material(Material source) : this(source.shader)
        {
            values = new Dictionary<int, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
            renderQueue = source.renderQueue;
        }
        public Texture mainTexture { get => Get<Texture>("_MainTex"); set => values[Shader.PropertyToID("_MainTex")] = value; }

        T Get<T>(string property) => values.TryGetValue(Shader.PropertyToID(property), out object v) && v is T t ? t : default(T);
        public bool HasProperty(string property) => values.ContainsKey(Shader.PropertyToID(property));
        public Color GetColor(string property) => Get<Color>(property);
        public void SetColor(string property, Color c) { values[Shader.PropertyToID(property)] = c; }
        public Vector4 GetVector(string property) => GetVector(Shader.PropertyToID(property));
        public Vector4 GetVector(int id) => values.TryGetValue(id, out object v) && v is Vector4 x ? x : default(Vector4);
        public void SetVector(int id, Vector4 v) { values[id] = v; }
        public void SetVector(string property, Vector4 v) { values[Shader.PropertyToID(property)] = v; }
        public void SetVectorArray(string property, Vector4[] v) { values[Shader.PropertyToID(property)] = v.ToArray(); }
        public float GetFloat(string property) => Get<float>(property);
        public void SetFloat(int id, float v) { values[id] = v; }
        public void SetFloat(string property, float v) { values[Shader.PropertyToID(property)] = v; }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
    }

    public enum TextureFormat { ARGB32, RGB24, RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapModeU, wrapModeV;
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = value; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
    }

    /// <summary>Keeps its pixels, bottom row first, until Apply makes it unreadable.</summary>
    public class Texture2D : Texture
    {
        Color[] pixels;
        /// <summary>
        /// format and mipChain are ignored here, so every texture holds plain Color pixels and no
        /// mip levels. Unity uses them for the pixel layout and for building mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = new Color[width * height];
        }
        public void SetPixels32(Color32[] colours)
        {
            if (colours.Length != pixels.Length) throw new ArgumentException("wrong pixel count");
            pixels = colours.Select(c => (Color)c).ToArray();
        }
        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) pixels = null;
        }

        /// <summary>Takes a PNG's size from its header; the stand-in decodes no image data, so the pixels stay blank.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data.Length < 24 || !data.Take(8).SequenceEqual(png)) return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            pixels = markNonReadable ? null : new Color[width * height];
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        bool created;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public bool IsCreated() => created;
        public bool Create() => created = true;
        public void Release() { created = false; }
    }

    /// <summary>Keeps what is set on it, to be read back.</summary>
    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public int[] triangles = new int[0];
        public Bounds bounds;
        public IndexFormat indexFormat;
        public void MarkDynamic() { }
        public void Clear() { vertices = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; triangles = new int[0]; }
        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        public void SetColors(List<Color> c) { colors = c.ToArray(); }
        /// <summary>
        /// The channel is ignored, so every channel overwrites uv. Unity keeps channel 0 in uv and
        /// higher channels in uv2 and on.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) { uv = u.ToArray(); }
        /// <summary>
        /// The submesh is ignored and bounds are left as they were. Unity's SetTriangles
        /// recalculates bounds by default.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh)
        {
            if (t.Any(i => i < 0 || i >= vertices.Length)) throw new ArgumentException("triangle index out of range");
            triangles = t.ToArray();
        }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public Material sharedMaterial;
        Material own;
        /// <summary>This renderer's own copy of its material, made on first use, as the engine does.</summary>
        public Material material => sharedMaterial == null || sharedMaterial == own ? sharedMaterial : own = sharedMaterial = new Material(sharedMaterial);
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
    }
    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class ParticleSystem : Component { public bool isPlaying; }
    public class Light : Behaviour { }

    public class Collider : Component { public bool enabled = true, isTrigger; }
    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
    }

    public class AssetBundle : Object
    {
        readonly string path;
        AssetBundle(string path) { this.path = path; }
        public static AssetBundle LoadFromFile(string path) => System.IO.File.Exists(path) ? new AssetBundle(path) : null;
        /// <summary>The stand-in engine reads no bundle's contents: a bundle holds one shader, named after its file.</summary>
        public T[] LoadAllAssets<T>() where T : Object =>
            typeof(T) == typeof(Shader) ? new[] { (T)(Object)Shader.Find(System.IO.Path.GetFileNameWithoutExtension(path)) } : new T[0];
        public void Unload(bool unloadAllLoadedObjects) { Destroy(this); }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeImageEffects }
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }

    /// <summary>Keeps the draws recorded into it.</summary>
    public class CommandBuffer
    {
        public string name;
        public readonly List<Mesh> Drawn = new List<Mesh>();
        public void Clear() { Drawn.Clear(); }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 projection) { }
        /// <summary>
        /// Only the mesh is recorded. The matrix and material are dropped, and
        /// SetViewProjectionMatrices does nothing, so where or how a mesh would be drawn cannot be
        /// read back.
        /// </summary>
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) { Drawn.Add(mesh); }
    }
}
