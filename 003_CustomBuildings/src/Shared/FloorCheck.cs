using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CustomBuildings.Shared;

/// <summary>
/// Checks and repairs a floor's description file. It removes tiles and cells outside the floor,
/// gives rooms without a type the type <c>Null</c>, replaces a kind of room written in the place of
/// a room type with its room type, and opens the edges between open-air cells inside the floor and
/// the open-air cells on its border.
/// </summary>
public static class FloorCheck {

    /// <summary>Tiles along one unit of the floor's size.</summary>
    public const int TilesPerCityTile = 7;

    /// <summary>Cells along one tile.</summary>
    public const int CellsPerTile = 3;

    /// <summary>The wall preset for no wall at all.</summary>
    public const string NothingWall = "11";

    /// <summary>
    /// Repairs <paramref name="root"/> in place and returns what it did (empty when nothing was wrong).
    /// </summary>
    public static List<string> Repair(JsonObject root) {
        var log = new List<string>();
        if (root == null) return log;

        JsonObject sizeObj = root["size"] as JsonObject;
        // Size is rounded and kept at least 1, so a missing or zero size counts as 1×1. Size x = 2
        // gives 14 tiles and 42 cells across.
        int sizeX = System.Math.Max(1, (int)System.Math.Round(Num(sizeObj, "x", 1)));
        int sizeY = System.Math.Max(1, (int)System.Math.Round(Num(sizeObj, "y", 1)));
        int tilesWide = sizeX * TilesPerCityTile;
        int tilesHigh = sizeY * TilesPerCityTile;
        int cellsWide = tilesWide * CellsPerTile;
        int cellsHigh = tilesHigh * CellsPerTile;

        // Tiles outside the floor.
        JsonArray tArr = root["t_d"] as JsonArray;
        if (tArr != null) {
            // The stray entries are collected first so that the array is not changed while it is
            // being walked.
            List<JsonObject> stray = tArr.OfType<JsonObject>()
                .Where(t => !Inside(t, tilesWide, tilesHigh)).ToList();
            foreach (JsonObject t in stray) tArr.Remove(t);
            if (stray.Count > 0) log.Add(
                $"removed {stray.Count} tile(s) outside the {tilesWide}×{tilesHigh} tiles of the floor");
        }

        int strayCells = 0;
        int blanked = 0;
        // Repeats are kept so the count is per room. Only the listed text is made distinct.
        var changedKinds = new List<string>();    // kind of room → room type
        JsonArray aArr = root["a_d"] as JsonArray;
        if (aArr != null) {
            foreach (JsonObject a in aArr.OfType<JsonObject>()) {
                JsonArray vArr = a["vs"] as JsonArray;
                if (vArr == null) continue;
                foreach (JsonObject v in vArr.OfType<JsonObject>()) {
                    JsonArray rArr = v["r_d"] as JsonArray;            // a variation's rooms
                    if (rArr == null) continue;
                    foreach (JsonObject r in rArr.OfType<JsonObject>()) {

                        // A room without a type gets "Null"; a kind of room in the place of a type
                        // gets the room type it stands for.
                        if (r["l"] is not JsonValue typeValue || !typeValue.TryGetValue<string>(out string curType)
                            || string.IsNullOrWhiteSpace(curType)) {
                            // A type that is not a string, such as a number or an object, counts
                            // as missing and is overwritten.
                            r["l"] = "Null"; blanked++;
                        } else if (KindOfRoomToType.TryGetValue(curType, out string resolved)) {
                            r["l"] = resolved; changedKinds.Add(curType + " → " + resolved);
                        }

                        // Cells outside the floor.
                        JsonArray nArr = r["n_d"] as JsonArray;
                        if (nArr != null) {
                            List<JsonObject> stray = nArr.OfType<JsonObject>()
                                .Where(n => !Inside(n, cellsWide, cellsHigh)).ToList();
                            foreach (JsonObject n in stray) nArr.Remove(n);
                            strayCells += stray.Count;
                        }
                    }
                }
            }
        }

        // This runs after the stray cells are removed, so cells outside the floor never get an
        // edge opened.
        int openedEdges = OpenBalconyEdges(root, cellsWide, cellsHigh);

        if (strayCells > 0)
            log.Add($"removed {strayCells} cell(s) outside the {cellsWide}×{cellsHigh} cells of the floor");
        if (openedEdges > 0)
            log.Add($"{openedEdges} edge(s) between a balcony in the border and the open-air cells inside got an open edge (NothingWall)");
        if (blanked > 0)
            log.Add($"{blanked} room(s) without a type got \"Null\"");
        if (changedKinds.Count > 0)
            log.Add($"{changedKinds.Count} room(s) had a kind of room instead of a room type, changed: "
                + string.Join(", ", changedKinds.Distinct()));
        return log;
    }

    /// <summary>
    /// Gives every edge between an open-air cell inside the floor and an open-air cell in the border
    /// (the outer three cells) that has no wall yet the <see cref="NothingWall"/> preset, on both
    /// cells. Returns the number of edges opened.
    /// </summary>
    public static int OpenBalconyEdges(JsonObject root, int cw, int ch) {
        // The border is the outer three cells on each side. With cw = 21, columns 0–2 and 18–20
        // are border.
        bool Border(int c, int y) => c < 3 || y < 3 || c >= cw - 3 || y >= ch - 3;

        JsonArray aArr = root?["a_d"] as JsonArray;
        if (aArr == null) return 0;

        // Cell position → (room preset, cell), from the first entry of each room's cells.
        var cells = new Dictionary<(int X, int Y), (string Preset, JsonObject Node)>();
        foreach (JsonObject a in aArr.OfType<JsonObject>()) {
            // A room without "p_n" gets "", which is not open air, so its cells are never opened.
            string preset = a["p_n"] is JsonValue presetValue && presetValue.TryGetValue<string>(out string presetName) ? presetName : "";
            JsonArray vArr = a["vs"] as JsonArray;
            if (vArr == null || vArr.Count == 0) continue;
            if (vArr[0] is not JsonObject v) continue;
            JsonArray rArr = v["r_d"] as JsonArray;
            if (rArr == null) continue;
            foreach (JsonObject r in rArr.OfType<JsonObject>()) {
                JsonArray nArr = r["n_d"] as JsonArray;
                if (nArr == null) continue;
                foreach (JsonObject n in nArr.OfType<JsonObject>()) {
                    JsonObject fc = n["f_c"] as JsonObject;
                    // A missing position counts as (0,0). A later cell at the same position
                    // replaces an earlier one.
                    cells[((int)System.Math.Round(Num(fc, "x", 0)), (int)System.Math.Round(Num(fc, "y", 0)))] = (preset, n);
                }
            }
        }

        int opened = 0;
        var directions = new[] { (X: 0, Y: -1), (X: 1, Y: 0), (X: 0, Y: 1), (X: -1, Y: 0) };
        foreach (var cell in cells.ToList()) {
            var (x, y) = cell.Key;
            var (preset, node) = cell.Value;
            // Only inside cells start a check, so each inside-to-border edge is counted once.
            if (Border(x, y) || !OpenAir.Contains(preset)) continue;
            foreach (var (dx, dy) in directions) {
                int nx = x + dx;
                int ny = y + dy;
                // Only the inside cell's wall is checked. A wall the border cell already has at
                // the facing offset is overwritten. Offsets are half a cell: east is (0.5, 0), and
                // the neighbour gets (-0.5, 0).
                if (Border(nx, ny) && cells.TryGetValue((nx, ny), out var other) && OpenAir.Contains(other.Preset)
                    && WallAt(node, dx * 0.5, dy * 0.5) == null) {
                    SetWall(node, dx * 0.5, dy * 0.5, NothingWall);
                    SetWall(other.Node, -dx * 0.5, -dy * 0.5, NothingWall);
                    opened++;
                }
            }
        }
        return opened;
    }

    /// <summary>
    /// Returns the first wall whose offset matches within 0.01. A missing coordinate falls back to
    /// 9, which matches no half-cell offset.
    /// </summary>
    private static JsonObject WallAt(JsonObject node, double ox, double oy) {
        JsonArray wArr = node["w_d"] as JsonArray;
        if (wArr == null) return null;
        foreach (JsonObject wall in wArr.OfType<JsonObject>()) {
            JsonObject offset = wall["w_o"] as JsonObject;
            if (System.Math.Abs(Num(offset, "x", 9) - ox) < 0.01 && System.Math.Abs(Num(offset, "y", 9) - oy) < 0.01)
                return wall;
        }
        return null;
    }

    /// <summary>
    /// An existing wall at the offset keeps its entry and only gets the new preset. Otherwise a
    /// wall is appended, and "w_d" is created if it is missing.
    /// </summary>
    private static void SetWall(JsonObject node, double ox, double oy, string preset) {
        JsonObject wall = WallAt(node, ox, oy);
        if (wall != null) {
            wall["p_n"] = preset;
            return;
        }
        JsonArray wArr = node["w_d"] as JsonArray;
        if (wArr == null) node["w_d"] = wArr = new JsonArray();
        // 0 instead of -0 for the offsets.
        wArr.Add(new JsonObject {
            ["w_o"] = new JsonObject { ["x"] = ox == 0 ? 0d : ox, ["y"] = oy == 0 ? 0d : oy },
            ["p_n"] = preset,
        });
    }

    private static bool Inside(JsonObject o, int w, int h) {
        JsonObject fc = o["f_c"] as JsonObject;
        int x = (int)System.Math.Round(Num(fc, "x", 0));
        int y = (int)System.Math.Round(Num(fc, "y", 0));
        // Coordinates are rounded, so 20.6 counts as 21. A missing position counts as (0,0), which
        // is inside.
        return x >= 0 && y >= 0 && x < w && y < h;
    }

    /// <summary>
    /// Accepts a number, or a string that parses in invariant culture such as "2.5". Anything else
    /// gives the fallback.
    /// </summary>
    private static double Num(JsonObject o, string key, double fallback) {
        if (o?[key] is not JsonValue value) return fallback;
        if (value.TryGetValue<double>(out double d)) return d;
        if (value.TryGetValue<int>(out int i)) return i;
        if (value.TryGetValue<string>(out string s)
            && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d))
            return d;
        return fallback;
    }

    /// <summary>Kinds of rooms that may stand in the place of a room type, and the room type each stands for.</summary>
    public static readonly Dictionary<string, string> KindOfRoomToType = new(System.StringComparer.Ordinal) {
        ["BathroomUnisexEatery"] = "PublicBathroomEatery",
        ["BathroomEmployees"] = "PublicBathroomEatery",
        ["BathroomMale"] = "PublicBathroomEatery",
        ["BathroomFemale"] = "PublicBathroomEatery",
        ["BusinessStoreroom"] = "Storeroom",
        ["BusinessBackroom"] = "PrivateOffice",
        ["BusinessOffice"] = "OfficeSpace",
        ["BreakRoom"] = "Kitchen",
        ["UtilityCupboardCommon"] = "Cupboard",
        ["UtilityCupboardRare"] = "Cupboard",
        ["ApartmentBathroom"] = "Bathroom",
        ["ApartmentKitchen"] = "Kitchen",
        ["ApartmentLivingRoom"] = "LivingRoom",
        ["ApartmentMasterBedroom"] = "Bedroom",
        ["ApartmentStudy"] = "Study",
        ["EateryKitchen"] = "Kitchen",
    };

    /// <summary>Room presets that are open air.</summary>
    private static readonly HashSet<string> OpenAir = new(System.StringComparer.Ordinal) {
        "Rooftop", "VentedRooftop", "StreetFrontage", "Yard", "FathomsYard", "Park", "Path",
    };
}
