using System.Diagnostics;
using HarmonyLib;

namespace CustomBuildings;

/// <summary>
/// Counts building setups and remembers which building the latest one is working on. With verbose
/// logging on, each setup logs a start line and a matching "done" line with the time it took, so a
/// stall shows which building it happened on.
/// </summary>
[HarmonyPatch(typeof(NewBuilding), nameof(NewBuilding.Setup))]
internal static class LoadTrace
{
    /// <summary>
    /// Never reset: a session-wide total that LoadHeartbeat compares between looks to see progress.
    /// </summary>
    internal static int Count;
    internal static string Last = "none yet";
    private static readonly Stopwatch Watch = new();

    /// <summary>
    /// First prefix and last postfix, so the time includes the other patches on Setup.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(CityTile newGroundmap, ref BuildingPreset newpreset, bool setupExistingBuilding)
    {
        try
        {
            Count++;
            string tile = newGroundmap != null ? $"({newGroundmap.cityCoord.x}, {newGroundmap.cityCoord.y})" : "?";
            bool ours = newpreset != null && ContentLoader.IsOurBuilding(newpreset.presetName);
            Last = $"#{Count} {newpreset?.presetName ?? "?"} on tile {tile}{(setupExistingBuilding ? " (from the save)" : "")}{(ours ? " [ours]" : "")}";
            if (Plugin.VerboseLogging != null && Plugin.VerboseLogging.Value) Plugin.L.LogInfo($"[load] start {Last}");
            Watch.Restart();
        }
        catch (Exception e) { Plugin.Verbose($"[load] {e.Message}"); }
    }

    [HarmonyPriority(Priority.Last)]
    private static void Postfix()
    {
        try { if (Plugin.VerboseLogging != null && Plugin.VerboseLogging.Value) Plugin.L.LogInfo($"[load] done  {Last} in {Watch.ElapsedMilliseconds} ms"); }
        catch { }
    }
}

/// <summary>
/// Fills the mod's caches once per load, as soon as the city starts loading. With verbose logging
/// on, it also says every 5 seconds how far a load that is still running has got: how many buildings
/// have been set up, the last building load call, whether anything happened since the last look,
/// and which of the loader's simple properties changed.
/// </summary>
[HarmonyPatch(typeof(SessionData), "Update")]
internal static class LoadHeartbeat
{
    private static readonly Stopwatch Since = Stopwatch.StartNew();
    /// <summary>
    /// -1 so the first look after a load settles always counts as progress.
    /// </summary>
    private static int _lastCount = -1, _lastLoads = -1;
    private static readonly Dictionary<string, string> Seen = new();
    private static System.Reflection.PropertyInfo[]? _props;
    private static bool _cachedForLoad; // caches filled for the current load

    private static string State(CityConstructor cc)
    {
        // Read once; only readable, non-indexed properties of simple types, whose ToString is
        // worth logging.
        if (_props == null)
            _props = typeof(CityConstructor).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0
                    && (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string))).ToArray();
        var sb = new System.Text.StringBuilder();
        foreach (var p in _props)
        {
            string s;
            // A property whose getter throws is left out of this look.
            try { s = p.GetValue(cc)?.ToString() ?? "null"; } catch { continue; }
            // Only changed values are logged, so the first look lists them all. Seen is kept
            // across loads, so a value unchanged since the last load is not repeated.
            if (!Seen.TryGetValue(p.Name, out var prev) || prev != s) { Seen[p.Name] = s; sb.Append(p.Name).Append('=').Append(s).Append("  "); }
        }
        return sb.ToString();
    }

    private static void Postfix()
    {
        try
        {
            // Fill the caches once, when the loader starts working; once the city is loaded and the
            // loader is idle again, the next load fills them anew.
            if (!_cachedForLoad)
            {
                var cc = CityConstructor.Instance;
                bool reading = false; try { reading = cc != null && cc.loadingOperationActive; } catch { }
                // The flag is set before the calls, so one that throws is not retried every frame
                // during the same load.
                if (reading) { _cachedForLoad = true; ContentLoader.EnsureAllCached("load start"); CustomPlaceMaker.Make("load start"); Exporter.RefreshPlaces(); ModPresetCache.FillAll("load start"); }
            }
            else
            {
                var cc = CityConstructor.Instance;
                if (cc != null)
                {
                    bool fin = false; try { fin = cc.isLoaded && !cc.loadingOperationActive; } catch { }
                    if (fin) _cachedForLoad = false;
                }
            }

            if (Plugin.VerboseLogging == null || !Plugin.VerboseLogging.Value) return; // this is for diagnosing a stall; routine use stays quiet
            // The timer runs whether or not verbose logging is on; this only limits how often it
            // is read.
            if (Since.ElapsedMilliseconds < 5000) return;
            Since.Restart();
            var loader = CityConstructor.Instance;
            if (loader == null) return;
            bool loading = false, loaded = false;
            try { loading = loader.loadingOperationActive; loaded = loader.isLoaded; } catch { }
            // Resetting _lastCount makes the next load's first report count as progress.
            if (!loading && loaded) { _lastCount = -1; return; } // settled
            bool progressed = LoadTrace.Count != _lastCount;     // buildings set up since the last look
            _lastCount = LoadTrace.Count;
            Plugin.L.LogInfo($"[load] still loading (loading {loading}, loaded {loaded}): " +
                $"{LoadTrace.Count} building(s) set up, {BuildingLoadTrace.Count} building load call(s), last " +
                $"{BuildingLoadTrace.Last}{(progressed || BuildingLoadTrace.Count != _lastLoads ? "" : " – nothing new in the last 5 s")}");
            _lastLoads = BuildingLoadTrace.Count;
            string state = State(loader);
            if (state.Length > 0) Plugin.L.LogInfo("[load] loader state: " + state);
        }
        catch { }
    }
}

/// <summary>
/// Counts the building load calls (buildings loaded from a save) and remembers the latest, for the
/// heartbeat of a stalled load.
/// </summary>
[HarmonyPatch(typeof(NewBuilding), "Load")]
internal static class BuildingLoadTrace
{
    internal static int Count;
    internal static string Last = "none yet";

    private static void Prefix(NewBuilding __instance)
    {
        Count++;
        Last = $"#{Count} {(__instance != null ? __instance.name : "?")}";
    }
}
