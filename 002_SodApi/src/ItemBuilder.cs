using System;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SodApi;

/// <summary>Fluent configuration of a Sod.Game item. Mistakes throw where the call is being made.</summary>
public sealed class ItemBuilder
{
    /// <summary>
    /// Upper bound on the max copies WorldSpawn accepts.
    /// </summary>
    internal const int MaxSpawn = 20;

    private readonly ModItem _i;
    internal ItemBuilder(ModItem item) => _i = item;

    /// <summary>
    /// Every setter goes through I, so configuring an item after it is sealed throws instead of
    /// having no effect.
    /// </summary>
    private ModItem I => _i.Sealed
        ? throw new InvalidOperationException($"Item '{_i.Id}' is already declared: configure it inside the Sod.Content.Item(...) call.")
        : _i;

    /// <summary>Uses one of the game's item presets as the base.</summary>
    public ItemBuilder Like(string basePresetName)
    {
        // Trimmed so stray spaces do not break the preset lookup.
        if (string.IsNullOrWhiteSpace(basePresetName)) throw new ArgumentException("Give the name of a game item preset, e.g. \"Donut\".", nameof(basePresetName));
        I.BaseName = basePresetName.Trim();
        return this;
    }

    /// <summary>Description on the item.</summary>
    public ItemBuilder Description(LocalizedText description) { I.Description = description ?? throw new ArgumentNullException(nameof(description)); return this; }

    /// <summary>Shop value in crows.</summary>
    public ItemBuilder Value(int crows) => Value(crows, crows);

    /// <summary>Shop value range in crows.</summary>
    public ItemBuilder Value(int min, int max)
    {
        // min equal to max is allowed, which gives a fixed price: Value(5) sets 5..5. A negative
        // min or a reversed range throws.
        if (min < 0 || max < min) throw new ArgumentOutOfRangeException(nameof(min), $"Item value range {min}..{max}: use 0 <= min <= max.");
        I.ValueMin = min; I.ValueMax = max; return this;
    }

    /// <summary>Adds the item to game shops' menus.</summary>
    public ItemBuilder SoldAt(params string[] shopMenus)
    {
        var item = I;
        if (shopMenus == null) return this;
        foreach (var menu in shopMenus)
            if (!string.IsNullOrWhiteSpace(menu) && !item.ShopList.Exists(x => string.Equals(x, menu.Trim(), StringComparison.OrdinalIgnoreCase)))
                item.ShopList.Add(menu.Trim());
        return this;
    }

    /// <summary>Declares an effect of the item: a stat and its amount.</summary>
    public ItemBuilder Effect(ItemStat stat, float amount) { I.EffectMap[stat] = amount; return this; }

    /// <summary>Removes the base item's inherited stats; declared effects remain.</summary>
    public ItemBuilder ClearEffects() { I.ClearBaseEffects = true; return this; }

    /// <summary>Portions per item; must be above 0.</summary>
    public ItemBuilder Portions(float amount)
    {
        // Written as !(amount > 0f) so NaN, which fails every comparison, is rejected too;
        // infinity is checked separately.
        if (!(amount > 0f) || float.IsInfinity(amount)) throw new ArgumentOutOfRangeException(nameof(amount), "Portions must be above 0.");
        I.PortionsValue = amount; return this;
    }

    /// <summary>The text on the item when it is read; it is translated through the game's dictionaries.</summary>
    public ItemBuilder Readable(LocalizedText text)
    {
        // Each Readable form clears the other, so only the last one called applies.
        var item = I; item.ReadText = text ?? throw new ArgumentNullException(nameof(text)); item.ReadFunc = null; return this;
    }

    /// <summary>The text on the item when it is read; the function sees the live item and the text is used as-is (not translated).</summary>
    public ItemBuilder Readable(Func<InteractableRef, string> text)
    {
        var item = I; item.ReadFunc = text ?? throw new ArgumentNullException(nameof(text)); item.ReadText = null; return this;
    }

    /// <summary>The icon: one of the game's sprites by name; an empty name clears it.</summary>
    public ItemBuilder Icon(string gameSpriteName) { I.IconSprite = string.IsNullOrWhiteSpace(gameSpriteName) ? null : gameSpriteName.Trim(); return this; }

    /// <summary>A PNG used as the item's icon; an empty path clears it.</summary>
    public ItemBuilder IconFile(string pngPath) { I.IconPath = string.IsNullOrWhiteSpace(pngPath) ? null : pngPath.Trim(); return this; }

    /// <summary>The full-size image: one of the game's sprites by name; an empty name clears it.</summary>
    public ItemBuilder Image(string gameSpriteName) { I.ImageSprite = string.IsNullOrWhiteSpace(gameSpriteName) ? null : gameSpriteName.Trim(); return this; }

    /// <summary>A PNG used as the item's full-size image; an empty path clears it.</summary>
    public ItemBuilder ImageFile(string pngPath) { I.ImagePath = string.IsNullOrWhiteSpace(pngPath) ? null : pngPath.Trim(); return this; }

    /// <summary>Weight in kilograms; must be above 0.</summary>
    public ItemBuilder Mass(float kilograms)
    {
        // Same NaN and infinity rule as Portions.
        if (!(kilograms > 0f) || float.IsInfinity(kilograms)) throw new ArgumentOutOfRangeException(nameof(kilograms), "Mass must be above 0.");
        I.MassValue = kilograms; return this;
    }

    /// <summary>How many copies are placed in the world, and where: between min and max.</summary>
    public ItemBuilder WorldSpawn(ItemPlacement where, int min, int max)
    {
        // WorldSpawn(where, 0, 20) is valid; a max of 21 throws. The range is checked before the
        // sealed check.
        if (min < 0 || max < min || max > MaxSpawn)
            throw new ArgumentOutOfRangeException(nameof(min), $"World spawn {min}..{max}: use 0 <= min <= max <= {MaxSpawn}.");
        var item = I;
        item.SpawnWhere = where; item.SpawnMin = min; item.SpawnMax = max;
        return this;
    }

    /// <summary>Called when a copy of the item is used.</summary>
    public ItemBuilder OnUse(Action<ItemEventArgs> callback)
    {
        if (callback == null) throw new ArgumentNullException(nameof(callback));
        // Callbacks accumulate: each OnUse call adds one, and all of them run.
        I.UseCallback += callback; return this;
    }

    /// <summary>Called when a copy of the item is consumed.</summary>
    public ItemBuilder OnConsumed(Action<ItemEventArgs> callback)
    {
        if (callback == null) throw new ArgumentNullException(nameof(callback));
        I.ConsumeCallback += callback; return this;
    }
}
