// Stand-in for the Unity engine (UnityEngine), not the engine: objects, components, a transform
// hierarchy and the MonoBehaviour messages Awake, Update and OnDestroy. No rendering, layout or
// physics. The host runs frames with EngineHost.RunFrame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> s_live = new List<Object>();
        private bool m_destroyed;

        public Object() { s_live.Add(this); }

        /// <summary>
        /// Each object keeps a name of its own here, so a component's name stays null unless it is
        /// set on the component itself; in Unity a component's name is its GameObject's name.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Destruction happens at once here: children, components and OnDestroy are torn down
        /// before Destroy returns, and the object compares equal to null right away. Unity only
        /// marks the object and destroys it after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
                obj.Teardown();
        }

        // The stand-in has a single scene that is never unloaded, so every object already survives.
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void Teardown()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        internal static T[] Live<T>() => s_live.OfType<T>().ToArray();

        private static bool IsNull(Object obj) => obj is null || obj.m_destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object obj && this == obj;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components.Where(t => t != typeof(RectTransform)))
                AddComponent(type);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            m_active = value;
            // Awake of components added while the object was inactive runs once it becomes active.
            if (activeInHierarchy)
                foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>())
                    behaviour.AwakeOnce();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Canvas) && !(transform is RectTransform))
                UseRectTransform();
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy)
                behaviour.AwakeOnce();
            return component;
        }

        // A Canvas needs a RectTransform; the plain Transform is replaced in the hierarchy.
        private void UseRectTransform()
        {
            Transform old = transform;
            transform = new RectTransform { gameObject = this };
            m_components[m_components.IndexOf(old)] = transform;
            transform.SetParent(old.parent);
            foreach (Transform child in old.m_children.ToArray())
                child.SetParent(transform);
            Destroy(old);
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// This stub looks at every object up the parent chain, active or not, while Unity by
        /// default passes over components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            found.AddRange(go.m_components.OfType<T>());
            foreach (Transform child in go.transform.m_children.ToArray())
                Collect(child.gameObject, includeInactive, found);
        }

        internal override void Teardown()
        {
            foreach (Transform child in transform.m_children.ToArray())
                child.gameObject.Teardown();
            foreach (Component component in m_components.ToArray())
                component.Teardown();
            base.Teardown();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void Teardown()
        {
            if (this is MonoBehaviour behaviour && behaviour.m_awoken)
                behaviour.Send("OnDestroy");
            gameObject.m_components.Remove(this);
            base.Teardown();
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Transform parent => m_parent;

        /// <summary>
        /// worldPositionStays is ignored because the stub keeps no positions; Unity uses it to
        /// decide whether the local position is changed so the world position is kept.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        /// <summary>
        /// On an object with no parent this stub throws a NullReferenceException, where Unity moves
        /// the root object to the top of the scene's root list.
        /// </summary>
        public void SetAsFirstSibling()
        {
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(0, this);
        }

        internal override void Teardown()
        {
            SetParent(null);
            base.Teardown();
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        // Corners relative to the anchors; setting one moves that edge and keeps the other.
        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set => MoveEdges(value - offsetMin, Vector2.zero);
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set => MoveEdges(Vector2.zero, value - offsetMax);
        }

        private void MoveEdges(Vector2 min, Vector2 max)
        {
            sizeDelta += max - min;
            anchoredPosition += new Vector2(min.x * (1f - pivot.x) + max.x * pivot.x, min.y * (1f - pivot.y) + max.y * pivot.y);
        }

        // A root canvas covers the screen; any other rect follows its parent's rect and its anchors.
        public Rect rect
        {
            get
            {
                Canvas canvas = GetComponent<Canvas>();
                Vector2 size = sizeDelta;
                if (canvas != null && canvas.rootCanvas == canvas)
                    size = new Vector2(Screen.width, Screen.height) / canvas.scaleFactor;
                else if (parent is RectTransform parentRect)
                {
                    Vector2 parentSize = parentRect.rect.size;
                    size += new Vector2(parentSize.x * (anchorMax.x - anchorMin.x), parentSize.y * (anchorMax.y - anchorMin.y));
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;

        internal void AwakeOnce()
        {
            if (m_awoken)
                return;
            m_awoken = true;
            Send("Awake");
        }

        // Unity calls its messages by name, whatever their access.
        internal void Send(string message)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                    continue;
                try { method.Invoke(this, null); }
                catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
                return;
            }
        }
    }

    // Stand-in only: the host's way to run one frame.
    public static class EngineHost
    {
        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in Object.Live<MonoBehaviour>())
                if (behaviour != null && behaviour.m_awoken && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    behaviour.Send("Update");
        }
    }

    public static class Screen
    {
        // Set by the host.
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>();
    }

    public sealed class Sprite : Object { }
    public sealed class Material : Object { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public float scaleFactor { get; set; } = 1f;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    root = t.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
        public bool interactable = true;
    }

    public enum TextAnchor { UpperLeft }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
    }

    public struct Vector2i
    {
        public int x, y;
        public Vector2i(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => new Vector4(0f, 0f, 0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new Vector2(width, height);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        /// <summary>
        /// With no values, LINQ's Min throws an InvalidOperationException, while Unity's Mathf.Min
        /// returns 0 for an empty array.
        /// </summary>
        public static float Min(params float[] values) => values.Min();
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
        public static float Log(float f, float p) => (float)Math.Log(f, p);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        private UnityAction<T0> m_listeners;
        public void AddListener(UnityAction<T0> call) => m_listeners += call;
        public void Invoke(T0 arg0) => m_listeners?.Invoke(arg0);
    }
}
