// Stand-in for UnityEngine (core): plain holders and a frame driver, so the mod builds and runs here; nothing is drawn.
// Members marked OWN are this stand-in's own (the host and the tests drive the engine with them).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    // ---- Objects, the scene and the frame loop ----

    public class Object
    {
        private static int lastId;
        private int id = ++lastId;
        private string objectName = "";
        internal int state; // 0 live, 1 being destroyed, 2 destroyed (then equal to null)

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
        internal void Renew() { id = ++lastId; state = 0; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.state == 2;
        public static bool operator ==(Object x, Object y) => IsNull(x) ? IsNull(y) : !IsNull(y) && ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && state == 2;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Removal happens at the end of the current frame, or once Time.time has gone t seconds further.
        public static void Destroy(Object obj, float t = 0f) => EngineLoop.Schedule(obj, t);
        /// <summary>
        /// allowDestroyingAssets is ignored, so any object is torn down at once. Unity refuses to
        /// destroy an asset unless that flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => EngineLoop.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) { } // one scene, never unloaded
        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Cloner.Clone(original, parent, true, position, rotation);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] componentTypes)
        {
            this.name = name;
            EngineLoop.objects.Add(this);
            // A RectTransform among the types takes the place of the Transform, as in the engine.
            Type transformType = Array.Find(componentTypes, typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
            transform = (Transform)Activator.CreateInstance(transformType, true);
            Attach(transform);
            foreach (Type type in componentTypes)
                if (type != transformType) AddComponent(type);
        }

        internal GameObject(GameObject source)
        {
            name = source.name; active = source.active; layer = source.layer;
            EngineLoop.objects.Add(this);
        }

        public Transform transform { get; internal set; }
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes. Unity would also send OnEnable or OnDisable to the object's
        /// enabled behaviours, and this stub never sends either message.
        /// </summary>
        public void SetActive(bool value) => active = value;

        internal void Attach(Component c)
        {
            c.go = this; components.Add(c); EngineLoop.components.Add(c);
        }

        /// <summary>
        /// Adding a RectTransform through here leaves transform pointing at the old Transform and
        /// attaches a second one. Unity instead replaces the GameObject's Transform with the new
        /// RectTransform.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent need in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (Find(need.m_Type0) == null) AddComponent(need.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            // Awake runs at once even when the GameObject is inactive. Unity holds Awake back
            // until the object first becomes active in the hierarchy.
            Messages.Send(c, "Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component Find(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (includeInactive || activeInHierarchy)
            {
                T own = GetComponent<T>();
                if (own != null) return own;
            }
            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        private void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components) if (c is T t) list.Add(t);
            foreach (Transform child in transform.children) child.gameObject.Collect(list, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Toggling it only sets the flag, with no OnEnable or OnDisable as in Unity. Update is
        /// still skipped while it is false, as in Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            Messages.Send(o, "Awake");
            return o;
        }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            Link(parent);
            if (!worldPositionStays) return;
            position = pos; rotation = rot;
            Vector3 ps = parent == null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        internal void Link(Transform parent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
        }

        // Finds a child by name, or a descendant by a path of names separated by '/'.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.ToWorld(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.ToLocal(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        internal Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers);

        private Vector3 ToWorld(Vector3 p)
        {
            Vector3 w = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentTransform == null ? w : parentTransform.ToWorld(w);
        }

        private Vector3 ToLocal(Vector3 w)
        {
            if (parentTransform != null) w = parentTransform.ToLocal(w);
            Vector3 p = Quaternion.Inverse(localRotation) * (w - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// A plain stored value here. Setting it does not move localPosition or position, whereas
        /// in Unity it places the transform relative to its anchors.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // The size is sizeDelta plus the anchors' share of the parent rectangle.
        public Rect rect
        {
            get
            {
                Rect outer = parent is RectTransform p ? p.rect : default;
                float w = sizeDelta.x + (anchorMax.x - anchorMin.x) * outer.width;
                float h = sizeDelta.y + (anchorMax.y - anchorMin.y) * outer.height;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }

    public static class Time
    {
        internal static double now, unscaledNow, realNow;
        public static float time => (float)now;
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => (float)unscaledNow;
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// Advances only by the dt handed to Step, not by the wall clock as in Unity. It stands
        /// still between steps, however long they take.
        /// </summary>
        public static float realtimeSinceStartup => (float)realNow;
    }

    // OWN: the frame driver. The host and the tests call Step once per frame.
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        private static readonly List<(Object obj, double due)> pending = new List<(Object, double)>();

        // Live GameObjects in creation order (a copy, so callers may create or destroy while walking it).
        public static IReadOnlyList<GameObject> Objects => objects.ToArray();

        public static void Step(float dt)
        {
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.now += dt; Time.unscaledNow += dt; Time.realNow += dt;
            // Update is the only per-frame message. Start, LateUpdate, FixedUpdate and OnEnable
            // are never sent in this stub, so code the mod keeps in them does not run here.
            foreach (Component c in components.ToArray())
                if (c is Behaviour b && b.state == 0 && b.enabled && b.go.activeInHierarchy) Messages.Send(b, "Update");
            int i;
            while ((i = pending.FindIndex(p => p.due <= Time.now)) >= 0)
            {
                Object o = pending[i].obj;
                pending.RemoveAt(i);
                DestroyNow(o);
            }
        }

        // Destroys every live object (running OnDestroy), empties the scene and sets Time back to 0;
        // realtimeSinceStartup runs on, as the process's clock does (deadlines the mod keeps in statics rely on it).
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray())
                if (go.transform.parent == null) DestroyNow(go);
            objects.Clear(); components.Clear(); pending.Clear();
            Time.now = Time.unscaledNow = 0;
            Time.deltaTime = Time.unscaledDeltaTime = 0f;
        }

        internal static void Schedule(Object o, float t)
        {
            if (o != null) pending.Add((o, Time.now + t));
        }

        internal static void DestroyNow(Object o)
        {
            // Destroying a Transform is silently skipped here. Unity refuses it with an error
            // telling the caller to destroy the GameObject instead.
            if (ReferenceEquals(o, null) || o.state != 0 || o is Transform) return;
            o.state = 1;
            if (o is GameObject go)
            {
                foreach (Component c in go.components.ToArray())
                    if (!(c is Transform)) DestroyNow(c);
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                go.transform.Link(null);
                go.transform.state = 2;
                go.components.Remove(go.transform); components.Remove(go.transform);
                objects.Remove(go);
            }
            else
            {
                // OnDestroy is sent even to a component whose GameObject was never active. Unity
                // calls it only on objects that were active at some point.
                Messages.Send(o, "OnDestroy");
                if (o is Component c) { c.go.components.Remove(c); components.Remove(c); }
            }
            o.state = 2;
        }
    }

    // Unity messages (Awake, Update, OnDestroy): found by reflection, private or public, on the type or a base.
    // As in the engine, an exception in one is printed and the frame goes on.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(object target, string message)
        {
            Type type = target.GetType();
            if (!cache.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                cache[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception ex) { System.Console.Out.WriteLine("Exception in " + type.Name + "." + message + ": " + ex); }
        }
    }

    // Instantiate: copies every field (MemberwiseClone); [Serializable] plain classes, arrays and lists are
    // copied deeply; references to objects inside the cloned tree point to their copies, others stay shared.
    internal static class Cloner
    {
        private static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Every field is copied, private and non-serialized ones included. Unity's Instantiate
        /// copies only serialized fields, so other fields start from their initial values there.
        /// </summary>
        internal static T Clone<T>(T original, Transform parent, bool place, Vector3 position, Quaternion rotation) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var made = new List<Object>();
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)memberwise.Invoke(original, null);
                copy.Renew(); copy.name = original.name + "(Clone)";
                map[original] = copy; made.Add(copy);
            }
            else
            {
                GameObject root = CloneTree(source, map, made);
                root.name = source.name + "(Clone)";
                root.transform.Link(parent);
                if (place) { root.transform.position = position; root.transform.rotation = rotation; }
                else if (parent == null) { root.transform.localPosition = source.transform.position; root.transform.localRotation = source.transform.rotation; }
            }
            foreach (Object o in made) FixFields(o, map);
            // Awake reaches every copy even when the clone is inactive, as under Jotunn's inactive
            // holder. Unity would hold it back until the clone first becomes active.
            foreach (Object o in made) Messages.Send(o, "Awake");
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map, List<Object> made)
        {
            var go = new GameObject(source);
            map[source] = go;
            foreach (Component c in source.components)
            {
                var copy = (Component)memberwise.Invoke(c, null);
                copy.Renew(); go.Attach(copy);
                map[c] = copy; made.Add(copy);
                if (copy is Transform t) { go.transform = t; t.children = new List<Transform>(); t.Link(null); }
            }
            foreach (Transform child in source.transform.children)
                CloneTree(child.gameObject, map, made).transform.Link(go.transform);
            return go;
        }

        private static void FixFields(object o, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(o.GetType()))
            {
                object value = f.GetValue(o), fixedValue = Fix(value, map);
                if (!ReferenceEquals(value, fixedValue)) f.SetValue(o, fixedValue);
            }
        }

        // Reference-typed instance fields, without the engine's own bookkeeping on Object, Component and Transform.
        private static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                if (t != typeof(Object) && t != typeof(Component) && t != typeof(Transform))
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.FieldType.IsValueType && !f.FieldType.IsPointer) list.Add(f);
            return fieldCache[type] = list.ToArray();
        }

        private static object Fix(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value is Type || value is Delegate) return value;
            if (map.TryGetValue(value, out object known)) return known;
            if (value is Object) return value;
            Type type = value.GetType();
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                map[value] = copy;
                if (array.Rank == 1 && !type.GetElementType().IsValueType)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Fix(copy.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (object item in (IList)value) copy.Add(Fix(item, map));
                return copy;
            }
            if (type.IsClass && type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System"))
            {
                object copy = memberwise.Invoke(value, null);
                map[value] = copy;
                FixFields(copy, map);
                return copy;
            }
            return value;
        }
    }

    // ---- Maths ----

    public struct Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;

        // Gradient noise in [0, 1], the same for the same point on every run.
        private static readonly int[] perm = MakePermutation();
        private static int[] MakePermutation()
        {
            var p = new int[512];
            var order = new int[256];
            for (int i = 0; i < 256; i++) order[i] = i;
            var rng = new System.Random(0);
            for (int i = 255; i > 0; i--) { int j = rng.Next(i + 1); (order[i], order[j]) = (order[j], order[i]); }
            for (int i = 0; i < 512; i++) p[i] = order[i & 255];
            return p;
        }

        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
        private static float Grad(int h, float x, float y) => ((h & 1) == 0 ? x : -x) + ((h & 2) == 0 ? y : -y);

        public static float PerlinNoise(float x, float y)
        {
            float fx = (float)Math.Floor(x), fy = (float)Math.Floor(y);
            int xi = (int)fx & 255, yi = (int)fy & 255;
            float xf = x - fx, yf = y - fy, u = Fade(xf), v = Fade(yf);
            int aa = perm[perm[xi] + yi], ab = perm[perm[xi] + yi + 1], ba = perm[perm[xi + 1] + yi], bb = perm[perm[xi + 1] + yi + 1];
            float x1 = Grad(aa, xf, yf) + (Grad(ba, xf - 1f, yf) - Grad(aa, xf, yf)) * u;
            float x2 = Grad(ab, xf, yf - 1f) + (Grad(bb, xf - 1f, yf - 1f) - Grad(ab, xf, yf - 1f)) * u;
            return Clamp01(((x1 + (x2 - x1) * v) + 1f) * 0.5f);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 right => new Vector2(1f, 0f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public Vector2 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : default;
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        // Equal when closer than 1e-5, as in the engine.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            float half = angle * Mathf.Deg2Rad * 0.5f, s = Mathf.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, Mathf.Cos(half));
        }

        // Rotates about z, then x, then y, as the engine does.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, new Vector3(1f, 0f, 0f)) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        // The rotation whose forward (z) axis is `forward` and whose up axis leans towards `upwards`.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f == Vector3.zero) return identity;
            Vector3 r = Vector3.Cross(upwards, f).normalized;
            if (r == Vector3.zero) r = Vector3.Cross(Mathf.Abs(f.y) < 0.9f ? Vector3.up : new Vector3(1f, 0f, 0f), f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = Mathf.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = Mathf.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = Mathf.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float s2 = Mathf.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / s2, (f.y + u.z) / s2, 0.25f * s2, (r.y - u.x) / s2);
        }
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color yellow => new Color(1f, 0.92156863f, 0.015686275f, 1f);
        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        private static byte Byte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
        public static implicit operator Color32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return new Vector3(Mathf.Clamp(point.x, lo.x, hi.x), Mathf.Clamp(point.y, lo.y, hi.y), Mathf.Clamp(point.z, lo.z, hi.z));
        }

        // Distance along a ray (unit direction) to where it enters the box; false when it misses or starts inside
        // or on it (as in the engine, a ray does not see the collider it starts in, e.g. a piece casting up from its base).
        internal bool Enter(Vector3 origin, Vector3 dir, out float distance)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            Vector3 lo = min, hi = max;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                float d = axis == 0 ? dir.x : axis == 1 ? dir.y : dir.z;
                float l = axis == 0 ? lo.x : axis == 1 ? lo.y : lo.z;
                float h = axis == 0 ? hi.x : axis == 1 ? hi.y : hi.z;
                if (Math.Abs(d) < 1e-9f)
                {
                    if (o < l || o > h) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (l - o) / d, t2 = (h - o) / d;
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            distance = near;
            return near <= far && near > 0f;
        }
    }

    public static class Random
    {
        private static System.Random rng = new System.Random();
        public static void InitState(int seed) => rng = new System.Random(seed);
        /// <summary>
        /// NextDouble never reaches 1, so value and the float Range never return their upper bound.
        /// Unity's range is inclusive and can return it.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? rng.Next(minInclusive, maxExclusive) : minInclusive;

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * Mathf.PI, radius = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
        }
    }

    // ---- Physics ----

    public enum QueryTriggerInteraction { UseGlobal, Ignore }
    public enum ForceMode { Impulse = 1 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public Vector3 center { get; set; }             // OWN: offset of the box from the transform
        public Vector3 size { get; set; } = Vector3.one; // OWN: size of the box
        /// <summary>
        /// Ignores the transform's rotation and scale: the box sits at position plus center with
        /// the unscaled size. Unity's bounds enclose the rotated, scaled collider.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position + center, size);
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Nothing integrates this velocity. There is no gravity or drag, and the transform never
        /// moves by it, unlike a Unity body under simulation.
        /// </summary>
        public Vector3 velocity { get; set; }
        // A body of mass 1: an impulse changes the velocity at once, a force over this frame.
        public void AddForce(Vector3 force, ForceMode mode) => velocity += mode == ForceMode.Impulse ? force : force * Time.deltaTime;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public struct LayerMask
    {
        /// <summary>
        /// Only these six names resolve. Any other name gives -1 from NameToLayer and adds no bit
        /// in GetMask, while Unity resolves every layer named in the project's settings.
        /// </summary>
        private static readonly Dictionary<string, int> layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["character"] = 9, ["piece"] = 10, ["terrain"] = 11, ["character_net"] = 14, ["vehicle"] = 28,
        };
        public static int NameToLayer(string layerName) => layers.TryGetValue(layerName, out int layer) ? layer : -1;
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) if (layers.TryGetValue(n, out int layer)) mask |= 1 << layer;
            return mask;
        }
    }

    // Queries run over live, enabled colliders whose GameObject is active, on the layers of the mask.
    // Every collider is an axis-aligned box (Collider.bounds); a ray that starts inside a box does not hit it.
    public static class Physics
    {
        private static IEnumerable<Collider> Live(int layerMask)
        {
            foreach (Component c in EngineLoop.components)
                if (c is Collider col && col.state == 0 && col.enabled && col.go.activeInHierarchy
                    && (layerMask & (1 << col.go.layer)) != 0)
                    yield return col;
        }

        /// <summary>
        /// queryTriggerInteraction is ignored in every query here, since no collider is a trigger.
        /// The results come in collider creation order until the array is full.
        /// </summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (Collider col in Live(layerMask))
            {
                if (count == results.Length) break;
                if ((col.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) results[count++] = col;
            }
            return count;
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (Collider col in Live(layerMask))
                if (col.bounds.Enter(origin, dir, out float d) && d <= maxDistance)
                    hits.Add(new RaycastHit { collider = col, point = origin + dir * d, distance = d });
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>
        /// The hits arrive sorted nearest first, because Cast sorts them. Unity leaves the order of
        /// the results undefined.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask);
            int count = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, count);
            return count;
        }
    }

    // ---- PlayerPrefs: kept in a file ----

    public class PlayerPrefs
    {
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private static string filePath;

        // OWN: the file the keys live in. Setting it forgets the keys held and loads the file if it exists;
        // with no file set, Save keeps the keys in memory only.
        public static string FilePath
        {
            get => filePath;
            set
            {
                filePath = value;
                values.Clear();
                if (value == null || !File.Exists(value)) return;
                foreach (string line in File.ReadAllLines(value))
                {
                    string[] parts = line.Split('\t');
                    if (parts.Length != 3) continue;
                    string key = Unescape(parts[1]), text = Unescape(parts[2]);
                    values[key] = parts[0] == "i" ? int.Parse(text, CultureInfo.InvariantCulture)
                        : parts[0] == "f" ? float.Parse(text, CultureInfo.InvariantCulture) : (object)text;
                }
            }
        }

        public static void Save()
        {
            if (filePath == null) return;
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, object> kv in values)
            {
                string kind = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
                string text = kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                sb.Append(kind).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(text)).Append('\n');
            }
            string dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
            Directory.CreateDirectory(dir);
            File.WriteAllText(filePath, sb.ToString());
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }

        public static bool HasKey(string key) => values.ContainsKey(key);
        public static int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => values[key] = value;
        public static void SetFloat(string key, float value) => values[key] = value;
        public static void SetString(string key, string value) => values[key] = value;
    }

    // ---- Rendering, audio, particles, meshes, textures: plain holders, nothing is drawn ----

    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum RenderMode { ScreenSpaceOverlay }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3 }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private Shader() { }
        /// <summary>
        /// An unknown name still yields a shader: the first call for a name creates one and later
        /// calls return that same instance. Unity returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out Shader shader)) shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = new Vector2(1f, 1f);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            pixels = new Color32[width * height];
        }
        public TextureFormat format { get; }
        /// <summary>
        /// The array is taken at any length and replaces the pixels outright. Unity expects one
        /// colour per pixel of width by height.
        /// </summary>
        public void SetPixels(Color[] colors) => pixels = Array.ConvertAll(colors, c => (Color32)c);
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { } // nothing to upload
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Font : Object { }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// These arrays are stored and returned as they are, so writing into a returned array
        /// changes this mesh. Unity's getters return copies.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        /// <summary>
        /// Only RecalculateBounds changes this value. Unity also recalculates the bounds whenever
        /// triangles is assigned.
        /// </summary>
        public Bounds bounds { get; private set; }
        public void RecalculateNormals() { } // nothing is lit
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (Vector3 v in vertices)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public sealed class AudioClip : Object
    {
        private float[] data;
        private AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// The delay is ignored, and isPlaying turns true whenever a clip is set and then never
        /// goes false. In Unity it goes false once the clip has finished.
        /// </summary>
        public void PlayDelayed(float delay) => isPlaying = clip != null;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public sealed class Camera : Behaviour
    {
        // The first enabled camera on an active GameObject, or null when there is none.
        public static Camera main
        {
            // The GameObject's tag is never checked. Unity's Camera.main returns only an enabled
            // camera tagged MainCamera.
            get
            {
                foreach (Component c in EngineLoop.components)
                    if (c is Camera cam && cam.state == 0 && cam.enabled && cam.go.activeInHierarchy) return cam;
                return null;
            }
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class RenderSettings : Object
    {
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f);
    }

    public sealed class Resources
    {
        // The engine's built-in assets can't be had: a new, blank one with the asked-for name.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = path;
            return asset;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Returns and sets the shared material itself, so a change reaches every renderer that
        /// shares it. Unity's material getter first makes a copy for this renderer alone.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public class AnimationCurve
    {
        private float timeStart, valueStart, timeEnd, valueEnd;
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve { timeStart = timeStart, valueStart = valueStart, timeEnd = timeEnd, valueEnd = valueEnd };
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Cone = 4, Box = 5 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemRenderMode { Billboard }
    public enum ParticleSystemAnimationMode { Grid }
    public enum ParticleSystemAnimationTimeMode { Lifetime }
    public enum ParticleSystemAnimationType { WholeSheet }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    // The module structs write through to the system, as in the engine: `var m = ps.main; m.loop = false;` is kept.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [Serializable] internal sealed class MainData
        {
            internal bool loop = true, playOnAwake = true;
            internal int maxParticles = 1000;
            internal ParticleSystemSimulationSpace space;
            internal MinMaxGradient startColor = Color.white;
            internal MinMaxCurve gravity, startLifetime = 5f, startRotation, startSize = 1f, startSpeed = 5f;
        }
        [Serializable] internal sealed class Toggle { internal bool enabled; }
        [Serializable] internal sealed class EmissionData { internal bool enabled = true; internal MinMaxCurve rate = 10f; }
        [Serializable] internal sealed class ShapeData { internal bool enabled = true; internal Vector3 scale = Vector3.one; internal ParticleSystemShapeType type = ParticleSystemShapeType.Cone; }
        [Serializable] internal sealed class ColorData { internal bool enabled; internal MinMaxGradient color = Color.white; }
        [Serializable] internal sealed class RotationData { internal bool enabled; internal MinMaxCurve z; }
        [Serializable] internal sealed class VelocityData { internal bool enabled; internal ParticleSystemSimulationSpace space; internal MinMaxCurve x, z; }
        [Serializable] internal sealed class SheetData
        {
            internal bool enabled;
            internal ParticleSystemAnimationType animation;
            internal ParticleSystemAnimationMode mode;
            internal ParticleSystemAnimationTimeMode timeMode;
            internal int cycleCount = 1, tilesX = 1, tilesY = 1;
            internal MinMaxCurve startFrame, frameOverTime;
        }

        private MainData mainData = new MainData();
        private Toggle collisionData = new Toggle();
        private EmissionData emissionData = new EmissionData();
        private ShapeData shapeData = new ShapeData();
        private ColorData colorData = new ColorData();
        private RotationData rotationData = new RotationData();
        private VelocityData velocityData = new VelocityData();
        private SheetData sheetData = new SheetData();

        public MainModule main => new MainModule { d = mainData };
        public CollisionModule collision => new CollisionModule { d = collisionData };
        public EmissionModule emission => new EmissionModule { d = emissionData };
        public ShapeModule shape => new ShapeModule { d = shapeData };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { d = colorData };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { d = rotationData };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { d = velocityData };
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule { d = sheetData };

        /// <summary>
        /// Starts false and changes only through Play and Stop, whatever playOnAwake says. In Unity
        /// a system with playOnAwake set begins playing when it is created.
        /// </summary>
        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }
        public void Play() => isPlaying = true;
        /// <summary>
        /// withChildren is ignored, so child systems keep their state. Unity stops them too when it
        /// is true.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }
        public void Clear() => particleCount = 0;
        /// <summary>
        /// Particles are only counted: none moves or expires. particleCount grows with each Emit up
        /// to maxParticles and falls only through Stop with StopEmittingAndClear, or through Clear.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => particleCount = Math.Min(mainData.maxParticles, particleCount + count);

        public struct MinMaxCurve
        {
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public float constantMin { get; }
            public float constantMax { get; }
            public float constant => constantMax;
            public float curveMultiplier { get; }
            public AnimationCurve curve { get; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            public Color color { get; private set; }
            public Gradient gradient { get; private set; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
        }

        public struct MainModule
        {
            internal MainData d;
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.space; set => d.space = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public MinMaxCurve gravityModifier { get => d.gravity; set => d.gravity = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
        }

        public struct CollisionModule
        {
            internal Toggle d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
        }

        public struct EmissionModule
        {
            internal EmissionData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve rateOverTime { get => d.rate; set => d.rate = value; }
        }

        public struct ShapeModule
        {
            internal ShapeData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public Vector3 scale { get => d.scale; set => d.scale = value; }
            public ParticleSystemShapeType shapeType { get => d.type; set => d.type = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal ColorData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxGradient color { get => d.color; set => d.color = value; }
        }

        public struct RotationOverLifetimeModule
        {
            internal RotationData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            internal VelocityData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }

        public struct TextureSheetAnimationModule
        {
            internal SheetData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemAnimationType animation { get => d.animation; set => d.animation = value; }
            public ParticleSystemAnimationMode mode { get => d.mode; set => d.mode = value; }
            public ParticleSystemAnimationTimeMode timeMode { get => d.timeMode; set => d.timeMode = value; }
            public int cycleCount { get => d.cycleCount; set => d.cycleCount = value; }
            public int numTilesX { get => d.tilesX; set => d.tilesX = value; }
            public int numTilesY { get => d.tilesY; set => d.tilesY = value; }
            public MinMaxCurve startFrame { get => d.startFrame; set => d.startFrame = value; }
            public MinMaxCurve frameOverTime { get => d.frameOverTime; set => d.frameOverTime = value; }
        }
    }
}
