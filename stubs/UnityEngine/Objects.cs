// Stand-in for UnityEngine's object model: Object (destroyed objects compare equal to null), GameObject,
// Component, Transform (hierarchy with local and world pose), Behaviour and MonoBehaviour with their
// messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy), driven by FrameLoop.Step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int lastId;
        readonly int id = System.Threading.Interlocked.Decrement(ref lastId);
        string objectName = "";
        internal bool destroyed;
        Object Owner => this is Component c && c.gameObject is not null ? c.gameObject : this;
        public string name { get => Owner.objectName; set => Owner.objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        // Destruction is deferred to the end of the running frame, as in the engine.
        public static void Destroy(Object obj) { if (obj is not null) lock (FrameLoop.DestroyQueue) FrameLoop.DestroyQueue.Add(obj); }
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            GameObject.Scene.ToArray().Where(g => findObjectsInactive == FindObjectsInactive.Include || g.activeInHierarchy)
                .SelectMany(g => g.Components.OfType<T>()).ToArray();
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (a is null ? b.destroyed : b is null && a.destroyed);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && destroyed;
        public override int GetHashCode() => id;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new();
        internal readonly List<Component> Components = new();
        bool active = true;

        public GameObject(string name) : this(name, true) { }
        // Assets loaded through Resources are built with inScene false: they take part in no frame.
        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            if (inScene) Scene.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == active) return;
            active = value;
            Refresh();
        }

        internal IEnumerable<GameObject> Subtree() => new[] { this }.Concat(transform.Children.ToArray().SelectMany(t => t.gameObject.Subtree()));
        internal void Refresh() { foreach (GameObject g in Subtree()) foreach (Behaviour b in g.Components.OfType<Behaviour>().ToArray()) b.Sync(); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!Components.Any(required.m_Type0.IsInstanceOfType)) AddComponent(required.m_Type0);
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            (component as Behaviour)?.Sync();
            return component;
        }
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Subtree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> Children = new();
        internal Transform() { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        Vector3 LossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.LossyScale, localScale);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, worldScale = LossyScale;
            Quaternion worldRotation = rotation;
            parentTransform?.Children.Remove(this);
            parentTransform = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 s = newParent is null ? Vector3.one : newParent.LossyScale;
                localScale = new Vector3(worldScale.x / s.x, worldScale.y / s.y, worldScale.z / s.z);
            }
            gameObject.Refresh();
        }

        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform is null ? local : parentTransform.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }

    public class Behaviour : Component
    {
        bool enabledFlag = true;
        internal bool live, dying;
        public bool enabled { get => enabledFlag; set { if (enabledFlag == value) return; enabledFlag = value; Sync(); } }
        public bool isActiveAndEnabled => live;
        internal virtual void Sync()
        {
            bool on = !dying && enabledFlag && gameObject.activeInHierarchy;
            if (on == live) return;
            live = on;
            Live(on);
        }
        internal virtual void Live(bool on) { }
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        internal bool awoken, started;

        internal override void Sync()
        {
            if (!awoken && !dying && gameObject.activeInHierarchy) { awoken = true; Send("Awake"); }
            base.Sync();
        }
        internal override void Live(bool on) => Send(on ? "OnEnable" : "OnDisable");

        // Messages are found by name on the script's own type or its bases, private ones included; an
        // exception a message throws is logged and the caller goes on, as in the engine.
        internal void Send(string message)
        {
            MethodInfo method;
            lock (Messages)
                if (!Messages.TryGetValue((GetType(), message), out method))
                {
                    for (Type t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                        method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    Messages.Add((GetType(), message), method);
                }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    // Runs the engine's frame for the live scene; the player (or a test) calls Step once per frame.
    public static class FrameLoop
    {
        internal static readonly List<Object> DestroyQueue = new();
        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            MonoBehaviour[] scripts = GameObject.Scene.ToArray().SelectMany(g => g.Components.OfType<MonoBehaviour>()).ToArray();
            foreach (MonoBehaviour s in scripts) if (s.live && !s.started) { s.started = true; s.Send("Start"); }
            foreach (MonoBehaviour s in scripts) if (s.live && s.started) s.Send("Update");
            foreach (MonoBehaviour s in scripts) if (s.live && s.started) s.Send("LateUpdate");
            for (Object[] batch; (batch = TakeDestroyed()).Length > 0;) foreach (Object o in batch) DestroyNow(o);
        }

        static Object[] TakeDestroyed() { lock (DestroyQueue) { Object[] batch = DestroyQueue.ToArray(); DestroyQueue.Clear(); return batch; } }

        static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (GameObject child in g.Subtree()) foreach (Component c in child.Components.ToArray()) Release(c);
                foreach (GameObject child in g.Subtree().ToArray()) { GameObject.Scene.Remove(child); child.destroyed = true; }
                g.transform.parent?.Children.Remove(g.transform);
            }
            else if (o is Component c && o is not Transform) { Release(c); c.gameObject.Components.Remove(c); }
            else if (o is not Transform) o.destroyed = true;
        }

        static void Release(Component c)
        {
            if (c is Behaviour b) { b.dying = true; b.Sync(); }
            if (c is MonoBehaviour m && m.awoken) m.Send("OnDestroy");
            c.destroyed = true;
        }
    }
}
