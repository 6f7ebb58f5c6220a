/*
 * Reads the game's cases, objectives and evidence without changing them. The Panel property gates
 * most reads: it yields the case panel only on the main thread once the world is ready, and
 * otherwise null, so those reads return null or an empty list instead of touching game objects.
 * List copies the panel's active and/or archived cases into a new managed list through AddAll.
 * Find and Get both scan that combined list.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SodApi;

// ---- Cases (read-only) ------------------------------------------------------------------------

internal static class CasesImpl
{
    /// <summary>
    /// Null off the main thread or before the world is ready; every caller treats that as "no
    /// cases".
    /// </summary>
    private static CasePanelController Panel =>
        MainThreadQueue.IsMain && GameState.WorldReady ? CasePanelController.Instance : null;

    /// <summary>The game's current case (CasePanelController.activeCase; null pre-world).</summary>
    internal static Case Current()
    {
        var panel = Panel;
        return panel != null ? panel.activeCase : null;
    }

    internal static List<Case> List(bool active, bool archived)
    {
        var outList = new List<Case>();
        var panel = Panel;
        if (panel == null) return outList;
        if (active) AddAll(outList, panel.activeCases);
        if (archived) AddAll(outList, panel.archivedCases);
        return outList;
    }

    internal static Case Find(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Matching is ordinal and case-insensitive on trimmed text, so " Murder " finds a case
        // named "murder"; a case with a null name compares as "".
        var needle = name.Trim();
        // Active cases come before archived ones, so on duplicate names or ids the active one
        // wins.
        foreach (var c in List(true, true))
            if (string.Equals((c.name ?? "").Trim(), needle, StringComparison.OrdinalIgnoreCase))
                return c;
        return null;
    }

    internal static Case Get(int id)
    {
        foreach (var c in List(true, true))
            if (c.id == id) return c;
        return null;
    }

    /// <summary>A case's current objectives, and optionally its ended ones.</summary>
    internal static List<Objective> Objectives(Case c, bool includeEnded)
    {
        var outList = new List<Objective>();
        // Only the main thread is checked here, not world readiness.
        if (c == null || !MainThreadQueue.IsMain) return outList;
        AddAll(outList, c.currentActiveObjectives);
        if (includeEnded) AddAll(outList, c.endedObjectives);
        return outList;
    }

    /// <summary>Evidence by id - GameplayController.evidenceDictionary[id]. Null when nothing has
    /// that id.</summary>
    internal static Evidence EvidenceById(string id)
    {
        if (string.IsNullOrEmpty(id) || !MainThreadQueue.IsMain || !GameState.WorldReady) return null;
        var gameplay = GameplayController.Instance;
        var all = gameplay != null ? gameplay.evidenceDictionary : null;
        // A missing dictionary and an unknown id both give null.
        return all != null && all.TryGetValue(id, out var e) ? e : null;
    }

    // The evidence record each entity carries itself.
    internal static Evidence EvidenceOf(Human h) => h != null ? h.evidenceEntry : null;
    internal static Evidence EvidenceOf(NewGameLocation loc) => loc != null ? loc.evidenceEntry : null;
    internal static Evidence EvidenceOf(Interactable i) => i?.evidence;

    /// <summary>
    /// Copies an Il2Cpp list into a managed one by index, dropping null entries; a null source adds
    /// nothing.
    /// </summary>
    private static void AddAll<T>(List<T> into, Il2CppSystem.Collections.Generic.List<T> from) where T : class
    {
        if (from == null) return;
        for (var i = 0; i < from.Count; i++)
        {
            var o = from[i];
            if (o != null) into.Add(o);
        }
    }
}
