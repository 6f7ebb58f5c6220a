using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;

namespace SodApi;

/// <summary>
/// Fires when the game's language changed, once per switch and on the game's
/// main thread.
/// </summary>
public sealed class LanguageChangedArgs : SodEventArgs
{
    internal LanguageChangedArgs()
    {
    }

    /// <summary>The language the game switched to.</summary>
    public string Language { get; internal set; }

    /// <summary>The language in effect before the switch.</summary>
    public string Previous { get; internal set; }
}

/// <summary>
/// Text the mods know, written into the game's own string table.
///
/// Each registered text is resolved for the current language and put into
/// `Strings.stringTable`, and into the English table when the language is
/// another one. A hook on `Strings.LoadTextFiles` puts them back after the game
/// rebuilds its tables, and a sentinel key read by `Poll` catches a table that
/// was replaced without it.
///
/// _Languages_: the language is the one the text files were loaded in
/// (`Strings.loadedLanguage`), else the game's setting.
/// </summary>
internal static class TextRegistry
{
    internal const string KitDictionary = "sodapi";
    /// <summary>
    /// Written after all entries on each injection. If it is missing from the active table, the
    /// table was rebuilt without our hook.
    /// </summary>
    private const string SentinelKey = "sodapi.sentinel";

    internal static readonly string[] BuiltInLanguages =
    {
        "English", "Russian", "German", "French", "Spanish", "Japanese",
        "ChineseSimplified", "ChineseTraditional", "BrazilianPortuguese",
    };

    /// <summary>
    /// Keyed by the normalized (dictionary, key) pair. A later Add for the same pair replaces the
    /// earlier one. For example, ("UI.Popups", " Sodapi_Popup_b0 ") and ("ui.popups",
    /// "sodapi_popup_b0") are the same entry.
    /// </summary>
    private static readonly Dictionary<(string, string), Entry> _entries = new();
    private static readonly object _lock = new();

    /// <summary>
    /// Set from any thread and cleared only on the main thread by InjectAll.
    /// </summary>
    private static volatile bool _dirty;
    private static bool _hookTried;
    private static HookHandle _hook;
    /// <summary>
    /// Written only on the main thread. Other threads read it through Language and IsLoaded and
    /// never touch the game's state.
    /// </summary>
    private static volatile string _language;
    private static string _lastLanguage;
    // The languages read from the game's language config.
    private static string[] _languages;
    private static int _nextCheck;
    /// <summary>The switch `RefreshLanguage` has found and `Poll` has not yet raised.</summary>
    private static (string Previous, string Current)? _pendingSwitch;

    /// <summary>Raised once per language switch, before `LanguageChanged`, so anything that renders game text can rebuild against the new language.</summary>
    internal static event Action LanguageSwitched;

    /// <summary>
    /// The language the game resolves text against. Off the main thread this
    /// is what the last main-thread read saw, or English before there was one.
    /// </summary>
    internal static string Language => _language ?? (MainThreadQueue.IsMain ? LocalizedText.CurrentLanguage : "English");

    /// <summary>The languages the game has text for: from its language config once that was read, else the built-in list.</summary>
    internal static IReadOnlyList<string> Languages => _languages ?? BuiltInLanguages;

    /// <summary>
    /// Whether the game's text files are loaded. Off the main thread this is
    /// whether a language has been read on it.
    /// </summary>
    internal static bool IsLoaded
    {
        get
        {
            // Off the main thread the game's statics are not read at all.
            if (!MainThreadQueue.IsMain) return _language != null;
            try
            {
                return Strings.textFilesLoaded && Strings.stringTable != null;
            }
            catch { return false; }
        }
    }

    internal static bool IsEnglish(string lang) =>
        lang == null || string.Equals(lang, "English", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null or whitespace gives null, and callers treat that as "reject".
    /// </summary>
    internal static string Norm(string s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim().ToLowerInvariant();

    // A mod may register before the game's text has loaded; the entry is then
    // written once it has. Registering also hooks, on the main thread.
    internal static void Add(ModContext mod, string dictionary, string key, LocalizedText text)
    {
        string d = Norm(dictionary), k = Norm(key);
        if (d == null || k == null) return;
        var entry = new Entry { Dict = d, Key = k, Text = text ?? new LocalizedText(""), Owner = mod ?? Kit.Self };

        lock (_lock) _entries[(d, k)] = entry;
        if (MainThreadQueue.IsMain) TryHook();

        // Written into the game's table at once when it is loaded; otherwise
        // the next `Poll` or load does it.
        if (MainThreadQueue.IsMain && IsLoaded)
        {
            // A failed write marks the registry dirty so the next Poll retries every entry.
            try { Inject(entry, Language); }
            catch { _dirty = true; }
        }
        else _dirty = true;
    }

    /// <summary>Removes a text from the registry. A string already written into the game's table stays there.</summary>
    internal static void Remove(string dictionary, string key)
    {
        string d = Norm(dictionary), k = Norm(key);
        if (d == null || k == null) return;
        lock (_lock) _entries.Remove((d, k));
    }

    internal static bool TryGetEntry(string d, string k, out LocalizedText text)
    {
        lock (_lock)
            if (_entries.TryGetValue((d, k), out var e)) { text = e.Text; return true; }
        text = null;
        return false;
    }

    // On the main thread the game's table is asked first, then the registry.
    internal static string Get(string dictionary, string key, string fallback)
    {
        string d = Norm(dictionary), k = Norm(key);
        if (d == null || k == null) return fallback ?? key ?? "";
        // The game's table is asked first, so a line the game already holds wins. Off the main
        // thread only the registry is consulted.
        if (MainThreadQueue.IsMain && TryTable(d, k, out var s)) return s;
        if (TryGetEntry(d, k, out var e)) return e.Resolve(Language);
        // An unknown key with no fallback returns the key as passed, not the normalized form.
        return fallback ?? key;
    }

    /// <summary>Whether a key has a line: one of our own registrations, or the game's table (main thread).</summary>
    internal static bool Has(string dictionary, string key)
    {
        string d = Norm(dictionary), k = Norm(key);
        if (d == null || k == null) return false;
        if (TryGetEntry(d, k, out _)) return true;
        return MainThreadQueue.IsMain && TryTable(d, k, out _);
    }

    private static bool TryTable(string d, string k, out string text)
    {
        text = null;
        try
        {
            // The active table first, then the English one.
            if (TryRead(Strings.stringTable, d, k, out text)) return true;
            // The English table is only a fallback when the current language is another one.
            if (!IsEnglish(Language) && TryRead(Strings.stringTableENG, d, k, out text)) return true;
        }
        catch { }
        return false;
    }

    private static bool TryRead(Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString>> table, string d, string k, out string text)
    {
        text = null;
        if (table == null) return false;
        if (!table.TryGetValue(d, out var inner) || inner == null) return false;
        if (!inner.TryGetValue(k, out var entry) || entry == null) return false;
        string s = entry.displayStr;
        // An empty line counts as missing, so lookups fall through to the English table or the
        // fallback.
        if (string.IsNullOrEmpty(s)) return false;
        text = s;
        return true;
    }

    /// <summary>Installs the hook on the game's text loading.</summary>
    internal static void EnsureHook() => TryHook();

    private static void TryHook()
    {
        if (_hookTried) return;
        _hookTried = true;
        try
        {
            _hook = SharedHooks.Add(Sod.Reflect.Method(typeof(Strings), "LoadTextFiles"),
                Kit.Self, "Text.Reinject", OnLoadTextFiles, false);
            if (!_hook.IsInstalled)
                Kit.Log?.LogWarning($"Text: Strings.LoadTextFiles not hooked ({_hook.Outcome} {_hook.Detail}); mod texts are re-added by polling instead.");
        }
        catch (Exception e)
        {
            Kit.Log?.LogWarning($"Text: hook failed: {Guard.Unwrap(e).Message}");
        }
    }

    // The game rebuilt its tables, so the texts go back in.
    private static void OnLoadTextFiles(HookArgs a)
    {
        // Off the main thread nothing is written. The next Poll does the work.
        if (!a.IsMainThread) { _dirty = true; return; }
        RefreshLanguage();
        InjectAll();
    }

    /// <summary>
    /// Called by the kit's frame pump: raises a pending language switch,
    /// re-injects when dirty, and every so many frames checks that the
    /// sentinel is still in the game's table.
    /// </summary>
    internal static void Poll()
    {
        // A pending switch is raised first, even when the text files are not loaded.
        if (_pendingSwitch != null) RaiseSwitch();

        int now = KitRunner.Frame;
        bool checkDue = now >= _nextCheck;
        if (!_dirty && !checkDue) return;

        // Checked more often until a language has been read.
        if (checkDue) _nextCheck = now + (_language == null ? 15 : 90);
        // The dirty flag is left set, so the write happens on the first frame the text is loaded.
        if (!IsLoaded) return;

        RefreshLanguage();
        int count;
        lock (_lock) count = _entries.Count;
        // Nothing registered, so nothing to inject.
        if (count == 0) { _dirty = false; return; }

        if (!_hookTried) TryHook();

        // A missing sentinel means the table was replaced under us.
        if (_dirty || !SentinelPresent()) InjectAll();
    }

    private static void RaiseSwitch()
    {
        var (previous, current) = _pendingSwitch.Value;
        // Cleared before the handlers run, so a handler that throws does not make the switch fire
        // again.
        _pendingSwitch = null;

        // A failure here is logged and LanguageChanged is still raised.
        try { LanguageSwitched?.Invoke(); }
        catch (Exception e) { Kit.Log?.LogWarning($"Text: relabel failed: {Guard.Unwrap(e).Message}"); }
        Sod.Text.LanguageChangedEvent.Raise(
            new LanguageChangedArgs { Previous = previous, Language = current }.Stamp(Origin.Local, PlayerRef.Local, true));
    }

    private static bool SentinelPresent()
    {
        try { return TryRead(Strings.stringTable, KitDictionary, SentinelKey, out _); } catch { return false; }
    }

    // Reads the current language and records a switch for `Poll` to raise.
    private static void RefreshLanguage()
    {
        string lang = null;
        try
        {
            // The language the text files were loaded in.
            lang = Strings.loadedLanguage?.languageCode;
        }
        catch { }
        if (string.IsNullOrEmpty(lang))
        {
            // Else the game's own setting.
            try { lang = Game.Instance?.language; }
            catch { }
        }

        if (string.IsNullOrEmpty(lang)) return;

        _language = lang;
        if (_languages == null) LoadLanguageList();
        // The first language read only sets the baseline and raises no switch.
        if (_lastLanguage == null) { _lastLanguage = lang; return; }
        if (string.Equals(_lastLanguage, lang, StringComparison.OrdinalIgnoreCase)) return;

        string previous = _lastLanguage;
        _lastLanguage = lang;
        Kit.Log?.LogInfo($"Text: language changed {previous} -> {lang}");
        // The language config is read again on every switch.
        _languages = null;
        LoadLanguageList();
        _pendingSwitch = (previous, lang);
    }

    // The language codes of the game's language config, in its order and
    // without duplicates.
    private static void LoadLanguageList()
    {
        try
        {
            var loader = LanguageConfigLoader.Instance;
            var inputs = loader != null ? loader.fileInputConfig : null;
            // With an empty or missing config, _languages stays null. Languages then falls back to
            // the built-in list, and the next refresh tries again.
            if (inputs == null || inputs.Count == 0) return;

            var list = new List<string>();
            for (int i = 0; i < inputs.Count; i++)
            {
                string code = inputs[i]?.languageCode;
                if (!string.IsNullOrEmpty(code) && !list.Contains(code)) list.Add(code);
            }
            if (list.Count > 0) _languages = list.ToArray();
        }
        catch { }
    }

    private static void InjectAll()
    {
        Entry[] snapshot;
        lock (_lock) snapshot = _entries.Values.ToArray();
        // An Inject that finds no active table sets the flag again, so the pass is repeated later.
        _dirty = false;
        if (snapshot.Length == 0) return;

        string lang = Language;
        int failures = 0;
        foreach (var e in snapshot)
        {
            try { Inject(e, lang); }
            catch (Exception x) { if (failures++ == 0) Kit.Log?.LogWarning($"Text: could not add '{e.Dict}/{e.Key}': {Guard.Unwrap(x).Message}"); }
        }
        // After the entries, so a sentinel that is present means they are too.
        try { Put(Strings.stringTable, KitDictionary, SentinelKey, "1"); } catch { }
    }

    /// <summary>Writes one entry into the game's active table, and into the English one when the language is another.</summary>
    private static void Inject(Entry e, string lang)
    {
        // Between loads there is no active table; the write is redone later.
        var table = Strings.stringTable;
        if (table == null) { _dirty = true; return; }

        string text;
        try { text = e.Text.Resolve(lang); }
        catch { text = e.Text.English; }
        Put(table, e.Dict, e.Key, text);
        // The English table gets the English form, so game lookups that fall back to English still
        // find the entry.
        if (!IsEnglish(lang))
        {
            var english = Strings.stringTableENG;
            if (english != null)
            {
                string englishText;
                try { englishText = e.Text.Resolve("English"); }
                catch { englishText = e.Text.English; }
                Put(english, e.Dict, e.Key, englishText);
            }
        }
    }

    // Writes straight into the game's table, creating the dictionary when it
    // is missing.
    private static void Put(Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString>> table, string d, string k, string text)
    {
        if (table == null) return;

        if (!table.TryGetValue(d, out var inner) || inner == null)
        {
            inner = new Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString>();
            table[d] = inner;
        }
        // Both the display text and the alternate text carry the same string, whichever of the two
        // the game reads.
        inner[k] = new Strings.DisplayString { displayStr = text ?? "", alternateStr = text ?? "" };
    }

    private sealed class Entry
    {
        public string Dict, Key;
        public LocalizedText Text;
        public ModContext Owner;
    }
}
