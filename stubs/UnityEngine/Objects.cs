// Stand-in for the Unity engine (not the real engine): the object hierarchy that ValriNex calls.
// Every live object sits in one list, so finds and the host's frame pump can reach it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string ownName;

        public Object() { Live.Add(this); }
        public virtual string name { get => ownName; set => ownName = value; }
        public int GetInstanceID() => id;
        public override string ToString() => name;

        /// <summary>
        /// Destroys the object at once here, while Unity's Destroy waits until the end of the
        /// current frame, so in Unity the object can still be used until then.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o == null) return;
            if (o is GameObject g) { foreach (Component c in g.components.ToArray()) Destroy(c); foreach (Transform t in g.transform.children.ToArray()) Destroy(t.gameObject); }
            if (o is MonoBehaviour b) b.Call("OnDestroy");
            if (o is Component k && k.gameObject != null) k.gameObject.components.Remove(k);
            o.destroyed = true;
            Live.Remove(o);
        }
        public static void DontDestroyOnLoad(Object o) { ((o as Component)?.gameObject ?? o as GameObject).kept = true; }

        /// <summary>Ends a scene as the engine does: every object not kept through DontDestroyOnLoad goes.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject g in Live.OfType<GameObject>().Where(g => !g.kept && g.transform.parent == null).ToList()) Destroy(g);
        }
        public static Object FindObjectOfType(Type type) => Live.FirstOrDefault(o => type.IsInstanceOfType(o) && !(o is Component c && !c.gameObject.activeInHierarchy));
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));

        // Destroyed objects compare equal to null, as the engine's do.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        /// <summary>
        /// This is plain reference equality, unlike Unity, whose Equals treats a destroyed object
        /// as equal to null, just as == does.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;
        public Transform transform { get; }
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform(this);
            components.Add(transform);
        }
        /// <summary>
        /// This only sets the flag; in Unity, turning an object on or off also runs OnEnable or
        /// OnDisable on its behaviours.
        /// </summary>
        public void SetActive(bool on) { activeSelf = on; }

        /// <summary>Adds a component; a behaviour wakes at once, as in the engine.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.Attach(this);
            // Awake runs here even when the object is inactive. Unity waits until the object is
            // active before running Awake, and it also runs OnEnable.
            if (c is MonoBehaviour b) b.Call("Awake");
            return c;
        }
        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));
        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : Component => components.OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(type.IsInstanceOfType).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        internal void Attach(GameObject owner) { gameObject = owner; owner.components.Add(this); }
        internal void Own(GameObject owner) { gameObject = owner; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : Component => gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    /// <summary>Place, turn and scale relative to the parent, with the world values worked out from them.</summary>
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform holder;
        public Vector3 localPosition = Vector3.zero, localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        public Transform() { }
        internal Transform(GameObject owner) { Own(owner); }

        public Transform parent { get => holder; set => SetParent(value, true); }
        public void SetParent(Transform p, bool keepWorld)
        {
            Vector3 at = position; Quaternion turn = rotation;
            if (holder != null) holder.children.Remove(this);
            holder = p;
            if (p != null) p.children.Add(this);
            // World scale is not kept here. With worldPositionStays true, Unity also changes
            // localScale to keep the world scale.
            if (keepWorld) { position = at; rotation = turn; }
        }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 lossyScale => holder == null ? localScale : Vector3.Scale(holder.lossyScale, localScale);
        public Quaternion rotation
        {
            get => holder == null ? localRotation : holder.rotation * localRotation;
            set => localRotation = holder == null ? value : Quaternion.Inverse(holder.rotation) * value;
        }
        public Vector3 position
        {
            get => holder == null ? localPosition : holder.position + holder.rotation * Vector3.Scale(holder.lossyScale, localPosition);
            set
            {
                if (holder == null) { localPosition = value; return; }
                Vector3 s = holder.lossyScale, d = Quaternion.Inverse(holder.rotation) * (value - holder.position);
                localPosition = new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
            }
        }
        public Vector3 forward => rotation * new Vector3(0, 0, 1);
        public Vector3 right => rotation * new Vector3(1, 0, 0);
        public Vector3 up => rotation * new Vector3(0, 1, 0);

        public new T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            var found = new List<T>();
            if (!includeInactive && !gameObject.activeInHierarchy) return found.ToArray();
            found.AddRange(gameObject.GetComponents<T>());
            foreach (Transform c in children) found.AddRange(c.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field here; in Unity, setting enabled runs OnEnable or OnDisable.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs one of the behaviour's own message methods, as the engine does by name.</summary>
        internal void Call(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }
}
