// Stand-in for Unity's object model (UnityEngine): objects, components, game objects with children, prefabs that
// Instantiate clones, and the frame loop (Awake, Start, Update, OnDestroy) that the start drives. Not Unity.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private int id = ++lastId;
        internal bool destroyed;

        public string name { get; internal set; } = "";

        public int GetInstanceID() => id;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed;
            bool bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            if (original is not GameObject prefab) throw new NotSupportedException("only game objects are instantiated here");
            GameObject copy = prefab.CloneTree(null);
            copy.name = prefab.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.Awaken();
            return (T)(Object)copy;
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject go) go.End(true);
            else if (obj is Component c && c.gameObject != null) c.gameObject.End(true);
        }

        internal Object Copy()
        {
            Object copy = (Object)MemberwiseClone();
            copy.id = ++lastId;
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        public T GetComponentInParent<T>()
        {
            for (GameObject go = gameObject; go != null; go = go.parent)
            {
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly List<GameObject> children = new List<GameObject>();
        internal GameObject parent;
        // A prefab is an inert template: its components never wake, and its colliders are not in the world.
        internal bool isPrefab;
        internal int layer;

        public Transform transform { get; }

        internal GameObject(string name, bool prefab = false)
        {
            this.name = name;
            isPrefab = prefab;
            transform = new Transform { gameObject = this, name = name };
            components.Add(transform);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T found) return found;
            return default;
        }

        public T[] GetComponentsInChildren<T>()
        {
            List<T> found = new List<T>();
            Collect(found);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found)
        {
            foreach (Component c in components)
                if (c is T t) found.Add(t);
            foreach (GameObject child in children) child.Collect(found);
        }

        internal T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (!isPrefab) Frames.Wake(c);
            return c;
        }

        internal GameObject AddChild(string childName)
        {
            GameObject child = new GameObject(childName, isPrefab) { parent = this, layer = layer };
            children.Add(child);
            return child;
        }

        // A copy of this object, its components (with their field values) and its children; nothing wakes yet.
        internal GameObject CloneTree(GameObject newParent)
        {
            GameObject copy = new GameObject(name) { parent = newParent, layer = layer };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            for (int i = 1; i < components.Count; i++)
            {
                Component c = (Component)components[i].Copy();
                c.gameObject = copy;
                copy.components.Add(c);
            }
            foreach (GameObject child in children) copy.children.Add(child.CloneTree(copy));
            return copy;
        }

        internal void Awaken()
        {
            foreach (Component c in components.ToArray()) Frames.Wake(c);
            foreach (GameObject child in children.ToArray()) child.Awaken();
        }

        internal void End(bool detach)
        {
            if (destroyed) return;
            destroyed = true;
            foreach (GameObject child in children.ToArray()) child.End(false);
            foreach (Component c in components) Frames.End(c);
            if (detach && parent != null) parent.children.Remove(this);
        }
    }

    public class Transform : Component
    {
        internal Vector3 localPosition;
        internal Quaternion localRotation = Quaternion.identity;

        private Transform Parent => gameObject.parent?.transform;

        public Vector3 position
        {
            get => Parent == null ? localPosition : Parent.position + Parent.rotation * localPosition;
            internal set => localPosition = Parent == null ? value : Parent.rotation.Inverse * (value - Parent.position);
        }

        internal Quaternion rotation
        {
            get => Parent == null ? localRotation : Parent.rotation * localRotation;
            set => localRotation = Parent == null ? value : Parent.rotation.Inverse * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
    }

    // The game's frame loop, driven by the start: each live behaviour wakes once, starts once, then updates each frame.
    internal static class Frames
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        internal static readonly List<Collider> Colliders = new List<Collider>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Wake(Component c)
        {
            if (c is Collider col) Colliders.Add(col);
            if (c is not MonoBehaviour mb) return;
            Live.Add(mb);
            Send(mb, "Awake");
        }

        internal static void End(Component c)
        {
            bool wasLive = c is MonoBehaviour mb && Live.Remove(mb);
            if (c is Collider col) Colliders.Remove(col);
            if (wasLive) Send(c, "OnDestroy");
            c.destroyed = true;
        }

        // Runs Start on every behaviour that has not started yet.
        internal static void StartPending()
        {
            foreach (MonoBehaviour mb in Live.ToArray())
            {
                if (mb.destroyed || mb.started) continue;
                mb.started = true;
                Send(mb, "Start");
            }
        }

        internal static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            StartPending();
            foreach (MonoBehaviour mb in Live.ToArray())
                if (!mb.destroyed) Send(mb, "Update");
        }

        // The program ends: every object still alive is destroyed, so each OnDestroy runs.
        internal static void Shutdown()
        {
            while (Live.Count > 0) Object.DestroyImmediate(Live[Live.Count - 1].gameObject);
        }

        // Unity calls the most derived method of that name, whatever its access.
        private static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(c, null); }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("[Error  : Unity] " + type.Name + "." + message + ": " + e.InnerException);
            }
        }
    }
}
