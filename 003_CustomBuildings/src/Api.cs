using BepInEx.Logging;
using CustomBuildings.Shared;
using UnityEngine;

namespace CustomBuildings;

/// <summary>
/// The surface other mods build against.
/// </summary>
public static class Api
{
    /// <summary>
    /// Version of this API surface itself, not the plugin.
    /// </summary>
    public const int ApiVersion = 1;

    /// <summary>
    /// Put an already-built preset into the running game's preset cache, through
    /// the game's Toolbox. Returns false if the game isn't up yet, the preset is
    /// missing, or the call fails (which is logged).
    /// </summary>
    public static bool RegisterWithGame(ScriptableObject preset)
    {
        // Nothing is logged when the game has no Toolbox yet or the preset is null; only a thrown
        // call is logged.
        try
        {
            Toolbox? tb = Toolbox.Instance;
            if (tb == null || preset == null) return false;
            tb.ProcessLoadedScriptableObject(preset);
            Plugin.Verbose($"[api] {preset.name} ({preset.GetIl2CppType().Name}) registered with the game's preset cache");
            return true;
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"[api] RegisterWithGame: {e.Message}");
            return false;
        }
    }

    /// <summary>True if this preset is one of the ones we generated.</summary>
    public static bool IsCustomBuilding(BuildingPreset? preset)
    {
        // Any exception, including one from reading presetName, counts as not ours.
        try { return preset != null && ContentLoader.IsOurBuilding(preset.presetName); }
        catch { return false; }
    }

    // ----- reservations -----

    /// <summary>
    /// The name of the place this address is reserved for, or null.
    /// </summary>
    public static string? GetReservedPlace(NewAddress address)
    {
        // An unreserved address and any failure both give null.
        try { return Places.ReservationFor(address, false)?.Place; }
        catch { return null; }
    }

    /// <summary>True if this address is reserved for exactly this place.</summary>
    public static bool IsReservedFor(NewAddress address, string placeName)
    {
        string? reserved = GetReservedPlace(address);
        // The match is ordinal and case-sensitive, and an unreserved address is never reserved for
        // any name.
        return reserved is not null && string.Equals(reserved, placeName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Every loaded building's reservation of this place, one
    /// "id / floor / address" entry each.
    /// </summary>
    public static string[] BuildingsReserving(string placeName)
    {
        try
        {
            // A definition with no ReservedPlaces list adds nothing, and place names match
            // case-sensitively. Any failure gives an empty array, never a partial one.
            return ContentLoader.Definitions
                .SelectMany(d => (d.ReservedPlaces ?? new List<ReservedPlace>())
                    .Where(r => r.Place == placeName)
                    .Select(r => $"{d.Id} / {r.Floor} / {r.Address}"))
                .ToArray();
        }
        catch { return Array.Empty<string>(); }
    }
}
