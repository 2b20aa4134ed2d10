// Stand-in for Unity's rendering, physics and asset types with no renderer behind them:
// materials keep named properties and keywords (their shader says which properties exist),
// renderers hand out per-renderer material copies, meshes and textures hold their arrays, and
// pixel transfers bring no pixels.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4 }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        /// <summary>Null until the game sets up a client; the game's boot sets it.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; internal set; } = GraphicsDeviceType.Null;
    }

    public static class Resources
    {
        /// <summary>Every live object of T, inactive ones and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => Object.s_live.OfType<T>().OrderBy(o => o.m_instanceId).ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Every call makes a new empty object of T named after the path, unlike Unity, which
            // returns the one built-in asset stored under that path.
            var resource = (T)Activator.CreateInstance(typeof(T), true);
            resource.name = path;
            return resource;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        internal readonly HashSet<string> m_properties;

        private Shader(string name, params string[] properties)
        {
            this.name = name;
            m_properties = new HashSet<string>(properties);
        }

        /// <summary>"Custom/Creature" and "Standard" have the lit creature/standard properties;
        /// any other shader has a colour and a main texture.</summary>
        public static Shader Find(string name)
        {
            if (s_shaders.TryGetValue(name, out Shader shader)) return shader;
            // A name that was never registered still gets a shader here, unlike Unity, whose
            // Shader.Find returns null for a shader it cannot find.
            string[] props = name == "Custom/Creature"
                ? new[] { "_Color", "_MainTex", "_BumpMap", "_EmissionColor", "_EmissionMap", "_MetalColor", "_Glossiness" }
                : name == "Standard"
                    ? new[] { "_Color", "_MainTex", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Glossiness" }
                    : new[] { "_Color", "_MainTex" };
            return s_shaders[name] = new Shader(name, props);
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Vector4> m_vectors = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();

        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
            if (shader.m_properties.Contains("_Color")) m_vectors["_Color"] = Color.white;
            if (shader.m_properties.Contains("_EmissionColor")) m_vectors["_EmissionColor"] = Color.black;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.m_vectors) m_vectors[kv.Key] = kv.Value;
            foreach (var kv in source.m_floats) m_floats[kv.Key] = kv.Value;
            foreach (var kv in source.m_textures) m_textures[kv.Key] = kv.Value;
            m_keywords.UnionWith(source.m_keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string property) => shader != null && shader.m_properties.Contains(property);
        public void SetColor(string property, Color value) => m_vectors[property] = value;
        public Color GetColor(string property) => GetVector(property);
        public void SetVector(string property, Vector4 value) => m_vectors[property] = value;
        public Vector4 GetVector(string property) => m_vectors.TryGetValue(property, out Vector4 v) ? v : default;
        public void SetFloat(string property, float value) => m_floats[property] = value;
        public float GetFloat(string property) => m_floats.TryGetValue(property, out float f) ? f : 0f;
        public void SetTexture(string property, Texture value) => m_textures[property] = value;
        public Texture GetTexture(string property) => m_textures.TryGetValue(property, out Texture t) ? t : null;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB = 2 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_white;
        private Color32[] m_pixels;
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        /// <summary>
        /// The format, mip-chain and linear arguments are ignored, and every texture holds 32-bit
        /// colours, unlike Unity, which builds the texture in the asked format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white != null) return s_white;
                s_white = new Texture2D(4, 4) { name = "UnityWhite" };
                s_white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                return s_white;
            }
        }

        public Color32[] GetPixels32()
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            return (Color32[])m_pixels.Clone();
        }

        /// <summary>
        /// Takes an array of any length and still writes after Apply made the texture unreadable,
        /// unlike Unity, which rejects a wrong pixel count and any write to a texture that is not
        /// readable.
        /// </summary>
        public void SetPixels32(Color32[] colors) => m_pixels = (Color32[])colors.Clone();

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        /// <summary>No renderer: the read brings no pixels.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) { }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Always a new texture with depth, format and read/write ignored, unlike Unity, which may
        /// hand back a pooled texture with the same settings.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture { width = width, height = height };

        /// <summary>
        /// Destroys the texture at once, where Unity returns it to the pool for a later
        /// GetTemporary.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => Object.DestroyImmediate(temp);
    }

    public static class Graphics
    {
        /// <summary>No renderer: nothing is drawn.</summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public static class ImageConversion
    {
        /// <summary>No image decoder: the texture is left as it was.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false) => false;
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        private readonly List<int[]> m_submeshes = new List<int[]> { new int[0] };
        /// <summary>
        /// The mesh keeps and returns the very array it was given, so writing into a fetched array
        /// changes the mesh, unlike Unity, whose getter returns a fresh copy each time.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public BoneWeight[] boneWeights { get; set; }
        public Matrix4x4[] bindposes { get; set; }
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; set; } = true;
        public int vertexCount => vertices.Length;

        public int subMeshCount
        {
            get => m_submeshes.Count;
            set
            {
                while (m_submeshes.Count < value) m_submeshes.Add(new int[0]);
                if (m_submeshes.Count > value) m_submeshes.RemoveRange(value, m_submeshes.Count - value);
            }
        }

        public int[] GetTriangles(int submesh) => (int[])m_submeshes[submesh].Clone();
        /// <summary>
        /// Indices are not checked against the vertices and bounds stay as they were, unlike Unity,
        /// which rejects out-of-range indices and by default recalculates the bounds.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) => m_submeshes[submesh] = (int[])triangles.Clone();
        public void SetTriangles(List<int> triangles, int submesh) => m_submeshes[submesh] = triangles.ToArray();

        /// <summary>Area-weighted face normals summed per vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            foreach (int[] tris in m_submeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = vertices[tris[i]], e1 = vertices[tris[i + 1]] - a, e2 = vertices[tris[i + 2]] - a;
                    var face = new Vector3(e1.y * e2.z - e1.z * e2.y, e1.z * e2.x - e1.x * e2.z, e1.x * e2.y - e1.y * e2.x);
                    n[tris[i]] += face;
                    n[tris[i + 1]] += face;
                    n[tris[i + 2]] += face;
                }
            normals = n.Select(v => v.normalized).ToArray();
        }

        /// <summary>No tangents are kept.</summary>
        public void RecalculateTangents() { }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        private Material[] m_materials = new Material[0];
        // Slots already given this renderer's own copy; a clone starts without any.
        [NonSerialized] private HashSet<Material> m_owned = new HashSet<Material>();

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set => m_materials = new[] { value };
        }

        /// <summary>This renderer's own copies, made on first access.</summary>
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_materials.Length; i++)
                    if (m_materials[i] != null && !m_owned.Contains(m_materials[i]))
                    {
                        m_materials[i] = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
                        m_owned.Add(m_materials[i]);
                    }
                return (Material[])m_materials.Clone();
            }
            set => m_materials = (Material[])value.Clone();
        }

        public Material material
        {
            get => m_materials.Length > 0 ? materials[0] : null;
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        public Transform rootBone;
        public bool updateWhenOffscreen;
        public Bounds localBounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        public Vector3 center;
    }

    public class Rigidbody : Component { }
    public class Animator : Behaviour { }
    public sealed class Sprite : Object { }
    public sealed class Font : Object { }
}
