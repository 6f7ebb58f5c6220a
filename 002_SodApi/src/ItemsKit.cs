/*
 * Ties custom items to the mods that made them and puts those items into the game's shops.
 * ModItems records each item a mod adds, and on Dispose it marks every one of them Disposed.
 * ItemShopStock then skips those items when it stocks shops. On world ready, StockNow appends each
 * live item's game preset to the itemsSold list of every menu the item names, and records each
 * append. It then adds a price for that preset at every company whose preset menus include one of
 * those menus. On world unload, the recorded appends are removed again. ItemsKitModule wires these
 * steps to the game's main-menu, world-ready and world-unloaded events.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SodApi;

/// <summary>
/// Per-mod bookkeeping: every item belongs to the mod that created it and disappears with it.
/// </summary>
internal sealed class ModItems : IDisposable
{
    /// <summary>
    /// The owning mod; it is stored, but the code shown here never reads it.
    /// </summary>
    private readonly ModContext _mod;
    private readonly List<ModItem> _items = new();

    internal ModItems(ModContext mod) => _mod = mod;

    internal void Add(ModItem i) { lock (_items) _items.Add(i); }

    public void Dispose()
    {
        ModItem[] list;
        // The list is copied under the lock so that flags are set without holding it; items added
        // during Dispose are not flagged.
        lock (_items) list = _items.ToArray();
        // Only the flag changes; the item stays in its lists, and StockNow ignores it from then
        // on.
        foreach (ModItem i in list) { i.Disposed = true; }
    }
}

/// <summary>
/// Custom items reach a shop through the same itemsSold list the game uses for everything.
/// </summary>
internal static class ItemShopStock
{
    /// <summary>
    /// Each (menu, product) pair appended to a menu's itemsSold list, kept so that OnWorldGone
    /// removes exactly those entries and nothing the game put there.
    /// </summary>
    private static readonly List<(MenuPreset Shop, InteractablePreset Product)> _added = new();
    /// <summary>
    /// Keys of the form "PresetName|shop", compared case-insensitively, so a missing-menu warning
    /// appears once per item and shop name for as long as this static set lives.
    /// </summary>
    private static readonly HashSet<string> _warned = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both counters are reset by OnWorldReady. LastMenus counts itemsSold appends, and
    /// LastCompanies counts companies that got at least one new price; both accumulate across
    /// StockNow calls.
    /// </summary>
    internal static int LastCompanies { get; private set; }
    internal static int LastMenus { get; private set; }

    /// <summary>Every menu preset on this game build by its displayed name, for listing them.</summary>
    internal static IReadOnlyList<string> Shops()
    {
        var result = new List<string>();
        // Off the main thread, or before Toolbox exists, the result is an empty list.
        if (!MainThreadQueue.IsMain || Toolbox.Instance == null) return result;
        try
        {
            Il2CppArrayBase<MenuPreset> all = Resources.FindObjectsOfTypeAll<MenuPreset>();
            for (int i = 0; i < all.Count; i++)
            {
                MenuPreset m = all[i];
                if ((object)m == null) continue;
                string n = Name(m);
                // Menus that share a displayed name appear only once in the listing.
                if (!string.IsNullOrEmpty(n) && !result.Contains(n)) result.Add(n);
            }
        }
        catch { }
        // If the scan throws, whatever was gathered so far is still sorted and returned.
        result.Sort(StringComparer.OrdinalIgnoreCase);
        return result;
    }

    private static string Name(MenuPreset m)
    {
        // The displayed name lives in presetName (name holds the asset id).
        string? n = null;
        try { n = m.presetName; } catch { }
        // Falls back to the asset name when presetName is empty or cannot be read.
        return string.IsNullOrEmpty(n) ? m.name : n;
    }

    internal static void OnWorldReady()
    {
        LastMenus = LastCompanies = 0;
        StockNow(ItemRegistry.All);
    }

    internal static void StockNow(IReadOnlyList<ModItem> items)
    {
        // Does nothing off the main thread or before the world is ready, so early calls are
        // dropped rather than queued.
        if (!MainThreadQueue.IsMain || !GameState.WorldReady) return;
        var wanted = new List<ModItem>();
        foreach (ModItem it in items)
            if (!it.Disposed && it.ShopList.Count > 0 && ItemRegistry.IsLive(it))
                wanted.Add(it);
        if (wanted.Count == 0) return;

        // Holds both the asset name and the displayed name of each menu, case-insensitively, so a
        // ShopList entry can use either. When two menus share a key, the first one found keeps it.
        var byName = new Dictionary<string, MenuPreset>(StringComparer.OrdinalIgnoreCase);
        try
        {
            Il2CppArrayBase<MenuPreset> all = Resources.FindObjectsOfTypeAll<MenuPreset>();
            for (int i = 0; i < all.Count; i++)
            {
                MenuPreset m = all[i];
                if ((object)m == null) continue;
                if (!string.IsNullOrEmpty(m.name) && !byName.ContainsKey(m.name)) byName[m.name] = m;
                string? display = Name(m);
                if (!string.IsNullOrEmpty(display) && !byName.ContainsKey(display)) byName[display] = m;
            }
        }
        catch (Exception e) { Kit.Log?.LogWarning($"Items: shop menus could not be listed: {Guard.Unwrap(e).Message}"); return; }

        // Groups the items by menu using the native pointer, because the company pass below
        // matches menus by Pointer.
        var byShop = new Dictionary<IntPtr, List<ModItem>>();
        foreach (ModItem it in wanted)
            foreach (string key in it.ShopList)
            {
                if (!byName.TryGetValue(key, out MenuPreset? shop))
                {
                    if (_warned.Add(it.PresetName + "|" + key))
                        it.Mod.Log.Warning($"Item '{it.Id}': there is no shop menu '{key}'. Menus on this game build: {string.Join(", ", Shops())}.");
                    continue;
                }
                // The menu list.
                try
                {
                    Il2CppSystem.Collections.Generic.List<InteractablePreset>? list = shop.itemsSold;
                    // The pointer check keeps repeated StockNow calls from adding the same preset
                    // to a menu twice.
                    if ((object?)list != null && !Contains(list, it.GamePreset!))
                    {
                        list.Add(it.GamePreset!);
                        _added.Add((shop, it.GamePreset!));
                        LastMenus++;
                    }
                }
                catch (Exception e) { it.Mod.Log.Warning($"Item '{it.Id}': menu '{key}' could not be changed: {Guard.Unwrap(e).Message}"); }
                // The item is grouped under the shop even when the list was null or could not be
                // changed, so companies still get a price for it.
                if (!byShop.TryGetValue(shop.Pointer, out List<ModItem>? onShop)) byShop[shop.Pointer] = onShop = new List<ModItem>();
                if (!onShop.Contains(it)) onShop.Add(it);
            }

        // The company stock: the same shops as an instance dictionary, keyed by PRESET. Written
        // only where the item is absent, so a price already drawn survives.
        if (byShop.Count == 0) return;
        CityData city = CityData.Instance;
        Il2CppSystem.Collections.Generic.List<Company>? dir = city != null ? city.companyDirectory : null;
        if ((object?)dir == null) return;
        int stocked = 0;
        for (int ci = 0; ci < dir.Count; ci++)
        {
            Company co = dir[ci];
            if ((object)co == null) continue;
            try
            {
                Il2CppSystem.Collections.Generic.List<MenuPreset>? menus = co.preset != null ? co.preset.menus : null;
                if ((object?)menus == null) continue;
                bool any = false;
                for (int mi = 0; mi < menus.Count; mi++)
                {
                    MenuPreset m = menus[mi];
                    // Only menus that matched an item above are considered, compared by native
                    // pointer.
                    if ((object)m == null || !byShop.TryGetValue(m.Pointer, out List<ModItem>? onShop)) continue;
                    Il2CppSystem.Collections.Generic.Dictionary<InteractablePreset, int>? prices = co.prices;
                    if ((object?)prices == null) continue;
                    foreach (ModItem it in onShop)
                        if (!prices.ContainsKey(it.GamePreset!))
                        {
                            // Existing entries are left alone, so a price the company already has
                            // is kept.
                            prices[it.GamePreset!] = PriceAt(co, it.GamePreset!);
                            any = true;
                        }
                }
                if (any) stocked++;
            }
            catch (Exception e) { Kit.Log?.LogWarning($"Items: company stock could not be changed: {Guard.Unwrap(e).Message}"); }
        }
        // The log line reports this call's company count next to the running menu total.
        LastCompanies += stocked;
        Kit.Log?.LogInfo($"Items: custom items stocked in {stocked} shop(s) and {LastMenus} menu list(s).");
    }

    /// <summary>The price at a company: the product's value range, placed by the district's land value.</summary>
    private static int PriceAt(Company co, InteractablePreset p)
    {
        // The value range as x = minimum and y = maximum.
        Vector2 r = p.value;
        float land = 0f;
        try
        {
            CityTile? tile = co.address != null && co.address.building != null ? co.address.building.cityTile : null;
            // Worked example: value (10, 30) and landValue 2 give land 0.5 and a price of 10 + 20
            // × 0.5 = 20. A land value of 4 or more clamps to the maximum. With no tile, or on an
            // error, land stays 0 and the price is the minimum.
            if (tile != null) land = (int)tile.landValue / 4f;
        }
        catch { }
        return Mathf.RoundToInt(r.x + (r.y - r.x) * Mathf.Clamp01(land));
    }

    private static bool Contains(Il2CppSystem.Collections.Generic.List<InteractablePreset> list, InteractablePreset p)
    {
        for (int i = 0; i < list.Count; i++)
        {
            InteractablePreset e = list[i];
            // Compares native pointers rather than wrapper objects, so two wrappers around the
            // same preset count as equal.
            if ((object)e != null && e.Pointer == p.Pointer) return true;
        }
        return false;
    }

    internal static void OnWorldGone()
    {
        foreach ((MenuPreset shop, InteractablePreset product) in _added)
        {
            try
            {
                Il2CppSystem.Collections.Generic.List<InteractablePreset>? list = shop.itemsSold;
                if ((object?)list == null) continue;
                // Walks backwards so that RemoveAt does not skip the entry after each removal;
                // every matching entry is removed.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    InteractablePreset e = list[i];
                    if ((object)e != null && e.Pointer == product.Pointer) list.RemoveAt(i);
                }
            }
            catch { }
        }
        // The record is cleared even for pairs whose removal threw.
        _added.Clear();
    }
}

/// <summary>
/// Items' single install point.
/// </summary>
internal sealed class ItemsKitModule : IKitModule
{
    public int Order => 46;

    public void Init()
    {
        ItemEvents.Init();
        ItemActions.Init();
        // Item hooks are ensured when the main menu is ready, before any world loads.
        Sod.Game.MainMenuReadyEvent.Subscribe(Kit.Self,
            (GameEventArgs _) => ItemGuard.EnsureHooks(), Run.OnceGame);
        // Shops are stocked first, then items are placed in the new city, for every registered
        // item.
        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self,
            (GameEventArgs _) => { ItemShopStock.OnWorldReady(); ItemActions.PlaceInNewCity(ItemRegistry.All); }, Run.OnceGame);
        // Shop additions are undone before ItemGuard's own cleanup.
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self,
            (GameEventArgs _) => { ItemShopStock.OnWorldGone(); ItemGuard.OnWorldGone(); }, Run.OnceGame);
    }
}
