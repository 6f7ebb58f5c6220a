using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CustomBuildings.Shared;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace CustomBuildings;

/// <summary>Writes the game's street props to <c>streetprops.json</c> in the export folder: one entry for each
/// <c>FurnitureCluster</c> allowed on streets, with its settings, limits, where it is allowed (room filters and districts)
/// and its pieces, plus a catalogue of the furniture classes used and every district.</summary>
internal static class StreetPropsExport
{
    /// <summary>The whole layout. A street prop is a <see cref="FurnitureCluster"/>.</summary>
    private sealed class Doc
    {
        public string? GameVersion { get; set; }
        public List<Cluster> Clusters { get; set; } = new();
        // Every furniture class a piece uses, by name, with the furniture presets that have it.
        public SortedDictionary<string, List<string>> Classes { get; set; } = new(StringComparer.Ordinal);
        // The game's districts, by name.
        public List<string> Districts { get; set; } = new();
    }

    private sealed class Cluster
    {
        public string Name { get; set; } = "";
        public bool Disabled { get; set; }
        public float Chance { get; set; }
        public float Priority { get; set; }
        public bool Essential { get; set; }
        // The limits, when there are any (a null limit: none).
        public int? MaxPerRoom { get; set; }
        public int? MaxPerAddress { get; set; }
        // Where it is allowed: coast only, in homes/companies, and the districts it is limited to or banned from (null: no such rule).
        public bool CoastalOnly { get; set; }
        public bool AlsoInHomes { get; set; }
        public bool AlsoInCompanies { get; set; }
        public List<string>? OnlyInDistricts { get; set; }
        public List<string>? NotInDistricts { get; set; }
        /// <summary>
        /// Up to two decimals without trailing zeros, e.g. 0.5 and 1 give "0.5-1".
        /// </summary>
        public string? Grime { get; set; }     // "min-max", when limited
        public string? Wealth { get; set; }    // "min-max", when limited
        public int MinimumRoomSize { get; set; }
        // The room filters it is allowed in.
        public List<Filter> RoomFilters { get; set; } = new();
        // Its pieces, each a furniture class (the same name as above) and how it is placed.
        public List<Element> Pieces { get; set; } = new();
    }

    /// <summary>A room filter a street prop is allowed in, with the kinds of place it lists.</summary>
    private sealed class Filter
    {
        public string? Name { get; set; }
        public List<string> RoomClasses { get; set; } = new();
    }

    /// <summary>One piece of a street prop.</summary>
    private sealed class Element
    {
        public string Class { get; set; } = "";   // the furniture class
        public string Facing { get; set; } = "";
        public float Chance { get; set; }
        public bool Important { get; set; }
        public int Placements { get; set; }        // how many placements it lists (0: none)
        public string Offset { get; set; } = "";   // its position offset within the street prop
    }

    /// <summary>
    /// Writes nothing at all when no cluster is loaded yet. An earlier export file is then left as
    /// it was.
    /// </summary>
    internal static void Export(string exportDir)
    {
        // The street props: those in the game's cluster list, each once.
        var clusters = new List<FurnitureCluster>();
        // Objects are told apart by their native pointer, because the same cluster reached through
        // the list and through the loaded objects can come back as different managed wrappers.
        var seen = new HashSet<IntPtr>();
        try
        {
            var all = Toolbox.Instance?.allFurnitureClusters;
            // If reading the list fails, the clusters still come from the loaded objects below.
            if (all != null) foreach (var c in all) { if (c != null && seen.Add(c.Pointer)) clusters.Add(c); }
        }
        catch { /* read failure: nothing from here */ }
        // Any loaded but not in the list.
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<FurnitureCluster>()))
        {
            var c = o?.TryCast<FurnitureCluster>();
            if (c != null && seen.Add(c.Pointer)) clusters.Add(c);
        }
        if (clusters.Count == 0) return; // not ready yet

        var doc = new Doc { GameVersion = Application.version };
        var classesUsed = new HashSet<string>(StringComparer.Ordinal);
        // Sorted by name with ordinal order, so repeated exports list clusters the same way.
        foreach (var c in clusters.Where(c => c.allowOnStreets).OrderBy(c => c.name, StringComparer.Ordinal)) // only those allowed on streets
        {
            var cluster = new Cluster
            {
                Name = c.name, Disabled = c.disable, Chance = c.placementChance, Priority = c.roomPriority, Essential = c.essentialFurniture,
                MaxPerRoom = c.limitPerRoom ? c.maximumPerRoom : null,
                MaxPerAddress = c.limitPerAddress ? c.maximumPerAddress : null,
                CoastalOnly = c.coastalOnly, AlsoInHomes = c.allowInResidential, AlsoInCompanies = c.allowInCompanies,
                OnlyInDistricts = c.limitToDistricts ? Names(c.allowedInDistricts) : null,
                NotInDistricts = c.banFromDistricts ? Names(c.notAllowedInDistricts) : null,
                Grime = c.useRoomGrub ? $"{c.minimumGrub:0.##}-{c.maximumGrub:0.##}" : null,
                Wealth = c.wealthLimit ? $"{c.minimumWealth:0.##}-{c.maximumWealth:0.##}" : null,
                MinimumRoomSize = c.minimumRoomSize
            };
            if (c.allowedRoomFilters != null)
            {
                foreach (var f in c.allowedRoomFilters)
                {
                    if (f != null) cluster.RoomFilters.Add(new Filter { Name = f.name, RoomClasses = Names(f.roomClasses) });
                }
            }
            if (c.clusterElements != null)
            {
                foreach (var e in c.clusterElements)
                {
                    if (e == null) continue;
                    // A piece without a class is listed as "?". That name also enters the
                    // catalogue, with an empty list of presets.
                    var cls = e.furnitureClass != null ? e.furnitureClass.name : "?";
                    classesUsed.Add(cls);
                    cluster.Pieces.Add(new Element
                    {
                        Class = cls, Facing = e.facing.ToString(), Chance = e.chanceOfPlacementAttempt,
                        Important = e.importantToCluster, Placements = e.placements?.Count ?? 0,
                        Offset = $"{e.positionOffset.x:0.##},{e.positionOffset.y:0.##},{e.positionOffset.z:0.##}"
                    });
                }
            }
            doc.Clusters.Add(cluster);
        }

        // Which furniture presets have each used class (one pass across the furniture presets).
        try
        {
            var furniture = new List<FurniturePreset>();
            var tb = Toolbox.Instance;
            if (tb?.allFurniture != null) foreach (var f in tb.allFurniture) { if (f != null) furniture.Add(f); }
            foreach (var f in furniture)
            {
                if (f.classes == null) continue;
                foreach (var fc in f.classes)
                {
                    // Only classes that some exported piece uses are catalogued.
                    if (fc == null || !classesUsed.Contains(fc.name)) continue;
                    if (!doc.Classes.TryGetValue(fc.name, out var list)) doc.Classes[fc.name] = list = new List<string>();
                    // A preset listing the same class twice appears once under it.
                    if (!list.Contains(f.name)) list.Add(f.name);
                }
            }
            // A class no furniture preset has: keep the name, with an empty list.
            foreach (var cn in classesUsed) { if (!doc.Classes.ContainsKey(cn)) doc.Classes[cn] = new List<string>(); }
        }
        catch (Exception ex) { Plugin.Verbose($"[street props] furniture classes: {ex.Message}"); }

        // A catalogue of the districts of the game.
        try
        {
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<DistrictPreset>()))
            {
                var d = o?.TryCast<DistrictPreset>();
                // Districts sharing a name are listed once.
                if (d != null && !doc.Districts.Contains(d.name)) doc.Districts.Add(d.name);
            }
            doc.Districts.Sort(StringComparer.Ordinal);
        }
        catch { }

        Directory.CreateDirectory(exportDir);
        File.WriteAllText(Path.Combine(exportDir, StreetPropsStore.CatalogFile), System.Text.Json.JsonSerializer.Serialize(doc, Json.Options));
        Plugin.L.LogInfo($"[street props] exported {doc.Clusters.Count} street furniture cluster(s) and {doc.Classes.Count} furniture class(es) to {Path.Combine(exportDir, StreetPropsStore.CatalogFile)}");
    }

    /// <summary>The name of every entry in the list, in their order (an empty list when there are none).</summary>
    private static List<string> Names<T>(Il2CppSystem.Collections.Generic.List<T>? list) where T : UnityEngine.Object
    {
        var l = new List<string>();
        // Null entries are skipped, so the result can be shorter than the list.
        if (list != null) foreach (var o in list) { if (o != null) l.Add(o.name); }
        return l;
    }
}
