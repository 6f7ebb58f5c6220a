/*
 * Exports game content once into an Export folder under the mod directory: the raw JSON text of
 * floors that are not the mod's own, plus a catalog.json listing buildings, preset names, wall
 * presets, places, furniture, layout rooms and room kinds. ExportOnce builds a Catalog through
 * helpers that each catch and log their own failures, sorts it, and writes it with the shared Json
 * options. It then runs the model, street and street-prop exports independently and queues
 * furniture previews. RefreshPlaces reloads a saved catalog, rebuilds its place, furniture and
 * room-kind sections, and rewrites the file only when a summary string of those sections has
 * changed. The static ModPlaces set is shared by RefreshPlaces and FillPlaces, so a place once
 * flagged as coming from another mod keeps that flag.
 */
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CustomBuildings.Shared;
using UnityEngine;
using Il2CppObject = Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;

namespace CustomBuildings;

internal static class Exporter
{
    /// <summary>
    /// Once true, ExportOnce returns at once for the rest of the process.
    /// </summary>
    private static bool _done;
    public static void ExportOnce()
    {
        // The config entry must exist and hold true; a null entry also skips the export.
        if (_done || Plugin.ExportOnStart is not { Value: true }) return;
        // Returning here leaves _done false, so callers can keep calling until both lists have
        // entries.
        if (AssetLoader.Instance is not { allFloorData: { Count: > 0 }, allBuildingData: { Count: > 0 } }) return; // not loaded yet
        // Set before the try, so an export that throws partway is still never attempted again.
        _done = true;
        try
        {
            var outDir = System.IO.Path.Combine(Plugin.ModDir, "Export");
            var floorsDir = System.IO.Path.Combine(outDir, "floors");
            // CreateDirectory also creates the parent Export folder.
            System.IO.Directory.CreateDirectory(floorsDir);
            var catalog = new Catalog { GameVersion = Application.version };
            int floorCount = 0;
            foreach (var td in AssetLoader.Instance!.allFloorData!)
            {
                // Floors without a usable name are left out of the catalog entirely.
                if (td == null || string.IsNullOrEmpty(td.name)) continue;
                // The name is recorded even for the mod's own floors, whose files are not written
                // below.
                catalog.Floors.Add(td.name);
                if (ContentLoader.IsOurFloor(td.name)) continue; // already one of ours, needs no export
                // The file name is the sanitized asset name, and the content is the asset's text
                // unchanged.
                System.IO.File.WriteAllText(System.IO.Path.Combine(floorsDir, Safe(td.name) + ".json"), td.text);
                floorCount++;
            }
            foreach (var bp in AssetLoader.Instance.allBuildingData!)
            {
                if (bp == null) continue;
                // Stairwell names fall back to an empty string when a stairwell is missing, and
                // its lift flag is then false.
                var b = new CatalogBuilding
                {
                    PresetName = string.IsNullOrEmpty(bp.presetName) ? bp.name : bp.presetName,
                    FloorCount = bp.floorCount,
                    Zone = bp.displayedZone.ToString(),
                    NonEnterable = bp.nonEnterable,
                    Boundary = bp.boundary,
                    Custom = ContentLoader.IsOurBuilding(bp.presetName),
                    Stairwell = bp.stairwellRegular?.name ?? "",
                    StairwellHasLift = bp.stairwellRegular != null && bp.stairwellRegular.featuresElevator,
                    LargeStairwell = bp.stairwellLarge?.name ?? "",
                    LargeStairwellHasLift = bp.stairwellLarge != null && bp.stairwellLarge.featuresElevator,
                    FloorLayouts = Layouts(bp.floorLayouts),
                    BasementLayouts = Layouts(bp.basementLayouts),
                };
                catalog.Buildings.Add(b);
            }
            // The open, growable parts of the building file.
            catalog.AddressPresets = Names<AddressPreset>(AssetLoader.Instance);
            catalog.DoorPairPresets = Names<DoorPairPreset>(AssetLoader.Instance);
            catalog.LayoutConfigurations = Names<LayoutConfiguration>(AssetLoader.Instance);
            catalog.RoomConfigurations = Names<RoomConfiguration>(AssetLoader.Instance);
            catalog.RoomTypePresets = Names<RoomTypePreset>(AssetLoader.Instance);
            // Each Fill helper catches its own exceptions, so a failing section leaves the others
            // filled and the catalog is still written.
            FillWallNames(catalog, AssetLoader.Instance);
            FillPlaces(catalog);
            FillFurniture(catalog);
            FillLayoutRooms(catalog, AssetLoader.Instance);
            FillRoomKinds(catalog, AssetLoader.Instance);
            // Ordinal sorts keep the file's order stable no matter how the source collections
            // happen to be ordered.
            catalog.Buildings.Sort((a, b) => string.CompareOrdinal(a.PresetName, b.PresetName));
            catalog.Floors.Sort(StringComparer.Ordinal);
            // The catalog is written before the model exports, so their failures cannot keep it
            // from being saved.
            System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "catalog.json"),
                JsonSerializer.Serialize(catalog, Json.Options));
            Plugin.L.LogInfo($"Exported {floorCount} vanilla floor(s) and {catalog.Buildings.Count} building(s) to {outDir}");
            if (Plugin.ExportModels is { Value: true })
            {
                try { ModelExporter.ExportAll(outDir); }
                catch (System.Exception e) { Plugin.L.LogError($"Model export failed: {e}"); }
            }
            try { StreetModels.ExportGame(outDir); }
            catch (System.Exception e) { Plugin.L.LogError($"[streets] export failed: {e}"); }
            try { StreetPropsExport.Export(outDir); }
            catch (System.Exception e) { Plugin.L.LogError($"[street props] export failed: {e}"); }
            // This call is outside the inner try blocks; if it throws, the outer catch logs it
            // after catalog.json already exists.
            FurnitureModelExporter.QueueAll();
        }
        catch (System.Exception e) { Plugin.L.LogError($"Export failed: {e}"); }
    }

    /// <summary>Everything in a collection, normal or resource-defined - a list showing only some would be misleading.</summary>
    private static IEnumerable<T> All<T>(AssetLoader loader) where T : ScriptableObject
    {
        // Keyed by native pointer, so an object reached both through allPresets and through
        // Resources is yielded once.
        var seen = new HashSet<System.IntPtr>();
        if (loader.allPresets != null)
            foreach (var a in loader.allPresets)
                if (a?.TryCast<T>() is { } t1 && t1 != null && seen.Add(t1.Pointer)) yield return t1;
        // Resources.FindObjectsOfTypeAll adds loaded objects of the type that the loader's list
        // does not hold.
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>()))
            if (o?.TryCast<T>() is { } t2 && t2 != null && seen.Add(t2.Pointer)) yield return t2;
    }

    private static void FillWallNames(Catalog catalog, AssetLoader loader)
    {
        try
        {
            foreach (var d in All<DoorPairPreset>(loader))
            {
                // Keyed by id with the asset name as value; the first preset seen for an id wins.
                if (!string.IsNullOrEmpty(d.id) && !catalog.WallPresetNames.ContainsKey(d.id))
                    catalog.WallPresetNames[d.id] = d.name;
            }
        }
        catch (System.Exception e) { Plugin.L.LogWarning($"Couldn't list wall presets: {e.Message}"); }
    }

    private static void FillRoomKinds(Catalog catalog, AssetLoader loader)
    {
        try
        {
            foreach (var r in All<RoomConfiguration>(loader))
            {
                // Names ending in "(Clone)" are instantiated copies and would duplicate their
                // source; the first entry for a name wins.
                if (string.IsNullOrEmpty(r.name) || catalog.RoomConfigKinds.ContainsKey(r.name) || r.name.EndsWith("(Clone)", StringComparison.Ordinal)) continue;
                // An empty kind means the configuration has no room type.
                catalog.RoomConfigKinds[r.name] = r.roomType?.name ?? "";
            }
        }
        catch (System.Exception e) { Plugin.Verbose($"Couldn't list room kinds: {e.Message}"); }
    }

    private static void FillLayoutRooms(Catalog catalog, AssetLoader loader)
    {
        try
        {
            foreach (var l in All<LayoutConfiguration>(loader))
            {
                // The key is presetName when set, otherwise the asset name; room names inside use
                // the same fallback.
                var key = string.IsNullOrEmpty(l.presetName) ? l.name : l.presetName;
                if (string.IsNullOrEmpty(key) || catalog.LayoutRooms.ContainsKey(key)) continue;
                var names = new List<string>();
                if (l.roomLayout != null)
                    foreach (var r in l.roomLayout)
                        if (r != null) names.Add(string.IsNullOrEmpty(r.presetName) ? r.name : r.presetName);
                // A layout with no roomLayout still gets an entry, with an empty list.
                catalog.LayoutRooms[key] = names;
            }
        }
        catch (System.Exception e) { Plugin.L.LogWarning($"Couldn't list layout rooms: {e.Message}"); }
    }

    /// <summary>
    /// Returns a new list in every case, empty when the input is null, so the catalog never holds a
    /// null layout list.
    /// </summary>
    private static List<FloorLayoutDef> Layouts(Il2CppSystem.Collections.Generic.List<BuildingPreset.InteriorFloorSetting> list)
    {
        var outList = new List<FloorLayoutDef>();
        if (list == null) return outList;
        foreach (var l in list)
        {
            if (l == null) continue;
            var def = new FloorLayoutDef { Floors = l.floorsWithThisSetting };
            if (l.blueprints != null)
                foreach (var bp in l.blueprints)
                    if (bp != null) def.Blueprints.Add(bp.name);
            outList.Add(def);
        }
        return outList;
    }

    /// <summary>Whether the game would find this place among its own (vanilla) addresses.</summary>
    private static bool InGameCache(string name)
    {
        try
        {
            var tb = Toolbox.Instance;
            // A missing Toolbox, like an exception, counts as found, so FillPlaces marks a place
            // from another mod only when the lookup really ran and failed.
            return tb == null || (tb.LoadDataFromResources<AddressPreset>(name, out var p) && p != null);
        }
        catch { return true; }
    }

    /// <summary>
    /// Names of places judged to come from another mod. Entries are only ever added: from a saved
    /// catalog in RefreshPlaces and by FillPlaces.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> ModPlaces = new(StringComparer.Ordinal);

    /// <summary>Tell the open editor about the new kinds of place and furniture - only what it couldn't learn itself.</summary>
    internal static void RefreshPlaces()
    {
        try
        {
            var catalogPath = System.IO.Path.Combine(Plugin.ModDir, "Export", "catalog.json");
            if (!System.IO.File.Exists(catalogPath)) return;   // the game's first start: this export follows below
            var cat = System.Text.Json.JsonSerializer.Deserialize<CustomBuildings.Shared.Catalog>(System.IO.File.ReadAllText(catalogPath), CustomBuildings.Shared.Json.Options);
            if (cat == null) return;
            // Seeding from the saved file before rebuilding keeps a place flagged even if the
            // game's cache now resolves it.
            foreach (var p in cat.Places) if (p.FromMod) ModPlaces.Add(p.Name);
            // Summary of the sections that get rebuilt: each place as name, "*" if FromMod, "+" if
            // Custom, then its rooms, followed by the furniture and room-kind counts; e.g. a mod
            // place "Bar" with rooms A and B becomes "Bar*(A,B)".
            var before = string.Join("|", cat.Places.Select(p => p.Name + (p.FromMod ? "*" : "") + (p.Custom ? "+" : "") + "(" + string.Join(",", p.Rooms.Select(r => r.Room)) + ")")) + "#" + cat.Furniture.Count + "#" + cat.RoomConfigKinds.Count;
            cat.Places.Clear();
            FillPlaces(cat);
            cat.Furniture.Clear();
            FillFurniture(cat);
            // RoomConfigKinds is not cleared, so existing entries stay and only new names are
            // added.
            if (AssetLoader.Instance != null) FillRoomKinds(cat, AssetLoader.Instance);
            FurnitureModelExporter.QueueAll();  // previews of furniture that only just got its model
            var after = string.Join("|", cat.Places.Select(p => p.Name + (p.FromMod ? "*" : "") + (p.Custom ? "+" : "") + "(" + string.Join(",", p.Rooms.Select(r => r.Room)) + ")")) + "#" + cat.Furniture.Count + "#" + cat.RoomConfigKinds.Count;
            // Furniture enters the comparison only by count, so a change that keeps the count does
            // not trigger a rewrite.
            if (before == after) return;
            System.IO.File.WriteAllText(catalogPath, System.Text.Json.JsonSerializer.Serialize(cat, CustomBuildings.Shared.Json.Options));
            var modAdded = cat.Places.Where(p => p.FromMod).Select(p => p.Name).ToList();
            Plugin.L.LogInfo($"Kinds of places and furniture for the editor updated ({cat.Places.Count} places, {cat.Furniture.Count} furniture; places from other mods: {(modAdded.Count == 0 ? "none" : string.Join(", ", modAdded))}).");
        }
        catch (System.Exception e) { Plugin.Verbose($"Couldn't update the place list: {e.Message}"); }
    }

    private static void FillFurniture(Catalog catalog)
    {
        try
        {
            // Every set of furniture that exists in this run - the game's own and anything added by another mod.
            var all = new System.Collections.Generic.List<FurniturePreset>();
            // Each source has its own try, so a source that throws does not stop the others from
            // being read.
            try { var l = AssetLoader.Instance?.GetAllFurniture(); if (l != null) foreach (var f in l) all.Add(f); } catch { }
            try { var l = Toolbox.Instance?.allFurniture; if (l != null) foreach (var f in l) all.Add(f); } catch { }
            foreach (var o in UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<FurniturePreset>()))
            {
                var f = o?.TryCast<FurniturePreset>();
                // The "(Clone)" filter applies only to objects found through Resources.
                if (f != null && !f.name.EndsWith("(Clone)", StringComparison.Ordinal)) all.Add(f);
            }
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (var f in all)
            {
                // Duplicates are dropped by name, so the first source to list a name supplies its
                // entry: AssetLoader, then Toolbox, then Resources.
                if (f == null || string.IsNullOrEmpty(f.name) || !seen.Add(f.name)) continue;
                // A negative instance ID is taken as a sign of an object created at runtime rather
                // than loaded from game data.
                var entry = new CatalogFurniture { Name = f.name, FromMod = f.GetInstanceID() < 0 };
                // On failure the entry keeps its default Group.
                try { entry.Group = f.furnitureGroup.ToString(); } catch { }
                if (f.classes != null)
                    foreach (var c in f.classes)
                    {
                        if (c == null) continue;
                        entry.Classes.Add(c.name);
                        if (entry.Classes.Count > 1) continue;   // the first class decides the footprint
                        var s = c.objectSize;
                        // Math.Round rounds halves to even, and the size is at least 1: objectSize
                        // (2.6, 0.4) gives W 3 and D 1, and 2.5 gives 2.
                        entry.W = System.Math.Max(1, (int)System.Math.Round(s.x));
                        entry.D = System.Math.Max(1, (int)System.Math.Round(s.y));
                        entry.Wall = c.wallPiece;
                        entry.Ceiling = c.ceilingPiece;
                        entry.Tall = c.tall;
                    }
                catalog.Furniture.Add(entry);
            }
            catalog.Furniture.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        }
        catch (System.Exception e) { Plugin.L.LogWarning($"Couldn't list furniture: {e.Message}"); }
    }

    private static void FillPlaces(Catalog catalog)
    {
        try
        {
            // Only Toolbox is read here; if it has no list, Places stays empty and no warning is
            // logged.
            var all = Toolbox.Instance?.allAddressPresets;
            if (all == null) return;
            foreach (var p in all)
            {
                if (p == null) continue;
                var entry = new CatalogPlace
                {
                    Name = string.IsNullOrEmpty(p.presetName) ? p.name : p.presetName,
                    MinFloor = (int)p.minMaxFloors.x,
                    MaxFloor = (int)p.minMaxFloors.y,
                    Company = p.company != null ? p.company.name : "",
                };
                // The mod's own places are checked first, so Custom and FromMod are never both
                // set.
                if (CustomPlaceMaker.IsOurPlace(entry.Name)) entry.Custom = true;
                else if (ModPlaces.Contains(entry.Name) || p.GetInstanceID() < 0 || !InGameCache(p.name))
                {
                    entry.FromMod = true;   // this one isn't ours and the game itself has never heard of it
                    // Recording the name keeps the flag on later RefreshPlaces runs.
                    ModPlaces.Add(entry.Name);
                }
                if (p.roomConfig != null)
                    foreach (var rc in p.roomConfig)
                    {
                        if (rc == null) continue;
                        // Kind is empty when the room configuration has no room type.
                        entry.Rooms.Add(new CatalogPlaceRoom { Kind = rc.roomType?.name ?? "", Room = rc.name });
                    }
                if (p.compatible != null)
                    foreach (var lc in p.compatible)
                        if (lc != null) entry.Fits.Add(lc.name);
                if (p.limitToBuildings != null)
                    foreach (var b in p.limitToBuildings)
                        if (b != null) entry.OnlyIn.Add(b.presetName);
                catalog.Places.Add(entry);
            }
            catalog.Places.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        }
        catch (System.Exception e) { Plugin.L.LogWarning($"Couldn't list places: {e.Message}"); }
    }

    /// <summary>
    /// Unlike All, this removes duplicates by name, not by native object, and returns them sorted
    /// ordinally.
    /// </summary>
    private static List<string> Names<T>(AssetLoader loader) where T : ScriptableObject
    {
        var set = new SortedSet<string>(StringComparer.Ordinal);
        Il2CppSystem.Collections.Generic.List<ScriptableObject> all = loader.allPresets;
        if (all != null)
            foreach (var o in all) Take<T>(o, ref set);
        // Resources adds objects of the type that allPresets does not list; the set absorbs names
        // already seen.
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>())) Take<T>(o, ref set);
        return set.ToList();
    }

    private static string Safe(string name)
    {
        // Each character the platform forbids in file names becomes an underscore, e.g. "a/b"
        // becomes "a_b".
        foreach (var c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }

    private static void Take<T>(Il2CppObject o, ref SortedSet<string> set) where T : ScriptableObject
    {
        // Skips objects that are null, destroyed, or not of type T.
        if (o?.TryCast<T>() is not { } item || item == null) return;
        // preset names are far more specific than the generic ScriptableObject name
        var cast = item.TryCast<SoCustomComparison>();
        // Falls back to the asset name when the object is not a SoCustomComparison or its
        // presetName is empty.
        var name = cast != null && !string.IsNullOrEmpty(cast.presetName) ? cast.presetName : item.name;
        if (!string.IsNullOrEmpty(name)) set.Add(name);
    }
}
