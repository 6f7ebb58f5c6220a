using System;
using System.Collections.Generic;
using System.Linq;
using SodApi.Net.Abstractions;
using System.Text.Json;

namespace SodApi;

/// <summary>Fluent declaration for a ModListing.</summary>
public sealed class ListingBuilder {
    /// <summary>
    /// The listing is changed in place, so every call edits the listing that Declare returns and
    /// stores.
    /// </summary>
    private readonly ModListing _l;
    internal ListingBuilder(ModListing l) { _l = l; }
    /// <summary>Adds a filter; a place fits only when every filter agrees.</summary>
    public ListingBuilder Where(Func<AddressRef, bool> filter) { if (filter != null) _l.Filters.Add(filter); return this; }
    /// <summary>Places whose company preset has one of these names.</summary>
    public ListingBuilder Companies(params string[] presets) {
        // Preset names match regardless of case. A null array leaves the set empty, so this filter
        // then rejects every place.
        var set = new HashSet<string>(presets ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // Reading native game objects can throw. A throw counts as not fitting instead of breaking
        // the menu.
        return Where(a => { try { var p = a.Native?.company?.preset; return p != null && set.Contains(p.name); } catch { return false; } });
    }
    /// <summary>Any address with a company - a bank, a pharmacy, every shop.</summary>
    public ListingBuilder Businesses() => Where(a => { try { return a.Native?.company != null; } catch { return false; } });
    /// <summary>Any address with a residence.</summary>
    public ListingBuilder Residences() => Where(a => { try { return a.Native?.residence != null; } catch { return false; } });
    /// <summary>An explicit list of addresses.</summary>
    public ListingBuilder Addresses(params AddressRef[] addresses) {
        // Addresses match by id only, and duplicates collapse. A null array rejects every place.
        var set = new HashSet<int>(); foreach (var a in addresses ?? Array.Empty<AddressRef>()) set.Add(a.Id);
        return Where(a => set.Contains(a.Id));
    }
    /// <summary>A fixed purchase price in crows.</summary>
    public ListingBuilder Price(int crows) { _l.PriceFn = _ => crows; return this; }
    /// <summary>
    /// A null function is ignored, so the earlier price stays.
    /// </summary>
    public ListingBuilder Price(Func<AddressRef, int> price) { if (price != null) _l.PriceFn = price; return this; }
    /// <summary>Crows a day it pays its owner once it's theirs.</summary>
    public ListingBuilder Income(int crowsPerDay) { _l.IncomeFn = _ => crowsPerDay; return this; }
    /// <summary>
    /// Unlike Price, a null here clears the income, and Daily then counts it as 0.
    /// </summary>
    public ListingBuilder Income(Func<AddressRef, int> perDay) { _l.IncomeFn = perDay; return this; }
    /// <summary>Crows a day it costs its owner once it's theirs.</summary>
    public ListingBuilder Upkeep(int crowsPerDay) { _l.UpkeepFn = _ => crowsPerDay; return this; }
    /// <summary>What Sell pays back of the purchase price. 0 is a one-way purchase; 1 is full refund.</summary>
    public ListingBuilder SellBack(float share) { _l.SellShare = Math.Clamp(share, 0, 1); return this; }
    /// <summary>Whether the owner is given the keys on purchase.</summary>
    public ListingBuilder Keys(bool give = true) { _l.GiveKeys = give; return this; }
    /// <summary>Owned places are off-limits to everyone but their owner.</summary>
    public ListingBuilder Private(bool on = true) { _l.IsPrivate = on; return this; }
    /// <summary>Show or hide the listing's own Buy / Sell menu entry. When hidden, the purchase comes from somewhere else.</summary>
    public ListingBuilder BuyAction(bool show = true) { _l.BuyAction = show; return this; }
    /// <summary>Extra condition to buy, with the explanation the player sees when it says no - "Pay the tolls first."</summary>
    public ListingBuilder Requires(Func<PlayerRef, bool> canBuy, LocalizedText reason = null) { _l.CanBuyFn = canBuy; _l.CanBuyReason = reason; return this; }
    /// <summary>
    /// Runs on the host after the title is recorded. It also runs for HostGive, with an amount of
    /// 0.
    /// </summary>
    public ListingBuilder OnBought(Action<PropertyArgs> handler) { _l.BoughtFn = handler; return this; }
    /// <summary>
    /// Runs on the host after the title is removed. It also runs for HostTake, with an amount of 0.
    /// </summary>
    public ListingBuilder OnSold(Action<PropertyArgs> handler) { _l.SoldFn = handler; return this; }
}

/// <summary>Ownership, income and purchase UI for declared addresses.</summary>
internal static class PropertyEngine {
    /// <summary>
    /// This same name is allowed for client relay in Init, so clients can reach the host on it.
    /// </summary>
    const string Channel = "sodapi.property";

    /// <summary>Save shape: address id string to title.</summary>
    internal sealed class PropDto { public string L { get; set; } = ""; public string O { get; set; } = ""; public string N { get; set; } = ""; public long D { get; set; } public int Pr { get; set; } public int P { get; set; } }


    /// <summary>
    /// Keys are "modid/id", compared without case. Access is locked because Declare and Find may
    /// run off the main thread.
    /// </summary>
    static readonly Dictionary<string, ModListing> _listings = new Dictionary<string, ModListing>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps an address id, stored as a string, to its title. The host records deals and money here.
    /// </summary>
    static SaveSlot<Dictionary<string, PropDto>> _slot;

    /// <summary>
    /// The menu entry and trespass rule are installed once, on the first Declare.
    /// </summary>
    static bool _ui;

    static LocalizedText T(string en, string ru) => new LocalizedText(en, ("Russian", ru));

    internal static void Init() {
        _slot = Kit.Self.Save.Slot("property", () => new Dictionary<string, PropDto>(), 1);
        // Any change to the titles may bring a new one for the local player, so keys are checked
        // again.
        _slot.Changed.Subscribe(Kit.Self, _ => GiveKeys());
        KitChannels.On(Channel, OnReceive, Kit.Self);
        NetService.AllowClientRelay(Channel);
        Kit.Self.Ticks.Every(3, "Property", Tick);

        // A brand-new game: titles and keys from the old one are gone. SaveSlot already reloaded its data;
        // this only forgets which doors WE had already been given.
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => { _keyed.Clear(); _lastDay = -1; });
    }

    /// <summary>
    /// Declaring is idempotent per key. A second call returns the first listing and never runs its
    /// configure.
    /// </summary>
    internal static ModListing Declare(ModContext mod, string id, LocalizedText name, Action<ListingBuilder> configure) {
        var key = mod.Id + "/" + id;
        lock (_listings) if (_listings.TryGetValue(key, out var existing)) return existing;
        var l = new ModListing(mod, id, name);
        configure?.Invoke(new ListingBuilder(l));
        lock (_listings) _listings[key] = l;
        if (!_ui) { _ui = true; Install(); }
        return l;
    }

    /// <summary>
    /// A null or empty key finds nothing.
    /// </summary>
    internal static ModListing Find(string key) { if (string.IsNullOrEmpty(key)) return null; lock (_listings) return _listings.TryGetValue(key, out var l) ? l : null; }
    /// <summary>
    /// Returns a copy, so callers can enumerate it without holding the lock.
    /// </summary>
    internal static List<ModListing> All() { lock (_listings) return new List<ModListing>(_listings.Values); }

    /// <summary>A listing counts only while its mod is on.</summary>
    static bool Live(ModListing l) => l != null && !l.Mod.IsDisabled && !l.Mod.IsSessionOff;

    // ---------------------------------------------------------------- reads

    internal static PropDto Dto(AddressRef a) => _slot?.Value is { } m && a.IsValid && m.TryGetValue(a.Id.ToString(), out var d) ? d : null;

    /// <summary>The owner of the address, under this listing if one is given. Default none.</summary>
    internal static PlayerRef Owner(AddressRef a, ModListing l) { var d = Dto(a); return d == null || (l != null && d.L != l.Key) ? PlayerRef.None : WorkEngine.PlayerOf(d.O); }

    /// <summary>Addresses `p` owns, under this listing if one is given.</summary>
    internal static List<AddressRef> OwnedBy(PlayerRef p, ModListing l) {
        var r = new List<AddressRef>();
        var mine = _slot?.Value; if (mine == null) return r;
        var key = WorkEngine.KeyOf(p);
        // Entries whose key isn't a number are skipped instead of throwing.
        foreach (var kv in mine) { if (kv.Value.O != key) continue; if (l != null && kv.Value.L != l.Key) continue; if (int.TryParse(kv.Key, out var id)) r.Add(new AddressRef(id)); }
        return r;
    }

    /// <summary>
    /// A place fits when it is a real indoor address with rooms and every filter returns true. A
    /// filter that throws counts as a no.
    /// </summary>
    internal static bool Fits(ModListing l, AddressRef a) {
        try {
            var nl = a.Native;
            // No rooms means the game hasn't decided where in the building this is, and most of the rest of the
            // game asks rooms, not addresses, for where you are.
            if (nl == null || nl.isLobby || nl.isOutside || nl.isOutsideAddress || nl.rooms == null || nl.rooms.Count == 0) return false;
            // Filters run under the mod's own site, so a failing filter is attributed to that mod.
            foreach (var f in l.Filters) if (!l.Mod.Site("Listing " + l.Id + " filter").TryInvoke<bool>(() => f(a), out var ok) || !ok) return false;
            return true;
        } catch { return false; }
    }

    // Whether the listing's buy condition lets this player buy; a condition that throws counts as a no.
    static bool MayBuy(ModListing l, PlayerRef p) =>
        l.CanBuyFn == null || (l.Mod.Site("Listing " + l.Id + " requires").TryInvoke<bool>(() => l.CanBuyFn(p), out var ok) && ok);

    /// <summary>
    /// Net per day. Income 50 and upkeep 20 give 30. Upkeep 15 alone gives -15. A function that
    /// throws counts as 0.
    /// </summary>
    internal static int Daily(ModListing l, AddressRef a) {
        var inc = l.IncomeFn == null ? 0 : l.Mod.Site("Listing " + l.Id + " income").TryInvoke<int>(() => l.IncomeFn(a), out var i) ? i : 0;
        var up  = l.UpkeepFn == null ? 0 : l.Mod.Site("Listing " + l.Id + " upkeep").TryInvoke<int>(() => l.UpkeepFn(a), out var u) ? u : 0;
        return inc - up;
    }

    /// <summary>The one listing this address answers to: its own, else the first live one that would offer it.</summary>
    static ModListing ListingFor(AddressRef a) {
        var d = Dto(a);
        // An owned place answers only to the listing that holds its title, even if others would
        // fit. If that listing's mod is off, there is no entry at all.
        if (d != null) { var own = Find(d.L); return Live(own) ? own : null; }
        // An unowned place goes to the first live listing that shows a Buy entry and fits, in
        // dictionary order.
        foreach (var l in All()) if (Live(l) && l.BuyAction && Fits(l, a)) return l;
        return null;
    }

    // --------------------------------------------------------- purchase and sale

    internal static bool Request(ModContext caller, string op, ModListing l, AddressRef a) {
        // Work is queued to the main thread. True here means queued, not done.
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(caller, () => Request(caller, op, l, a)); return true; }
        // These checks only spare a round trip, using this machine's view. The host checks the
        // deal again in Host.
        if (!GameState.WorldReady || !Live(l) || !a.IsValid) return false;
        if (op == "buy") {
            if (Dto(a) != null) { Tell(PlayerRef.Local, T("This place already has an owner.", "У этого места уже есть владелец."), NotifyStyle.Warning); return false; }
            if (!Fits(l, a)) return false;
            if (!MayBuy(l, PlayerRef.Local)) { Tell(PlayerRef.Local, l.CanBuyReason ?? T("You can't buy this.", "Вам это не купить."), NotifyStyle.Warning); return false; }
            if (Sod.Player.Money < l.PriceOf(a)) { Tell(PlayerRef.Local, T("Not enough money.", "Не хватает денег."), NotifyStyle.Warning); return false; }
        }
        // Only a client sends. True then means the message went out, not that the deal happened.
        if (Sod.Session.IsAuthority) return Host(op, PlayerRef.Local, l, a);
        try { return KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(new Msg { O = op, L = l.Key, A = a.Id }), Target.Host); }
        catch { return false; }
    }

    /// <summary>
    /// The message carries the operation, the listing key and the address id. The host works out
    /// price, owner and fit itself.
    /// </summary>
    sealed class Msg { public string O { get; set; } = ""; public string L { get; set; } = ""; public int A { get; set; } }
    /// <summary>
    /// The time of each player's last request, keyed by player id.
    /// </summary>
    static readonly Dictionary<ushort, double> _rate = new Dictionary<ushort, double>();

    static void OnReceive(PlayerRef from, byte[] data) {
        // Oversized, local or non-host deliveries are dropped before any parsing.
        if (data == null || data.Length > 1024 || from.IsLocal || !Sod.Session.IsHost) return;
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => OnReceive(from, data)); return; }
        var now = Ticks.Now;      // one request a second per player
        if (_rate.TryGetValue(from.Id, out var t) && now - t < 1) return;
        // The stamp is set before parsing, so a malformed message also uses up that player's
        // second.
        _rate[from.Id] = now;
        Msg m; try { m = JsonSerializer.Deserialize<Msg>(data); } catch { return; }
        var l = Find(m?.L);
        // Only buy and sell come over the wire. Giving and taking places are host-local only.
        if (m == null || !Live(l) || (m.O != "buy" && m.O != "sell")) return;
        Host(m.O, from, l, new AddressRef(m.A));
    }

    /// <summary>Host-authoritative deal: the request carries only the address, and the host does its own checking.</summary>
    static bool Host(string op, PlayerRef p, ModListing l, AddressRef a) {
        try {
            var who = WorkEngine.KeyOf(p); var mine = Dto(a);
            if (op == "buy") {
                if (mine != null || !Fits(l, a)) return false;
                if (!MayBuy(l, p)) return false;
                int price = l.PriceOf(a);
                // A buy over an unowned place writes a fresh title, so there is no pending credit
                // to carry over.
                Assign(l, a, p, price);                                   // the till first: a crash can lose one payment, not be cheated out of one
                if (price > 0) new PlayerInfo(p).GiveMoney(-price, false);
                Tell(p, new LocalizedText(() => string.Format(T("You bought {0} for {1} cr.", "Вы купили {0} за {1} кр.").Resolve(), a.Name, price)), NotifyStyle.Success);
                Fire(l, l.BoughtFn, l.BoughtEvent, a, p, price, "bought");
                return true;
            }
            // A sale needs the seller to hold the title under this very listing, and the listing
            // to allow any sell-back.
            if (mine == null || mine.O != who || mine.L != l.Key || l.SellShare <= 0) return false;
            // Math.Round rounds halves to even. Paid 1000 at share 0.5 gives 500, and paid 5 at
            // 0.5 gives 2.
            int back = (int)Math.Round(mine.Pr * l.SellShare);
            // The title goes first, matching the buy, so a throw while paying leaves the place
            // sold.
            Remove(a);
            if (back > 0) new PlayerInfo(p).GiveMoney(back, false);
            Tell(p, new LocalizedText(() => string.Format(T("You sold {0} for {1} cr.", "Вы продали {0} за {1} кр.").Resolve(), a.Name, back)), NotifyStyle.Success);
            Fire(l, l.SoldFn, l.SoldEvent, a, p, back, "sold");
            return true;
        } catch (Exception e) { Kit.Self.Log.Warning("Property: " + op + " failed: " + Guard.Unwrap(e).Message); return false; }
    }

    /// <summary>Hands a place to a player without a purchase. No money moves: the host records what is already true.</summary>
    internal static bool HostGive(ModListing l, AddressRef a, PlayerRef p) {
        if (!GameState.WorldReady || !Sod.Session.IsAuthority || !a.IsValid) return false;
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(l.Mod, () => HostGive(l, a, p)); return true; }
        // An invalid player means the local player.
        var to = p.IsValid ? p : PlayerRef.Local;
        // The price is recorded as 0, so selling this place back later refunds nothing. Any
        // existing title at the address is replaced.
        Assign(l, a, to, 0);
        Fire(l, l.BoughtFn, l.BoughtEvent, a, to, 0, "bought");
        return true;
    }

    /// <summary>Removes this listing's title from an address without paying anyone back.</summary>
    internal static bool HostTake(ModListing l, AddressRef a) {
        if (!GameState.WorldReady || !Sod.Session.IsAuthority) return false;
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(l.Mod, () => HostTake(l, a)); return true; }
        var d = Dto(a); if (d == null || d.L != l.Key) return false;          // somebody else's title is not ours to lose
        // The owner is read from the record before it is removed. It is invalid when that owner is
        // not in the world.
        var owner = WorkEngine.PlayerOf(d.O);
        Remove(a);
        Fire(l, l.SoldFn, l.SoldEvent, a, owner, 0, "sold");
        return true;
    }

    static void Assign(ModListing l, AddressRef a, PlayerRef p, int price) {
        var key = WorkEngine.KeyOf(p); var name = p.IsValid ? p.Name : "";
        var day = Sod.Time.Now.DayIndex;
        // A whole new record replaces any earlier one at this address, including its pending
        // credit.
        _slot.Update(map => { map[a.Id.ToString()] = new PropDto { L = l.Key, O = key, N = name ?? "", D = day, Pr = price }; return map; });
    }

    static void Remove(AddressRef a) => _slot.Update(map => { map.Remove(a.Id.ToString()); return map; });

    static void Fire(ModListing l, Action<PropertyArgs> fn, SodEvent<PropertyArgs> ev, AddressRef a, PlayerRef p, int amount, string what) {
        var args = new PropertyArgs { Listing = l, Address = a, Player = p, Amount = amount }.Stamp(Origin.Local, p, true);
        // The mod's handler runs first, under its site, then the public event is raised.
        if (fn != null) l.Mod.Site("Listing " + l.Id + " " + what).Invoke(() => fn(args));
        ev.Raise(args);
    }

    static void Tell(PlayerRef p, LocalizedText text, NotifyStyle style) {
        // A notice is best effort. Locally or in single player it goes to this screen, otherwise
        // to that player.
        try { Sod.Hud.Notify(text, style, p.IsLocal || !Sod.Session.IsMultiplayer ? Audience.Local : Audience.Player(p)); } catch { }
    }

    // --------------------------------------------------------------- keys and the day

    static readonly HashSet<int> _keyed = new HashSet<int>();

    /// <summary>
    /// Each address is keyed at most once per world, and _keyed is cleared on unload. It is marked
    /// before AddKey, so a throwing AddKey is not retried every tick.
    /// </summary>
    static void GiveKeys() {
        if (!GameState.WorldReady) return;
        var mine = _slot?.Value; if (mine == null) return;
        var me = WorkEngine.KeyOf(PlayerRef.Local);
        foreach (var kv in mine) {
            if (kv.Value.O != me || !int.TryParse(kv.Key, out var id) || _keyed.Contains(id)) continue;
            var l = Find(kv.Value.L);
            if (!Live(l) || !l.GiveKeys) continue;
            _keyed.Add(id);
            try { PlayerImpl.AddKey(new AddressRef(id).Native, true); } catch { }
        }
    }

    /// <summary>
    /// Null gives no opinion, false lets the player through and true forbids entry. It is judged
    /// for the local player on each machine.
    /// </summary>
    static bool? Trespass(TrespassInfo t) {
        var mine = _slot?.Value; if (mine == null || mine.Count == 0) return null;
        var a = t.Address; if (!a.IsValid || !mine.TryGetValue(a.Id.ToString(), out var d)) return null;
        var l = Find(d.L); if (!Live(l)) return null;
        if (d.O == WorkEngine.KeyOf(PlayerRef.Local)) return false;          // through the owner's own door is the point of owning it
        return l.IsPrivate ? true : (bool?)null;                             // ours to seal; the rest of the world keeps passing through
    }

    /// <summary>
    /// -1 means no day has been seen yet in this world.
    /// </summary>
    static long _lastDay = -1;

    static void Tick() {
        if (!GameState.WorldReady) return;
        GiveKeys();
        if (!Sod.Session.IsAuthority) return;      // money is the host's to record
        PayPending();                              // co-op: pay credit held for owners who are in the world now
        long day = Sod.Time.Now.DayIndex;
        // The first tick after loading, or a clock that went backwards, only records the day. Days
        // before that are not paid.
        if (_lastDay < 0 || day < _lastDay) { _lastDay = day; return; }
        var mine = _slot.Value;
        if (day == _lastDay || mine == null) return;
        // For example, last day 3 and today 12 gives 9, capped to 7. One turned day gives 1.
        int days = (int)Math.Min(7, day - _lastDay);     // bound the catch-up after a long nap: seven, not twenty-odd

        _lastDay = day;
        // A named owner who's here gets paid the moment the day turns, and one who's away gets it the next
        // time they're in. Snapshot first, so paying can't change the map while it is being enumerated.
        var due = new List<(string key, PropDto d, ModListing l, int amount)>();
        foreach (var kv in mine) {
            var l = Find(kv.Value.L);
            if (!Live(l) || !int.TryParse(kv.Key, out var id)) continue;
            // Negative amounts charge upkeep.
            var amount = Daily(l, new AddressRef(id)) * days;
            if (amount != 0) due.Add((kv.Key, kv.Value, l, amount));
        }
        // Keys here already parsed in the snapshot, so int.Parse can't fail.
        foreach (var (key, d, l, amount) in due) Payout(l, new AddressRef(int.Parse(key)), d, amount);
    }

    /// <summary>Pays out credit held for owners who were away and are now in the world. An owner who is
    /// still away keeps the credit until they're in the world.</summary>
    static void PayPending() {
        var mine = _slot?.Value; if (mine == null) return;
        var due = new List<(int id, PropDto d, ModListing l)>();
        foreach (var kv in mine) {
            if (kv.Value.P == 0) continue;
            // Only owners in the world now qualify. The rest keep their credit.
            if (!WorkEngine.PlayerOf(kv.Value.O).IsValid || !int.TryParse(kv.Key, out var id)) continue;
            var l = Find(kv.Value.L);
            if (Live(l)) due.Add((id, kv.Value, l));
        }
        foreach (var (id, d, l) in due) Payout(l, new AddressRef(id), d, 0);
    }

    /// <summary>One credit. `amount` is today's rate (0 when only draining pending till). With the owner
    /// away in co-op, the credit stays pending rather than vanishing.</summary>
    static void Payout(ModListing l, AddressRef a, PropDto d, int amount) {
        var to = WorkEngine.PlayerOf(d.O);
        // For example, today's 30 plus 60 held from before pays 90.
        int total = amount + d.P;
        if (!to.IsValid && Sod.Session.IsMultiplayer) {        // "the host" only means the host's money in a single-player save
            // The credit is added through a fresh lookup, so a title removed in the meantime takes
            // nothing.
            if (amount != 0) _slot.Update(map => { if (map.TryGetValue(a.Id.ToString(), out var cur)) cur.P += amount; return map; });
            return;
        }
        if (total == 0) return;
        var who = to.IsValid ? to : PlayerRef.Local;
        // Clear the till BEFORE paying, so a throw inside GiveMoney can't double it next tick.
        if (d.P != 0) _slot.Update(map => { if (map.TryGetValue(a.Id.ToString(), out var cur)) cur.P = 0; return map; });
        // A failure here is swallowed. The pending credit is already cleared, so it is lost rather
        // than paid twice.
        try { new PlayerInfo(who).GiveMoney(total, false); } catch { }
        Tell(who, new LocalizedText(() => string.Format(total > 0 ? T("{0}: +{1} cr", "{0}: +{1} кр.").Resolve() : T("{0}: {1} cr upkeep", "{0}: {1} кр. на содержание").Resolve(), a.Name, total)),
            total > 0 ? NotifyStyle.Success : NotifyStyle.Info);
        // Payouts raise only the public event. There is no per-listing handler.
        Fire(l, null, l.PaidEvent, a, who, total, "paid");
    }

    // --------------------------------------------------------------------------- UI

    static void Install() {
        // The trespass rule is registered once, together with the menu entry.
        RulesEngine.AddTrespass(Kit.Self, Trespass);

        // One entry for every listing: Buy where nobody owns the place, Sell where the player does.
        Sod.Content.Action(Kit.Self, "property.deal", T("Buy this place", "Купить помещение"))
            .Targets(ActionTargets.Furniture | ActionTargets.Doors | ActionTargets.Other)
            .Text(t => { var l = ListingFor(t.Address); return l == null ? T("Buy this place", "Купить помещение")
                : !Sod.Property.Owns(t.Address) ? new LocalizedText(() => string.Format(T("Buy {0} · {1} cr", "Купить: {0} · {1} кр.").Resolve(), l.Name.Resolve(), l.PriceOf(t.Address)))
                : new LocalizedText(() => string.Format(T("Sell {0}", "Продать: {0}").Resolve(), l.Name.Resolve())); })
            // Only where a listing offers the place, or where the player owns it and may sell it back.
            .When(t => { var a = t.Address; if (!a.IsValid) return false; var d = Dto(a);
                // Sell shows only to the owner, and only when the owning listing shows its entry
                // and pays anything back.
                if (d != null) { var l = Find(d.L); return Live(l) && l.BuyAction && l.SellShare > 0 && d.O == WorkEngine.KeyOf(PlayerRef.Local); } return ListingFor(a) != null; })
            .Priority(-8)
            .OnExecute(ctx => {
                // The listing is resolved again when clicked, since ownership may have changed
                // since the menu was built.
                var a = ctx.Address; var l = ListingFor(a); if (l == null) return;
                bool sell = Sod.Property.Owns(a);
                // The preview uses the same rounding as Host, but the host pays from its own
                // record.
                var d = Dto(a); int amount = sell ? (int)Math.Round((d?.Pr ?? 0) * l.SellShare) : l.PriceOf(a);
                int daily = l.DailyOf(a);
                var body = sell
                    ? new LocalizedText(() => string.Format(T("Sell {0} for {1} cr?", "Продать {0} за {1} кр.?").Resolve(), a.Name, amount))
                    : new LocalizedText(() => string.Format(T("Buy {0} for {1} cr?{2}", "Купить {0} за {1} кр.?{2}").Resolve(), a.Name, amount,
                        daily == 0 ? string.Empty : "\n" + string.Format(daily > 0 ? T("Earns {0} cr a day.", "Приносит {0} кр. в день.").Resolve() : T("Costs {0} cr a day.", "Обходится в {0} кр. в день.").Resolve(), Math.Abs(daily))));
                // Button 0 confirms, and any other choice cancels.
                Sod.Hud.Popup(l.Name, body, new[] { sell ? T("Sell", "Продать") : T("Buy", "Купить"), T("Cancel", "Отмена") },
                    i => { if (i == 0) { if (sell) l.Sell(a); else l.Buy(a); } });
            });
    }
}
