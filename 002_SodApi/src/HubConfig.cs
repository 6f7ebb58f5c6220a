/*
 * Binds the two mods-menu switches to a config file and exposes their current values.
 */
using BepInEx.Configuration;

namespace SodApi;

/// <summary>Settings of the mods menu.</summary>
internal static class HubConfig
{
    internal static ConfigEntry<bool> ModsMenu, AutoPages;

    internal static void Bind(ConfigFile cfg)
    {
        // Returns early once bound, so a second call binds nothing again.
        if (cfg == null || ModsMenu != null) return;
        ModsMenu = cfg.Bind("Settings", "ModsMenu", true,
            "Add a Mods entry to the game's Settings menu with a native settings page for every mod. " +
            "Takes effect after returning to the main menu.");
        AutoPages = cfg.Bind("Settings", "AutoPages", true,
            "Also show pages for BepInEx plugins that do not use SOD API, built from their config files.");
    }

    /// <summary>
    /// Both values read as true before Bind runs.
    /// </summary>
    internal static bool Enabled => ModsMenu?.Value ?? true;
    internal static bool Auto => AutoPages?.Value ?? true;
}
