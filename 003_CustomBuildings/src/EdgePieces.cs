using System;
using System.Collections.Generic;
using HarmonyLib;

namespace CustomBuildings;

/// <summary>Piers over the edge pieces.</summary>
internal static class PierBuilder
{
    /// <summary>True once a city is loaded and the loader has finished with it.</summary>
    internal static bool CityReady()
    {
        try
        {
            var cc = CityConstructor.Instance;
            return CityData.Instance != null && cc != null && cc.isLoaded && !cc.loadingOperationActive;
        }
        catch { return false; }
    }
}

/// <summary>
/// The mod's edge pieces take the place of the game's piece they copy as a new city sets up its
/// edge: the first tiles of that piece, each city a number from Minimum to HardLimit (the same for
/// the same city; HardLimit 0 or below Minimum = exactly Minimum). The game itself ignores limits on
/// edge pieces, so this picks them.
/// </summary>
[HarmonyPatch(typeof(NewBuilding), nameof(NewBuilding.Setup))]
internal static class EdgePlacer
{
    private static string? _city;
    private static readonly Dictionary<string, (int Placed, int Wanted)> Counts = new(StringComparer.Ordinal);

    private static void Prefix(ref BuildingPreset newpreset, bool setupExistingBuilding)
    {
        try
        {
            if (setupExistingBuilding || newpreset == null || !(newpreset.boundary || newpreset.boundaryCorner)) return;
            var city = CityData.Instance;
            string key = city != null ? city.cityName + "|" + city.citySize : "";
            if (key != _city) { _city = key; Counts.Clear(); }
            foreach (var def in ContentLoader.Definitions)
            {
                if (def.Edge == null || def.BasePreset != newpreset.presetName) continue;
                if (!ContentLoader.Buildings.TryGetValue(def.Id, out var mine) || mine == null || mine.WasCollected) continue;
                if (!Counts.TryGetValue(def.Id, out var c)) c = (0, Wanted(def, key));
                if (c.Placed >= c.Wanted) continue;
                Counts[def.Id] = (c.Placed + 1, c.Wanted);
                Plugin.L.LogInfo($"[edge] {def.Id} takes the place of a {newpreset.presetName} on the city's edge ({c.Placed + 1} of {c.Wanted}).");
                newpreset = mine;
                return;
            }
        }
        catch (Exception e) { Plugin.Verbose($"[edge] {e.Message}"); }
    }

    internal static int Wanted(CustomBuildings.Shared.BuildingDef def, string city)
    {
        int min = Math.Max(0, def.Overrides?.Minimum ?? 0), max = def.Overrides?.HardLimit ?? 0;
        if (max <= min) return min;
        int seed = 17;
        foreach (var ch in city + "|" + def.Id) seed = unchecked(seed * 31 + ch);
        return new Random(seed).Next(min, max + 1);
    }
}
