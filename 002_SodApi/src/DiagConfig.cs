using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SodApi;

/// <summary>
/// The diagnostics settings, which are written to the config file on the first run. Keys use
/// the same format as mod hotkeys ("Ctrl+Shift+F12", "Alt+F9", "F8", "Num5"). An empty or
/// unknown value turns that hotkey off.
/// </summary>
internal static class DiagConfig
{
    /// <summary>
    /// Every entry lives under this section. Renaming it makes BepInEx stop reading the values
    /// users already saved.
    /// </summary>
    private const string Section = "Diagnostics";

    internal static ConfigEntry<string> ReportKey, OverlayKey;
    internal static ConfigEntry<bool>   OverlayOnLaunch, CopyToDesktop, IncludeModConfigs;
    internal static ConfigEntry<int>    CostLogSeconds, BufferLines, KeepSessionLogs;

    internal static void Bind(ConfigFile cfg)
    {
        // With no config file nothing is bound and the entries stay null. Readers must null-check
        // them: the cost log reads null as 0, which means off.
        if (cfg == null) return;

        // The default is written only when the file has no value. An existing value from the file
        // wins.
        ReportKey = cfg.Bind(
            Section, "BugReportKey", "Ctrl+Shift+F12",
            "Saves a bug report zip to BepInEx/SodApi/reports/ (logs, mod list, patches, errors). " +
            "Same format as mod hotkeys: Ctrl+Shift+F12, Alt+F9, F8, Num5. Empty or None = off.");
        OverlayKey = cfg.Bind(
            Section, "OverlayKey", "Ctrl+Shift+F11",
            "Shows/hides the small developer overlay (FPS, per-mod cost, errors). " +
            "Same format as mod hotkeys. Empty or None = off.");
        OverlayOnLaunch = cfg.Bind(
            Section, "OverlayOnLaunch", false,
            "Show the developer overlay at startup.");
        // The cost log runs only when this value is above zero, so 0 or a negative number turns it
        // off.
        CostLogSeconds = cfg.Bind(
            Section, "CostLogSeconds", 60,
            "In DevMode: every N seconds log one line with the most expensive mods. 0 = off.");
        BufferLines = cfg.Bind(
            Section, "LogBufferLines", 20000,
            "How many recent log lines SOD API keeps in memory for bug reports (1000..200000).");
        KeepSessionLogs = cfg.Bind(
            Section, "KeepSessionLogs", 5,
            "SOD API writes every session's log to BepInEx/SodApi/logs/; this many are kept (survives crashes).");
        CopyToDesktop = cfg.Bind(
            Section, "CopyReportToDesktop", false,
            "Also put a copy of every bug report on the Desktop.");
        IncludeModConfigs = cfg.Bind(
            Section, "IncludeModConfigs", false,
            "Include every mod's .cfg file in bug reports (BepInEx.cfg and SOD API's are always included).");

        // Re-read the hotkeys whenever their settings change.
        ReportCombo  = DiagKey.Parse(ReportKey.Value, "BugReportKey");
        // These parses pass the setting name, so a bad value from the file logs a warning. The
        // field initializers below parse silently and keep working defaults if Bind never runs.
        OverlayCombo = DiagKey.Parse(OverlayKey.Value, "OverlayKey");
        // An edit made at runtime is parsed again with a warning. Bad text turns the key off until
        // it is corrected.
        ReportKey.SettingChanged  += (_, _) => { ReportCombo  = DiagKey.Parse(ReportKey.Value, "BugReportKey"); };
        OverlayKey.SettingChanged += (_, _) => { OverlayCombo = DiagKey.Parse(OverlayKey.Value, "OverlayKey"); };
    }

    /// <summary>BugReportKey, ready to poll; unset if the text is not a key combination.</summary>
    internal static DiagKey ReportCombo  = DiagKey.Parse("Ctrl+Shift+F12", null);
    /// <summary>OverlayKey, ready to poll; unset if the text is not a key combination.</summary>
    internal static DiagKey OverlayCombo = DiagKey.Parse("Ctrl+Shift+F11", null);
}
