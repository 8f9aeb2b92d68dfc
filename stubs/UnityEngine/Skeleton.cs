// Stand-in for the Unity engine (not the real engine): only what ValriNex calls.
namespace UnityEngine
{
    public struct Vector3 { }
    public struct Vector2 { }
    public struct Vector4 { }
    public struct Quaternion { }
    public struct Color { }
    public struct Rect { }
    public class Object { }
    public class Component : Object { }
    public class Transform : Component { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class GameObject : Object { }
    public class Camera : Behaviour { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class RenderTexture : Texture { }
    public class Material : Object { }
    public class Shader : Object { }
    public class Mesh : Object { }
    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component { }
    public class ParticleSystemRenderer : Renderer { }
    public class Collider : Component { }
    public class SphereCollider : Collider { }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RuntimePlatform { }
}
namespace UnityEngine.Rendering
{
    public class CommandBuffer { }
    public enum CameraEvent { BeforeImageEffects }
    public enum ShadowCastingMode { Off, On }
}
