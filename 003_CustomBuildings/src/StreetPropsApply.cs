using System;
using System.Collections.Generic;
using System.Linq;
using CustomBuildings.Shared;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace CustomBuildings;

/// <summary>Changes to the game's street props (<see cref="FurnitureCluster"/>s): whether one is off, how likely it is, how
/// many a room may hold, which kinds of place and districts it is limited to or banned from. Street props of your own are
/// made once as copies of a game street prop and then changed the same way. What a prop is made of can be seen with
/// <see cref="StreetPropsExport"/>.</summary>
internal static class StreetPropsApply
{
    /// <summary>
    /// Null until ReadFile has run; Apply does nothing while it is null.
    /// </summary>
    private static StreetPropsFile _file;
    /// <summary>
    /// Set after the first summary. Later runs log again only when they make new copies, so
    /// problems found on those runs go unlogged.
    /// </summary>
    private static bool _reported;
    // A street prop of yours by its cluster name, made once and reused on later runs.
    private static readonly Dictionary<string, FurnitureCluster> _own = new(StringComparer.Ordinal);
    // The room filters found or made, by their sorted kinds of place; made once and reused.
    private static readonly Dictionary<string, RoomTypeFilter> _filters = new(StringComparer.Ordinal);

    /// <summary>Read the file; errors while reading are logged.</summary>
    internal static void ReadFile()
    {
        _file = StreetPropsStore.Load(Plugin.ModDir, error => Plugin.L.LogError($"[street props] {error}"));
        if (_file.Tune.Count + _file.Own.Count > 0)
        {
            Plugin.L.LogInfo($"[street props] read {_file.Tune.Count} change(s) to the game's street props and {_file.Own.Count} of your own.");
        }
    }

    /// <summary>
    /// Every loaded object of the type, including assets not placed in a scene. Each result is cast
    /// with TryCast, and null entries and failed casts are skipped.
    /// </summary>
    private static List<T> All<T>() where T : UnityEngine.Object
    {
        var list = new List<T>();
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>()))
        {
            var t = o == null ? null : o.TryCast<T>();
            if (t != null) list.Add(t);
        }
        return list;
    }

    /// <summary>Make the changes to the game's street props and make your own from the ones they are based on. A later run
    /// reuses the street props of yours already made.</summary>
    internal static void Apply(string from)
    {
        if (_file == null || _file.Tune.Count + _file.Own.Count == 0) return;
        var tb = Toolbox.Instance;
        // Returning here leaves _reported unset, so a later call, once the toolbox has its
        // clusters, still applies everything and logs the summary.
        if (tb?.allFurnitureClusters == null || tb.allFurnitureClusters.Count == 0) return;
        try
        {
            // The game's street props by name (the first one of a name wins).
            var clusters = new Dictionary<string, FurnitureCluster>(StringComparer.Ordinal);
            foreach (var c in tb.allFurnitureClusters)
            {
                if (c != null && !clusters.ContainsKey(c.name)) clusters[c.name] = c;
            }
            // The game's furniture classes by name, for the pieces of your own.
            var classes = new Dictionary<string, FurnitureClass>(StringComparer.Ordinal);
            foreach (var fc in All<FurnitureClass>())
            {
                if (!classes.ContainsKey(fc.name)) classes[fc.name] = fc;
            }
            // The game's kinds of place and its districts by name (the first of a name wins).
            var roomClasses = new Dictionary<string, RoomClassPreset>(StringComparer.Ordinal);
            foreach (var rc in All<RoomClassPreset>())
            {
                if (!roomClasses.ContainsKey(rc.name)) roomClasses[rc.name] = rc;
            }
            var districts = new Dictionary<string, DistrictPreset>(StringComparer.Ordinal);
            foreach (var d in All<DistrictPreset>())
            {
                if (!districts.ContainsKey(d.name)) districts[d.name] = d;
            }
            var problems = new List<string>();
            int changed = 0, added = 0;
            // The changes first, then yours (which may be based on a changed cluster).
            foreach (var ch in _file.Tune)
            {
                if (string.IsNullOrWhiteSpace(ch?.Cluster)) continue;
                if (!clusters.TryGetValue(ch.Cluster, out var c)) { problems.Add($"no street prop '{ch.Cluster}' in the game"); continue; }
                Change(c, ch, roomClasses, districts, problems);
                changed++;
            }
            foreach (var o in _file.Own)
            {
                if (string.IsNullOrWhiteSpace(o?.Cluster) || string.IsNullOrWhiteSpace(o.BasedOn)) continue; // needs a name and a source
                // Your own street prop is copied once from the game's one it is based on; later runs reuse that copy.
                if (!_own.TryGetValue(o.Cluster, out var c) || c == null || c.WasCollected)
                {
                    // Nothing is stored for this name, so a later run tries the copy again.
                    if (!clusters.TryGetValue(o.BasedOn, out var source)) { problems.Add($"{o.Cluster}: no street prop '{o.BasedOn}' to copy"); continue; }
                    c = UnityEngine.Object.Instantiate(source); c.name = o.Cluster; c.presetName = o.Cluster;
                    // Keeps the copy from being unloaded as unused while only this code refers to
                    // it. If it is collected anyway, the WasCollected check above makes a fresh
                    // copy.
                    c.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    _own[o.Cluster] = c; added++;
                }
                // Runs every time, on a reused copy too, so the file's settings are written again
                // on each run.
                Change(c, o, roomClasses, districts, problems);
                // Its pieces, when listed: a position -> the furniture class to use there.
                if (o.Pieces != null && c.clusterElements != null)
                {
                    foreach (var piece in o.Pieces)
                    {
                        // The key is an index into clusterElements. An index out of range or a
                        // blank class name is skipped without noting a problem.
                        if (piece.Key < 0 || piece.Key >= c.clusterElements.Count || string.IsNullOrWhiteSpace(piece.Value)) continue;
                        if (!classes.TryGetValue(piece.Value, out var cls))
                        {
                            problems.Add($"{o.Cluster}: no furniture class '{piece.Value}'");
                            continue;
                        }
                        // Only the class is swapped. Facing, chance and offset stay as copied from
                        // the source.
                        c.clusterElements[piece.Key].furnitureClass = cls;
                    }
                }
                // Recalculate its limits from its pieces.
                try { c.UpdatePreCalculatedLimits(); } catch { }
                // Made available to the game by adding it to the cluster list once.
                if (!tb.allFurnitureClusters.Contains(c)) tb.allFurnitureClusters.Add(c);
            }
            // Problems are logged only together with the summary.
            if (!_reported || added > 0)
            {
                _reported = true;
                Plugin.L.LogInfo($"[street props] ({from}) changed {changed} of the game's street props, {_own.Count} of your own ({added} made now).");
                // The same missing name can be noted by several entries, so each is logged once.
                foreach (var problem in problems.Distinct()) Plugin.L.LogWarning($"[street props] {problem}");
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogError($"[street props] applying ({from}) failed: {e}");
        }
    }

    /// <summary>Apply one change to a cluster; names not found in the game are added to the problems.</summary>
    private static void Change(FurnitureCluster c, StreetPropChange t, Dictionary<string, RoomClassPreset> roomClasses,
        Dictionary<string, DistrictPreset> districts, List<string> problems)
    {
        if (t.Off.HasValue) c.disable = t.Off.Value;
        // Out-of-range chances are pulled into 0..1, e.g. 1.5 gives 1 and -0.2 gives 0.
        if (t.Chance.HasValue) c.placementChance = Mathf.Clamp01(t.Chance.Value);
        // A value of 0 or less turns the limit off and leaves maximumPerRoom as it was. 3 turns it
        // on with a maximum of 3.
        if (t.MaxPerStreet.HasValue) { c.limitPerRoom = t.MaxPerStreet.Value > 0; if (t.MaxPerStreet.Value > 0) c.maximumPerRoom = t.MaxPerStreet.Value; }
        if (t.Where != null)
        {
            // The kinds of place the street prop is limited to, made into a filter, and the prop allowed on streets.
            var filter = FilterFor(t.Where, roomClasses, problems);
            if (filter != null)
            {
                // Replaces all the prop's room filters with this single one.
                var list = new Il2CppSystem.Collections.Generic.List<RoomTypeFilter>(); list.Add(filter);
                c.allowedRoomFilters = list;
                c.allowOnStreets = true;
            }
        }
        // An empty list turns the rule off. If every name is unknown, the list ends up empty but
        // the rule stays on.
        if (t.OnlyDistricts != null) { c.limitToDistricts = t.OnlyDistricts.Count > 0; c.allowedInDistricts = DistrictList(t.OnlyDistricts, districts, problems); }
        if (t.NotDistricts != null) { c.banFromDistricts = t.NotDistricts.Count > 0; c.notAllowedInDistricts = DistrictList(t.NotDistricts, districts, problems); }
    }

    /// <summary>The filter for the kinds of place named: one found or made before, one of the game's with exactly those kinds,
    /// or a new one made from those kinds (names that are no kind of place are left out and noted).</summary>
    private static RoomTypeFilter FilterFor(List<string> names, Dictionary<string, RoomClassPreset> roomClasses, List<string> problems)
    {
        // Blanks are removed, duplicates dropped and the rest sorted, so ["b","a","a"] and
        // ["a","b"] share the key "a,b".
        var set = names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().OrderBy(n => n, StringComparer.Ordinal).ToList();
        var key = string.Join(",", set);
        // A filter cached earlier is reused unless Unity has collected it.
        if (_filters.TryGetValue(key, out var made) && made != null && !made.WasCollected) return made;
        // One of the game's, made of exactly those kinds (by their names, in any order).
        foreach (var f in All<RoomTypeFilter>())
        {
            var have = new List<string>();
            if (f.roomClasses != null) foreach (var r in f.roomClasses) { if (r != null) have.Add(r.name); }
            // A game filter whose kinds of place, by name, equal the key is used as it is and
            // cached under that key.
            if (string.Join(",", have.Distinct().OrderBy(n => n, StringComparer.Ordinal)) == key) { _filters[key] = f; return f; }
        }
        // A new one: a RoomTypeFilter (a scriptable object, like the game's own presets).
        var filter = ScriptableObject.CreateInstance<RoomTypeFilter>();
        // Built from the key, e.g. "a,b" gives "CB_Filter_a_b".
        filter.name = $"CB_Filter_{key.Replace(',', '_')}"; filter.hideFlags = HideFlags.DontUnloadUnusedAsset;
        filter.roomClasses = new Il2CppSystem.Collections.Generic.List<RoomClassPreset>();
        foreach (var n in set)
        {
            // Unknown names stay in the key but not in the filter, so the same list always maps to
            // this filter.
            if (roomClasses.TryGetValue(n, out var rc)) filter.roomClasses.Add(rc);
            else problems.Add($"no kind of place '{n}' in the game");
        }
        _filters[key] = filter;
        return filter;
    }

    /// <summary>The districts named, skipping any that is not in the game.</summary>
    private static Il2CppSystem.Collections.Generic.List<DistrictPreset> DistrictList(List<string> names, Dictionary<string, DistrictPreset> districts, List<string> problems)
    {
        // Unknown district names are left out and noted.
        var list = new Il2CppSystem.Collections.Generic.List<DistrictPreset>();
        foreach (var n in names)
        {
            if (districts.TryGetValue(n, out var d)) list.Add(d);
            else problems.Add($"no district '{n}' in the game");
        }
        return list;
    }
}
