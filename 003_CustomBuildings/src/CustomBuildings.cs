/*
 * Replaces the game's furnishing of an address in one of the mod's own buildings with the pieces
 * listed in that building's definition. It also widens wall frontage that is limited to certain
 * buildings, so that the mod's buildings get what their base buildings get. A Harmony prefix on
 * GenerateAddressDecor asks For whether there are planned pieces for the floor, address index and
 * layout variation the game picked. If there are, Place finds each preset, checks that its
 * footprint stays inside one room and adds it through AddFurnitureCustom, and the game's own
 * decorating is skipped. FrontageFix runs before building models are set up, throttled by time and
 * by a count of configurations and mappings, and logs what it changed.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CustomBuildings {

internal static class FixedFurniture {

    /// <summary>
    /// Set by the decor prefix: Furnishing is cleared on every call and set only when planned
    /// pieces were returned, together with Items.
    /// </summary>
    internal static NewAddress Furnishing;
    internal static List<CustomBuildings.Shared.FurnitureItem> Items;

    /// <summary>
    /// Returns null whenever the game should furnish the address itself: not our building, no
    /// furniture defined, an index of zero or below, nothing for this floor and address, or nothing
    /// for the chosen variation. Any exception is logged verbosely and also yields null.
    /// </summary>
    internal static List<CustomBuildings.Shared.FurnitureItem> For(NewAddress ad) {
        try {
            NewFloor floor = ad?.floor;
            BuildingPreset preset = floor?.building?.preset;
            if (preset == null || !ContentLoader.IsOurBuilding(preset.presetName))
                return null;

            CustomBuildings.Shared.BuildingDef def = System.Linq.Enumerable.FirstOrDefault(
                ContentLoader.Definitions, d => d.Id == preset.presetName);
            if (def?.Furniture == null || def.Furniture.Count == 0)
                return null;

            int index = Places.AddressIndex(ad);
            if (index <= 0)
                return null;

            List<CustomBuildings.Shared.FurnitureItem> onFloor = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(def.Furniture, f => f.Floor == floor.floorName && f.Address == index));
            if (onFloor.Count == 0)
                return null;

            int gameVariation = 0;
            // Reading loadedVarIndex may throw, and the fallback is then variation 0. Max clamps a
            // negative index to 0. Variations are stored zero-based, so the log adds 1: if the
            // game picked index 1 and the pieces are for 0, it reports "variation 2" against
            // "variation(s) 1".
            try { gameVariation = ad.loadedVarIndex; } catch { }
            List<CustomBuildings.Shared.FurnitureItem> vAd = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(onFloor, f => f.Variation == System.Math.Max(0, gameVariation)));
            if (vAd.Count == 0) {
                Plugin.L.LogInfo($"[furniture] {preset.presetName} '{floor.floorName}' address {index}: the game picked layout variation {gameVariation + 1}; the placed furniture is for variation(s) {string.Join(", ", System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(onFloor, f => f.Variation + 1)))}, so the game furnishes this one itself.");
            }
            return vAd.Count > 0 ? vAd : null;
        } catch (System.Exception ex) {
            Plugin.Verbose("[furniture] " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Turns the editor angle by 180 and folds the result into 0..359, including for negative
    /// input: 90 becomes 270, 180 becomes 0, and -270 gives -90 % 360 = -90, then +360 = 270.
    /// </summary>
    internal static int GameAngle(int editorAngle) => (((editorAngle + 180) % 360) + 360) % 360;

    internal static void Place(NewAddress ad, List<CustomBuildings.Shared.FurnitureItem> items) {
        // nodes by floor cell, with the room each belongs to
        var byCell = new System.Collections.Generic.Dictionary<(int x, int y), (NewNode n, NewRoom room)>();
        if (ad.rooms != null) {
            foreach (NewRoom room in ad.rooms) {
                if (room?.nodes == null) continue;
                // If two nodes share a floor cell, the later one overwrites the earlier.
                foreach (NewNode n in room.nodes)
                    if (n != null) byCell[(n.floorCoord.x, n.floorCoord.y)] = (n, room);
            }
        }

        Toolbox tb = Toolbox.Instance;
        int placed = 0;
        var reasons = new System.Collections.Generic.List<string>();
        foreach (CustomBuildings.Shared.FurnitureItem d in (System.Collections.Generic.IEnumerable<CustomBuildings.Shared.FurnitureItem>)items) {
            // --- the model ---
            FurniturePreset preset = null;
            // The preset is looked up by name in three ways: the game's resource loader, whose
            // failure is swallowed, then AssetLoader's furniture list, then every loaded
            // FurniturePreset object.
            try { tb.LoadDataFromResources(d.Preset, out preset); } catch { }
            if (preset == null) {
                foreach (FurniturePreset p in AssetLoader.Instance.GetAllFurniture())
                    if (p != null && p.name == d.Preset) { preset = p; break; }
            }
            if (preset == null)
                foreach (UnityEngine.Object o in UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.Of<FurniturePreset>())) {
                    FurniturePreset p = o?.TryCast<FurniturePreset>();
                    if (p != null && p.name == d.Preset) { preset = p; break; }
                }
            if (preset == null) { reasons.Add($"{d.Preset}: the game has no such furniture"); continue; }

            FurnitureClass cls = preset.classes != null && preset.classes.Count > 0 ? preset.classes[0] : null;
            int baseW = 1, baseH = 1;   // the game's own size in its own frame, for the footprint we place by
            // Each side is rounded and kept at least 1, so an objectSize of 1.6×0.4 gives 2×1;
            // Footprint then derives w and h from this base size.
            if (cls != null) { baseW = System.Math.Max(1, (int)System.Math.Round(cls.objectSize.x)); baseH = System.Math.Max(1, (int)System.Math.Round(cls.objectSize.y)); }
            var foot = d.Footprint(baseW, baseH);
            int w = foot.Item1, h = foot.Item2;

            // --- the nodes it covers ---
            if (!byCell.TryGetValue((d.X, d.Y), out var at)) { reasons.Add($"{d.Preset} at {d.X},{d.Y}: not in this unit"); continue; }
            var covers = new Il2CppSystem.Collections.Generic.List<NewNode>();
            bool fits = true;
            // Every cell of the w×h rectangle starting at the anchor must belong to the anchor's
            // room, compared by native pointer. For example, a 2×1 piece at 3,4 needs cells 3,4
            // and 4,4. The loops stop at the first miss.
            for (int gx = d.X; gx < d.X + w && fits; gx++)
                for (int gy = d.Y; gy < d.Y + h && fits; gy++)
                    if (byCell.TryGetValue((gx, gy), out var a) && a.room.Pointer == at.room.Pointer) covers.Add(a.n);
                    else fits = false;
            if (!fits) {reasons.Add($"{d.Preset} at {d.X},{d.Y}: its {w}×{h} footprint goes outside its room"); continue;}

            // --- the piece ---
            try {
                // The piece is placed at the anchor node with no offset and the converted angle.
                var placement = new PlayerApartmentController.FurniturePlacement {
                    preset = preset, anchorNode = at.n, coversNodes = covers,
                    angle = GameAngle(d.Angle), offset = UnityEngine.Vector3.zero
                };
                var go = at.room.AddFurnitureCustom(placement);
                // A null GameObject counts as a failure. Exceptions are caught per piece, so one
                // bad piece does not stop the rest.
                if (go != null) placed++; else reasons.Add($"{d.Preset} at {d.X},{d.Y}: the game didn't place it");
            } catch (System.Exception ex) {
                reasons.Add($"{d.Preset} at {d.X},{d.Y}: {ex.GetType().Name}: {ex.Message}");
            }
        }
        // One summary line per address: pieces placed out of pieces planned, followed by the
        // reason for each one skipped.
        Plugin.L.LogInfo($"[furniture] {ad.floor?.building?.preset?.presetName} '{ad.floor?.floorName}' address {Places.AddressIndex(ad)}: {placed} of {items.Count} piece(s) placed{(reasons.Count > 0 ? " – " + string.Join("; ", reasons) : "")}");
    }
}

[HarmonyPatch(typeof(GenerationController), "GenerateAddressDecor")]
internal static class FixedFurnitureDecorPatch {
    /// <summary>
    /// Returning false skips the game's GenerateAddressDecor for this address only when planned
    /// pieces exist. Furnishing is cleared first so it does not keep an earlier address.
    /// </summary>
    private static bool Prefix(NewAddress ad) {
        FixedFurniture.Furnishing = null;
        List<CustomBuildings.Shared.FurnitureItem> items = FixedFurniture.For(ad);
        if (items == null) return true;
        FixedFurniture.Furnishing = ad; FixedFurniture.Items = items;
        // The planned pieces in place of the game's own furnishing of this address.
        FixedFurniture.Place(ad, items);
        return false;
    }
}

// Wall frontage (window glass and the like) limited to certain buildings: wherever a base building of ours is
// allowed, our building is added too.
[HarmonyPatch]
internal static class FrontageFix {
    /// <summary>
    /// The starting values make the first call run: -100 lies more than 10 seconds in the past, and
    /// -1 can never equal a computed count.
    /// </summary>
    private static float _last = -100f;
    private static int _lastCount = -1;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(NewBuilding), "SetupModel")]
    private static void BeforeModel() {
        // Runs at most once every 10 seconds of real time.
        if (UnityEngine.Time.realtimeSinceStartup - _last < 10f) return;
        Apply("NewBuilding.SetupModel");
    }

    internal static void Apply(string from) {
        // The timestamp is set before any early return, so even an empty BaseOf restarts the
        // 10-second window.
        _last = UnityEngine.Time.realtimeSinceStartup;
        if (ContentLoader.BaseOf.Count == 0) return;
        try {
            var configs = UnityEngine.Resources.FindObjectsOfTypeAll<RoomConfiguration>();
            if (configs == null) return;
            // A cheap fingerprint of the current state: 40 configurations and 3 base mappings give
            // 40003. If it matches the last completed run, nothing is redone.
            int count = configs.Length * 1000 + ContentLoader.BaseOf.Count;
            if (count == _lastCount) return;

            var logged = new HashSet<string>();
            int added = 0;
            var touched = new HashSet<string>();
            foreach (RoomConfiguration cfg in configs) {
                if (cfg == null || cfg.wallFrontage == null) continue;
                foreach (RoomConfiguration.WallFrontage wf in cfg.wallFrontage) {
                    if (wf == null || !wf.limitToBuildingTypes || wf.limitedToBuildings == null) continue;

                    // In verbose mode, each configuration and frontage pair is described once per
                    // run.
                    if (Plugin.VerboseLogging != null && Plugin.VerboseLogging.Value && logged.Add(cfg.name + "/" + wf.name)) {
                        var only = new List<string>();
                        foreach (BuildingPreset bp in wf.limitedToBuildings)
                            if (bp != null) only.Add(bp.name);
                        Plugin.Verbose($"frontage: {cfg.name} '{wf.name}' ({wf.wallPreset?.name}) only in: {string.Join(", ", only)}");
                    }

                    foreach (KeyValuePair<string, BuildingPreset> pair in ContentLoader.BaseOf) {
                        if (pair.Value == null) continue;
                        // Skips a mapping whose own preset is missing or has already been
                        // collected on the native side.
                        if (!ContentLoader.Buildings.TryGetValue(pair.Key, out BuildingPreset ours) || ours == null || ours.WasCollected) continue;
                        // Adds our building only where its base building is allowed and ours is
                        // not yet listed, so repeated runs add no duplicates.
                        if (wf.limitedToBuildings.Contains(pair.Value) && !wf.limitedToBuildings.Contains(ours)) {
                            wf.limitedToBuildings.Add(ours);
                            added++;
                            touched.Add(cfg.name);
                        }
                    }
                }
            }
            // Saved only after the loop completes, so a run that throws is retried on the next
            // eligible call.
            _lastCount = count;

            if (added > 0)
                Plugin.L.LogInfo($"[{from}] window glass and other wall frontage: our buildings added to {added} building-only entr{(added == 1 ? "y" : "ies")} in {touched.Count} kind(s) of room.");
            if (touched.Count > 0)
                Plugin.Verbose("frontage: " + string.Join(", ", touched));
        } catch (System.Exception ex) {
            Plugin.L.LogWarning($"[{from}] wall frontage: {ex.Message}");
        }
    }
}
}
