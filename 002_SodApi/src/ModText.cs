/*
 * Loads a mod's translated strings and answers lookups by key. On first use, LoadAll reads
 * embedded ".lang.<language>.json" resources and then the JSON files in Folder, flattening each
 * into a per-language key table. Texts added from code through Add sit beside these tables.
 * Lookups go through Resolve and ResolveExact, which try the requested language, then English,
 * then the code text. GameKey registers a key with the game's text tables under a derived name,
 * and Add and Reload register those keys again so the game sees changes; _lock guards the loaded
 * tables, the code texts and the game-key map.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace SodApi;

public sealed class ModText
{
    private readonly ModContext _mod;
    /// <summary>
    /// Language name mapped to (flattened key mapped to text). Null until Files first loads it, and
    /// replaced whole by Reload.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>>? _files;
    private readonly object _lock = new();
    /// <summary>
    /// Texts supplied through Add, keyed case-insensitively. They are consulted after the language
    /// files.
    /// </summary>
    private readonly Dictionary<string, LocalizedText> _code = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys passed to GameKey, each mapped to "table|gameName" so that Add and Reload can register
    /// them again.
    /// </summary>
    private readonly Dictionary<string, string> _gameKeys = new(System.StringComparer.OrdinalIgnoreCase);

    internal ModText(ModContext mod)
    {
        _mod = mod;
    }

    public string Language => TextRegistry.Language;

    /// <summary>
    /// When the mod's directory is the plugin root itself, every loose mod there would read one
    /// shared "lang" folder, so a subfolder named after the mod id is used instead. Otherwise the
    /// folder is "lang" beside the mod. Any failure while comparing the paths counts as not shared.
    /// </summary>
    public string Folder
    {
        get
        {
            string dir = _mod.PluginDir ?? string.Empty;
            bool shared;
            try
            {
                var plugins = BepInEx.Paths.PluginPath;
                shared = string.Equals(
                    Path.GetFullPath(dir).TrimEnd('\\', '/'),
                    Path.GetFullPath(plugins).TrimEnd('\\', '/'),
                    System.StringComparison.OrdinalIgnoreCase);
            }
            catch { shared = false; }
            return shared
                ? Path.Combine(dir, ModContext.SafeFileName(_mod.Id), "lang")
                : Path.Combine(dir, "lang");
        }
    }

    /// <summary>
    /// Only languages that have a loaded file or resource are listed, not those known only from
    /// code texts.
    /// </summary>
    public IReadOnlyList<string> Languages
    {
        get
        {
            Dictionary<string, Dictionary<string, string>> files = Files;
            lock (_lock) return new List<string>(files.Keys);
        }
    }

    public string this[string key] => Get(key);

    /// <summary>
    /// An empty key yields the fallback or an empty string. A key found nowhere yields the
    /// fallback, or else the key itself, so a missing text shows on screen as its key.
    /// </summary>
    public string Get(string key, string? fallback = null)
    {
        if (string.IsNullOrEmpty(key))
        {
            return fallback ?? string.Empty;
        }
        return Resolve(key, Language) ?? fallback ?? key;
    }

    public string Format(string key, params object?[] args)
    {
        return SafeFormat(Get(key), args, key);
    }

    /// <summary>
    /// Builds a multi-language text with the English entry (or the key) as its base, then adds
    /// every other known language that has its own exact entry, each formatted with the same args.
    /// Languages without an entry are left off, so the base stands in for them.
    /// </summary>
    public LocalizedText Localized(string key, params object?[] args)
    {
        if (string.IsNullOrEmpty(key))
        {
            return new LocalizedText(string.Empty);
        }

        bool addArgs = args is { Length: > 0 };
        string english = Resolve(key, "English") ?? key;
        var text = new LocalizedText(addArgs ? SafeFormat(english, args!, key) : english);
        foreach (string lang in AllLanguages())
        {
            if (TextRegistry.IsEnglish(lang))
            {
                continue;
            }
            string? forLang = ResolveExact(key, lang);
            if (forLang != null)
            {
                text.With(lang, addArgs ? SafeFormat(forLang, args!, key) : forLang);
            }
        }
        return text;
    }

    /// <summary>
    /// Passing null removes the code text. If the key was earlier given to GameKey, the stored
    /// "table|name" is split at the first '|' (so the table part must not contain one), and the
    /// game entry is registered again outside the lock with the new text.
    /// </summary>
    public void Add(string key, LocalizedText text)
    {
        if (string.IsNullOrEmpty(key))
        {
            return;
        }
        string? game = null;
        string? dictionary = null;
        lock (_lock)
        {
            if (text == null)
            {
                _code.Remove(key);
            }
            else
            {
                _code[key] = text;
            }
            if (_gameKeys.TryGetValue(key, out string? original))
            {
                int split = original.IndexOf('|');
                dictionary = original[..split];
                game = original[(split + 1)..];
            }
        }
        if (game != null)
        {
            TextRegistry.Add(_mod, dictionary!, game, Localized(key));
        }
    }

    /// <summary>
    /// Code texts are checked first, so the language files are loaded only when the key is not
    /// found there.
    /// </summary>
    public bool Has(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }
        lock (_lock)
        {
            if (_code.ContainsKey(key))
            {
                return true;
            }
        }

        Dictionary<string, Dictionary<string, string>> files = Files;
        lock (_lock)
        {
            foreach (KeyValuePair<string, Dictionary<string, string>> file in files)
            {
                if (file.Value.ContainsKey(key))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The game-side name is "sodapi." + mod id + "." + key, lowercased: id "Demo" with key
    /// "Menu.Title" gives "sodapi.demo.menu.title" in table "ui.interface". Calling this again for
    /// the same key replaces its record and registers it again.
    /// </summary>
    public string GameKey(string key, string dictionary = "ui.interface")
    {
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }
        string table = TextRegistry.Norm(dictionary) ?? "ui.interface";
        string name = ("sodapi." + _mod.Id + "." + key).ToLowerInvariant();
        lock (_lock)
        {
            _gameKeys[key] = table + "|" + name;
        }
        TextRegistry.Add(_mod, table, name, Localized(key));
        return name;
    }

    /// <summary>
    /// Files are read outside the lock, then swapped in together with a snapshot of the game keys.
    /// Registration runs from that snapshot after the lock is released.
    /// </summary>
    public void Reload()
    {
        Dictionary<string, Dictionary<string, string>> fresh = LoadAll();
        KeyValuePair<string, string>[] keys;
        lock (_lock)
        {
            _files = fresh;
            keys = new KeyValuePair<string, string>[_gameKeys.Count];
            ((ICollection<KeyValuePair<string, string>>)_gameKeys).CopyTo(keys, 0);
        }
        foreach (KeyValuePair<string, string> kv in keys)
        {
            int split = kv.Value.IndexOf('|');
            TextRegistry.Add(_mod, kv.Value[..split], kv.Value[(split + 1)..], Localized(kv.Key));
        }
    }

    /// <summary>
    /// Loads lazily. The load runs outside the lock; if another caller stored a set in the
    /// meantime, that set is kept and this one is dropped.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> Files
    {
        get
        {
            Dictionary<string, Dictionary<string, string>>? current = _files;
            if (current != null)
            {
                return current;
            }
            Dictionary<string, Dictionary<string, string>> loaded = LoadAll();
            lock (_lock)
            {
                return _files ??= loaded;
            }
        }
    }

    /// <summary>
    /// Lookup order is the exact entry for lang, then English (file or code), then whatever the
    /// code text's own Resolve returns for lang. For "German" with only an English file entry, the
    /// English text is returned.
    /// </summary>
    private string? Resolve(string key, string lang)
    {
        string? exact = ResolveExact(key, lang);
        if (exact != null)
        {
            return exact;
        }
        if (!TextRegistry.IsEnglish(lang))
        {
            exact = ResolveExact(key, "English");
            if (exact != null)
            {
                return exact;
            }
        }
        LocalizedText? code;
        lock (_lock)
        {
            _code.TryGetValue(key, out code);
        }
        return code?.Resolve(lang);
    }

    /// <summary>
    /// A file entry wins over a code text. The code text counts only if it has its own translation
    /// for lang, or if lang is English, so a missing language falls through to the caller's next
    /// step.
    /// </summary>
    private string? ResolveExact(string key, string lang)
    {
        Dictionary<string, Dictionary<string, string>> files = Files;
        lock (_lock)
        {
            if (lang != null && files.TryGetValue(lang, out Dictionary<string, string>? file)
                && file.TryGetValue(key, out string? value))
            {
                return value;
            }
            if (_code.TryGetValue(key, out LocalizedText? code)
                && (code.HasTranslation(lang) || TextRegistry.IsEnglish(lang)))
            {
                return code.Resolve(lang);
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the case-insensitive union of the loaded file languages, the languages TextRegistry
    /// reports and its built-in list.
    /// </summary>
    private IEnumerable<string> AllLanguages()
    {
        var set = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (string lang in Files.Keys)
        {
            set.Add(lang);
        }
        foreach (string lang in TextRegistry.Languages)
        {
            set.Add(lang);
        }
        foreach (string lang in TextRegistry.BuiltInLanguages)
        {
            set.Add(lang);
        }
        return set;
    }

    /// <summary>
    /// Without args the template is returned unformatted, so literal braces survive. A broken
    /// template is logged once per key and returned raw instead of throwing.
    /// </summary>
    private string SafeFormat(string? template, object?[]? args, string key)
    {
        if (args == null || args.Length == 0 || template == null)
        {
            return template ?? string.Empty;
        }
        try
        {
            return string.Format(CultureInfo.CurrentCulture, template, args);
        }
        catch (System.FormatException)
        {
            _mod.Log.Once("text-format:" + key, "Text '" + key + "' has a broken format string: \"" + template + "\"", BepInEx.Logging.LogLevel.Warning);
            return template;
        }
    }

    /// <summary>
    /// Embedded resources are merged first and folder files second into the same tables, so a
    /// folder entry overrides a resource entry with the same language and key. Errors are logged
    /// and the rest still loads, so the result may be empty.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> LoadAll()
    {
        var all = new Dictionary<string, Dictionary<string, string>>(System.StringComparer.OrdinalIgnoreCase);

        try
        {
            System.Reflection.Assembly? assembly = _mod.Assembly;
            if (assembly != null && !assembly.IsDynamic)
            {
                foreach (string resource in assembly.GetManifestResourceNames())
                {
                    if (!resource.EndsWith(".json", System.StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Takes the text between the last ".lang." and ".json": "Demo.lang.ru.json"
                    // gives "ru", which LanguageOf turns into "Russian".
                    int marker = resource.LastIndexOf(".lang.", System.StringComparison.OrdinalIgnoreCase);
                    if (marker < 0)
                    {
                        continue;
                    }
                    string lang = LanguageOf(resource.Substring(marker + 6, resource.Length - marker - 6 - 5));
                    using Stream? stream = assembly.GetManifestResourceStream(resource);
                    if (stream == null)
                    {
                        continue;
                    }
                    using var reader = new StreamReader(stream);
                    Merge(all, lang, reader.ReadToEnd(), "resource " + resource);
                }
            }
        }
        catch (System.Exception ex)
        {
            _mod.Log.Warning("Language resources could not be read: " + Guard.Unwrap(ex).Message);
        }

        string folder = Folder;
        try
        {
            if (Directory.Exists(folder))
            {
                foreach (string path in Directory.GetFiles(folder, "*.json"))
                {
                    // The file name without its extension names the language, so "de.json" and
                    // "German.json" land in the same table.
                    string lang = LanguageOf(Path.GetFileNameWithoutExtension(path));
                    string json;
                    try { json = File.ReadAllText(path); }
                    catch (System.Exception ex) { _mod.Log.Warning("Language file " + path + " could not be read: " + ex.Message); continue; }
                    Merge(all, lang, json, path);
                }
            }
        }
        catch (System.Exception ex)
        {
            _mod.Log.Warning("Language folder " + folder + " could not be read: " + Guard.Unwrap(ex).Message);
        }

        return all;
    }

    private static readonly Dictionary<string, string> Aliases = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = "English", ["en-us"] = "English", ["en-gb"] = "English", ["eng"] = "English",
        ["ru"] = "Russian", ["ru-ru"] = "Russian", ["rus"] = "Russian",
        ["de"] = "German", ["de-de"] = "German",
        ["fr"] = "French", ["fr-fr"] = "French",
        ["es"] = "Spanish", ["es-es"] = "Spanish",
        ["ja"] = "Japanese", ["ja-jp"] = "Japanese", ["jp"] = "Japanese",
        ["zh"] = "ChineseSimplified", ["zh-cn"] = "ChineseSimplified", ["zh-hans"] = "ChineseSimplified", ["chinese"] = "ChineseSimplified",
        ["zh-tw"] = "ChineseTraditional", ["zh-hant"] = "ChineseTraditional",
        ["pt"] = "BrazilianPortuguese", ["pt-br"] = "BrazilianPortuguese",
    };

    /// <summary>
    /// Empty names mean English, and aliases map to the game's language names. A built-in name in
    /// any casing is returned in its canonical casing; anything else is kept as given.
    /// </summary>
    internal static string LanguageOf(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return "English";
        }
        if (Aliases.TryGetValue(name, out string? alias))
        {
            return alias;
        }
        foreach (string builtin in TextRegistry.BuiltInLanguages)
        {
            if (string.Equals(builtin, name, System.StringComparison.OrdinalIgnoreCase))
            {
                return builtin;
            }
        }
        return name;
    }

    /// <summary>
    /// The root must be an object; trailing commas and comments are accepted. Several sources for
    /// one language share a table, with later keys overwriting earlier ones.
    /// </summary>
    private void Merge(Dictionary<string, Dictionary<string, string>> all, string lang, string json, string source)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                _mod.Log.Warning("Language file " + source + ": the root must be a JSON object of \"key\": \"text\" pairs.");
                return;
            }
            if (!all.TryGetValue(lang, out Dictionary<string, string>? into))
            {
                all[lang] = into = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            }
            Flatten(doc.RootElement, null, into);
        }
        catch (JsonException ex)
        {
            _mod.Log.Warning("Language file " + source + " is not valid JSON: " + ex.Message);
        }
    }

    /// <summary>
    /// Nested objects become dotted keys: {"menu":{"title":"Hi"}} yields "menu.title" = "Hi".
    /// Arrays are joined with newlines, numbers and booleans keep their JSON text, and null values
    /// are skipped.
    /// </summary>
    private static void Flatten(JsonElement element, string? prefix, Dictionary<string, string> into)
    {
        foreach (JsonProperty property in element.EnumerateObject())
        {
            string key = prefix == null ? property.Name : prefix + "." + property.Name;
            switch (property.Value.ValueKind)
            {
                case JsonValueKind.Object:
                    Flatten(property.Value, key, into);
                    break;
                case JsonValueKind.String:
                    into[key] = property.Value.GetString()!;
                    break;
                case JsonValueKind.Array:
                    var parts = new List<string>();
                    foreach (JsonElement item in property.Value.EnumerateArray())
                    {
                        parts.Add(item.ValueKind == JsonValueKind.String ? item.GetString()! : item.ToString());
                    }
                    into[key] = string.Join("\n", parts);
                    break;
                case JsonValueKind.Number:
                case JsonValueKind.True:
                case JsonValueKind.False:
                    into[key] = property.Value.ToString();
                    break;
            }
        }
    }
}
