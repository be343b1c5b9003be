// Stand-in for the Unity engine: objects, components and transforms of a live scene, plain
// holders for renderers, lights, sounds, materials and textures, colliders with ray and line
// casts, frame time, keys, and an immediate-mode GUI that records its draws instead of rendering.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// A small imitation of Unity with live scene bookkeeping. GameObject.Live holds every
    /// undestroyed object, and FindObjectOfType and the physics casts walk it. Destroy takes effect
    /// at once: it marks the object, marks its components, destroys its children and detaches its
    /// transform. The host drives Time, Input.Down and GUI.Draws each frame.
    /// </summary>
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum Space { World, Self }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    /// <summary>Destroyed objects compare equal to null, as in the engine.</summary>
    public class Object : Il2CppSystem.Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        internal bool Destroyed;

        /// <summary>
        /// Destruction happens at once here, so the object compares equal to null straight after
        /// the call; Unity delays it until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            obj.OnDestroy();
        }

        internal virtual void OnDestroy() => Destroyed = true;

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var go in GameObject.Live)
                if (go.activeInHierarchy)
                    foreach (var c in go.Components)
                        if (c is T t) return t;
            return null;
        }

        private static bool Dead(Object o) => o is null || o.Destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u && this == u;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every GameObject not yet destroyed, in creation order.</summary>
        public static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy =>
            activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            Live.Add(this);
        }

        private T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            Components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component, new() => Attach(new T());

        public T GetComponent<T>() where T : class
        {
            foreach (var c in Components)
                if (c is T t) return t;
            return null;
        }

        public void SetActive(bool value) => activeSelf = value;

        /// <summary>
        /// Every type but Sphere gets a BoxCollider in this stub, and no mesh filter is added.
        /// Unity gives Capsule and Cylinder a capsule collider and Plane and Quad a mesh collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<Renderer>().sharedMaterial = new Material();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            Live.Remove(this);
            foreach (var c in Components.ToArray()) c.Destroyed = true;
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        internal override void OnDestroy()
        {
            base.OnDestroy();
            gameObject.Components.Remove(this);
        }
    }

    public class MonoBehaviour : Component { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent is null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = parent is null ? p : parent.InverseTransformPoint(p);
            var d = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(d.x / localScale.x, d.y / localScale.y, d.z / localScale.z);
        }

        public void Rotate(float x, float y, float z, Space relativeTo)
        {
            var q = Quaternion.Euler(x, y, z);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }

        public bool IsChildOf(Transform t)
        {
            for (var c = this; !(c is null); c = c.parent)
                if (c == t) return true;
            return false;
        }

        internal float MaxScale()
        {
            var s = localScale;
            var m = Mathf.Max(Math.Abs(s.x), Mathf.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return parent is null ? m : m * parent.MaxScale();
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool enabled { get; set; } = true;
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    /// <summary>A unit cube around the object's origin, scaled and turned with its transform.</summary>
    public class BoxCollider : Collider { }

    /// <summary>A sphere of radius 0.5 around the object's origin, scaled by its largest scale.</summary>
    public class SphereCollider : Collider { }

    public class Light : Component
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
        public float spotAngle { get; set; }
        public LightShadows shadows { get; set; }
    }

    public class AudioSource : Component
    {
        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public float dopplerLevel { get; set; }
        public float volume { get; set; }
        public bool loop { get; set; }
        public AudioClip clip { get; set; }
        public float pitch { get; set; } = 1f;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying never goes back to false when the clip ends, unlike Unity.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void PlayOneShot(AudioClip clip, float volumeScale) => isPlaying = clip != null;
    }

    public class AudioClip : Object
    {
        private float[] _samples;
        private int _channels, _frequency;

        public float length => _samples.Length / (float)(_channels * _frequency);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, _samples = new float[lengthSamples * channels], _channels = channels, _frequency = frequency };

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            Array.Copy(data.Items, 0, _samples, offsetSamples * _channels, Math.Min(data.Items.Length, _samples.Length - offsetSamples * _channels));
            return true;
        }
    }

    /// <summary>No render pipeline here: no shader is found.</summary>
    public class Shader : Object
    {
        public static Shader Find(string name) => null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props;
        private readonly HashSet<string> _keywords = new HashSet<string>();

        internal Material() { _props = new Dictionary<string, object> { { "_Color", Color.white } }; }
        public Material(Shader shader) : this() { }
        public Material(Material source) { _props = new Dictionary<string, object>(source._props); }

        public bool HasProperty(string name) => _props.ContainsKey(name);
        public void SetColor(string name, Color value) => _props[name] = value;
        public void SetFloat(string name, float value) => _props[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>
        /// Out-of-range coordinates are always clamped here, whatever wrapMode holds. Unity repeats
        /// them under TextureWrapMode.Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Both Apply overloads do nothing here; in Unity they upload the pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class Time
    {
        /// <summary>Advanced by the host's frame loop.</summary>
        public static float time { get; set; }
        public static float deltaTime { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, while Unity reports the size of the current window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Input
    {
        /// <summary>Keys pressed in the current frame; the host fills and clears it.</summary>
        public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public override string ToString() => $"({x:0.#}, {y:0.#}, {width:0.#}x{height:0.#})";
    }

    public class GUIStyle
    {
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        /// <summary>One recorded draw: a texture or a text, where, and the colour in force.</summary>
        public readonly struct Draw
        {
            public readonly Rect Rect;
            public readonly Color Color;
            public readonly Texture Texture;
            public readonly string Text;
            public Draw(Rect r, Color c, Texture t, string s) { Rect = r; Color = c; Texture = t; Text = s; }
        }

        /// <summary>This frame's draws; the host clears it before each OnGUI.</summary>
        public static readonly List<Draw> Draws = new List<Draw>();
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        public static void DrawTexture(Rect position, Texture image) => Draws.Add(new Draw(position, color, image, null));
        /// <summary>
        /// The style argument is ignored, so alignment, font style and size leave no trace in the
        /// recorded draw.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Draws.Add(new Draw(position, color, null, text));
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, origin + direction.normalized * maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(start, end, layerMask, queryTriggerInteraction, out _);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(start, end, layerMask, queryTriggerInteraction, out hitInfo);

        /// <summary>Nearest collider crossed by the segment a→b; one that holds a is not hit.</summary>
        private static bool Cast(Vector3 a, Vector3 b, int mask, QueryTriggerInteraction q, out RaycastHit hit)
        {
            hit = default;
            float best = float.MaxValue;
            foreach (var go in GameObject.Live)
            {
                if (!go.activeInHierarchy || (mask & (1 << go.layer)) == 0) continue;
                foreach (var c in go.Components)
                {
                    if (!(c is Collider col) || (col.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                    float t = col is SphereCollider ? Sphere(go.transform, a, b) : Box(go.transform, a, b);
                    if (t < 0f || t > 1f || t >= best) continue;
                    best = t;
                    hit = new RaycastHit { point = a + (b - a) * t, distance = Vector3.Distance(a, b) * t, collider = col };
                }
            }
            return hit.collider != null;
        }

        private static float Box(Transform tr, Vector3 wa, Vector3 wb)
        {
            var a = tr.InverseTransformPoint(wa);
            var d = tr.InverseTransformPoint(wb) - a;
            float tmin = 0f, tmax = 1f;
            float[] o = { a.x, a.y, a.z }, v = { d.x, d.y, d.z };
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(o[i]) > 0.5f) inside = false;
                if (Math.Abs(v[i]) < 1e-9f) { if (Math.Abs(o[i]) > 0.5f) return -1f; continue; }
                float t1 = (-0.5f - o[i]) / v[i], t2 = (0.5f - o[i]) / v[i];
                tmin = Math.Max(tmin, Math.Min(t1, t2));
                tmax = Math.Min(tmax, Math.Max(t1, t2));
                if (tmin > tmax) return -1f;
            }
            return inside ? -1f : tmin;
        }

        private static float Sphere(Transform tr, Vector3 a, Vector3 b)
        {
            var r = 0.5f * tr.MaxScale();
            var d = b - a;
            var f = a - tr.position;
            float qa = Vector3.Dot(d, d), qb = 2f * Vector3.Dot(f, d), qc = Vector3.Dot(f, f) - r * r;
            if (qc <= 0f || qa == 0f) return -1f;
            float disc = qb * qb - 4f * qa * qc;
            return disc < 0f ? -1f : (-qb - MathF.Sqrt(disc)) / (2f * qa);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
