// Stand-in for Unity's rendering types: textures that keep real pixels (rows bottom first), render textures with
// Blit/ReadPixels, meshes, materials, shaders, renderers and cameras. Nothing is drawn on a screen.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public struct LocalKeyword { public bool isValid { get; internal set; } }
    public struct LocalKeywordSpace
    {
        internal HashSet<string> m_keywords;
        public LocalKeyword FindKeyword(string name) => new LocalKeyword { isValid = m_keywords != null && m_keywords.Contains(name) };
    }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        // What the GPU holds; kept whether or not the CPU copy is readable.
        internal Color32[] m_pixels;
        public virtual int width => m_width;
        public virtual int height => m_height;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Reinitialize(width, height, format, mipChain); }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            m_width = width; m_height = height; this.format = format;
            m_pixels = new Color32[width * height];
            isReadable = true;
            return true;
        }

        static Texture2D s_black;
        public static Texture2D blackTexture
        {
            get
            {
                if (s_black == null) s_black = new Texture2D(4, 4) { name = "UnityBlack" };   // new pixels are (0, 0, 0, 0)
                return s_black;
            }
        }

        void CheckReadable() { if (!isReadable) throw new UnityException($"Texture '{name}' is not readable."); }
        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])m_pixels.Clone(); }
        public void SetPixels32(Color32[] px)
        {
            CheckReadable();
            if (px.Length != m_width * m_height) throw new UnityException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(px, m_pixels, m_width * m_height);
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable) isReadable = false;
        }
        public void Compress(bool highQuality)
        {
            // The pixels are never altered, and the format becomes DXT5 only when both sides are
            // multiples of 4, whatever the alpha. Unity picks DXT1 for textures without alpha, and
            // its block compression is lossy.
            CheckReadable();
            if (m_width % 4 == 0 && m_height % 4 == 0) format = TextureFormat.DXT5;
        }
        // Copies from RenderTexture.active, as the GPU read-back does.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            RenderTexture rt = RenderTexture.active ?? throw new UnityException("ReadPixels without an active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    // Pixels that fall outside the active texture or this one are skipped
                    // silently, whereas Unity reports an out-of-bounds read.
                    if (sx < rt.width && sy < rt.height && dx < m_width && dy < m_height)
                        m_pixels[dy * m_width + dx] = rt.m_pixels[sy * rt.width + sx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { m_width = width; m_height = height; m_pixels = new Color32[width * height]; }
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depth);
        public static void ReleaseTemporary(RenderTexture rt) => Destroy(rt);
    }

    public static class Graphics
    {
        // Copies the source into the target, resampled at texel centres.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // RenderTexture.active is left unchanged, whereas Unity's Blit makes dest the active
            // target. Sampling here always takes the nearest texel, whatever the filterMode.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = (int)((x + 0.5f) * source.width / dest.width), sy = (int)((y + 0.5f) * source.height / dest.height);
                    dest.m_pixels[y * dest.width + x] = source.m_pixels[sy * source.width + sx];
                }
        }
    }

    public class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        readonly Dictionary<int, Vector2[]> m_uvs = new Dictionary<int, Vector2[]>();
        int[] m_triangles = new int[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public bool isReadable { get; set; } = true;
        public Bounds bounds { get; set; }

        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => m_uvs.TryGetValue(0, out Vector2[] u) ? (Vector2[])u.Clone() : new Vector2[0]; set => m_uvs[0] = (Vector2[])value.Clone(); }
        public int[] triangles { get => (int[])m_triangles.Clone(); set => m_triangles = (int[])value.Clone(); }
        public int vertexCount => m_vertices.Length;

        public void SetVertices(List<Vector3> v) => m_vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => m_normals = n.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => m_uvs[channel] = uvs.ToArray();
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); if (m_uvs.TryGetValue(channel, out Vector2[] u)) uvs.AddRange(u); }
        public void SetTriangles(List<int> t, int submesh)
        {
            if (t.Any(i => i < 0 || i >= m_vertices.Length)) throw new UnityException("Triangle index out of bounds");
            m_triangles = t.ToArray();
        }
        /// <summary>
        /// The submesh index is ignored, since the stub keeps one index list for the whole mesh;
        /// Unity keeps one per submesh.
        /// </summary>
        public int[] GetTriangles(int submesh) => triangles;
        public void GetTriangles(List<int> t, int submesh) { t.Clear(); t.AddRange(m_triangles); }
        public void Clear(bool keepVertexLayout = true)
        {
            m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_uvs.Clear(); m_triangles = new int[0];
            boneWeights = new BoneWeight[0];
        }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (Vector3 v in m_vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            for (int i = 0; i + 2 < m_triangles.Length; i += 3)
            {
                int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
                Vector3 f = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            m_normals = n.Select(v => v.normalized).ToArray();
        }
        internal override Object CloneObject()
        {
            var c = new Mesh { m_vertices = m_vertices, m_normals = m_normals, m_triangles = m_triangles, boneWeights = boneWeights, bindposes = bindposes, bounds = bounds };
            foreach (var kv in m_uvs) c.m_uvs[kv.Key] = kv.Value;
            return c;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        internal readonly HashSet<string> m_keywords = new HashSet<string>();
        /// <summary>
        /// Always true here, whereas Unity reports false for shaders the graphics device cannot
        /// run.
        /// </summary>
        public bool isSupported => true;
        public Rendering.LocalKeywordSpace keywordSpace => new Rendering.LocalKeywordSpace { m_keywords = m_keywords };

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        // The engine's built-in shaders: "Standard" knows the alpha-test keywords.
        public static Shader Find(string name)
        {
            // Any name but "Standard" gives null here, while Unity finds every shader included in
            // the build.
            if (name != "Standard") return null;
            if (!s_shaders.TryGetValue(name, out Shader s) || s == null)
            {
                s_shaders[name] = s = new Shader { name = name };
                s.m_keywords.UnionWith(new[] { "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON" });
            }
            return s;
        }
        // A shader of the game's own, as a material loaded with the game would use.
        public static Shader Create(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> m_props = new Dictionary<int, object>();
        readonly HashSet<string> m_keywords = new HashSet<string>();
        readonly Dictionary<string, string> m_tags = new Dictionary<string, string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; name = source.name;
            foreach (var kv in source.m_props) m_props[kv.Key] = kv.Value;
            m_keywords.UnionWith(source.m_keywords);
        }

        public bool HasProperty(int id) => m_props.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetFloat(string name, float v) => m_props[Shader.PropertyToID(name)] = v;
        public void SetInt(string name, int v) => m_props[Shader.PropertyToID(name)] = (float)v;
        public void SetColor(int id, Color c) => m_props[id] = c;
        public void SetColor(string name, Color c) => SetColor(Shader.PropertyToID(name), c);
        public Color GetColor(int id) => m_props.TryGetValue(id, out object v) ? (Color)v : Color.black;
        public void SetTexture(int id, Texture t) => m_props[id] = t;
        public void SetTexture(string name, Texture t) => SetTexture(Shader.PropertyToID(name), t);
        public Texture GetTexture(int id) => m_props.TryGetValue(id, out object v) ? v as Texture : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void EnableKeyword(string k) => m_keywords.Add(k);
        public void DisableKeyword(string k) => m_keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => m_keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) => m_tags[tag] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Texture> m_textures = new Dictionary<int, Texture>();
        public bool isEmpty => m_textures.Count == 0;
        public void Clear() => m_textures.Clear();
        public void SetTexture(int id, Texture t) => m_textures[id] = t;
        public void SetTexture(string name, Texture t) => SetTexture(Shader.PropertyToID(name), t);
        public bool HasTexture(int id) => m_textures.ContainsKey(id);
        public Texture GetTexture(int id) => m_textures.TryGetValue(id, out Texture t) ? t : null;
    }

    public class Renderer : Component
    {
        readonly MaterialPropertyBlock m_block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            foreach (var kv in m_block.m_textures) dest.m_textures[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock src)
        {
            m_block.Clear();
            foreach (var kv in src.m_textures) m_block.m_textures[kv.Key] = kv.Value;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        /// <summary>
        /// Only the centre is moved into world space and the size stays the local one. Unity's
        /// bounds are a world-space axis-aligned box that rotation and scale also change.
        /// </summary>
        public Bounds bounds => new Bounds((rootBone ?? transform).TransformPoint(localBounds.center), localBounds.size);
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;
        // The first active camera tagged MainCamera.
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.tag == "MainCamera");
    }
}
