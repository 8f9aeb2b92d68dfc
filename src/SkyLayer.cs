/*
 * Collects vertices, colours, texture coordinates and triangles for one sky mesh during a pass,
 * then uploads them to a Unity mesh placed at the camera. Each pass runs Begin, then any Add,
 * Triangle, Quad or Billboard calls, then End. Show can move the built mesh to another position,
 * and AddTo draws it into a command buffer at the last shown position. A layer made with onTop
 * never enables its own renderer, so it appears only through AddTo; other layers render through
 * their MeshRenderer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValriNex
{
    /// <summary>
    /// One layer of the sky: a mesh drawn through one additive material and texture. A layer owns
    /// the vertices you add for it, places itself around the camera, and either shows its mesh on
    /// its own component or hands that mesh to the common command buffer via <see cref="AddTo"/>.
    /// </summary>
    internal class SkyLayer : ISkyMesh
    {
        private readonly GameObject obj;
        private readonly Mesh mesh;
        private readonly MeshRenderer renderer;
        /// <summary>
        /// Proxy radius of the current pass, used by Add to place vertices and by End to size the
        /// bounds.
        /// </summary>
        private double radius;
        private readonly bool onTop;
        /// <summary>
        /// Set by End when there was something to draw, cleared by Begin and Hide, and checked by
        /// Show and AddTo.
        /// </summary>
        private bool built;
        /// <summary>
        /// Camera position from the last Show; AddTo draws the mesh there.
        /// </summary>
        private Vector3 at;

        /// <summary>
        /// Parallel lists: index i in vertices, colours and uvs describes the same vertex, and
        /// triangles holds three vertex indices per triangle.
        /// </summary>
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Color> colours = new List<Color>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<int> triangles = new List<int>();

        /// <summary>Makes the layer's object under <paramref name="parent"/>, with its own material drawn at the given queue.</summary>
        public SkyLayer(Transform parent, string name, Shader shader, Texture2D texture, int queue, bool onTop = false)
        {
            this.onTop = onTop;
            obj = new GameObject("ValriNex " + name);
            obj.transform.parent = parent;
            mesh = new Mesh();
            // 32-bit indices let one layer hold more than 65535 vertices.
            mesh.indexFormat = IndexFormat.UInt32;
            // Hints that the mesh is rewritten every pass.
            mesh.MarkDynamic();
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;

            renderer = obj.AddComponent<MeshRenderer>();
            // Instanced so the original's shared material never changes.
            var material = new Material(shader);
            material.mainTexture = texture;
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            material.DisableKeyword("SOFTPARTICLES_ON");
            material.renderQueue = queue;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Stays off until End has built something.
            renderer.enabled = false;
        }

        /// <summary>Whether the layer's material has a texture to draw with.</summary>
        public bool HasPicture
        {
            get { return renderer.sharedMaterial.mainTexture != null; }
        }

        /// <summary>Sets the texture this layer is drawn with.</summary>
        public void Paint(Texture2D picture)
        {
            // Changes only this layer's own material instance.
            renderer.sharedMaterial.mainTexture = picture;
        }

        /// <summary>Starts a pass: clears what was added and sets the proxy radius vertices are placed at.</summary>
        public void Begin(double proxyRadius)
        {
            radius = proxyRadius;
            built = false;
            // Must come before each pass's Add calls; without it the previous pass's vertices and
            // indices stay and new ones are appended after them.
            vertices.Clear(); colours.Clear(); uvs.Clear(); triangles.Clear();
        }

        /// <summary>Adds a vertex at a camera-relative place in metres, returning its index.</summary>
        public int Add(Vec3d fromCameraMetres, float u, float v, Color colour)
        {
            // Placed by SkyMath.ToProxy using this pass's radius, so Begin must have set it first.
            Vec3d p = SkyMath.ToProxy(fromCameraMetres, radius);
            // A layer falls back to nothing rather than poisoning a whole mesh with a bad coordinate.
            if (p.IsBad) p = default(Vec3d);
            vertices.Add(new Vector3((float)p.x, (float)p.y, (float)p.z));
            uvs.Add(new Vector2(u, v));
            colours.Add(colour);
            // Indices count up from 0 within a pass, one per call, which the strip builders rely
            // on to address bands as first + k.
            return vertices.Count - 1;
        }

        int ISkyMesh.Add(Vec3d fromCameraMetres, float u, float v, Rgba colour)
        {
            // Copies the four channels across unchanged.
            return Add(fromCameraMetres, u, v, new Color(colour.r, colour.g, colour.b, colour.a));
        }

        /// <summary>Adds one triangle from three vertex indices.</summary>
        public void Triangle(int a, int b, int c)
        {
            triangles.Add(a); triangles.Add(b); triangles.Add(c);
        }

        public void Quad(int a, int b, int c, int d)
        {
            // Splits the quad into triangles a-c-b and b-c-d along the b-c diagonal, so a and d
            // must be opposite corners, as they are in Billboard.
            Triangle(a, c, b);
            Triangle(b, c, d);
        }

        /// <summary>A square centred at a camera-relative place, spanned by the two half axes.</summary>
        public void Billboard(Vec3d centre, Vec3d halfU, Vec3d halfV, Color colour)
        {
            // Corners in the order (-,-), (+,-), (-,+), (+,+), each with the matching uv, so Quad
            // covers the whole square.
            int a = Add(centre - halfU - halfV, 0, 0, colour);
            int b = Add(centre + halfU - halfV, 1, 0, colour);
            int c = Add(centre - halfU + halfV, 0, 1, colour);
            int d = Add(centre + halfU + halfV, 1, 1, colour);
            Quad(a, b, c, d);
        }

        /// <summary>
        /// Ends the pass and, for a layer that owns its own component, shows the mesh where the
        /// camera is. Layers that feed the common command buffer instead are built but stay off
        /// their renderer; <see cref="AddTo"/> draws the mesh directly each eye instead.
        /// </summary>
        public void End(Vector3 cameraPosition, int unityLayer)
        {
            // Nothing to draw, so the renderer goes off; built is still false from Begin, so Show
            // and AddTo skip too.
            if (triangles.Count == 0)
            {
                renderer.enabled = false;
                return;
            }
            // Clearing first lets a new vertex count be set without the old triangles pointing
            // past it.
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetColors(colours);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // The mesh is built around the camera so it can never leave the sky and be culled, which
            // also keeps the bounds from ballooning into the gigameter scene.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * (float)(radius * 4));
            built = true;

            // Places the mesh at the camera with no rotation.
            Show(cameraPosition, Quaternion.identity, unityLayer);
        }

        public bool Built { get { return built; } }

        /// <summary>Moves a stereo layer onto an eye's own position, without rebuilding the mesh.</summary>
        public void Show(Vector3 cameraPosition, Quaternion rotation, int unityLayer)
        {
            // Without a built mesh there is nothing to show.
            if (!built) { renderer.enabled = false; return; }
            obj.layer = unityLayer;
            obj.transform.position = cameraPosition;
            obj.transform.rotation = rotation;
            at = cameraPosition;
            // A layer drawn on top is left to the command buffer.
            renderer.enabled = !onTop;
        }

        /// <summary>Adds this frame's mesh at the camera, for rendering into the command buffer.</summary>
        public void AddTo(CommandBuffer buffer)
        {
            if (!built) return;
            // Draws at the position from the last Show, with no rotation, through the layer's own
            // material.
            buffer.DrawMesh(mesh, Matrix4x4.TRS(at, Quaternion.identity, Vector3.one), renderer.sharedMaterial);
        }

        /// <summary>Hides the mesh without discarding what was built for it.</summary>
        public void Hide()
        {
            // Show and AddTo then do nothing until the next End builds the mesh again.
            built = false;
            renderer.enabled = false;
        }
    }
}
