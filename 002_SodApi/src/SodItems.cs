/*
 * Holds the public face of a custom item. ModItem stores the item's identity, settings filled in
 * by internal code, and the game preset it becomes once registered. It hands actions such as
 * giving, spawning, counting and taking over to ItemActions, and hands effect and registration
 * queries to ItemRegistry. Each ModItem owns four events (picked up, dropped, used and consumed),
 * and each event is built with the matching ItemEvents Ensure method. ItemEventArgs carries what
 * one such event reports, including which custom item was involved, if any.
 */
using System;
using System.Collections.Generic;

namespace SodApi;

public sealed class ItemEventArgs : PlayerEventArgs
{
    internal ItemEventArgs() { }

    public ItemEventKind Kind { get; internal set; }

    public ModItem? Item { get; internal set; }
    /// <summary>
    /// True only when the event concerns a custom ModItem, not a base game item.
    /// </summary>
    public bool IsCustom => Item != null;
    public string PresetName { get; internal set; } = "";
    public string DisplayName { get; internal set; } = "";
    public InteractableRef ItemRef { get; internal set; }
    public Interactable? ItemNative { get; internal set; }

    public bool IsThrown { get; internal set; }

    public string Action { get; internal set; } = "";
    public bool IsFinished { get; internal set; }
    public float Remaining { get; internal set; }

    /// <summary>
    /// The Action text is shown only for Used events.
    /// </summary>
    public override string ToString() => $"{Kind} {PresetName} by {Player}{(Kind == ItemEventKind.Used ? " (" + Action + ")" : "")}, {Origin}";
}

/// <summary>
/// A custom item added by a mod.
/// </summary>
public sealed class ModItem
{
    /// <summary>
    /// Derived from the preset name through ItemRegistry.DdsId, and used as the base of DdsBlockId.
    /// </summary>
    internal readonly string DdsMessageId;
    internal readonly string DdsBlockId;
    internal readonly SodEvent<ItemEventArgs> PickedUpEvent;
    internal readonly SodEvent<ItemEventArgs> DroppedEvent;
    internal readonly SodEvent<ItemEventArgs> UsedEvent;
    internal readonly SodEvent<ItemEventArgs> ConsumedEvent;
    /// <summary>
    /// Menu names this item is sold at. ItemShopStock matches each one case-insensitively against a
    /// menu's asset name or displayed name, and warns when none matches.
    /// </summary>
    internal readonly List<string> ShopList = new();
    /// <summary>
    /// Effect values per stat, exposed read-only through Effects.
    /// </summary>
    internal readonly Dictionary<ItemStat, float> EffectMap = new();

    internal ModItem(ModContext mod, string id, string presetName, LocalizedText? name)
    {
        Mod = mod;
        Id = id;
        PresetName = presetName;
        // Without a given name, the item's id is used as its name.
        Name = name ?? new LocalizedText(id);
        DdsMessageId = ItemRegistry.DdsId(presetName);
        // The block id is the message id with "-b" appended.
        DdsBlockId = DdsMessageId + "-b";
        // Event names include the item id; for example, id "lamp" gives "Item[lamp].PickedUp".
        PickedUpEvent = new SodEvent<ItemEventArgs>($"Item[{id}].PickedUp", ItemEvents.EnsurePickup);
        DroppedEvent = new SodEvent<ItemEventArgs>($"Item[{id}].Dropped", ItemEvents.EnsureDrop);
        UsedEvent = new SodEvent<ItemEventArgs>($"Item[{id}].Used", ItemEvents.EnsureUse);
        ConsumedEvent = new SodEvent<ItemEventArgs>($"Item[{id}].Consumed", ItemEvents.EnsureConsume);
    }

    internal bool ClearBaseEffects, Sealed;
    internal string? IconSprite, IconPath, ImageSprite, ImagePath;

    internal Action<ItemEventArgs>? UseCallback;
    internal Action<ItemEventArgs>? ConsumeCallback;
    /// <summary>
    /// Null until the item is registered. ItemShopStock assumes it is set once ItemRegistry.IsLive
    /// passes.
    /// </summary>
    internal InteractablePreset? GamePreset;
    internal InteractablePreset? BaseGamePreset;
    internal nint RegisteredIn;
    /// <summary>
    /// Set by ModItems.Dispose when the owning mod goes away; StockNow then skips the item.
    /// </summary>
    internal bool Disposed;

    public string Id { get; }
    public ModContext Mod { get; }
    public string PresetName { get; }
    public LocalizedText Name { get; }

    /// <summary>The description the game shows.</summary>
    public LocalizedText? Description { get; internal set; }

    public string? BaseName { get; internal set; }

    // The reading and shop surface.
    internal LocalizedText? ReadText;
    internal Func<InteractableRef, string>? ReadFunc;
    internal float? PortionsValue, MassValue;

    /// <summary>
    /// Read-only through MinValue and MaxValue; both are null when no value range has been set.
    /// </summary>
    internal int? ValueMin, ValueMax;

    public int? MinValue => ValueMin;
    public int? MaxValue => ValueMax;
    public float? Portions => PortionsValue;
    public ItemPlacement? WorldSpawn => SpawnWhere;
    // Where and how many the world starts with.
    internal ItemPlacement? SpawnWhere;
    /// <summary>
    /// How many copies the world starts with, used together with SpawnWhere.
    /// </summary>
    internal int SpawnMin, SpawnMax;

    public IReadOnlyDictionary<ItemStat, float> Effects => EffectMap;
    public bool IsReadable => ReadText != null || ReadFunc != null;
    public IReadOnlyList<string> SoldAt => ShopList;
    /// <summary>
    /// Requires both a game preset and a live registry entry, so an item registered in an earlier
    /// world can report false.
    /// </summary>
    public bool IsRegistered => GamePreset != null && ItemRegistry.IsLive(this);
    public InteractablePreset? Preset => GamePreset;
    public InteractablePreset? BasePreset => BaseGamePreset;

    public bool IsConsumable => ItemRegistry.IsConsumable(this);
    public float EffectOf(ItemStat stat) => ItemRegistry.EffectOf(this, stat);

    public InteractableRef Give() => ItemActions.Give(this);

    /// <summary>Hand this item to a specific player.</summary>
    public bool Give(PlayerRef player) => ItemActions.Give(this, player);
    public InteractableRef Spawn(UnityEngine.Vector3 position, UnityEngine.Quaternion? rotation = null)
        => ItemActions.Spawn(this, position, rotation);

    /// <summary>Put one in a room.</summary>
    public InteractableRef Spawn(RoomRef room) => ItemActions.Spawn(this, room);

    /// <summary>Whether an interactable was made from this item.</summary>
    public bool Is(Interactable item) => ItemActions.Is(this, item);
    /// <summary>
    /// Passes the wrapped native interactable to the same check as the overload above.
    /// </summary>
    public bool Is(InteractableRef item) => ItemActions.Is(this, item.Native);

    /// <summary>How many are in the inventory right now.</summary>
    public int CountInInventory => ItemActions.CountInInventory(this);
    public int CountIn(CitizenRef citizen) => ItemActions.CountIn(this, citizen);
    /// <summary>
    /// Counts the list FindIn returns, so both calls see the same items.
    /// </summary>
    public int CountIn(AddressRef address) => ItemActions.FindIn(this, address).Count;
    public IReadOnlyList<InteractableRef> FindIn(AddressRef address) => ItemActions.FindIn(this, address);
    public int TakeFromInventory(int count = 1) => ItemActions.TakeFromInventory(this, count);

    /// <summary>Fires when a player picks the item up.</summary>
    public SodEvent<ItemEventArgs> PickedUp { get => PickedUpEvent; set { } }
    /// <summary>Fires when it is dropped.</summary>
    public SodEvent<ItemEventArgs> Dropped { get => DroppedEvent; set { } }
    /// <summary>Fires when it is used.</summary>
    public SodEvent<ItemEventArgs> Used { get => UsedEvent; set { } }
    /// <summary>Fires when it is consumed.</summary>
    public SodEvent<ItemEventArgs> Consumed { get => ConsumedEvent; set { } }

    /// <summary>
    /// The mod id is read with a null-conditional, so a missing mod shows as "()".
    /// </summary>
    public override string ToString() => PresetName + " (" + Mod?.Id + ")";
}
