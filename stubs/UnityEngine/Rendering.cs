// Stand-in for the Unity engine: materials, shaders, textures, sprites, meshes, renderers, cameras, lights, LOD and UnityEngine.Rendering enums (plain data, no drawing).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum LightShadowResolution { FromQualitySettings = -1, Low, Medium, High, VeryHigh }
    /// <summary>
    /// Always null in this stub, so code reading it behaves as if the built-in pipeline were
    /// active; Unity returns the active render pipeline asset when one is set.
    /// </summary>
    public static class GraphicsSettings { public static object currentRenderPipeline => null; }
}

namespace UnityEngine
{
    using MeshTopology = UnityEngine.Rendering.MeshTopology;
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBAHalf = 17, RGBAFloat = 20, BC7 = 25 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, RFloat = 14 }

    public class Shader : Object
    {
        internal static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        internal readonly List<(string name, ShaderPropertyType type)> m_Props = new List<(string, ShaderPropertyType)>
        { ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_BaseColor", ShaderPropertyType.Color), ("_BaseMap", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color) };
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name yields a shader, created on first request and cached, unlike
            // Unity, whose Shader.Find returns null when no shader of that name exists.
            if (!s_Shaders.TryGetValue(name, out var s) || !s) s_Shaders[name] = s = new Shader { name = name };
            return s;
        }
        /// <summary>
        /// The id is the string's hash code, which can collide between different names, unlike
        /// Unity, which hands out a unique id for each property name.
        /// </summary>
        public static int PropertyToID(string name) => name == null ? 0 : name.GetHashCode();
        public bool isSupported => true;
        public int renderQueue => 2000;
        public int GetPropertyCount() => m_Props.Count;
        public string GetPropertyName(int propertyIndex) => m_Props[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_Props[propertyIndex].type;
        public int FindPropertyIndex(string propertyName) => m_Props.FindIndex(p => p.name == propertyName);
        public static void SetGlobalFloat(string name, float value) { }
        public static void SetGlobalColor(string name, Color value) { }
        public static void SetGlobalVector(string name, Vector4 value) { }
        public static void SetGlobalTexture(string name, Texture value) { }
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_Props = new Dictionary<string, object>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source.m_Props) m_Props[kv.Key] = kv.Value;
            foreach (var k in source.m_Keywords) m_Keywords.Add(k);
        }
        public Material(string contents) { shader = Shader.Find("Standard"); }
        /// <summary>
        /// Int-id properties are stored under "#" plus the number, a key apart from the name, so a
        /// value set by name is not read back through PropertyToID(name), nor the reverse. In Unity
        /// both forms address the same property. HasProperty(int) also never matches the shader's
        /// listed names.
        /// </summary>
        static string N(int id) => "#" + id;
        object Get(string n) => m_Props.TryGetValue(n, out var v) ? v : null;
        public Color color { get => GetColor("_Color"); set { SetColor("_Color", value); SetColor("_BaseColor", value); } }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public string[] shaderKeywords { get => m_Keywords.ToArray(); set { m_Keywords.Clear(); foreach (var k in value) m_Keywords.Add(k); } }
        public int passCount => 1;
        public bool HasProperty(string name) => m_Props.ContainsKey(name) || (shader != null && shader.FindPropertyIndex(name) >= 0);
        public bool HasProperty(int nameID) => HasProperty(N(nameID));
        public bool HasColor(string name) => HasProperty(name);
        public bool HasFloat(string name) => HasProperty(name);
        public bool HasTexture(string name) => HasProperty(name);
        public void SetColor(string name, Color value) => m_Props[name] = value;
        public void SetColor(int nameID, Color value) => m_Props[N(nameID)] = value;
        public Color GetColor(string name) => Get(name) is Color c ? c : (name == "_Color" || name == "_BaseColor" ? Color.white : default);
        public Color GetColor(int nameID) => Get(N(nameID)) is Color c ? c : default;
        public void SetFloat(string name, float value) => m_Props[name] = value;
        public void SetFloat(int nameID, float value) => m_Props[N(nameID)] = value;
        public float GetFloat(string name) => Get(name) is float f ? f : 0f;
        public float GetFloat(int nameID) => Get(N(nameID)) is float f ? f : 0f;
        public void SetInt(string name, int value) => m_Props[name] = (float)value;
        public void SetInt(int nameID, int value) => m_Props[N(nameID)] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInteger(string name, int value) => SetInt(name, value);
        public int GetInteger(string name) => GetInt(name);
        public void SetVector(string name, Vector4 value) => m_Props[name] = value;
        public void SetVector(int nameID, Vector4 value) => m_Props[N(nameID)] = value;
        public Vector4 GetVector(string name) => Get(name) is Vector4 v ? v : default;
        public Vector4 GetVector(int nameID) => Get(N(nameID)) is Vector4 v ? v : default;
        public void SetTexture(string name, Texture value) => m_Props[name] = value;
        public void SetTexture(int nameID, Texture value) => m_Props[N(nameID)] = value;
        public Texture GetTexture(string name) => Get(name) as Texture;
        public Texture GetTexture(int nameID) => Get(N(nameID)) as Texture;
        public void SetTextureOffset(string name, Vector2 value) => m_Props[name + "_ST_O"] = value;
        public Vector2 GetTextureOffset(string name) => Get(name + "_ST_O") is Vector2 v ? v : Vector2.zero;
        public void SetTextureScale(string name, Vector2 value) => m_Props[name + "_ST_S"] = value;
        public Vector2 GetTextureScale(string name) => Get(name + "_ST_S") is Vector2 v ? v : Vector2.one;
        public void SetMatrix(string name, Matrix4x4 value) => m_Props[name] = value;
        public void SetFloatArray(string name, float[] values) => m_Props[name] = values;
        public void SetVectorArray(string name, Vector4[] values) => m_Props[name] = values;
        public void SetColorArray(string name, Color[] values) => m_Props[name] = values;
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string val) => m_Props["tag:" + tag] = val;
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => Get("tag:" + tag) as string ?? defaultValue;
        public bool SetPass(int pass) => true;
        public void CopyPropertiesFromMaterial(Material mat) { foreach (var kv in mat.m_Props) m_Props[kv.Key] = kv.Value; }
        /// <summary>
        /// Only the main color is interpolated in this stub; Unity's Material.Lerp blends all
        /// colors and floats of the two materials.
        /// </summary>
        public void Lerp(Material start, Material end, float t) => color = Color.Lerp(start.color, end.color, t);
    }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> m_Props = new Dictionary<string, object>();
        public bool isEmpty => m_Props.Count == 0;
        public void Clear() => m_Props.Clear();
        static string N(int id) => "#" + id;
        public void SetColor(string name, Color value) => m_Props[name] = value;
        public void SetColor(int nameID, Color value) => m_Props[N(nameID)] = value;
        public Color GetColor(string name) => m_Props.TryGetValue(name, out var v) && v is Color c ? c : default;
        public Color GetColor(int nameID) => GetColor(N(nameID));
        public void SetFloat(string name, float value) => m_Props[name] = value;
        public void SetFloat(int nameID, float value) => m_Props[N(nameID)] = value;
        public float GetFloat(string name) => m_Props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(N(nameID));
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetVector(string name, Vector4 value) => m_Props[name] = value;
        public void SetVector(int nameID, Vector4 value) => m_Props[N(nameID)] = value;
        public Vector4 GetVector(string name) => m_Props.TryGetValue(name, out var v) && v is Vector4 f ? f : default;
        public void SetTexture(string name, Texture value) => m_Props[name] = value;
        public void SetTexture(int nameID, Texture value) => m_Props[N(nameID)] = value;
        public Texture GetTexture(string name) => m_Props.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetMatrix(string name, Matrix4x4 value) => m_Props[name] = value;
        public void SetFloatArray(string name, float[] values) => m_Props[name] = values;
        public void SetVectorArray(string name, Vector4[] values) => m_Props[name] = values;
        public bool HasProperty(string name) => m_Props.ContainsKey(name);
        internal void CopyTo(MaterialPropertyBlock other) { other.m_Props.Clear(); foreach (var kv in m_Props) other.m_Props[kv.Key] = kv.Value; }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>
        /// U and V share one field here, so setting either changes both, unlike Unity, where
        /// wrapModeU and wrapModeV set each axis on its own.
        /// </summary>
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        /// <summary>
        /// Always 1 in this stub, even when the texture was created with a mip chain; in Unity this
        /// reports the real number of mip levels.
        /// </summary>
        public int mipmapCount => 1;
        public Vector2 texelSize => new Vector2(width == 0 ? 0 : 1f / width, height == 0 ? 0 : 1f / height);
        public IntPtr GetNativeTexturePtr() => IntPtr.Zero;
    }

    public class Texture2D : Texture
    {
        Color[] m_Pixels;
        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;
        public bool isReadable => true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            base.width = Math.Max(1, width); base.height = Math.Max(1, height); format = textureFormat;
            m_Pixels = new Color[base.width * base.height];
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount > 1, linear) { }
        static Texture2D s_White, s_Black, s_Gray, s_Red;
        static Texture2D Solid(ref Texture2D t, Color c, string n) { if (!t) { t = new Texture2D(4, 4) { name = n }; t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); } return t; }
        public static Texture2D whiteTexture => Solid(ref s_White, Color.white, "White");
        public static Texture2D blackTexture => Solid(ref s_Black, Color.black, "Black");
        public static Texture2D grayTexture => Solid(ref s_Gray, Color.gray, "Gray");
        public static Texture2D redTexture => Solid(ref s_Red, Color.red, "Red");
        /// <summary>
        /// This shares the gray texture's cache slot, so it returns the very same gray object as
        /// grayTexture. That object is named by whichever property was read first. In Unity
        /// normalTexture is a separate flat-normal texture.
        /// </summary>
        public static Texture2D normalTexture => Solid(ref s_Gray, Color.gray, "Normal");
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color; }
        public Color GetPixel(int x, int y) { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); return m_Pixels[y * width + x]; }
        /// <summary>
        /// Samples the nearest pixel with no filtering, and clamps through GetPixel whatever the
        /// wrap mode; Unity interpolates bilinearly between four texels.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * width), (int)(v * height));
        public void SetPixels(Color[] colors) { for (int i = 0; i < Math.Min(colors.Length, m_Pixels.Length); i++) m_Pixels[i] = colors[i]; }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        { for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]); }
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public Color32[] GetPixels32() => m_Pixels.Select(c => (Color32)c).ToArray();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int width, int height) { base.width = width; base.height = height; m_Pixels = new Color[width * height]; return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        /// <summary>
        /// No image is decoded. Only a PNG-style header supplies a size, and every pixel is then
        /// set to white. Any other array of 24 or more bytes still returns true and leaves the
        /// texture unchanged, unlike Unity, which returns false for data it cannot decode.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24) return false;
            // PNG header: width/height as big-endian ints at bytes 16..23
            if (data[0] == 0x89 && data[1] == (byte)'P')
            {
                int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
                if (w > 0 && h > 0 && w < 16384 && h < 16384) { Reinitialize(w, h); for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = Color.white; }
            }
            return true;
        }
        /// <summary>
        /// Always an empty array here; Unity returns the encoded PNG bytes.
        /// </summary>
        public byte[] EncodeToPNG() => new byte[0];
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { base.width = width; base.height = height; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        public static RenderTexture active { get; set; }
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }
    public class Cubemap : Texture { }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>
        /// Centered on the origin whatever the pivot, unlike Unity, where the sprite's bounds are
        /// offset by its pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public Vector4 border { get; private set; }
        /// <summary>
        /// A fixed unit square in this stub, whatever the sprite's rect; Unity derives these UVs
        /// from where the rect lies on the texture.
        /// </summary>
        public Vector2[] uv => new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border, name = texture != null ? texture.name : "" };
    }

    public class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        readonly List<int[]> m_Sub = new List<int[]> { new int[0] };
        Bounds m_Bounds;
        public Mesh() { }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; RecalculateBounds(); } }
        public int vertexCount => m_Vertices.Length;
        public int[] triangles { get => m_Sub.SelectMany(s => s).ToArray(); set { m_Sub.Clear(); m_Sub.Add(value != null ? (int[])value.Clone() : new int[0]); } }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public int subMeshCount { get => m_Sub.Count; set { while (m_Sub.Count < value) m_Sub.Add(new int[0]); while (m_Sub.Count > value && m_Sub.Count > 1) m_Sub.RemoveAt(m_Sub.Count - 1); } }
        public bool isReadable => true;
        public void MarkDynamic() { }
        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored, and tangents, uv2 and colors32 are kept, whereas Unity's
        /// Mesh.Clear empties all vertex data.
        /// </summary>
        public void Clear(bool keepVertexLayout) { m_Vertices = new Vector3[0]; m_Sub.Clear(); m_Sub.Add(new int[0]); normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; m_Bounds = default; }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero); foreach (var v in m_Vertices) b.Encapsulate(v); m_Bounds = b;
        }
        /// <summary>
        /// Every normal is set to up, ignoring the triangles; Unity computes normals from the
        /// triangle faces.
        /// </summary>
        public void RecalculateNormals() { normals = Enumerable.Repeat(Vector3.up, m_Vertices.Length).ToArray(); }
        public void RecalculateTangents() { }
        public void Optimize() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices, int start, int length) => vertices = inVertices.Skip(start).Take(length).ToArray();
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(this.normals); }
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); else uv2 = uvs.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; else uv2 = uvs; }
        public void SetUVs(int channel, List<Vector3> uvs) => SetUVs(channel, uvs.Select(v => (Vector2)v).ToList());
        public void SetUVs(int channel, List<Vector4> uvs) => SetUVs(channel, uvs.Select(v => new Vector2(v.x, v.y)).ToList());
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(channel == 0 ? uv : uv2); }
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh, calculateBounds, 0);
        /// <summary>
        /// baseVertex is ignored and the indices are not checked against vertexCount, unlike Unity,
        /// which adds baseVertex to each index and rejects out-of-range indices.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex)
        {
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            m_Sub[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), submesh, calculateBounds, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex) => SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);
        public int[] GetTriangles(int submesh) => (int[])m_Sub[submesh].Clone();
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(m_Sub[submesh]); }
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        /// <summary>
        /// The topology is ignored, so the indices are stored as plain triangles.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetTriangles(indices, submesh, true, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) => SetTriangles(indices, submesh, calculateBounds, 0);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(indices.ToArray(), submesh, calculateBounds, baseVertex);
        /// <summary>
        /// Only positions and triangles are merged. mergeSubMeshes and subMeshIndex are ignored,
        /// and every submesh of each input goes into one list. Normals, UVs and colors of the
        /// result are not set, unlike Unity, which combines all vertex attributes and can keep
        /// submeshes apart.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var vs = new List<Vector3>(); var ts = new List<int>();
            foreach (var ci in combine)
            {
                if (ci.mesh == null) continue;
                int off = vs.Count;
                vs.AddRange(useMatrices ? ci.mesh.m_Vertices.Select(v => ci.transform.MultiplyPoint3x4(v)) : ci.mesh.m_Vertices);
                ts.AddRange(ci.mesh.triangles.Select(i => i + off));
            }
            vertices = vs.ToArray(); triangles = ts.ToArray();
        }
    }
    public struct CombineInstance { public Mesh mesh { get; set; } public int subMeshIndex { get; set; } public Matrix4x4 transform { get; set; } }

    public class MeshFilter : Component
    {
        Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Mesh mesh { get => m_Mesh ?? (m_Mesh = new Mesh()); set => m_Mesh = value; }
    }

    public class Renderer : Component
    {
        protected Material[] m_Materials = new Material[0];
        MaterialPropertyBlock m_Block;
        bool m_Instanced;
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Here this only means enabled and active in the hierarchy; Unity's isVisible is true only
        /// when some camera actually sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int lightmapIndex { get; set; } = -1;
        public UnityEngine.Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public UnityEngine.Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        public Material material
        {
            get { Instance(); return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set => sharedMaterial = value;
        }
        public Material[] materials { get { Instance(); return (Material[])m_Materials.Clone(); } set => sharedMaterials = value; }
        void Instance()
        {
            if (m_Instanced) return;
            m_Instanced = true;
            for (int i = 0; i < m_Materials.Length; i++)
                if (m_Materials[i] != null) m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }
        public void SetSharedMaterials(List<Material> m) => sharedMaterials = m.ToArray();
        public void SetMaterials(List<Material> m) => sharedMaterials = m.ToArray();
        public bool HasPropertyBlock() => m_Block != null && !m_Block.isEmpty;
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) { m_Block = null; return; } m_Block = new MaterialPropertyBlock(); properties.CopyTo(m_Block); }
        /// <summary>
        /// The material index is ignored, so one block serves every material slot, unlike Unity,
        /// which can keep a block per material.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); m_Block?.CopyTo(dest); }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);
        /// <summary>
        /// Assignments to localBounds and bounds are dropped on the base renderer, whereas Unity
        /// lets them override the computed bounds.
        /// </summary>
        public virtual Bounds localBounds { get => LocalMeshBounds(); set { } }
        public virtual Bounds bounds
        {
            get
            {
                var lb = localBounds; var t = transform; Vector3 c = lb.center, e = lb.extents;
                var b = new Bounds(t.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
            set { }
        }
        internal virtual Bounds LocalMeshBounds() { var mf = GetComponent<MeshFilter>(); return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero); }
    }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public class MeshRenderer : Renderer { public Mesh additionalVertexStreams { get; set; } }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public bool updateWhenOffscreen { get; set; }
        Bounds? m_Local;
        public override Bounds localBounds { get => m_Local ?? (sharedMesh != null ? sharedMesh.bounds : default); set => m_Local = value; }
        /// <summary>
        /// Copies the unskinned shared mesh, so bones and blend shapes have no effect, unlike
        /// Unity, which bakes the current skinned pose.
        /// </summary>
        public void BakeMesh(Mesh mesh) { if (sharedMesh != null) { mesh.vertices = sharedMesh.vertices; mesh.triangles = sharedMesh.triangles; } }
        public void BakeMesh(Mesh mesh, bool useScale) => BakeMesh(mesh);
        public float GetBlendShapeWeight(int index) => 0f;
        public void SetBlendShapeWeight(int index, float value) { }
    }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
        internal override Bounds LocalMeshBounds() => sprite != null ? sprite.bounds : default;
    }
    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[2];
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPositions(Vector3[] positions) { m_Positions = (Vector3[])positions.Clone(); }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, m_Positions.Length); Array.Copy(m_Positions, positions, n); return n; }
        public void SetWidth(float start, float end) { startWidth = start; endWidth = end; }
        public void SetColors(Color start, Color end) { startColor = start; endColor = end; }
        public void SetVertexCount(int count) => positionCount = count;
        internal override Bounds LocalMeshBounds()
        {
            if (m_Positions.Length == 0) return default;
            var b = new Bounds(m_Positions[0], Vector3.zero); foreach (var p in m_Positions) b.Encapsulate(p); return b;
        }
    }
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool autodestruct { get; set; }
        public void Clear() { }
    }

    public class Camera : Behaviour
    {
        static readonly List<Camera> s_All = new List<Camera>();
        public Camera() { s_All.Add(this); }
        /// <summary>
        /// When no active camera is tagged MainCamera, any active camera is returned, unlike Unity,
        /// which then returns null.
        /// </summary>
        public static Camera main => s_All.FirstOrDefault(c => c && c.isActiveAndEnabled && c.CompareTag("MainCamera")) ?? s_All.FirstOrDefault(c => c && c.isActiveAndEnabled);
        /// <summary>
        /// Always the main camera in this stub; in Unity this is the camera rendering right now.
        /// </summary>
        public static Camera current => main;
        public static Camera[] allCameras => s_All.Where(c => c && c.isActiveAndEnabled).ToArray();
        public static int allCamerasCount => allCameras.Length;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect { get; set; } = 16f / 9f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        /// <summary>
        /// Stays identity unless set, and is not derived from fieldOfView, aspect or the clip
        /// planes as Unity's projection matrix is.
        /// </summary>
        public Matrix4x4 projectionMatrix { get; set; } = Matrix4x4.identity;
        public void Render() { }
        public void ResetProjectionMatrix() { }
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = transform.InverseTransformPoint(position);
            if (orthographic) return new Vector3(l.x / (orthographicSize * 2f * aspect) + 0.5f, l.y / (orthographicSize * 2f) + 0.5f, l.z);
            float th = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = l.z == 0 ? 1e-5f : l.z;
            return new Vector3(l.x / (z * th * aspect) * 0.5f + 0.5f, l.y / (z * th) * 0.5f + 0.5f, l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float th = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            // Always uses perspective math, even for an orthographic camera, unlike Unity and
            // unlike WorldToViewportPoint above.
            var l = new Vector3((position.x - 0.5f) * 2f * position.z * th * aspect, (position.y - 0.5f) * 2f * position.z * th, position.z);
            return transform.TransformPoint(l);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
        public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);
        public Ray ViewportPointToRay(Vector3 position) { var p = ViewportToWorldPoint(new Vector3(position.x, position.y, 1f)); return new Ray(transform.position, p - transform.position); }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
    }

    public enum ReflectionProbeMode { Baked, Realtime, Custom }
    public class ReflectionProbe : Behaviour { public ReflectionProbeMode mode { get; set; } public Vector3 size { get; set; } = Vector3.one * 10; public int RenderProbe() => 0; }
    public class LODGroup : Component
    {
        LOD[] m_Lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public int lodCount => m_Lods.Length;
        public LOD[] GetLODs() => (LOD[])m_Lods.Clone();
        public void SetLODs(LOD[] lods) => m_Lods = (LOD[])lods.Clone();
        public void RecalculateBounds() { }
        public void ForceLOD(int index) { }
    }
    public struct LOD { public float screenRelativeTransitionHeight; public Renderer[] renderers; public LOD(float h, Renderer[] r) { screenRelativeTransitionHeight = h; renderers = r; } }

    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices) { }
        public static void Blit(Texture source, RenderTexture dest) { }
    }
    public static class GL { public static void PushMatrix() { } public static void PopMatrix() { } public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { } }
    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Color ambientLight { get; set; } = Color.gray;
        public static float ambientIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
    }
    public static class Gizmos
    {
        public static Color color { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}
