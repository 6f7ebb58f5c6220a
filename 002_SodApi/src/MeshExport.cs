using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SodApi;

/// <summary>
/// Mesh + material readback for builder objects (GZIP v1 "SODM" binary):
///  - Vertices/indices come from the MESH itself, transformed by the FULL world-to-export-root
///    matrix (scaled by the root's local scale). Only triangle topology; the mesh's indexFormat
///    decides u16/u32 indices.
///  - Only meshes actually drawn count as geometry: renderers listed in any LODGroup level past
///    LOD0 are skipped, as are renderers under an inactive object.
///  - GPU readback fallback: when isReadable is false the vertex buffers are fetched from the
///    graphics buffers, decoded per the mesh's vertex attribute layout (position/normal/uv), and
///    the triangle index buffer is fetched too.
///  - Materials are read off the renderers: base color, alpha mode, and the _BaseColorMap /
///    _MainTex texture. Textures are saved once per texture into tex/ next to the model.
/// </summary>
internal static class MeshExport
{
    /// <summary>
    /// Budget on the total number of vertices exported across all parts; once a mesh would exceed
    /// it, this and all later renderers are dropped.
    /// </summary>
    private const int MaxVertices = 120000;

    /// <summary>Diagnostics: how many meshes were decoded via GPU readback vs. straight CPU
    /// reads, and how many renderers were unreadable either way (skipped).</summary>
    internal static int GpuReads, CpuReads, Failed;

    /// <summary>
    /// Returns false for a null prefab or when no renderer yields geometry. texCache maps texture
    /// instance id to its path relative to dir, with null for failed saves.
    /// </summary>
    internal static bool Export(string dir, string file, GameObject prefab,
        Dictionary<int, string> texCache)
    {
        if (prefab == null) return false;
            var root = prefab.transform;
            // positions to export-root space; inverse-transpose for normals (handles non-uniform
            // scale and mirroring transforms)
            var fit = Matrix4x4.Scale(root.localScale) * root.worldToLocalMatrix;
            // renderers inside LOD levels past LOD0 are not exported
            var inactive = new HashSet<IntPtr>();
            // Passing true includes inactive objects, so LODGroups on inactive objects still
            // exclude their lower-detail renderers.
            foreach (var g in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = g.GetLODs();
                // Starting at 1 keeps LOD0 renderers; a renderer listed in LOD0 and in a later
                // level is still excluded.
                for (int li = 1; li < lods.Length; li++)
                    foreach (var rr in lods[li].renderers)
                        if (rr != null) inactive.Add(rr.Pointer);
            }
            // one output part per material (submeshes beyond the material count reuse the last one)
            var parts = new Dictionary<IntPtr, Part>();
            int total = 0;
            foreach (var mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Keys use the native Pointer so the same Unity object matches whichever managed
                // wrapper holds it.
                if (mr == null || inactive.Contains(mr.Pointer)
                    || !ActiveUnder(mr.transform, root)) continue;
                var mf = mr.GetComponent<MeshFilter>();
                var mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null) continue;
                if (!Read(mesh, out var pos, out var nrm, out var uv, out var subs)) { Failed++; continue; }
                // The budget is checked against the mesh's full vertex count, but total only grows
                // by vertices actually referenced. With total at 119000, a 2000-vertex mesh stops
                // the export even if its triangles use 500.
                if (total + pos.Length > MaxVertices) break;
                var tf = fit * mr.transform.localToWorldMatrix;
                var ntf = tf.inverse.transpose;
                // UVs take the material's texture tiling/offset
                var mats = mr.sharedMaterials;
                for (int s = 0; s < subs.Count; s++)
                {
                    // Submeshes beyond the material list reuse the last material: with 3 submeshes
                    // and 2 materials, submesh 2 takes mats[1]. A null or empty list gives a null
                    // material.
                    var mat = mats != null && mats.Length > 0
                        ? mats[Math.Min(s, mats.Length - 1)] : null;
                    // Renderers sharing a material merge into one part. All null-material
                    // submeshes share the IntPtr.Zero part, which is white and untextured.
                    var key = mat != null ? mat.Pointer : IntPtr.Zero;
                    if (!parts.TryGetValue(key, out var part)) { part = NewPart(dir, mat, texCache);
                        parts[key] = part; }
                    // Remaps source vertex indices to part indices per submesh, so a vertex used
                    // by many triangles is stored once per submesh.
                    var map = new Dictionary<int, int>();
                    var st = TexST(mat);
                    foreach (int src in subs[s])
                    {
                        if (!map.TryGetValue(src, out int di))
                        {
                            // P, N and U always grow together, so di indexes all three.
                            di = part.P.Count; map[src] = di;
                            part.P.Add(tf.MultiplyPoint3x4(pos[src]));
                            part.N.Add(nrm != null ? ntf.MultiplyVector(nrm[src]).normalized : Vector3.up);
                            var u = uv != null ? uv[src] : Vector2.zero;
                            // Tiling (2,2) with offset (0.5,0) maps uv (0.25,0.5) to (1.0,1.0).
                            part.U.Add(new Vector2(u.x * st.x + st.z, u.y * st.y + st.w));
                        }
                        part.I.Add(di);
                    }
                    total += map.Count;
                }
            }
            // No file is written when nothing was collected.
            if (parts.Count == 0) return false;
        Write(Path.Combine(dir, file), parts.Values);
        return true;
    }

    /// <summary>True if t and every ancestor up to (including) root are active themselves.</summary>
    private static bool ActiveUnder(Transform t, Transform root)
    {
        // Ancestors above root are not checked; root's own activeSelf is.
        for (Transform p = t; p != null; p = p.parent)
        {
            if (!p.gameObject.activeSelf) return false;
            if (p.Pointer == root.Pointer) break;
        }
        return true;
    }

    /// <summary>Texture tiling/offset of the material's main texture (st.xy scale, st.zw offset).</summary>
    private static Vector4 TexST(Material mat)
    {
        // Identity tiling/offset, leaving UVs unchanged.
        if (mat == null) return new Vector4(1, 1, 0, 0);
        string prop = TexProp(mat);
        if (prop == null) return new Vector4(1, 1, 0, 0);
        try
        {
            var s = mat.GetTextureScale(prop); var o = mat.GetTextureOffset(prop);
            return new Vector4(s.x, s.y, o.x, o.y);
        }
        catch { return new Vector4(1, 1, 0, 0); }
    }

    private static string TexProp(Material mat)
    {
        // _BaseColorMap wins over _MainTex. A property that exists with no texture assigned falls
        // through.
        if (mat.HasProperty("_BaseColorMap") && mat.GetTexture("_BaseColorMap") != null) return "_BaseColorMap";
        if (mat.HasProperty("_MainTex") && mat.GetTexture("_MainTex") != null) return "_MainTex";
        return null;
    }

    /// <summary>Base color (_BaseColor or _Color) + alpha mode + main texture, saved once
    /// per texture into <c>tex/</c> (at 256). Texture is null when the source has none or
    /// saving it failed.</summary>
    private static Part NewPart(string dir, Material mat, Dictionary<int, string> texCache)
    {
        var p = new Part();
        if (mat == null) return p;
        // An exception keeps whatever was set before it, e.g. the color without a texture.
        try
        {
            // Col stays white when neither property exists.
            if (mat.HasProperty("_BaseColor")) p.Col = mat.GetColor("_BaseColor");
            else if (mat.HasProperty("_Color")) p.Col = mat.GetColor("_Color");
            // alpha mode from the material's keywords
            if (mat.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT")) p.Alpha = 2;
            else if (mat.IsKeywordEnabled("_ALPHATEST_ON")) p.Alpha = 1;
            string tp = TexProp(mat);
            var tex = tp != null ? mat.GetTexture(tp) : null;
            if (tex != null)
            {
                int id = tex.GetInstanceID();
                if (!texCache.TryGetValue(id, out var rel))
                {
                    // A negative id gets an "n" prefix instead of '-': id -1234 gives
                    // tex/tn1234.png.
                    rel = "tex/t" + (id < 0 ? "n" + (-id) : id.ToString()) + ".png";
                    if (!PlanExport.SaveTextureTo(tex, Path.Combine(dir, rel), 256)) rel = null;
                    texCache[id] = rel;   // including failures (no retry for the same id)
                }
                p.Tex = rel;
            }
        }
        catch { }
        return p;
    }

    /// <summary>
    /// Layout after gzip: "SODM", int version, int part count. Each part then has: int vertex
    /// count, int index count, rgba floats, int alpha, and a length-prefixed UTF-8 texture path.
    /// Then come positions, normals, uvs, and int32 indices. All values are little-endian.
    /// </summary>
    private static void Write(string path, IEnumerable<Part> partIter)
    {
            var parts = new List<Part>(partIter);
            using var fs = File.Create(path);
            using var gz = new GZipStream(fs, CompressionLevel.Optimal);
            using var bw = new BinaryWriter(gz, Encoding.UTF8);
            // Raw bytes with no length prefix, unlike BinaryWriter.Write(string).
            bw.Write(Encoding.ASCII.GetBytes("SODM"));
            bw.Write(1);
            bw.Write(parts.Count);
            foreach (var p in parts)
            {
                bw.Write(p.P.Count);
                bw.Write(p.I.Count);
                bw.Write(p.Col.r); bw.Write(p.Col.g); bw.Write(p.Col.b); bw.Write(p.Col.a);
                bw.Write(p.Alpha);
                // A missing texture is written as length 0.
                var tb = Encoding.UTF8.GetBytes(p.Tex ?? "");
                bw.Write(tb.Length);
                bw.Write(tb);
                foreach (var v in p.P) { bw.Write(v.x); bw.Write(v.y); bw.Write(v.z); }
                foreach (var n in p.N) { bw.Write(n.x); bw.Write(n.y); bw.Write(n.z); }
                foreach (var uv in p.U) { bw.Write(uv.x); bw.Write(uv.y); }
                foreach (var i in p.I) bw.Write(i);
            }
    }

    /// <summary>Mesh geometry in mesh space plus a list of triangle submesh index arrays:
    /// CPU attribute arrays when the mesh is readable, otherwise GPU readback
    /// via <see cref="ReadGpu"/>.</summary>
    private static bool Read(Mesh mesh, out Vector3[] pos, out Vector3[] nrm, out Vector2[] uv,
        out List<int[]> subs)
    {
        // subs is assigned before the try, so callers never see it null.
        pos = null; nrm = null; uv = null; subs = new List<int[]>();
        try
        {
            if (!mesh.isReadable) return ReadGpu(mesh, out pos, out nrm, out uv, subs);
            pos = mesh.vertices;
            if (pos == null || pos.Length == 0) return false;
            var n = mesh.normals;
            // Normal or uv arrays whose length differs from the positions are dropped, and the
            // caller substitutes defaults.
            nrm = n != null && n.Length == pos.Length ? n : null;
            var u = mesh.uv;
            uv = u != null && u.Length == pos.Length ? u : null;
            // Line and point submeshes are skipped. A mesh with only those fails.
            for (int s = 0; s < mesh.subMeshCount; s++)
                if (mesh.GetTopology(s) == MeshTopology.Triangles)
                    subs.Add(mesh.GetTriangles(s));
            CpuReads++;
            return subs.Count > 0;
        }
        catch (Exception e)
        {
            // Failed is only incremented by the caller and is never reset here, so at most about
            // three failure messages are logged per session.
            if (Failed < 3) Kit.Self.Log.Debug("Builder export: mesh '" + mesh.name + "' unreadable: " + Guard.Unwrap(e).Message);
            return false;
        }
    }

    /// <summary>Full content of a GraphicsBuffer as bytes. GetData takes an Il2Cpp array, so this copies
    /// out of an Il2CppStructArray.</summary>
    private static byte[] Fetch(GraphicsBuffer gb)
    {
        // Buffer size in bytes is count × stride.
        int total = gb.count * gb.stride;
        var arr = new Il2CppStructArray<byte>(total);
        gb.GetData(new Il2CppSystem.Array(arr.Pointer));
        var b = new byte[total];
        for (int i = 0; i < total; i++) b[i] = arr[i];
        return b;
    }

    /// <summary>GPU readback for meshes the CPU can't read: decode position/normal/uv from the
    /// graphics vertex buffers per the mesh's attribute layout (float/half/normalized byte+short
    /// formats), the triangle index buffer likewise per indexFormat, each submesh offset by its
    /// baseVertex.</summary>
    private static bool ReadGpu(Mesh mesh, out Vector3[] pos, out Vector3[] nrm, out Vector2[] uv,
        List<int[]> subs)
    {
        pos = null; nrm = null; uv = null;
        int vc = mesh.vertexCount;
        if (vc <= 0) return false;
        // cache full vertex stream bytes
        var streams = new Dictionary<int, byte[]>();
        // Each stream is fetched once even when several attributes share it. The buffer is
        // released even if the fetch throws.
        byte[] Stream(int s)
        {
            if (!streams.TryGetValue(s, out var b))
            {
                var gb = mesh.GetVertexBuffer(s);
                try { b = Fetch(gb); } finally { gb.Release(); }
                streams[s] = b;
            }
            return b;
        }
        // attribute -> floats (dim per vertex, vertex-major), decoded by format
        float[] Attr(UnityEngine.Rendering.VertexAttribute a, int dim)
        {
            if (!mesh.HasVertexAttribute(a)) return null;
            int s = mesh.GetVertexAttributeStream(a);
            int off = mesh.GetVertexAttributeOffset(a);
            int stride = mesh.GetVertexBufferStride(s);
            var fmt = mesh.GetVertexAttributeFormat(a);
            // dimension: clamp to available (e.g. declared 3 for a 2-component format)
            int have = Math.Min(dim, mesh.GetVertexAttributeDimension(a));
            var data = Stream(s);
            var o = new float[vc * dim];
            // Bytes per component. Any other format (e.g. integer formats) rejects the attribute,
            // and for position the whole mesh.
            int fs = fmt switch
            {
                UnityEngine.Rendering.VertexAttributeFormat.Float32 => 4,
                UnityEngine.Rendering.VertexAttributeFormat.Float16 => 2,
                UnityEngine.Rendering.VertexAttributeFormat.UNorm8 => 1,
                UnityEngine.Rendering.VertexAttributeFormat.SNorm8 => 1,
                UnityEngine.Rendering.VertexAttributeFormat.UNorm16 => 2,
                UnityEngine.Rendering.VertexAttributeFormat.SNorm16 => 2,
                _ => 0,
            };
            if (fs == 0) return null;
            for (int v = 0; v < vc; v++)
                for (int j = 0; j < have; j++)
                {
                    // Byte offset of the component: stride 32, off 12, v 2, j 1, fs 4 gives 80.
                    int p = v * stride + off + j * fs;
                    // A truncated buffer rejects the whole attribute, not just the vertex.
                    if (p + fs > data.Length) return null;
                    o[v * dim + j] = fmt switch
                    {
                        UnityEngine.Rendering.VertexAttributeFormat.Float32 => BitConverter.ToSingle(data, p),
                        UnityEngine.Rendering.VertexAttributeFormat.Float16 => (float)BitConverter.ToHalf(data, p),
                        UnityEngine.Rendering.VertexAttributeFormat.UNorm16 => BitConverter.ToUInt16(data, p) / 65535f,
                        UnityEngine.Rendering.VertexAttributeFormat.SNorm16 => Math.Max(-1f, BitConverter.ToInt16(data, p) / 32767f),
                        UnityEngine.Rendering.VertexAttributeFormat.UNorm8 => data[p] / 255f,
                        _ => Math.Max(-1f, (sbyte)data[p] / 127f),
                    };
                }
            return o;
        }
        var fp = Attr(UnityEngine.Rendering.VertexAttribute.Position, 3);
        if (fp == null) return false;                          // position is mandatory to draw anything
        var fn = Attr(UnityEngine.Rendering.VertexAttribute.Normal, 3);
        var fu = Attr(UnityEngine.Rendering.VertexAttribute.TexCoord0, 2);
        pos = new Vector3[vc];
        for (int v = 0; v < vc; v++) pos[v] = new Vector3(fp[v * 3], fp[v * 3 + 1], fp[v * 3 + 2]);
        if (fn != null)
        {
            nrm = new Vector3[vc];
            for (int v = 0; v < vc; v++) nrm[v] = new Vector3(fn[v * 3], fn[v * 3 + 1], fn[v * 3 + 2]);
        }
        if (fu != null)
        {
            uv = new Vector2[vc];
            for (int v = 0; v < vc; v++) uv[v] = new Vector2(fu[v * 2], fu[v * 2 + 1]);
        }
        // triangle index buffer
        var ibuf = mesh.GetIndexBuffer();
        byte[] idx;
        try { idx = Fetch(ibuf); } finally { ibuf.Release(); }
        bool i32 = mesh.indexFormat == UnityEngine.Rendering.IndexFormat.UInt32;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            var d = mesh.GetSubMesh(s);
            if (d.topology != MeshTopology.Triangles) continue;
            var sub = new int[d.indexCount];
            for (int k = 0; k < d.indexCount; k++)
            {
                // Byte offset of index k: indexStart 300 in u16 gives 600.
                int o = (d.indexStart + k) * (i32 ? 4 : 2);
                if (o + (i32 ? 4 : 2) > idx.Length) return false;
                // baseVertex makes indices absolute into the decoded vertex arrays.
                int i = (int)(i32 ? BitConverter.ToUInt32(idx, o) : BitConverter.ToUInt16(idx, o)) + d.baseVertex;
                // One out-of-range index fails the whole mesh.
                if (i < 0 || i >= vc) return false;
                sub[k] = i;
            }
            subs.Add(sub);
        }
        GpuReads++;
        return subs.Count > 0;
    }

    private sealed class Part
    {
        public string Tex;
        public int Alpha;
        public Color Col = Color.white;
        public readonly List<Vector3> P = new(), N = new();
        public readonly List<Vector2> U = new();
        public readonly List<int> I = new();
    }
}
