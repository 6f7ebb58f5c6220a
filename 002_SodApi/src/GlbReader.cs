/*
 * Parses a binary glTF container into a flattened model. Read checks the header, splits the chunks
 * into JSON text and a binary buffer, and passes both to Ctx. Ctx decodes the images and
 * materials, then walks the default scene's node tree, multiplying transforms as it goes. It emits
 * one part per triangle primitive, with world-space positions and normals negated in x, V flipped,
 * colours widened to RGBA, and indices rewound. Mat4 supplies the row-major transform math for
 * that walk, and ModelSource separately builds and splits "bundle:" source keys.
 */
using System;
using System.Text.Json;

namespace SodApi;

/// <summary>
/// Reads GLB models: glTF 2.0 with embedded binary data, the default scene,
/// triangle meshes, and images embedded in the file. The result is
/// flattened into world space with triangles, normals, texture coordinates,
/// vertex colours, and materials. Mesh compression is refused rather than
/// guessed at.
/// </summary>
internal static class GlbReader
{
  /// <summary>
  /// Caps the running vertex total across every primitive, and also the size of zero-filled
  /// accessors that have no buffer view.
  /// </summary>
  internal const int MaxVertices = 2_000_000;

  internal static GlbModel Read(byte[] data)
  {
    // Twenty bytes is the 12-byte file header plus one 8-byte chunk header, the least a file with
    // any chunk can hold.
    if (data == null || data.Length < 20)
      throw new System.IO.InvalidDataException("the file is empty or too short");
    if (System.BitConverter.ToUInt32(data, 0) != 0x46546c67)
      throw new System.IO.InvalidDataException(
        "not a .glb file (export binary glTF: File > Export > glTF 2.0, format glTF Binary)");
    // The version sits at byte 4, after the 4-byte magic.
    if (System.BitConverter.ToUInt32(data, 4) != 2)
      throw new System.IO.InvalidDataException("only glTF 2.0 is supported");

    // The declared total length is clamped to the bytes actually present, so a header that claims
    // more data cannot drive the chunk loop past the array.
    var length = (int)System.Math.Min(System.BitConverter.ToUInt32(data, 8), (uint)data.Length);
    // Chunks begin right after the 12-byte header, each as a 4-byte length, a 4-byte type, then
    // the data.
    int o = 12;
    string json = null;
    byte[] bin = null;
    while (o + 8 <= length)
    {
      // A length above int.MaxValue turns negative in the cast, which the check below rejects.
      int cl = (int)System.BitConverter.ToUInt32(data, o);
      uint ct = System.BitConverter.ToUInt32(data, o + 4);
      if (cl < 0 || o + 8 + cl > length)
        throw new System.IO.InvalidDataException("a chunk runs past the end of the file");
      // Chunk types other than JSON and binary are skipped; a repeated JSON or binary chunk
      // replaces the earlier one.
      if (ct == 0x4E4F534A)
        json = System.Text.Encoding.UTF8.GetString(data, o + 8, cl);
      else if (ct == 0x004E4942)
      {
        bin = new byte[cl];
        System.Buffer.BlockCopy(data, o + 8, bin, 0, cl);
      }
      o += 8 + cl;
    }
    if (json == null)
      throw new System.IO.InvalidDataException("the file has no JSON chunk");

    using JsonDocument doc = JsonDocument.Parse(json);
    // The document is disposed when Read returns, so Ctx must copy out every value it needs before
    // Run finishes rather than keep JsonElements in the model.
    return new Ctx(doc.RootElement, bin).Run();
  }

  /// <summary>
  /// Holds the parsed root, the binary chunk (null when the file has none) and the model it fills.
  /// One instance serves one Run.
  /// </summary>
  private sealed class Ctx
  {
    private readonly System.Text.Json.JsonElement _g;
    private readonly byte[] _bin;
    private readonly GlbModel _m = new GlbModel();

    internal Ctx(System.Text.Json.JsonElement g, byte[] bin)
    {
      _g = g;
      _bin = bin;
    }

    internal GlbModel Run()
    {
      // Compressed meshes are rejected outright rather than handed to the
      // accessor reader as if they were the bytes they claim to be.
      if (_g.TryGetProperty("extensionsRequired", out var ext) &&
          ext.ValueKind == System.Text.Json.JsonValueKind.Array)
      {
        foreach (var e in ext.EnumerateArray())
        {
          string name = e.GetString();
          if (name == "KHR_draco_mesh_compression" || name == "EXT_meshopt_compression")
            throw new System.IO.InvalidDataException(
              "compressed meshes (" + name + ") are not supported: export without compression");
        }
      }

      // Images and materials are appended in file order so that their list positions match the
      // indices glTF uses for them.
      ReadImages();
      ReadMaterials();

      // Collect the root node indices of the default scene, falling back to
      // every node when there are no scenes.
      var roots = new System.Collections.Generic.List<int>();
      if (_g.TryGetProperty("scenes", out var scenes) && scenes.GetArrayLength() > 0)
      {
        // The "scene" property picks the default scene, falling back to the first.
        int scene = _g.TryGetProperty("scene", out var sceneIndex) ? sceneIndex.GetInt32() : 0;
        var sceneEl = scenes[scene];
        if (sceneEl.TryGetProperty("nodes", out var nodes))
          foreach (var n in nodes.EnumerateArray())
            roots.Add(n.GetInt32());
      }
      else if (_g.TryGetProperty("nodes", out var allNodes))
      {
        for (int i = 0; i < allNodes.GetArrayLength(); i++) roots.Add(i);
      }

      // Each root starts from the identity transform at depth zero.
      foreach (int root in roots)
        Node(root, Mat4.Identity, 0);

      // A file whose primitives are all skipped, for instance lines only, ends up here too.
      if (_m.Parts.Count == 0)
        throw new System.IO.InvalidDataException("the model has no meshes");
      return _m;
    }

    /// <summary>
    /// Images stored in a buffer view are copied from the binary chunk; data URIs are
    /// base64-decoded from the text after the first comma; any other URI yields null.
    /// </summary>
    private void ReadImages()
    {
      if (!_g.TryGetProperty("images", out var images)) return;
      foreach (var img in images.EnumerateArray())
      {
        byte[] bytes = null;
        if (img.TryGetProperty("bufferView", out var bv))
          bytes = View(bv.GetInt32());
        else if (img.TryGetProperty("uri", out var uri))
        {
          string s = uri.GetString() ?? "";
          int comma = s.IndexOf(',');
          if (s.StartsWith("data:", System.StringComparison.Ordinal) && comma > 0)
            bytes = System.Convert.FromBase64String(s.Substring(comma + 1));
        }
        // A null entry is still added so that later images keep their indices.
        _m.Images.Add(bytes);
      }
    }

    /// <summary>Index into the glTF images array, or -1, for a `textureInfo`.</summary>
    private int TexImage(System.Text.Json.JsonElement texInfo)
    {
      // A texture reference resolves through the textures array to that texture's image source;
      // any missing link gives -1.
      if (!texInfo.TryGetProperty("index", out var index)) return -1;
      if (!_g.TryGetProperty("textures", out var textures)) return -1;
      var tex = textures[index.GetInt32()];
      if (!tex.TryGetProperty("source", out var src)) return -1;
      return src.GetInt32();
    }

    private void ReadMaterials()
    {
      if (!_g.TryGetProperty("materials", out var mats)) return;
      // Properties absent from a material leave the GlbMaterial field as constructed. Colour
      // arrays are padded or truncated to 4 or 3 values by Floats.
      foreach (var u in mats.EnumerateArray())
      {
        var mat = new GlbMaterial();
        if (u.TryGetProperty("name", out var name)) mat.Name = name.GetString() ?? "";

        if (u.TryGetProperty("pbrMetallicRoughness", out var pbr))
        {
          if (pbr.TryGetProperty("baseColorFactor", out var bc)) mat.BaseColor = Floats(bc, 4);
          if (pbr.TryGetProperty("baseColorTexture", out var bt)) mat.BaseTex = TexImage(bt);
          if (pbr.TryGetProperty("metallicFactor", out var mf)) mat.Metallic = mf.GetSingle();
          if (pbr.TryGetProperty("roughnessFactor", out var rf)) mat.Roughness = rf.GetSingle();
          if (pbr.TryGetProperty("metallicRoughnessTexture", out var mr)) mat.MrTex = TexImage(mr);
        }
        if (u.TryGetProperty("normalTexture", out var n))
        {
          mat.NormalTex = TexImage(n);
          if (n.TryGetProperty("scale", out var s)) mat.NormalScale = s.GetSingle();
        }
        if (u.TryGetProperty("occlusionTexture", out var o)) mat.OcclusionTex = TexImage(o);
        if (u.TryGetProperty("emissiveTexture", out var e)) mat.EmissiveTex = TexImage(e);
        if (u.TryGetProperty("emissiveFactor", out var ef)) mat.Emissive = Floats(ef, 3);
        if (u.TryGetProperty("alphaMode", out var am)) mat.Alpha = am.GetString() ?? "OPAQUE";
        if (u.TryGetProperty("alphaCutoff", out var ac)) mat.Cutoff = ac.GetSingle();
        if (u.TryGetProperty("doubleSided", out var ds)) mat.DoubleSided = ds.GetBoolean();
        _m.Materials.Add(mat);
      }
    }

    /// <summary>
    /// The depth limit of 64 stops runaway or cyclic hierarchies, and an out-of-range node index is
    /// ignored rather than thrown on.
    /// </summary>
    private void Node(int index, Mat4 parent, int depth)
    {
      if (depth > 64 || !_g.TryGetProperty("nodes", out var nodes) ||
          index < 0 || index >= nodes.GetArrayLength()) return;
      var node = nodes[index];

      Mat4 local = Mat4.Identity;
      // A "matrix" property takes precedence over translation, rotation and scale. Absent parts of
      // TRS default to zero translation, the identity quaternion and unit scale.
      if (node.TryGetProperty("matrix", out var m))
        local = Mat4.FromColumnMajor(Floats(m, 16));
      else
      {
        float[] t = node.TryGetProperty("translation", out var tr) ? Floats(tr, 3) : new float[3];
        float[] r = node.TryGetProperty("rotation", out var rr)
          ? Floats(rr, 4)
          : new float[] {0, 0, 0, 1};
        float[] s = node.TryGetProperty("scale", out var sr)
          ? Floats(sr, 3)
          : new float[] {1, 1, 1};
        local = Mat4.Trs(t, r, s);
      }

      // With column vectors, parent * local applies the local transform first. For example, a
      // parent that moves by (1,0,0) and a local scale of 2 send the point (1,0,0) to (2,0,0) and
      // then to (3,0,0).
      Mat4 world = parent * local;
      if (node.TryGetProperty("mesh", out var mesh))
        Mesh(mesh.GetInt32(), world);
      if (node.TryGetProperty("children", out var children))
        foreach (var c in children.EnumerateArray())
          Node(c.GetInt32(), world, depth + 1);
    }

    private void Mesh(int index, Mat4 world)
    {
      var mesh = _g.GetProperty("meshes")[index];
      // Normals transform by the inverse transpose, which keeps them
      // perpendicular to the surface under non-uniform scale.
      Mat4 normal = world.NormalMatrix();
      // Negating x mirrors the model, which flips its winding; a mirrored
      // world transform flips it back. Otherwise triangles swap their second
      // and third indices to keep faces pointing outward.
      bool mirrored = world.Determinant3() < 0;

      // Each triangle primitive becomes its own GlbPart carrying its material index, or -1 when it
      // has none.
      foreach (var primitive in mesh.GetProperty("primitives").EnumerateArray())
      {
        // Mode defaults to 4, triangles. Lines and points are not surfaces.
        int mode = primitive.TryGetProperty("mode", out var mr) ? mr.GetInt32() : 4;
        if (mode != 4) continue;
        var attributes = primitive.GetProperty("attributes");
        if (!attributes.TryGetProperty("POSITION", out var pos)) continue;

        float[] p = Accessor(pos.GetInt32(), out int pc);
        // Positions must be VEC3; any other shape skips the primitive.
        if (pc != 3) continue;
        int count = p.Length / 3;
        // The limit is checked before the count is added, so the model's total never exceeds
        // MaxVertices.
        if (_m.Vertices + count > MaxVertices)
          throw new System.IO.InvalidDataException(
            $"the model has more than {MaxVertices} vertices");
        _m.Vertices += count;

        var part = new GlbPart
        {
          Material = primitive.TryGetProperty("material", out var mat) ? mat.GetInt32() : -1,
          Pos = new float[p.Length],
        };

        // Positions go through the full world matrix, translation included, before x is negated.
        for (int i = 0; i < count; i++)
        {
          world.Point(p[i * 3], p[i * 3 + 1], p[i * 3 + 2],
            out float x, out float y, out float z);
          part.Pos[i * 3] = -x; // right-handed glTF to the game's left-handed space
          part.Pos[i * 3 + 1] = y;
          part.Pos[i * 3 + 2] = z;
        }

        if (attributes.TryGetProperty("NORMAL", out var nrm))
        {
          float[] nr = Accessor(nrm.GetInt32(), out int nc);
          // Normals are used only when they are VEC3 and match the positions one for one;
          // otherwise Nrm is left unset.
          if (nc == 3 && nr.Length == p.Length)
          {
            part.Nrm = new float[nr.Length];
            for (int i = 0; i < count; i++)
            {
              normal.Vector(nr[i * 3], nr[i * 3 + 1], nr[i * 3 + 2],
                out float x, out float y, out float z);
              float len = (float)System.Math.Sqrt(x * x + y * y + z * z);
              // Near-zero results are left unnormalised rather than divided by almost nothing.
              if (len > 1e-8f) { x /= len; y /= len; z /= len; }
              part.Nrm[i * 3] = -x; // mirrored like the positions
              part.Nrm[i * 3 + 1] = y;
              part.Nrm[i * 3 + 2] = z;
            }
          }
        }

        if (attributes.TryGetProperty("TEXCOORD_0", out var uv))
        {
          float[] u = Accessor(uv.GetInt32(), out int uc);
          if (uc == 2 && u.Length == count * 2)
          {
            // V is flipped in place, which works because Accessor returns a fresh array. For
            // example, 0.25 becomes 0.75.
            for (int i = 0; i < count; i++) u[i * 2 + 1] = 1 - u[i * 2 + 1];
            part.Uv = u;
          }
        }

        if (attributes.TryGetProperty("COLOR_0", out var col))
        {
          float[] c = Accessor(col.GetInt32(), out int cc);
          // RGB colours are widened to RGBA with alpha 1, so (0.2, 0.4, 0.6) becomes (0.2, 0.4,
          // 0.6, 1). Normalised integer colours arrive already scaled to 0..1.
          if ((cc == 3 || cc == 4) && c.Length == count * cc)
          {
            part.Col = new float[count * 4];
            for (int i = 0; i < count; i++)
              for (int k = 0; k < 4; k++)
                part.Col[i * 4 + k] = k < cc ? c[i * cc + k] : 1f;
          }
        }

        int[] idx = primitive.TryGetProperty("indices", out var ir)
          ? Indices(ir.GetInt32())
          : null;
        // Without indices, every three consecutive vertices form a triangle.
        if (idx == null)
        {
          idx = new int[count];
          for (int i = 0; i < count; i++) idx[i] = i;
        }
        if (!mirrored)
        {
          // The swap turns (0,1,2) into (0,2,1). A trailing group of fewer than three indices is
          // left as it is.
          for (int i = 0; i + 2 < idx.Length; i += 3)
          {
            int swap = idx[i + 1];
            idx[i + 1] = idx[i + 2];
            idx[i + 2] = swap;
          }
        }
        // Reject indices that point past the vertices instead of letting the
        // engine read out of bounds.
        foreach (int i in idx)
          if (i < 0 || i >= count)
            throw new System.IO.InvalidDataException("an index points past the vertices");
        part.Idx = idx;

        _m.Parts.Add(part);
      }
    }

    /// <summary>
    /// Only buffer 0, the GLB binary chunk, is accepted. The returned bytes are a copy of the
    /// view's range.
    /// </summary>
    private byte[] View(int index)
    {
      var v = _g.GetProperty("bufferViews")[index];
      int buffer = v.TryGetProperty("buffer", out var b) ? b.GetInt32() : 0;
      if (buffer != 0 || _bin == null)
        throw new System.IO.InvalidDataException(
          "external buffers are not supported: export as glTF Binary (.glb)");
      int off = v.TryGetProperty("byteOffset", out var o) ? o.GetInt32() : 0;
      int len = v.GetProperty("byteLength").GetInt32();
      if (off < 0 || len < 0 || off + len > _bin.Length)
        throw new System.IO.InvalidDataException("a buffer view runs past the data");
      var b2 = new byte[len];
      System.Buffer.BlockCopy(_bin, off, b2, 0, len);
      return b2;
    }

    /// <summary>
    /// An unknown accessor type gives 0 components, which produces an empty array and makes the
    /// shape checks in Mesh skip the attribute.
    /// </summary>
    private static int Comps(string type)
    {
      return type switch
      {
        "SCALAR" => 1,
        "VEC2" => 2,
        "VEC3" => 3,
        "VEC4" => 4,
        "MAT4" => 16,
        _ => 0,
      };
    }

    /// <summary>Reads an accessor as floats, honouring the component type.</summary>
    private float[] Accessor(int index, out int comps)
    {
      var acc = _g.GetProperty("accessors")[index];
      comps = Comps(acc.GetProperty("type").GetString());
      int count = acc.GetProperty("count").GetInt32();
      int ctype = acc.GetProperty("componentType").GetInt32();
      bool normalized = acc.TryGetProperty("normalized", out var nz) && nz.GetBoolean();
      if (count < 0 || (long)count * comps > int.MaxValue)
        throw new System.IO.InvalidDataException("an accessor has an invalid count");

      // An accessor without a buffer view reads as all zeros, capped in size like the vertex
      // total.
      if (!acc.TryGetProperty("bufferView", out var bv))
      {
        if (count > MaxVertices)
          throw new System.IO.InvalidDataException(
            $"an accessor has more than {MaxVertices} elements");
        return new float[count * comps]; // zeroed
      }
      var view = _g.GetProperty("bufferViews")[bv.GetInt32()];
      // An element's start is the view offset plus the accessor offset.
      int baseOff = (view.TryGetProperty("byteOffset", out var o) ? o.GetInt32() : 0) +
        (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
      // 32-bit types take 4 bytes and 16-bit types take 2; anything else is sized as 1 byte and,
      // if unknown, throws when first read below.
      int size = ctype switch { 5126 or 5125 => 4, 5123 or 5122 => 2, _ => 1 };
      // Without byteStride, elements are tightly packed.
      int stride = view.TryGetProperty("byteStride", out var st) ? st.GetInt32() : size * comps;

      // The last element starts at stride*(count-1) and spans size*comps bytes. For example, 3
      // float VEC3 elements with stride 12 need 0+24+12 = 36 bytes.
      if (_bin == null || baseOff < 0 || stride <= 0 ||
        baseOff + (long)stride * System.Math.Max(0, count - 1)
        + size * comps > _bin.Length)
        throw new System.IO.InvalidDataException("an accessor runs past the data");

      var result = new float[count * comps];

      for (int i = 0; i < count; i++)
        for (int k = 0; k < comps; k++)
        {
          int q = baseOff + i * stride + k * size;
          float v = ctype switch
          {
            5126 => System.BitConverter.ToSingle(_bin, q),
            5121 => normalized ? _bin[q] / 255f : _bin[q],
            5120 => normalized ? System.Math.Max((sbyte)_bin[q] / 127f, -1f) : (sbyte)_bin[q],
            5123 => normalized ? System.BitConverter.ToUInt16(_bin, q) / 65535f
              : System.BitConverter.ToUInt16(_bin, q),
            5122 => normalized ? System.Math.Max(System.BitConverter.ToInt16(_bin, q) / 32767f, -1f)
              : System.BitConverter.ToInt16(_bin, q),
            5125 => System.BitConverter.ToUInt32(_bin, q),
            _ => throw new System.IO.InvalidDataException($"unknown component type {ctype}"),
          };
          result[i * comps + k] = v;
        }
      return result;
    }

    /// <summary>
    /// Indices are read as floats and truncated to ints; Mesh rejects any that fall outside the
    /// vertex range.
    /// </summary>
    private int[] Indices(int index)
    {
      float[] raw = Accessor(index, out int c);
      var result = new int[raw.Length];
      for (int i = 0; i < raw.Length; i++) result[i] = (int)raw[i];
      return result;
    }

    /// <summary>
    /// Missing trailing entries stay 0 and extra entries are ignored, so callers always get exactly
    /// n values.
    /// </summary>
    private static float[] Floats(System.Text.Json.JsonElement array, int n)
    {
      var result = new float[n];
      int i = 0;
      foreach (var e in array.EnumerateArray())
      {
        if (i >= n) break;
        result[i++] = e.GetSingle();
      }
      return result;
    }
  }

  /// <summary>Row-major 4x4 matrix.</summary>
  private readonly struct Mat4
  {
    private readonly float[] _m;
    private Mat4(float[] m) => _m = m;

    /// <summary>
    /// Every access builds a new array, so callers never share one identity instance.
    /// </summary>
    internal static Mat4 Identity => new Mat4(new float[]
      {1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1});

    /// <summary>glTF matrices are column-major; the file stores them contiguously.</summary>
    internal static Mat4 FromColumnMajor(float[] c)
    {
      // Element (row, col) comes from c[col*4+row]. The translation in c[12..14] therefore lands
      // in m[3], m[7] and m[11], the column Point adds.
      var m = new float[16];
      for (int col = 0; col < 4; col++)
        for (int row = 0; row < 4; row++)
          m[row * 4 + col] = c[col * 4 + row];
      return new Mat4(m);
    }

    /// <summary>
    /// Builds T*R*S in one step: the rotation from quaternion q, each column scaled by s,
    /// translation in the last column. The quaternion is used as given, without normalising.
    /// </summary>
    internal static Mat4 Trs(float[] t, float[] q, float[] s)
    {
      float x = q[0], y = q[1], z = q[2], w = q[3];
      float xx = x * x, yy = y * y, zz = z * z;
      float xy = x * y, xz = x * z, yz = y * z;
      float wx = w * x, wy = w * y, wz = w * z;
      return new Mat4(new float[]
      {
        (1 - 2 * (yy + zz)) * s[0], 2 * (xy - wz) * s[1], 2 * (xz + wy) * s[2], t[0],
        2 * (xy + wz) * s[0], (1 - 2 * (xx + zz)) * s[1], 2 * (yz - wx) * s[2], t[1],
        2 * (xz - wy) * s[0], 2 * (yz + wx) * s[1], (1 - 2 * (xx + yy)) * s[2], t[2],
        0, 0, 0, 1,
      });
    }

    /// <summary>
    /// Standard row-by-column product over the row-major arrays.
    /// </summary>
    public static Mat4 operator *(Mat4 a, Mat4 b)
    {
      var m = new float[16];
      for (int r = 0; r < 4; r++)
        for (int c = 0; c < 4; c++)
        {
          float sum = 0;
          for (int k = 0; k < 4; k++)
            sum += a._m[r * 4 + k] * b._m[k * 4 + c];
          m[r * 4 + c] = sum;
        }
      return new Mat4(m);
    }

    /// <summary>
    /// Applies the upper 3x3 plus the translation column, treating the input as a point with w = 1.
    /// </summary>
    internal void Point(float x, float y, float z, out float ox, out float oy, out float oz)
    {
      ox = _m[0] * x + _m[1] * y + _m[2] * z + _m[3];
      oy = _m[4] * x + _m[5] * y + _m[6] * z + _m[7];
      oz = _m[8] * x + _m[9] * y + _m[10] * z + _m[11];
    }

    /// <summary>
    /// Same as Point but without translation, for directions such as normals.
    /// </summary>
    internal void Vector(float x, float y, float z, out float ox, out float oy, out float oz)
    {
      ox = _m[0] * x + _m[1] * y + _m[2] * z;
      oy = _m[4] * x + _m[5] * y + _m[6] * z;
      oz = _m[8] * x + _m[9] * y + _m[10] * z;
    }

    /// <summary>
    /// Determinant of the upper 3x3 only; a negative value means the transform mirrors.
    /// </summary>
    internal float Determinant3()
    {
      return _m[0] * (_m[5] * _m[10] - _m[6] * _m[9])
        - _m[1] * (_m[4] * _m[10] - _m[6] * _m[8])
        + _m[2] * (_m[4] * _m[9] - _m[5] * _m[8]);
    }

    /// <summary>
    /// The matrix to transform normals by: transposed inverse of the upper 3x3.
    /// Falls back to the matrix itself when it is singular.
    /// </summary>
    internal Mat4 NormalMatrix()
    {
      // Each entry is a cofactor of the upper 3x3 divided by the determinant, which equals the
      // inverse transpose. For example, a scale of (2,1,1) yields diag(0.5,1,1), so normals lean
      // away from the stretched axis.
      float det = Determinant3();
      if (System.Math.Abs(det) < 1e-12f) return this;
      float a = _m[0], b = _m[1], c = _m[2];
      float d = _m[4], e = _m[5], f = _m[6];
      float g = _m[8], h = _m[9], i = _m[10];
      float inv = 1 / det;
      return new Mat4(new float[]
      {
        (e * i - f * h) * inv, (f * g - d * i) * inv, (d * h - e * g) * inv, 0,
        (c * h - b * i) * inv, (a * i - c * g) * inv, (b * g - a * h) * inv, 0,
        (b * f - c * e) * inv, (c * d - a * f) * inv, (a * e - b * d) * inv, 0,
        0, 0, 0, 1,
      });
    }
  }
}

/// <summary>
/// Encodes an asset-bundle source as "bundle:" followed by the bundle name, '#', and the prefab
/// name, and splits such strings back apart.
/// </summary>
internal static class ModelSource
{
  internal const string BundlePrefix = "bundle:";

  internal static string BundleKey(string bundle, string prefab)
  {
    // For example, bundle "a" and prefab "b" give "bundle:a#b".
    return BundlePrefix + bundle + "#" + prefab;
  }

  internal static bool IsBundle(string src, out string bundle, out string prefab)
  {
    bundle = prefab = null;
    if (src == null || !src.StartsWith(BundlePrefix, System.StringComparison.Ordinal))
      return false;
    // The last '#' is the separator, so "bundle:x#y#z" splits into bundle "x#y" and prefab "z".
    // Because the prefix holds no '#', hash is never inside it.
    int hash = src.LastIndexOf('#');
    if (hash < 0) return false;
    bundle = src.Substring(BundlePrefix.Length, hash - BundlePrefix.Length);
    prefab = src.Substring(hash + 1);
    return true;
  }
}
