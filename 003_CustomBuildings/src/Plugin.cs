/*
 * Sets up a BepInEx IL2CPP plugin that adds custom buildings and adjusts how the game treats them.
 * At load, Plugin carries over settings saved under the previous plugin id, binds its settings,
 * reads building definitions through ContentLoader and then applies every Harmony patch in the
 * assembly. One set of postfixes re-applies the glass and matt exterior materials after each
 * NewBuilding setup step. The other patch temporarily rigs an AddressPreset so the game's own
 * purpose pick lands on the place a definition reserves for an address, then restores the preset.
 * Places holds the shared lookups: finding presets, matching an address to its reservation, and
 * letting places limited to a base building also appear in its clone.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using CustomBuildings.Shared;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CustomBuildings;

/// <summary>
/// Three postfixes on the building's model, emission and colour setup all run Fix, so the materials
/// end up adjusted whichever of these steps runs last.
/// </summary>
[HarmonyPatch]
internal static class PlacedBuildingFix
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(NewBuilding), nameof(NewBuilding.SetupModel))]
    private static void AfterModel(NewBuilding __instance) { Fix(__instance); }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(NewBuilding), nameof(NewBuilding.SetupEmissionTexture))]
    private static void AfterEmission(NewBuilding __instance) { Fix(__instance); }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(NewBuilding), nameof(NewBuilding.UpdateColourSchemeAndMaterials))]
    private static void AfterColours(NewBuilding __instance) { Fix(__instance); }

    /// <summary>
    /// Acts only on buildings whose preset name ContentLoader recognises, and walks the base model,
    /// then every actual model and every light model.
    /// </summary>
    private static void Fix(NewBuilding b)
    {
        // Searches inactive children too. Renderers named "Glass" get the loader's shared glass
        // material. On other renderers, every material whose name contains "_Exterior" is made
        // matt and handed to MattKeeper.
        void Under(GameObject go)
        {
            if (go == null) return;
            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null) continue;
                if (r.gameObject.name == "Glass")
                {
                    Material g = ExteriorLoader.GlassMaterial();
                    // Assigns and enables only when the material differs, so repeated postfixes on
                    // the same building do not reassign it.
                    if (g != null && r.sharedMaterial != g) { r.sharedMaterial = g; r.enabled = true; }
                    continue;
                }
                foreach (Material m in r.sharedMaterials)
                    if (m != null && m.name.Contains("_Exterior"))
                    {
                        ExteriorLoader.MakeMatt(m);
                        MattKeeper.Track(m);
                    }
            }
        }
        // Any exception is swallowed and appears only in the verbose log, so the game's setup
        // method always finishes normally.
        try
        {
            if (b?.preset == null || !ContentLoader.IsOurBuilding(b.preset.presetName)) return;
            Under(b.buildingModelBase);
            if (b.buildingModelsActual != null) foreach (var g in b.buildingModelsActual) Under(g);
            if (b.buildingModelsLights != null) foreach (var g in b.buildingModelsLights) Under(g);
        }
        catch (System.Exception e) { Plugin.Verbose("matt fix: " + e.Message); }
    }
}

internal static partial class Places
{
    /// <summary>
    /// Adds the clone to the limitToBuildings list of each address preset that already lists the
    /// base, so places allowed only in the base are allowed in the clone too. For example, [base,
    /// X] becomes [base, X, clone]. Presets already holding the clone are skipped, so a repeated
    /// call adds no duplicates.
    /// </summary>
    public static void ShareLimits(BuildingPreset basePreset, BuildingPreset clone)
    {
        try
        {
            var all = Toolbox.Instance?.allAddressPresets;
            if (all == null) return;
            int changed = 0;
            foreach (AddressPreset ap in all)
            {
                var lim = ap?.limitToBuildings;
                if (lim == null || lim.Count == 0) continue;
                bool cloneTheBase = false, alreadyAClone = false;
                foreach (BuildingPreset bp in lim)
                {
                    if (bp == null) continue;
                    // Identity is compared by native Pointer rather than by managed reference,
                    // because IL2CPP wrapper objects for the same game object can differ.
                    if (bp.Pointer == basePreset.Pointer) cloneTheBase = true;
                    if (bp.Pointer == clone.Pointer || bp.presetName == clone.presetName) alreadyAClone = true;
                }
                if (cloneTheBase && !alreadyAClone) { lim.Add(clone); changed++; }
            }
            if (changed > 0)
                Plugin.L.LogInfo($"{clone.presetName}: {changed} kind(s) of place limited to {basePreset.presetName} allowed here too.");
        }
        catch (System.Exception e) { Plugin.L.LogWarning($"{clone.presetName}: couldn't share place limits: {e.Message}"); }
    }

    /// <summary>
    /// Matches either the preset name or the Unity object name, and the first match wins. ToArray
    /// copies the IL2CPP list so that LINQ can run over it. It returns null when the toolbox or its
    /// list does not exist yet.
    /// </summary>
    internal static AddressPreset Find(string name)
    {
        var toolbox = Toolbox.Instance;
        if (toolbox == null) return null;
        var list = toolbox.allAddressPresets;
        if (list == null) return null;
        return list.ToArray().FirstOrDefault(a => a != null && (a.presetName == name || a.name == name));
    }

    /// <summary>
    /// Walks from the address through its floor and building to the building preset. It returns
    /// null unless the building is a custom one whose definition lists reserved places. A
    /// reservation matches on floor name and address index.
    /// </summary>
    internal static ReservedPlace ReservationFor(NewAddress ad, bool log = true)
    {
        var floor = ad?.floor;
        var building = floor?.building;
        var preset = building?.preset;
        if (preset == null || !ContentLoader.IsOurBuilding(preset.presetName)) return null;
        // The definition is the first one whose Id equals the building preset name.
        var def = ContentLoader.Definitions.FirstOrDefault(d => d.Id == preset.presetName);
        if (def?.ReservedPlaces == null || def.ReservedPlaces.Count == 0) return null;
        int index = AddressIndex(ad, out string how);
        ReservedPlace hit = def.ReservedPlaces.FirstOrDefault(
            x => x.Floor == floor.floorName && x.Address == index);
        // The info line is written only for floors that have at least one reservation. An index of
        // zero or below is printed as "?" with the reason text from AddressIndex.
        if (log && def.ReservedPlaces.Any(x => x.Floor == floor.floorName))
            Plugin.L.LogInfo($"[places] {preset.presetName} storey {floor.floor} '{floor.floorName}': " +
                             $"unit {ad.preset?.name} is address {(index > 0 ? index.ToString() : "? (" + how + ")")}" +
                             (hit != null ? $", reserved for {hit.Place}" : ""));
        Plugin.Verbose($"[places] {preset.presetName} storey {floor.floor} '{floor.floorName}': " +
                       $"address {index} ({ad.preset?.name}){(hit != null ? " reserved for " + hit.Place : "")}");
        return hit;
    }

    /// <summary>
    /// Same index without the reason text.
    /// </summary>
    internal static int AddressIndex(NewAddress ad)
    {
        return AddressIndex(ad, out _);
    }
}

/// <summary>
/// Prefix and Postfix share one State object through Harmony's __state. The prefix bends the
/// reserved preset so it wins this one call, and the postfix puts every changed value back.
/// </summary>
[HarmonyPatch(typeof(NewAddress), nameof(NewAddress.AssignPurpose))]
internal static class ReservedPlacePatch
{
    private static void Prefix(NewAddress __instance, out State __state)
    {
        // A null state tells the postfix there is nothing to restore.
        __state = null;
        try
        {
            var hit = Places.ReservationFor(__instance);
            if (hit == null) return;
            AddressPreset preset = Places.Find(hit.Place);
            if (preset == null)
            { // reserved for a place the game doesn't know: let the game pick
                Plugin.L.LogWarning($"[places] '{hit.Place}' (reserved for {hit.Floor} address {hit.Address}) " +
                                    "isn't a place the game knows; the game picks as usual.");
                return;
            }
            // Records the original values before any change. Limit is copied into a new list
            // because the live list is cleared below.
            var state = new State
            {
                Target = preset, Reservation = hit, Score = preset.baseScore, Penalty = preset.baseScoreFrequencyPenalty,
                Floors = preset.minMaxFloors, MaxInstances = preset.maxInstances,
                Limit = preset.limitToBuildings?.ToArray().ToList()
            };
            // The game picks the place by score, so the preset has to win.
            preset.baseScore = 1000000;
            preset.baseScoreFrequencyPenalty = 0;
            // A floor range of -100 to 1000 lets any storey pass the floor check.
            preset.minMaxFloors = new Vector2(-100f, 1000f);
            // A maxInstances of zero or below is left as it is; only a positive cap is raised.
            if (preset.maxInstances > 0) preset.maxInstances = 100000;
            // Emptying the building limit stops this building from being filtered out.
            preset.limitToBuildings?.Clear();
            // And the unit has to be assignable to it: add its layout to the place's compatible list (put back
            // after the pick, so the place's own list stays exactly as the game had it).
            var layout = __instance.preset;
            if (layout != null && preset.compatible != null && !preset.compatible.Contains(layout))
            {
                preset.compatible.Add(layout);
                // Recorded so that the postfix removes only a layout this prefix added.
                state.AddedLayout = true;
            }
            __state = state;
        }
        catch (System.Exception e) { Plugin.L.LogWarning($"[places] {e.Message}"); }
    }

    /// <summary>
    /// Restores the snapshot, then compares the address's chosen preset with the target by Pointer
    /// to log whether the reservation took effect.
    /// </summary>
    private static void Postfix(NewAddress __instance, State __state)
    {
        if (__state == null) return;
        AddressPreset preset = __state.Target;
        try
        {
            preset.baseScore = __state.Score;
            preset.baseScoreFrequencyPenalty = __state.Penalty;
            preset.minMaxFloors = __state.Floors;
            preset.maxInstances = __state.MaxInstances;
            // Limit entries are re-added in their original order to the list the prefix emptied.
            // If the list was null at the prefix, nothing is re-added.
            if (__state.Limit != null && preset.limitToBuildings != null)
                foreach (BuildingPreset bp in __state.Limit) preset.limitToBuildings.Add(bp);
            if (__state.AddedLayout) preset.compatible.Remove(__instance.preset);
            AddressPreset chosen = __instance.addressPreset;
            ReservedPlace hit = __state.Reservation;
            if (chosen != null && chosen.Pointer == preset.Pointer)
                Plugin.L.LogInfo($"[places] {hit.Floor} address {hit.Address} is now {hit.Place}.");
            else
                Plugin.L.LogWarning($"[places] {hit.Floor} address {hit.Address} should be {hit.Place}, but the game made it " +
                                    $"{chosen?.presetName ?? "nothing"}.");
        }
        catch (System.Exception e) { Plugin.L.LogWarning($"[places] {e.Message}"); }
    }

    /// <summary>
    /// Snapshot of the target preset's tuned fields, plus the reservation being applied.
    /// </summary>
    private sealed class State
    {
        public AddressPreset Target; public int Score, Penalty, MaxInstances;
        public Vector2 Floors;
        public List<BuildingPreset> Limit;
        public bool AddedLayout;
        public ReservedPlace Reservation;
    }
}

[BepInPlugin("Alteno.sod.custombuildings", "CustomBuildings", "1.1.0")]
public class Plugin : BasePlugin
{
    public const string Guid = "Alteno.sod.custombuildings";
    /// <summary>
    /// Used only to locate the settings file saved under the previous id.
    /// </summary>
    private const string OldGuid = "synolin.sod.custombuildings";
    public const string Name = "CustomBuildings";
    public const string Version = "1.1.0";
    internal static ManualLogSource L;
    internal static string ModDir;

    internal static ConfigEntry<bool> ExportOnStart;
    internal static ConfigEntry<bool> VerboseLogging;
    internal static ConfigEntry<bool> ExportModels;
    internal static ConfigEntry<int> ModelTextureMaxSize;
    internal static ConfigEntry<int> ExteriorTextureMaxSize;
    internal static ConfigEntry<bool> ExteriorWindowLights;
    internal static ConfigEntry<string> ExteriorWindowMethod;
    internal static ConfigEntry<float> ExteriorShine;
    internal static ConfigEntry<float> ExteriorGlow;
    internal static ConfigEntry<bool> EdgeReport;
    internal static ConfigEntry<bool> CityEditorEnable;

    /// <summary>
    /// Runs in this order: migrate settings, bind entries, read definitions, patch. The migration
    /// comes before Bind so that the bound entries read the carried-over values. Patching comes
    /// last, so the definitions are read before any patched method can ask ContentLoader about a
    /// building.
    /// </summary>
    public override void Load()
    {
        L = Log;
        // Beside the plugin dll.
        ModDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        // Falls back to the plugin folder plus Name when the assembly location is empty.
        if (string.IsNullOrEmpty(ModDir))
            ModDir = Path.Combine(BepInEx.Paths.PluginPath, Name);

        try
        { // Settings saved under the old name (Config\synolin.sod.custombuildings.cfg) carry over once.
            string oldCfg = Path.Combine(BepInEx.Paths.ConfigPath, OldGuid + ".cfg");
            string newCfg = Path.Combine(BepInEx.Paths.ConfigPath, Guid + ".cfg");
            // When a non-empty new file already exists, it is kept and the old one is only
            // renamed.
            if (File.Exists(oldCfg) && !string.Equals(oldCfg, newCfg, System.StringComparison.OrdinalIgnoreCase))
            {
                // Copies only when the new file is missing or zero bytes, then reloads the config
                // so the copied values are used.
                if (!File.Exists(newCfg) || new FileInfo(newCfg).Length == 0)
                {
                    File.Copy(oldCfg, newCfg, true);
                    Config.Reload();
                    Log.LogInfo($"Settings carried over from {OldGuid}.cfg");
                }
                // The rename to ".old" happens whether or not a copy was made, so the carry-over
                // runs only once. An existing ".old" is overwritten.
                File.Move(oldCfg, oldCfg + ".old", true);
            }
        }
        catch (System.Exception e) { Log.LogWarning("Couldn't carry over the old settings: " + e.Message); }

        ExportOnStart = Config.Bind("Export", "ExportOnStart", true,
            "Write every vanilla floor plan and a catalog of buildings/presets to the Export folder when the game loads. " +
            "The editor reads these. Turn off once exported to save a little load time.");
        VerboseLogging = Config.Bind("Debug", "VerboseLogging", false, "Log every floor and building as it is registered.");
        ExportModels = Config.Bind("Export", "ExportModels", true,
            "Also export each game building's 3D model and textures (Export/models) for the editor's 3D preview. " +
            "Done once per game version; delete Export/models to export again.");
        ModelTextureMaxSize = Config.Bind("Export", "ModelTextureMaxSize", 1024,
            "Largest texture size (pixels) written for exported models. Smaller = less disk space.");
        ExteriorTextureMaxSize = Config.Bind("Exterior", "ExteriorTextureMaxSize", 1024,
            "Custom exteriors' textures are shrunk (halved) until they are at most this wide, like the game's own buildings. " +
            "Bigger looks sharper but loads slower. 0 = never shrink.");
        ExteriorWindowLights = Config.Bind("Exterior", "ExteriorWindowLights", true,
            "Let the game work out the windows of custom exteriors from their window map (for lights at night). " +
            "Turn off if loading hangs on a custom building; its windows then won't light up.");
        // AcceptableValueList restricts the value to "Fast" or "Game".
        ExteriorWindowMethod = Config.Bind("Exterior", "ExteriorWindowMethod", "Fast",
            new BepInEx.Configuration.ConfigDescription(
                "How custom exteriors' windows are found in their window map. Fast = the plugin's own copy of the game's method " +
                "(milliseconds, gives the same result). Game = the game's own routine (can take minutes; its result is cached in " +
                "BepInEx\\cache\\CustomBuildings).",
                new BepInEx.Configuration.AcceptableValueList<string>("Fast", "Game")));
        ExteriorGlow = Config.Bind("Exterior", "ExteriorGlowAmount", 0f,
            "Glow of custom exteriors (lit windows, neon) compared to the game's buildings. 0 = off (default: with glow on, the whole building glows). 1 = the same strength as the game's buildings.");
        ExteriorShine = Config.Bind("Exterior", "ExteriorShine", 0f,
            "How shiny custom exteriors are, 0 (matt) to 1 (mirror). The base building's own setting made them look white-hot.");
        EdgeReport = Config.Bind("Debug", "EdgeReport", false,
            "Write an [edge] report about the city's edge and the sea to the log when a city loads, and let Ctrl+Shift+9 log the heights where you stand (for building a pier). Turn off when not needed.");
        CityEditorEnable = Config.Bind("CityEditor", "Enable", true,
            "Ctrl+Shift+E in the main menu opens the game's own hidden city editor: generate a city, then move, swap, turn and rename buildings, change their type (your custom buildings too) and rename streets, then Finalize. It's an unfinished game feature, so keep a backup of your cities.");

        // Makes sure the Buildings folder exists before ContentLoader reads from the mod
        // directory.
        Directory.CreateDirectory(Path.Combine(ModDir, "Buildings"));
        ContentLoader.ReadFiles();

        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        L.LogInfo($"{Name} {Version} loaded from {ModDir}");
    }

    /// <summary>
    /// The null check lets it be called before Load has bound the setting; until then it logs
    /// nothing.
    /// </summary>
    internal static void Verbose(string msg) { if (VerboseLogging != null && VerboseLogging.Value) L.LogInfo(msg); }
}
