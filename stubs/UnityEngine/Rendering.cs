// Stand-in of the engine's (Unity's) rendering objects: renderers, materials with named properties
// and keywords, shaders, meshes with bounds, textures and sprites holding a size and pixels,
// render textures. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            // Any name yields a shader, which is created and then cached; Unity returns null for
            // an unknown name.
            if (!Shaders.TryGetValue(name, out var s)) Shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        internal Dictionary<string, float> m_floats = new Dictionary<string, float>();
        internal Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        internal Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        internal HashSet<string> m_keywords = new HashSet<string>();
        /// <summary>Property names the shader declares; a property that was set is declared too.</summary>
        internal HashSet<string> m_properties = new HashSet<string> { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor", "_BumpMap" };

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; CopyPropertiesFromMaterial(source);
        }
        public Shader shader { get; set; }

        public void CopyPropertiesFromMaterial(Material source)
        {
            m_floats = new Dictionary<string, float>(source.m_floats);
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_textures = new Dictionary<string, Texture>(source.m_textures);
            m_keywords = new HashSet<string>(source.m_keywords);
            m_properties = new HashSet<string>(source.m_properties);
        }

        /// <summary>
        /// True for the fixed list plus any name set on this material, whatever the shader is;
        /// Unity asks the shader.
        /// </summary>
        public bool HasProperty(string n) => m_properties.Contains(n);
        public bool HasColor(string n) => m_properties.Contains(n);
        public float GetFloat(string n) => m_floats.TryGetValue(n, out var v) ? v : 0f;
        public void SetFloat(string n, float v) { m_properties.Add(n); m_floats[n] = v; }
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetInt(string n, int v) => SetFloat(n, v);
        public Color GetColor(string n) => m_colors.TryGetValue(n, out var v) ? v : (n == "_Color" ? Color.white : Color.black);
        public void SetColor(string n, Color v) { m_properties.Add(n); m_colors[n] = v; }
        public Texture GetTexture(string n) => m_textures.TryGetValue(n, out var v) ? v : null;
        public void SetTexture(string n, Texture v) { m_properties.Add(n); m_textures[n] = v; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void EnableKeyword(string k) => m_keywords.Add(k);
        public void DisableKeyword(string k) => m_keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => m_keywords.Contains(k);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        public void SetColor(string n, Color c) => m_values[n] = c;
        public void SetFloat(string n, float f) => m_values[n] = f;
        public void Clear() => m_values.Clear();
    }

    public class Renderer : Component
    {
        private Material[] m_sharedMaterials = new Material[0];
        private bool m_ownsMaterials;
        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials { get => (Material[])m_sharedMaterials.Clone(); set { m_sharedMaterials = (Material[])(value ?? new Material[0]).Clone(); m_ownsMaterials = false; } }
        public Material sharedMaterial { get => m_sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }

        /// <summary>The renderer's own copies of its materials, made on first use.</summary>
        public Material[] materials
        {
            get
            {
                if (!m_ownsMaterials)
                {
                    m_sharedMaterials = m_sharedMaterials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    m_ownsMaterials = true;
                }
                return (Material[])m_sharedMaterials.Clone();
            }
            set { m_sharedMaterials = (Material[])(value ?? new Material[0]).Clone(); m_ownsMaterials = true; }
        }
        public Material material { get => materials.FirstOrDefault(); set => materials = new[] { value }; }

        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var b = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                // Rotation is ignored here; Unity's bounds enclose the rotated mesh.
                return new Bounds(transform.TransformPoint(b.center), Vector3.Scale(b.size, transform.lossyScale));
            }
        }
        /// <summary>
        /// Keeps the block object itself; Unity copies the block's values at the call.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock block) { PropertyBlock = block; }
        internal MaterialPropertyBlock PropertyBlock;
    }
    public class MeshRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class LineRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns the shared mesh itself; Unity makes and assigns a copy on first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        /// <summary>
        /// Bounds are recomputed when vertices are assigned; Unity does this when triangles are
        /// assigned instead.
        /// </summary>
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Rendering.IndexFormat indexFormat { get; set; }
        private int[] m_triangles = new int[0];
        /// <summary>Indices past 65535 need the 32-bit format; with 16 bits they are refused and the triangles stay as they were.</summary>
        public int[] triangles
        {
            get => m_triangles;
            // Indices are not checked against the vertex count, unlike Unity, which rejects
            // triangles that point past the vertices.
            set { if (indexFormat == Rendering.IndexFormat.UInt16 && value.Any(i => i > 65535)) Debug.LogError("Mesh.triangles: indices past 65535 need IndexFormat.UInt32"); else m_triangles = value; }
        }
        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (var v in m_vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds(); b.SetMinMax(min, max); bounds = b;
        }
        /// <summary>
        /// Empty here; Unity computes the tangents.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        internal Color[] m_pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) => Reinitialize(width, height);
        public bool Reinitialize(int w, int h) { width = w; height = h; m_pixels = new Color[Math.Max(0, w * h)]; return true; }
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        /// <summary>
        /// An array of the wrong length is silently ignored here; Unity reports an error.
        /// </summary>
        public void SetPixels(Color[] pixels) { if (pixels.Length == m_pixels.Length) m_pixels = (Color[])pixels.Clone(); }
        /// <summary>
        /// Always clamps and ignores wrapMode, unlike Unity under Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = c; }
        public void Apply() { }
        /// <summary>Copies pixels from the active render texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            // With no active render texture the pixels become clear; Unity reads from the screen.
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, src != null ? src.GetPixel((int)source.x + x, (int)source.y + y) : Color.clear);
        }
    }

    public class RenderTexture : Texture
    {
        internal Color[] m_pixels;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; m_pixels = new Color[width * height]; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Always a new texture, never pooled as in Unity, and ReleaseTemporary does nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depth);
        public static void ReleaseTemporary(RenderTexture temp) { }
        internal Color GetPixel(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? m_pixels[y * width + x] : Color.clear;
    }

    public static class Graphics
    {
        /// <summary>Copies a texture's pixels into a render texture, scaled to its size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (!(source is Texture2D src) || dest == null || src.width == 0 || src.height == 0) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.m_pixels[y * dest.width + x] = src.GetPixel(x * src.width / dest.width, y * src.height / dest.height);
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        /// <summary>In pixels from the rect's corner; Create takes it as a fraction of the rect.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
