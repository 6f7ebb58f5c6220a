/*
 * Logs diagnostics about the loaded city's outer boundary, hooked as a Harmony postfix on
 * SessionData.Update, so it runs once per frame. Each frame it first checks for the Ctrl+Shift+9
 * chord and runs Probe, which logs camera-relative readings such as ground hits ahead, the nearest
 * edge piece, water levels and player state. Every 300th frame it checks whether a full Report has
 * already been written for the current city, keyed by name and size. Both paths share EdgePieces
 * to find boundary and corner buildings, and the Line and V helpers to format output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CustomBuildings;

/// <summary>
/// Logs what is known about the world's edge, so it does not have to be found by walking.
///
/// Once per loaded city a report is written: the boundary numbers, the sea, the city tiles,
/// a normal building for comparison and every boundary wall and corner piece.
/// Ctrl+Shift+9 runs the probe - where the boundary is, what is under the ground ahead,
/// the nearest edge piece, the water levels and the player's speed and statuses.
/// </summary>
[HarmonyPatch(typeof(SessionData), nameof(SessionData.Update))]
internal static class EdgeLog
{
    /// <summary>
    /// Counts every frame that gets past the config check; only used to throttle the report check
    /// to every 300th frame.
    /// </summary>
    private static int _frames;
    /// <summary>
    /// _done and _cityDone together ensure one report per city key; loading a city with a different
    /// name or size resets this through the key comparison.
    /// </summary>
    private static bool _done;
    private static string? _cityDone;

    /// <summary>
    /// A null EdgeReport config entry counts as enabled. The hotkey is tested before the frame
    /// throttle so a key press on any frame is seen.
    /// </summary>
    private static void Postfix()
    {
        try
        {
            if (Plugin.EdgeReport != null && !Plugin.EdgeReport.Value) return;
            // Ctrl+Shift+9 - where the boundary is, what is under the ground ahead
            if (Input.GetKeyDown(KeyCode.Alpha9) && Held(KeyCode.LeftControl, KeyCode.RightControl)
                                                 && Held(KeyCode.LeftShift, KeyCode.RightShift))
                Probe();

            // The pre-increment means the first check happens on the 300th counted frame, not the
            // first.
            if (++_frames % 300 != 0) return;

            CityData city = CityData.Instance;
            // The report waits until CityData exists and PierBuilder reports the city ready, so it
            // is not written from a half-built city.
            if (city == null || !PierBuilder.CityReady()) return;

            string key = city.cityName + "|" + city.citySize;
            if (_done && key == _cityDone) return;

            List<NewBuilding> pieces = EdgePieces();
            // With no boundary pieces yet, _done stays unchanged and the check repeats 300 frames
            // later instead of logging an empty report.
            if (pieces.Count == 0) return;

            _done = true;
            _cityDone = key;
            Report(pieces);
        }
        catch (Exception e)
        {
            // Any exception is logged as a warning and swallowed, so a failing frame never breaks
            // SessionData.Update; the next throttled frame simply tries again.
            Plugin.L.LogWarning($"[edge] {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// True if either of two equivalent keys, such as left or right Control, is currently down.
    /// </summary>
    private static bool Held(KeyCode a, KeyCode b)
    {
        return Input.GetKey(a) || Input.GetKey(b);
    }

    /// <summary>
    /// The boundary walls and corners in the loaded city.
    /// </summary>
    internal static List<NewBuilding> EdgePieces()
    {
        // Searches the scene through the Il2Cpp type handle and casts each result back. A building
        // qualifies if its preset is flagged boundary or boundaryCorner; one without a preset is
        // skipped.
        List<NewBuilding> list = [];

        foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<NewBuilding>()))
        {
            NewBuilding? b = o?.TryCast<NewBuilding>();
            if (b == null) continue;
            if (b.preset != null && (b.preset.boundary || b.preset.boundaryCorner)) list.Add(b);
        }

        return list;
    }

    /// <summary>
    /// Rounds each axis to at most two decimals and drops trailing zeros, so (1.5, 0, 2.256) prints
    /// as "(1.5, 0, 2.26)".
    /// </summary>
    private static string V(Vector3 v)
    {
        return $"({v.x:0.##}, {v.y:0.##}, {v.z:0.##})";
    }

    /// <summary>
    /// Builds the whole report in one StringBuilder and logs it as a single entry. In order it
    /// covers city bounds, CityControls sea and water data, sea colliders, boundary presets, tile
    /// extents, one ordinary building, each edge piece with a per-name tally, and
    /// CityBoundaryAndTiles.
    /// </summary>
    private static void Report(List<NewBuilding> pieces)
    {
        StringBuilder sb = new();
        CityData city = CityData.Instance;

        Line(sb, $"===== city edge report (plugin {Plugin.Version}) =====");
        Line(sb, $"city '{city.cityName}' size {city.citySize} boundary L {city.boundaryLeft:0.##} R {city.boundaryRight:0.##} U {city.boundaryUp:0.##} D {city.boundaryDown:0.##}");

        CityControls cc = CityControls.Instance;
        if (cc != null)
        {
            Line(sb, $"tile size {V(cc.cityTileSize)} multiplier {cc.tileMultiplier}  basementWaterLevel {cc.basementWaterLevel:0.###}");
            if (cc.basementWaterTransform != null) Line(sb, "basement water at " + V(cc.basementWaterTransform.position));
            if (cc.ships1 != null) Line(sb, "ships at " + V(cc.ships1.position));
            if (cc.seaMaterial != null) Line(sb, "sea material " + cc.seaMaterial.name + " shader " + cc.seaMaterial.shader?.name);

            // Sea renderer world bounds show how far the visible water reaches, to set beside the
            // boundary numbers above.
            MeshRenderer? sr = cc.seaRenderer;
            if (sr != null)
            {
                Bounds b = sr.bounds;
                Line(sb, $"sea renderer '{sr.gameObject.name}' at {V(sr.transform.position)} scale {V(sr.transform.lossyScale)} bounds {V(b.min)} – {V(b.max)} " +
                         $"layer {sr.gameObject.layer} material {sr.sharedMaterial?.name}");
            }
        }

        // the sea colliders
        foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<SeaCollider>()))
        {
            SeaCollider? sc = o?.TryCast<SeaCollider>();
            if (sc == null) continue;
            var colliders = sc.GetComponents<Collider>();
            string desc = string.Join(", ", colliders.Select(x => $"{x.GetIl2CppType().Name} {V(x.bounds.min)}–{V(x.bounds.max)} trigger {x.isTrigger}"));
            Line(sb, $"SeaCollider '{sc.gameObject.name}' at {V(sc.transform.position)} layer {sc.gameObject.layer}: {desc}");
        }

        AssetLoader loader = AssetLoader.Instance;
        // The pattern match both null-checks the loader and its list, and names the list, before
        // iterating.
        if (loader?.allBuildingData is Il2CppSystem.Collections.Generic.List<BuildingPreset> presets)
        {
            foreach (BuildingPreset p in presets)
            {
                if (p == null) continue;
                if (!p.boundary && !p.boundaryCorner) continue;
                Line(sb, $"preset {p.presetName}: boundary {p.boundary} corner {p.boundaryCorner} prefab {p.prefab?.name} nonEnterable {p.nonEnterable} floors {p.floorCount}");
            }
        }

        // the city's own tiles - how big the island is and where
        var tiles = new List<CityTile>();
        foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<CityTile>()))
        {
            CityTile? t = o?.TryCast<CityTile>();
            if (t != null) tiles.Add(t);
        }

        if (tiles.Count > 0)
        {
            int minx = tiles.Min(t => t.cityCoord.x), maxx = tiles.Max(t => t.cityCoord.x);
            int miny = tiles.Min(t => t.cityCoord.y), maxy = tiles.Max(t => t.cityCoord.y);
            Line(sb, $"{tiles.Count} city tiles, x {minx}..{maxx}, y {miny}..{maxy}");
            // Picks the tile two steps in from the minimum corner, e.g. coords from 0..9 give tile
            // (2,2); if that tile is absent, the first tile found is used.
            CityTile t0 = tiles.FirstOrDefault(t => t.cityCoord.x == minx + 2 && t.cityCoord.y == miny + 2) ?? tiles[0];
            Line(sb, $"tile {t0.cityCoord} at {V(t0.transform.position)}");
        }

        // a normal building, to compare with
        foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<NewBuilding>()))
        {
            NewBuilding? b = o?.TryCast<NewBuilding>();
            if (b == null) continue;
            // Only the first building with a preset that is neither boundary nor corner is logged,
            // as a single reference sample; the break ends the loop.
            if (b.preset == null || b.preset.boundary || b.preset.boundaryCorner) continue;
            Line(sb, $"normal building {b.preset.presetName} worldPosition {V(b.worldPosition)} transform {V(b.transform.position)} tile {b.cityTile?.cityCoord}");
            break;
        }

        Line(sb, $"{pieces.Count} edge pieces:");
        var counts = new Dictionary<string, int>();
        // Sorts pieces row by row, tile y then x; pieces without a city tile sort as coordinate 0.
        foreach (NewBuilding p in pieces.OrderBy(p => p.cityTile != null ? p.cityTile.cityCoord.y : 0).ThenBy(p => p.cityTile != null ? p.cityTile.cityCoord.x : 0))
        {
            string name = p.preset?.presetName ?? "?";
            // Tallies pieces per preset name, with "?" for a missing preset, for the counts line
            // after the loop.
            counts[name] = counts.TryGetValue(name, out int k) ? k + 1 : 1;

            // Passing true includes inactive children. The box starts from the first renderer and
            // grows to enclose them all, giving one box for the whole piece.
            Renderer[] rs = p.GetComponentsInChildren<Renderer>(true);
            string bounds = "no renderers";
            if (rs.Length > 0)
            {
                Bounds b = rs[0].bounds;
                foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                bounds = "bounds " + V(b.min) + " – " + V(b.max);
            }

            Collider[] cols = p.GetComponentsInChildren<Collider>(true);
            // Collider type names are de-duplicated, so three BoxColliders show as "3 colliders
            // (BoxCollider)".
            string colDesc = cols.Length == 0 ? "no colliders" : $"{cols.Length} colliders ({string.Join(",", cols.Select(c => c.GetIl2CppType().Name).Distinct())})";

            Line(sb, $"  {name} tile {p.cityTile?.cityCoord} global {p.globalTileCoords} facing {p.facing} rotations {p.rotations} " +
                     $"corner {p.preset?.boundaryCorner} pos {V(p.transform.position)} rotY {p.transform.eulerAngles.y:0} {bounds}; {colDesc}; " +
                     $"model {p.buildingModelBase?.name}");
        }

        Line(sb, "counts: " + string.Join(", ", counts.Select(kv => $"{kv.Key} ×{kv.Value}")));

        CityBoundaryAndTiles? bt = UnityEngine.Object.FindObjectOfType(Il2CppInterop.Runtime.Il2CppType.Of<CityBoundaryAndTiles>())?.TryCast<CityBoundaryAndTiles>();
        if (bt != null)
        {
            Line(sb, $"CityBoundaryAndTiles: L {bt.boundaryLeft:0.##} R {bt.boundaryRight:0.##} U {bt.boundaryUp:0.##} D {bt.boundaryDown:0.##} " +
                     $"tiles {bt.cityTiles?.Count} tile prefab {bt.cityTilePrefab?.name}");
        }

        Line(sb, "===== end of city edge report (Ctrl+Shift+9 at the edge adds more) =====");
        Plugin.L.LogInfo("\n" + sb);
    }

    /// <summary>
    /// Where is the edge, from here.
    /// </summary>
    private static void Probe()
    {
        Camera? cam = Camera.main;
        if (cam == null) { Plugin.L.LogInfo("[edge] probe: no camera"); return; }

        StringBuilder sb = new();
        Vector3 p = cam.transform.position;
        Vector3 f = cam.transform.forward;
        // Flattens the view direction onto the ground plane; looking almost straight up or down
        // leaves a near-zero vector, so world forward is used instead.
        f.y = 0f;
        if (f.sqrMagnitude < 1e-3f) f = Vector3.forward;
        f.Normalize();

        sb.AppendLine($"[edge] probe: camera at {V(p)} looking {V(f)}");

        CityData city = CityData.Instance;
        // Each value is positive while the camera is inside that side, e.g. boundaryLeft -100 and
        // x -90 gives L 10; a negative value means it is past the line.
        if (city != null) sb.AppendLine($"[edge]   distance to boundary: L {p.x - city.boundaryLeft:0.#} R {city.boundaryRight - p.x:0.#} D {p.z - city.boundaryDown:0.#} U {city.boundaryUp - p.z:0.#}");

        // what is under the ground ahead
        foreach (float d in new float[] { 0f, 3f, 6f, 10f, 15f, 20f, 30f, 45f, 60f })
        {
            // Each ray starts 30 m above the sample point and reaches 300 m down, covering from 30
            // m above to 270 m below camera height, on all layers including triggers. Only the
            // four closest hits are printed.
            Vector3 from = p + f * d + Vector3.up * 30f;
            RaycastHit[] hits = Physics.RaycastAll(from, Vector3.down, 300f, ~0, QueryTriggerInteraction.Collide);
            var names = hits.OrderBy(h => h.distance).Take(4).Select(h => $"{h.point.y:0.##} '{h.collider.gameObject.name}'{(h.collider.isTrigger ? " (trigger)" : "")} layer {h.collider.gameObject.layer}");
            sb.AppendLine($"[edge]   {d,2:0} m ahead: {(hits.Length == 0 ? "nothing below" : string.Join(" | ", names))}");
        }

        // nearest edge pieces
        NewBuilding? nearest = null; float best = float.MaxValue;
        foreach (NewBuilding b in EdgePieces())
        {
            // Squared distances are compared to avoid a square root per piece; only the winner is
            // rooted for printing.
            float dist = (b.transform.position - p).sqrMagnitude;
            if (dist < best) { best = dist; nearest = b; }
        }

        if (nearest != null)
            sb.AppendLine($"[edge]   nearest edge piece {nearest.preset?.presetName} tile {nearest.cityTile?.cityCoord} at {V(nearest.transform.position)} rotY {nearest.transform.eulerAngles.y:0}, {Mathf.Sqrt(best):0.#} m away");

        CityControls cc = CityControls.Instance;
        if (cc?.seaRenderer != null)
            sb.AppendLine($"[edge]   sea surface top {cc.seaRenderer.bounds.max.y:0.##}");

        if (cc != null)
            sb.AppendLine($"[edge]   basement water level {cc.basementWaterLevel:0.##} (you are {p.y - 1.6f - cc.basementWaterLevel:+0.##;-0.##} m above it)");

        // the player: speed, and every active status
        try
        {
            // The player and status reads sit in their own try, so a failure here adds a note
            // rather than losing the lines already gathered.
            Player pl = Player.Instance;
            if (pl != null) sb.AppendLine($"[edge]   player feet {pl.transform.position.y:0.##}, speed {pl.currentMovementSpeed:0.##}, walk {pl.desiredWalkSpeed:0.##}, run {pl.desiredRunSpeed:0.##}");

            StatusController sc = StatusController.Instance;
            if (sc != null)
            {
                var active = new List<string>();
                if (sc.activeStatuses != null)
                    foreach (StatusPreset ap in sc.activeStatuses)
                        if (ap != null) active.Add(ap.name);

                sb.AppendLine($"[edge]   movement speed x{sc.movementSpeedMultiplier:0.##}, statuses: {(active.Count == 0 ? "none" : string.Join(", ", active))}");
            }
        }
        catch (Exception e) { sb.AppendLine($"[edge]   (player info: {e.Message})"); }

        Plugin.L.LogInfo(sb.ToString().TrimEnd());
    }

    /// <summary>
    /// Every report line gets the "[edge] " prefix so report output can be found in the log.
    /// </summary>
    private static void Line(StringBuilder sb, string s)
    {
        sb.Append("[edge] ").AppendLine(s);
    }
}
