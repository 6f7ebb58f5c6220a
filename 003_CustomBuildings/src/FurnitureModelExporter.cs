using System.Globalization;
using System.Text;
using System.Text.Json;
using CustomBuildings.Shared;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace CustomBuildings;

/// <summary>
/// Exports every furniture preset's mesh for the editor.
///
/// The presets are queued once and worked through on every other frame, at most three at a time.
/// A heavy mesh takes several milliseconds of CPU work, and there are a few hundred presets, so
/// doing them all in one frame would stall the game. Nothing is exported while the city is loading.
/// Each finished model is written to Export/furniture in the mod's folder. When exporting is
/// switched off in the config, nothing is queued.
/// </summary>
[HarmonyPatch(typeof(SessionData), "Update")]
internal static class FurnitureModelExporter
{
    /// <summary>
    /// Written into model.json and export-failed.txt and compared on read, so changing it makes
    /// every exported model out of date and forgets every remembered failure.
    /// </summary>
    internal const int FurnitureFormat = 104;

    private static readonly Queue<FurniturePreset> Todo = new();
    private static readonly HashSet<string> Queued = new(StringComparer.Ordinal); // queued once per preset name, never again
    /// <summary>
    /// Starts true so the summary is logged only after a QueueAll that actually found work.
    /// </summary>
    private static bool _reported = true;
    private static int _done, _skipped, _failed, _frames;

    /// <summary>Queue every furniture preset that is loaded and not queued yet.</summary>
    internal static void QueueAll()
    {
        try
        {
            if (Plugin.ExportModels != null && !Plugin.ExportModels.Value) return; // exporting is switched off
            // GetAllFurniture is the asset loader's list; FindObjectsOfTypeAll also catches presets
            // that list lacks. The loader's call is wrapped on its own so a failure there still
            // leaves the second pass.
            var presets = new List<FurniturePreset>();
            try
            {
                var all = AssetLoader.Instance?.GetAllFurniture();
                if (all != null) foreach (var p in all) presets.Add(p);
            }
            catch { }
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<FurniturePreset>()))
            {
                var p = o?.TryCast<FurniturePreset>();
                // Unity names copies made by Instantiate with a "(Clone)" suffix; only the presets
                // themselves are wanted.
                if (p != null && !p.name.EndsWith("(Clone)", StringComparison.Ordinal)) presets.Add(p);
            }
            foreach (var p in presets)
            {
                // Keyed by name, so a preset found by both passes is queued once. Names are never
                // removed, so a preset seen again in a later load this session is not queued
                // again.
                if (p != null && p.prefab != null && !string.IsNullOrEmpty(p.name) && Queued.Add(p.name)) Todo.Enqueue(p);
            }
            // Work is waiting: report again once it's done.
            if (Todo.Count > 0) _reported = false;
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"Furniture models: {e.Message}");
        }
    }

    private static void Postfix()
    {
        if (Todo.Count == 0)
        {
            if (!_reported)
            {
                _reported = true;
                Plugin.L.LogInfo($"Furniture models for the editor: exported {_done}, already up to date {_skipped}, failed {_failed}.");
            }
            return;
        }
        // Every other frame only: a heavy mesh is several milliseconds of CPU work, and doing a few
        // in one frame is the stall.
        if (++_frames % 2 != 0) return;
        try
        {
            var cc = CityConstructor.Instance;
            if (cc != null && cc.loadingOperationActive) return; // wait while the city is loading
        }
        catch { }

        string root = Path.Combine(Plugin.ModDir, "Export", "furniture");
        for (int d = 0; d < 3 && Todo.Count > 0; d++) // few per frame: a mesh is milliseconds of CPU work
        {
            var f = Todo.Dequeue();
            // The preset may have been destroyed since it was queued; it is dropped without being
            // counted.
            if (f == null || f.WasCollected || f.prefab == null) continue;
            string outDir = Path.Combine(root, ModPaths.ModelFolder(f.name));
            try
            {
                if (UpToDate(outDir)) { _skipped++; continue; }
                if (Failed(outDir)) { _skipped++; continue; } // tried this game version already and failed – retrying once per session would stall every load
                Export(f, outDir);
                _done++;
            }
            catch (Exception e)
            {
                _failed++;
                Plugin.Verbose($"Furniture model {f.name}: {e.Message}");
                // A failure is remembered per game version: retrying it once per session would stall
                // every load forever over one mesh this path can't handle.
                try { Directory.CreateDirectory(outDir); File.WriteAllText(Path.Combine(outDir, "export-failed.txt"), $"{Application.version}|{FurnitureFormat}"); } catch { }
            }
        }
    }

    /// <summary>Done already: a model.json for this game version and export format, with parts.</summary>
    private static bool UpToDate(string outDir)
    {
        string json = Path.Combine(outDir, "model.json");
        if (!File.Exists(json)) return false;
        try
        {
            var m = JsonSerializer.Deserialize<ModelInfo>(File.ReadAllText(json), Json.Options);
            // A missing, unreadable or partless file, or one from another game version or format,
            // means exporting again.
            return m != null && m.GameVersion == Application.version && m.ExportFormat == FurnitureFormat && m.Parts.Count > 0;
        }
        catch { return false; }
    }

    private static bool Failed(string outDir)
    {
        string f = Path.Combine(outDir, "export-failed.txt");
        return File.Exists(f) && File.ReadAllText(f).Trim() == $"{Application.version}|{FurnitureFormat}";
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark whatever the locale; up to five decimals,
    /// trailing zeros dropped: 1.5f gives "1.5", 0.123456f gives "0.12346".
    /// </summary>
    private static string F(float v) => v.ToString("0.#####", Inv);

    /// <summary>
    /// Writes the preset's mesh into <paramref name="outDir"/>: model.obj with one object per mesh
    /// that renders, model.mtl with the materials, model.json with the bounds and parts, and the
    /// textures.
    /// </summary>
    private static void Export(FurniturePreset f, string outDir)
    {
        var prefab = f.prefab;
        var info = new ModelInfo { Preset = f.name, GameVersion = Application.version, ExportFormat = FurnitureFormat };

        var obj = new StringBuilder();
        var mtl = new StringBuilder();
        obj.AppendLine($"# {f.name} (furniture) from Shadows of Doubt {Application.version}, exported by CustomBuildings");
        obj.AppendLine("mtllib model.mtl");
        // Keyed by texture pointer, so a texture shared by several parts is saved once.
        var textures = new Dictionary<IntPtr, string>();
        var matNames = new Dictionary<string, string>();
        System.Numerics.Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        // OBJ indices start at 1; baseIdx moves on by each part's vertex count so faces index into
        // the file-wide vertex list, and baseUv and baseNrm by the UVs and normals a part wrote.
        int baseIdx = 1, partIdx = 0, baseUv = 1, baseNrm = 1;

        // Both sides express positions under the prefab's own scale (mesh vertices sit in that
        // scale), so map through local space with it stripped, then apply it as the part scale.
        var root = prefab.transform;
        Vector3 keep = root.localScale;
        // A zero axis would divide by zero when normals are scaled back, so such a scale is
        // treated as one.
        if (Mathf.Abs(keep.x) < 1e-6f || Mathf.Abs(keep.y) < 1e-6f || Mathf.Abs(keep.z) < 1e-6f) keep = Vector3.one;
        var skip = ModelExporter.PickLods(prefab, info);
        bool wroteFiles = false;

        foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            var mesh = mf.sharedMesh;
            var go = mf.gameObject;                              // mesh and renderer are on the same object
            var mr = go.GetComponent<MeshRenderer>();            // the renderer decides visibility
            if (mesh == null || mr == null || skip.Contains(mr.Pointer)) continue;

            ModelExporter.MeshData d;
            try { d = ModelExporter.ReadMesh(mesh); }
            catch (Exception e) { info.Warnings.Add($"{go.name}: {e.Message}"); continue; }
            if (d == null || d.Pos.Length == 0) continue;
            if (!wroteFiles) { Directory.CreateDirectory(outDir); wroteFiles = true; }

            Matrix4x4 toWorld = mf.transform.localToWorldMatrix;
            Matrix4x4 toLocal = root.worldToLocalMatrix;

            string partName = "p" + partIdx++;
            obj.AppendLine($"o {partName}");
            foreach (var p in d.Pos)
            {
                // Example: root scale 2, a vertex 1 unit from the root in world space becomes 0.5
                // in root-local space, then 1 again after the scale.
                Vector3 v = Vector3.Scale(toLocal.MultiplyPoint3x4(toWorld.MultiplyPoint3x4(p)), keep);
                // X is negated here and in the bounds below, so min and max match the file.
                obj.Append("v ").Append(F(-v.x)).Append(' ').Append(F(v.y)).Append(' ').Append(F(v.z)).Append('\n');
                min = System.Numerics.Vector3.Min(min, new System.Numerics.Vector3(-v.x, v.y, v.z));
                max = System.Numerics.Vector3.Max(max, new System.Numerics.Vector3(-v.x, v.y, v.z));
            }
            // UVs and normals are written only with one per vertex, so within a part one index v
            // serves v, vt and vn alike.
            bool uvs = d.Uv != null && d.Uv.Length == d.Pos.Length;
            if (uvs) foreach (var t in d.Uv!) obj.Append("vt ").Append(F(t.x)).Append(' ').Append(F(t.y)).Append('\n');
            bool nrms = d.Nrm != null && d.Nrm.Length == d.Pos.Length;
            if (nrms)
                foreach (var n in d.Nrm!)
                {
                    var wn = toLocal.MultiplyVector(toWorld.MultiplyVector(n));
                    // Normals take the inverse of the scale positions take: keep (2,1,1) turns
                    // (1,1,0) into (0.5,1,0) before normalising.
                    wn = new Vector3(wn.x / keep.x, wn.y / keep.y, wn.z / keep.z); // back under the prefab scale
                    float len = MathF.Sqrt(wn.x * wn.x + wn.y * wn.y + wn.z * wn.z);
                    // A zero-length normal is written as is rather than divided by zero.
                    if (len < 1e-8f) len = 1f;
                    obj.Append("vn ").Append(F(-wn.x / len)).Append(' ').Append(F(wn.y / len)).Append(' ').Append(F(wn.z / len)).Append('\n');
                }

            var mats = mr.sharedMaterials;
            int tris = 0;
            for (int s = 0; s < d.Tris.Count; s++)
            {
                // Submesh s uses material s; submeshes beyond the material list reuse the last
                // one, and no materials means no texture and white.
                var mat = (mats != null && mats.Length > 0) ? mats[Math.Min(s, mats.Length - 1)] : null;
                string tex = ModelExporter.SaveTexture(ModelExporter.MainTexture(mat), outDir, $"tex{textures.Count}", 256, textures, info);
                string color = "1 1 1";
                // A material with a _BaseColor gives its colour to the exported material.
                try { if (mat != null && mat.HasProperty("_BaseColor")) { var c = mat.GetColor("_BaseColor"); color = $"{F(c.r)} {F(c.g)} {F(c.b)}"; } } catch { }
                // Materials with the same texture and colour share one newmtl entry.
                string key = tex + "|" + color;
                if (!matNames.TryGetValue(key, out var mname))
                {
                    mname = "m" + matNames.Count;
                    matNames[key] = mname;
                    mtl.AppendLine($"newmtl {mname}");
                    mtl.AppendLine($"Kd {color}");
                    if (tex != null) mtl.AppendLine($"map_Kd {tex}");
                    mtl.AppendLine();
                }
                obj.AppendLine($"usemtl {mname}");
                var faces = d.Tris[s];
                // A trailing index count that isn't a multiple of three is dropped.
                for (int i = 0; i + 2 < faces.Length; i += 3)
                {
                    obj.Append('f');
                    foreach (int v in new[] { faces[i], faces[i + 2], faces[i + 1] }) // winding flips with the mirrored X
                    {
                        int vi = baseIdx + v;
                        obj.Append(' ').Append(vi);
                        // With normals but no UVs this writes "v//vn", the empty middle slot OBJ
                        // expects.
                        if (uvs || nrms) obj.Append('/').Append(uvs ? (baseUv + v).ToString(Inv) : "");
                        if (nrms) obj.Append('/').Append(baseNrm + v);
                    }
                    obj.Append('\n');
                    tris++;
                }
            }
            baseIdx += d.Pos.Length;
            if (uvs) baseUv += d.Pos.Length;
            if (nrms) baseNrm += d.Pos.Length;
            info.Parts.Add(new ModelPart { Name = partName, Vertices = d.Pos.Length, Triangles = tris });
        }

        // Caught in Postfix, which counts it as failed and writes the failure marker.
        if (info.Parts.Count == 0)
            throw new Exception("no readable meshes" + (info.Warnings.Count > 0 ? ": " + string.Join("; ", info.Warnings) : ""));

        info.Min = new[] { min.X, min.Y, min.Z };
        info.Max = new[] { max.X, max.Y, max.Z };
        // model.json goes last and is the only file UpToDate checks, so a failed write of the
        // others leaves the model to be exported again.
        File.WriteAllText(Path.Combine(outDir, "model.obj"), obj.ToString());
        File.WriteAllText(Path.Combine(outDir, "model.mtl"), mtl.ToString());
        File.WriteAllText(Path.Combine(outDir, "model.json"), JsonSerializer.Serialize(info, Json.Options));
    }
}
