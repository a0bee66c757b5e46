// Stand-in for the Unity engine, which can't be had here: only the members that the plug-in, the
// game's stand-in types, example/ and the tests use, with the engine's life cycle run by
// Engine.RunFrames instead of the engine's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public int GetInstanceID() => _id;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object? a, Object? b) => a is null ? b is null || b.destroyed : b is null ? a.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;

        /// <summary>
        /// The includeInactive argument is ignored here and every component of every live object is
        /// returned, unlike Unity, which skips inactive objects when it is false.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => GameObject.all.SelectMany(x => x.components).Where(type.IsInstanceOfType).ToArray();

        // Destroys at once rather than at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null);
                foreach (var child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in gameObject.components.ToArray()) Destroy(component);
                GameObject.all.Remove(gameObject);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour behaviour) { behaviour.StopAllCoroutines(); Engine.Call(behaviour, "OnDestroy"); }
            }
        }
    }

    // The engine's player loop, run by the host's part (example/, tests) one frame at a time.
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> pendingStarts = new List<MonoBehaviour>();
        internal static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> coroutines = new List<(MonoBehaviour, IEnumerator)>();

        // Each frame runs the pending Start calls, then resumes once each coroutine that was
        // waiting when the frame began.
        public static void RunFrames(int count)
        {
            for (int frame = 0; frame < count; frame++)
            {
                var waiting = coroutines.ToArray();
                var starting = pendingStarts.ToArray();
                pendingStarts.Clear();
                foreach (var behaviour in starting) if (behaviour != null) Call(behaviour, "Start");
                foreach (var coroutine in waiting) if (coroutines.Contains(coroutine) && !coroutine.Routine.MoveNext()) coroutines.Remove(coroutine);
            }
        }

        // The engine finds its messages by name, private ones included.
        internal static void Call(object target, string message)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { method.Invoke(target, null); return; }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            if (component is MonoBehaviour behaviour) { Engine.Call(behaviour, "Awake"); Engine.pendingStarts.Add(behaviour); }
            return component;
        }

        public Component? GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T? GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Component? GetComponent(Type type) => gameObject.GetComponent(type);
        public T? GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.components.OfType<T>().Concat(transform.children.SelectMany(x => x.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform? parent { get; private set; }

        public void SetParent(Transform? newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Only a direct child with exactly that name is found here, unlike Unity, whose Find also
        /// follows "/" paths through grandchildren.
        /// </summary>
        public Transform? Find(string childName) => children.FirstOrDefault(x => x.name == childName);
    }

    public class MonoBehaviour : Component
    {
        // Runs the routine at once up to its first yield; each later step waits one frame.
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) Engine.coroutines.Add((this, routine));
        }

        public void StopAllCoroutines() => Engine.coroutines.RemoveAll(x => ReferenceEquals(x.Owner, this));
    }

    public sealed class MeshRenderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
        // Sets the first slot only, as the engine does.
        public Material? sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value! }.Concat(sharedMaterials.Skip(1)).ToArray(); }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh? sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        public int vertexCount { get; set; }
        public int subMeshCount { get; set; }
        /// <summary>
        /// isReadable has a public setter here; in Unity it is read-only.
        /// </summary>
        public bool isReadable { get; set; }
    }

    public sealed class Shader : Object
    {
        internal readonly string[] textureProperties;
        public Shader(string name, params string[] textureProperties) { this.name = name; this.textureProperties = textureProperties; }
    }

    public sealed class Material : Object
    {
        // Textures under their property's name, tiling under "<property>:scale" and "<property>:offset".
        private readonly Dictionary<string, object> _values;
        public Shader shader { get; }

        public Material(Shader shader) { this.shader = shader; _values = new Dictionary<string, object>(); }
        public Material(Material source) { shader = source.shader; name = source.name; _values = new Dictionary<string, object>(source._values); }

        /// <summary>
        /// Only the texture properties given to the stub Shader count here, unlike Unity, where
        /// every property the shader declares does.
        /// </summary>
        public bool HasProperty(string property) => shader.textureProperties.Contains(property);
        public Texture? GetTexture(string property) => _values.TryGetValue(property, out var texture) ? (Texture)texture : null;
        public void SetTexture(string property, Texture texture) => _values[property] = texture;
        public void SetTextureScale(string property, Vector2 scale) => _values[property + ":scale"] = scale;
        public void SetTextureOffset(string property, Vector2 offset) => _values[property + ":offset"] = offset;
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        // Stored row by row from the bottom row up, as the engine stores them.
        internal Color32[] pixels;

        /// <summary>
        /// The format, mipChain and linear arguments are ignored here, and the pixels always stay
        /// readable.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) { this.width = width; this.height = height; pixels = new Color32[width * height]; }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();

        // There is no graphics device to upload to, so the pixels stay as they are.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            // markNonReadable is ignored here, so GetPixels32 still works after loading.
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var pixels = new Color32[image.Width * image.Height];
            // The decoder gives the top row first; the engine keeps the bottom row first.
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            texture.width = image.Width;
            texture.height = image.Height;
            texture.pixels = pixels;
            return true;
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 zero => new Vector2(0, 0);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum FilterMode { Bilinear = 1 }

    public static class Application
    {
        /// <summary>
        /// Both values are fixed here, unlike Unity, which reports the running game's and engine's
        /// versions.
        /// </summary>
        public static string version => "stand-in";
        public static string unityVersion => "stand-in for the Unity engine";
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode { Single }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode>? sceneLoaded;

        // Loads nothing: the host's part has no scenes, so this only tells the listeners.
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}
