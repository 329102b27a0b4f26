// Stand-in for the Unity engine (UnityEngine), which can't be had here: only the members that the
// plugin and the example call. Objects, components, hierarchies, materials and PNG sizes work;
// nothing is rendered.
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
        public virtual string name { get; set; }

        /// <summary>False for null, as Unity's check is used: `if (!x)`, `x && ...`.</summary>
        public static implicit operator bool(Object value) => value is not null;

        /// <summary>Clones the GameObject with its children and components.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            // The clone keeps the original's name, unlike Unity, which adds "(Clone)"; of the
            // transform only localRotation is copied, while Unity copies position and scale too.
            var clone = new GameObject(original.name);
            clone.transform.localRotation = original.transform.localRotation;
            // Components are copied field by field and their Awake is not run, unlike Unity, which
            // calls Awake on an active clone's components.
            foreach (var component in original.components)
                if (component is not Transform) clone.Attach(component.CloneFor(clone));
            foreach (var child in original.transform.children)
                Instantiate(child.gameObject).transform.SetParent(clone.transform);
            return clone;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            transform = Attach(new Transform());
        }

        public Transform transform { get; }
        public Scene scene { get; }

        /// <summary>Creates the component and runs its Awake, as Unity does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = Attach(new T());
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        internal T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored, since nothing here is ever inactive; Unity leaves inactive
        /// objects out when it is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal Component CloneFor(GameObject owner)
        {
            var clone = (Component)MemberwiseClone();
            clone.gameObject = owner;
            return clone;
        }
    }

    public class MonoBehaviour : Component { }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>A direct child by name, or null.</summary>
        public Transform Find(string childName) => children.Find(child => child.name == childName);

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        /// <summary>Get returns a copy, so edits count only once the array is set back.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => materials.FirstOrDefault();
            set => materials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// Get gives the stored array itself, unlike Unity, whose vertices getter returns a copy.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public int vertexCount => vertices.Length;

        // Triangles, bounds and tangents serve the renderer, which is not here.
        public void SetTriangles(int[] triangles, int submesh) { }
        public void RecalculateBounds() { }
        public void RecalculateTangents() { }
    }

    /// <summary>A shader is known by the properties it has.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal readonly HashSet<int> properties;

        public Shader(string name, params string[] propertyNames)
        {
            this.name = name;
            properties = new HashSet<int>(propertyNames.Select(PropertyToID));
        }

        /// <summary>One ID a property name.</summary>
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                // IDs count up from 1 in order of first use, unlike Unity's own numbers.
                if (!ids.TryGetValue(name, out int id)) ids.Add(name, id = ids.Count + 1);
                return id;
            }
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        /// <summary>Copies the shader, textures, floats and keywords.</summary>
        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            textures = new Dictionary<int, Texture>(source.textures);
            floats = new Dictionary<int, float>(source.floats);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; }

        public bool HasProperty(int nameID) => shader.properties.Contains(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out var texture) ? texture : null;
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetFloat(string name, float value) => floats[Shader.PropertyToID(name)] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public sealed class Texture2D : Texture
    {
        public static readonly Texture2D blackTexture = new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = "UnityBlack" };

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            // Format, mip chain and linear flag are ignored and no pixels exist, unlike Unity,
            // which allocates pixel data.
            this.width = width;
            this.height = height;
        }

        public int anisoLevel { get; set; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes the size from a PNG's header; false for data that is no PNG.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only the size is read and JPG data fails, unlike Unity, which decodes PNG or JPG
            // pixels; markNonReadable is ignored.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            tex.width = ReadBigEndian(data, 16);
            tex.height = ReadBigEndian(data, 20);
            return true;
        }

        private static int ReadBigEndian(byte[] data, int offset) =>
            data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// Pivot and pixelsPerUnit are dropped, unlike Unity, which keeps them in the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, name = texture.name };
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x, y, width, height;
    }

    public struct Vector2
    {
        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float x, y;
    }

    public struct Vector3
    {
        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float x, y, z;
    }

    public struct Quaternion
    {
        public static readonly Quaternion identity = new Quaternion { w = 1f };
        public float x, y, z, w;

        /// <summary>Rotates around z, then x, then y, in degrees.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            double half = Math.PI / 360;
            double cx = Math.Cos(x * half), sx = Math.Sin(x * half), cy = Math.Cos(y * half), sy = Math.Sin(y * half);
            double cz = Math.Cos(z * half), sz = Math.Sin(z * half);
            return new Quaternion
            {
                x = (float)(cy * sx * cz + sy * cx * sz),
                y = (float)(sy * cx * cz - cy * sx * sz),
                z = (float)(cy * cx * sz - sy * sx * cz),
                w = (float)(cy * cx * cz + sy * sx * sz),
            };
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>
        /// LoadScene only swaps this value, at once; Unity also unloads the old scene's objects and
        /// finishes the switch on the next frame.
        /// </summary>
        private static Scene active = new Scene { name = "" };

        /// <summary>GameObjects made after this belong to the scene.</summary>
        public static void LoadScene(string sceneName) => active = new Scene { name = sceneName };

        public static Scene GetActiveScene() => active;
    }
}
