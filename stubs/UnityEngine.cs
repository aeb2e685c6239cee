// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): objects, components, life cycle, frame loop and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Object, GameObject and Component keep a static list of live GameObjects and run the
    /// component life cycle in Refresh. Awake is sent once, when a behaviour first becomes active
    /// in the hierarchy, and OnEnable or OnDisable whenever its on state flips; Refresh then
    /// recurses into every child. Messages go through MonoBehaviour.Send, which finds a
    /// parameterless method by reflection, caches it per type and logs exceptions. Engine.Frame
    /// advances Time and drives Update and InvokeRepeating. Instantiate copies the object tree and
    /// maps each source component to its clone, then copies fields so that references inside the
    /// tree point at the copies before Refresh wakes them.
    /// </summary>
    public class Object
    {
        internal bool m_destroyed;
        private string m_name = "";

        public virtual string name { get => m_name; set => m_name = value; }

        public static implicit operator bool(Object o) => o is not null && !o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool deadA = !a, deadB = !b;
            return deadA || deadB ? deadA && deadB : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>
        /// Destruction happens at once in this stub, while Unity's Destroy waits until the end of
        /// the current frame.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject go) go.Kill();
            else if (o is Component c) c.Kill();
            else o.m_destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.s_all.Where(g => g.activeInHierarchy).SelectMany(g => g.m_components.OfType<T>()).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null, Quaternion.identity);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null, Quaternion.identity);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, position, rotation);

        private static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(source, map);
            foreach (KeyValuePair<object, object> pair in map.ToList())
            {
                if (pair.Key is Component from && from is not Transform) CopyFields(from, pair.Value, map);
            }
            copy.name = source.name + "(Clone)";
            if (parent) copy.transform.SetParent(parent, false);
            if (position.HasValue)
            {
                copy.transform.position = position.Value;
                copy.transform.rotation = rotation;
            }
            copy.Refresh();
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.m_active = source.m_active;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.m_localPosition = source.transform.m_localPosition;
            copy.transform.m_localRotation = source.transform.m_localRotation;
            copy.transform.m_localScale = source.transform.m_localScale;
            foreach (Component component in source.m_components)
            {
                if (component is Transform) continue;
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.m_gameObject = copy;
                copy.m_components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in source.transform.m_children)
            {
                Transform childCopy = CopyTree(child.gameObject, map).transform;
                childCopy.m_parent = copy.transform;
                copy.transform.m_children.Add(childCopy);
            }
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                // This copies every instance field, private ones included, for value types,
                // strings and object references, whereas Unity's Instantiate copies only
                // serialized fields and leaves the rest at the values a new instance starts with.
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (CopyValue(field.GetValue(from), map, out object value)) field.SetValue(to, value);
                }
            }
            if (from is Behaviour behaviour) ((Behaviour)to).m_enabled = behaviour.m_enabled;
        }

        /// <summary>False for values the engine does not serialize: the copy keeps its own.</summary>
        private static bool CopyValue(object value, Dictionary<object, object> map, out object result)
        {
            result = value;
            if (value == null || value is string) return true;
            if (value is Object o)
            {
                result = map.TryGetValue(o, out object mapped) ? mapped : o;
                return true;
            }
            Type type = value.GetType();
            if (type.IsValueType) return true;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    CopyValue(array.GetValue(i), map, out object element);
                    copy.SetValue(element, i);
                }
                result = copy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    CopyValue(item, map, out object element);
                    list.Add(element);
                }
                result = list;
                return true;
            }
            if (!type.IsDefined(typeof(SerializableAttribute), false) || value is Delegate || (type.Namespace ?? "").StartsWith("System")) return false;
            if (map.TryGetValue(value, out object done))
            {
                result = done;
                return true;
            }
            object deep = RuntimeHelpers.GetUninitializedObject(type);
            map[value] = deep;
            for (Type t = type; t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    CopyValue(field.GetValue(value), map, out object fieldValue);
                    field.SetValue(deep, fieldValue);
                }
            }
            result = deep;
            return true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new();
        internal readonly List<Component> m_components = new();
        internal bool m_active = true;
        private readonly Transform m_transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            s_all.Add(this);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (!m_transform.m_parent || m_transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            m_active = value;
            Refresh();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            Refresh();
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            // This walks inactive GameObjects too, while Unity's GetComponentInParent by default
            // skips components on inactive objects.
            for (Transform t = m_transform; t; t = t.m_parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.m_components.OfType<T>());
            foreach (Transform child in go.m_transform.m_children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }

        internal void Refresh()
        {
            bool active = activeInHierarchy;
            foreach (MonoBehaviour behaviour in m_components.OfType<MonoBehaviour>().ToArray())
            {
                if (!behaviour || !this) return;
                if (active && !behaviour.m_awake)
                {
                    behaviour.m_awake = true;
                    Engine.s_behaviours.Add(behaviour);
                    behaviour.Send("Awake");
                }
                bool on = active && behaviour.m_enabled && behaviour.m_awake && behaviour;
                if (on != behaviour.m_on)
                {
                    behaviour.m_on = on;
                    behaviour.Send(on ? "OnEnable" : "OnDisable");
                }
            }
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                if (child) child.gameObject.Refresh();
            }
        }

        internal void Kill()
        {
            if (!this) return;
            foreach (Transform child in m_transform.m_children.ToArray()) child.gameObject.Kill();
            foreach (Component component in m_components.ToArray()) component.Kill();
            m_transform.m_parent?.m_children.Remove(m_transform);
            m_transform.m_destroyed = true;
            m_destroyed = true;
            s_all.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        /// <summary>
        /// A destroyed component throws InvalidOperationException here, whereas Unity throws
        /// MissingReferenceException.
        /// </summary>
        public GameObject gameObject => this ? m_gameObject : throw new InvalidOperationException($"The {GetType().Name} has been destroyed");
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();

        internal void Kill()
        {
            // Destroying a Transform is silently ignored in this stub, while Unity refuses it and
            // logs an error.
            if (this is Transform || !this) return;
            if (this is MonoBehaviour behaviour)
            {
                if (behaviour.m_on) behaviour.Send("OnDisable");
                if (behaviour.m_awake) behaviour.Send("OnDestroy");
                Engine.s_behaviours.Remove(behaviour);
            }
            m_gameObject.m_components.Remove(this);
            m_destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                m_gameObject?.Refresh();
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new();
        internal bool m_awake;
        internal bool m_on;

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Engine.s_invokes.Add(new Engine.Invocation { m_target = this, m_method = methodName, m_next = Time.time + time, m_rate = repeatRate });

        internal void Send(string method)
        {
            Type type = GetType();
            if (!s_methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; info == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_methods[(type, method)] = info;
            }
            try
            {
                info?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine($"[Exception] {GetType().Name}.{method}: {e.InnerException}");
            }
        }
    }

    public static class Engine
    {
        internal sealed class Invocation
        {
            public MonoBehaviour m_target;
            public string m_method;
            public float m_next;
            public float m_rate;
        }

        internal static readonly List<MonoBehaviour> s_behaviours = new();
        internal static readonly List<Invocation> s_invokes = new();

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (MonoBehaviour behaviour in s_behaviours.ToArray())
            {
                // Only Update is sent each frame; Start, LateUpdate and FixedUpdate are never
                // called in this stub, unlike Unity.
                if (behaviour && behaviour.m_on) behaviour.Send("Update");
            }
            foreach (Invocation invoke in s_invokes.ToArray())
            {
                if (!invoke.m_target)
                {
                    s_invokes.Remove(invoke);
                }
                else if (Time.time >= invoke.m_next && invoke.m_target.gameObject.activeInHierarchy)
                {
                    invoke.m_next += invoke.m_rate;
                    invoke.m_target.Send(invoke.m_method);
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public class Transform : Component
    {
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new();

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        /// <summary>
        /// rotation returns the local rotation and ignores the parent, and position below adds only
        /// parent positions without parent rotation or scale, unlike Unity's full transform chain.
        /// </summary>
        public Quaternion rotation { get => m_localRotation; set => m_localRotation = value; }
        /// <summary>
        /// forward is always world +z here, whatever the rotation, unlike Unity.
        /// </summary>
        public Vector3 forward => Vector3.forward;

        public Vector3 position
        {
            get => m_parent ? m_parent.position + m_localPosition : m_localPosition;
            set => m_localPosition = m_parent ? value - m_parent.position : value;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            // Only the world position is kept, while Unity's SetParent also keeps world rotation
            // and scale.
            if (worldPositionStays) position = world;
            gameObject.Refresh();
        }

        public void SetAsLastSibling()
        {
            if (!m_parent) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }

        /// <summary>
        /// This only subtracts the world position, while Unity also undoes rotation and scale.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            get => new Vector2(m_localPosition.x, m_localPosition.y) - AnchorPoint;
            set => m_localPosition = new Vector3(value.x + AnchorPoint.x, value.y + AnchorPoint.y, m_localPosition.z);
        }

        private Vector2 AnchorPoint
        {
            get
            {
                if (m_parent is not RectTransform parent) return Vector2.zero;
                Rect outer = parent.rect;
                Vector2 at = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return new Vector2(outer.xMin + (outer.width * at.x), outer.yMin + (outer.height * at.y));
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (m_parent is RectTransform parent)
                {
                    Rect outer = parent.rect;
                    size += Vector2.Scale(anchorMax - anchorMin, new Vector2(outer.width, outer.height));
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>
        /// The corners ignore rotation and scale, while Unity's GetWorldCorners applies the full
        /// transform.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector3 p = position;
            corners[0] = p + new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = p + new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = p + new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = p + new Vector3(r.xMax, r.yMin, 0f);
        }
    }

    [Serializable]
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float f) => new(a.x * f, a.y * f);
    }

    [Serializable]
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
    }

    [Serializable]
    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    [Serializable]
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0f, 0f, 0f, 1f);
    }

    [Serializable]
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new(0f, 0f, 0f);
        public static Color white => new(1f, 1f, 1f);
        public static Color operator *(Color c, float f) => new(c.r * f, c.g * f, c.b * f, c.a * f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new(x + width / 2f, y + height / 2f);
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
    }

    public static class Random
    {
        private static readonly System.Random s_random = new();
        /// <summary>
        /// NextDouble never reaches 1, so max is never returned, while Unity's float Range includes
        /// max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)s_random.NextDouble() * (max - min);
        public static int Range(int min, int max) => s_random.Next(min, max);
    }

    public enum KeyCode { None, LeftShift, RightShift, LeftControl, RightControl, E }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
    public enum HorizontalWrapMode { Wrap, Overflow }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new() { name = "white" };
    }

    public sealed class Sprite : Object { }

    public sealed class Shader : Object
    {
        internal readonly List<(string Name, ShaderPropertyType Type)> m_properties;

        internal Shader(string name, params (string, ShaderPropertyType)[] properties)
        {
            this.name = name;
            m_properties = properties.ToList();
        }

        public int GetPropertyCount() => m_properties.Count;
        public string GetPropertyName(int index) => m_properties[index].Name;
        public ShaderPropertyType GetPropertyType(int index) => m_properties[index].Type;
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, object> m_values = new();
        internal readonly HashSet<string> m_keywords = new();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            m_values = new Dictionary<string, object>(source.m_values);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        public Shader shader { get; set; }
        public bool HasProperty(string property) => shader && shader.m_properties.Any(p => p.Name == property);
        public void SetColor(string property, Color value) => m_values[property] = value;
        public void SetFloat(string property, float value) => m_values[property] = value;
        public void SetInt(string property, int value) => m_values[property] = value;
        public void SetTexture(string property, Texture value) => m_values[property] = value;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = Array.Empty<Vector3>();
        private Vector3[] m_normals = Array.Empty<Vector3>();
        private Vector2[] m_uv = Array.Empty<Vector2>();
        private Vector4[] m_tangents = Array.Empty<Vector4>();
        private readonly List<int[]> m_submeshes = new();

        /// <summary>
        /// indexFormat is only stored; the vertex count is never limited by it, unlike Unity's
        /// 16-bit index default.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; private set; }
        public int vertexCount => m_vertices.Length;
        public Vector3[] vertices => m_vertices;
        public Vector3[] normals => m_normals;
        public Vector2[] uv => m_uv;
        public Vector4[] tangents => m_tangents;

        public int subMeshCount
        {
            get => m_submeshes.Count;
            set
            {
                while (m_submeshes.Count < value) m_submeshes.Add(Array.Empty<int>());
                m_submeshes.RemoveRange(value, m_submeshes.Count - value);
            }
        }

        public void SetVertices(List<Vector3> vertices) => m_vertices = vertices.ToArray();
        public void SetNormals(List<Vector3> normals) => m_normals = normals.ToArray();
        /// <summary>
        /// The channel is ignored and every call replaces the single uv set, while Unity keeps
        /// separate UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => m_uv = uvs.ToArray();
        /// <summary>
        /// There is no index range check and no bounds update here, while Unity's SetTriangles
        /// checks indices and by default recalculates bounds.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => m_submeshes[submesh] = triangles.ToArray();
        public int[] GetTriangles(int submesh) => m_submeshes[submesh];

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) return;
            Vector3 min = m_vertices.Aggregate(Vector3.Min), max = m_vertices.Aggregate(Vector3.Max);
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var sums = new Vector3[m_vertices.Length];
            foreach (int[] t in m_submeshes)
            {
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(m_vertices[t[i + 1]] - m_vertices[t[i]], m_vertices[t[i + 2]] - m_vertices[t[i]]);
                    sums[t[i]] += face;
                    sums[t[i + 1]] += face;
                    sums[t[i + 2]] += face;
                }
            }
            m_normals = sums.Select(n => n.normalized).ToArray();
        }

        public void RecalculateTangents()
        {
            var sums = new Vector3[m_vertices.Length];
            foreach (int[] t in m_uv.Length == m_vertices.Length ? m_submeshes : new List<int[]>())
            {
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 e1 = m_vertices[t[i + 1]] - m_vertices[t[i]], e2 = m_vertices[t[i + 2]] - m_vertices[t[i]];
                    Vector2 d1 = m_uv[t[i + 1]] - m_uv[t[i]], d2 = m_uv[t[i + 2]] - m_uv[t[i]];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Math.Abs(det) < 1e-8f) continue;
                    Vector3 tangent = (e1 * d2.y - e2 * d1.y) * (1f / det);
                    for (int k = 0; k < 3; k++) sums[t[i + k]] += tangent;
                }
            }
            // w is always 1 here, whereas Unity stores the tangent handedness as +1 or -1 in w.
            m_tangents = sums.Select(s => { Vector3 n = s.normalized; return new Vector4(n.x, n.y, n.z, 1f); }).ToArray();
        }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class ParticleSystem : Component { }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}
