/*
 * Runs as a Harmony postfix on SessionData.Update and, on every 300th call once the city is ready,
 * collects all NewAddress objects in the scene and writes one report per city name and size pair.
 * For each floor whose building preset is one of ours, PlanBorder reads that floor's JSON plan to
 * find room nodes in the border ring. Report then compares those cells with the nodes the game
 * actually created there and logs up to 12 cells per floor.
 */
using System.Text;
using System.Text.Json.Nodes;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace CustomBuildings;

/// <summary>
/// Reports, once a city is loaded, every cell in the border around one of our
/// buildings where the floor plan puts a room, and what the game made of it.
/// Checks every 300 frames and reports once per city.
/// </summary>
[HarmonyPatch(typeof(SessionData), nameof(SessionData.Update))]
internal static class BorderProbe
{
    /// <summary>
    /// Only every 300th call passes the check in Postfix, for example calls 300, 600 and 900.
    /// </summary>
    private static int _frames;   // counted frames, not Unity time
    private static string? _cityDone;  // what the last report was for

    /// <summary>Border ring around the free area.</summary>
    private static bool InBorder(int x, int y)
        => x < 3 || x > 17 ||
           y < 3 || y > 17;

    private static void Postfix()
    {
        try
        {
            if (++_frames % 300 != 0) return;
            CityData cd = CityData.Instance;
            if (cd == null || !PierBuilder.CityReady()) return;
            // One report per city.
            string wanted = cd.cityName + "|" + cd.citySize;
            if (wanted == _cityDone) return;
            var addresses = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<NewAddress>())
                .Select(o => o?.TryCast<NewAddress>()).Where(a => a != null).ToList();
            if (addresses.Count == 0) return;   // city still loading
            // Set before Report runs, so if Report throws, the same city is not retried. It is set
            // only after addresses are found, so an empty scan tries again 300 calls later.
            _cityDone = wanted;
            Report(addresses!);
        }
        catch (Exception e) { Plugin.L.LogWarning($"[border] {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>
    /// Maps rounded border coordinates to "unit p_n/room l" labels read from the floor's JSON in
    /// the building's folder, and returns an empty map if the folder or file is missing. Units
    /// named "Outside" are skipped, and only the first entry of each "vs" array is read. A later
    /// node at the same cell overwrites an earlier label.
    /// </summary>
    private static Dictionary<(int x, int y), string> PlanBorder(string buildingId, string floorName)
    {
        var wanted = new Dictionary<(int, int), string>();
        string? dir = ContentLoader.DirOf(buildingId);
        if (dir is null) return wanted;
        string path = Path.Combine(dir, "floors", floorName + ".json");
        if (!File.Exists(path)) return wanted;
        var doc = JsonNode.Parse(File.ReadAllText(path));
        var units = doc?["a_d"]?.AsArray() ?? new JsonArray();
        foreach (var unit in units)
        {
            string? name = (string?)unit?["p_n"];
            if (name == "Outside") continue;
            var variations = unit?["vs"]?.AsArray();
            if (variations is null || variations.Count == 0) continue;
            var rooms = variations[0]?["r_d"]?.AsArray() ?? new JsonArray();
            foreach (var r in rooms)
            {
                var nodes = r?["n_d"]?.AsArray() ?? new JsonArray();
                foreach (var n in nodes)
                {
                    // Rounding decides membership: 16.6 becomes 17, which is not in the border,
                    // while 17.6 becomes 18, which is. A missing "f_c" value throws, and Postfix's
                    // catch handles it.
                    int x = (int)Math.Round((double)n!["f_c"]!["x"]!);
                    int y = (int)Math.Round((double)n["f_c"]!["y"]!);
                    if (!InBorder(x, y)) continue;
                    string label = name + "/" + (string?)r!["l"];
                    wanted[(x, y)] = label;
                }
            }
        }
        return wanted;
    }

    private static void Report(List<NewAddress> addresses)
    {
        var sb = new StringBuilder();
        // Grouping by the floor's native pointer puts every address on one floor into one group.
        // Floors without one of our presets, or without planned border rooms, are skipped, so
        // nothing is logged if no floor qualifies.
        foreach (var floorGroup in addresses.Where(a => a.floor != null).GroupBy(a => a.floor.Pointer))
        {
            NewFloor floor = floorGroup.First().floor;
            BuildingPreset? preset = floor.building?.preset;
            if (preset == null || !ContentLoader.IsOurBuilding(preset.presetName)) continue;
            Dictionary<(int x, int y), string> wanted = PlanBorder(preset.presetName, floor.floorName);
            if (wanted.Count == 0) continue;

            // Where the game put rooms, and what it made of each node.
            var got = new Dictionary<(int, int), string>();
            foreach (var addr in floorGroup)
            {
                if (addr.rooms is null) continue;
                foreach (NewRoom room in addr.rooms)
                {
                    if (room?.nodes is null) continue;
                    foreach (NewNode n in room.nodes)
                    {
                        if (n is null) continue;
                        var key = (n.floorCoord.x, n.floorCoord.y);
                        // Only nodes at planned border cells are recorded; if several rooms hold a
                        // node at one cell, the last one seen wins.
                        if (!wanted.ContainsKey(key)) continue;
                        string tileInfo = n.tile is null ? "no tile" : $"tile edge {n.tile.isEdge} outside {n.tile.isOutside}";
                        got[key] = $"{addr.preset?.name}/{room.preset?.name} " +
                            $"(node outside {n.isOutside}, floor type {n.floorType}, floor built {n.spawnedFloor != null}, {tileInfo}, room geometry {room.geometryLoaded})";
                    }
                }
            }

            sb.AppendLine($"  {preset.presetName} storey {floor.floor} '{floor.floorName}': {wanted.Count} cell(s) of rooms" +
                $" in the border, the game has {got.Count} of them");
            // At most 12 planned cells are listed, ordered by y and then x, each with the game's
            // description or "nothing there".
            foreach (var miss in wanted.OrderBy(k => k.Key.y).ThenBy(k => k.Key.x).Take(12))
            {
                string g = got.TryGetValue(miss.Key, out var v) ? v : "nothing there";
                sb.AppendLine($"    ({miss.Key.x},{miss.Key.y}) plan {miss.Value} → game {g}");
            }
        }
        if (sb.Length > 0) Plugin.L.LogInfo("[border] rooms in the border around buildings:\n" + sb.ToString().TrimEnd());
    }
}
