/*
 * Exports the loaded city as a folder of JSON files and PNG images for a web builder. Run checks
 * that it is on the main thread and a world is loaded, then makes a folder named after the city
 * and seed. It writes catalog.json with every furniture preset and its pictures and models,
 * city.json with buildings, streets and a grid origin, one b<id>.json per building, and
 * streets.json. Each building file lists floors, and Floor writes one level's locations, rooms,
 * nodes, walls and furniture as flat arrays that point to rooms by their index in that level's
 * room list. Every file carries the same format tag.
 */
using BepInEx;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace SodApi;

/// <summary>Runtime city to web builder exporter.</summary>
internal static class PlanExport
{
    /// <summary>
    /// Written as the "format" field of every JSON file, so the reader can tell which layout it is
    /// parsing.
    /// </summary>
    internal const string Format = "sod-plan/1";

    internal static void Init()
    {
        // Ctrl+F9 runs a logged export. The HUD notice is shown only when Run returns a folder, so
        // a failed or refused export shows only the log line.
        Kit.Self.Hotkeys.Register("builder-export", "Ctrl+F9", new LocalizedText("Export the city for the web builder", new[] { ("Russian", "Выгрузить город для веб-редактора") }), () =>
        {
            if (Run(true) != null) Sod.Hud.Notify(new LocalizedText("City exported for the builder", new[] { ("Russian", "Город выгружен для редактора") }));
        });
    }

    /// <summary>
    /// Turns a name into a folder- or file-safe token. Letters, digits, '-' and '_' are kept and
    /// anything else becomes '_', so "New York" gives "New_York". A null or empty input gives
    /// "city".
    /// </summary>
    private static string Safe(string? s)
    {
        var sb = new StringBuilder();
        foreach (var c in s ?? "")
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.Length > 0 ? sb.ToString() : "city";
    }

    /// <summary>Dump everything into <c>BepInEx/SodApi/builder/&lt;name&gt;-&lt;seed&gt;/</c> and return the folder. Returns null on failure.</summary>
    internal static string? Run(bool log)
    {
        // Both checks must pass before any game data is read. Otherwise nothing is written and
        // null comes back.
        if (!MainThreadQueue.IsMain || !GameState.WorldReady)
        {
            Kit.Self.Log.Warning("Builder export: load a city first.");
            return null;
        }
        var timer = Stopwatch.StartNew();
        try
        {
            var city = CityData.Instance;
            // The folder is BepInEx/SodApi/builder/<name>-<seed>. Running again for the same city
            // writes into the same folder and overwrites the files it names.
            var dir = Path.Combine(Paths.BepInExRootPath, "SodApi", "builder", Safe(city.cityName) + "-" + Safe(city.seed));
            Directory.CreateDirectory(Path.Combine(dir, "img"));
            Directory.CreateDirectory(Path.Combine(dir, "mesh"));
            Directory.CreateDirectory(Path.Combine(dir, "tex"));
            // The MeshExport counters are static and shared, so they are zeroed here to make the
            // summary log count only this run's models.
            MeshExport.Failed = MeshExport.CpuReads = MeshExport.GpuReads = 0;
            // Steps run in order: catalog first, then city.json, which also returns the building
            // list that the per-building files reuse, then streets.json and the README.
            var pictures = Catalog(dir, out var meshed);
            var buildings = City(dir);
            var saved = 0;
            // Building returns true once its file is written, so saved counts every building
            // reached. An exception in any step jumps to the catch and ends the whole export, and
            // files already written stay on disk.
            foreach (var b in buildings)
                if (Building(dir, b))
                    saved++;
            Streets(dir);
            File.WriteAllText(Path.Combine(dir, "README.txt"), "Open this folder in the SOD API web builder (tools.example/sod-api/builder/ or tools/builder/index.html).\n");
            if (log) Kit.Self.Log.Info($"Builder export: {saved} buildings, {pictures} pictures, {meshed} furniture models ({MeshExport.CpuReads} read, {MeshExport.GpuReads} from the GPU, {MeshExport.Failed} unreadable) in {timer.Elapsed.TotalSeconds:0.0} s -> {dir}");
            return dir;
        }
        catch (System.Exception ex)
        {
            // Guard.Unwrap is applied before logging, and the null return tells the hotkey not to
            // notify.
            Kit.Self.Log.Error($"Builder export failed: {Guard.Unwrap(ex)}");
            return null;
        }
    }

    /// <summary>
    /// Output is compact (not indented), which keeps the large per-building files small.
    /// </summary>
    private static Utf8JsonWriter Writer(Stream s) => new(s, new() { Indented = false });
    /// <summary>
    /// Floats are rounded to three decimals before writing, so 1.23456 is stored as 1.235.
    /// </summary>
    private static void Num(Utf8JsonWriter w, float f) => w.WriteNumberValue(System.Math.Round(f, 3));

    /// <summary>
    /// Writes a Vector3 as a named three-number array [x, y, z], each rounded by Num.
    /// </summary>
    private static void Arr(Utf8JsonWriter w, string name, Vector3 v)
    {
        w.WriteStartArray(name);
        Num(w, v.x); Num(w, v.y); Num(w, v.z);
        w.WriteEndArray();
    }

    // ---- catalog: every furniture piece ------------------------------------

    private static int Catalog(string dir, out int meshes)
    {
        // done counts pictures written (preview images plus map images), so it can reach twice the
        // number of presets. meshes counts presets whose model export succeeded.
        var done = 0;
        meshes = 0;
        // One texture dictionary is handed to every MeshExport.Export call, so it carries state
        // across the whole catalog rather than a single piece.
        var textures = new System.Collections.Generic.Dictionary<int, string>();
        using var s = File.Create(Path.Combine(dir, "catalog.json"));
        using var w = Writer(s);
        w.WriteStartObject();
        w.WriteString("format", Format);
        w.WriteString("kind", "catalog");
        w.WriteString("game", Sod.Game.Build);
        w.WriteStartArray("furniture");
        foreach (var name in NativeFurniture.PresetNames())
        {
            var preset = NativeFurniture.Preset(name);
            if (preset == null) continue;
            // Size and placement flags come only from the first furniture class of a preset. A
            // preset with no classes gets no size or flags.
            var piece = preset.classes != null && preset.classes.Count > 0 ? preset.classes[0] : null;
            w.WriteStartObject();
            w.WriteString("name", name);
            w.WriteString("class", preset.decorClass.ToString());
            w.WriteNumber("cost", preset.cost);
            w.WriteBoolean("shop", preset.purchasable && !preset.disableFromDecorMenu);
            if (piece != null)
            {
                w.WriteStartArray("size");
                // Footprint is rounded to whole cells with a minimum of 1, so an objectSize of 0.4
                // is written as 1.
                w.WriteNumberValue(Mathf.Max(1, Mathf.RoundToInt(piece.objectSize.x)));
                w.WriteNumberValue(Mathf.Max(1, Mathf.RoundToInt(piece.objectSize.y)));
                w.WriteEndArray();
                if (piece.wallPiece) w.WriteBoolean("wall", true);
                if (piece.ceilingPiece) w.WriteBoolean("ceiling", true);
                if (piece.requiresCeiling) w.WriteBoolean("needsCeiling", true);
                if (piece.allowIfNoFloor) w.WriteBoolean("noFloor", true);
            }
            var bounds = PrefabBounds(preset.prefab);
            if (bounds != null) Arr(w, "bounds", bounds.Value);
            var meshName = "mesh/" + Safe(name) + ".sodm";
            var meshed = false;
            // A model failure only logs at debug level and leaves out the "mesh" field, so one
            // broken prefab does not stop the catalog.
            try { meshed = MeshExport.Export(dir, meshName, preset.prefab, textures); }
            catch (System.Exception ex) { Kit.Self.Log.Debug("Builder export: model of " + name + ": " + Guard.Unwrap(ex).Message); }
            if (meshed)
            {
                w.WriteString("mesh", meshName);
                meshes++;
            }
            // rootScale is written only when the prefab root is scaled, so the reader can take a
            // missing field to mean 1,1,1.
            if (preset.prefab != null && preset.prefab.transform.localScale != Vector3.one)
                Arr(w, "rootScale", preset.prefab.transform.localScale);
            var img = "f_" + Safe(name) + ".png";
            // The preview image is capped at 160 px on its longer side and the map image at 128
            // px. A field is added only when its PNG was saved.
            if (SaveSprite(preset.staticImage, Path.Combine(dir, "img", img), 160))
            {
                w.WriteString("image", "img/" + img);
                done++;
            }
            var map = "m_" + Safe(name) + ".png";
            if (SaveTexture(preset.map, Path.Combine(dir, "img", map), 128))
            {
                w.WriteString("map", "img/" + map);
                done++;
            }
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("items");
        // Any exception while listing interactable names is swallowed. The items array is still
        // closed, so the JSON stays well formed with whatever names were written before it.
        try { foreach (var n in PresetIndex.InteractableNames()) w.WriteStringValue(n); } catch { }
        w.WriteEndArray();
        w.WriteEndObject();
        return done;
    }

    /// <summary>Width/height/depth of an object, from its meshes in the object's own frame.</summary>
    private static Vector3? PrefabBounds(GameObject? prefab)
    {
        var box = PrefabBox(prefab);
        return box?.size;
    }

    // Bounds of an object's meshes in the object's own frame.
    internal static Bounds? PrefabBox(GameObject? prefab)
    {
        // Null is returned for a null prefab, a prefab with no MeshFilters, filters that all lack
        // a shared mesh, or any exception.
        if (prefab == null) return null;
        try
        {
            var filters = prefab.GetComponentsInChildren<MeshFilter>(true);
            if (filters == null || filters.Length == 0) return null;
            // The root's worldToLocal matrix times each child's localToWorld matrix maps
            // mesh-local points into the root's own frame. This keeps the result independent of
            // where the prefab sits in the world.
            var root = prefab.transform.worldToLocalMatrix;
            var result = new Bounds();
            var any = false;
            foreach (var f in filters)
            {
                var mesh = f.sharedMesh;
                if (mesh == null) continue;
                var box = mesh.bounds;
                var m = root * f.transform.localToWorldMatrix;
                // Each of the eight corners of the mesh box is transformed, because a rotated
                // box's corners are needed to bound it. Bit 0 picks the x sign, bit 1 y and bit 2
                // z, so i = 5 (binary 101) is the corner (+x, -y, +z).
                for (var i = 0; i < 8; i++)
                {
                    var corner = box.center + Vector3.Scale(box.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = m.MultiplyPoint3x4(corner);
                    // The first point seeds a zero-size box instead of starting from the default
                    // Bounds. Otherwise the world origin would always be included.
                    if (!any) { result = new Bounds(p, Vector3.zero); any = true; }
                    else result.Encapsulate(p);
                }
            }
            return any ? result : null;
        }
        catch { return null; }
    }

    /// <summary>Writes a texture as PNG, scaled down to <paramref name="max"/>.</summary>
    internal static bool SaveTextureTo(Texture? tex, string file, int max) => SaveTexture(tex, file, max);

    /// <summary>
    /// A whole texture uses the full 0..1 UV rectangle at its own pixel size.
    /// </summary>
    private static bool SaveTexture(Texture? tex, string file, int max)
    {
        if (tex == null) return false;
        return Blit(tex, new Rect(0, 0, 1, 1), tex.width, tex.height, file, max);
    }

    private static bool SaveSprite(Sprite? s, string file, int max)
    {
        if (s == null || s.texture == null) return false;
        var tex = s.texture;
        var r = s.textureRect;
        // The sprite's pixel rectangle is turned into a UV rectangle. On a 512x512 atlas, the rect
        // (128, 256, 64, 64) becomes (0.25, 0.5, 0.125, 0.125), and the output is 64x64 pixels
        // before scaling.
        return Blit(tex, new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height), Mathf.RoundToInt(r.width), Mathf.RoundToInt(r.height), file, max);
    }

    private static bool Blit(Texture tex, Rect uv, int w, int h, string file, int max)
    {
        if (w <= 0 || h <= 0) return false;
        // Output is only ever shrunk, keeping aspect. With max 128, a 1024x512 texture gives scale
        // 0.125 and a 128x64 PNG. A 64x64 sprite with max 160 stays 64x64.
        var scale = Mathf.Min(1f, max / (float)Mathf.Max(w, h));
        var width = Mathf.Max(1, Mathf.RoundToInt(w * scale));
        var height = Mathf.Max(1, Mathf.RoundToInt(h * scale));
        var rt = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var prev = RenderTexture.active;
        Texture2D? read = null;
        try
        {
            // The UV width and height are the blit scale and the UV x and y are the offset, so
            // only the chosen region fills the render texture.
            Graphics.Blit(tex, rt, new Vector2(uv.width, uv.height), new Vector2(uv.x, uv.y));
            // ReadPixels copies from the active render texture, so rt must be made active before
            // the read.
            RenderTexture.active = rt;
            read = new Texture2D(width, height, TextureFormat.RGBA32, false);
            read.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            read.Apply();
            var png = ImageConversion.EncodeToPNG(read);
            if (png == null || png.Length == 0) return false;
            File.WriteAllBytes(file, png);
            return true;
        }
        catch { return false; }
        finally
        {
            // The previous active render texture is restored and the temporary texture and
            // readback Texture2D are released even when encoding or writing fails.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            if (read != null) UnityEngine.Object.Destroy(read);
        }
    }

    // ---- city --------------------------------------------------------------

    private static System.Collections.Generic.List<NewBuilding> City(string dir)
    {
        var city = CityData.Instance;
        var nodes = PathFinder.Instance;
        var buildings = new System.Collections.Generic.List<NewBuilding>();
        // Null buildings are dropped here, and this filtered list is what Run later writes
        // per-building files from.
        foreach (var b in Sod.World.Buildings)
            if (b != null) buildings.Add(b);
        var node = nodes.nodeSize;
        var origin = Vector3.zero;
        // The grid origin is taken from the first node met, first among ground-floor address
        // nodes, then among street nodes. If no node is found it stays at zero.
        var haveOrigin = false;

        using (var s = File.Create(Path.Combine(dir, "city.json")))
        using (var w = Writer(s))
        {
            w.WriteStartObject();
            w.WriteString("format", Format);
            w.WriteString("kind", "city");
            w.WriteString("name", city.cityName);
            w.WriteString("seed", city.seed);
            w.WriteStartArray("size");
            w.WriteNumberValue(city.citySize.x);
            w.WriteNumberValue(city.citySize.y);
            w.WriteEndArray();
            w.WriteNumber("tileMultiplier", CityControls.Instance.tileMultiplier);
            w.WriteNumber("nodeMultiplier", CityControls.Instance.nodeMultiplier);
            w.WriteStartArray("nodeSize"); Num(w, node.x); Num(w, node.y); Num(w, node.z); w.WriteEndArray();

            w.WriteStartArray("buildings");
            foreach (var b in buildings)
            {
                w.WriteStartObject();
                w.WriteNumber("id", b.buildingID);
                w.WriteString("name", SafeName(b));
                w.WriteString("preset", b.preset != null ? b.preset.name : "");
                w.WriteNumber("rotations", b.rotations);
                w.WriteString("facing", b.facing.ToString());
                Arr(w, "pos", b.worldPosition);
                if (b.cityTile != null)
                {
                    w.WriteStartArray("tile"); w.WriteNumberValue(b.cityTile.cityCoord.x); w.WriteNumberValue(b.cityTile.cityCoord.y); w.WriteEndArray();
                }

                w.WriteStartArray("floors");
                foreach (var kv in b.floors) w.WriteNumberValue(kv.Key);
                w.WriteEndArray();

                // node coordinates of the ground floor's addresses
                w.WriteStartArray("ground");
                NewFloor? g = null;
                if (b.floors.ContainsKey(0)) g = b.floors[0];
                if (g != null)
                {
                    foreach (var a in g.addresses)
                        foreach (var n in a.nodes)
                        {
                            if (n == null) continue;
                            var c = n.nodeCoord;
                            w.WriteNumberValue(c.x); w.WriteNumberValue(c.y);
                            if (!haveOrigin)
                            {
                                var p = n.position;
                                // The world position of grid cell (0,0) is found by stepping back
                                // from this node. A node at coord (10, 4) and position (27.5, y,
                                // 13) with nodeSize (1.8, 1.8, …) gives an origin of (9.5, 0,
                                // 5.8). nodeSize.y scales the z axis here.
                                origin = new Vector3(p.x - c.x * node.x, 0, p.z - c.y * node.y);
                                haveOrigin = true;
                            }
                        }
                }
                w.WriteEndArray();

                w.WriteEndObject();
            }
            w.WriteEndArray();

            // streets
            w.WriteStartArray("streets");
            foreach (var st in city.streetDirectory)
            {
                if (st == null) continue;
                w.WriteStartObject();
                w.WriteNumber("id", st.streetID);
                w.WriteString("name", st.name ?? "");
                w.WriteStartArray("nodes");
                foreach (var n in st.nodes)
                {
                    if (n == null) continue;
                    var c = n.nodeCoord;
                    // Only street nodes on grid level 0 are written, matching the single street
                    // level written by Streets.
                    if (c.z != 0) continue;
                    w.WriteNumberValue(c.x); w.WriteNumberValue(c.y);
                    if (!haveOrigin)
                    {
                        var p = n.position;
                        origin = new Vector3(p.x - c.x * node.x, 0, p.z - c.y * node.y);
                        haveOrigin = true;
                    }
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray("origin"); Num(w, origin.x); Num(w, origin.y); Num(w, origin.z); w.WriteEndArray();
            w.WriteEndObject();
        }
        return buildings;
    }

    private static string SafeName(NewBuilding b)
    {
        // The evidence display name is preferred. If it is empty or throws, the object's own name
        // is used, and an exception there yields "".
        try { var n = (string?)b.evidenceEntry?.GetNameForDataKey(Evidence.DataKey.name); if (!string.IsNullOrEmpty(n)) return n!; }
        catch { }
        try { return b.name ?? ""; } catch { return ""; }
    }

    // ---- one building ------------------------------------------------------

    private static bool Building(string dir, NewBuilding b)
    {
        // Each building gets its own file named b<id>.json. A failure to create or write it
        // propagates to Run.
        using var s = File.Create(Path.Combine(dir, "b" + b.buildingID + ".json"));
        using var w = Writer(s);
        w.WriteStartObject();
        w.WriteString("format", Format);
        w.WriteString("kind", "building");
        w.WriteNumber("id", b.buildingID);
        w.WriteString("name", SafeName(b));
        w.WriteString("preset", b.preset != null ? b.preset.name : "");
        w.WriteStartArray("floors");
        var levels = new System.Collections.Generic.List<int>();
        foreach (var kv in b.floors) levels.Add(kv.Key);
        // Floor keys are sorted so levels are written bottom up: keys {2, -1, 0} come out as -1,
        // 0, 2.
        levels.Sort();
        foreach (var level in levels)
        {
            var f = b.floors[level];
            if (f == null) continue;
            var locs = new System.Collections.Generic.List<NewGameLocation>();
            foreach (var a in f.addresses)
                if (a != null) locs.Add(a);
            Floor(w, level, f, locs);
        }
        w.WriteEndArray();
        w.WriteEndObject();
        return true;
    }

    /// <summary>
    /// Streets are written in the same shape and kind as a building file, with id 0, so the reader
    /// can load them as one more building.
    /// </summary>
    private static void Streets(string dir)
    {
        using var s = File.Create(Path.Combine(dir, "streets.json"));
        using var w = Writer(s);
        w.WriteStartObject();
        w.WriteString("format", Format);
        w.WriteString("kind", "building");
        w.WriteNumber("id", 0);
        w.WriteString("name", "Streets");
        w.WriteStartArray("floors");
        var locs = new System.Collections.Generic.List<NewGameLocation>();
        foreach (var st in CityData.Instance.streetDirectory)
            if (st != null) locs.Add(st);
        // Passing no floor makes Floor skip the ceiling and layout fields and keep only nodes
        // whose grid z equals the level, here 0.
        Floor(w, 0, null!, locs);
        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>Where a piece lands when it is spawned: ceiling pieces are lifted onto the ceiling.</summary>
    private static void SpawnPose(FurnitureLocation x, out Vector3 pos, out int yaw, out Vector3 scale)
    {
        // Yaw adds the diagonal angle to the base angle. Floor writes it only when this sum
        // differs from angle.
        yaw = x.angle + x.diagonalAngle;
        // the prefab's local scale times the piece's own scale
        var prefab = x.furniture.prefab != null ? x.furniture.prefab.transform.localScale : Vector3.one;
        var m = x.scaleMultiplier;
        // Scale is rounded to two decimals per axis. A prefab scale of 2 and a multiplier of 0.337
        // give 0.674, stored as 0.67.
        scale = new Vector3(Mathf.Round(prefab.x * m.x * 100f) / 100f, Mathf.Round(prefab.y * m.y * 100f) / 100f, Mathf.Round(prefab.z * m.z * 100f) / 100f);
        var spawned = x.spawnedObject;
        // A piece that already exists in the scene reports its live world position, and the
        // computed fallback is skipped.
        if (spawned != null) { pos = spawned.transform.position; return; }
        pos = NativeFurniture.PositionOf(x);
        var cls = x.furnitureClasses != null && x.furnitureClasses.Count > 0 ? x.furnitureClasses[0] : null;
        var room = x.anchorNode.room;
        if (cls != null && cls.ceilingPiece && room != null && room.contentsParent != null && x.anchorNode.floor != null)
            pos.y = room.contentsParent.transform.TransformPoint(new Vector3(0, x.anchorNode.floor.defaultCeilingHeight * 0.1f - 0.0001f, 0)).y;
    }

    // ---- one level of one building (f == null for streets) -----------------

    private static void Floor(Utf8JsonWriter w, int level, NewFloor f, System.Collections.Generic.List<NewGameLocation> locs)
    {
        w.WriteStartObject();
        w.WriteNumber("floor", level);
        if (f != null)
        {
            w.WriteNumber("ceiling", f.defaultCeilingHeight);
            w.WriteString("layout", f.floorName ?? "");
        }

        // The builder draws one floor plan, so a level uses the single most common node height.
        var heights = new System.Collections.Generic.Dictionary<int, int>();
        // Rooms are collected in first-seen order and de-duplicated by roomID. roomIndex maps an
        // ID to its position in that list, which is the number nodes and furniture refer to.
        var roomIndex = new System.Collections.Generic.Dictionary<int, int>();
        var rooms = new System.Collections.Generic.List<NewRoom>();
        w.WriteStartArray("locations");
        foreach (var loc in locs)
        {
            w.WriteStartObject();
            var a = loc.thisAsAddress;
            var st = loc.thisAsStreet;
            // The id is the address id, else the street id, else 0. Any location that is not an
            // address is typed "street".
            w.WriteNumber("id", a != null ? a.id : st != null ? st.streetID : 0);
            w.WriteString("type", a != null ? "address" : "street");
            w.WriteString("name", loc.name ?? "");
            if (a != null && a.addressPreset != null) w.WriteString("preset", a.addressPreset.name);
            w.WriteEndObject();
            foreach (var r in loc.rooms)
            {
                if (r == null || roomIndex.ContainsKey(r.roomID)) continue;
                roomIndex[r.roomID] = rooms.Count;
                rooms.Add(r);
            }
        }
        w.WriteEndArray();

        w.WriteStartArray("rooms");
        foreach (var r in rooms)
        {
            w.WriteStartObject();
            w.WriteNumber("id", r.roomID);
            w.WriteString("name", Lookup.RoomName(r));
            // The owning location id is found by the same address-then-street rule as the
            // locations list, with 0 when the room has no location.
            w.WriteNumber("loc", r.gameLocation != null ? (r.gameLocation.thisAsAddress != null ? r.gameLocation.thisAsAddress.id : r.gameLocation.thisAsStreet != null ? r.gameLocation.thisAsStreet.streetID : 0) : 0);
            if (r.preset != null) w.WriteString("preset", r.preset.name);
            if (r.IsOutside()) w.WriteBoolean("outside", true);
            w.WriteEndObject();
        }
        w.WriteEndArray();

        var walls = new System.Collections.Generic.List<int>(); // x, y, offset x, offset y, section pattern per wall
        var furniture = new System.Collections.Generic.List<FurnitureLocation>();
        var seen = new System.Collections.Generic.HashSet<int>();
        // Nodes are written flat in threes: x, y, room index. Node heights are counted in rounded
        // centimetres for the level's single y.
        w.WriteStartArray("nodes");
        for (var i = 0; i < rooms.Count; i++)
        {
            var room = rooms[i];
            foreach (var node in room.nodes)
            {
                if (node == null) continue;
                var c = node.nodeCoord;
                if (f == null && c.z != level) continue;
                var pos = Mathf.RoundToInt(node.position.y * 100);
                heights[pos] = heights.TryGetValue(pos, out var n) ? n + 1 : 1;
                w.WriteNumberValue(c.x);
                w.WriteNumberValue(c.y);
                w.WriteNumberValue(i);

                var all = node.walls;
                if (all != null)
                    foreach (var wall in all)
                    {
                        if (wall == null) continue;
                        // Wall offsets are doubled, rounded and reduced to their sign. An offset
                        // of 0.5 gives 1, -0.5 gives -1 and 0.2 gives 0, so each wall records
                        // which side of the node it lies on.
                        var ox = System.Math.Sign(Mathf.RoundToInt(wall.wallOffset.x * 2));
                        var oy = System.Math.Sign(Mathf.RoundToInt(wall.wallOffset.y * 2));
                        // Pattern codes are 0 solid, 1 window or large window, 2 door section with
                        // a door, 4 door section without one, 5 fence and 6 divider. 3 covers any
                        // other section class and any exception.
                        var pattern = 3;
                        try
                        {
                            var p = wall.preset;
                            var kind = p != null ? p.sectionClass : 0;
                            if (p != null && p.isFence) pattern = 5;
                            else if (p != null && p.divider) pattern = 6;
                            else
                                pattern = kind switch
                                {
                                    DoorPairPreset.WallSectionClass.solidWall => 0,
                                    DoorPairPreset.WallSectionClass.window => 1,
                                    DoorPairPreset.WallSectionClass.windowLarge => 1,
                                    DoorPairPreset.WallSectionClass.door => wall.door != null ? 2 : 4,
                                    _ => 3,
                                };
                        }
                        catch { }
                        // Each wall is five numbers in the flat walls array: node x, node y,
                        // offset x, offset y, pattern.
                        walls.Add(c.x); walls.Add(c.y); walls.Add(ox); walls.Add(oy); walls.Add(pattern);
                    }
            }

            // Everything placed in a room lives in the room's own list.
            var own = room.individualFurniture;
            if (own != null)
                for (var t = 0; t < own.Count; t++)
                {
                    var x = own[t];
                    // The seen set keys on furniture id, so a piece listed in more than one room
                    // of the level is written once.
                    if (x != null && seen.Add(x.id)) furniture.Add(x);
                }
        }
        w.WriteEndArray();

        w.WriteStartArray("walls");
        foreach (var v in walls) w.WriteNumberValue(v);
        w.WriteEndArray();
        // The level's y is the most frequent node height. With 40 nodes at 300 and 3 at 302, y is
        // 3.0. Ties keep whichever height the loop meets first, and a level with no nodes gets 0.
        var best = 0; var count = 0;
        foreach (var kv in heights)
            if (kv.Value > count) { best = kv.Key; count = kv.Value; }
        w.WriteNumber("y", System.Math.Round(best / 100.0, 3));

        w.WriteStartArray("furniture");
        foreach (var x in furniture)
        {
            // Pieces without a preset or an anchor node are skipped, because position, room and
            // name all depend on them.
            if (x.furniture == null || x.anchorNode == null) continue;
            w.WriteStartObject();
            w.WriteNumber("id", x.id);
            w.WriteString("preset", x.furniture.name);
            w.WriteNumber("angle", x.angle);
            var at = x.anchorNode.nodeCoord;
            w.WriteStartArray("at"); w.WriteNumberValue(at.x); w.WriteNumberValue(at.y); w.WriteEndArray();
            SpawnPose(x, out var pos, out var yaw, out var scale);
            Arr(w, "pos", pos);
            if (yaw != x.angle) w.WriteNumber("yaw", yaw);
            if (scale != Vector3.one) Arr(w, "scale", scale);
            // room is the index into this level's rooms array, or -1 when the anchor node's room
            // is missing or not among them.
            w.WriteNumber("room", x.anchorNode.room != null && roomIndex.TryGetValue(x.anchorNode.room.roomID, out var ri) ? ri : -1);
            if (x.userPlaced) w.WriteBoolean("placed", true);
            w.WriteEndObject();
        }
        w.WriteEndArray();

        w.WriteEndObject();
    }
}
