using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;

namespace SodApi;

public static partial class Sod
{
    /// <summary>Settings facades: the shared settings hub and read access to other mods'
    /// settings.</summary>
    public static class Settings
    {
        /// <summary>True if the shared settings hub is reachable (main thread only).</summary>
        public static bool IsHubAvailable => MainThreadQueue.IsMain && SettingsHub.IsAvailable;

        /// <summary>Open the shared settings hub (main thread only).</summary>
        public static bool OpenHub() => MainThreadQueue.IsMain && SettingsHub.OpenHub();

        /// <summary>Open the hub on a mod's page (main thread only).</summary>
        public static bool Open(ModContext mod) => MainThreadQueue.IsMain && SettingsHub.Open(mod);

        /// <summary>Open the hub on a page by id (main thread only).</summary>
        public static bool Open(string guid) => MainThreadQueue.IsMain && SettingsHub.Open(guid);

        // --------------------------------------------------------------- hotkey conflicts

        /// <summary>Combinations more than one mod claims.</summary>
        public static IReadOnlyList<HotkeyConflict> HotkeyConflicts => HotkeyService.Conflicts;

        /// <summary>Another mod's setting, or null if the mod or key is unknown.</summary>
        public static Setting? Find(string modId, string key) =>
            ModRegistry.Find(modId) is { } mod && mod.TryGetFacet<ModSettings>(out ModSettings? s) ? s!.Find(key) : null;
    }
}
