/*
 * Reads custom room types and places from the mod's files, then builds them in the game by copying
 * existing room configurations and address presets, changing the copies and registering them with
 * the Toolbox. ReadFiles fills RoomDefs and PlaceDefs and has to run before Make, which does
 * nothing while both are empty. Make can run several times, each time labelled by its from
 * argument; it keeps what it built in Rooms and Places and rebuilds only entries that are missing
 * or collected. Room types are built before places so places can use them, and Reported keeps each
 * warning from being logged twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CustomBuildings.Shared;

namespace CustomBuildings;
static class CustomPlaceMaker
{
    /// <summary>
    /// True for any id read from the files, whether or not Make has built it yet.
    /// </summary>
    internal static bool IsOurPlace(string? name) => name != null && PlaceDefs.Any(p => p.Id == name);
    internal static bool IsOurRoom(string? name) => name != null && RoomDefs.Any(r => r.Id == name);

    static readonly List<RoomTypeDef> RoomDefs = new();
    static readonly List<PlaceDef> PlaceDefs = new();
    /// <summary>
    /// Built copies keyed by definition id; ReadFiles clears only the definition lists, not these.
    /// </summary>
    static readonly Dictionary<string, RoomConfiguration> Rooms = new(StringComparer.Ordinal);
    static readonly Dictionary<string, AddressPreset> Places = new(StringComparer.Ordinal);
    /// <summary>
    /// Warnings already logged; HashSet.Add returns false for a repeat, which is how Make filters
    /// them.
    /// </summary>
    static readonly HashSet<string> Reported = new(StringComparer.Ordinal);

    /// <summary>
    /// Null lists count as empty, and entries without Id or BasedOn are dropped. For a duplicate id
    /// the first one read wins, in the order PlacesStore.LoadAll yields the files.
    /// </summary>
    internal static void ReadFiles()
    {
        RoomDefs.Clear(); PlaceDefs.Clear();
        foreach (var (file, path) in PlacesStore.LoadAll(Plugin.ModDir, e => Plugin.L.LogError($"[places] {e}")))
        {
            foreach (var r in file.RoomTypes ?? new())
                if (string.IsNullOrWhiteSpace(r?.Id) || string.IsNullOrWhiteSpace(r.BasedOn))
                    Plugin.L.LogError($"[places] {path}: a room type without Id or BasedOn, skipped.");
                else if (RoomDefs.Any(x => x.Id == r.Id))
                    Plugin.L.LogError($"[places] room type '{r.Id}' exists twice; the second one ({path}) is skipped.");
                else RoomDefs.Add(r);
            foreach (var p in file.Places ?? new())
                if (string.IsNullOrWhiteSpace(p?.Id) || string.IsNullOrWhiteSpace(p.BasedOn))
                    Plugin.L.LogError($"[places] {path}: a place without Id or BasedOn, skipped.");
                else if (PlaceDefs.Any(x => x.Id == p.Id))
                    Plugin.L.LogError($"[places] place '{p.Id}' exists twice; the second one ({path}) is skipped.");
                else PlaceDefs.Add(p);
        }
        if (RoomDefs.Count + PlaceDefs.Count > 0)
            Plugin.L.LogInfo($"Read {PlaceDefs.Count} place(s) and {RoomDefs.Count} room type(s) of your own: " +
                             string.Join(", ", PlaceDefs.Select(p => p.Id).Concat(RoomDefs.Select(r => r.Id))));
    }

    internal static void Make(string from)
    {
        if (RoomDefs.Count + PlaceDefs.Count == 0) return;
        var tb = Toolbox.Instance;
        if (tb?.allAddressPresets == null || tb.allAddressPresets.Count == 0) return; // too early
        // An exception ends this call after logging; copies already stored in Rooms or Places stay
        // and are skipped next time.
        try
        {
            var msgs = new List<string>();
            int made = 0, copies = 0;
            // room types first, so a place can take them as they are (retried in case one is based on another we make)
            for (int pass = 0; pass < 4; pass++)
            foreach (var def in RoomDefs)
            {
                // WasCollected marks a copy whose game-side object is gone, so it is built again.
                if (Rooms.TryGetValue(def.Id, out var mine) && mine != null && !mine.WasCollected) continue;
                var based = (Rooms.TryGetValue(def.BasedOn, out var m) && m != null && !m.WasCollected) ? m : Find<RoomConfiguration>(def.BasedOn);
                if (based == null) { if (pass == 3 && from == "load start") msgs.Add($"room type {def.Id}: no room type '{def.BasedOn}' to copy"); continue; }
                var c = UnityEngine.Object.Instantiate(based);
                // DontUnloadUnusedAsset keeps the copy from being unloaded as an unused asset.
                c.name = def.Id; c.presetName = def.Id; c.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
                if (!string.IsNullOrWhiteSpace(def.GoesInto))
                {
                    var type = Find<RoomTypePreset>(def.GoesInto);
                    if (type != null) c.roomType = type;
                    else msgs.Add($"room type {def.Id}: no kind of room '{def.GoesInto}', kept {based.roomType?.name}");
                }
                if (def.WellLit != null) c.wellLit = def.WellLit.Value;
                if (def.LightsOnAtStart != null) c.lightsOnAtStart = def.LightsOnAtStart.Value;
                // A cleanness of 15 becomes 10, and -2 becomes 0; a null value keeps the base's.
                if (def.Cleanness != null) c.cleanness = Math.Clamp(def.Cleanness.Value, 0, 10);
                // True gives AllowOthers and false gives OwnerOnly; null keeps the base's setting.
                if (def.Public != null) c.forbidden = def.Public.Value ? RoomConfiguration.Forbidden.AllowOthers : RoomConfiguration.Forbidden.OwnerOnly;
                Rooms[def.Id] = c;
                made++;
            }
            // At "load start" every place is attempted so its missing parts are reported; at other
            // times a place with missing parts waits for a later call.
            bool safe = from == "load start";
            foreach (var def in PlaceDefs)
            {
                if (!safe && !AllThere(def, tb)) continue; // a room type of a place may not be here yet; try again later
                if (Places.TryGetValue(def.Id, out var mine) && mine != null && !mine.WasCollected) continue;
                // Looks in allAddressPresets by name or presetName before falling back to Find.
                var based = tb.allAddressPresets.ToArray().FirstOrDefault(a => a != null && (a.name == def.BasedOn || a.presetName == def.BasedOn)) ?? Find<AddressPreset>(def.BasedOn);
                if (based == null) { msgs.Add($"place {def.Id}: no place '{def.BasedOn}' to copy"); continue; }
                var c = UnityEngine.Object.Instantiate(based);
                c.name = def.Id; c.presetName = def.Id; c.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
                var rooms = new Il2CppSystem.Collections.Generic.List<RoomConfiguration>();
                var own = new HashSet<string>(StringComparer.Ordinal);
                var adds = new List<RoomConfiguration>();
                foreach (var pr in def.Rooms ?? new())
                {
                    if (string.IsNullOrWhiteSpace(pr?.Room)) continue;
                    var r = (Rooms.TryGetValue(pr.Room, out var mr) && mr != null && !mr.WasCollected) ? mr : Find<RoomConfiguration>(pr.Room);
                    if (r == null) { msgs.Add($"place {def.Id}: no room type '{pr.Room}'"); continue; }
                    // Without an explicit Kind the room's own type is used; a mismatch only warns
                    // and the room is still added.
                    var kind = string.IsNullOrWhiteSpace(pr.Kind) ? r.roomType?.name : pr.Kind.Trim();
                    if (r.roomType != null && kind != r.roomType.name)
                        msgs.Add($"place {def.Id}: room type {pr.Room} goes into {r.roomType.name} rooms, not {kind} (set its 'Goes into')");
                    // Both the stated kind and the room's actual type mark base rooms of that type
                    // for replacement.
                    if (kind != null) own.Add(kind);
                    if (r.roomType?.name != null) own.Add(r.roomType.name);
                    adds.Add(r);
                }
                // Base rooms whose type is covered are dropped and the new ones follow the rest.
                // For example, a base with Kitchen→X and Bathroom→Y plus a custom Z into Kitchen
                // gives Bathroom→Y, Kitchen→Z. Base rooms without a type are always kept.
                if (based.roomConfig != null)
                    foreach (var r in based.roomConfig)
                        if (r != null && !own.Contains(r.roomType?.name ?? "")) rooms.Add(r);
                foreach (var r in adds) rooms.Add(r);
                c.roomConfig = rooms;
                var fits = def.FitsList().ToList();
                // The base's compatible list stays unless fits are given; unknown names are left
                // out, so if none is found the list ends up empty.
                if (fits.Count > 0)
                {
                    var ls = new Il2CppSystem.Collections.Generic.List<LayoutConfiguration>();
                    foreach (var f in fits) { var l = Find<LayoutConfiguration>(f); if (l != null) ls.Add(l); else msgs.Add($"place {def.Id}: no address type '{f}'"); }
                    c.compatible = ls;
                }
                // Sets the copy's baseScore to -1000000 and clears forcePick.
                if (def.OnlyReserved) { c.baseScore = -1000000; c.forcePick = false; }
                Places[def.Id] = c;
                copies++;
            }
            // register with the game
            foreach (var r in Rooms.Values)
                if (r != null && !r.WasCollected && !InCache<RoomConfiguration>(r.name))
                    tb!.ProcessLoadedScriptableObject(r);
            foreach (var c in Places.Values)
            {
                if (c == null || c.WasCollected) continue;
                if (!InCache<AddressPreset>(c.name)) tb!.ProcessLoadedScriptableObject(c);
                if (!tb!.allAddressPresets.Contains(c)) tb.allAddressPresets.Add(c);
            }
            // Report whenever something new was made, and each message the first time it comes, so
            // repeated calls stay quiet.
            var fresh = msgs.Where(Reported.Add).ToList();
            // Every live place is listed whenever anything new was made or a new warning came up.
            if (made + copies > 0 || fresh.Count > 0)
            {
                foreach (var p in Places.Values.Where(a => a != null && !a.WasCollected))
                    Plugin.L.LogInfo($"[places] your place {p.name}: rooms {string.Join(", ", p.roomConfig.ToArray().Where(r => r != null).Select(r => r.roomType?.name + " → " + r.name))}; fits {string.Join(", ", p.compatible?.ToArray().Where(l => l != null).Select(l => l.name) ?? Array.Empty<string>())}");
                Plugin.L.LogInfo($"[places] ({from}) made {made} room type(s) and {copies} place(s) of your own.");
                foreach (var msg in fresh) Plugin.L.LogWarning($"[places] {msg}");
            }
        }
        catch (Exception e) { Plugin.L.LogError($"[places] making your places and room types ({from}) failed: {e}"); }
    }

    /// <summary>
    /// Uses the same lookups as Make: the base place must be found, and each non-blank room must be
    /// built or findable.
    /// </summary>
    static bool AllThere(PlaceDef def, Toolbox tb) =>
        (tb.allAddressPresets.ToArray().Any(a => a != null && (a.name == def.BasedOn || a.presetName == def.BasedOn)) || Find<AddressPreset>(def.BasedOn) != null) &&
        (def.Rooms ?? new()).All(pr => string.IsNullOrWhiteSpace(pr?.Room)
            || (Rooms.TryGetValue(pr.Room, out var r) && r != null && !r.WasCollected) || Find<RoomConfiguration>(pr.Room) != null);

    /// <summary>
    /// Any exception from the Toolbox counts as not cached.
    /// </summary>
    static bool InCache<T>(string name) where T : UnityEngine.ScriptableObject
    {
        try { return Toolbox.Instance.LoadDataFromResources<T>(name, out var o) && o != null; }
        catch { return false; }
    }

    /// <summary>
    /// A blank name gives null. Otherwise the trimmed name is tried with the Toolbox, swallowing
    /// its exceptions, and then every loaded object of type T is scanned for a match on name or,
    /// for SoCustomComparison, on presetName; the first match is returned.
    /// </summary>
    static T? Find<T>(string? name) where T : UnityEngine.ScriptableObject
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        name = name!.Trim();
        try { if (Toolbox.Instance.LoadDataFromResources<T>(name, out var exact) && exact != null) return exact; } catch { }
        foreach (var o in UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<T>()))
        {
            var so = o?.TryCast<T>();
            if (so == null) continue;
            if (so.name == name) return so;
            var preset = so.TryCast<SoCustomComparison>();
            if (preset != null && preset.presetName == name) return so;
        }
        return null;
    }
}
