// Stand-in for the Unity engine (UnityEngine), which can't be had here: objects, components and a flat
// 2D layout, just enough for the mod to run. AddComponent and Instantiate call Awake, Destroy calls OnDestroy,
// and the host runs a frame with MonoBehaviour.Frame(), which calls Update, then OnGUI.
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool m_dead;
        public static implicit operator bool(Object o) => o != null && !o.m_dead;

        /// <summary>
        /// Destroys at once, calling OnDestroy right away and marking children and components dead,
        /// whereas Unity defers destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(GameObject go)
        {
            if (!go) return;
            go.m_dead = true;
            foreach (Transform child in go.transform.m_children.ToArray()) Destroy(child.gameObject);
            foreach (Component c in go.m_components)
            {
                if (c is MonoBehaviour m && MonoBehaviour.s_all.Remove(m)) m.Call("OnDestroy");
                c.m_dead = true;
            }
            go.transform.SetParent(null);
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject go = Copy(original, null);
            go.transform.position = position;
            go.transform.localRotation = rotation;
            return go;
        }

        public static GameObject Instantiate(GameObject original, Transform parent) => Copy(original, parent);

        /// <summary>
        /// Components are shallow MemberwiseClone copies, so their fields still reference the
        /// original's objects and lists; Unity's Instantiate copies serialized fields and remaps
        /// references inside the cloned hierarchy to the clones.
        /// </summary>
        static GameObject Copy(GameObject original, Transform parent)
        {
            var go = (GameObject)original.MemberwiseClone();
            go.m_components = new List<Component>();
            foreach (Component c in original.m_components)
            {
                var copy = (Component)c.MemberwiseClone();
                copy.gameObject = go;
                go.m_components.Add(copy);
            }
            go.transform.m_children = new List<Transform>();
            go.transform.m_parent = null;
            go.transform.SetParent(parent);
            foreach (Transform child in original.transform.m_children) Copy(child.gameObject, go.transform);
            foreach (Component c in go.m_components) c.Added();
            return go;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        bool m_active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components) if (t != typeof(RectTransform)) AddComponent(t);
        }

        public Transform transform => (Transform)m_components[0];
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag; Unity also calls OnEnable or OnDisable on the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            m_components.Add(c);
            c.Added();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        IEnumerable<GameObject> Tree(bool includeInactive) =>
            includeInactive || activeInHierarchy ? transform.m_children.SelectMany(c => c.gameObject.Tree(includeInactive)).Prepend(this) : Enumerable.Empty<GameObject>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.m_components.OfType<T>()).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal virtual void Added() { }
        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class MonoBehaviour : Component
    {
        public static readonly List<MonoBehaviour> s_all = new List<MonoBehaviour>();
        internal override void Added() { s_all.Add(this); Call("Awake"); }

        /// <summary>One frame of the game loop: Update, then OnGUI, on every live, active behaviour.</summary>
        public static void Frame()
        {
            // Start, FixedUpdate and LateUpdate are never called here, unlike in Unity's game
            // loop.
            foreach (string method in new[] { "Update", "OnGUI" })
                foreach (MonoBehaviour m in s_all.ToArray()) if (m && m.gameObject.activeInHierarchy) m.Call(method);
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        public Quaternion localRotation = Quaternion.identity;
        public virtual Vector3 position { get; set; }
        public Transform parent => m_parent;

        /// <summary>
        /// worldPositionStays is ignored here; in Unity, true keeps the world position by adjusting
        /// local values.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
        }
        /// <summary>
        /// Matches a direct child's name only; Unity's Find also accepts a slash-separated path to
        /// deeper descendants.
        /// </summary>
        public Transform Find(string n) => m_children.Find(c => c.gameObject.name == n);
        public bool IsChildOf(Transform t) => this == t || (m_parent != null && m_parent.IsChildOf(t));
        public void SetAsLastSibling() { Transform p = m_parent; SetParent(p); }
        /// <summary>
        /// Adds the offset to the position only, ignoring rotation and scale, which Unity's
        /// TransformPoint applies.
        /// </summary>
        public Vector3 TransformPoint(Vector3 local) => position + local;
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f), anchoredPosition, sizeDelta = new Vector2(100, 100);

        // A root RectTransform lays out in the screen; world points are screen pixels.
        Rect Outer => parent is RectTransform p ? p.rect : new Rect(0, 0, Screen.width, Screen.height);
        Vector3 Origin => parent is RectTransform p ? p.position : Vector3.zero;
        Vector2 Anchor
        {
            get
            {
                Rect o = Outer;
                return new Vector2(o.xMin + (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) * o.width, o.yMin + (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) * o.height);
            }
        }
        public Rect rect
        {
            get
            {
                Rect o = Outer;
                float w = sizeDelta.x + (anchorMax.x - anchorMin.x) * o.width, h = sizeDelta.y + (anchorMax.y - anchorMin.y) * o.height;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
        public override Vector3 position { get => Origin + (Vector3)(Anchor + anchoredPosition); set => anchoredPosition = (Vector2)(value - Origin) - Anchor; }
        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1 - pivot.x), sizeDelta.y * (1 - pivot.y));
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y); }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal) sizeDelta.x = size - Outer.width * (anchorMax.x - anchorMin.x);
            else sizeDelta.y = size - Outer.height * (anchorMax.y - anchorMin.y);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector3 p = position;
            corners[0] = p + new Vector3(r.xMin, r.yMin, 0); corners[1] = p + new Vector3(r.xMin, r.yMax, 0);
            corners[2] = p + new Vector3(r.xMax, r.yMax, 0); corners[3] = p + new Vector3(r.xMax, r.yMin, 0);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.x * f, a.y * f);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static float Distance(Vector2 a, Vector2 b) => ((Vector3)(a - b)).magnitude;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 right => new Vector3(1, 0, 0);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 0 ? this * (1 / magnitude) : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    }

    public struct Quaternion
    {
        public Vector3 eulerAngles;
        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
    }

    public static class Mathf
    {
        public const float Rad2Deg = 180f / MathF.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    }

    public static class Time
    {
        /// <summary>The host moves this clock on.</summary>
        public static float unscaledTime;
    }

    public static class Random
    {
        static System.Random random = new System.Random();
        /// <summary>
        /// Lies in [0, 1) here, since NextDouble never returns 1; Unity's Random.value can return
        /// both 0 and 1.
        /// </summary>
        public static float value => (float)random.NextDouble();
        public static void InitState(int seed) => random = new System.Random(seed);
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; }
    }

    public static class GUI
    {
        /// <summary>
        /// Only logs the text to the console; Unity draws a box on screen.
        /// </summary>
        public static void Box(Rect position, string text) => Console.WriteLine("[GUI] " + text);
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Camera : Component { }
    public class Canvas : Component
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        // An overlay canvas fills the screen.
        internal override void Added() { var r = (RectTransform)transform; r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.sizeDelta = Vector2.zero; }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 world) => world;
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screen, Camera cam, out Vector3 world) { world = screen; return true; }
    }

    public class Sprite : Object { }
}
