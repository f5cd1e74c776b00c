// Stand-in for the Unity engine: objects, components, messages and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int _nextId = 1;
        readonly int _id = _nextId++;
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return _id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return _id; }

        public static void Destroy(Object obj) { if (obj) PlayerLoop.pendingDestroy.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (obj) obj.DestroyNow(); }

        internal virtual void DestroyNow() { destroyed = true; }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            // Ignores the sort mode, so InstanceID gives no ordering here, and it finds only
            // components, so FindObjectsByType<GameObject> returns an empty array, unlike Unity,
            // which returns the active game objects.
            return GameObject.all.Where(g => g && g.activeInHierarchy)
                .SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object
        {
            return FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool _active = true;
        public int layer { get; set; }
        public Transform transform { get; }
        public GameObject gameObject { get { return this; } }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            all.Add(this);
        }

        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy
        {
            get { return _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (_active == value) return;
            var before = Behaviours(true).Where(b => b.isActiveAndEnabled).ToList();
            _active = value;
            if (value)
                foreach (var b in Behaviours(true)) b.Activate();
            else
                foreach (var b in before) Messages.Send(b, "OnDisable");
        }

        IEnumerable<Behaviour> Behaviours(bool children)
        {
            return (children ? GetComponentsInChildren<Behaviour>() : GetComponents<Behaviour>()).ToList();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (c is Behaviour b && activeInHierarchy) b.Activate();
            return c;
        }

        public Component GetComponent(Type type) { return components.FirstOrDefault(c => c && type.IsInstanceOfType(c)); }
        public T GetComponent<T>() { return components.Where(c => c).OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return components.Where(c => c).OfType<T>().ToArray(); }
        public T GetComponentInChildren<T>() { return GetComponentsInChildren<T>().FirstOrDefault(); }
        /// <summary>
        /// Walks inactive children too, unlike Unity, whose parameterless GetComponentsInChildren
        /// skips components on inactive objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>()
        {
            var list = new List<T>(GetComponents<T>());
            foreach (var child in transform.children.ToList())
                list.AddRange(child.gameObject.GetComponentsInChildren<T>());
            return list.ToArray();
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in components.ToList()) c.DestroyNow();
            destroyed = true;
            if (transform.parent != null) transform.parent.children.Remove(transform);
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>() { return gameObject.GetComponentsInChildren<T>(); }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour b && b.isActiveAndEnabled) Messages.Send(b, "OnDisable");
            if (this is Behaviour a && a.awoken) Messages.Send(a, "OnDestroy");
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        static int _nextOrder;
        internal readonly int creationOrder = _nextOrder++;
        internal bool awoken, started;
        bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                bool wasActive = isActiveAndEnabled;
                _enabled = value;
                if (value && gameObject.activeInHierarchy) Activate();
                else if (!value && wasActive) Messages.Send(this, "OnDisable");
            }
        }
        public bool isActiveAndEnabled { get { return !destroyed && _enabled && gameObject.activeInHierarchy; } }

        internal void Activate()
        {
            if (!awoken) { awoken = true; Messages.Send(this, "Awake"); }
            if (isActiveAndEnabled) Messages.Send(this, "OnEnable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return PlayerLoop.Start(this, routine); }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Sends no Awake or OnEnable, unlike Unity, which calls both on a new ScriptableObject
        /// instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)Activator.CreateInstance(typeof(T), true); }
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
    }

    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        /// <summary>
        /// Always true here, whereas Unity gives false outside Play mode in the editor.
        /// </summary>
        public static bool isPlaying { get { return true; } }
    }

    public static class Debug
    {
        /// <summary>
        /// Writes to standard output and ignores context, which Unity uses to link the message to
        /// an object.
        /// </summary>
        public static void Log(object message, Object context = null) { Console.WriteLine(message); }
        public static void LogWarning(object message, Object context = null) { Console.WriteLine("Warning: " + message); }
    }

    /// <summary>Finds a behaviour's messages by name at any access level, as the engine does.</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> _cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (_cache.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= 1);
            return _cache[(type, name)] = found;
        }

        internal static object Send(Object target, string name, params object[] args)
        {
            var m = Find(target.GetType(), name);
            if (m == null || m.GetParameters().Length != args.Length) return null;
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }
    }

    /// <summary>
    /// Stand-in only: the engine's frame. Start, FixedUpdate, Update, coroutines, LateUpdate, then
    /// every enabled camera renders, then pending destroys take effect.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            if (Step(c)) coroutines.Add(c);
            return c;
        }

        static bool Step(Coroutine c)
        {
            if (!c.owner || !c.owner.gameObject.activeInHierarchy || !c.routine.MoveNext()) return false;
            // Only WaitForSeconds delays a step; any other yielded value, a Coroutine included,
            // resumes the next frame, unlike Unity, which waits for a yielded Coroutine to finish.
            c.resumeAt = c.routine.Current is WaitForSeconds w ? Time.time + w.seconds : 0;
            return true;
        }

        static int Order(Behaviour b)
        {
            var a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(b.GetType(), typeof(DefaultExecutionOrder), true);
            return a == null ? 0 : a.order;
        }

        static List<MonoBehaviour> Live()
        {
            return GameObject.all.ToList().SelectMany(g => g.components.OfType<MonoBehaviour>())
                .Where(b => b.isActiveAndEnabled).OrderBy(Order).ThenBy(b => b.creationOrder).ToList();
        }

        static void Each(string message)
        {
            foreach (var b in Live())
                if (b.isActiveAndEnabled) Messages.Send(b, message);
        }

        static void FlushDestroys()
        {
            var list = pendingDestroy.ToList();
            pendingDestroy.Clear();
            foreach (var o in list) o.DestroyNow();
        }

        public static void RunFrame(float deltaTime)
        {
            FlushDestroys();
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (var b in Live())
            {
                if (b.started || !b.isActiveAndEnabled) continue;
                b.started = true;
                if (Messages.Send(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
            }
            // FixedUpdate runs exactly once per frame whatever deltaTime is, unlike Unity, which
            // runs it zero or more times on a fixed timestep.
            Each("FixedUpdate");
            Each("Update");
            foreach (var c in coroutines.ToList())
                if (Time.time >= c.resumeAt && !Step(c)) coroutines.Remove(c);
            Each("LateUpdate");
            foreach (var cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled))
                cam.Render();
            Graphics.queued.Clear();
            FlushDestroys();
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
        public static Object Load(string path, Type type)
        {
            // Any other type gives null here, unlike Unity, which loads assets of any type.
            string ext = type == typeof(ComputeShader) ? ".compute" : type == typeof(Shader) ? ".shader" : type == typeof(GameObject) ? ".prefab" : null;
            if (ext == null || !File.Exists(Path.Combine(AppContext.BaseDirectory, "Resources", path + ext))) return null;
            if (_loaded.TryGetValue(path + ext, out var found) && found) return found;
            // A prefab loads as a new GameObject holding only a Transform, which joins the live
            // scene objects, unlike a Unity prefab asset, which is not part of the scene; shaders
            // carry only their name.
            Object loaded = ext == ".compute" ? new ComputeShader { name = path }
                : ext == ".shader" ? new Shader { name = path } : (Object)new GameObject(path);
            return _loaded[path + ext] = loaded;
        }
    }
}
