// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour): instance ids, destroyed objects that compare equal to null, Awake on activation,
// component lookups in hierarchy order and Instantiate as a deep copy. No native engine behind it.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;
        int m_id = --s_nextId;
        internal bool m_destroyed;

        internal void ResetId() { m_id = --s_nextId; }
        string m_name = "";

        public virtual string name { get => m_name; set => m_name = value; }

        public int GetInstanceID() => m_id;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = Dead(a), bn = Dead(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && m_destroyed;
        public override int GetHashCode() => m_id;
        public override string ToString() => name;

        /// <summary>
        /// Takes effect at once and sends no OnDestroy. Unity instead delays destruction until
        /// after the current frame's updates and calls OnDestroy on scripts.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject go) go.Kill();
            else if (o is Component c && !(c is Transform))
            {
                c.m_destroyed = true;
                c.gameObject.m_components.Remove(c);
            }
            else o.m_destroyed = true;
        }

        // A deep copy of the GameObject (with its children and their components) under parent;
        // references from a copied component to a copied object point at the copy.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = src.CopyTree(map);
            // Each copy starts with every field of its original, so lists and arrays are shared
            // with it. Only a field that holds an Object directly is remapped. Unity copies
            // serialized fields only, gives the copy its own collections, and remaps references
            // inside arrays and lists too.
            foreach (var kv in map)
                if (kv.Value is Component c && !(c is Transform))
                    for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (f.GetValue(c) is Object r && map.TryGetValue(r, out var mapped)) f.SetValue(c, mapped);
            // The copy wakes once it is whole, as in Unity.
            foreach (var kv in map)
                if (kv.Key is GameObject g) ((GameObject)kv.Value).m_active = g.m_active;
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)map[original];
        }

        /// <summary>
        /// Only components are searched, so asking for GameObject gives an empty array, where Unity
        /// would return the scene's GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.s_live)
                if (includeInactive || go.activeInHierarchy)
                    foreach (var c in go.m_components)
                        if (c is T t) found.Add(t);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        public int layer;
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.Exists(components, t => typeof(RectTransform).IsAssignableFrom(t));
            transform = rect ? new RectTransform() : new Transform();
            Attach(transform);
            s_live.Add(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            m_active = value;
            if (value) Wake();
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => transform.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

        void Attach(Component c)
        {
            c.gameObject = this;
            m_components.Add(c);
        }

        // Awake for every component not yet awake, on this object and the children now active.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (var c in m_components.ToArray()) c.Wake();
            foreach (var child in transform.Children()) child.gameObject.Wake();
        }

        internal void Kill()
        {
            foreach (var child in transform.Children()) child.gameObject.Kill();
            if (transform.parent != null) transform.parent.m_children.Remove(transform);
            transform.m_parent = null;
            foreach (var c in m_components) c.m_destroyed = true;
            m_destroyed = true;
            s_live.Remove(this);
        }

        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]) { layer = layer, m_active = false };
            map[this] = copy;
            transform.CopyValuesTo(copy.transform);
            map[transform] = copy.transform;
            foreach (var c in m_components)
            {
                if (c is Transform) continue;
                var cc = c.Clone();
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (var child in transform.Children())
                child.gameObject.CopyTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        bool m_awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>()
        {
            foreach (var c in gameObject.m_components)
                if (c is T t) return t;
            return default(T);
        }
        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (var c in gameObject.m_components)
                if (c is T t) found.Add(t);
            return found.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.m_components)
                if (c is T x) found.Add(x);
            foreach (var child in t.Children()) Collect(child, includeInactive, found);
        }

        // Unity's messages are found by name at any visibility, on the class or a base class.
        internal static MethodInfo Message(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        /// <summary>
        /// Sends only Awake. Unity follows it with OnEnable, which nothing here sends, and
        /// deactivating sends no OnDisable.
        /// </summary>
        internal void Wake()
        {
            if (m_awake || m_destroyed) return;
            m_awake = true;
            Invoke("Awake");
        }

        internal void Invoke(string message)
        {
            var m = Message(GetType(), message);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(GetType().Name + "." + message + " threw " + e.InnerException.GetType().Name + ": " + e.InnerException.Message); }
        }

        internal Component Clone()
        {
            var c = (Component)MemberwiseClone();
            c.m_destroyed = false;
            c.m_awake = false;
            c.ResetId();
            return c;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field, so switching it sends no OnEnable or OnDisable, unlike Unity's enabled
        /// property.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }
}
