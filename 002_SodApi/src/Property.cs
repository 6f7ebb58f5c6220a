using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Il2CppInterop.Runtime;

namespace SodApi;

/// <summary>A mod's entry point for declaring and finding its own kinds of property.</summary>
public sealed class ModProperty
{
    private readonly ModContext _mod;

    internal ModProperty(ModContext mod) { _mod = mod; }

    /// <summary>Declares a mod-owned kind of ownership and returns its handle.</summary>
    public ModListing Listing(string id, LocalizedText name, Action<ListingBuilder>? configure = null)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A listing id is required.", nameof(id));
        // The id is trimmed, and the name falls back to the id.
        return PropertyEngine.Declare(_mod, id.Trim(), name ?? new LocalizedText(id), configure);
    }

    /// <summary>A kind this mod declared, by its id. Null when it hasn't been declared.</summary>
    public ModListing? Get(string id) =>
        string.IsNullOrWhiteSpace(id) ? null : PropertyEngine.Find(_mod.Id + "/" + id.Trim());
}

/// <summary>One kind of mod-owned property: where it fits, what it costs and what it
/// yields, and what happens when anyone buys or sells one.</summary>
public sealed class ModListing
{
    internal ModListing(ModContext mod, string id, LocalizedText name)
    {
        Mod = mod;
        Id = id;
        Name = name;
    }

    /// <summary>The mod that declared this. Ids here are unique within it only.</summary>
    public ModContext Mod { get; }

    /// <summary>The id as the mod declared it.</summary>
    public string Id { get; }

    /// <summary>The kit-wide <c>mod/listing</c> key, for cross-mod dependencies.</summary>
    public string Key => Mod.Id + "/" + Id;

    /// <summary>The display name.</summary>
    public LocalizedText Name { get; }

    internal readonly List<Func<AddressRef, bool>> Filters = new();
    /// <summary>
    /// Until a mod sets a price, every place costs 1000.
    /// </summary>
    internal Func<AddressRef, int> PriceFn = _ => 1000;
    internal Func<AddressRef, int>? IncomeFn;
    internal Func<AddressRef, int>? UpkeepFn;
    internal float SellShare = 0.5f;
    internal bool GiveKeys = true;
    internal bool IsPrivate;
    internal bool BuyAction = true;
    internal Func<PlayerRef, bool>? CanBuyFn;
    internal LocalizedText? CanBuyReason;
    internal Action<PropertyArgs>? BoughtFn;
    internal Action<PropertyArgs>? SoldFn;
    internal readonly SodEvent<PropertyArgs> BoughtEvent = new("Property.Bought");
    internal readonly SodEvent<PropertyArgs> SoldEvent = new("Property.Sold");
    internal readonly SodEvent<PropertyArgs> PaidEvent = new("Property.Paid");

    /// <summary>True when this kind could ever be sold at <paramref name="address"/>, on filters alone.</summary>
    public bool Fits(AddressRef address) => PropertyEngine.Fits(this, address);

    /// <summary>Its price right now, through the mod's callback under its guard.</summary>
    public int PriceOf(AddressRef address) => Mod.Site("Listing " + Id + " price")
        .TryInvoke(() => PriceFn(address), out var p) ? Math.Max(0, p) : 0;

    /// <summary>What this place yields or costs per day right now.</summary>
    public int DailyOf(AddressRef address) => PropertyEngine.Daily(this, address);

    /// <summary>Who owns this spot under this kind.</summary>
    public PlayerRef OwnerOf(AddressRef address) => PropertyEngine.Owner(address, this);

    /// <summary>True while this kind's deed is out on this place.</summary>
    public bool IsOwned(AddressRef address) => PropertyEngine.Dto(address)?.L == Key;

    /// <summary>Every spot of this kind the player owns; the local player by default.</summary>
    public IReadOnlyList<AddressRef> OwnedBy(PlayerRef player = default) =>
        PropertyEngine.OwnedBy(player.IsValid ? player : PlayerRef.Local, this);

    /// <summary>Buys this spot for this kind, on behalf of the calling mod.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Buy(AddressRef address) => PropertyEngine.Request(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "buy", this, address);

    /// <summary>Sells this spot back, as <see cref="Buy"/> does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Sell(AddressRef address) => PropertyEngine.Request(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "sell", this, address);

    /// <summary>Deeds a spot to a player without a price. Host only.</summary>
    public bool Give(AddressRef address, PlayerRef player) => PropertyEngine.HostGive(this, address, player);

    /// <summary>Takes the deed back without a sale. Host only.</summary>
    public bool Take(AddressRef address) => PropertyEngine.HostTake(this, address);

    /// <summary>Raised on each buy.</summary>
    public SodEvent<PropertyArgs> Bought { get => BoughtEvent; set { } }

    /// <summary>Raised on each sale.</summary>
    public SodEvent<PropertyArgs> Sold { get => SoldEvent; set { } }

    /// <summary>Raised when this kind is paid out.</summary>
    public SodEvent<PropertyArgs> Paid { get => PaidEvent; set { } }

    public override string ToString() => "ModListing(" + Key + ")";
}

/// <summary>The arguments of <see cref="ModListing.Bought"/>, <see cref="ModListing.Sold"/>
/// and <see cref="ModListing.Paid"/>: the kind, the place, and who — where it applies.</summary>
public sealed class PropertyArgs : SodEventArgs
{
    /// <summary>
    /// Only the kit creates these.
    /// </summary>
    internal PropertyArgs() { }

    /// <summary>The kind that was bought, sold or paid out.</summary>
    public ModListing Listing { get; internal set; } = null!;

    /// <summary>The place.</summary>
    public AddressRef Address { get; internal set; }

    /// <summary>Who bought, sold, or is paid.</summary>
    public PlayerRef Player { get; internal set; }

    /// <summary>The amount involved.</summary>
    public int Amount { get; internal set; }
}
