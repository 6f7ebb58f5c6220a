/*
 * Turns the local player's state and actions into SodEvents along two paths. Poll runs each frame,
 * compares cached values (location pointers, knockout flag, health, illegal flags, money) with the
 * current ones, and raises an event on a difference; the first read after priming is cleared only
 * fills the cache. Hook and patch callbacks cover discrete actions: a Before callback stores the
 * state before the game method runs in the HookArgs with Remember, and the After callback reads it
 * back with Recall to decide whether anything changed. Room, address, building and knockout
 * changes are also packed into EventWire messages for the other peers in multiplayer, and
 * OnReceive decodes them into the same events stamped with the sender.
 */
using System;
using SodApi.Net.Abstractions;
using Il2CppInterop.Runtime.InteropTypes;

namespace SodApi;

/// <summary>Local-player events. Room, location, building and knockout changes are forwarded to peers on <see cref="Channel"/>; a peer decodes them back into the same event, carrying the sender's <see cref="PlayerRef"/>.</summary>
internal static partial class PlayerEvents
{
    internal const string Channel = "sodapi.players.events";

    /// <summary>
    /// These kinds are the first byte of every forwarded message, and OnReceive switches on them. A
    /// kind it does not list falls through the switch and is dropped.
    /// </summary>
    private const byte KRoom = 1, KLocation = 2, KBuilding = 3, KKnockedOut = 4, KRecovered = 5;

    /// <summary>Health changes are reported at most every 0.25 s, unless a bound is crossed.</summary>
    private const double HealthInterval = 0.25;

    // ---- features & events -----------------------------------------------------------------------------------

    internal static readonly Feature Location = new Feature("Players.Location", null, () => _locPrimed = false, null);
    /// <summary>
    /// Poll-driven features install no hook. Their third argument clears the matching prime flag,
    /// so the next poll after it runs primes again instead of reporting a difference that built up
    /// while the feature was off.
    /// </summary>
    internal static readonly Feature Knockout = new Feature("Players.Knockout", null, () => _koPrimed = false, null);
    internal static readonly Feature Health = new Feature("Players.Health", null, () => _hpPrimed = false, null);
    internal static readonly Feature Illegal = new Feature("Players.Illegal", null, () => _illPrimed = false, null);
    /// <summary>
    /// Money is both hooked and polled. The AddMoney hook supplies a reason string, and PollMoney
    /// catches balance changes made any other way.
    /// </summary>
    internal static readonly Feature Money = new Feature("Players.Money",
        f => f.Hook(typeof(GameplayController), "AddMoney", MoneyBefore, MoneyAfter, true, new[] { "addVal" }),
        () => _moneyPrimed = false, null);
    internal static readonly Feature Damage = new Feature("Players.Damage",
        f => f.Hook(typeof(Player), "RecieveDamage", DamageBefore, DamageAfter, false, new[] { "amount", "fromWho" }), null, null);
    /// <summary>
    /// Uses a patch class instead of a Hook so that its postfix can read the method's bool result
    /// and report only accepted pickups.
    /// </summary>
    internal static readonly Feature Pickup = new Feature("Players.Pickup",
        f => f.Patch(Sod.Reflect.Method(typeof(FirstPersonItemController), "PickUpItem", new[] { "pickUpThis" }), "FirstPersonItemController.PickUpItem", typeof(PickUpPatch), false), null, null);
    internal static readonly Feature Drop = new Feature("Players.Drop",
        f => f.Hook(typeof(FirstPersonItemController), "EmptySlot", DropBefore, DropAfter, false, new[] { "emptySlot" }), null, null);
    /// <summary>
    /// InteractionPatch filters the calls down to those where the acting Actor is the player.
    /// </summary>
    internal static readonly Feature WorldAction = new Feature("Players.Interaction",
        f => f.Patch(Sod.Reflect.Method(typeof(Interactable), "OnInteraction", new[] { "action", "who" }), "Interactable.OnInteraction", typeof(InteractionPatch), false), null, null);
    internal static readonly Feature ItemAction = new Feature("Players.ItemAction",
        f => f.Hook(typeof(FirstPersonItemController), "OnInteraction", ItemActionBefore, ItemActionAfter, false, new[] { "input" }), null, null);
    internal static readonly Feature Dialog = new Feature("Players.Dialog",
        f => f.Hook(typeof(InteractionController), "SetDialog", DialogBefore, DialogAfter, false, new[] { "val", "newTalkingTo" }), null, null);
    internal static readonly Feature Board = new Feature("Players.CaseBoard",
        f => f.Hook(typeof(InterfaceController), "SetDesktopMode", BoardBefore, BoardAfter, false, new[] { "val", "showPanels" }), null, null);
    internal static readonly Feature Teleport = new Feature("Players.Teleport", f =>
    {
        // Both methods share the same callbacks and the "ev.p" slot. Only TeleportAfter reads
        // teleportLocation and teleportYPostionOnly, which exist only on the Teleport overload.
        f.Hook(typeof(Player), "Teleport", TeleportBefore, TeleportAfter, false, new[] { "teleportLocation" });
        f.Hook(typeof(Player), "SetPosition", TeleportBefore, TeleportAfter, true, new[] { "newWorldPos" });
    }, null, null);

    /// <summary>
    /// The three location events share the Location feature, so enabling any of them turns on the
    /// single location watch in Poll.
    /// </summary>
    internal static readonly SodEvent<PlayerRoomChangedArgs> RoomChanged = EventBinding.Event<PlayerRoomChangedArgs>("Players.RoomChanged", new[] { Location });
    internal static readonly SodEvent<PlayerLocationChangedArgs> LocationChanged = EventBinding.Event<PlayerLocationChangedArgs>("Players.LocationChanged", new[] { Location });
    internal static readonly SodEvent<PlayerBuildingChangedArgs> BuildingChanged = EventBinding.Event<PlayerBuildingChangedArgs>("Players.BuildingChanged", new[] { Location });
    internal static readonly SodEvent<PlayerKnockedOutArgs> KnockedOut = EventBinding.Event<PlayerKnockedOutArgs>("Players.KnockedOut", new[] { Knockout });
    internal static readonly SodEvent<PlayerRecoveredArgs> Recovered = EventBinding.Event<PlayerRecoveredArgs>("Players.Recovered", new[] { Knockout });
    internal static readonly SodEvent<PlayerDamagedArgs> Damaged = EventBinding.Event<PlayerDamagedArgs>("Players.Damaged", new[] { Damage });
    internal static readonly SodEvent<PlayerHealthChangedArgs> HealthChanged = EventBinding.Event<PlayerHealthChangedArgs>("Players.HealthChanged", new[] { Health });
    internal static readonly SodEvent<PlayerMoneyChangedArgs> MoneyChanged = EventBinding.Event<PlayerMoneyChangedArgs>("Players.MoneyChanged", new[] { Money });
    internal static readonly SodEvent<PlayerItemArgs> ItemPickedUp = EventBinding.Event<PlayerItemArgs>("Players.ItemPickedUp", new[] { Pickup });
    internal static readonly SodEvent<PlayerItemArgs> ItemDropped = EventBinding.Event<PlayerItemArgs>("Players.ItemDropped", new[] { Drop });
    internal static readonly SodEvent<PlayerActionArgs> ActionPerformed = EventBinding.Event<PlayerActionArgs>("Players.ActionPerformed", new[] { WorldAction }, new[] { ItemAction });
    internal static readonly SodEvent<PlayerInteractionArgs> Interacted = EventBinding.Event<PlayerInteractionArgs>("Players.Interacted", new[] { WorldAction });
    internal static readonly SodEvent<PlayerDialogArgs> DialogStarted = EventBinding.Event<PlayerDialogArgs>("Players.DialogStarted", new[] { Dialog });
    internal static readonly SodEvent<PlayerDialogArgs> DialogEnded = EventBinding.Event<PlayerDialogArgs>("Players.DialogEnded", new[] { Dialog });
    internal static readonly SodEvent<PlayerIllegalArgs> IllegalStatusChanged = EventBinding.Event<PlayerIllegalArgs>("Players.IllegalStatusChanged", new[] { Illegal });
    internal static readonly SodEvent<PlayerCaseBoardArgs> CaseBoardOpened = EventBinding.Event<PlayerCaseBoardArgs>("Players.CaseBoardOpened", new[] { Board });
    internal static readonly SodEvent<PlayerCaseBoardArgs> CaseBoardClosed = EventBinding.Event<PlayerCaseBoardArgs>("Players.CaseBoardClosed", new[] { Board });
    internal static readonly SodEvent<PlayerTeleportedArgs> Teleported = EventBinding.Event<PlayerTeleportedArgs>("Players.Teleported", new[] { Teleport });

    // ---- change cache: re-read every 64 frames against a stale ref -------------------------------------------

    private static Player _player;
    /// <summary>
    /// Cached like _player and refreshed by Gameplay() on the same 64-frame schedule.
    /// </summary>
    private static GameplayController _gameplay;

    private static bool _fieldsBound;
    /// <summary>
    /// These are looked up once on the first location poll. When a lookup is not Ok, PollLocation
    /// reads through the wrapper properties instead.
    /// </summary>
    private static NativeField _roomField, _locField, _buildingField;
    // The init primes run without dispatching, so a subscriber that arrives late hears only changes from that point.
    private static bool _locPrimed;
    private static bool _koPrimed;
    private static bool _hpPrimed;
    private static bool _illPrimed;
    private static bool _moneyPrimed;

    /// <summary>
    /// Pointers are what change detection compares. The wrapper fields beside them are kept only so
    /// the previous place can be handed to the event as From.
    /// </summary>
    private static nint _roomPtr, _locPtr, _buildingPtr;
    private static NewRoom _room;
    private static NewGameLocation _loc;
    private static NewBuilding _building;
    /// <summary>
    /// _koFade marks a knockout phase that began with KORecovery already set. Its end is a recovery
    /// bounce and raises no Recovered event. _koSince is when the last real knockout began.
    /// </summary>
    private static bool _ko, _koFade;
    private static double _koSince;
    private static float _hp, _hpMax;
    /// <summary>
    /// Time of the last reported health change. The 0.25 s throttle in PollHealth measures from
    /// here.
    /// </summary>
    private static double _hpAt;
    private static bool _illegal, _trespass, _illegalAction;
    private static int _money;
    /// <summary>
    /// Set only when CaseBoardOpened was actually reported, so a close without a reported open
    /// raises nothing.
    /// </summary>
    private static bool _boardOpen;

    internal static void Reset()
    {
        // Drops the cached instances and clears every prime flag, so the next polls read fresh
        // singletons and prime silently. _fieldsBound, the health and money caches are left as
        // they are.
        _player = null; _gameplay = null;
        _locPrimed = _koPrimed = _hpPrimed = _illPrimed = _moneyPrimed = false;
        _room = null; _loc = null; _building = null;
        _roomPtr = _locPtr = _buildingPtr = IntPtr.Zero;
        _ko = _koFade = false;
        _boardOpen = false;
    }

    /// <summary>Re-reads <c>Player.Instance</c> when none is held and every 64 frames, so a replaced instance is picked up.</summary>
    private static Player LocalPlayer()
    {
        // Frame & 0x3F is zero on frames 0, 64, 128 and so on. Between those frames a non-null
        // cached instance is returned without asking Player.Instance again.
        if (_player is null || (KitRunner.Frame & 0x3F) == 0) _player = Player.Instance;
        return _player;
    }

    private static GameplayController Gameplay()
    {
        if (_gameplay is null || (KitRunner.Frame & 0x3F) == 0) _gameplay = GameplayController.Instance;
        return _gameplay;
    }

    private static T Local<T>(T a) where T : PlayerEventArgs
    {
        // Local is used for the events that are also forwarded to peers and stamps
        // EvtSession.IsAuthority. Own, below, is used for events that only this machine raises and
        // always passes true.
        a.Player = PlayerRef.Local;
        return a.Stamp(Origin.Local, PlayerRef.Local, EvtSession.IsAuthority);
    }

    private static T Own<T>(T a) where T : PlayerEventArgs
    {
        a.Player = PlayerRef.Local;
        return a.Stamp(Origin.Local, PlayerRef.Local, true);
    }

    private static T Remote<T>(T a, PlayerRef from) where T : PlayerEventArgs
    {
        // The event is attributed to the sending peer and marked Remote, and the authority flag
        // comes from this machine's session.
        a.Player = from;
        return a.Stamp(Origin.Remote, from, EvtSession.IsAuthority);
    }

    private static void Forward(EventWire w)
    {
        // Outside multiplayer nothing is sent. Send failures are reported through Evt.Fail and not
        // rethrown, so the poll or hook that called Forward carries on.
        if (!SodApi.Sod.Session.IsMultiplayer) return;
        try { KitChannels.Send(Channel, w.Bytes, SodApi.Net.Abstractions.Target.Others); } catch (Exception ex) { Evt.Fail(ex, "Players.forward"); }
    }

    // ---- the poll --------------------------------------------------------------------------------------------

    internal static void Poll()
    {
        // In multiplayer the location and knockout watches run even without local subscribers,
        // because peers still need the forwarded changes.
        bool multi = SodApi.Sod.Session.IsMultiplayer;
        // Location covers rooms and buildings, which nest inside it, so they share one watch.
        bool loc = Location.On || multi, ko = Knockout.On || multi, hp = Health.On, ill = Illegal.On, money = Money.On;

        // A watch that is off loses its prime. Turning it back on then starts from a fresh silent
        // read instead of reporting everything that changed in between.
        if (!loc) _locPrimed = false;
        if (!ko) _koPrimed = false;
        if (!hp) _hpPrimed = false;
        if (!ill) _illPrimed = false;
        if (!money) _moneyPrimed = false;
        if (!(loc || ko || hp || ill || money) || !Evt.Live) return;

        // Not gated on a Player: cash belongs to the GameplayController.
        if (money) { try { PollMoney(); } catch (Exception ex) { Evt.Fail(ex, "Players.MoneyChanged poll"); } }

        // From here on, every watch needs the player instance, and with none this frame they are
        // all skipped.
        var p = LocalPlayer();
        if (p is null) return;

        if (loc) { try { PollLocation(p); } catch (Exception ex) { Evt.Fail(ex, "Players.location poll"); } }
        if (ko) { try { PollKnockout(p); } catch (Exception ex) { Evt.Fail(ex, "Players.KO poll"); } }
        if (hp) { try { PollHealth(p); } catch (Exception ex) { Evt.Fail(ex, "Players.HealthChanged poll"); } }
        if (ill) { try { PollIllegal(p); } catch (Exception ex) { Evt.Fail(ex, "Players.IllegalStatusChanged poll"); } }
    }

    /// <summary>
    /// The player's room, address and building, compared by native pointer (read raw from the
    /// actor's fields where they are found, else through the wrappers), so an unchanged place
    /// costs no wrapper. The first poll primes silently; a change raises its event.
    /// </summary>
    private static void PollLocation(Player p)
    {
        if (!_fieldsBound)
        {
            // The flag is set before the lookups, so they are attempted only once even if one of
            // them throws.
            _fieldsBound = true;
            _roomField = NativeField.Of<Actor>("currentRoom");
            _locField = NativeField.Of<Actor>("currentGameLocation");
            _buildingField = NativeField.Of<Actor>("currentBuilding");
        }
        // NativeField.Read gives the raw field pointer without creating a wrapper. The fallback
        // goes through the wrapper and takes its Ptr().
        nint room = _roomField.Ok ? _roomField.Read(p) : p.currentRoom.Ptr();
        nint loc = _locField.Ok ? _locField.Read(p) : p.currentGameLocation.Ptr();
        nint building = _buildingField.Ok ? _buildingField.Read(p) : p.currentBuilding.Ptr();
        if (!_locPrimed)
        {
            _roomPtr = room; _locPtr = loc; _buildingPtr = building;
            // The wrappers are captured at prime time so that the first real change has a previous
            // object to report as From.
            _room = p.currentRoom; _loc = p.currentGameLocation; _building = p.currentBuilding;
            _locPrimed = true;
            return;
        }
        // Outer to inner: a new building comes before the address and the room inside it.
        if (building != _buildingPtr) { var prev = _building; _building = p.currentBuilding; _buildingPtr = building; OnBuilding(prev, _building); }
        if (loc != _locPtr) { var prev = _loc; _loc = p.currentGameLocation; _locPtr = loc; OnLocation(prev, _loc); }
        if (room != _roomPtr) { var prev = _room; _room = p.currentRoom; _roomPtr = room; OnRoom(prev, _room); }
    }

    private static void OnRoom(NewRoom prev, NewRoom cur)
    {
        // Forwarding happens whether or not there are local subscribers, so peers see the change
        // either way. Forward itself does nothing outside multiplayer.
        var from = RoomRef.From(prev); var to = RoomRef.From(cur);
        if (RoomChanged.HasSubscribers) RoomChanged.Raise(Local(new PlayerRoomChangedArgs { From = from, To = to, FromRoom = prev, ToRoom = cur }));
        // This is 8 bytes of payload, two ints in the order From then To. OnReceive reads them
        // back in that same order.
        Forward(EventWire.Write(KRoom, 8).I(from.Id).I(to.Id));
    }

    private static void OnLocation(NewGameLocation prev, NewGameLocation cur)
    {
        var a = new PlayerLocationChangedArgs
        {
            From = AddressRef.From(prev), To = AddressRef.From(cur),
            FromStreet = StreetRef.From(prev), ToStreet = StreetRef.From(cur),
            FromLoc = prev, ToLoc = cur,
        };
        if (LocationChanged.HasSubscribers) LocationChanged.Raise(Local(a));
        // This is 16 bytes, four ints in this order. The remote copy carries only these ids,
        // without the FromLoc and ToLoc objects.
        Forward(EventWire.Write(KLocation, 16).I(a.From.Id).I(a.To.Id).I(a.FromStreet.Id).I(a.ToStreet.Id));
    }

    private static void OnBuilding(NewBuilding prev, NewBuilding cur)
    {
        var from = BuildingRef.From(prev); var to = BuildingRef.From(cur);
        if (BuildingChanged.HasSubscribers) BuildingChanged.Raise(Local(new PlayerBuildingChangedArgs { From = from, To = to }));
        Forward(EventWire.Write(KBuilding, 8).I(from.Id).I(to.Id));
    }

    // ---- knockout & health -----------------------------------------------------------------------------------

    private static void PollKnockout(Player p)
    {
        bool now = p.playerKOInProgress;
        // When priming during a knockout that is already in its recovery phase, _koFade is set, so
        // the coming end is treated as a bounce.
        if (!_koPrimed) { _ko = now; _koFade = now && p.KORecovery; _koSince = Evt.Now; _koPrimed = true; return; }
        if (now == _ko) return;
        _ko = now;
        if (now)
        {
            // A knockout that starts with KORecovery already true is the fade phase. It is
            // recorded and raises nothing, and _koSince keeps the start of the real knockout.
            if (p.KORecovery) { _koFade = true; return; }
            _koFade = false; _koSince = Evt.Now;
            bool dirty = p.dirtyDeath;
            if (KnockedOut.HasSubscribers) KnockedOut.Raise(Local(new PlayerKnockedOutArgs { IsDirtyDeath = dirty }));
            Forward(EventWire.Write(KKnockedOut, 1).B(dirty));
        }
        else
        {
            if (_koFade) { _koFade = false; return; }     // the recovery bounce, not a down phase
            // This is the time down since the last real knockout began. For example, a knockout at
            // Evt.Now 100 that ends at 112.5 gives Seconds 12.5. The value is clamped so it never
            // goes negative.
            float s = (float)Math.Max(0, Evt.Now - _koSince);
            if (Recovered.HasSubscribers) Recovered.Raise(Local(new PlayerRecoveredArgs { Seconds = s }));
            // The payload is one 4-byte float. The receiver replaces non-finite or non-positive
            // values with 0.
            Forward(EventWire.Write(KRecovered, 4).F(s));
        }
    }

    private static void PollHealth(Player p)
    {
        float hp = p.currentHealth;
        // Max health is cached here and re-read on every report, so the crossing test uses the
        // last known maximum.
        if (!_hpPrimed) { _hp = hp; _hpMax = p.GetCurrentMaxHealth(); _hpAt = Evt.Now; _hpPrimed = true; return; }

        // Compared with a tolerance - float health does not round-trip exactly.
        if (Math.Abs(hp - _hp) < 0.0001f) return;

        double now = Evt.Now;
        // Changes are throttled to the interval unless health reaches zero, leaves zero, or reaches the maximum.
        bool crosses = hp <= 0f || _hp <= 0f || hp >= _hpMax;
        if (!crosses && now - _hpAt < HealthInterval) return;

        float prev = _hp;
        _hp = hp; _hpAt = now; _hpMax = p.GetCurrentMaxHealth();
        if (HealthChanged.HasSubscribers)
            HealthChanged.Raise(Own(new PlayerHealthChangedArgs { Previous = prev, Current = hp, Max = _hpMax }));
    }

    private static void PollIllegal(Player p)
    {
        bool ill = p.illegalStatus, tresp = p.isTrespassing, act = p.illegalActionActive;
        if (!_illPrimed) { _illegal = ill; _trespass = tresp; _illegalAction = act; _illPrimed = true; return; }
        // The three flags are compared as one set. Any single flip raises one event that carries
        // the old and new value of all three.
        if (ill == _illegal && tresp == _trespass && act == _illegalAction) return;

        var a = new PlayerIllegalArgs
        {
            IsIllegal = ill, WasIllegal = _illegal,
            IsTrespassing = tresp, WasTrespassing = _trespass,
            IsIllegalAction = act, WasIllegalAction = _illegalAction,
        };
        _illegal = ill; _trespass = tresp; _illegalAction = act;
        if (IllegalStatusChanged.HasSubscribers) IllegalStatusChanged.Raise(Own(a));
    }

    // ---- money: the poll and the AddMoney hook ---------------------------------------------------------------

    private static void PollMoney()
    {
        var g = Gameplay();
        if (g is null) return;
        int now = g.money;
        if (!_moneyPrimed) { _money = now; _moneyPrimed = true; return; }
        if (now == _money) return;
        int prev = _money; _money = now;
        // A poll-detected change carries an empty reason, because only the AddMoney hook knows
        // one.
        RaiseMoney(prev, now, "");
    }

    private static void RaiseMoney(int prev, int cur, string reason)
    {
        if (MoneyChanged.HasSubscribers)
            MoneyChanged.Raise(Own(new PlayerMoneyChangedArgs { Previous = prev, Current = cur, Reason = reason ?? "" }));
    }

    /// <summary>Remembers the balance before <c>AddMoney</c> runs.</summary>
    private static void MoneyBefore(HookArgs a)
    {
        if (!Evt.Live) return;
        var g = a.InstanceAs<GameplayController>();
        if (g != null) a.Remember("ev.m", g.money);
    }

    private static void MoneyAfter(HookArgs a)
    {
        if (!Evt.Live) return;
        var g = a.InstanceAs<GameplayController>();
        if (g == null) return;
        int now = g.money;
        // The default is the current balance. If MoneyBefore stored nothing (events not live, or
        // no instance), prev equals now and nothing is raised.
        int prev = a.Recall("ev.m", now);
        _money = now; _moneyPrimed = true;          // keeps the poll from raising this change a second time
        // The reason is read from the call's "reason" argument and falls back to an empty string.
        if (now != prev) RaiseMoney(prev, now, a.Get<string>("reason", ""));
    }

    // ---- damage ----------------------------------------------------------------------------------------------

    private static void DamageBefore(HookArgs a)
    {
        if (!Evt.Live) return;
        var p = a.InstanceAs<Player>();
        if (p != null) a.Remember("ev.h", p.currentHealth);
    }

    private static void DamageAfter(HookArgs a)
    {
        if (!Evt.Live || !Damaged.HasSubscribers) return;
        var p = a.InstanceAs<Player>();
        if (p == null) return;
        // NaN stands for "no before-value was stored", and such calls are skipped.
        float before = a.Recall("ev.h", float.NaN);
        if (float.IsNaN(before)) return;

        float after = p.currentHealth, taken = before - after;
        // A refused hit changes nothing; `taken` is the real cost rather than the requested `amount`.
        if (taken <= 0.0001f) return;

        // The attacker is passed both as a citizen reference and as the raw Actor, and either may
        // be empty when fromWho is null.
        var attacker = a.Get<Actor>("fromWho");
        Damaged.Raise(Own(new PlayerDamagedArgs
        {
            Amount = taken, RawAmount = a.Get<float>("amount"),
            Attacker = Who.CitizenOf(attacker), AttackerNative = attacker,
            HealthBefore = before, Health = after,
        }));
    }

    // ---- items -----------------------------------------------------------------------------------------------

    /// <summary>Called by the pickup patch after <c>PickUpItem</c> accepted the item.</summary>
    internal static void OnPickedUp(Interactable item)
    {
        if (!Evt.Live || !ItemPickedUp.HasSubscribers || CoopReplay.IsRemote()) return;
        ItemPickedUp.Raise(Own(ItemArgs(item, thrown: false)));
    }

    private static PlayerItemArgs ItemArgs(Interactable item, bool thrown) => new PlayerItemArgs
    {
        Item = InteractableRef.From(item), ItemNative = item,
        PresetName = item.PresetName(), Name = item.DisplayName(), IsThrown = thrown,
    };

    private static void DropBefore(HookArgs a)
    {
        // A slot id of -1 or lower is treated as holding nothing, so an empty slot is never
        // reported.
        if (!Evt.Live || !ItemDropped.HasSubscribers) return;
        var slot = a.Get<FirstPersonItemController.InventorySlot>("emptySlot");
        if (slot is null || slot.interactableID <= -1) return;
        var item = slot.GetInteractable();
        if (item is null) return;
        // The slot is kept too, so DropAfter can see whether it still holds the same item after
        // the call.
        a.Remember("ev.i", item); a.Remember("ev.s", slot);
    }

    private static void DropAfter(HookArgs a)
    {
        // Nothing was stored when there were no subscribers at Before time, so this also covers
        // that case.
        var item = a.Recall<Interactable>("ev.i");
        if (item is null || !Evt.Live) return;
        // `destroyObject` removes the interactable outright rather than leaving it behind.
        if (a.Get<bool>("destroyObject")) return;
        var slot = a.Recall<FirstPersonItemController.InventorySlot>("ev.s");
        if (slot is not null && slot.interactableID > -1 && slot.interactableID == item.id) return;     // didn't actually drop
        if (CoopReplay.IsRemote()) return;
        ItemDropped.Raise(Own(ItemArgs(item, a.Get<bool>("throwObject"))));
    }

    // ---- interactions ----------------------------------------------------------------------------------------

    /// <summary>Called by the interaction patch when the player performs a world interaction; raises <see cref="Interacted"/> and <see cref="ActionPerformed"/>.</summary>
    internal static void OnInteraction(Interactable target, InteractablePreset.InteractionAction action)
    {
        if (!Evt.Live) return;
        // The action fields are computed once and shared by both events. Each event is built only
        // if it has subscribers.
        bool any = Interacted.HasSubscribers, held = ActionPerformed.HasSubscribers;
        if (!any && !held) return;

        var actionName = action?.interactionName ?? "";
        var actionPreset = action is null ? "" : Evt.NameOf(action.action);
        // A null action gives an empty name and preset, no illegal flag and a cost of 0.
        bool illegal = action is { actionIsIllegal: true };
        var tgt = InteractableRef.From(target);

        if (any)
        {
            var a = new PlayerInteractionArgs
            {
                Item = tgt, ItemNative = target, PresetName = target.PresetName(),
                Action = actionName, ActionPreset = actionPreset, IsIllegal = illegal,
                Cost = action is null ? 0 : action.actionCost, ActionNative = action,
            };
            // The door and person are extras. If reading them throws, the event is still raised
            // without them.
            try { var o = target.objectRef; if (o != null) a.Door = DoorRef.From(o.TryCast<NewDoor>()); a.Person = Who.CitizenOf(target.isActor); } catch { }
            Interacted.Raise(Own(a));
        }
        if (held) ActionPerformed.Raise(Own(new PlayerActionArgs { Action = actionName, ActionPreset = actionPreset, Target = tgt, TargetNative = target, IsIllegal = illegal }));
    }

    private static void ItemActionBefore(HookArgs a)
    {
        if (!Evt.Live || !ActionPerformed.HasSubscribers) return;
        var item = a.InstanceAs<FirstPersonItemController>();
        if (item == null || item.attackMainDelay > 0f) return;      // already mid-swing: the in-flight action is not a second use
        var map = item.currentActions;
        if (map is null) return;
        var key = a.Get<InteractablePreset.InteractionKey>("input");
        // The action is looked up for the pressed input key before the game handles it. Only a
        // found, non-null currentAction leads to an event in ItemActionAfter.
        if (map.TryGetValue(key, out var cur) && cur is not null && cur.currentAction is { } act) a.Remember("ev.a", act);
    }

    private static void ItemActionAfter(HookArgs a)
    {
        var act = a.Recall<InteractablePreset.InteractionAction>("ev.a");
        if (act is null || !Evt.Live) return;
        // The selected inventory slot stands in for the held item; nothing is named if it can't be read.
        Interactable held = null;
        try { var slot = BioScreenController.Instance?.selectedSlot; if (slot != null && slot.interactableID > -1) held = slot.GetInteractable(); } catch { }
        ActionPerformed.Raise(Own(new PlayerActionArgs
        {
            Action = act.interactionName ?? "", ActionPreset = Evt.NameOf(act.action),
            IsHeldItemAction = true, Target = InteractableRef.From(held), TargetNative = held, IsIllegal = act.actionIsIllegal,
        }));
    }

    // ---- dialog & the case board -----------------------------------------------------------------------------

    private static void DialogBefore(HookArgs a)
    {
        if (!Evt.Live) return;
        var ic = a.InstanceAs<InteractionController>();
        if (ic == null) return;
        // All four dialog fields are stored before the call so that an ending dialog can be
        // described by its state from before SetDialog ran.
        a.Remember("ev.m", ic.dialogMode); a.Remember("ev.t", ic.talkingTo); a.Remember("ev.r", ic.isRemote); a.Remember("ev.k", ic.dialogType);
    }

    private static void DialogAfter(HookArgs a)
    {
        if (!Evt.Live) return;
        var ic = a.InstanceAs<InteractionController>();
        if (ic == null) return;
        bool was = a.Recall("ev.m", false), now = ic.dialogMode;
        // Only a flip of dialogMode counts, so repeated SetDialog calls with the same mode raise
        // nothing.
        if (was == now) return;
        var bus = now ? DialogStarted : DialogEnded;
        if (!bus.HasSubscribers) return;

        // On start the current partner is used. On end the partner remembered from before the call
        // is used, and the other fields below follow the same rule.
        var person = now ? ic.talkingTo : a.Recall<Interactable>("ev.t");
        var with = person is null ? null : Who.HumanOf(person.isActor);
        bus.Raise(Own(new PlayerDialogArgs
        {
            Interactable = person, WithNative = with, With = Who.CitizenOf(with),
            IsRemoteTalk = now ? ic.isRemote : a.Recall("ev.r", false),
            Kind = now ? ic.dialogType : a.Recall("ev.k", ic.dialogType),
        }));
    }

    private static void BoardBefore(HookArgs a)
    {
        if (!Evt.Live) return;
        var ii = a.InstanceAs<InterfaceController>();
        if (ii != null) a.Remember("ev.d", ii.desktopMode);
    }

    private static void BoardAfter(HookArgs a)
    {
        if (!Evt.Live) return;
        var ii = a.InstanceAs<InterfaceController>();
        if (ii == null) return;
        // A missing stored value counts as closed, so a call that opens the board while no Before
        // value was stored is still treated as an open.
        bool was = a.Recall("ev.d", false), now = ii.desktopMode;
        if (was == now) return;
        if (now)
        {
            if (!a.Get<bool>("showPanels", true)) return;      // the overlay can be opened with all panels hidden
            _boardOpen = true;
            if (CaseBoardOpened.HasSubscribers) CaseBoardOpened.Raise(Own(new PlayerCaseBoardArgs { IsOpen = true, ActiveCase = CurrentCase() }));
        }
        else if (_boardOpen)
        {
            _boardOpen = false;
            if (CaseBoardClosed.HasSubscribers) CaseBoardClosed.Raise(Own(new PlayerCaseBoardArgs { IsOpen = false, ActiveCase = CurrentCase() }));
        }
    }

    /// <summary>
    /// Returns null when there is no case panel instance or when reading it throws.
    /// </summary>
    private static Case CurrentCase() { try { return CasePanelController.Instance?.activeCase; } catch { return null; } }

    // ---- teleports -------------------------------------------------------------------------------------------

    private static void TeleportBefore(HookArgs a)
    {
        if (!Evt.Live || !Teleported.HasSubscribers) return;
        var p = a.InstanceAs<Player>();
        if (p != null) a.Remember("ev.p", p.transform.position);
    }

    private static void TeleportAfter(HookArgs a)
    {
        if (!Evt.Live || !Teleported.HasSubscribers) return;
        var p = a.InstanceAs<Player>();
        if (p == null) return;
        // The stored value is read straight from the bag. A missing entry or one that is not a
        // Vector3 leaves nothing to compare, and the call is skipped.
        object boxedBefore = (a.Bag is not null && a.Bag.TryGetValue("ev.p", out var ob)) ? ob : null;
        if (boxedBefore is not UnityEngine.Vector3 before) return;
        var after = p.transform.position;
        float d = Evt.Distance(before, after);
        // Moves under 0.01 units are ignored, so SetPosition calls that barely move the player
        // raise no event.
        if (d < 0.01f) return;
        Teleported.Raise(Own(new PlayerTeleportedArgs { From = before, To = after, Distance = d, Node = a.Get<NewNode>("teleportLocation"), IsCorrection = a.Get<bool>("teleportYPostionOnly") }));
    }

    // ---- remote ----------------------------------------------------------------------------------------------

    internal static void OnReceive(PlayerRef from, byte[] data)
    {
        // Messages from the local player, from invalid senders, empty messages, or messages that
        // arrive while events are not live are dropped before decoding.
        if (!from.IsValid || from.IsLocal || data == null || data.Length < 1 || !Evt.Live) return;
        var r = EventWire.Read(data);
        switch (r.Kind)
        {
            case KRoom:
                // The ids are read in the order the sender wrote them. Remote args carry only
                // references and no native game objects.
                if (RoomChanged.HasSubscribers) RoomChanged.Raise(Remote(new PlayerRoomChangedArgs { From = new RoomRef(r.I()), To = new RoomRef(r.I()) }, from));
                break;
            case KLocation:
                if (LocationChanged.HasSubscribers) LocationChanged.Raise(Remote(new PlayerLocationChangedArgs { From = new AddressRef(r.I()), To = new AddressRef(r.I()), FromStreet = new StreetRef(r.I()), ToStreet = new StreetRef(r.I()) }, from));
                break;
            case KBuilding:
                if (BuildingChanged.HasSubscribers) BuildingChanged.Raise(Remote(new PlayerBuildingChangedArgs { From = new BuildingRef(r.I()), To = new BuildingRef(r.I()) }, from));
                break;
            case KKnockedOut:
                if (KnockedOut.HasSubscribers) KnockedOut.Raise(Remote(new PlayerKnockedOutArgs { IsDirtyDeath = r.B() }, from));
                break;
            case KRecovered:
                // The float is read only when there are subscribers. NaN, infinite or non-positive
                // durations become 0.
                if (Recovered.HasSubscribers) { float s = r.F(); Recovered.Raise(Remote(new PlayerRecoveredArgs { Seconds = float.IsFinite(s) && s > 0 ? s : 0 }, from)); }
                break;
        }
    }
}

// ---- Harmony patches -----------------------------------------------------------------------------------------

internal static class PickUpPatch
{
    // Only pickups the game accepted (`__result`) are reported.
    private static void Postfix(Interactable pickUpThis, bool __result)
    {
        if (!__result || pickUpThis is null) return;
        // The exception is caught inside the postfix, so a failure is reported through Evt.Fail
        // instead of escaping into the game's PickUpItem.
        try { PlayerEvents.OnPickedUp(pickUpThis); } catch (Exception ex) { Evt.Fail(ex, "Players.ItemPickedUp"); }
    }
}

internal static class InteractionPatch
{
    // Skipped when another prefix stopped the original, and for actors other than the player.
    private static void Postfix(Interactable __instance, InteractablePreset.InteractionAction action, Actor who, bool __runOriginal)
    {
        try
        {
            // who.isPlayer limits reports to the player's own interactions. A null action is
            // passed on, and OnInteraction handles that case.
            if (!__runOriginal || who is null || __instance is null || !who.isPlayer) return;
            PlayerEvents.OnInteraction(__instance, action);
        }
        catch (Exception ex) { Evt.Fail(ex, "Players.Interacted"); }
    }
}
