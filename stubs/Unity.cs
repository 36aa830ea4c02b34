// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Rendering): a plain headless stand-in that
// lets the plug-in's code run. Nothing is drawn or played; positions are world positions; Engine.Frame is the host's
// frame loop and Engine.Reset starts a fresh game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        private bool destroyed;

        public static implicit operator bool(Object value)
        {
            return !ReferenceEquals(value, null) && !value.destroyed;
        }

        public static bool operator ==(Object left, Object right)
        {
            return ReferenceEquals(left, right) || !left && !right;
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        /// <summary>
        /// A destroy without delay happens at once here, while Unity defers it to the end of the
        /// frame.
        /// </summary>
        public static void Destroy(Object obj, float t = 0)
        {
            if (t > 0) Engine.timed.Add(new KeyValuePair<float, Object>(Time.time + t, obj));
            else if (obj) obj.Remove();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)original.Copy();
        }

        internal virtual Object Copy()
        {
            return (Object)MemberwiseClone();
        }

        internal virtual void Remove()
        {
            destroyed = true;
        }
    }

    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<KeyValuePair<float, Object>> timed = new List<KeyValuePair<float, Object>>();
        private static int frames;

        /// <summary>
        /// Each frame runs Update on every behaviour, then advances coroutines, then LateUpdate,
        /// then due timed destroys; Start, OnEnable and the like are never called, unlike Unity.
        /// </summary>
        public static void Frame()
        {
            Time.time = ++frames * Time.deltaTime;
            foreach (MonoBehaviour behaviour in behaviours.ToArray()) behaviour.Call("Update");
            foreach (Coroutine coroutine in coroutines.ToArray())
                if (coroutines.Contains(coroutine) && !coroutine.routine.MoveNext()) coroutines.Remove(coroutine);
            foreach (MonoBehaviour behaviour in behaviours.ToArray()) behaviour.Call("LateUpdate");
            foreach (KeyValuePair<float, Object> entry in timed.ToArray())
            {
                if (entry.Key > Time.time) continue;
                timed.Remove(entry);
                Object.Destroy(entry.Value);
            }
        }

        public static void Reset()
        {
            foreach (GameObject gameObject in objects.ToArray()) Object.Destroy(gameObject);
            timed.Clear();
            frames = 0;
            Time.time = 0;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
    }

    public static class Time
    {
        /// <summary>
        /// Fixed here, while Unity's deltaTime is each frame's measured length.
        /// </summary>
        public static readonly float deltaTime = .02f;
        public static float time { get; internal set; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            Engine.objects.Add(this);
        }

        /// <summary>
        /// Searches every live object by exact name, while Unity finds only active objects and also
        /// takes paths.
        /// </summary>
        public static GameObject Find(string name)
        {
            return Engine.objects.Find(gameObject => gameObject.name == name);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            return Attach(new T());
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            // includeInactive is ignored, since nothing here is ever inactive.
            return components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour)
            {
                Engine.behaviours.Add(behaviour);
                behaviour.Call("Awake");
            }
            return component;
        }

        internal override Object Copy()
        {
            GameObject copy = new GameObject(name);
            copy.transform.position = transform.position;
            copy.transform.localRotation = transform.localRotation;
            foreach (Component component in components)
                if (!(component is Transform)) copy.Attach((Component)component.Copy());
            foreach (Transform child in transform.children)
                ((GameObject)child.gameObject.Copy()).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal override void Remove()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Remove();
            foreach (Component component in components.ToArray()) component.Remove();
            transform.parent?.children.Remove(transform);
            Engine.objects.Remove(this);
            base.Remove();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        internal override void Remove()
        {
            gameObject.components.Remove(this);
            base.Remove();
        }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { owner = this, routine = routine };
            if (routine.MoveNext()) Engine.coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine coroutine in Engine.coroutines.FindAll(running => running.owner == this))
            {
                Engine.coroutines.Remove(coroutine);
                (coroutine.routine as IDisposable)?.Dispose();
            }
        }

        internal void Call(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }

        internal override void Remove()
        {
            Engine.behaviours.Remove(this);
            Call("OnDestroy");
            Engine.coroutines.RemoveAll(running => running.owner == this);
            base.Remove();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position;
        public Quaternion localRotation;

        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored and positions are never made local, so moving a parent
        /// does not move its children, unlike Unity.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent.children.Add(this);
        }

        /// <summary>
        /// Matches only direct children by name, while Unity also follows paths such as a/b.
        /// </summary>
        public Transform Find(string name)
        {
            return children.Find(child => child.gameObject.name == name);
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static readonly Vector2 one = new Vector2(1, 1);

        public float magnitude
        {
            get { return (float)Math.Sqrt(x * x + y * y); }
        }

        public static Vector2 operator *(Vector2 vector, float factor)
        {
            return new Vector2(vector.x * factor, vector.y * factor);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static readonly Vector3 up = new Vector3(0, 1, 0);

        public float sqrMagnitude
        {
            get { return x * x + y * y + z * z; }
        }

        public static Vector3 operator +(Vector3 left, Vector3 right)
        {
            return new Vector3(left.x + right.x, left.y + right.y, left.z + right.z);
        }

        public static Vector3 operator -(Vector3 left, Vector3 right)
        {
            return new Vector3(left.x - right.x, left.y - right.y, left.z - right.z);
        }

        public static Vector3 operator *(Vector3 vector, float factor)
        {
            return new Vector3(vector.x * factor, vector.y * factor, vector.z * factor);
        }

        public override string ToString()
        {
            return "(" + x.ToString("F1") + ", " + y.ToString("F1") + ", " + z.ToString("F1") + ")";
        }
    }

    public struct Quaternion
    {
        /// <summary>
        /// Ignores the angles and returns an all-zero quaternion rather than a rotation, unlike
        /// Unity.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return new Quaternion();
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static readonly Color black = new Color(0, 0, 0);

        public static Color operator *(Color color, float factor)
        {
            return new Color(color.r * factor, color.g * factor, color.b * factor, color.a * factor);
        }
    }

    public struct Rect
    {
        /// <summary>
        /// The values are ignored here.
        /// </summary>
        public Rect(float x, float y, float width, float height)
        {
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Sin(float f)
        {
            return (float)Math.Sin(f);
        }

        public static float Cos(float f)
        {
            return (float)Math.Cos(f);
        }

        public static float Atan2(float y, float x)
        {
            return (float)Math.Atan2(y, x);
        }

        public static float Min(float a, float b)
        {
            return Math.Min(a, b);
        }

        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }

        public static float Clamp01(float value)
        {
            return Math.Max(0, Math.Min(1, value));
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Clamp01(t);
        }

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            return Lerp(from, to, t * t * (3 - 2 * t));
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height)
        {
        }

        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4);
        public static Texture2D blackTexture { get; } = new Texture2D(4, 4);

        /// <summary>
        /// Pixels are not stored: SetPixel and Apply do nothing here.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Only checks an 8-byte signature and reads width and height as big-endian ints at bytes
        /// 16 and 20; no pixels are decoded, unlike Unity, and any data without that signature
        /// gives false.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            return true;
        }

        private static int BigEndian(byte[] data, int offset)
        {
            return data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// rect and pivot are ignored here.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture };
        }
    }

    public sealed class AudioClip : Object
    {
        /// <summary>
        /// Only the name is kept; lengths, channels and frequency are dropped, and SetData stores
        /// nothing and always gives true.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            return true;
        }
    }

    public sealed class AudioSource : Component
    {
        public AudioClip clip;
        public float volume = 1, spatialBlend, dopplerLevel = 1;
        public bool bypassReverbZones, bypassEffects, ignoreListenerPause;

        /// <summary>
        /// Prints the clip name and volume instead of playing; the spatial and bypass settings have
        /// no effect.
        /// </summary>
        public void Play()
        {
            Console.WriteLine("Sound " + clip.name + " at volume " + volume);
        }
    }

    public static class AudioListener
    {
        public static bool pause;
    }

    public sealed class Shader : Object
    {
        private static readonly List<Shader> loaded = new List<Shader>();
        internal readonly string[] properties;

        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = properties;
            loaded.Add(this);
        }

        public static Shader Find(string name)
        {
            return loaded.Find(shader => shader.name == name);
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values;
        private readonly HashSet<string> keywords;
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
            values = new Dictionary<string, object>();
            keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public bool HasProperty(string name)
        {
            return shader && shader.properties.Contains(name);
        }

        public void SetTexture(string name, Texture value)
        {
            values[name] = value;
        }

        public void SetColor(string name, Color value)
        {
            values[name] = value;
        }

        public void SetFloat(string name, float value)
        {
            values[name] = value;
        }

        public void EnableKeyword(string keyword)
        {
            keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            keywords.Remove(keyword);
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return keywords.Contains(keyword);
        }

        internal override Object Copy()
        {
            return new Material(this);
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode;

        public Material sharedMaterial
        {
            get { return sharedMaterials.FirstOrDefault(); }
            set { sharedMaterials = new[] { value }; }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public bool useWorldSpace, loop;
        public float widthMultiplier = 1;
        public Color startColor, endColor;

        public int positionCount
        {
            get { return positions.Length; }
            set { Array.Resize(ref positions, value); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return positions[index];
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] vertices = new Vector3[0];

        public int vertexCount
        {
            get { return vertices.Length; }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            vertices = inVertices.ToArray();
        }

        /// <summary>
        /// Checks the indices but stores nothing, and the Recalculate calls below do nothing,
        /// unlike Unity's Mesh.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (triangles.Count % 3 != 0 || triangles.Any(index => index < 0 || index >= vertices.Length)) throw new ArgumentException("Triangles reference vertices that the mesh does not have.");
        }

        public void RecalculateNormals()
        {
        }

        public void RecalculateBounds()
        {
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }
}

namespace UnityEngine.UI
{
    public sealed class Image : Component
    {
        public Sprite sprite;
        public Color color = new Color(1, 1, 1);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}
