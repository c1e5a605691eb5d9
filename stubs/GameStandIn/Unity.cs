// Stand-in for the UnityEngine object model, written from the plug-in's calls: objects, game objects,
// components and behaviours with their lifecycle, transforms, time, logging and scenes. The frame loop
// lives in StandIn.Engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal int instanceId = ++nextId;
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => instanceId;
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!a && !b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => instanceId;
        public override string ToString() => name;

        /// <summary>
        /// Destruction happens at once inside this call, with OnDisable and OnDestroy run before it
        /// returns; Unity instead marks the object and destroys it at the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject g) g.DestroyTree();
            else if (o is Component c) c.DestroyComponent();
            else o.destroyed = true;
        }
        /// <summary>
        /// Only a persistent flag is set, and LoadScene checks it on root objects; Unity also moves
        /// the root object into a separate DontDestroyOnLoad scene, so its scene changes.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { if (o is GameObject g) g.persistent = true; else if (o is Component c) c.gameObject.persistent = true; }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Any other object throws here, while Unity can instantiate any Object, such as a
            // ScriptableObject.
            var source = original as GameObject ?? (original as Component)?.gameObject ?? throw new ArgumentException("Only game objects and components can be instantiated");
            var map = new Dictionary<Object, Object>();
            // The copy keeps the original's name, whereas Unity appends "(Clone)" to the name of
            // an instantiated object.
            var copy = source.CloneTree(map);
            // References between objects of the cloned tree point at their copies, as Unity's do.
            foreach (var c in copy.Tree().SelectMany(g => g.components).ToList()) GameObject.Remap(c, map);
            copy.transform.SetParent(parent, false);
            copy.RunCreated();
            return (T)map[original];
        }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.all.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => c && (c is not Behaviour b || b.enabled)).ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => GameObject.all.Where(g => g).SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity's CreateInstance runs Awake and OnEnable on the new object; this stub only
        /// constructs it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        bool active = true;
        public Transform transform { get; private set; }
        public SceneManagement.Scene scene { get; internal set; }
        public GameObject() : this("GameObject") { }
        // A game object made with RectTransform among its types gets a RectTransform as its transform.
        public GameObject(string name, params Type[] types) : this(name, types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform))
        {
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        GameObject(string name, Type transformType)
        {
            this.name = name;
            scene = SceneManagement.SceneManager.GetActiveScene();
            transform = (Transform)Activator.CreateInstance(transformType);
            transform.gameObject = this; components.Add(transform);
            all.Add(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = Behaviours(true).Where(b => b.isActiveAndEnabled).ToList();
            active = value;
            if (value) foreach (var b in Behaviours(true).Where(b => b.isActiveAndEnabled)) b.Invoke("OnEnable");
            else foreach (var b in before) b.Invoke("OnDisable");
        }
        internal IEnumerable<Behaviour> Behaviours(bool deep) => (deep ? Tree() : new[] { this }).SelectMany(g => g.components.OfType<Behaviour>()).ToList();
        internal IEnumerable<GameObject> Tree() { yield return this; foreach (var child in transform.children.ToList()) foreach (var g in child.gameObject.Tree()) yield return g; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this; components.Add(c);
            // Awake runs here even when the game object is inactive; Unity holds back Awake on an
            // inactive object until it first becomes active.
            if (c is Behaviour b) { b.Invoke("Awake"); if (b.isActiveAndEnabled) b.Invoke("OnEnable"); }
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => (c as Object));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).Where(c => c as Object).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c as Object) return c; }
            return default;
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyTree();
            foreach (var b in components.OfType<Behaviour>().ToList()) { if (b.isActiveAndEnabled) b.Invoke("OnDisable"); b.Invoke("OnDestroy"); }
            foreach (var c in components) c.destroyed = true;
            transform.SetParent(null, false);
            destroyed = true; all.Remove(this);
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name, transform.GetType());
            copy.active = active; map[this] = copy; map[transform] = copy.transform;
            transform.CopyTo(copy.transform);
            foreach (var c in components.Where(c => c != transform && c))
            {
                var clone = (Component)c.ShallowCopy(); clone.gameObject = copy; copy.components.Add(clone); map[c] = clone;
            }
            foreach (var child in transform.children) child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }
        internal static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var m)) f.SetValue(c, m);
        }
        internal void RunCreated()
        {
            // Each behaviour's Awake runs whether or not its object is active, unlike Unity, which
            // wakes an inactive clone only once it is activated.
            foreach (var g in Tree().ToList()) foreach (var b in g.components.OfType<Behaviour>().ToList()) { b.Invoke("Awake"); if (b.isActiveAndEnabled) b.Invoke("OnEnable"); }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        internal object ShallowCopy() { var copy = (Component)MemberwiseClone(); copy.instanceId = new Object().GetInstanceID(); return copy; }
        internal virtual void DestroyComponent()
        {
            if (this is Behaviour b) { if (b.isActiveAndEnabled) b.Invoke("OnDisable"); b.Invoke("OnDestroy"); }
            destroyed = true; gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set { if (isEnabled == value) return; var was = isActiveAndEnabled; isEnabled = value; if (!was && isActiveAndEnabled) Invoke("OnEnable"); else if (was && !isActiveAndEnabled) Invoke("OnDisable"); }
        }
        public bool isActiveAndEnabled => isEnabled && this && gameObject.activeInHierarchy;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal void Invoke(string message)
        {
            var key = (GetType(), message);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Reparenting runs no OnEnable or OnDisable, even when it changes activeInHierarchy; Unity
        /// does send them when an object moves under a parent of different active state.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            if (parent != null) parent.children.Remove(this);
            parent = value;
            if (value != null) value.children.Add(this);
        }
        /// <summary>
        /// Only a direct child with exactly this name is found; Unity's Find also follows a
        /// slash-separated path.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(c => c && c.gameObject.name == name);
        public bool IsChildOf(Transform other) { for (var t = this; t != null; t = t.parent) if (t == other) return true; return false; }
        internal virtual void CopyTo(Transform other) { }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// A new rect here stretches over its parent with zero offsets; Unity starts a new
        /// RectTransform with both anchors at the centre and a size of 100 by 100.
        /// </summary>
        public Vector2 anchorMin, anchorMax = Vector2.one, offsetMin, offsetMax;
        public Vector2 sizeDelta { get => offsetMax - offsetMin; set { offsetMin = new Vector2(-value.x / 2, -value.y / 2); offsetMax = new Vector2(value.x / 2, value.y / 2); } }
        // A root rect spans its size delta; a child spans its anchors within the parent's rect plus its offsets.
        public Rect rect
        {
            get
            {
                if (parent is not RectTransform p) return new Rect(0, 0, sizeDelta.x, sizeDelta.y);
                var r = p.rect;
                return new Rect(0, 0, Math.Max(0, r.width * (anchorMax.x - anchorMin.x) + offsetMax.x - offsetMin.x), Math.Max(0, r.height * (anchorMax.y - anchorMin.y) + offsetMax.y - offsetMin.y));
            }
        }
        internal override void CopyTo(Transform other) { var o = (RectTransform)other; o.anchorMin = anchorMin; o.anchorMax = anchorMax; o.offsetMin = offsetMin; o.offsetMax = offsetMax; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public override string ToString() => $"({x}, {y})";
    }
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }
    public class Texture : Object { public int width, height; }
    public sealed class Texture2D : Texture { public Texture2D(int width, int height) { this.width = width; this.height = height; } }
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, name = texture.name };
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogException(Exception e) => Console.WriteLine("[Exception] " + e);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int handle { get; internal set; }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static Scene active = new Scene { name = "title", handle = 1 };
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => active;
        // What the game does on a scene load: the last scene's objects go, except those kept with
        // DontDestroyOnLoad, and the change is announced.
        public static void LoadScene(string name)
        {
            // The load completes within this call; Unity's LoadScene finishes in the next frame
            // and also raises sceneUnloaded and sceneLoaded, for which this stub has no events.
            var old = active;
            foreach (var g in GameObject.all.ToList()) if (g && g.transform.parent == null && !g.persistent && g.scene == old) Object.Destroy(g);
            active = new Scene { name = name, handle = old.handle + 1 };
            activeSceneChanged?.Invoke(old, active);
        }
    }
}

namespace StandIn
{
    using UnityEngine;

    /// <summary>The stand-in's frame loop: each frame advances time, runs queued work, then Update and LateUpdate.</summary>
    public static class Engine
    {
        public const float FrameTime = 1f / 30;
        /// <summary>Work run at the start of each frame on the main thread, such as received network messages.</summary>
        public static event Action BeforeFrame;
        public static void Frame()
        {
            Time.unscaledTime += FrameTime;
            BeforeFrame?.Invoke();
            var live = GameObject.all.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components.OfType<Behaviour>()).ToList();
            // No Start message is sent before a behaviour's first Update, unlike Unity.
            foreach (var b in live) if (b.isActiveAndEnabled) b.Invoke("Update");
            foreach (var b in live) if (b.isActiveAndEnabled) b.Invoke("LateUpdate");
        }
        public static void Run(float seconds) { for (float t = 0; t < seconds; t += FrameTime) Frame(); }
    }
}
