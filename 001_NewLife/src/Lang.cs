using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using HarmonyLib;
using UnityEngine;
using SodApi;

namespace NewLife;

/// <summary>
/// The mod's own screen texts. Every string in the mod's code is the
/// English original, used where no translation is installed. A translation
/// is one JSON file per language: in a translations folder next to the
/// plugin, or inside it as an embedded resource named
/// translations.&lt;language&gt;.json – both keyed by the original text:
/// { "Original English text": "texto traducido" }. Lines starting with // are comments.
/// </summary>
internal static class Lang
{
    private static Dictionary<string, string> _map;
    private static string _loaded;

    internal static string Current
    {
        // A failure or an empty value from the game falls back to English, which turns lookups
        // off.
        get { try { var l = SodApi.Sod.Text.Language; return string.IsNullOrEmpty(l) ? "English" : l; }
              catch { return "English"; } }
    }

    private static Dictionary<string, string> Map()
    {
        var lang = Current;
        // The map is rebuilt only when the language changes. A failed or empty load is cached as
        // well, so files aren't reread on every call.
        if (_loaded == lang) return _map;
        _loaded = lang;
        _map = null;
        if (lang == "English") return null;          // the source language
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // Shipped inside the plugin first, then a loose file –
            // files win, so a translation can be fixed without rebuilding.
            var asm = typeof(Lang).Assembly;
            foreach (var name in asm.GetManifestResourceNames())
                if (name.EndsWith(".translations." + lang + ".json", StringComparison.OrdinalIgnoreCase))
                {
                    using var s = asm.GetManifestResourceStream(name);
                    using var r = new StreamReader(s);
                    Merge(map, r.ReadToEnd());
                }
            var loose = Path.Combine(Path.GetDirectoryName(asm.Location) ?? ".", "translations", lang + ".json");
            // The loose file is merged last, so its entries overwrite shipped ones with the same
            // key.
            if (File.Exists(loose)) Merge(map, File.ReadAllText(loose));
            Plugin.LogInfo($"Translations: {lang} – {map.Count} texts");
        }
        catch (Exception e) { Plugin.LogInfo($"Translations: {lang} couldn't be read – {e.Message}"); }
        // An empty map is kept as null, so T and F skip the lookup entirely.
        _map = map.Count > 0 ? map : null;
        return _map;
    }

    private static void Merge(Dictionary<string, string> map, string json)
    {
        using var doc = JsonDocument.Parse(json,
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        foreach (var p in doc.RootElement.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(p.Value.GetString()))
                map[p.Name] = p.Value.GetString();
    }

    /// <summary>Fixed text, translated where a translation has it.</summary>
    internal static string T(string english)
        => string.IsNullOrEmpty(english) ? english
           : (Map() is { } m && m.TryGetValue(english, out var tr) ? tr : english);

    /// <summary>A $"" line, translated by its pattern, so a translation can
    /// put the holes in its own order. A pattern that doesn't fit the
    /// arguments falls back to English.</summary>
    internal static string F(FormattableString text)
    {
        if (text == null) return null;
        var m = Map();
        // The key is the raw format, e.g. $"{name} paid {sum}" looks up "{0} paid {1}", and the
        // translation may read "{1} … {0}".
        if (m != null && m.TryGetValue(text.Format, out var tr))
        {
            // A translation naming a hole the arguments lack throws FormatException, and the
            // English is used.
            try { return string.Format(tr, text.GetArguments()); }
            catch (FormatException) { }
        }
        return text.ToString();
    }

    /// <summary>Fixed text that is looked up again each time it is read.</summary>
    internal static SodApi.LocalizedText TL(string english) => new(() => T(english));

    /// <summary>Formatted text that is looked up again each time it is read.</summary>
    internal static SodApi.LocalizedText FL(FormattableString text) => new(() => F(text));
}
