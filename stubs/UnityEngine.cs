// Stand-in for UnityEngine, UnityEngine.UI and TMPro: a plain engine with no renderer, physics or
// audio output. Objects, GameObjects with components, a Transform tree, Instantiate that clones a
// whole tree, the MonoBehaviour lifecycle and a frame loop (Engine.Frame/Run, stand-in only).
// Lights, materials, particles, audio sources, animators and UI widgets only hold their values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool m_destroyed;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        public Object() { Live.Add(this); }

        private static bool Dead(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && Dead(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        // Destroyed at once: reads as null from then on.
        public static void Destroy(Object o) => DestroyImmediate(o);
        /// <summary>
        /// Destroy lands here at once; Unity's Destroy waits until after the current Update loop,
        /// so the object still reads as alive for the rest of that frame.
        /// </summary>
        public static void DestroyImmediate(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (Component c in go.Components.ToArray()) c.Kill();
                go.transform.SetParent(null);
                go.transform.Kill();
                go.Kill();
            }
            else if (o is Component c && !(o is Transform)) { c.gameObject.Components.Remove(c); c.Kill(); }
            else if (!(o is Component)) o.Kill();
        }

        internal void Kill()
        {
            if (m_destroyed) return;
            // Only OnDestroy is sent. This stub never calls OnEnable or OnDisable, while Unity
            // calls OnEnable right after Awake and OnDisable before OnDestroy.
            if (this is MonoBehaviour mb && mb.m_awoken) Engine.Call(mb, "OnDestroy");
            m_destroyed = true;
            Live.Remove(this);
            if (this is MonoBehaviour b) Engine.Behaviours.Remove(b);
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null, false);
            Transform t = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        // Clones the whole tree of the original; references that point inside it point into the copy.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // A null original throws a NullReferenceException here, where Unity throws an
            // ArgumentException. An original that is neither a GameObject nor a Component, such as
            // a Material, fails this cast, while Unity clones any Object.
            GameObject source = original is GameObject g ? g : ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            Engine.Cloning = true;
            GameObject copy;
            try
            {
                copy = Cloner.CloneTree(source, map);
                copy.name = source.name + "(Clone)";
                copy.transform.SetParent(parent, worldPositionStays);
                foreach (var pair in map.ToArray()) Cloner.CopyFields(pair.Key, pair.Value, map);
            }
            finally { Engine.Cloning = false; }
            Engine.Wake(copy);
            return (T)map[original];
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => o is GameObject g ? g.activeInHierarchy : !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
    }

    internal static class Cloner
    {
        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            copy.m_activeSelf = source.m_activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.Components)
            {
                if (c is Transform) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.Attach(copy);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.Children)
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            if (from is GameObject) return;
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField)) || from is Transform)
                        if (!typeof(Delegate).IsAssignableFrom(f.FieldType) && f.Name != "m_children" && f.Name != "m_parent")
                            f.SetValue(to, Copy(f.GetValue(from), map));
        }

        // Unity copies serialized values: plain data by value, objects inside the tree remapped.
        private static object Copy(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case string _: return value;
                case Array a:
                    Array arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(Copy(a.GetValue(i), map), i);
                    return arr;
                case IList list when value.GetType().IsGenericType:
                    var l = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) l.Add(Copy(item, map));
                    return l;
            }
            Type type = value.GetType();
            // A class without [Serializable] is shared by reference with the original here; Unity
            // does not serialize such a field, so its clone keeps whatever its own initializer
            // set.
            if (type.IsValueType || !type.IsSerializable) return value;
            // Only the public fields of a nested [Serializable] class are copied; Unity also
            // copies its private fields marked [SerializeField].
            object copy = Activator.CreateInstance(type, true);
            foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                f.SetValue(copy, Copy(f.GetValue(value), map));
            return copy;
        }
    }

    // The engine's main loop (stand-in only): lifecycle calls, invokes and time.
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static bool Cloning;

        internal static void Call(MonoBehaviour mb, string method)
        {
            MethodInfo m = null;
            for (Type t = mb.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Exception] " + mb.GetType().Name + "." + method + ": " + e.InnerException); }
        }

        // Awake for every component of an active tree that has not woken yet.
        internal static void Wake(GameObject root)
        {
            if (Cloning || !root.activeInHierarchy) return;
            foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(false))
                if (!mb.m_awoken && mb.gameObject.activeInHierarchy)
                {
                    mb.m_awoken = true;
                    Behaviours.Add(mb);
                    Call(mb, "Awake");
                }
        }

        private static bool Runs(MonoBehaviour mb) => !mb.m_destroyed && mb.enabled && mb.gameObject.activeInHierarchy;

        // Advances one frame of dt seconds: Start, Update, due invokes, LateUpdate.
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            foreach (MonoBehaviour mb in Behaviours.ToArray())
                if (!mb.m_started && Runs(mb)) { mb.m_started = true; Call(mb, "Start"); }
            foreach (MonoBehaviour mb in Behaviours.ToArray()) if (mb.m_started && Runs(mb)) Call(mb, "Update");
            foreach (Animator a in Object.FindObjectsOfType<Animator>()) a.Advance(dt);
            foreach (AudioSource s in Object.FindObjectsOfType<AudioSource>()) s.Advance(dt);
            foreach (MonoBehaviour mb in Behaviours.ToArray())
                if (!mb.m_destroyed && mb.gameObject.activeInHierarchy) mb.RunInvokes();
            foreach (MonoBehaviour mb in Behaviours.ToArray()) if (mb.m_started && Runs(mb)) Call(mb, "LateUpdate");
        }

        public static void Run(float seconds, float dt = 0.1f)
        {
            for (float t = 0f; t < seconds - 0.0001f; t += dt) Frame(dt);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool m_activeSelf = true;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.Attach(this);
            foreach (Type t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            m_activeSelf = value;
            if (value) Engine.Wake(this);
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            if (c is MonoBehaviour) Engine.Wake(this);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => transform.GetComponent<T>();
        public T[] GetComponents<T>() => transform.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal void Attach(GameObject go)
        {
            gameObject = go;
            if (!(this is Transform)) go.Components.Add(this);
        }

        private IEnumerable<Component> All => new Component[] { transform }.Concat(gameObject.Components);
        public T GetComponent<T>() => All.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => All.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.GetComponents<T>());
            foreach (Transform c in t.Children) Collect(c, includeInactive, found);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;
        private readonly List<(string Method, float Due, float Repeat)> _invokes = new List<(string, float, float)>();

        public void Invoke(string methodName, float time) => _invokes.Add((methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => _invokes.Add((methodName, Time.time + time, repeatRate));

        // Each due invoke runs once a frame, called by name so that patches on it run.
        internal void RunInvokes()
        {
            for (int i = 0; i < _invokes.Count; i++)
            {
                var inv = _invokes[i];
                if (inv.Due > Time.time) continue;
                if (inv.Repeat < 0f) _invokes.RemoveAt(i--);
                else _invokes[i] = (inv.Method, Mathf.Max(inv.Due + inv.Repeat, Time.time), inv.Repeat);
                Engine.Call(this, inv.Method);
                if (m_destroyed) return;
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal List<Transform> Children => m_children;
        public Transform parent { get => m_parent; set => SetParent(value); }
        public int childCount => m_children.Count;
        public Vector3 position
        {
            // Only positions add up here, and the parent's rotation and scale are ignored, while
            // Unity applies both. Example: a parent at (1,0,0) scaled by 2 and a child at
            // localPosition (1,0,0) give (2,0,0) here and (3,0,0) in Unity.
            get => m_parent != null ? m_parent.position + localPosition : localPosition;
            set => localPosition = m_parent != null ? value - m_parent.position : value;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays) position = world;
            if (p != null) Engine.Wake(gameObject);
        }

        /// <summary>
        /// Matches only a direct child by its exact name; Unity's Find also takes a path such as
        /// "a/b" and descends through it.
        /// </summary>
        public Transform Find(string n) => m_children.FirstOrDefault(c => c.name == n);
        public bool IsChildOf(Transform p) => this == p || (m_parent != null && m_parent.IsChildOf(p));
        public void SetAsFirstSibling() { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent.m_children.Insert(0, this); } }
        public void SetAsLastSibling() { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent.m_children.Add(this); } }
        /// <summary>
        /// A root object gives 0 here; Unity gives its index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => m_parent != null ? m_parent.m_children.IndexOf(this) : 0;
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, anchoredPosition, sizeDelta;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// The size comes from sizeDelta alone. In Unity that holds only when anchorMin equals
        /// anchorMax; stretched anchors add the parent's size.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float sqrMagnitude => x * x + y * y;
        public void Normalize() { float m = Mathf.Sqrt(sqrMagnitude); if (m > 1e-5f) { x /= m; y /= m; } else this = zero; }
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.x * f, a.y * f);
        /// <summary>
        /// Exact comparison here; Unity counts two vectors as equal when the squared distance
        /// between them is below about 1e-10.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static float Distance(Vector3 a, Vector3 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
    }

    // --- Assets: values held for whoever reads them ---

    public class Shader : Object { }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }
        /// <summary>
        /// True only for a color already set on this material; Unity answers from the shader's
        /// properties, whether or not any value was set.
        /// </summary>
        public bool HasProperty(string property) => _colors.ContainsKey(property);
        public Color GetColor(string property) => _colors.TryGetValue(property, out Color c) ? c : default;
        public void SetColor(string property, Color c) => _colors[property] = c;
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int width, height;
    }

    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>
        /// Does nothing here; in Unity, pixels written with SetPixel reach the GPU texture only
        /// after Apply.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// Only texture and rect are kept. The pivot, pixelsPerUnit, extrude, mesh type and border
        /// arguments are dropped, while a Unity sprite keeps its pivot and border.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border) => new Sprite { texture = texture, rect = rect };
    }

    public class AudioClip : Object
    {
        public float length;
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    // --- Components that hold what the plugin sets ---

    public class Light : Behaviour
    {
        public float intensity = 1f;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        private bool _instanced;

        // Like Unity, the first read gives this renderer its own copies of its materials.
        public Material[] materials
        {
            get
            {
                if (!_instanced)
                {
                    sharedMaterials = sharedMaterials.Select(m => m != null ? new Material(m) { name = m.name + " (Instance)" } : null).ToArray();
                    _instanced = true;
                }
                return sharedMaterials;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        public float m_rateOverTime = 10f;
        public bool m_emissionEnabled = true;
        public int m_maxParticles = 1000;
        public float m_startLifetime = 5f;

        public EmissionModule emission => new EmissionModule(this);
        public MainModule main => new MainModule(this);

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public float rateOverTimeMultiplier { get => _ps.m_rateOverTime; set => _ps.m_rateOverTime = value; }
            public bool enabled { get => _ps.m_emissionEnabled; set => _ps.m_emissionEnabled = value; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public int maxParticles => _ps.m_maxParticles;
            public MinMaxCurve startLifetime => new MinMaxCurve { constantMax = _ps.m_startLifetime };
        }

        public struct MinMaxCurve
        {
            public float constantMax;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
        public bool loop, mute;
        public AudioRolloffMode rolloffMode;
        private float _played = -1f;

        public bool isPlaying => _played >= 0f;
        public void Play() => _played = 0f;
        public void Stop() => _played = -1f;

        // A clip that does not loop ends after its length, at its pitch.
        internal void Advance(float dt)
        {
            if (!isPlaying || loop || clip == null) return;
            _played += dt * pitch;
            if (_played >= clip.length) Stop();
        }
    }

    public class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public class AnimationClip : Object
    {
        public float length = 1f;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime;
        public float length;
    }

    // Holds its parameters and speed; its one clip plays on while the "active" parameter is set.
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public float speed = 1f;
        private readonly Dictionary<string, float> _values = new Dictionary<string, float>();
        private float _time;

        /// <summary>
        /// Any name is stored here, whether it is in parameters or not; Unity warns that the
        /// parameter does not exist and ignores the call.
        /// </summary>
        public void SetBool(string n, bool v) => _values[n] = v ? 1f : 0f;
        public bool GetBool(string n) => _values.TryGetValue(n, out float v) && v != 0f;
        public void SetFloat(string n, float v) => _values[n] = v;
        public float GetFloat(string n) => _values.TryGetValue(n, out float v) ? v : 0f;
        /// <summary>
        /// Always false here; Unity gives true while a transition is blending on that layer.
        /// </summary>
        public bool IsInTransition(int layer) => false;

        private float ClipLength => runtimeAnimatorController != null && runtimeAnimatorController.animationClips.Length > 0
            ? runtimeAnimatorController.animationClips[0].length : 1f;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) =>
            new AnimatorStateInfo { normalizedTime = _time / ClipLength, length = ClipLength };

        internal void Advance(float dt)
        {
            if (enabled && (GetBool("active") || GetFloat("activef") > 0f)) _time += dt * speed;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (UnityAction a in _listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        /// <summary>
        /// Throws an InvalidCastException when the object was made without a RectTransform; Unity
        /// swaps a plain Transform for a RectTransform when a UI Graphic is added, so there the
        /// cast cannot fail this way.
        /// </summary>
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic = true;
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    public class Button : MonoBehaviour
    {
        [Serializable] public class ButtonClickedEvent : Events.UnityEvent { }
        public bool interactable = true;
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        // A click as the player makes it: only an interactable button answers.
        public void Click()
        {
            if (interactable && isActiveAndEnabled) onClick.Invoke();
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
