/*
 * Reads builder "pieces" from JSON build files and applies them to an already loaded city before
 * the stock room loader runs, through a prefix (LayoutPatch) on RoomsLoader.StartLoading. Parse
 * turns one file into LayoutOps, and ApplyAll gathers the ops of every active build layer and
 * groups them by building and floor. For each floor it applies room pieces, regenerates walls for
 * affected rooms, swaps wall presets, generates light zones for new rooms and clears saved cull
 * trees. A dictionary keyed by native pointer is shared across these steps and collects every room
 * whose nodes or walls changed. Ensure must be called for the hook to exist.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;

namespace SodApi;

/// <summary>
/// Builder-authored rooms and walls. The city builder's pieces live in build
/// files (node coordinates, wall edges) that are applied to the grid at load.
/// Wall pieces swap the game's own DoorPairPreset on an edge. Room pieces add
/// rooms, whose light zones are generated and whose cull trees are reset.
///
/// Pieces reach their floor through the stock loader: RoomsLoader.StartLoading
/// runs them before it starts.
/// </summary>
internal static partial class LayoutEdit
{
    /// <summary>
    /// Nothing is patched until Acquire runs this feature's setup, which hooks StartLoading with
    /// LayoutPatch.
    /// </summary>
    private static readonly Feature Hook = new("Build.Layout", f =>
        f.Patch(Sod.Reflect.Method(typeof(RoomsLoader), "StartLoading"), "RoomsLoader.StartLoading", typeof(LayoutPatch)));

    private static bool _on;

    internal static void Ensure()
    {
        // _on is set before Acquire, so a failed Acquire is not retried by later calls.
        if (_on) return;
        _on = true;
        // A failure only logs a warning; room and wall pieces are then never applied.
        try { Hook.Acquire(); }
        catch (Exception e) { Kit.Self.Log.Warning($"Build files: room and wall pieces are off ({Guard.Unwrap(e).Message})"); }
    }

    // ------------------------------------------------------------------
    // Files
    // ------------------------------------------------------------------

    internal static List<LayoutOp> Parse(string text, string seed, out bool otherCity)
    {
        var list = new List<LayoutOp>();
        otherCity = false;
        // Comments and trailing commas are tolerated; malformed JSON throws, and ApplyAll catches
        // that per file.
        using var doc = JsonDocument.Parse(text, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var root = doc.RootElement;
        // A file is skipped only when the current seed and the file's city.seed are both non-empty
        // strings and differ; a file without a seed applies to any city. Example: seed "A" against
        // file seed "B" sets otherCity and returns an empty list.
        if (!string.IsNullOrEmpty(seed) && root.TryGetProperty("city", out var city) &&
            city.ValueKind == JsonValueKind.Object && city.TryGetProperty("seed", out var sd) &&
            sd.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(sd.GetString()) &&
            sd.GetString() != seed)
        { otherCity = true; return list; }
        // A missing or non-array "pieces" gives an empty list with otherCity still false.
        if (!root.TryGetProperty("pieces", out var pieces) || pieces.ValueKind != JsonValueKind.Array) return list;

        foreach (var p in pieces.EnumerateArray())
        {
            var kind = p.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
            // Pieces of any other kind are ignored without a warning.
            if (kind != "room" && kind != "wall") continue;
            // "b" and "f" later pick the building by id and the floor by key; both must be Int32
            // numbers.
            if (!p.TryGetProperty("at", out var at) || !Int(at, "b", out var b) || !Int(at, "f", out var f)) continue;
            var op = new LayoutOp { IsRoom = kind == "room", B = b, F = f,
                Source = p.TryGetProperty("id", out var pid) && pid.ValueKind == JsonValueKind.String ? pid.GetString() : "?" };
            if (op.IsRoom)
            {
                if (!Int(p, "room", out op.RoomId)) continue;
                // Only the JSON literal true enables create; a string or 1 does not.
                op.Create = p.TryGetProperty("create", out var c) && c.ValueKind == JsonValueKind.True;
                op.Name = Str(p, "name");
                op.Preset = Str(p, "preset");
            }
            else if (!Int(p, "type", out op.Type)) continue;
            // Rooms read "nodes" as [x, y] and walls read "edges" as [x, y, ox, oy]; non-integer
            // entries are dropped before the length check, so [1, "a", 2] still counts as the pair
            // [1, 2].
            if (p.TryGetProperty(op.IsRoom ? "nodes" : "edges", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var e in arr.EnumerateArray())
                {
                    if (e.ValueKind != JsonValueKind.Array) continue;
                    var vals = new List<int>();
                    foreach (var v in e.EnumerateArray()) if (v.TryGetInt32(out var n)) vals.Add(n);
                    if (vals.Count == (op.IsRoom ? 2 : 4)) op.Cells.Add(vals.ToArray());
                }
            // A piece left with no valid cells is dropped.
            if (op.Cells.Count != 0) list.Add(op);
        }
        return list;
    }

    private static bool Int(JsonElement e, string name, out int v)
    {
        // Fails for numbers that are not Int32, such as 1.5 or 3e10, leaving v at 0.
        v = 0; return e.TryGetProperty(name, out var x) && x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out v);
    }

    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() : null;

    // ------------------------------------------------------------------
    // Apply
    // ------------------------------------------------------------------

    internal static void ApplyAll()
    {
        // Runs only for a city being loaded, not one being generated anew.
        if (CityConstructor.Instance == null || CityConstructor.Instance.generateNew) return;
        // A null seed turns off the seed check in Parse.
        var seed = CityData.Instance != null ? CityData.Instance.seed : null;
        var all = new List<(BuildLayer Layer, LayoutOp Op)>();
        foreach (var l in BuildFiles.All())
        {
            if (l.Mod.IsSessionOff) continue;
            var text = BuildFiles.Read(l);
            // A file that cannot be read is skipped silently.
            if (text == null) continue;
            try
            {
                // Parse throws before returning, so a bad file contributes no ops at all while
                // other files continue.
                foreach (var op in Parse(text, seed, out _))
                    all.Add((l, op));
            }
            catch (Exception e) { var err = Guard.Unwrap(e); l.Mod.Log.Warning($"Build file '{l.Path}': rooms and walls not applied ({err.Message})"); }
        }
        if (all.Count == 0) return;

        // Keyed by file path plus room id and kept across all batches, so repeated create pieces
        // with one id reuse the same room.
        var created = new Dictionary<string, NewRoom>();
        int rooms = 0, walls = 0, skipped = 0;

        foreach (var batch in Group(all))
        {
            // Every op in a batch shares the same B and F, so the first op picks the floor.
            var floor = Floor(batch[0].Op.B, batch[0].Op.F);
            // An unknown building or floor counts every piece of the batch as skipped.
            if (floor == null) { skipped += batch.Count; continue; }
            var z = FloorZ(floor);
            // Keying by native pointer merges different managed wrappers of one room into one
            // entry.
            var touched = new Dictionary<IntPtr, NewRoom>(); // rooms whose walls are regenerated
            var before = created.Count;
            var fresh = new List<NewRoom>();
            // rooms first: a wall may live in a room the same batch adds.
            foreach (var (layer, op) in batch)
            {
                if (!op.IsRoom) continue;
                try
                {
                    if (ApplyRoom(layer, op, floor, z, created, touched)) rooms++; else skipped++;
                }
                catch (Exception e) { skipped++; var err = Guard.Unwrap(e); layer.Mod.Log.Warning($"Build file '{layer.Path}': room piece '{op.Source}' failed ({err.Message})"); }
            }
            // Entries past the count taken before the batch are treated as this batch's new rooms,
            // relying on enumeration following insertion order.
            if (created.Count > before)
            {
                int idx = 0;
                foreach (var r in created.Values)
                    if (idx++ >= before) fresh.Add(r);
            }
            // Walls are regenerated before wall pieces apply, so the preset swaps land on the
            // regenerated walls; failures are logged at debug level only.
            foreach (var r in touched.Values)
                try { GenerationController.Instance.UpdateWallsRoom(r); }
                catch (Exception e) { Kit.Self.Log.Debug("Layout walls: " + Guard.Unwrap(e).Message); }
            foreach (var (layer, op) in batch)
            {
                if (op.IsRoom) continue;
                // Rooms touched here are not passed to UpdateWallsRoom again; they only feed
                // ResetCulling.
                try { walls += ApplyWalls(layer, op, floor, z, touched); }
                catch (Exception e) { skipped++; var err = Guard.Unwrap(e); layer.Mod.Log.Warning($"Build file '{layer.Path}': wall piece '{op.Source}' failed ({err.Message})"); }
            }
            // Light zones are generated only for rooms created in this batch.
            foreach (var r in fresh)
                try { GenerationController.Instance.GenerateLightZones(r); }
                catch (Exception e) { Kit.Self.Log.Debug("Layout lights: " + Guard.Unwrap(e).Message); }
            ResetCulling(touched);
        }
        // The walls figure counts changed edges, not wall pieces.
        Kit.Self.Log.Info($"Build files: layout applied ({rooms} room pieces, {walls} walls changed{(skipped > 0 ? $", {skipped} skipped" : "")}).");
    }

    private static List<List<(BuildLayer Layer, LayoutOp Op)>> Group(List<(BuildLayer, LayoutOp)> ops)
    {
        var keys = new Dictionary<long, List<(BuildLayer, LayoutOp)>>();
        var order = new List<long>();
        foreach (var o in ops)
        {
            // B fills the high 32 bits and F is cast to uint for the low bits, so a negative floor
            // cannot change the building part. Example: B=3, F=-1 gives 0x3FFFFFFFF.
            long k = ((long)o.Item2.B << 32) | (uint)o.Item2.F;
            // order keeps batches in the order their floor first appears.
            if (!keys.TryGetValue(k, out var l)) { keys[k] = l = new List<(BuildLayer, LayoutOp)>(); order.Add(k); }
            l.Add(o);
        }
        var list = new List<List<(BuildLayer, LayoutOp)>>();
        foreach (var k in order) list.Add(keys[k]);
        return list;
    }

    private static NewFloor Floor(int b, int f)
    {
        // Building ids of zero or below never match.
        if (b <= 0) return null;
        var buildings = HighlanderSingleton<CityBuildings>.Instance;
        if (buildings == null) return null;
        // The first building with the id decides; if it lacks floor f, the result is null even if
        // a later entry matches.
        foreach (var run in buildings.buildingDirectory)
            if (run != null && run.buildingID == b)
                return run.floors.TryGetValue(f, out var floor) ? floor : null;
        return null;
    }

    private static int FloorZ(NewFloor floor)
    {
        // z comes from the first node of the first address with nodes, else from the floor's own
        // number.
        foreach (var a in floor.addresses)
            if (a != null && a.nodes != null && a.nodes.Count > 0)
                return a.nodes[0].nodeCoord.z;
        return floor.floor;
    }

    /// <summary>
    /// Null rooms are ignored, and a repeat overwrites the same pointer entry.
    /// </summary>
    private static void Touch(Dictionary<IntPtr, NewRoom> t, NewRoom r)
    { if (r != null) t[r.Pointer] = r; }

    // ------------------------------------------------------------------
    // Rooms
    // ------------------------------------------------------------------

    private static RoomConfiguration RoomPreset(string name, NewRoom from, NewAddress addr)
    {
        // Lookup order: exact name through PresetIndex, then a case-insensitive presetName scan,
        // then the current room's preset, then the preset most used by rooms of the address.
        if (!string.IsNullOrEmpty(name))
        {
            var p = PresetIndex.Get<RoomConfiguration>(name);
            if (p != null) return p;
            foreach (var c in PresetIndex.All<RoomConfiguration>())
                if (c != null && string.Equals(c.presetName, name, StringComparison.OrdinalIgnoreCase)) return c;
        }
        if (from != null && !from.isNullRoom && from.preset != null) return from.preset;
        // Example: address rooms with presets A, B, A give A with count 2; on a tie the first
        // preset to reach the top count wins.
        var count = new Dictionary<IntPtr, (RoomConfiguration, int)>();
        foreach (var r in addr.rooms)
        {
            if (r == null || r.isNullRoom || r.preset == null) continue;
            count.TryGetValue(r.preset.Pointer, out var e);
            count[r.preset.Pointer] = (r.preset, e.Item2 + 1);
        }
        RoomConfiguration best = null; int bi = 0;
        foreach (var (cfg, n) in count.Values)
            if (n > bi) { best = cfg; bi = n; }
        return best;
    }

    /// <summary>
    /// One room piece: its nodes go into the room it names, an existing room of the floor by id,
    /// or with create a room made once per file and id in the address of its first node, from the
    /// named preset (else one the address uses). Rooms that lose or gain nodes are touched.
    /// </summary>
    private static bool ApplyRoom(BuildLayer l, LayoutOp op, NewFloor floor, int z, Dictionary<string, NewRoom> created, Dictionary<IntPtr, NewRoom> touched)
    {
        var nodes = new List<NewNode>();
        foreach (var c in op.Cells)
        {
            // Cells are resolved at the floor's z; cells with no node are dropped.
            var n = NativeFurniture.Node(new Vector3Int(c[0], c[1], z));
            if (n != null) nodes.Add(n);
        }
        if (nodes.Count == 0) return false;
        NewRoom room = null;
        var key = l.Path + "#" + op.RoomId;
        // A create piece reuses the room already made for its file and id; otherwise it builds one
        // in the first node's address.
        if (op.Create && !created.TryGetValue(key, out room))
        {
            var addr = nodes[0].gameLocation != null ? nodes[0].gameLocation.thisAsAddress : null;
            var preset = addr != null ? RoomPreset(op.Preset, nodes[0].room, addr) : null;
            if (preset == null) { l.Mod.Log.Warning($"Build file '{l.Path}': room piece '{op.Source}' has no address or room preset to build from"); return false; }
            room = new GameObject(op.Name ?? preset.presetName).AddComponent<NewRoom>();
            room.SetupAll(addr, preset, -1);
            created[key] = room;
        }
        else if (!op.Create)
        {
            // The first room on the floor with a matching roomID is used.
            foreach (var a in floor.addresses)
                if (a != null && room == null)
                    foreach (var r in a.rooms)
                        if (r != null && r.roomID == op.RoomId) { room = r; break; }
            if (room == null) { l.Mod.Log.Warning($"Build file '{l.Path}': room piece '{op.Source}': no room {op.RoomId} on that floor"); return false; }
        }
        foreach (var n in nodes)
        {
            var old = n.room;
            // Nodes already in the target room are skipped, so their room is not touched for them.
            if (old != null && old.Pointer == room.Pointer) continue;
            Touch(touched, old);
            room.AddNewNode(n);
        }
        // The target room is touched even when no node moved.
        Touch(touched, room);
        return true;
    }

    private static int ApplyWalls(BuildLayer l, LayoutOp op, NewFloor floor, int z, Dictionary<IntPtr, NewRoom> touched)
    {
        var preset = WallPreset(op.Type, floor);
        if (preset == null) { l.Mod.Log.Warning($"Build file '{l.Path}': no wall type {op.Type} in this game"); return 0; }
        int n = 0;
        foreach (var e in op.Cells)
        {
            var node = NativeFurniture.Node(new Vector3Int(e[0], e[1], z));
            if (node == null) continue;
            // Edge offsets are in half units: e[2]=1 and e[3]=-1 match a wall with wallOffset
            // (0.5, -0.5) to within 0.01.
            var ox = e[2] * 0.5f; var oy = e[3] * 0.5f;
            NewWall wall = null;
            foreach (var w in node.walls)
                if (w != null && Mathf.Abs(w.wallOffset.x - ox) < 0.01f && Mathf.Abs(w.wallOffset.y - oy) < 0.01f) { wall = w; break; }
            if (wall == null) continue;
            wall.SetDoorPairPreset(preset, true, false, true);
            Touch(touched, node.room);
            // The room on the far side of the wall is touched as well.
            if (wall.otherWall != null && wall.otherWall.node != null) Touch(touched, wall.otherWall.node.room);
            n++;
        }
        return n;
    }

    private static bool Match(int type, DoorPairPreset p)
    {
        // Type codes: 0 solid, 1 window or sill, 2 single entrance that can feature a door, 4
        // single entrance that cannot; any other code, dividers and fences never match.
        if (p == null || p.divider || p.isFence) return false;
        var c = p.sectionClass;
        switch (type)
        {
            case 0: return c == DoorPairPreset.WallSectionClass.Solid;
            case 1: return c == DoorPairPreset.WallSectionClass.Window || c == DoorPairPreset.WallSectionClass.WindowSill;
            case 2: return c == DoorPairPreset.WallSectionClass.EntranceSingle && p.canFeatureDoor;
            case 4: return c == DoorPairPreset.WallSectionClass.EntranceSingle && !p.canFeatureDoor;
        }
        return false;
    }

    private static DoorPairPreset WallPreset(int type, NewFloor floor)
    {
        // Type 0 prefers the city's default walls when set.
        if (type == 0 && CityControls.Instance != null && CityControls.Instance.defaultWalls != null)
            return CityControls.Instance.defaultWalls;
        // Otherwise the matching preset most used on this floor wins, then the first match among
        // all loaded presets.
        var count = new Dictionary<IntPtr, (DoorPairPreset, int)>();
        foreach (var a in floor.addresses)
        {
            if (a == null) continue;
            foreach (var n in a.nodes)
            {
                if (n == null) continue;
                foreach (var w in n.walls)
                    if (w != null && Match(type, w.preset))
                    {
                        count.TryGetValue(w.preset.Pointer, out var e);
                        count[w.preset.Pointer] = (w.preset, e.Item2 + 1);
                    }
            }
        }
        DoorPairPreset best = null; int bi = 0;
        foreach (var (p, n) in count.Values)
            if (n > bi) { best = p; bi = n; }
        if (best != null) return best;
        var presets = AssetLoader.Instance != null ? AssetLoader.Instance.GetAllDoorPairPresets() : null;
        if (presets != null) foreach (var p in presets) if (Match(type, p)) return p;
        return null;
    }

    private static void ResetCulling(Dictionary<IntPtr, NewRoom> touched)
    {
        var game = Game.Instance;
        // Cull trees are cleared only when neither realtime culling nor in-game culling generation
        // is enabled.
        if (game == null || game.enableNewRealtimeTimeCullingSystem || game.generateCullingInGame || touched.Count == 0) return;
        var set = new Dictionary<IntPtr, NewRoom>(touched);
        // The set is widened with rooms across any wall of a touched room.
        foreach (var r in touched.Values)
            foreach (var n in r.nodes)
                foreach (var w in n.walls)
                    if (w != null && w.otherWall != null && w.otherWall.node != null) Touch(set, w.otherWall.node.room);
        // Each room's saved cull tree is replaced by an empty list; an error on one room is
        // swallowed.
        foreach (var r in set.Values) try { r.ct = new Il2CppSystem.Collections.Generic.List<CitySaveData.CullTreeSave>(); } catch { }
    }
}

internal static class LayoutPatch
{
    /// <summary>
    /// Exceptions are caught so that StartLoading still runs after a layout failure.
    /// </summary>
    static void Prefix() { try { LayoutEdit.ApplyAll(); } catch (Exception e) { Kit.Self.Log.Warning("Build files: layout failed (" + Guard.Unwrap(e).Message + ")"); } }
}
