/*
 * Reads the mod's street piece definitions, builds each into a street section model from an OBJ
 * mesh, and adds it to the game's street tile presets whose section kind matches. ReadFiles fills
 * the definition list that Register needs. Register runs on each scene load and reuses models
 * cached in Made, whose prefabs sit under one hidden holder object that survives scene changes. A
 * second path, ExportGame, writes the stock pieces out as OBJ and MTL files with textures plus a
 * JSON index, and skips the work when a stamp file already holds the current game and mod version.
 * A prefab name starting with "CB_" marks a piece as the mod's own: such pieces are kept when an
 * "only" piece replaces the game's, and are never borrowed from or exported.
 */
using CustomBuildings.Shared;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CustomBuildings;

/// <summary>
/// The game's street pieces: the junctions and curving roads. The mod's pieces go into the
/// game's list for their kind, as many times as asked for; a piece marked as the only one of
/// its kind takes the place of the game's own pieces in those lists.
/// </summary>
static class StreetModels
{
    /// <summary>
    /// Used so numbers in the exported OBJ use '.' as the decimal separator whatever the player's
    /// locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Each definition paired with the folder its model files are read from; empty until ReadFiles
    /// runs, and Register does nothing while it is empty.
    /// </summary>
    static readonly List<(StreetPieceDef Def, string Dir)> Defs = new();

    // Built pieces by id, kept across scenes.
    static readonly Dictionary<string, StreetTilePreset.StreetSectionModel> Made = new(StringComparer.Ordinal);

    #region The mod's pieces

    internal static void ReadFiles()
    {
        // Cleared first so reading the files again replaces the list instead of adding duplicates.
        Defs.Clear();
        // Load errors reported through the callback are logged one by one, and the pieces that did
        // load are still used.
        Defs.AddRange(StreetStore.LoadPieces(StreetStore.Root(Plugin.ModDir), e => Plugin.L.LogError($"[streets] {e}")));
        if (Defs.Count > 0)
            Plugin.L.LogInfo($"[streets] read {Defs.Count} street piece(s): {string.Join(", ", Defs.Select(d => $"{d.Def.Id} ({d.Def.Section}{(d.Def.Enabled ? "" : ", off")})"))}");
    }

    // Presets may be inactive, so both ways: the game's list and a search of all loaded objects.
    static List<StreetTilePreset> Presets()
    {
        var result = new List<StreetTilePreset>();
        // Keyed by native pointer so a preset found both in the game's list and by the search is
        // listed once.
        var seen = new HashSet<IntPtr>();
        try
        {
            // Any exception from reading the game's list is swallowed, and the search below still
            // finds the presets.
            if (Toolbox.Instance?.allStreetTiles != null)
            {
                foreach (var p in Toolbox.Instance.allStreetTiles)
                    if (p != null && seen.Add(p.Pointer)) result.Add(p);
            }
        }
        catch { }
        // This search also returns inactive objects, which the game's list may not hold.
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<StreetTilePreset>()))
        {
            var p = o?.TryCast<StreetTilePreset>();
            if (p != null && seen.Add(p.Pointer)) result.Add(p);
        }
        return result;
    }

    /// <summary>
    /// Inactive parent of every built prefab, so the copies never show or run in the world
    /// themselves; it is created once and kept across scenes.
    /// </summary>
    static GameObject _holder;

    /// <summary>
    /// Adds the mod's pieces to the game's lists. Called on every scene load; idempotent.
    /// </summary>
    internal static void Register(string from)
    {
        if (Defs.Count == 0) return;
        var presets = Presets();
        if (presets.Count == 0) return; // no street in this save (a room or a suburb)
        try
        {
            if (_holder == null)
            {
                _holder = new GameObject("CustomBuildings_StreetPieces");
                // Deactivated before anything is parented to it, so copies made under it stay
                // inactive from the start.
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
                _holder.hideFlags = HideFlags.HideAndDontSave;
            }

            var addedAny = 0;
            foreach (var (def, dir) in Defs)
            {
                if (!def.Enabled) continue;
                // The enum's name is compared with the definition's Section text, so a Section
                // that matches no sectionType name only gets the warning below.
                var matches = presets.Where(p => p.sectionType.ToString() == def.Section).ToList();
                if (matches.Count == 0)
                {
                    Plugin.L.LogWarning($"[streets] {def.Id}: the game has no street pieces of kind {def.Section}");
                    continue;
                }
                // Built once, whatever the scene: the same mesh, prefab and materials are in
                // every list it is added to.
                if (!Made.TryGetValue(def.Id, out var model) || model == null || model.prefab == null)
                {
                    // Rebuilt when nothing is cached or the cached Unity object or its prefab has
                    // been destroyed; a failed build skips this definition for this pass.
                    model = Build(def, dir, matches);
                    if (model == null) continue;
                    Made[def.Id] = model;
                }
                foreach (var p in matches)
                {
                    p.prefabList ??= new Il2CppSystem.Collections.Generic.List<StreetTilePreset.StreetSectionModel>();
                    var already = false;
                    // Presence is checked by native pointer, and a list that already holds the
                    // model is skipped whole, so Copies and Only are not applied again on later
                    // scene loads.
                    foreach (var m in p.prefabList) if (m != null && m.Pointer == model.Pointer) { already = true; break; }
                    if (already) continue;
                    if (def.Only)
                    {
                        // One of its kind in this list: forget the game's pieces here (the
                        // mod's own are kept).
                        var kept = new Il2CppSystem.Collections.Generic.List<StreetTilePreset.StreetSectionModel>();
                        // Entries whose prefab name starts with "CB_" are kept, so other mod
                        // pieces already in the list stay; entries with no prefab are dropped.
                        foreach (var m in p.prefabList)
                            if (m?.prefab != null && m.prefab.name.StartsWith("CB_", StringComparison.Ordinal)) kept.Add(m);
                        p.prefabList = kept;
                    }
                    // As many times as asked for.
                    for (var i = 0; i < Math.Max(1, def.Copies); i++) p.prefabList.Add(model);
                    // Counts lists, not entries: Copies 3 across two matching presets adds six
                    // entries and counts 2; Copies of 0 or less still adds one entry through
                    // Math.Max.
                    addedAny++;
                }
            }
            if (addedAny > 0)
                Plugin.L.LogInfo($"[streets] ({from}) added street pieces to {addedAny} list(s) of the game.");
        }
        catch (Exception e)
        {
            // An exception ends this pass for every remaining definition; the next call tries
            // again, skipping lists that already hold their model.
            Plugin.L.LogError($"[streets] adding street pieces ({from}) failed: {e}");
        }
    }

    /// <summary>
    /// The mod's piece for one street section kind, or null if the model can't be built.
    /// </summary>
    static StreetTilePreset.StreetSectionModel? Build(StreetPieceDef def, string dir, List<StreetTilePreset> presets)
    {
        // With no model settings, defaults apply, and the files default to model.obj and model.mtl
        // in EdgeModelInfo.Folder inside the piece's folder.
        var m = def.Model ?? new EdgeModelInfo();
        var objPath = Path.Combine(dir, EdgeModelInfo.Folder, m.Obj ?? "model.obj");
        if (!File.Exists(objPath))
        {
            Plugin.L.LogWarning($"[streets] {def.Id}: its model {objPath} is missing");
            return null;
        }
        var parts = EdgeModel.ReadObj(objPath, m);
        if (parts.Count == 0) { Plugin.L.LogWarning($"[streets] {def.Id}: its model has no faces"); return null; }
        var mats = EdgeModel.ReadMtl(Path.Combine(dir, EdgeModelInfo.Folder, m.Mtl ?? "model.mtl"));

        // Borrowed: the first stock street model of this kind, for its materials (and
        // physics layer).
        StreetTilePreset.StreetSectionModel? source = null;
        // Presets are searched in order, and the first entry with a prefab not named "CB_" wins;
        // with none found, the piece is built on a bare object.
        foreach (var p in presets)
        {
            if (p.prefabList == null) continue;
            foreach (var pm in p.prefabList)
                if (pm?.prefab != null && !pm.prefab.name.StartsWith("CB_", StringComparison.Ordinal)) { source = pm; break; }
            if (source != null) break;
        }
        var renderer = source?.prefab?.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r != null);
        // The material falls back from the preset's normal material to the first renderer's shared
        // material; the rain material falls back to the dry one, and the layer to 0.
        var gameMat = source?.normalMaterial ?? renderer?.sharedMaterial;
        var gameRainMat = source?.rainMaterial ?? gameMat;
        var layer = renderer != null ? renderer.gameObject.layer : 0;

        var visual = parts.Where(p => !p.CollisionOnly).ToList();
        var colliders = parts.Where(p => p.CollisionOnly).ToList();
        if (visual.Count == 0) { Plugin.L.LogWarning($"[streets] {def.Id}: the model has only collision parts"); return null; }

        // Every visual part is merged into one mesh under the first part's material, which is why
        // more than one material triggers the warning below.
        var mesh = EdgeModel.BuildMesh(Merge(visual, visual[0].Material), $"CB_{def.Id}");
        var tris = visual.Sum(p => p.Tris.Count) / 3;
        // Filled only to count the distinct material names for that warning.
        var materials = new Dictionary<string, Material?>();
        foreach (var p in visual) if (!materials.ContainsKey(p.Material)) materials[p.Material] = null;

        var mat = EdgeModel.MakeMaterial(gameMat, mats, visual[0].Material, Path.Combine(dir, EdgeModelInfo.Folder), def.Id);
        var rainMat = gameRainMat != null ? RainMaterial(gameRainMat, mat, def.Id) : null;

        GameObject go;
        // Copying the stock prefab keeps its other components; its LOD groups, renderers and
        // colliders are switched off below, so only the new mesh shows and collides.
        if (source?.prefab != null)
            go = Object.Instantiate(source.prefab, _holder.transform, false);
        else
        {
            go = new GameObject();
            go.transform.SetParent(_holder.transform, false);
        }
        go.name = $"CB_{def.Id}";
        go.layer = layer;
        foreach (var lod in go.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
        foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        foreach (var c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;

        var mf = go.GetComponent<MeshFilter>() ?? go.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;
        var mr = go.GetComponent<MeshRenderer>() ?? go.AddComponent<MeshRenderer>();
        mr.enabled = true;
        if (mat != null) mr.sharedMaterial = mat;
        // Skipped when the borrowed renderer sits on the root, because the copy already carries
        // its settings.
        if (renderer != null && renderer.gameObject != go) ExteriorLoader.CopyRendererSettings(renderer, mr);

        // Parts marked for collision only make a separate collider mesh; without any, the visual
        // mesh is used as the collider.
        var colliderMesh = colliders.Count > 0
            ? EdgeModel.BuildMesh(Merge(colliders, "collision"), $"CB_{def.Id}_collision")
            : mesh;
        var col = go.GetComponent<MeshCollider>() ?? go.AddComponent<MeshCollider>();
        // A failure here is logged only in verbose mode, and the piece is still returned.
        try { col.sharedMesh = colliderMesh; col.convex = false; col.enabled = true; }
        catch (Exception e) { Plugin.Verbose($"[streets] {def.Id}: collider: {e.Message}"); }

        if (materials.Count > 1)
            Plugin.L.LogWarning($"[streets] {def.Id}: the model has {materials.Count} materials; the game may paint the whole piece with the first one ({materials.Keys.First()}). Use one texture for a street piece.");
        // The rain material falls back to the dry one, so a piece has the same look in both
        // weathers when no rain copy could be made.
        var model = new StreetTilePreset.StreetSectionModel { prefab = go, normalMaterial = mat! }; model.rainMaterial = rainMat ?? mat;
        Plugin.L.LogInfo($"[streets] {def.Id}: model built ({parts.Count} part(s), {tris} triangles, on a copy of {source?.prefab?.name ?? "nothing"}) as a {def.Section} piece{(def.Only ? ", the only one of its kind" : "")}, ×{Math.Max(1, def.Copies)}.");
        return model;
    }

    /// <summary>
    /// Joins parts into one; each part's triangle indices are shifted by the vertices already
    /// added, so with a first part of 4 vertices, index 0 of the second becomes 4. Normals or UVs
    /// whose count differs from the vertex count are replaced by zeros to keep the arrays aligned.
    /// </summary>
    static EdgeModel.Part Merge(List<EdgeModel.Part> parts, string material)
    {
        var p = new EdgeModel.Part { Material = material };
        foreach (var q in parts)
        {
            var at = p.V.Count;
            p.V.AddRange(q.V);
            p.N.AddRange(q.N.Count == q.V.Count ? q.N : Enumerable.Repeat(Vector3.zero, q.V.Count));
            p.Uv.AddRange(q.Uv.Count == q.V.Count ? q.Uv : Enumerable.Repeat(Vector2.zero, q.V.Count));
            foreach (var i in q.Tris) p.Tris.Add(at + i);
        }
        return p;
    }

    /// <summary>The game's rain material with our textures on it, for a piece shared by both.</summary>
    static Material? RainMaterial(Material src, Material? ours, string id)
    {
        try
        {
            // A copy of the game's rain material, so its other rain properties are kept; the flag
            // keeps it from being unloaded as unused.
            var m = new Material(src) { name = $"{id}_rain", hideFlags = HideFlags.DontUnloadUnusedAsset };
            Texture? tex = null;
            // The first of these slots holding a texture on our material supplies the colour
            // texture.
            foreach (var prop in new[] { "_BaseColorMap", "_MainTex", "_BaseMap" })
            {
                try { if (ours != null && ours.HasProperty(prop) && ours.GetTexture(prop) != null) { tex = ours.GetTexture(prop); break; } }
                catch { }
            }
            if (tex == null) return ours; // nothing of ours on it
            var done = 0;
            foreach (var p in m.GetTexturePropertyNames())
            {
                var n = p.ToLowerInvariant();
                // Exclusions are checked first, so a slot such as "_BaseNormalMap" is left alone
                // even though it contains "base".
                if (n.Contains("normal") || n.Contains("mask") || n.Contains("emiss") || n.Contains("noise") || n.Contains("ripple") || n.Contains("puddle")) continue;
                if (n.Contains("base") || n.Contains("main") || n.Contains("albedo") || n.Contains("diffuse") || n.Contains("colour") || n.Contains("color"))
                {
                    m.SetTexture(p, tex);
                    done++;
                }
            }
            // Also returned on a missing texture or an exception, so the piece then uses the dry
            // material in rain.
            if (done == 0) { Plugin.Verbose($"[streets] {id}: the game's rain material has no colour texture slot; using the dry one in rain"); return ours; }
            return m;
        }
        catch (Exception e) { Plugin.Verbose($"[streets] {id}: rain material: {e.Message}"); return ours; }
    }

    #endregion

    #region The game's models, exported

    static bool _exported;

    /// <summary>
    /// The game's street pieces as models: their meshes, textures and materials, for
    /// swapping in Blender. Once per game version.
    /// </summary>
    internal static void ExportGame(string exportDir)
    {
        // The flag is set only once presets exist, so a call made before any street is loaded
        // tries again later.
        if (_exported) return;
        var list = Presets();
        if (list.Count == 0) return;
        _exported = true;
        var outDir = Path.Combine(exportDir, StreetStore.ExportDir);
        var key = $"{Application.version}|{Plugin.Version}";
        var stamp = Path.Combine(outDir, "export.txt");
        // A stamp holding the same game and mod version ends the export; a stamp that can't be
        // read means the export runs.
        try { if (File.Exists(stamp) && File.ReadAllText(stamp).Trim() == key) return; } catch { }

        int exported = 0, failed = 0;
        var entries = new List<object>();
        foreach (var p in list)
        {
            if (p.prefabList == null) continue;
            var kind = p.sectionType.ToString();
            // Counts every entry, including skipped ones, so the number in the folder name is the
            // entry's one-based position in the preset's list.
            var n = 0;
            foreach (var m in p.prefabList)
            {
                n++;
                if (m?.prefab == null || m.prefab.name.StartsWith("CB_", StringComparison.Ordinal)) continue;
                var id = Safe($"{p.name}_{n}_{m.prefab.name}");
                var dir = Path.Combine(outDir, kind, id);
                try
                {
                    if (WriteModel(m, dir, $"{kind}: {p.name} #{n} ({m.prefab.name})"))
                    {
                        exported++;
                        entries.Add(new { kind, preset = p.name, index = n, model = m.prefab.name, folder = $"{kind}/{id}" });
                    }
                    else failed++;
                }
                catch (Exception e) { failed++; Plugin.Verbose($"[streets] export {id}: {e.Message}"); }
            }
        }
        try
        {
            Directory.CreateDirectory(outDir);
            File.WriteAllText(Path.Combine(outDir, "streets.json"), System.Text.Json.JsonSerializer.Serialize(entries, Json.Options));
            // Written last, so an export that fails while writing the index leaves no stamp and
            // runs again next time.
            File.WriteAllText(stamp, key);
        }
        catch { }
        Plugin.L.LogInfo($"[streets] exported {exported} game street model(s){(failed > 0 ? $", {failed} couldn't be read" : "")} to {outDir}");
    }

    static bool WriteModel(StreetTilePreset.StreetSectionModel m, string outDir, string title)
    {
        var root = m.prefab.transform;
        // Combined with each renderer's local-to-world matrix, this puts every vertex in the
        // prefab root's own space.
        var toRoot = root.worldToLocalMatrix;
        var skip = ModelExporter.PickLods(m.prefab, new ModelInfo());
        var renderers = root.GetComponentsInChildren<MeshRenderer>(true).Where(r => r != null && !skip.Contains(r.Pointer)).ToList();
        if (renderers.Count == 0) return false;

        Directory.CreateDirectory(outDir);
        // Old files are removed so a re-export leaves nothing stale beside the new model.
        foreach (var f in Directory.GetFiles(outDir)) File.Delete(f);
        var obj = new StringBuilder();
        var mtl = new StringBuilder();
        obj.AppendLine($"# Shadows of Doubt {Application.version} street piece {title}, CustomBuildings {Plugin.Version}");
        obj.AppendLine("# Frame: the piece's own space, X mirrored. Keep it where it is; one texture for the whole piece.");
        obj.AppendLine("mtllib model.mtl");
        var materialNames = new Dictionary<IntPtr, string>();
        var textures = new Dictionary<IntPtr, string>();
        var info = new ModelInfo();
        // OBJ indices start at 1 and run across the whole file, so these offsets grow after each
        // object; UV and normal offsets grow only when that data was written.
        var baseVert = 1;
        var baseUv = 1;
        var baseNrm = 1;
        var objects = 0;
        foreach (var r in renderers)
        {
            var mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) continue;
            ModelExporter.MeshData? data;
            try { data = ModelExporter.ReadMesh(mesh); } catch { continue; }
            if (data == null || data.Pos.Length == 0) continue;
            var toL = toRoot * r.transform.localToWorldMatrix;
            obj.AppendLine($"o {Safe(r.gameObject.name)}_{objects++}");
            foreach (var p in data.Pos)
            {
                var v = toL.MultiplyPoint3x4(p);
                // X is negated to mirror the piece into the OBJ file's axis convention, as the
                // header notes.
                obj.Append("v ").Append(F(-v.x)).Append(' ').Append(F(v.y)).Append(' ').Append(F(v.z)).Append('\n');
            }
            var uvs = data.Uv != null && data.Uv.Length == data.Pos.Length;
            var nrms = data.Nrm != null && data.Nrm.Length == data.Pos.Length;
            if (uvs) foreach (var u in data.Uv!) obj.Append("vt ").Append(F(u.x)).Append(' ').Append(F(u.y)).Append('\n');
            // Normals take the same rotation and mirroring as positions, and are normalized after
            // the transform.
            if (nrms) foreach (var v in data.Nrm!) { var l = toL.MultiplyVector(v).normalized; obj.Append("vn ").Append(F(-l.x)).Append(' ').Append(F(l.y)).Append(' ').Append(F(l.z)).Append('\n'); }
            var mats = r.sharedMaterials;
            for (var si = 0; si < data.Tris.Count; si++)
            {
                // One material per submesh; submeshes past the end of the array use the renderer's
                // material, then the preset's normal material.
                var mat = si < mats.Length ? mats[si] : r.sharedMaterial;
                obj.AppendLine($"usemtl {MaterialName(mat ?? m.normalMaterial, outDir, mtl, materialNames, textures, info)}");
                var tri = data.Tris[si];
                for (var t = 0; t + 2 < tri.Length; t += 3)
                {
                    obj.Append('f');
                    // The order is reversed (0, 2, 1) because mirroring X flips handedness, and
                    // faces would otherwise point inward.
                    foreach (var i0 in new[] { tri[t], tri[t + 2], tri[t + 1] })
                    {
                        int id = baseVert + i0;
                        obj.Append(' ').Append(id);
                        // Gives "v", "v/vt", "v//vn" or "v/vt/vn"; with offset 1, local index 5 is
                        // written as 6.
                        if (uvs || nrms) obj.Append('/').Append(uvs ? (baseUv + i0).ToString(Inv) : "");
                        if (nrms) obj.Append('/').Append(baseNrm + i0);
                    }
                    obj.Append('\n');
                }
            }
            baseVert += data.Pos.Length;
            if (uvs) baseUv += data.Pos.Length;
            if (nrms) baseNrm += data.Pos.Length;
        }
        // When no renderer gave a mesh, nothing is written and the caller counts the model as
        // failed, although the folder was already emptied.
        if (objects == 0) return false;
        File.WriteAllText(Path.Combine(outDir, "model.obj"), obj.ToString());
        File.WriteAllText(Path.Combine(outDir, "model.mtl"), mtl.ToString());
        return true;
    }

    static string MaterialName(Material? mat, string outDir, StringBuilder mtl, Dictionary<IntPtr, string> names, Dictionary<IntPtr, string> tex, ModelInfo info)
    {
        if (mat == null) return "none";
        // Each material is written to the MTL once per model, found by native pointer.
        if (names.TryGetValue(mat.Pointer, out var n)) return n;
        n = Safe(mat.name);
        // A name taken by another material gets a suffix from the count, so a second "Road" with
        // one entry already present becomes "Road_1".
        if (names.ContainsValue(n)) n = $"{n}_{names.Count}";
        names[mat.Pointer] = n;
        mtl.AppendLine($"newmtl {n}");
        mtl.AppendLine("Kd 1 1 1");
        var path = ModelExporter.SaveTexture(ModelExporter.MainTexture(mat), outDir, n, 1024, tex, info);
        if (path != null) mtl.AppendLine($"map_Kd {path}");
        mtl.AppendLine();
        return n;
    }

    /// <summary>
    /// Up to five decimals with trailing zeros dropped: 1.234567 becomes "1.23457" and 2.0 becomes
    /// "2".
    /// </summary>
    static string F(float f) => f.ToString("0.#####", Inv);

    static string Safe(string s)
    {
        var sb = new StringBuilder();
        // Every character except letters, digits, '_' and '-' becomes '_', so "Road (1)" becomes
        // "Road__1_"; null or empty input gives "x".
        foreach (var c in s ?? "") sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
        return sb.Length > 0 ? sb.ToString() : "x";
    }

    #endregion
}
