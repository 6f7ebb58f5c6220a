using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using CustomBuildings.Shared;
using UnityEngine;

namespace CustomBuildings;

/// <summary>
/// Reads the game's meshes and textures for the exports, and writes the game's building models to
/// Export/models (model.obj, model.mtl, model.json and textures per building) for the editor's 3D
/// preview, once per game version.
/// </summary>
internal static class ModelExporter
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>A mesh's corners (normals and UVs when it has them) and one index list per submesh.</summary>
    internal sealed class MeshData
    {
        public Vector3[] Pos = Array.Empty<Vector3>();
        public Vector2[]? Uv;
        public Vector3[]? Nrm;
        public List<int[]> Tris = new();
    }

    /// <summary>The mesh's data; a mesh the game keeps unreadable throws.</summary>
    internal static MeshData ReadMesh(Mesh mesh)
    {
        if (!mesh.isReadable) throw new InvalidOperationException($"the mesh {mesh.name} can't be read");
        var d = new MeshData { Pos = mesh.vertices.ToArray(), Uv = mesh.uv?.ToArray(), Nrm = mesh.normals?.ToArray() };
        for (int s = 0; s < mesh.subMeshCount; s++) d.Tris.Add(mesh.GetTriangles(s).ToArray());
        return d;
    }

    /// <summary>
    /// The renderers to leave out: those of every level of detail but the finest, in every LODGroup
    /// under <paramref name="go"/>. A renderer also in the finest level is kept.
    /// </summary>
    internal static HashSet<IntPtr> PickLods(GameObject go, ModelInfo info)
    {
        var skip = new HashSet<IntPtr>();
        foreach (var g in go.GetComponentsInChildren<LODGroup>(true))
        {
            var lods = g.GetLODs();
            if (lods.Length < 2) continue;
            for (int i = 1; i < lods.Length; i++)
                foreach (var r in lods[i].renderers) if (r != null) skip.Add(r.Pointer);
            if (lods[0].renderers.Length == 0) info.Warnings.Add($"{g.name}: its finest level of detail has no renderers");
            foreach (var r in lods[0].renderers) if (r != null) skip.Remove(r.Pointer);
        }
        return skip;
    }

    /// <summary>The material's colour texture (HDRP's, then the older names), or null.</summary>
    internal static Texture? MainTexture(Material? m)
    {
        if (m == null) return null;
        foreach (var prop in new[] { "_BaseColorMap", "_MainTex", "_BaseMap" })
            if (m.HasProperty(prop) && m.GetTexture(prop) is { } t && t != null) return t;
        return null;
    }

    /// <summary>
    /// Writes the texture as &lt;name&gt;.png into <paramref name="outDir"/>, halved until at most
    /// <paramref name="maxSize"/>, and returns the file name; once per texture (by <paramref name="saved"/>),
    /// null when there is none or it can't be written (noted in the warnings).
    /// </summary>
    internal static string? SaveTexture(Texture? tex, string outDir, string name, int maxSize, Dictionary<IntPtr, string> saved, ModelInfo info)
    {
        if (tex == null) return null;
        if (saved.TryGetValue(tex.Pointer, out var done)) return done;
        try
        {
            var copy = Readable(tex, maxSize);
            var file = name + ".png";
            File.WriteAllBytes(Path.Combine(outDir, file), ImageConversion.EncodeToPNG(copy).ToArray());
            UnityEngine.Object.Destroy(copy);
            return saved[tex.Pointer] = file;
        }
        catch (Exception e) { info.Warnings.Add($"texture {tex.name}: {e.Message}"); return null; }
    }

    /// <summary>A readable copy of any texture, halved until at most <paramref name="maxSize"/> on each side (0 = full size).</summary>
    internal static Texture2D Readable(Texture tex, int maxSize)
    {
        int w = tex.width, h = tex.height;
        while (maxSize > 0 && (w > maxSize || h > maxSize) && w > 1 && h > 1) { w /= 2; h /= 2; }
        var rt = RenderTexture.GetTemporary(w, h, 0);
        var before = RenderTexture.active;
        try
        {
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            var copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            copy.Apply();
            return copy;
        }
        finally { RenderTexture.active = before; RenderTexture.ReleaseTemporary(rt); }
    }

    /// <summary>
    /// Every game building's model into &lt;outDir&gt;/models/&lt;ModelFolder(preset)&gt;; skipped when
    /// models/export.txt already holds this game and plugin version (delete the folder to export again).
    /// </summary>
    internal static void ExportAll(string outDir)
    {
        var root = Path.Combine(outDir, "models");
        var key = $"{Application.version}|{Plugin.Version}";
        var stamp = Path.Combine(root, "export.txt");
        if (File.Exists(stamp) && File.ReadAllText(stamp).Trim() == key) return;
        var presets = AssetLoader.Instance?.allBuildingData;
        if (presets == null) return;
        int done = 0, failed = 0;
        foreach (var bp in presets)
        {
            if (bp?.prefab == null || ContentLoader.IsOurBuilding(bp.presetName)) continue;
            var name = string.IsNullOrEmpty(bp.presetName) ? bp.name : bp.presetName;
            try { if (Write(bp.prefab, Path.Combine(root, ModPaths.ModelFolder(name)), name)) done++; else failed++; }
            catch (Exception e) { failed++; Plugin.Verbose($"Model {name}: {e.Message}"); }
        }
        Directory.CreateDirectory(root);
        // The stamp goes last, so an export broken off is done again next time.
        File.WriteAllText(stamp, key);
        Plugin.L.LogInfo($"Exported {done} building model(s){(failed > 0 ? $", {failed} couldn't be read" : "")} to {root}");
    }

    /// <summary>One prefab's visible meshes in its own frame, X mirrored like the other exports; false when none could be read.</summary>
    private static bool Write(GameObject prefab, string dir, string name)
    {
        var info = new ModelInfo { Preset = name, GameVersion = Application.version, ExportFormat = 1 };
        var skip = PickLods(prefab, info);
        var obj = new StringBuilder("mtllib model.mtl\n");
        var mtl = new StringBuilder();
        var textures = new Dictionary<IntPtr, string>();
        var materials = new Dictionary<IntPtr, string>();
        var toRoot = prefab.transform.worldToLocalMatrix;
        Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
        int first = 1, firstUv = 1;
        Directory.CreateDirectory(dir);
        foreach (var r in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mesh = r == null || skip.Contains(r.Pointer) ? null : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) continue;
            MeshData d;
            try { d = ReadMesh(mesh); } catch (Exception e) { info.Warnings.Add($"{r!.gameObject.name}: {e.Message}"); continue; }
            var m = toRoot * r!.transform.localToWorldMatrix;
            var part = "p" + info.Parts.Count;
            obj.Append("o ").Append(part).Append('\n');
            foreach (var p in d.Pos)
            {
                var v = m.MultiplyPoint3x4(p);
                v.x = -v.x;
                min = Vector3.Min(min, v); max = Vector3.Max(max, v);
                obj.Append("v ").Append(F(v.x)).Append(' ').Append(F(v.y)).Append(' ').Append(F(v.z)).Append('\n');
            }
            bool uv = d.Uv?.Length == d.Pos.Length;
            if (uv) foreach (var t in d.Uv!) obj.Append("vt ").Append(F(t.x)).Append(' ').Append(F(t.y)).Append('\n');
            int tris = 0;
            var mats = r.sharedMaterials;
            for (int s = 0; s < d.Tris.Count; s++)
            {
                var mat = mats.Length > 0 ? mats[Math.Min(s, mats.Length - 1)] : null;
                obj.Append("usemtl ").Append(Material(mat, dir, mtl, materials, textures, info)).Append('\n');
                var f = d.Tris[s];
                for (int i = 0; i + 2 < f.Length; i += 3, tris++)
                {
                    obj.Append('f');
                    foreach (var c in new[] { f[i], f[i + 2], f[i + 1] }) obj.Append(' ').Append(first + c).Append(uv ? "/" + (firstUv + c).ToString(Inv) : "");
                    obj.Append('\n');
                }
            }
            first += d.Pos.Length;
            if (uv) firstUv += d.Pos.Length;
            info.Parts.Add(new ModelPart { Name = part, Vertices = d.Pos.Length, Triangles = tris });
        }
        if (info.Parts.Count == 0) return false;
        info.Min = new[] { min.x, min.y, min.z };
        info.Max = new[] { max.x, max.y, max.z };
        File.WriteAllText(Path.Combine(dir, "model.obj"), obj.ToString());
        File.WriteAllText(Path.Combine(dir, "model.mtl"), mtl.ToString());
        File.WriteAllText(Path.Combine(dir, "model.json"), JsonSerializer.Serialize(info, Json.Options));
        return true;
    }

    private static string Material(Material? mat, string dir, StringBuilder mtl, Dictionary<IntPtr, string> names, Dictionary<IntPtr, string> textures, ModelInfo info)
    {
        if (mat == null) return "none";
        if (names.TryGetValue(mat.Pointer, out var n)) return n;
        names[mat.Pointer] = n = "m" + names.Count;
        mtl.Append("newmtl ").Append(n).Append("\nKd 1 1 1\n");
        var tex = SaveTexture(MainTexture(mat), dir, "tex" + textures.Count, Plugin.ModelTextureMaxSize?.Value ?? 1024, textures, info);
        if (tex != null) mtl.Append("map_Kd ").Append(tex).Append('\n');
        mtl.Append('\n');
        return n;
    }

    private static string F(float f) => f.ToString("0.#####", Inv);
}
