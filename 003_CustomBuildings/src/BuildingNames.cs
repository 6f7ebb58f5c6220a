/*
 * Adds name entries for custom buildings to the game's loaded string tables. For each key that
 * contains a definition's base preset as a separator-bounded word, it adds the same key with the
 * building id in its place, in every language, holding the building's GameName text. Apply can run
 * more than once: it does nothing until the table exists and never overwrites an existing key. The
 * Logged set makes each success, missing-name warning and error appear only once.
 */
using BepInEx.Logging;

namespace CustomBuildings;

/// <summary>
/// Gives each custom building the name entries of its base preset, copied in
/// the loaded language tables under the building's own id. The entry goes into
/// both GameplayStrings.stringTable and GameplayStrings.stringTableENG.
/// </summary>
internal static class BuildingNames
{
    public static void Apply(string from)
    {
        try
        {
            if (Strings.stringTable is null) return;   // not loaded yet
            int added = 0;
            foreach (var def in ContentLoader.Definitions)
            {
                if (string.IsNullOrEmpty(def.BasePreset) || string.IsNullOrEmpty(def.Id)) continue;
                int hits = AddTo(Strings.stringTable, def) + AddTo(Strings.stringTableENG, def);
                added += hits;
                // The success message is logged once per id. The warning needs three things: no
                // entry added, no key already matching the id, and text files marked as loaded. So
                // a later run that finds its keys already present stays silent.
                if (hits > 0 && Logged.Add(def.Id + "|ok"))
                    Plugin.L.LogInfo($"[{from}] Named {def.Id} \"{def.GameName()}\" ({hits} text entr{(hits == 1 ? "y" : "ies")}).");
                else if (hits == 0 && !HasName(Strings.stringTable, def) && Strings.textFilesLoaded && Logged.Add(def.Id + "|none"))
                    Plugin.L.LogWarning($"[{from}] Couldn't find a name entry for '{def.BasePreset}' to copy, so {def.Id} may show without a name. " +
                        "Turn on VerboseLogging and send the log.");
            }
            if (added > 0) Plugin.Verbose($"[{from}] Added {added} name entr{(added == 1 ? "y" : "ies")}.");
        }
        catch (Exception e)
        {
            if (Logged.Add("error")) Plugin.L.LogWarning($"Couldn't add building names: {e.Message}");
        }
    }

    // So the warning can tell "not filled yet" from "genuinely absent".
    private static bool HasName(Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString>>? table, CustomBuildings.Shared.BuildingDef def)
    {
        if (table is null) return false;
        var langs = table.GetEnumerator();
        while (langs.MoveNext())
        {
            var keys = langs.Current.Value.GetEnumerator();
            while (keys.MoveNext())
                if (MatchKey(keys.Current.Key, def.Id) is not null) return true;
        }
        return false;
    }

    // Every language in the table.
    private static int AddTo(Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString>>? table, CustomBuildings.Shared.BuildingDef def)
    {
        if (table is null) return 0;
        int n = 0;
        string displayed = def.GameName();
        var langs = table.GetEnumerator();
        while (langs.MoveNext())
        {
            var entry = langs.Current;
            var lang = entry.Value;
            if (lang is null) continue;
            // Keys are gathered first and written after the enumeration ends, so the language
            // dictionary is not changed while its enumerator is in use.
            var copies = new System.Collections.Generic.List<string>();
            var keys = lang.GetEnumerator();
            while (keys.MoveNext())
            {
                string key = keys.Current.Key;
                // With base preset "Bar" and id "MyPub", the key "bar_name" yields "mypub_name"
                // and "barber_name" yields nothing. Produced keys that already exist are skipped.
                string? produced = MatchKey(key, def.BasePreset) is not null ? Replace(key, def.BasePreset, def.Id) : null;
                if (produced is null || lang.ContainsKey(produced)) continue;
                copies.Add(produced);
            }
            foreach (var produced in copies)
            {
                // A new entry for each key.
                var value = new Strings.DisplayString { displayStr = displayed, alternateStr = displayed };
                // Each new key gets its own DisplayString, and both of its strings are the
                // building's GameName, not the base entry's text.
                lang[produced] = value;
                n++;
                Plugin.Verbose($"  name: [{entry.Key}] {produced} = {displayed}");
            }
        }
        return n;
    }

    private static string? MatchKey(string key, string preset)
    {
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(preset)) return null;
        // Only the first case-insensitive occurrence is tested. If it lacks separators, the key is
        // rejected even when a later occurrence would pass.
        int i = key.IndexOf(preset, StringComparison.OrdinalIgnoreCase);
        if (i < 0) return null;
        // For "Bar" in "shop.bar-2", i is 5, key[4] is '.', end is 8 and key[8] is '-', so the key
        // matches.
        bool before = i == 0 || IsSep(key[i - 1]);
        int end = i + preset.Length;
        bool after = end == key.Length || IsSep(key[end]);
        if (!(before && after)) return null;
        return key;
    }

    private static bool IsSep(char c) => c == '_' || c == '.' || c == '-' || c == ' ';

    private static string Replace(string key, string basePreset, string id)
    {
        int i = key.IndexOf(basePreset, StringComparison.OrdinalIgnoreCase);
        string was = key.Substring(i, basePreset.Length);
        // Keeps the casing of the replaced part: "BAR" gives the id in upper case, "bar" gives it
        // in lower case, and mixed case such as "Bar" leaves the id as it is.
        string cased = was == was.ToLowerInvariant() ? id.ToLowerInvariant()
            : was == was.ToUpperInvariant() ? id.ToUpperInvariant() : id;
        return key.Substring(0, i) + cased + key.Substring(i + basePreset.Length);
    }

    /// <summary>
    /// Holds "id|ok", "id|none" and "error" markers. Add returns false for a marker already
    /// present, which suppresses repeat messages.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Logged = new();
}
