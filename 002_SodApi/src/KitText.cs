/*
 * Holds the text of the mods settings pages. Pretty turns config keys and section names into
 * readable labels, and the rest are fixed labels with their translations.
 */
using System;
using System.Text;

namespace SodApi;

/// <summary>Strings of the mods settings pages.</summary>
internal static class KitText
{
    /// <summary>
    /// Splits a key into words at underscores, hyphens and case boundaries, capitalizing only the
    /// first letter. NudgeSensitivity gives Nudge sensitivity, max_speed gives Max speed, and
    /// useXPBoost gives Use XP boost.
    /// </summary>
    internal static string Pretty(string key)
    {
        if (string.IsNullOrEmpty(key)) return "";
        var sb = new StringBuilder(key.Length + 8);
        for (int i = 0; i < key.Length; i++)
        {
            char c = key[i];
            // Each separator becomes one space; a run of separators or a leading one adds nothing
            // more, so __foo gives Foo.
            if (c == '_' || c == '-') { if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' '); continue; }
            // A boundary, a capital letter after a lowercase one,
            // the first letter of a word in an acronym, JSONSettings, NudgeSensitivity.
            if (i > 0 && char.IsUpper(c) && (char.IsLower(key[i - 1]) ||
                (i + 1 < key.Length && char.IsLower(key[i + 1]) && char.IsUpper(key[i - 1]))))
            {
                if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
                // A boundary capital followed by another capital starts an acronym and keeps its
                // case. Otherwise it is lowered, so the S in JSONSettings gives JSON settings.
                bool keep = i + 1 < key.Length && char.IsUpper(key[i + 1]);
                sb.Append(keep ? c : char.ToLowerInvariant(c));
                continue;
            }
            // Only the very first appended character is upper-cased, so lowercase keys still start
            // with a capital.
            sb.Append(sb.Length == 0 ? char.ToUpperInvariant(c) : c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Only this label carries translations beyond Russian.
    /// </summary>
    internal static readonly LocalizedText Mods = new("Mods",
        ("Russian", "Моды"), ("German", "Mods"), ("French", "Mods"), ("Spanish", "Mods"),
        ("BrazilianPortuguese", "Mods"), ("Japanese", "MOD"), ("ChineseSimplified", "模组"), ("ChineseTraditional", "模組"));
    internal static readonly LocalizedText ModsTip = new("Settings and hotkeys of installed mods.",
        ("Russian", "Настройки и горячие клавиши установленных модов."));
    internal static readonly LocalizedText SodApiMods = new("Mods", ("Russian", "Моды"));
    internal static readonly LocalizedText OtherPlugins = new("Other BepInEx plugins", ("Russian", "Другие плагины BepInEx"));
    internal static readonly LocalizedText NoMods = new("No installed mod has settings.",
        ("Russian", "Ни у одного мода нет настроек."));
    internal static readonly LocalizedText Hotkeys = new("Hotkeys", ("Russian", "Горячие клавиши"));
    internal static readonly LocalizedText Default = new("Default", ("Russian", "По умолчанию"));
    internal static readonly LocalizedText Edit = new("Edit", ("Russian", "Изменить"));
    internal static readonly LocalizedText None = new("None", ("Russian", "Нет"));
    internal static readonly LocalizedText On = new("On", ("Russian", "Вкл"));
    internal static readonly LocalizedText Off = new("Off", ("Russian", "Выкл"));
    internal static readonly LocalizedText PressKey = new("Press a key… (Esc: cancel, Backspace: clear)",
        ("Russian", "Нажмите клавишу… (Esc: отмена, Backspace: очистить)"));
    internal static readonly LocalizedText Host = new("(host)", ("Russian", "(хост)"));
    internal static readonly LocalizedText HostTip = new("Set by the host for everyone in this co-op session.",
        ("Russian", "Значение задаёт хост для всех игроков этой сессии."));
    internal static readonly LocalizedText ReadOnlyTip = new("Read-only.", ("Russian", "Только для чтения."));
    internal static readonly LocalizedText Conflicts = new("Hotkey conflicts:", ("Russian", "Конфликты горячих клавиш:"));
    internal static readonly LocalizedText ConflictWith = new("Also bound by:", ("Russian", "Эти же клавиши у:"));
    internal static readonly LocalizedText Settings = new("Settings", ("Russian", "Настройки"));
    internal static readonly LocalizedText OpenModSettings = new("Open this mod's settings.",
        ("Russian", "Открыть настройки мода."));
    internal static readonly LocalizedText AutoPageTip = new("Settings from the plugin's config file.",
        ("Russian", "Настройки из конфиг-файла плагина."));
}
