using System;
using System.Collections.Generic;
using System.Linq;
using CustomBuildings.Shared;
using HarmonyLib;
using UnityEngine;
using Random = System.Random;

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

    /// <summary>The triangles of a box of eight corners (a corner's index: bit 0 the far side, bit 1 the top, bit 2 the far end), clockwise seen from outside.</summary>
    private static readonly int[] BoxTris = new[] { 0, 2, 3, 1, 4, 5, 7, 6, 0, 1, 5, 4, 2, 6, 7, 3, 0, 4, 6, 2, 1, 3, 7, 5 }
        .Chunk(4).SelectMany(q => new[] { q[0], q[1], q[2], q[0], q[2], q[3] }).ToArray();

    /// <summary>
    /// Builds the pier into the copy of the edge piece's prefab (CB_Pier), so it stands wherever the
    /// piece takes its tile. In the piece's frame A runs along the edge (X), U out over the water (-Z)
    /// and Y up; U counts from the wall (the piece's origin) or, attached to the platform, from the
    /// seaward side of the game's piece. A box spans A0–A1, U0–U1, Y0–Y1; a ramp's top runs from
    /// (A0, U0, Y0) to (A1, U1, Y1), Width wide and Thick deep. Each part is a child named after its
    /// kind: a visible one gets a mesh, a solid one a collider. With the railing gap Cut the game's
    /// railing over the pier's span is switched off; with StepsOver it stays and the pier steps over it.
    /// </summary>
    internal static void Build(string id, PierDef pier, GameObject prefab, Renderer? src)
    {
        var frame = prefab.transform;
        var game = prefab.GetComponentsInChildren<Renderer>(true);
        float Local(Bounds b, Func<Vector3, float> axis, Func<float, float, float> pick) =>
            pick(axis(frame.InverseTransformPoint(b.min)), axis(frame.InverseTransformPoint(b.max)));
        float from = pier.Attach == PierAttach.Platform && game.Length > 0 ? game.Min(r => Local(r.bounds, v => v.z, Math.Min)) : 0f;
        Vector3 At(float a, float u, float y) => new(a, y, from - u);
        var shapes = new List<(PierPart Part, bool Solid, bool Visible, Vector3[] Corners)>();
        foreach (var b in pier.Boxes ?? new())
        {
            Vector3 lo = At(Math.Min(b.A0, b.A1), Math.Max(b.U0, b.U1), Math.Min(b.Y0, b.Y1)), hi = At(Math.Max(b.A0, b.A1), Math.Min(b.U0, b.U1), Math.Max(b.Y0, b.Y1));
            shapes.Add((b.Part, b.Solid, b.Visible, Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)).ToArray()));
        }
        foreach (var r in pier.Ramps ?? new())
        {
            Vector3 start = At(r.A0, r.U0, r.Y0), end = At(r.A1, r.U1, r.Y1), run = end - start;
            var side = new Vector3(run.z, 0f, -run.x).normalized * r.Width;
            shapes.Add((r.Part, r.Solid, r.Visible, Enumerable.Range(0, 8).Select(i => ((i & 4) == 0 ? start : end) + side * ((i & 1) - 0.5f) + ((i & 2) == 0 ? Vector3.down * r.Thick : Vector3.zero)).ToArray()));
        }
        int cut = 0;
        if (pier.RailingGap == WallRailingGap.Cut && shapes.Count > 0)
        {
            float a0 = shapes.Min(s => s.Corners.Min(c => c.x)), a1 = shapes.Max(s => s.Corners.Max(c => c.x));
            bool Over(Component c, Bounds b) => c.gameObject.name.IndexOf("rail", StringComparison.OrdinalIgnoreCase) >= 0
                && Local(b, v => v.x, Math.Max) >= a0 && Local(b, v => v.x, Math.Min) <= a1;
            foreach (var r in game) if (r.enabled && Over(r, r.bounds)) { r.enabled = false; cut++; }
            foreach (var c in prefab.GetComponentsInChildren<Collider>(true)) if (c.enabled && Over(c, c.bounds)) { c.enabled = false; cut++; }
        }
        var root = new GameObject("CB_Pier");
        root.transform.SetParent(frame, false);
        var mat = EdgeModel.MakeMaterial(src?.sharedMaterial, new(), "Pier", "", id);
        foreach (var s in shapes)
        {
            var part = new EdgeModel.Part { Material = s.Part.ToString() };
            part.V.AddRange(s.Corners);
            part.Tris.AddRange(BoxTris);
            EdgeModel.AddPart(root.transform, s.Part.ToString(), EdgeModel.BuildMesh(part, $"CB_{id}_{s.Part}"), s.Visible, s.Solid, src, mat, prefab.layer);
        }
        Plugin.L.LogInfo($"[edge] {id}: pier built ({pier.Boxes?.Count ?? 0} box(es), {pier.Ramps?.Count ?? 0} ramp(s)) on the {pier.Attach.ToString().ToLowerInvariant()}" +
                         (pier.RailingGap == WallRailingGap.Cut ? $", {cut} railing part(s) cut" : ", stepping over the railing") + ".");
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
