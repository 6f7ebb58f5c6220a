using System;
using System.Collections.Generic;

namespace SodApi;

// ---------------------------------------------------------------------------
// Text that resolves when it is shown, not when it is built.
//
// A 'string' argument converts IMPLICITLY to this, so code that passes plain strings
// keeps compiling.
// ---------------------------------------------------------------------------
public sealed class LocalizedText
{
    private readonly Func<string>? _dynamic;
    /// <summary>
    /// Language keys ignore case, so "english" and "English" share one entry.
    /// </summary>
    private readonly Dictionary<string, string> _byLanguage = new(StringComparer.OrdinalIgnoreCase);

    public LocalizedText(string english, params (string language, string text)[] translations)
    {
        English = english ?? "";
        // An empty language or a null text is skipped; a later duplicate language overwrites an
        // earlier one.
        if (translations != null) foreach (var (lang, text) in translations)
            if (!string.IsNullOrEmpty(lang) && text != null) _byLanguage[lang] = text;
    }

    // Re-evaluated on every resolve. Keep it cheap and side-effect free.
    public LocalizedText(Func<string> dynamic)
    {
        _dynamic = dynamic;
        English = "";
    }

    // Always filled for fixed text; empty for dynamic text.
    public string English { get; }

    public LocalizedText With(string language, string text)
    {
        // Mutates this instance and returns it, so everyone holding the same instance sees the new
        // text.
        if (!string.IsNullOrEmpty(language) && text != null) _byLanguage[language] = text;
        return this;
    }

    public string Resolve() => Resolve(CurrentLanguage);

    public string Resolve(string language)
    {
        if (_dynamic != null)
        {
            // Dynamic text ignores the language. A throwing or null-returning delegate resolves to
            // "" and never propagates.
            try { return _dynamic() ?? ""; } catch { return ""; }
        }
        // A missing language falls back to the English text, never to another translation.
        if (language != null && _byLanguage.TryGetValue(language, out var t)) return t;
        return English;
    }

    internal IEnumerable<KeyValuePair<string, string>> Translations => _byLanguage;
    internal bool IsDynamic => _dynamic != null;
    public bool HasTranslation(string language) => language != null && _byLanguage.ContainsKey(language);

    public override string ToString() => Resolve();

    /// <summary>
    /// A null string converts to null, not to empty text.
    /// </summary>
    public static implicit operator LocalizedText?(string? english) => english == null ? null : new LocalizedText(english);

    // The game's own language setting, read live on every call because the player can change it without a restart.
    // Falls back to "English" while 'Game.Instance' is unavailable or has no language.
    public static string CurrentLanguage
    {
        // Any exception while reading the setting also gives "English".
        get { try { var g = Game.Instance; var l = g != null ? g.language : null; return string.IsNullOrEmpty(l) ? "English" : l; } catch { return "English"; } }
    }
}
