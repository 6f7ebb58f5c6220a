// Stand-in for UnityEngine's rendering objects as plain data (CoreModule, ImageConversionModule, AssetBundleModule):
// Material, Shader, Texture/Texture2D/RenderTexture, ImageConversion, Mesh, GraphicsBuffer, Sprite, Renderer,
// MeshRenderer, MeshFilter, LineRenderer, Light, Camera, LODGroup, Graphics, AssetBundle, and UnityEngine.Rendering enums.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum VertexAttribute { Position = 0, Normal = 1, Tangent = 2, Color = 3, TexCoord0 = 4 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum VertexAttributeFormat { Float32 = 0, Float16 = 1, UNorm8 = 2, SNorm8 = 3, UNorm16 = 4, SNorm16 = 5 }

    public struct SubMeshDescriptor
    {
        public int baseVertex { get; set; }
        public int indexCount { get; set; }
        public int indexStart { get; set; }
        public MeshTopology topology { get; set; }
    }
}

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, BGRA32 = 14 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        // Shaders have no source here: Find hands out one Shader object per name.
        public static Shader Find(string name)
        {
            // Any name gives a Shader here, made on first request and reused for that name while
            // it lives; Unity's Shader.Find returns null when no shader has that name.
            lock (Known) return Known.TryGetValue(name, out var s) && s ? s : Known[name] = new Shader { name = name };
        }
    }

    public class Material : Object
    {
        private Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private Dictionary<string, float> _floats = new Dictionary<string, float>();
        private Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private Dictionary<string, (Vector2 scale, Vector2 offset)> _st = new Dictionary<string, (Vector2, Vector2)>();
        private HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source) { CopyFrom(source); }
        public Material(IntPtr pointer) : base(pointer) { }

        public Shader shader { get; set; }

        private void CopyFrom(Material m)
        {
            shader = m.shader; name = m.name;
            _colors = new Dictionary<string, Color>(m._colors);
            _floats = new Dictionary<string, float>(m._floats);
            _textures = new Dictionary<string, Texture>(m._textures);
            _st = new Dictionary<string, (Vector2, Vector2)>(m._st);
            _keywords = new HashSet<string>(m._keywords);
        }
        internal override Object Copy() => new Material(this);

        /// <summary>
        /// True only for names set through this material's own setters (the texture scale and
        /// offset setters count, as they add a texture entry); Unity instead reports whether the
        /// material's shader declares the property.
        /// </summary>
        public bool HasProperty(string n) => _colors.ContainsKey(n) || _floats.ContainsKey(n) || _textures.ContainsKey(n);
        public void SetColor(string n, Color c) => _colors[n] = c;
        public Color GetColor(string n) => _colors.TryGetValue(n, out var c) ? c : default;
        public void SetFloat(string n, float v) => _floats[n] = v;
        public void SetTexture(string n, Texture t) => _textures[n] = t;
        public Texture GetTexture(string n) => _textures.TryGetValue(n, out var t) ? t : null;
        public Il2CppStringArray GetTexturePropertyNames() => _textures.Keys.ToArray();
        public void SetTextureScale(string n, Vector2 s) { _textures.TryAdd(n, null); _st[n] = (s, GetTextureOffset(n)); }
        public Vector2 GetTextureScale(string n) => _st.TryGetValue(n, out var st) ? st.scale : Vector2.one;
        public void SetTextureOffset(string n, Vector2 o) { _textures.TryAdd(n, null); _st[n] = (GetTextureScale(n), o); }
        public Vector2 GetTextureOffset(string n) => _st.TryGetValue(n, out var st) ? st.offset : Vector2.zero;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
    }

    public sealed class MaterialPropertyBlock : Il2CppSystem.Object
    {
        internal readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();
        public void SetColor(string n, Color c) => Colors[n] = c;
    }

    public class Texture : Object
    {
        public Texture() { }
        public Texture(IntPtr pointer) : base(pointer) { }
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        // Pixels bottom row first, as Unity keeps them.
        internal Color32[] pixels = new Color32[0];
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat;
            pixels = new Color32[width * height];
        }
        public Texture2D(IntPtr pointer) : base(pointer) { }

        internal TextureFormat format;

        /// <summary>
        /// Does nothing in this stub, as there is no GPU copy; in Unity, Apply uploads the changed
        /// pixels to the graphics card.
        /// </summary>
        public void Apply() { }
        /// <summary>
        /// Both arguments are ignored, so the texture stays readable; in Unity,
        /// makeNoLongerReadable true frees the CPU copy and later pixel reads fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public Il2CppStructArray<Color32> GetPixels32() => pixels;
        public void SetPixels32(Il2CppStructArray<Color32> colors) => pixels = colors;
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        public void LoadRawTextureData(Il2CppStructArray<byte> data)
        {
            int bpp = format == TextureFormat.RGB24 ? 3 : 4;
            if (data.Length < width * height * bpp) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < width * height; i++)
            {
                int o = i * bpp;
                pixels[i] = format == TextureFormat.BGRA32 ? new Color32(data[o + 2], data[o + 1], data[o], data[o + 3])
                    : new Color32(data[o], data[o + 1], data[o + 2], bpp == 4 ? data[o + 3] : (byte)255);
            }
        }

        // Copies from the active render texture into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (dx >= width || dy >= height) continue;
                    pixels[dy * width + dx] = src != null && sx < src.width && sy < src.height ? src.pixels[sy * src.width + sx] : default;
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; pixels = new Color32[width * height]; }
        /// <summary>
        /// The format is ignored, and in both constructors the depth too, so only the pixel size is
        /// kept; Unity allocates a depth buffer and a texture of the requested format.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Each call makes a new texture here; Unity's GetTemporary may hand back a pooled texture
        /// of matching size and format.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
        /// <summary>
        /// Empty here, so the pixels stay; Unity's Release frees the texture's GPU memory.
        /// </summary>
        public void Release() { }
    }

    public sealed class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        // Samples source (nearest) at uv * scale + offset for each destination pixel.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    // The source's filterMode and wrapMode are ignored, and coordinates past the
                    // edge clamp: with offset.x 0.5, the right half of dest repeats the source's
                    // last column, where Unity with Repeat would tile from its left side.
                    float u = (x + 0.5f) / dest.width * scale.x + offset.x, v = (y + 0.5f) / dest.height * scale.y + offset.y;
                    int sx = Math.Clamp((int)(u * source.width), 0, source.width - 1), sy = Math.Clamp((int)(v * source.height), 0, source.height - 1);
                    dest.pixels[y * dest.width + x] = source.pixels.Length > 0 ? source.pixels[sy * source.width + sx] : default;
                }
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    // PNG reading and writing (8-bit grey, grey+alpha, RGB, RGBA, palette; not interlaced).
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            byte[] d = data;
            // Only PNG data passes the header test here; Unity's LoadImage also decodes JPG.
            if (d == null || d.Length < 33 || d[1] != 'P' || d[2] != 'N' || d[3] != 'G') return false;
            try
            {
                int w = BE(d, 16), h = BE(d, 20), depth = d[24], type = d[25];
                // 16-bit and other bit depths, and interlaced images, return false here, while
                // Unity loads them.
                if (depth != 8 || d[28] != 0) return false;
                var idat = new MemoryStream(); byte[] pal = null, trns = null;
                for (int p = 8; p + 8 <= d.Length;)
                {
                    int len = BE(d, p); string kind = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
                    if (kind == "IDAT") idat.Write(d, p + 8, len);
                    else if (kind == "PLTE") pal = d.Skip(p + 8).Take(len).ToArray();
                    else if (kind == "tRNS") trns = d.Skip(p + 8).Take(len).ToArray();
                    else if (kind == "IEND") break;
                    p += len + 12;
                }
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                byte[] r = raw.ToArray();
                int bpp = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
                if (bpp == 0) return false;
                int stride = w * bpp;
                var px = new Color32[w * h];
                var prev = new byte[stride]; var cur = new byte[stride];
                for (int y = 0; y < h; y++)
                {
                    int f = r[y * (stride + 1)];
                    Buffer.BlockCopy(r, y * (stride + 1) + 1, cur, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                        cur[i] += (byte)(f switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0 });
                    }
                    for (int x = 0; x < w; x++)
                    {
                        int o = x * bpp;
                        px[(h - 1 - y) * w + x] = type switch
                        {
                            0 => new Color32(cur[o], cur[o], cur[o], 255),
                            2 => new Color32(cur[o], cur[o + 1], cur[o + 2], 255),
                            3 => new Color32(pal[cur[o] * 3], pal[cur[o] * 3 + 1], pal[cur[o] * 3 + 2], trns != null && cur[o] < trns.Length ? trns[cur[o]] : (byte)255),
                            4 => new Color32(cur[o], cur[o], cur[o], cur[o + 1]),
                            _ => new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]),
                        };
                    }
                    (prev, cur) = (cur, prev);
                }
                // Only width, height and pixels change, so the texture keeps its format and
                // markNonReadable has no effect; Unity reformats the texture and frees its CPU
                // copy when markNonReadable is true.
                tex.width = w; tex.height = h; tex.pixels = px;
                return true;
            }
            catch (Exception) { return false; }
        }

        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = h - 1; y >= 0; y--)
                {
                    z.WriteByte(0);
                    for (int x = 0; x < w; x++) { var c = tex.pixels[y * w + x]; z.Write(new[] { c.r, c.g, c.b, c.a }); }
                }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            PutBE(ihdr, 0, w); PutBE(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", raw.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
        private static int BE(byte[] d, int o) => d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3];
        private static void PutBE(byte[] d, int o, int v) { d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v; }
        private static void Chunk(Stream s, string kind, byte[] body)
        {
            var head = new byte[8]; PutBE(head, 0, body.Length);
            var k = System.Text.Encoding.ASCII.GetBytes(kind); Buffer.BlockCopy(k, 0, head, 4, 4);
            s.Write(head); s.Write(body);
            uint crc = 0xFFFFFFFF;
            foreach (var b in k.Concat(body))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            var tail = new byte[4]; PutBE(tail, 0, (int)~crc); s.Write(tail);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// The pivot and pixelsPerUnit arguments are dropped; Unity uses them for the sprite's
        /// pivot and its size in world units.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, textureRect = rect, name = texture?.name ?? "" };
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private readonly List<int[]> _subMeshes = new List<int[]> { new int[0] };

        public Mesh() { name = ""; }
        public Mesh(IntPtr pointer) : base(pointer) { }

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])value.Clone(); } }
        /// <summary>
        /// Unlike vertices, these getters hand out the stored array itself, so writing into it
        /// changes the mesh; Unity's Mesh returns a copy on each get.
        /// </summary>
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get => _subMeshes.SelectMany(t => t).ToArray(); set { _subMeshes.Clear(); _subMeshes.Add((int[])value.Clone()); } }
        public int vertexCount => _vertices.Length;
        public int subMeshCount
        {
            get => _subMeshes.Count;
            set { while (_subMeshes.Count < value) _subMeshes.Add(new int[0]); if (value < _subMeshes.Count) _subMeshes.RemoveRange(value, _subMeshes.Count - value); }
        }
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;

        public Il2CppStructArray<int> GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            _subMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
        public SubMeshDescriptor GetSubMesh(int index) => new SubMeshDescriptor
        {
            indexStart = _subMeshes.Take(index).Sum(t => t.Length), indexCount = _subMeshes[index].Length, topology = MeshTopology.Triangles
        };

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var t in _subMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(_vertices[t[i + 1]] - _vertices[t[i]], _vertices[t[i + 2]] - _vertices[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            normals = n.Select(v => v.normalized).ToArray();
        }

        /// <summary>
        /// Empty here, so no tangents are computed; Unity derives them from the positions, normals
        /// and uv.
        /// </summary>
        public void RecalculateTangents() { }
        /// <summary>
        /// Only clears isReadable, so the vertex and index data stay available through the getters;
        /// Unity frees the CPU copy, and its mesh getters then fail.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        // The vertex layout this mesh would have on the GPU: one stream, float position, normal, uv.
        public bool HasVertexAttribute(VertexAttribute a) => a == VertexAttribute.Position ? _vertices.Length > 0
            : a == VertexAttribute.Normal ? normals.Length > 0 : a == VertexAttribute.TexCoord0 && uv.Length > 0;
        public int GetVertexAttributeStream(VertexAttribute a) => HasVertexAttribute(a) ? 0 : -1;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute a) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute a) => !HasVertexAttribute(a) ? 0 : a == VertexAttribute.TexCoord0 ? 2 : 3;
        public int GetVertexAttributeOffset(VertexAttribute a)
        {
            if (!HasVertexAttribute(a)) return -1;
            int o = 0;
            foreach (var x in new[] { VertexAttribute.Position, VertexAttribute.Normal, VertexAttribute.TexCoord0 })
            {
                if (x == a) return o;
                o += GetVertexAttributeDimension(x) * 4;
            }
            return -1;
        }
        public int GetVertexBufferStride(int stream) => stream == 0 ? GetVertexAttributeDimension(VertexAttribute.Position) * 4
            + GetVertexAttributeDimension(VertexAttribute.Normal) * 4 + GetVertexAttributeDimension(VertexAttribute.TexCoord0) * 4 : 0;
        public GraphicsBuffer GetVertexBuffer(int index) => new GraphicsBuffer(vertexCount, GetVertexBufferStride(index));
        public GraphicsBuffer GetIndexBuffer() => new GraphicsBuffer(_subMeshes.Sum(t => t.Length), indexFormat == IndexFormat.UInt32 ? 4 : 2);
    }

    // A GPU buffer: there is no GPU here, so its content cannot be read back.
    public sealed class GraphicsBuffer : Il2CppSystem.Object
    {
        internal GraphicsBuffer(int count, int stride) { this.count = count; this.stride = stride; }
        public int count { get; }
        public int stride { get; }
        public void GetData(Il2CppSystem.Array data) => throw new NotSupportedException("GraphicsBuffer.GetData: no graphics device in the stand-in.");
        public void Release() { }
    }

    public class Renderer : Component
    {
        public Renderer() { }
        public Renderer(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        internal MaterialPropertyBlock block;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties;

        // World bounds of the mesh this renderer draws (its MeshFilter's), else a point at the transform.
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return transform.WorldBounds(mesh.bounds);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        public MeshRenderer() { }
        public MeshRenderer(IntPtr pointer) : base(pointer) { }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _points = new Vector3[0];
        public LineRenderer() { }
        public LineRenderer(IntPtr pointer) : base(pointer) { }
        public int positionCount { get => _points.Length; set => System.Array.Resize(ref _points, value); }
        public void SetPosition(int index, Vector3 position) => _points[index] = position;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public bool useWorldSpace { get; set; } = true;
    }

    public class MeshFilter : Component
    {
        public MeshFilter() { }
        public MeshFilter(IntPtr pointer) : base(pointer) { }
        public Mesh sharedMesh { get; set; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Il2CppReferenceArray<Renderer> renderers { get; set; }
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public LODGroup() { }
        public LODGroup(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
    }

    public class Light : Behaviour
    {
        public Light() { }
        public Light(IntPtr pointer) : base(pointer) { }
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        public Camera() { }
        public Camera(IntPtr pointer) : base(pointer) { }

        // The first enabled camera tagged "MainCamera", as Unity finds it.
        public static Camera main => StandIn.Live<Camera>(false).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            targetTexture = other.targetTexture;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }

        // No renderer here: rendering leaves the target as it is.
        public void Render() { }
    }

    // Asset bundles are a binary format of Unity's that the stand-in cannot read: loading one gives null, as Unity
    // does for a file it cannot read, so no bundle (and no asset from one) is ever had.
    public sealed class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => null;
        public Object LoadAsset(string name, Il2CppSystem.Type type) => null;
    }
}
