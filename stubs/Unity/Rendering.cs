// Stand-in for Unity's rendering objects as plain data: meshes, shaders, materials, renderers,
// textures, sprites, lights, cameras, render settings. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Mesh : Object
    {
        Vector3[] verts = Array.Empty<Vector3>();
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;
        public bool isReadable => true;
        public Mesh() { name = "Mesh"; }
        /// <summary>
        /// The submesh argument is ignored and the indices replace the single triangle array,
        /// whereas Unity sets them for the given submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        /// <summary>
        /// Colors survive Clear here, while Unity's Mesh.Clear drops all vertex data, colors
        /// included.
        /// </summary>
        public void Clear() { verts = Array.Empty<Vector3>(); triangles = Array.Empty<int>(); normals = Array.Empty<Vector3>(); uv = Array.Empty<Vector2>(); }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var f = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
        public void MarkDynamic() { }
        /// <summary>
        /// Every attribute reports Float32 in stream 0 at offset 0. The stride is fixed at 12 and
        /// the buffer holds only positions, while in Unity these follow the mesh's real vertex
        /// layout, with normals, UVs and other attributes sharing the stream.
        /// </summary>
        public UnityEngine.Rendering.VertexAttributeFormat GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute attr) => UnityEngine.Rendering.VertexAttributeFormat.Float32;
        public int GetVertexAttributeStream(UnityEngine.Rendering.VertexAttribute attr) => 0;
        public int GetVertexAttributeOffset(UnityEngine.Rendering.VertexAttribute attr) => 0;
        public int GetVertexBufferStride(int stream) => 12;
        public GraphicsBuffer GetVertexBuffer(int stream) => new GraphicsBuffer(verts.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray());

        /// <summary>The unit primitives CreatePrimitive gives (bounds only).</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            var size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f)
                : type == PrimitiveType.Capsule ? new Vector3(1f, 2f, 1f) : type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            var h = size * 0.5f;
            m.vertices = new[] { -h, h };
            return m;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, while Unity returns null when no shader of that name
        /// exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        /// <summary>
        /// No properties are ever reported, unlike Unity, which lists the shader's declared
        /// properties.
        /// </summary>
        public int GetPropertyCount() => 0;
        public string GetPropertyName(int index) => "";
        public UnityEngine.Rendering.ShaderPropertyType GetPropertyType(int index) => UnityEngine.Rendering.ShaderPropertyType.Float;
    }

    /// <summary>A GPU buffer's contents, kept in memory.</summary>
    public sealed class GraphicsBuffer : IDisposable
    {
        readonly float[] data;
        internal GraphicsBuffer(float[] data) { this.data = data; }
        public void GetData(Array into) => Array.Copy(data, into, Math.Min(data.Length, into.Length));
        public void Dispose() { }
    }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        /// <summary>
        /// The format and mipChain arguments are ignored, and the pixels are always kept as Color
        /// values.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            Reinitialize(width, height);
        }
        public bool Reinitialize(int w, int h)
        {
            width = w; height = h; pixels = new Color[w * h];
            return true;
        }
        /// <summary>
        /// Out-of-range coordinates are dropped here, while Unity wraps or clamps them according to
        /// wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// The array replaces the pixels whatever its length, whereas Unity requires exactly width
        /// times height entries.
        /// </summary>
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void SetPixels32(Color32[] colors) => pixels = colors.Select(c => (Color)c).ToArray();
        /// <summary>
        /// Does nothing, so the texture keeps its pixels, while Unity copies them from the active
        /// RenderTexture.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public enum RenderTextureFormat { ARGB32, Default }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        /// <summary>
        /// Every call makes a new texture and ReleaseTemporary does nothing, unlike Unity, which
        /// pools and reuses temporaries.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depth);
        public static void ReleaseTemporary(RenderTexture t) { }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, name = texture?.name, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public readonly HashSet<string> EnabledKeywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var p in source.props) props[p.Key] = p.Value;
            EnabledKeywords.UnionWith(source.EnabledKeywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// Always true, while Unity answers false for properties that the material's shader doesn't
        /// declare.
        /// </summary>
        public bool HasProperty(string name) => true;
        public bool HasProperty(int id) => true;
        public void SetColor(string name, Color c) => props[name] = c;
        public Color GetColor(string name) => props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float f) => props[name] = f;
        public float GetFloat(string name) => props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int i) => props[name] = (float)i;
        public void SetTexture(string name, Texture t) => props[name] = t;
        public Texture GetTexture(string name) => props.TryGetValue(name, out var v) ? v as Texture : null;
        public Vector4 GetVector(string name) => props.TryGetValue(name, out var v) && v is Vector4 x ? x : Vector4.zero;
        public void SetTextureOffset(string name, Vector2 offset) => props[name + "_ST_offset"] = offset;
        public void SetTextureScale(string name, Vector2 scale) => props[name + "_ST_scale"] = scale;
        public string[] shaderKeywords { get => EnabledKeywords.ToArray(); set { EnabledKeywords.Clear(); EnabledKeywords.UnionWith(value); } }
        public void EnableKeyword(string k) => EnabledKeywords.Add(k);
        public void SetOverrideTag(string tag, string value) => props["tag:" + tag] = value;
    }


    public class Renderer : Component
    {
        Material[] mats = { };
        bool instanced;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get => mats.FirstOrDefault(); set => mats = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
        public Material material
        {
            get { Instance(); return mats.FirstOrDefault(); }
            set { mats = new[] { value }; instanced = true; }
        }
        public Material[] materials { get { Instance(); return (Material[])mats.Clone(); } set { mats = (Material[])value.Clone(); instanced = true; } }
        void Instance()
        {
            if (instanced) return;
            instanced = true;
            mats = mats.Select(m => m == null ? null : new Material(m)).ToArray();
        }
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                return Physics.WorldBounds(transform, local);
            }
        }
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public void GetPropertyBlock(MaterialPropertyBlock block) => block.CopyFrom(this.block);
        public void SetPropertyBlock(MaterialPropertyBlock block) => this.block.CopyFrom(block);
        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex) => block.CopyFrom(GetBlock(materialIndex));
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex) => GetBlock(materialIndex).CopyFrom(block);
        public bool HasPropertyBlock() => !this.block.isEmpty || blocks.Values.Any(b => !b.isEmpty);
        readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        MaterialPropertyBlock GetBlock(int i) { if (!blocks.TryGetValue(i, out var b)) blocks[i] = b = new MaterialPropertyBlock(); return b; }
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal void CopyFrom(MaterialPropertyBlock other) { values.Clear(); foreach (var p in other.values) values[p.Key] = p.Value; }
        public void SetColor(string name, Color c) => values[name] = c;
        public void SetFloat(string name, float f) => values[name] = f;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : Color.clear;
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
    }

    public class MeshRenderer : Renderer { }
    public class TrailRenderer : Renderer
    {
        public float time { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public void Clear() { }
    }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
    }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Falls back to any camera when none is tagged MainCamera, whereas Unity gives null then.
        /// </summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.CompareTag("MainCamera"))
            ?? Object.FindFirstObjectByType<Camera>();
        /// <summary>
        /// Always main here, while Unity gives the camera currently rendering, or null outside
        /// rendering.
        /// </summary>
        public static Camera current => main;
        public float fieldOfView { get; set; } = 60f;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var local = transform.InverseTransformPoint(p);
            if (Mathf.Abs(local.z) < 1e-5f) local.z = 1e-5f;
            float f = Screen.height * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(Screen.width * 0.5f + local.x / local.z * f, Screen.height * 0.5f + local.y / local.z * f, local.z);
        }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static Color ambientSkyColor { get; set; } = new Color(0.5f, 0.6f, 0.7f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.4f, 0.4f, 0.4f);
        public static Color ambientGroundColor { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static float ambientIntensity { get; set; } = 1f;
        public static float reflectionIntensity { get; set; } = 1f;
        public static Light sun { get; set; }
    }

    public static class Graphics
    {
        /// <summary>
        /// Both overloads leave dest as it was, unlike Unity, which copies source into it.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8 }
}
