// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering, UnityEngine.Events,
// UnityEngine.SceneManagement): the members that the plug-in and the stand-in game call, doing the
// plain thing the engine does. Nothing is drawn and nothing moves by itself; the host drives the
// frames through SendMessage and sets the clock.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>The base of everything the engine owns. A destroyed object compares equal to null.</summary>
    public class Object
    {
        private bool _destroyed;
        private float _destroyAt = float.PositiveInfinity;

        public virtual string name { get; set; } = "";

        internal virtual bool Alive { get { return !_destroyed && Time.unscaledTime < _destroyAt; } }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || !a.Alive;
            bool bNull = (object)b == null || !b.Alive;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return base.Equals(other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>
        /// Destroys at once, or, with a delay, lets the object compare equal to null once the
        /// clock has passed it.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if ((object)obj == null || obj._destroyed) return;
            // A delayed destroy here only hides the object from null checks: OnDestroy never runs
            // and the object stays in the live list. Unity destroys it fully once the delay ends.
            if (t > 0f) { obj._destroyAt = Time.unscaledTime + t; return; }
            // Destruction happens at once here, OnDestroy included, whereas Unity defers it until
            // after the current frame's update loop.
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) { c.Call("OnDestroy"); c._destroyed = true; c.gameObject.Remove(c); }
            else obj._destroyed = true;
        }

        internal void MarkDestroyed() { _destroyed = true; }

        /// <summary>
        /// This body is empty because the host runs one scene. In Unity, it marks the object to
        /// survive scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// An active copy in the scene of the object's own components, field by field; children
        /// are not copied. The copy wakes like any new object.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name + "(Clone)");
            // The rotation argument is ignored, since these transforms carry no rotation.
            copy.transform.position = position;
            copy.layer = original.layer;
            foreach (Component c in original.Components)
            {
                if (c is Transform) continue;
                // This is a shallow copy: fields that point at the original's components still
                // point there. Unity remaps references within the copied object to the clone.
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = copy;
                clone.Awoken = false;
                copy.Attach(clone);
            }
            return copy;
        }

        /// <summary>Runs a method by name, private ones too, as the engine runs Awake or Update.</summary>
        internal void Call(string method)
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every object not yet destroyed, for the engine's own searches.</summary>
        internal static readonly List<GameObject> Live = new List<GameObject>();

        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.Exists(components, t => typeof(RectTransform).IsAssignableFrom(t));
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            Live.Add(this);
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            }
        }

        public Transform transform { get; }
        public int layer;
        public Scene scene { get { return new Scene(true); } }
        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy
        {
            get { return _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>Awake runs for the components that have not woken, once the object is active.</summary>
        public void SetActive(bool value)
        {
            // Only Awake is ever run by this stub. Unity also runs OnEnable and OnDisable when
            // activation changes, and Start before the first Update.
            _active = value;
            if (activeInHierarchy) WakeAll();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Attach(c);
            return c;
        }

        internal void Attach(Component c)
        {
            Components.Add(c);
            if (activeInHierarchy) Wake(c);
        }

        internal void Remove(Component c) { Components.Remove(c); }

        private void WakeAll()
        {
            foreach (Component c in Components.ToArray()) Wake(c);
            foreach (Transform child in transform.Children.ToArray())
            {
                if (child.gameObject.activeSelf) child.gameObject.WakeAll();
            }
        }

        private static void Wake(Component c)
        {
            if (c.Awoken) return;
            c.Awoken = true;
            c.Call("Awake");
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components) if (c is T found && c.Alive) return found;
            return default;
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T found = GetComponent<T>();
            if (found != null) return found;
            foreach (Transform child in transform.Children)
            {
                found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>Calls the named method on each component that has one; the others are skipped.</summary>
        public void SendMessage(string methodName)
        {
            // A message that no component handles is skipped silently here, while Unity's
            // SendMessage logs an error by default when there is no receiver.
            foreach (Component c in Components.ToArray()) if (c.Alive) c.Call(methodName);
        }

        internal void DestroyNow()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            SendMessage("OnDestroy");
            foreach (Component c in Components) c.MarkDestroyed();
            MarkDestroyed();
            transform.SetParent(null, false);
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        internal bool Awoken;

        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        internal override bool Alive { get { return base.Alive && (object)gameObject != null && gameObject != null; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive = false) { return gameObject.GetComponentInParent<T>(includeInactive); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
    }

    public class MonoBehaviour : Component { }

    /// <summary>Positions add up through the parents; there is no rotation or scale.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition;

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.position + localPosition; }
            set { localPosition = _parent == null ? value : value - _parent.position; }
        }

        public Transform parent { get { return _parent; } set { SetParent(value, true); } }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            if (_parent != null) _parent.Children.Remove(this);
            _parent = parent;
            if (parent != null) parent.Children.Add(this);
            if (worldPositionStays) position = world;
        }

        public void SetAsLastSibling()
        {
            // Root objects are left in place here; Unity also reorders root objects within the
            // scene.
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition, offsetMin, offsetMax;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public override string ToString() { return "(" + x.ToString("F1") + ", " + y.ToString("F1") + ", " + z.ToString("F1") + ")"; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity { get { return new Quaternion { w = 1f }; } }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min { get { return center - size * 0.5f; } }
        public Vector3 max { get { return center + size * 0.5f; } }
    }

    /// <summary>A box around its transform's position.</summary>
    public class Collider : Component
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);
        public bool isTrigger;
        public Bounds bounds { get { return new Bounds(transform.position + center, size); } }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        /// <summary>The nearest collider on the masked layers whose bounds the segment meets.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            float best = float.PositiveInfinity;
            Vector3 d = end - start;
            foreach (GameObject go in GameObject.Live)
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Component c in go.Components)
                {
                    if (!(c is Collider col) || !col.Alive) continue;
                    if (col.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                    float t = Enter(start, d, col.bounds);
                    if (t < best)
                    {
                        best = t;
                        hitInfo = new RaycastHit { collider = col, point = start + d * t, distance = d.magnitude * t };
                    }
                }
            }
            return best <= 1f;
        }

        // Where along start + d * t (t in 0..1) the segment enters the box, by slabs; infinity if never.
        private static float Enter(Vector3 s, Vector3 d, Bounds b)
        {
            float lo = 0f, hi = 1f;
            float[] o = { s.x, s.y, s.z }, v = { d.x, d.y, d.z };
            float[] min = { b.min.x, b.min.y, b.min.z }, max = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(v[i]) < 1e-9f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return float.PositiveInfinity;
                    continue;
                }
                float t1 = (min[i] - o[i]) / v[i], t2 = (max[i] - o[i]) / v[i];
                lo = Math.Max(lo, Math.Min(t1, t2));
                hi = Math.Min(hi, Math.Max(t1, t2));
                if (lo > hi) return float.PositiveInfinity;
            }
            // A segment that starts inside a box hits it at t = 0 here, whereas Unity's physics
            // queries don't detect colliders that contain their origin.
            return lo;
        }
    }

    public static class LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "character", "piece",
            "terrain", "static_solid", "Default_small", "vehicle",
        };

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int i = Array.IndexOf(Names, n);
                if (i >= 0) mask |= 1 << i;
            }
            return mask;
        }
    }

    public enum KeyCode { None, Tab, Return, Escape, E, LeftShift, RightShift, LeftAlt }

    /// <summary>Set by the host: the engine's clock only moves when the host moves it.</summary>
    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static int frameCount { get; set; }
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones too.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            // Only objects in the live scene list are searched, so a Sprite, Material or font
            // asset never shows up here, unlike Unity.
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (!go.Alive) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.Components) if (c is T t && c.Alive) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public sealed class Canvas : MonoBehaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;

        /// <summary>The outermost canvas above this one, or this one.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.gameObject.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Sprite : Object { }
    public sealed class Material : Object { }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Direct3D11, Vulkan }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Every object here lives in the one scene that the host runs; there are no asset bundles.</summary>
    public struct Scene
    {
        private readonly bool _valid;
        public Scene(bool valid) { _valid = valid; }
        public bool IsValid() { return _valid; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { _calls.Add(call); }
        public void Invoke() { foreach (UnityAction call in _calls.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { _calls.Add(call); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in _calls.ToArray()) call(arg0); }
    }
}
