using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SodApi;

/// <summary>
/// The custom items mods declared. Each is a copy of one of the game's item presets under a new
/// preset name, with the mod's settings laid over it, put into the Toolbox's item table from a
/// kit tick once the game has loaded its own presets (and again for every new Toolbox).
/// </summary>
internal static class ItemRegistry
{
    internal const string Prefix = "sodapi.";
    const string NamesTable = "evidence.names";
    const string BlocksTable = "dds.blocks";

    static readonly List<ModItem> _list = new();
    static readonly Dictionary<string, ModItem> _byName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Game preset native pointer → the item, so a copy in the world finds its item.</summary>
    static readonly Dictionary<nint, ModItem> _byPtr = new();
    static readonly object _lock = new();
    static volatile bool _pending;
    static bool _pumpAdded;
    static nint _box;

    /// <summary>A snapshot copy, so callers iterate without the lock while declarations go on.</summary>
    internal static IReadOnlyList<ModItem> All { get { lock (_lock) return _list.ToArray(); } }

    /// <summary>An item by its preset name, else by its bare id in any mod; null when unknown.</summary>
    internal static ModItem Find(string presetNameOrId)
    {
        if (string.IsNullOrEmpty(presetNameOrId)) return null;
        lock (_lock)
        {
            if (_byName.TryGetValue(presetNameOrId, out var i)) return i;
            return _list.Find(x => string.Equals(x.Id, presetNameOrId, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal static ModItem Find(ModContext mod, string id)
    {
        if (mod == null || string.IsNullOrEmpty(id)) return null;
        lock (_lock) return _byName.TryGetValue(PresetNameOf(mod, id), out var i) ? i : null;
    }

    /// <summary>The declared item a thing in the world was made from, or null (always null off the main thread).</summary>
    internal static ModItem Of(Interactable native)
    {
        if (native == null || !MainThreadQueue.IsMain) return null;
        try
        {
            var p = native.preset;
            if (p == null) return null;
            lock (_lock) return _byPtr.TryGetValue(p.Pointer, out var i) ? i : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Example: mod "My Mod", id "Lucky.Coin" gives "sodapi.my_mod.lucky.coin". A null mod counts
    /// as "unknown".
    /// </summary>
    internal static string PresetNameOf(ModContext mod, string id)
        => Prefix + Clean(mod?.Id ?? "unknown") + "." + Clean(id ?? "");

    static string Clean(string s)
    {
        var sb = new StringBuilder(s.Length);
        var t = s.Trim().ToLowerInvariant();
        foreach (char c in t)
            sb.Append((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '_' ? c : '_');
        return sb.ToString();
    }

    /// <summary>Stable id of an item's message in the game's DDS tables (64-bit FNV-1a, the same in every run).</summary>
    internal static string DdsId(string key)
    {
        ulong h = 14695981039346656037UL;
        foreach (var ch in key ?? "") { h ^= ch; h *= 1099511628211UL; }
        return "sodapi-item-" + h.ToString("x16");
    }

    /// <summary>Whether the item's preset is in the Toolbox that is live now.</summary>
    internal static bool IsLive(ModItem i)
    {
        var tb = Toolbox.Instance;
        return i != null && i.GamePreset != null && tb != null && i.RegisteredIn == tb.Pointer;
    }

    // ---- declaration ----

    internal static ModItem Declare(ModContext mod, string id, LocalizedText name, Action<ItemBuilder> configure)
    {
        mod ??= ModRegistry.Unknown;
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("An item needs an id.", nameof(id));
        foreach (var ch in id)
            if (!(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '.'))
                throw new ArgumentException($"Item id '{id}': use letters, digits, '-', '_' and '.' only (saves store the item under this id).", nameof(id));

        var presetName = PresetNameOf(mod, id);
        lock (_lock)
            if (_byName.TryGetValue(presetName, out var dup))
            {
                mod.Log.Warning($"Item '{id}' is declared twice; the first declaration is kept and the second one is ignored.");
                return dup;
            }

        var item = new ModItem(mod, id, presetName, name);
        configure?.Invoke(new ItemBuilder(item));
        item.Sealed = true;

        lock (_lock)
        {
            // configure ran outside the lock: of two concurrent declarations the first stored wins.
            if (_byName.TryGetValue(presetName, out var won)) return won;
            _list.Add(item);
            _byName[presetName] = item;
        }

        TextRegistry.Add(mod, NamesTable, presetName, item.Name);
        if (item.Description != null) TextRegistry.Add(mod, BlocksTable, item.DdsBlockId, item.Description);
        // The builder's callbacks ride on the item's own events.
        try
        {
            if (item.UseCallback != null) item.UsedEvent.Subscribe(mod, e => item.UseCallback(e));
            if (item.ConsumeCallback != null) item.ConsumedEvent.Subscribe(mod, e => item.ConsumeCallback(e));
        }
        catch (Exception e) { mod.Log.Warning($"Item '{id}': {Guard.Unwrap(e).Message}"); }
        if (!mod.IsSodApi) mod.Facet(m => new ModItems(m)).Add(item);

        _pending = true;
        EnsurePump();
        // On the main thread a live Toolbox gets the item at once; otherwise the next tick adds it.
        if (MainThreadQueue.IsMain) Pump();
        return item;
    }

    // ---- the pump ----

    static void EnsurePump()
    {
        lock (_lock) { if (_pumpAdded) return; _pumpAdded = true; }
        // Ahead of the killer styles (43), which wait for the items they use.
        Ticks.AddKit("Items", Pump, 42);
    }

    static void Pump()
    {
        if (!MainThreadQueue.IsMain) return;
        var tb = Toolbox.Instance;
        if (tb == null) return;
        var dict = tb.objectPresetDictionary;
        // An empty table means the game has not loaded its own presets yet.
        if (dict == null || dict.Count == 0) return;
        if (tb.Pointer != _box) { _box = tb.Pointer; _pending = true; }
        if (!_pending) return;
        _pending = false;

        var added = new List<ModItem>();
        foreach (var i in All)
        {
            if (i.Disposed || i.RegisteredIn == tb.Pointer) continue;
            try { if (Register(tb, i)) added.Add(i); }
            catch (Exception e)
            {
                // Marked as done, so a failing item is logged once per Toolbox, not every tick.
                i.RegisteredIn = tb.Pointer;
                i.Mod.Log.Error($"Item '{i.Id}' could not be added to the game: {Guard.Unwrap(e).Message}");
            }
        }
        if (added.Count == 0) return;
        Kit.Log?.LogInfo($"Items: {added.Count} custom item(s) added to the game.");
        // Items joining a live world go to their shops now; otherwise OnWorldReady stocks them.
        ItemShopStock.StockNow(added);
        ItemReading.OnItemsAdded(added);
    }

    /// <summary>Copies the base preset, lays the item's settings over it and puts it in the item table.</summary>
    static bool Register(Toolbox tb, ModItem i)
    {
        var dict = tb.objectPresetDictionary;
        // A preset of this name that is not a placeholder is already in the game: use it.
        if (dict.TryGetValue(i.PresetName, out var existing) && existing != null && !ItemGuard.IsPlaceholder(existing))
        {
            Link(tb, i, existing);
            return false;
        }

        var basePreset = i.BaseName != null ? PresetIndex.Interactable(i.BaseName) : ItemGuard.DefaultBase(tb);
        if (basePreset == null || basePreset.name.StartsWith(Prefix, StringComparison.Ordinal))
        {
            i.RegisteredIn = tb.Pointer;
            i.Mod.Log.Error($"Item '{i.Id}': " + (i.BaseName != null
                ? $"the game has no item preset named '{i.BaseName}' (Like); Sod.Presets lists the valid names."
                : "the game has no item to copy.") + " The item is not added.");
            return false;
        }

        var p = UnityEngine.Object.Instantiate(basePreset);
        p.name = i.PresetName;
        p.presetName = i.PresetName;
        // Keeps Unity from unloading the runtime-made preset, which no scene references.
        p.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Fill(tb, p, i);
        dict[i.PresetName] = p;

        i.BaseGamePreset = basePreset;
        Link(tb, i, p);
        RememberBase(i.PresetName, basePreset.name);
        return true;
    }

    static void Link(Toolbox tb, ModItem i, InteractablePreset p)
    {
        lock (_lock)
        {
            // The old preset's pointer is dropped first, so a stale preset no longer finds the item.
            if (i.GamePreset != null) _byPtr.Remove(i.GamePreset.Pointer);
            _byPtr[p.Pointer] = i;
        }
        i.GamePreset = p;
        i.RegisteredIn = tb.Pointer;
    }

    /// <summary>Only what the mod set is overridden; every other field keeps the copied base value.</summary>
    static void Fill(Toolbox tb, InteractablePreset p, ModItem i)
    {
        if (i.ValueMin is int lo) p.value = new Vector2(lo, i.ValueMax ?? lo);
        if (i.PortionsValue is float portions) p.consumableAmount = portions;
        if (i.MassValue is float kg && p.physicsProfile != null)
        {
            // The profile is shared with the base item, so the item gets a copy of its own.
            var profile = UnityEngine.Object.Instantiate(p.physicsProfile);
            profile.hideFlags = HideFlags.DontUnloadUnusedAsset;
            profile.mass = kg;
            p.physicsProfile = profile;
        }
        if (i.EffectMap.Count > 0 || i.ClearBaseEffects)
        {
            if (p.retailItem == null)
                i.Mod.Log.Once("item-effects:" + i.Id, $"Item '{i.Id}': its base item has no consumable data, so Effect/ClearEffects do nothing; base it on a food or drink.", LogLevel.Warning);
            else
            {
                var r = UnityEngine.Object.Instantiate(p.retailItem);
                r.name = i.PresetName;
                r.hideFlags = HideFlags.DontUnloadUnusedAsset;
                foreach (ItemStat s in Enum.GetValues(typeof(ItemStat)))
                    if (i.EffectMap.TryGetValue(s, out float v)) SetStat(r, s, v);
                    else if (i.ClearBaseEffects) SetStat(r, s, 0f);
                p.retailItem = r;
            }
        }
        var icon = SpriteOf(i, i.IconPath, i.IconSprite, "icon");
        if (icon != null) p.iconOverride = icon;
        var image = SpriteOf(i, i.ImagePath, i.ImageSprite, "image");
        if (image != null) p.staticImage = image;
        if (i.Description != null)
        {
            p.summaryMessageSource = i.DdsMessageId;
            MurderMORegistry.PutDds(tb, i.DdsMessageId, new List<string> { i.DdsBlockId });
        }
    }

    static Sprite SpriteOf(ModItem i, string path, string gameName, string what)
    {
        if (path != null)
        {
            var s = LoadPng(i.Mod, path);
            if (s != null) return s;
            i.Mod.Log.Warning($"Item '{i.Id}': the {what} file '{path}' could not be loaded.");
        }
        if (gameName == null) return null;
        var g = GameSprite(gameName);
        if (g == null) i.Mod.Log.Warning($"Item '{i.Id}': the game has no sprite named '{gameName}' ({what}).");
        return g;
    }

    // ---- effects ----

    internal static bool IsConsumable(ModItem i)
    {
        if (i.PortionsValue is float n) return n > 0f;
        var p = i.GamePreset ?? i.BaseGamePreset;
        try { return p != null && p.consumableAmount > 0f; } catch { return false; }
    }

    /// <summary>The declared amount, else (unless cleared) the base item's; off the main thread only declared amounts are known.</summary>
    internal static float EffectOf(ModItem i, ItemStat stat)
    {
        if (i.EffectMap.TryGetValue(stat, out float v)) return v;
        if (i.ClearBaseEffects || !MainThreadQueue.IsMain) return 0f;
        var p = i.BaseGamePreset ?? (i.BaseName != null ? PresetIndex.Interactable(i.BaseName) : null);
        try { return p != null && p.retailItem != null ? GetStat(p.retailItem, stat) : 0f; } catch { return 0f; }
    }

    /// <summary>The retail data's field for a stat: the stat's name in camel case (BrokenLeg → brokenLeg).</summary>
    static MemberInfo StatMember(ItemStat s)
    {
        string n = s.ToString();
        n = char.ToLowerInvariant(n[0]) + n.Substring(1);
        return (MemberInfo)typeof(RetailItemPreset).GetProperty(n, BindingFlags.Public | BindingFlags.Instance)
               ?? typeof(RetailItemPreset).GetField(n, BindingFlags.Public | BindingFlags.Instance);
    }

    static float GetStat(RetailItemPreset r, ItemStat s) => StatMember(s) switch
    {
        PropertyInfo pi => Convert.ToSingle(pi.GetValue(r)),
        FieldInfo fi => Convert.ToSingle(fi.GetValue(r)),
        _ => 0f,
    };

    static void SetStat(RetailItemPreset r, ItemStat s, float v)
    {
        switch (StatMember(s))
        {
            case PropertyInfo pi: pi.SetValue(r, v); break;
            case FieldInfo fi: fi.SetValue(r, v); break;
        }
    }

    // ---- bases remembered for the load guard ----

    static Dictionary<string, string> _bases;
    static string BasesFile => Kit.DataDir != null ? Path.Combine(Kit.DataDir, "item-bases.json") : null;

    /// <summary>
    /// The game preset an item of this name was last built on, kept in SOD API's data folder so it
    /// is still known after the item's mod is removed; null when never seen.
    /// </summary>
    internal static string KnownBase(string presetName)
    {
        if (string.IsNullOrEmpty(presetName)) return null;
        lock (_lock) return Bases().TryGetValue(presetName, out var b) ? b : null;
    }

    static Dictionary<string, string> Bases()
    {
        if (_bases != null) return _bases;
        _bases = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            var f = BasesFile;
            if (f != null && File.Exists(f))
                foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(f)) ?? new())
                    _bases[kv.Key] = kv.Value;
        }
        catch (Exception e) { Kit.Log?.LogWarning($"Items: the remembered item bases could not be read: {Guard.Unwrap(e).Message}"); }
        return _bases;
    }

    static void RememberBase(string presetName, string baseName)
    {
        string json;
        lock (_lock)
        {
            var map = Bases();
            if (map.TryGetValue(presetName, out var old) && old == baseName) return;
            map[presetName] = baseName;
            json = JsonSerializer.Serialize(map);
        }
        try { if (BasesFile != null) File.WriteAllText(BasesFile, json); }
        catch (Exception e) { Kit.Log?.LogWarning($"Items: the item bases could not be saved: {Guard.Unwrap(e).Message}"); }
    }

    // ---- sprites ----

    static readonly Dictionary<string, Sprite> _gameSprites = new(StringComparer.OrdinalIgnoreCase);
    static int _gameSpritesFrame = -1;
    static readonly Dictionary<string, Sprite> _fileSprites = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>One of the game's sprites by name (any case); null when there is none or off the main thread.</summary>
    internal static Sprite GameSprite(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || !MainThreadQueue.IsMain) return null;
        name = name.Trim();
        if (_gameSprites.TryGetValue(name, out var s) && s.IsAlive()) return s;
        // A miss lists the loaded sprites again, at most once a frame, since the game loads more later.
        if (_gameSpritesFrame == KitRunner.Frame) return null;
        _gameSpritesFrame = KitRunner.Frame;
        _gameSprites.Clear();
        try
        {
            foreach (Sprite sp in Resources.FindObjectsOfTypeAll<Sprite>())
                if (sp != null && !string.IsNullOrEmpty(sp.name) && !_gameSprites.ContainsKey(sp.name)) _gameSprites[sp.name] = sp;
        }
        catch (Exception e) { Kit.Log?.LogWarning($"Items: game sprites could not be listed: {Guard.Unwrap(e).Message}"); }
        return _gameSprites.TryGetValue(name, out s) ? s : null;
    }

    /// <summary>A PNG (or JPG) as a sprite, one per file: a relative path is taken from the mod's folder.</summary>
    internal static Sprite LoadPng(ModContext mod, string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !MainThreadQueue.IsMain) return null;
        try
        {
            string full = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(mod?.PluginDir ?? "", path));
            if (_fileSprites.TryGetValue(full, out var cached) && cached.IsAlive()) return cached;
            if (!File.Exists(full)) return null;
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, (Il2CppStructArray<byte>)File.ReadAllBytes(full)))
            {
                UnityEngine.Object.Destroy(tex);
                return null;
            }
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = Path.GetFileNameWithoutExtension(full);
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _fileSprites[full] = sprite;
            return sprite;
        }
        catch (Exception e) { (mod?.Log ?? Kit.Self?.Log)?.Warning($"Image '{path}': {Guard.Unwrap(e).Message}"); return null; }
    }
}
