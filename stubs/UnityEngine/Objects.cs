// Stand-in for UnityEngine's object model: Object (destroyed objects compare equal to null), GameObject,
// Component, Transform (hierarchy with local and world pose), Behaviour and MonoBehaviour with their
// messages (Awake, OnEnable, Start, Update, LateUpdate, OnRenderObject, OnGUI, OnApplicationQuit, OnDisable,
// OnDestroy) and coroutines, driven by FrameLoop.Step; Instantiate clones a hierarchy with its components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int lastId;
        readonly int id = NextId();
        static int NextId() => System.Threading.Interlocked.Decrement(ref lastId);
        string objectName = "";
        internal bool destroyed;
        Object Owner => this is Component c && c.gameObject is not null ? c.gameObject : this;
        public string name { get => Owner.objectName; set => Owner.objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        // Destruction is deferred to the end of the running frame, as in the engine.
        public static void Destroy(Object obj) { if (obj is not null) lock (FrameLoop.DestroyQueue) FrameLoop.DestroyQueue.Add(obj); }
        public static void Destroy(Object obj, float t) { if (obj is not null) lock (FrameLoop.DestroyQueue) FrameLoop.DelayedDestroy.Add((Time.time + t, obj)); }
        public static void DestroyImmediate(Object obj) { if (obj is not null) FrameLoop.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target) { if (target is Component c) target = c.gameObject; if (target is GameObject g) g.transform.Root.gameObject.sceneHandle = SceneManagement.SceneManager.DontDestroyScene; }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object =>
            FindObjectsByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        // A GameObject is found as itself, any other type among the components.
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            GameObject.Scene.ToArray().Where(g => findObjectsInactive == FindObjectsInactive.Include || g.activeInHierarchy)
                .SelectMany(g => g.Components.Cast<Object>().Prepend(g).OfType<T>()).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = Instantiate(original, null, false);
            (clone is Component c ? c.transform : ((GameObject)(Object)clone).transform).SetPositionAndRotation(position, rotation);
            return clone;
        }
        // As in the engine: the clone's serialized fields are copied and references into the cloned hierarchy
        // point at the clone's own objects; a cloned GameObject is woken once it is complete.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            // The engine clones any Object, such as a ScriptableObject or a Material, but this
            // stub clones only game objects and components and throws for anything else.
            if (original is not GameObject && original is not Component) throw new NotSupportedException("Only game objects and components are cloned.");
            GameObject source = original is Component oc ? oc.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            GameObject clone = source.CloneTree(map);
            clone.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map.ToArray()) if (pair.Key is Component c && c is not Transform) CopyFields(c, (Component)pair.Value, map);
            clone.transform.localPosition = source.transform.localPosition; clone.transform.localRotation = source.transform.localRotation; clone.transform.localScale = source.transform.localScale;
            if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
            clone.Refresh();
            return (T)map[original];
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            bool script = from is MonoBehaviour && from.GetType().Assembly != typeof(Object).Assembly;
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (!script || f.IsPublic || f.IsDefined(typeof(SerializeField))))
                    {
                        // Listeners added at run time are not part of what the engine copies.
                        object value = f.GetValue(from);
                        // Field values are copied as they are, so a List or array in a field is
                        // shared by the original and the clone, whereas the engine's serialization
                        // gives the clone its own copy. A UnityEvent field is skipped entirely, so
                        // the clone keeps whatever its own initialization put there and loses even
                        // the listeners set in the Inspector, which the engine does copy.
                        if (value is not Events.UnityEventBase) f.SetValue(to, value is Object o && map.TryGetValue(o, out Object mapped) ? mapped : value);
                    }
        }

        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (a is null ? b.destroyed : b is null && a.destroyed);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object exists) => exists != null;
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
        readonly bool inScene;
        internal int sceneHandle = SceneManagement.SceneManager.Active;

        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true) { foreach (Type t in components) AddComponent(t); }
        // Assets loaded through Resources are built with inScene false: they take part in no frame.
        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            if (this.inScene = inScene) Scene.Add(this);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, while the engine throws for a tag that is not
        /// defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == active) return;
            active = value;
            Refresh();
        }

        // Active objects only; a path "a/b" names an object b under an object a.
        public static GameObject Find(string name) => Scene.ToArray().FirstOrDefault(g => g.activeInHierarchy && g.PathEndsWith(name.Split('/')));
        bool PathEndsWith(string[] path)
        {
            Transform t = transform;
            for (int i = path.Length - 1; i >= 0; i--, t = t.parent) if (t == null || t.gameObject.name != path[i]) return false;
            return true;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            Vector3 size = type == PrimitiveType.Cube ? Vector3.one : type == PrimitiveType.Sphere ? Vector3.one : new Vector3(1, 2, 1);
            var mesh = new Mesh { name = type.ToString() };
            // Whatever the type, the mesh is just the eight corners of the box, with no triangles,
            // so a sphere or capsule has the shape of a box here. The engine's primitives have
            // their real meshes; only the bounds agree.
            mesh.vertices = Enumerable.Range(0, 8).Select(new Bounds(Vector3.zero, size).Corner).ToArray();
            mesh.RecalculateBounds();
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            // As in the engine, a primitive is drawn with the default material.
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            if (type == PrimitiveType.Cube) g.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) g.AddComponent<SphereCollider>();
            else g.AddComponent<CapsuleCollider>();
            return g;
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var clone = new GameObject(name) { layer = layer, tag = tag, active = active, hideFlags = hideFlags };
            map[this] = clone;
            map[transform] = clone.transform;
            if (transform is RectTransform) clone.AddComponent(typeof(RectTransform), false);
            foreach (Component c in Components) if (c is not Transform) map[c] = clone.AddComponent(c.GetType(), false);
            foreach (Transform child in transform.Children.ToArray())
            {
                GameObject childClone = child.gameObject.CloneTree(map);
                childClone.transform.SetParent(clone.transform, false);
                childClone.transform.localPosition = child.localPosition; childClone.transform.localRotation = child.localRotation; childClone.transform.localScale = child.localScale;
            }
            return clone;
        }

        internal IEnumerable<GameObject> Subtree() => new[] { this }.Concat(transform.Children.ToArray().SelectMany(t => t.gameObject.Subtree()));
        internal void Refresh() { foreach (GameObject g in Subtree()) foreach (Behaviour b in g.Components.OfType<Behaviour>().ToArray()) b.Sync(); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        // A RectTransform takes the place of the object's Transform, as in the engine.
        internal Component AddComponent(Type type, bool wake = true)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!Components.Any(required.m_Type0.IsInstanceOfType)) AddComponent(required.m_Type0, wake);
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform) && transform is RectTransform) return transform;
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            if (component is RectTransform rect)
            {
                Transform old = transform;
                rect.Adopt(old);
                Components[Components.IndexOf(old)] = rect;
                transform = rect;
                return rect;
            }
            Components.Add(component);
            if (component is Collider collider && inScene) Collider.Live.Add(collider);
            if (wake) (component as Behaviour)?.Sync();
            return component;
        }
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Subtree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        Transform parentTransform;
        internal readonly List<Transform> Children = new();
        internal Transform() { }
        internal void Adopt(Transform old)
        {
            parentTransform = old.parentTransform; localPosition = old.localPosition; localRotation = old.localRotation; localScale = old.localScale;
            Children.AddRange(old.Children);
            if (parentTransform != null) parentTransform.Children[parentTransform.Children.IndexOf(old)] = this;
        }
        internal Transform Root => parentTransform is null ? this : parentTransform.Root;
        public Transform root => Root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();
        public int GetSiblingIndex() => parentTransform is null ? GameObject.Scene.Where(g => g.transform.parent is null).ToList().IndexOf(gameObject) : parentTransform.Children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // A root object is left where it is, whereas the engine reorders root objects within
            // their scene.
            if (parentTransform is null) return;
            parentTransform.Children.Remove(this);
            parentTransform.Children.Insert(Math.Clamp(index, 0, parentTransform.Children.Count), this);
        }
        public bool IsChildOf(Transform parent) { for (Transform t = this; t != null; t = t.parentTransform) if (t == parent) return true; return false; }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/')) if ((t = t.Children.FirstOrDefault(c => c.gameObject.name == part)) == null) return null;
            return t;
        }

        // Counts the changes of any placement, so that Physics keeps the placements it worked out while none moves.
        internal static int Moves;
        Vector3 position0, scale0 = Vector3.one;
        Quaternion rotation0 = Quaternion.identity;
        public Vector3 localPosition { get => position0; set { position0 = value; Moves++; } }
        public Quaternion localRotation { get => rotation0; set { rotation0 = value; Moves++; } }
        public Vector3 localScale { get => scale0; set { scale0 = value; Moves++; } }
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        internal Vector3 LossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.LossyScale, localScale);

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, worldScale = LossyScale;
            Quaternion worldRotation = rotation;
            parentTransform?.Children.Remove(this);
            parentTransform = newParent;
            newParent?.Children.Add(this);
            Moves++;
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
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { if (worldPosition != position) rotation = Quaternion.LookRotation(worldPosition - position, worldUp); }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);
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
        public bool useGUILayout { get; set; } = true;
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        internal bool awoken, started;

        internal override void Sync()
        {
            if (!awoken && !dying && gameObject.activeInHierarchy) { awoken = true; Send("Awake"); }
            base.Sync();
        }
        internal override void Live(bool on)
        {
            Send(on ? "OnEnable" : "OnDisable");
            if (!on && (dying || !gameObject.activeInHierarchy)) coroutines.Clear();
        }

        // A coroutine is a stack of iterators: one that yields another runs it to its end first; null waits a frame.
        internal readonly List<Coroutine> coroutines = new();
        /// <summary>
        /// The engine refuses to start a coroutine on an inactive game object and logs an error.
        /// Here the coroutine starts, runs its first step and keeps being stepped each frame.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            if (c.Step()) coroutines.Add(c);
            return c;
        }
        internal void StepCoroutines() { foreach (Coroutine c in coroutines.ToArray()) if (coroutines.Contains(c) && !c.Step()) coroutines.Remove(c); }

        // Messages are found by name on the script's own type or its bases, private ones included; an
        // exception a message throws is logged and the caller goes on, as in the engine.
        internal bool HasMessage(string message) => Message(message) != null;
        MethodInfo Message(string message)
        {
            MethodInfo method;
            lock (Messages)
                if (!Messages.TryGetValue((GetType(), message), out method))
                {
                    for (Type t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                        method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    Messages.Add((GetType(), message), method);
                }
            return method;
        }
        internal void Send(string message)
        {
            MethodInfo method = Message(message);
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> Stack = new();
        int frame = -1;
        internal Coroutine(IEnumerator routine) => Stack.Push(routine);
        internal bool Done => Stack.Count == 0;

        // Runs the coroutine up to its next wait, at most once a frame; false once it has ended.
        internal bool Step()
        {
            if (frame == Time.frameCount) return Stack.Count > 0;
            frame = Time.frameCount;
            while (Stack.Count > 0)
            {
                IEnumerator top = Stack.Peek();
                // Only an unfinished Coroutine, an AsyncOperation or a nested IEnumerator hold the
                // routine. Any other yielded value waits a single frame, so a WaitForSeconds or
                // WaitForEndOfFrame does not wait as it does in the engine.
                if (top.Current is Coroutine inner && !inner.Done || top.Current is AsyncOperation op && !op.isDone) return true;
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stack.Clear(); return false; }
                if (!more) { Stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { Stack.Push(nested); continue; }
                return true;
            }
            return false;
        }
    }

    // Runs the engine's frame for the live scene; the player (or a test) calls Step once per frame.
    public static class FrameLoop
    {
        internal static readonly List<Object> DestroyQueue = new();
        internal static readonly List<(float, Object)> DelayedDestroy = new();
        public static bool QuitRequested { get; internal set; }
        // Application.isBatchMode: asked for with -batchmode, as in the engine; a host that runs the player inside
        // its own process (a test) sets it.
        public static bool BatchMode { get; set; } = Environment.GetCommandLineArgs().Contains("-batchmode");
        public static int ExitCode { get; internal set; }

        static bool quitSent;
        static readonly Dictionary<Type, int> Orders = new();

        // Sets a key held or released as a device would; it shows as pressed down (or up) in the next frame.
        public static void SetKey(KeyCode key, bool held) => Input.Set(key, held);

        // Calls the static [RuntimeInitializeOnLoadMethod] methods of the program's assemblies for one phase,
        // as the engine does before and after loading the first scene.
        public static void RunInitializers(RuntimeInitializeLoadType phase, params Assembly[] assemblies)
        {
            foreach (MethodInfo m in assemblies.SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)))
                if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == phase && m.GetParameters().Length == 0)
                    try { m.Invoke(null, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            SceneManagement.SceneManager.RaiseLoaded();
            Input.BeginFrame();
            MonoBehaviour[] scripts = Scripts();
            foreach (MonoBehaviour s in scripts) if (s.live && !s.started) { s.started = true; s.Send("Start"); }
            foreach (MonoBehaviour s in scripts) if (s.live && s.started) s.Send("Update");
            foreach (MonoBehaviour s in scripts) if (s.coroutines.Count > 0) s.StepCoroutines();
            foreach (MonoBehaviour s in scripts) if (s.live && s.started) s.Send("LateUpdate");
            // Each enabled camera renders (drawing nothing): onPreCull, then the scripts' OnRenderObject.
            foreach (Camera camera in Camera.allCameras)
            {
                Camera.current = camera;
                Camera.onPreCull?.Invoke(camera);
                foreach (MonoBehaviour s in scripts) if (s.live && s.started) s.Send("OnRenderObject");
            }
            Camera.current = null;
            // IMGUI: a Layout pass, then a Repaint pass (plus one pass for each queued key event).
            foreach (Event e in Input.GuiEvents())
                foreach (MonoBehaviour s in Scripts()) if (s.live && s.started && s.HasMessage("OnGUI")) { GUI.BeginOnGUI(e); s.Send("OnGUI"); }
            Event.current = null;
            // Destruction runs after the cameras and OnGUI, while the engine destroys objects
            // after the update loop but before rendering. As a result, OnRenderObject and OnGUI
            // here still see objects destroyed during Update.
            for (Object[] batch; (batch = TakeDestroyed()).Length > 0;) foreach (Object o in batch) DestroyNow(o);
            Profiling.Profiler.EndFrame();
            if (QuitRequested && !quitSent) { quitSent = true; foreach (MonoBehaviour s in Scripts()) s.Send("OnApplicationQuit"); }
        }

        static MonoBehaviour[] Scripts() => GameObject.Scene.ToArray().SelectMany(g => g.Components.OfType<MonoBehaviour>()).OrderBy(s => Order(s.GetType())).ToArray();
        static int Order(Type t)
        {
            lock (Orders) if (!Orders.TryGetValue(t, out int o)) Orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0; else return o;
            return Orders[t];
        }

        static Object[] TakeDestroyed()
        {
            lock (DestroyQueue)
            {
                DestroyQueue.AddRange(DelayedDestroy.Where(d => d.Item1 <= Time.time).Select(d => d.Item2));
                DelayedDestroy.RemoveAll(d => d.Item1 <= Time.time);
                Object[] batch = DestroyQueue.ToArray(); DestroyQueue.Clear(); return batch;
            }
        }

        internal static void DestroyNow(Object o)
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
