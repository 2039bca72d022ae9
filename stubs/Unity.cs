// Stand-in for the Unity engine as the plug-in sees it inside the game: UnityEngine, TextMeshPro,
// Localization, and the IL2CPP interop layer (Il2CppInterop, Il2CppSystem). It is not Unity: a plain
// scene of game objects that Engine.Step runs frame by frame (Update, then OnGUI), with only the
// members the plug-in calls. Nothing is drawn; the text on screen is kept for Engine.ScreenText.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static long lastPointer;
        internal bool destroyed;
        /// <summary>The native object's address; here a number unique to each object.</summary>
        public nint Pointer { get; private set; } = NewPointer();
        /// <summary>Wrappers are never collected in the stand-in; Destroy is what makes an object count as null.</summary>
        public bool WasCollected => false;
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public T TryCast<T>() where T : Object => this as T;
        private static nint NewPointer() => (nint)System.Threading.Interlocked.Increment(ref lastPointer);

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T FindObjectOfType<T>() where T : Object => Engine.Live<T>(false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Live<T>(false).ToArray();
        /// <summary>
        /// Unity accepts only root GameObjects here and warns otherwise; this stub marks any object
        /// it is given, child or not.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) => ((o as Component)?.gameObject ?? (GameObject)o).persistent = true;

        /// <summary>
        /// Unity destroys at the end of the current frame; here the object counts as null and
        /// leaves the scene at once.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            o.destroyed = true;
            if (o is GameObject go)
            {
                foreach (var c in go.components) c.destroyed = true;
                foreach (var child in go.transform.children.ToList()) Destroy(child.gameObject);
                go.transform.parent = null;
                Engine.objects.Remove(go);
            }
            else if (o is Component c) c.gameObject.components.Remove(c);
        }

        /// <summary>A copy of the object with its components and children, under the given parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent) => Clone(original, parent, original.name + "(Clone)");

        private static GameObject Clone(GameObject original, Transform parent, string name)
        {
            var copy = new GameObject(name) { active = original.active };
            copy.components.Clear();
            foreach (var c in original.components)
            {
                var cc = (Component)c.MemberwiseClone();
                cc.gameObject = copy;
                cc.Pointer = NewPointer();
                if (cc is Transform t) t.children = new List<Transform>();
                copy.components.Add(cc);
            }
            copy.transform.parent = parent;
            foreach (var child in original.transform.children) Clone(child.gameObject, copy.transform, child.name);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool active = true, persistent;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var t in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
            Engine.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new(persistent ? "DontDestroyOnLoad" : SceneManager.loaded);
        /// <summary>
        /// Unity also calls OnEnable or OnDisable on the object's behaviours; this stub only sets
        /// the flag.
        /// </summary>
        public void SetActive(bool value) => active = value;
        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        private Component AddComponent(Type t)
        {
            // A plug-in's own component type exists in IL2CPP only once it is registered.
            if (t.Assembly != typeof(GameObject).Assembly && !Il2CppInterop.Runtime.Injection.ClassInjector.Registered.Contains(t))
                throw new InvalidOperationException($"{t.Name} is not registered in IL2CPP");
            var ptrCtor = t.GetConstructor(new[] { typeof(IntPtr) });
            var c = (Component)(ptrCtor != null ? ptrCtor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(t));
            c.gameObject = this;
            components.Add(c);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) { }
    }

    /// <summary>Position and scale only; rotation is kept but doesn't turn children.</summary>
    public class Transform : Component
    {
        private Transform parentTransform;
        internal List<Transform> children = new();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion rotation;

        public Transform parent
        {
            get => parentTransform;
            // Unity's parent setter keeps the world position. This stub keeps localPosition, so
            // the world position shifts under a parent that is moved or scaled.
            set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
        }
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Vector3 TransformPoint(Vector3 p) => position + new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var d = p - position;
            return new Vector3(d.x / localScale.x, d.y / localScale.y, d.z / localScale.z);
        }
        public void Rotate(Vector3 euler) => rotation = Quaternion.Euler(rotation.x + euler.x, rotation.y + euler.y, rotation.z + euler.z);
        /// <summary>The descendant at a '/' path of names.</summary>
        public Transform Find(string path) => path.Split('/').Aggregate(this, (t, n) => t?.children.FirstOrDefault(c => c.name == n));
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, sizeDelta, pivot = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = value; }
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public class Collider : Component { public Bounds bounds; }
    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class MeshRenderer : Component
    {
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices, normals;
        public Vector2[] uv;
        public int[] triangles;
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;
        public void RecalculateBounds()
        {
            var lo = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z));
            var hi = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z));
            bounds = new Bounds { center = (lo + hi) * 0.5f, size = hi - lo };
        }
    }

    public class Texture : Object { public int width, height; }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's size into the texture; false for data that isn't a PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data.Length < 24 || !data.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    /// <summary>The game renders with URP's Lit shader; no other shader is found.</summary>
    public class Shader : Object
    {
        internal string[] properties;
        public static Shader Find(string name) => name == "Universal Render Pipeline/Lit"
            ? new Shader { name = name, properties = new[] { "_BaseMap", "_BaseColor", "_Metallic", "_Smoothness", "_EmissionColor", "_EmissionMap" } }
            : null;
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, object> values = new();
        internal readonly HashSet<string> keywords = new();
        public Shader shader;
        public Texture mainTexture;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;
        public Material(Shader shader) => this.shader = shader;
        /// <summary>
        /// Unity's copy also takes the source's keywords and its other settings; this stub copies
        /// only the texture and the set values, and starts with no keywords.
        /// </summary>
        public Material(Material source) : this(source.shader) { mainTexture = source.mainTexture; values = new(source.values); }
        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public enum TextureFormat { RGBA32 = 4 }
    [Flags] public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1 }
    public enum TextAnchor { UpperCenter = 1 }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float k) => new(a.x * k, a.y * k, a.z * k);
        public static Vector3 operator *(float k, Vector3 a) => a * k;
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static Vector3 MoveTowards(Vector3 from, Vector3 to, float maxStep)
        {
            var d = to - from;
            float m = d.magnitude;
            return m <= maxStep || m == 0 ? to : from + d * (maxStep / m);
        }
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    }

    /// <summary>Kept as Euler angles.</summary>
    public struct Quaternion
    {
        public float x, y, z;
        public static Quaternion Euler(float x, float y, float z) => new() { x = x % 360, y = y % 360, z = z % 360 };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color operator *(Color c, float k) => new(c.r * k, c.g * k, c.b * k, c.a * k);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 center => new(x + width / 2, y + height / 2);
        public Vector2 size => new(width, height);
    }

    public struct Bounds { public Vector3 center, size; }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Repeat(float t, float length) => t - MathF.Floor(t / length) * length;
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
    }

    public static class Time { public static float deltaTime { get; internal set; } }
    /// <summary>
    /// Unity reports the current screen or window size; this stub always gives 1920 by 1080.
    /// </summary>
    public static class Screen { public static int width => 1920; public static int height => 1080; }

    public class GUIStyleState { public Color textColor; }
    public class GUIStyle { public int fontSize; public TextAnchor alignment; public GUIStyleState normal = new(); }
    public class GUISkin { public GUIStyle label = new(); }
    public static class GUI
    {
        public static GUISkin skin { get; } = new();
        /// <summary>
        /// Unity draws the label in the rect with the style. This stub ignores both and only
        /// records the text, which is cleared before the next frame's OnGUI.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Engine.gui.Add(text);
    }

    public static class Resources
    {
        /// <summary>Every object of the type, inactive ones included.</summary>
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            new(Engine.Live<Object>(true).Where(type.type.IsInstanceOfType).ToArray());
    }

    /// <summary>The stand-in's player loop: the scene's objects, frame steps, and what is on screen.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<string> gui = new();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        public static IEnumerable<GameObject> Objects => objects.ToList();

        /// <summary>Components of live objects; of active ones only unless told otherwise.</summary>
        internal static IEnumerable<T> Live<T>(bool inactiveToo) where T : Object =>
            objects.Where(o => inactiveToo || o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().ToList();

        /// <summary>Runs the game for the given seconds, 60 frames a second (at least one frame).</summary>
        public static void Step(float seconds)
        {
            // Unity also calls Awake, Start, FixedUpdate and LateUpdate, and its frame times vary.
            // This stub sends only Update and then OnGUI, with every frame exactly 1/60 s;
            // Step(0.5) rounds to 30 frames.
            for (int i = 0, n = Math.Max(1, (int)MathF.Round(seconds * 60)); i < n; i++)
            {
                Time.deltaTime = 1f / 60;
                Send("Update");
                gui.Clear();
                Send("OnGUI");
            }
        }

        /// <summary>The text on screen: every visible text element, then what OnGUI drew.</summary>
        public static List<string> ScreenText() => Live<TMPro.TMP_Text>(false).Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)).Concat(gui).ToList();

        private static void Send(string message)
        {
            foreach (var b in Live<MonoBehaviour>(false))
            {
                var key = (b.GetType(), message);
                if (!messages.TryGetValue(key, out var m))
                    messages[key] = m = b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                // Like Unity, an exception in one behaviour is logged and the frame goes on.
                if (m != null && b && b.gameObject.activeInHierarchy)
                    try { m.Invoke(b, null); } catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public readonly string name;
        public Scene(string name) => this.name = name;
        public bool IsValid() => name != null;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        internal static string loaded;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Replaces the scene: every object not kept by DontDestroyOnLoad goes, then build runs and sceneLoaded fires.</summary>
        public static void LoadScene(string name, Action build)
        {
            // Unity completes LoadScene during the next frame; this stub replaces the objects and
            // fires sceneLoaded within the call.
            foreach (var o in Engine.Objects.Where(o => !o.persistent && o.transform.parent == null)) Object.Destroy(o);
            loaded = name;
            build();
            sceneLoaded?.Invoke(new Scene(name), LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Localization
{
    public class LocalizedString
    {
        private readonly string text;
        public LocalizedString(string text) => this.text = text;
        /// <summary>
        /// The Localization package looks the string up in a table for the current locale; this
        /// stub returns the text it was made with.
        /// </summary>
        public string GetLocalizedString() => text;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour { public string text { get; set; } }
}

namespace Il2CppSystem
{
    public class Type
    {
        internal readonly System.Type type;
        internal Type(System.Type type) => this.type = type;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType { public static Il2CppSystem.Type Of<T>() => new(typeof(T)); }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new();
        public static void RegisterTypeInIl2Cpp<T>() => Registered.Add(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : IEnumerable<T>
    {
        private readonly T[] items;
        public Il2CppReferenceArray(int length) => items = new T[length];
        public Il2CppReferenceArray(T[] items) => this.items = items;
        public int Length => items.Length;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
