using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace SodApi;

/// Kit wiring for the build engine.
internal sealed class BuildKitModule : IKitModule
{
    public int Order => 054;

    public void Init() => BuildEngine.Init();
}

/// A handle on the pack a mod applied from a file with one sentence: `Sod.Build.Load("the-map.build.json")`.
public sealed class BuildLayer
{
    internal readonly ModContext Mod;
    internal DateTime Stamp;
    internal string LastText;

    internal BuildLayer(ModContext mod, string path, string full)
    {
        Mod = mod;
        Path = path;
        FullPath = full;
    }

    public string Path { get; }
    public string FullPath { get; }
    public string Name { get; internal set; } = "";
    public int Count { get; internal set; }
    public string Error { get; internal set; }
    public bool OtherCity { get; internal set; }
    public IReadOnlyList<string> Warnings { get; internal set; } = Array.Empty<string>();

    /// What this pack put in the world.
    public IReadOnlyList<BuildRef> Pieces => BuildEngine.ListLayer(Mod.Id, Path);

    /// Reread the file now and put it in the world. It also happens by itself once a second
    /// while the game runs, which is what makes an editor work: save the file, the world follows.
    public void Apply() => BuildFiles.Apply(this, true);

    /// Take this pack out of the world. The same as deleting it from the file.
    public void Unload() => BuildFiles.Unload(this);

    public override string ToString() => $"BuildLayer({Path}: {Count} pieces{(Error != null ? ", error: " + Error : "")})";
}

/// What a mod applied from files, main object `ModContext.Build`.
/// `Sod.Build.Load("the-map.build.json")` reads a pack file and builds everything in it.
public sealed class ModBuild
{
    private readonly ModContext _mod;
    private readonly Dictionary<string, BuildLayer> _layers = new(StringComparer.OrdinalIgnoreCase);

    internal ModBuild(ModContext mod) => _mod = mod;

    /// Open a pack file, put it in the world now and remember it. Asking for the same file again
    /// gives the same handle, so fixing the file and running the code again does one reload.
    /// The path is a file next to the mod's dll.
    public BuildLayer Load(string path)
    {
        if (string.IsNullOrEmpty(path)) throw new ArgumentException("A build file path is required.", nameof(path));
        lock (_layers)
        {
            // Keys ignore case, so "Map.build.json" and "map.build.json" return the same handle.
            if (_layers.TryGetValue(path, out var had)) return had;
            var layer = BuildFiles.Open(_mod, path);
            _layers[path] = layer;
            return layer;
        }
    }

    /// <summary>
    /// This returns a copy, so callers can iterate while other threads load packs.
    /// </summary>
    public IReadOnlyList<BuildLayer> Layers { get { lock (_layers) return new List<BuildLayer>(_layers.Values); } }

    internal void Forget(BuildLayer l) { lock (_layers) _layers.Remove(l.Path); }
}

/// Reads pack files and keeps them in the world while the file stays there.
///
/// The format is JSON, files `*.build.json` next to the mod's dll (or an embedded resource):
/// ```
/// {
///   "format": "sod-build/1",
///   "city":   { "seed": "6NJLSY" },      // today's seed; the pack is skipped on any other city
///   "pieces": [
///     { "id": "docks.heap",   "kind": "furniture", "src": "Tablet",     "pos": [4.2, 2.4, 30.0], "rot": [0,45,0] },
///     { "id": "ore.01",       "kind": "item",      "src": "Ore",        "pos": [6.0, 5.6, 11.0] },
///     { "id": "crane",         "kind": "model",     "src": "crane.glb",  "pos": [8.0, 0.0, 12.0], "scale": 1.5 },
///     { "id": "old.minirail",  "kind": "hide",      "furniture": 10218 }
///   ]
/// }
/// ```
/// Every piece has a stable "id", so editing one means changing one line, and removing a line
/// takes that much back down.
internal static class BuildFiles
{
    internal const string Format = "sod-build/1";
    private static readonly List<BuildLayer> _all = new();
    private static bool _ticking, _hooked;

    internal static BuildLayer Open(ModContext mod, string path)
    {
        var full = ModelCache.Resolve(mod, path);
        var layer = new BuildLayer(mod, path, full != null && File.Exists(full) ? full : null);
        lock (_all) _all.Add(layer);
        LayoutEdit.Ensure();
        // Every time a world is ready, put the packs in again.
        if (!_hooked)
        {
            _hooked = true;
            Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ => ApplyAll());
        }
        if (!_ticking)
        {
            _ticking = true;
            Kit.Self.Ticks.Every(1d, "Build file hot reload", Watch);
        }
        // Posted because Load can run on any thread, and Apply ignores calls off the game thread.
        if (GameState.WorldReady) MainThreadQueue.Post(mod, () => Apply(layer, false));
        return layer;
    }

    internal static void Unload(BuildLayer l)
    {
        lock (_all) _all.Remove(l);
        l.Mod.Build.Forget(l);
        // Syncing an empty list removes every piece this layer built.
        if (GameState.WorldReady && Sod.Session.IsAuthority)
            BuildEngine.SyncLayer(l.Mod, l.Path, new List<BuildRecord>(), out _, out _, out _);
    }

    private static void ApplyAll()
    {
        BuildLayer[] all;
        lock (_all) all = _all.ToArray();
        foreach (var l in all) Apply(l, false);
    }

    private static void Watch()
    {
        if (!GameState.WorldReady) return;
        BuildLayer[] all;
        lock (_all) all = _all.ToArray();
        foreach (var l in all)
        {
            // Packs read from an embedded resource have no file and are not watched.
            if (l.FullPath == null) continue;
            try
            {
                if (!File.Exists(l.FullPath)) continue;
                if (File.GetLastWriteTimeUtc(l.FullPath) != l.Stamp) Apply(l, false);
            }
            catch { /* the file is being written right now; catch the next second */ }
        }
    }

    internal static BuildLayer[] All() { lock (_all) return _all.ToArray(); }

    /// The raw text of a pack file, wherever it lives.
    internal static string Read(BuildLayer l)
    {
        if (l.FullPath != null && File.Exists(l.FullPath))
        {
            // Watch compares the file time against this stamp, so one save triggers a single
            // apply.
            l.Stamp = File.GetLastWriteTimeUtc(l.FullPath);
            // A file held open by an editor is retried up to three times, 30 ms apart. After that
            // the result is null, which Apply reports as not found.
            for (var i = 0; i < 3; i++)
                try { return File.ReadAllText(l.FullPath); }
                catch (IOException) { Thread.Sleep(30); }
            return null;
        }
        try
        {
            var asm = l.Mod.Assembly;
            if (asm == null) return null;
            // Embedded resource names use dots in place of folders, so "maps/a.build.json" is
            // matched as a suffix "maps.a.build.json". The first match wins.
            var want = l.Path.Replace('\\', '.').Replace('/', '.');
            foreach (var resName in asm.GetManifestResourceNames())
                if (resName.EndsWith(want, StringComparison.OrdinalIgnoreCase))
                    using (var s = asm.GetManifestResourceStream(resName))
                    {
                        if (s == null) continue;
                        using var sr = new StreamReader(s);
                        return sr.ReadToEnd();
                    }
        }
        catch { }
        return null;
    }

    /// Read and put the pack in the world. Runs on the game's thread (file watching posts there),
    /// unchanged text is left alone.
    internal static void Apply(BuildLayer l, bool force)
    {
        // Apply does nothing off the game thread or before the world exists. The WorldReady
        // handler applies the pack later.
        if (!MainThreadQueue.IsMain || !GameState.WorldReady) return;
        var text = Read(l);
        if (text == null) { l.Error = "the file was not found"; l.Mod.Log.Once("buildfile-missing:" + l.Path, $"Build file '{l.Path}': {l.Error}.", BepInEx.Logging.LogLevel.Warning); return; }
        // LastText is stored before parsing. A broken file is therefore not parsed again every
        // second, only after its text changes or on a forced Apply.
        if (!force && text == l.LastText) return;
        l.LastText = text;
        List<BuildRecord> built;
        var warnings = new List<string>();
        try { built = Parse(text, l, warnings); }
        catch (Exception e) { l.Error = Guard.Unwrap(e).Message; l.Mod.Log.Warning($"Build file '{l.Path}' was not applied: {l.Error}"); return; }
        l.Error = null;
        l.Warnings = warnings;
        l.Count = built.Count;
        foreach (var w in warnings) l.Mod.Log.Warning($"Build file '{l.Path}': {w}");
        // The pack is still parsed, so Count and Warnings describe the file even when it is not
        // applied.
        if (l.OtherCity) { l.Mod.Log.Once("buildfile-city:" + l.Path, $"Build file '{l.Path}' is made for another city; it is not applied here.", BepInEx.Logging.LogLevel.Warning); return; }
        // Only the session authority changes the world. Other players parse the file but build
        // nothing.
        if (!Sod.Session.IsAuthority || l.Mod.IsSessionOff) return;
        BuildEngine.SyncLayer(l.Mod, l.Path, built, out var added, out var changed, out var removed);
        if (added + changed + removed > 0) l.Mod.Log.Info($"Build file '{l.Path}': {added} added, {changed} changed, {removed} removed ({built.Count} pieces).");
    }

    internal static List<BuildRecord> Parse(string text, BuildLayer l, List<string> warnings)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(text, new System.Text.Json.JsonDocumentOptions
        {
            CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });
        var root = doc.RootElement;
        var fmt = Str(root, "format");
        if (fmt != Format) throw new InvalidDataException($"this is not a build file (format must be \"{Format}\", got \"{fmt}\")");
        l.Name = Str(root, "name") ?? "";
        // This is reset on every parse, so removing "city" from the file makes the pack apply
        // again.
        l.OtherCity = false;
        if (root.TryGetProperty("city", out var city) && city.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            var cd = CityData.Instance;
            var seed = Str(city, "seed");
            // A pack is skipped only when it names a seed and city data exists to compare against.
            // A pack with no seed applies in every city.
            if (cd != null && !string.IsNullOrEmpty(seed) && !string.Equals(seed, cd.seed, StringComparison.Ordinal)) l.OtherCity = true;
        }
        var built = new List<BuildRecord>();
        // A missing "pieces" array yields an empty list, and syncing an empty list takes all of
        // this layer's pieces down.
        if (!root.TryGetProperty("pieces", out var pieces) || pieces.ValueKind != System.Text.Json.JsonValueKind.Array) return built;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var p in pieces.EnumerateArray())
        {
            index++;
            // An id-less piece is named by its 1-based position among all pieces, skipped ones
            // included. Inserting a line above it renames it, and the old piece is replaced.
            var id = Str(p, "id") ?? "#" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The first piece with a given id wins, and later duplicates only produce a warning.
            if (!seen.Add(id)) { warnings.Add($"piece '{id}' appears twice; the second one is skipped"); continue; }
            var rec = new BuildRecord { T = id };
            var kindText = (Str(p, "kind") ?? "").ToLowerInvariant();
            switch (kindText)
            {
                // Rooms and walls take an id and a position number but produce no record and no
                // warning.
                case "room": case "wall": continue; // the layout of the level, not a piece
                case "furniture": rec.K = 1; break;
                case "item": rec.K = 2; break;
                case "model": rec.K = 3; break;
                case "hide": rec.K = 4; break;
                default: warnings.Add($"piece '{id}': unknown kind '{kindText}'"); continue;
            }
            if (rec.K == 4)
            {
                if (p.TryGetProperty("furniture", out var f) && f.TryGetInt32(out var fid))
                {
                    // Integer division takes the room from the furniture id, so furniture 10218
                    // gives room 1.
                    rec.Src = "f"; rec.N = fid; rec.Room = fid / 10000;
                }
                else if (p.TryGetProperty("item", out var it) && it.TryGetInt32(out var iid))
                {
                    rec.Src = "i"; rec.N = iid;
                }
                else { warnings.Add($"piece '{id}': hide needs \"furniture\" or \"item\" (an id)"); continue; }
                rec.T = id; built.Add(rec); continue;
            }
            rec.Src = Str(p, "src") ?? "";
            if (rec.Src.Length == 0) { warnings.Add($"piece '{id}': \"src\" is missing"); continue; }
            var pos = Vec(p, "pos"); if (pos == null) { warnings.Add($"piece '{id}': \"pos\" [x, y, z] is missing"); continue; }
            rec.P = pos;
            // "rot" takes precedence over "yaw", and "yaw" turns only about the vertical axis.
            rec.R = Vec(p, "rot") ?? (p.TryGetProperty("yaw", out var yaw) && yaw.TryGetSingle(out var yawF) ? new float[] { 0, yawF, 0 } : null);
            if (p.TryGetProperty("scale", out var sc))
            {
                // A single number scales all three axes equally. An array must hold exactly three
                // numbers.
                if (sc.ValueKind == System.Text.Json.JsonValueKind.Number) { var f = sc.GetSingle(); rec.S = new float[] { f, f, f }; }
                else rec.S = Vec(p, "scale");
            }
            var col = (Str(p, "collider") ?? "box").ToLowerInvariant();
            // Collider codes are 0 for box, 1 for none and 2 for mesh. Any unrecognised text falls
            // back to box.
            rec.C = col == "none" ? (byte)1 : col == "mesh" ? (byte)2 : (byte)0;
            // The high bit marks "force" and leaves the collider code in the low bits, so a forced
            // mesh collider is 0x82.
            if (p.TryGetProperty("force", out var force) && force.ValueKind == System.Text.Json.JsonValueKind.True) rec.C |= 0x80;
            if (rec.K == 1 && NativeFurniture.Preset(rec.Src) == null) { warnings.Add($"piece '{id}': no furniture preset '{rec.Src}'"); continue; }
            if (rec.K == 2 && PresetIndex.Interactable(rec.Src) == null) { warnings.Add($"piece '{id}': no item preset '{rec.Src}'"); continue; }
            if (rec.K == 3 && !ModelCache.Exists(l.Mod, rec.Src, out var why)) { warnings.Add($"piece '{id}': " + why); continue; }
            rec.Mod = l.Mod.Id;
            if (!rec.Valid()) { warnings.Add($"piece '{id}': invalid numbers"); continue; }
            built.Add(rec);
        }
        return built;

        static string Str(System.Text.Json.JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
        static float[] Vec(System.Text.Json.JsonElement e, string name)
        {
            // Anything other than exactly three numbers gives null, which makes "pos" count as
            // missing.
            if (!e.TryGetProperty(name, out var v) || v.ValueKind != System.Text.Json.JsonValueKind.Array || v.GetArrayLength() != 3) return null;
            var o = new float[3]; var i = 0;
            foreach (var c in v.EnumerateArray()) { if (!c.TryGetSingle(out o[i])) return null; i++; }
            return o;
        }
    }
}

/// One entry of a layout edit: a room or a wall.
internal sealed class LayoutOp
{
    public bool IsRoom;
    public int B, F;
    public int RoomId, Type;
    public bool Create; public string Name, Preset, Source;
    public readonly List<int[]> Cells = new();
}
