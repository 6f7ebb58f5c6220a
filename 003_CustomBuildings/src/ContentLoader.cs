using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CustomBuildings.Shared;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CustomBuildings;

/// <summary>
/// The mod's buildings: each <c>Buildings/&lt;Id&gt;/building.json</c> with its floor plans in
/// <c>floors/</c>, and each enabled edge piece of <c>Edge/&lt;Id&gt;/piece.json</c>. Every one is a copy
/// of its base preset under its own id, given to the game with its floor plans; reading the files also
/// reads the props, street pieces, street props and places, and registering makes those too.
/// </summary>
internal static class ContentLoader
{
    private static readonly List<BuildingDef> Defs = new();
    private static readonly Dictionary<string, string> Dirs = new(StringComparer.Ordinal);
    /// <summary>Floor name (its file name) → the building it belongs to and its checked text.</summary>
    private static readonly Dictionary<string, (string Building, string Text)> Floors = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, TextAsset> FloorAssets = new(StringComparer.Ordinal);
    private static readonly HashSet<string> Reported = new(StringComparer.Ordinal);
    private static GameObject? _holder;   // the inactive parent of the edge pieces' prefab copies

    internal static IEnumerable<BuildingDef> Definitions => Defs;

    /// <summary>The mod's presets by id.</summary>
    internal static readonly Dictionary<string, BuildingPreset> Buildings = new(StringComparer.Ordinal);

    /// <summary>The game's preset each of the mod's presets is a copy of, by id.</summary>
    internal static readonly Dictionary<string, BuildingPreset> BaseOf = new(StringComparer.Ordinal);

    /// <summary>Set once the game has parsed its floor data.</summary>
    internal static bool FloorDataParsed { get; set; }

    internal static bool IsOurBuilding(string name) => name != null && Dirs.ContainsKey(name);

    internal static bool IsOurFloor(string name) => name != null && Floors.ContainsKey(name);

    /// <summary>The checked text of one of the mod's floor plans; null for any other.</summary>
    internal static string? FloorText(string name) => name != null && Floors.TryGetValue(name, out var f) ? f.Text : null;

    /// <summary>The folder of a building or edge piece of the mod's own; null for any other.</summary>
    internal static string? DirOf(string id) => id != null && Dirs.TryGetValue(id, out var dir) ? dir : null;

    internal static void ReadFiles()
    {
        Defs.Clear(); Dirs.Clear(); Floors.Clear();
        foreach (var change in EdgeStore.Migrate(Plugin.ModDir)) Plugin.L.LogInfo($"[edge] {change}");
        var root = Path.Combine(Plugin.ModDir, "Buildings");
        if (Directory.Exists(root))
            foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
            {
                var file = Path.Combine(dir, "building.json");
                if (!File.Exists(file)) continue;
                try
                {
                    var def = JsonSerializer.Deserialize<BuildingDef>(File.ReadAllText(file, Encoding.UTF8).TrimStart('\uFEFF'), Json.Options);
                    if (def == null || string.IsNullOrWhiteSpace(def.BasePreset)) { Plugin.L.LogError($"{file}: no BasePreset, skipped."); continue; }
                    // The folder names a building that doesn't name itself.
                    if (string.IsNullOrWhiteSpace(def.Id)) def.Id = Path.GetFileName(dir);
                    if (Add(def, dir)) ReadFloors(def.Id, Path.Combine(dir, "floors"));
                }
                catch (Exception e) { Plugin.L.LogError($"{file}: {e.Message}"); }
            }
        foreach (var (piece, dir) in EdgeStore.LoadPieces(EdgeStore.Root(Plugin.ModDir), e => Plugin.L.LogError($"[edge] {e}")))
            if (piece.Enabled) Add(piece.ToBuildingDef(), dir);
        if (Defs.Count > 0)
            Plugin.L.LogInfo($"Read {Defs.Count} building(s) of your own with {Floors.Count} floor plan(s): {string.Join(", ", Defs)}");
        PropModels.ReadFiles();
        StreetModels.ReadFiles();
        StreetPropsApply.ReadFile();
        CustomPlaceMaker.ReadFiles();
    }

    /// <summary>The first one of an id wins.</summary>
    private static bool Add(BuildingDef def, string dir)
    {
        if (Dirs.ContainsKey(def.Id)) { Plugin.L.LogError($"'{def.Id}' exists twice; the second one ({dir}) is skipped."); return false; }
        Defs.Add(def);
        Dirs[def.Id] = dir;
        return true;
    }

    /// <summary>Each floor plan is checked and repaired (FloorCheck) as it is read; what was repaired is logged.</summary>
    private static void ReadFloors(string id, string dir)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            try
            {
                if (JsonNode.Parse(File.ReadAllText(file, Encoding.UTF8).TrimStart('\uFEFF')) is not JsonObject plan) { Plugin.L.LogError($"{file}: not a floor plan, skipped."); continue; }
                foreach (var fix in FloorCheck.Repair(plan)) Plugin.L.LogWarning($"[floors] {id} '{name}': {fix}");
                if (Floors.ContainsKey(name)) Plugin.L.LogError($"{file}: a floor plan '{name}' exists twice; this one is skipped.");
                else Floors[name] = (id, plan.ToJsonString());
            }
            catch (Exception e) { Plugin.L.LogError($"{file}: {e.Message}"); }
        }
    }

    /// <summary>The floor plan as the game's kind of asset, made once.</summary>
    private static TextAsset FloorAsset(string name)
    {
        if (!FloorAssets.TryGetValue(name, out var asset) || asset == null || asset.WasCollected)
            FloorAssets[name] = asset = new TextAsset(Floors[name].Text) { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
        return asset;
    }

    /// <summary>Puts the mod's floor plans among the game's floor data, before the game parses it.</summary>
    internal static void RegisterFloors(string from)
    {
        var list = AssetLoader.Instance?.allFloorData;
        if (list == null || Floors.Count == 0) return;
        int added = 0;
        foreach (var name in Floors.Keys)
        {
            var asset = FloorAsset(name);
            if (!list.Contains(asset)) { list.Add(asset); added++; }
        }
        if (added > 0) Plugin.L.LogInfo($"[{from}] gave the game {added} floor plan(s) of your own.");
    }

    /// <summary>The mod's buildings, then its places, props, street pieces and street props. Runs again on each call and makes only what is missing.</summary>
    internal static void RegisterAll(string from)
    {
        EnsureAllCached(from);
        CustomPlaceMaker.Make(from);
        PropModels.Register(from);
        StreetModels.Register(from);
        StreetPropsApply.Apply(from);
    }

    /// <summary>
    /// Makes the copy of every building not made yet (or collected since), and puts each in the
    /// game's building list and preset cache, so new cities can use them and saved ones find them.
    /// </summary>
    internal static void EnsureAllCached(string from)
    {
        var tb = Toolbox.Instance;
        var all = AssetLoader.Instance?.allBuildingData;
        if (tb == null || all == null || Defs.Count == 0) return;   // too early
        try
        {
            var made = new List<string>();
            foreach (var def in Defs)
            {
                if (!Buildings.TryGetValue(def.Id, out var mine) || mine == null || mine.WasCollected)
                {
                    var basis = all.ToArray().FirstOrDefault(b => b != null && !IsOurBuilding(b.presetName) && (b.presetName == def.BasePreset || b.name == def.BasePreset));
                    if (basis == null)
                    {
                        if (Reported.Add(def.Id)) Plugin.L.LogWarning($"[{from}] {def.Id}: the game has no building '{def.BasePreset}' to copy.");
                        continue;
                    }
                    Buildings[def.Id] = mine = Make(def, basis);
                    BaseOf[def.Id] = basis;
                    made.Add(def.Id);
                }
                if (!all.Contains(mine)) all.Add(mine);
                if (!InCache(tb, mine.name)) tb.ProcessLoadedScriptableObject(mine);
                Places.ShareLimits(BaseOf[def.Id], mine);
            }
            if (made.Count > 0) Plugin.L.LogInfo($"[{from}] made {made.Count} building(s) of your own: {string.Join(", ", made.Select(id => $"{id} (a copy of {BaseOf[id].presetName})"))}");
        }
        catch (Exception e) { Plugin.L.LogError($"[{from}] registering your buildings failed: {e}"); }
    }

    private static bool InCache(Toolbox tb, string name)
    {
        try { return tb.LoadDataFromResources<BuildingPreset>(name, out var p) && p != null; }
        catch { return false; }
    }

    /// <summary>
    /// The copy: its own name; with floor plans of its own, one floor setting per plan from the
    /// ground up in the order of their file names; an edge piece with a model gets a prefab with it.
    /// </summary>
    private static BuildingPreset Make(BuildingDef def, BuildingPreset basis)
    {
        var mine = Object.Instantiate(basis);
        mine.name = def.Id;
        mine.presetName = def.Id;
        mine.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var floors = Floors.Where(f => f.Value.Building == def.Id).Select(f => f.Key).OrderBy(n => n, StringComparer.Ordinal).ToList();
        if (floors.Count > 0)
        {
            var layouts = new Il2CppSystem.Collections.Generic.List<BuildingPreset.InteriorFloorSetting>();
            foreach (var name in floors)
            {
                var setting = new BuildingPreset.InteriorFloorSetting { floorsWithThisSetting = 1, blueprints = new Il2CppSystem.Collections.Generic.List<TextAsset>() };
                setting.blueprints.Add(FloorAsset(name));
                layouts.Add(setting);
            }
            mine.floorLayouts = layouts;
        }
        if ((def.Edge?.Model != null || def.Edge?.Pier != null) && EdgePrefab(def, basis) is { } prefab) mine.prefab = prefab;
        return mine;
    }

    /// <summary>
    /// A copy of the base piece's prefab with the piece's model (Edge/&lt;Id&gt;/model) and its pier in
    /// it; the game's wall is switched off unless KeepGameWall. Null (the game's prefab stays) without
    /// a model or a pier.
    /// </summary>
    private static GameObject? EdgePrefab(BuildingDef def, BuildingPreset basis)
    {
        var m = def.Edge!.Model;
        var pier = def.Edge.Pier;
        var dir = Path.Combine(Dirs[def.Id], EdgeModelInfo.Folder);
        var obj = Path.Combine(dir, m?.Obj ?? "model.obj");
        if (basis.prefab == null) return null;
        var parts = m != null && File.Exists(obj) ? EdgeModel.ReadObj(obj, m) : new List<EdgeModel.Part>();
        if (parts.Count == 0 && m != null && File.Exists(obj)) Plugin.L.LogWarning($"[edge] {def.Id}: its model has no faces");
        if (parts.Count == 0 && pier == null) return null;
        if (_holder == null) { _holder = new GameObject("CustomBuildings_Edge"); _holder.SetActive(false); Object.DontDestroyOnLoad(_holder); _holder.hideFlags = HideFlags.HideAndDontSave; }
        var prefab = Object.Instantiate(basis.prefab, _holder.transform, false);
        prefab.name = "CB_" + def.Id;
        var src = prefab.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r != null && r.sharedMaterial != null);
        if (parts.Count > 0 && !m!.KeepGameWall)
        {
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var c in prefab.GetComponentsInChildren<Collider>(true)) if (!c.isTrigger) c.enabled = false;
        }
        if (pier != null) PierBuilder.Build(def.Id, pier, prefab, src);
        if (parts.Count == 0) return prefab;
        var materials = EdgeModel.ReadMtl(Path.Combine(dir, m!.Mtl ?? "model.mtl"));
        var model = new GameObject("CB_Model");
        model.transform.SetParent(prefab.transform, false);
        var anySolid = parts.Any(p => p.CollisionOnly);
        foreach (var part in parts)
            EdgeModel.AddPart(model.transform, part.CollisionOnly ? "Collision" : part.Material, EdgeModel.BuildMesh(part, $"CB_{def.Id}_{part.Material}"),
                !part.CollisionOnly, part.CollisionOnly || !anySolid, src,
                part.CollisionOnly ? null : EdgeModel.MakeMaterial(src?.sharedMaterial, materials, part.Material, dir, def.Id), prefab.layer);
        Plugin.L.LogInfo($"[edge] {def.Id}: model built ({parts.Count} part(s), {parts.Sum(p => p.Tris.Count) / 3} triangles) on a copy of {basis.prefab.name}{(m.KeepGameWall ? ", with the game's wall" : "")}.");
        return prefab;
    }
}
