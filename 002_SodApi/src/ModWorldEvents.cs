/*
 * Lets mods observe changes in the simulated world by hooking game methods, capturing a value
 * before each method runs and comparing it with the value afterwards. Each Feature installs either
 * a patch class, whose Prefix hands its snapshot to the Postfix through __state, or a before/after
 * hook pair that passes it through the HookArgs bag with Remember/Recall. Each event is bound to
 * the features it needs, and the handlers raise typed args only on a real transition and only when
 * that event has subscribers. The damage hooks share an attacker stack, _attackers, which the
 * knock-out handler reads and which FrameStart and Reset empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SodApi;

// ======================================================================
// World sensing — observing the simulated world (doors, lights, alarms,
// deaths, knock-outs…) without patching the base class per-callsite in
// every mod. Feature-gated + zero-cost when unused, same as the rest of
// the kit.
// ======================================================================

/// <summary>A door's open/closed and/or lock state changed.</summary>
public sealed class DoorChangedArgs : SodEventArgs
{
    /// <summary>
    /// Args objects are built only by the handlers in WorldEvents; mods get them read-only.
    /// </summary>
    internal DoorChangedArgs() { }
    /// <summary>The door (stable ref; resolve <c>.Native</c> for NewDoor).</summary>
    public DoorRef Door { get; internal set; }
    /// <summary>Native door. Internal mirror.</summary>
    public NewDoor Native { get; internal set; }
    /// <summary>Who opened/closed it (the citizen behind the actor), when known.</summary>
    public CitizenRef Actor { get; internal set; }
    /// <summary>Raw actor delegate. Internal mirror.</summary>
    public Actor ActorNative { get; internal set; }
    /// <summary>
    /// Only the pair that matches the event kind can differ: an open/close event copies the current
    /// lock state into both lock fields, and a lock event copies the current open state into both
    /// open fields.
    /// </summary>
    public bool IsOpen { get; internal set; }
    public bool WasOpen { get; internal set; }
    public bool IsLocked { get; internal set; }
    public bool WasLocked { get; internal set; }
    /// <summary>Current ajar value (0 = closed).</summary>
    public float Ajar { get; internal set; }
}

/// <summary>A room's main lights were switched.</summary>
public sealed class RoomLightsArgs : SodEventArgs
{
    internal RoomLightsArgs() { }
    public RoomRef Room { get; internal set; }
    /// <summary>Native room. Internal mirror.</summary>
    public NewRoom Native { get; internal set; }
    public bool IsOn { get; internal set; }
    public CitizenRef Actor { get; internal set; }
    /// <summary>
    /// Taken from the room's gameLocation at the moment of the switch.
    /// </summary>
    public AddressRef Address { get; internal set; }
}

/// <summary>An alarm turned on or off (building-wide, or a room alarm with a target).</summary>
public sealed class AlarmChangedArgs : SodEventArgs
{
    internal AlarmChangedArgs() { }
    public BuildingRef Building { get; internal set; }
    /// <summary>Null for a building-wide alarm.</summary>
    public AddressRef Address { get; internal set; }
    public FloorRef Floor { get; internal set; }
    public bool IsActive { get; internal set; }
    public CitizenRef Target { get; internal set; }
    public Human TargetNative { get; internal set; }
    /// <summary>
    /// Derived from Address: the building-alarm handler never assigns Address, while the address
    /// handler always does.
    /// </summary>
    public bool IsBuildingWide => !Address.IsValid;
}

/// <summary>A company opened for business, or closed.</summary>
public sealed class BusinessArgs : SodEventArgs
{
    internal BusinessArgs() { }
    public CompanyRef Company { get; internal set; }
    /// <summary>Native company. Internal mirror.</summary>
    public Company Native { get; internal set; }
    public AddressRef Address { get; internal set; }
    public string Name { get; internal set; } = "";
    /// <summary>
    /// Mirrors which event fired: true only on BusinessOpened, false only on BusinessClosed.
    /// </summary>
    public bool IsOpen { get; internal set; }
}

/// <summary>The world's weather changed (rain/wind/snow/lightning/fog).</summary>
public sealed class WeatherChangedArgs : SodEventArgs
{
    internal WeatherChangedArgs() { }
    public WeatherState Previous { get; internal set; }
    public WeatherState Current { get; internal set; }
    /// <summary>True when the change snapped instantly rather than easing in.</summary>
    public bool IsInstant { get; internal set; }
}

/// <summary>A citizen actually died (not knock-out). Fires from the death routine.</summary>
public sealed class CitizenDiedArgs : SodEventArgs
{
    internal CitizenDiedArgs() { }
    public CitizenRef Victim { get; internal set; }
    /// <summary>Native victim. Internal mirror.</summary>
    public Human VictimNative { get; internal set; }
    public CitizenRef Killer { get; internal set; }
    /// <summary>Native killer (may be a non-citizen actor). Internal mirror.</summary>
    public Human KillerNative { get; internal set; }
    public InteractableRef Weapon { get; internal set; }
    public Interactable WeaponNative { get; internal set; }
    public string WeaponPreset { get; internal set; } = "";
    /// <summary>
    /// Derived from MurderId, which stays -1 unless the death handler resolved a murder record;
    /// MurderId -1 gives false.
    /// </summary>
    public bool IsMurder => MurderId >= 0;
    public int MurderId { get; internal set; } = -1;
    public MurderController.Murder Murder { get; internal set; }
    public RoomRef Room { get; internal set; }
    public Vector3 Position { get; internal set; }
}

/// <summary>A citizen was knocked out — and when recovered.</summary>
public sealed class CitizenKnockoutArgs : SodEventArgs
{
    internal CitizenKnockoutArgs() { }
    public CitizenRef Citizen { get; internal set; }
    /// <summary>Native citizen. Internal mirror.</summary>
    public Human Native { get; internal set; }
    public bool IsKnockedOut { get; internal set; }
    public CitizenRef Attacker { get; internal set; }
}

/// <summary>A citizen took damage (successful hit, alive or down).</summary>
public sealed class CitizenDamagedArgs : SodEventArgs
{
    internal CitizenDamagedArgs() { }
    public CitizenRef Citizen { get; internal set; }
    public Human Native { get; internal set; }
    public CitizenRef Attacker { get; internal set; }
    /// <summary>Raw attacker delegate (may be a non-citizen actor).</summary>
    public Actor AttackerNative { get; internal set; }
    public float Amount { get; internal set; }
    /// <summary>Health AFTER the hit.</summary>
    public float Health { get; internal set; }
    /// <summary>
    /// Health is read after the hit, so a citizen going from 12 to 0 gives Amount 12 and IsKnockout
    /// true.
    /// </summary>
    public bool IsKnockout => Health <= 0;
}

/// <summary>A world interactable was spawned (dropped item, created object…).</summary>
public sealed class InteractableSpawnedArgs : SodEventArgs
{
    internal InteractableSpawnedArgs() { }
    public InteractableRef Item { get; internal set; }
    public Interactable Native { get; internal set; }
    public string PresetName { get; internal set; } = "";
    public Vector3 Position { get; internal set; }
    /// <summary>
    /// Resolved from the item's belongsTo at spawn time.
    /// </summary>
    public CitizenRef Owner { get; internal set; }
    /// <summary>Co-op navigation key when the item is a networked world object; -1 otherwise.</summary>
    public int CoopKey { get; internal set; }
}

/// <summary>
/// Owns the world-sensing features, the events bound to them, and the handlers that turn
/// before/after snapshots into event args.
/// </summary>
internal static class WorldEvents
{
    // ---- Features (lazily owned by the first subscriber) ---------------

    internal static readonly Feature DoorOpen = new Feature("World.DoorOpen", f => f.Patch(Sod.Reflect.Method(typeof(NewDoor), nameof(NewDoor.SetOpen), new[] { "newAjar" }), "NewDoor.SetOpen", typeof(DoorOpenPatch)));
    internal static readonly Feature DoorLock = new Feature("World.DoorLock", f => f.Patch(Sod.Reflect.Method(typeof(NewDoor), nameof(NewDoor.SetLocked), new[] { "val", "actor" }), "NewDoor.SetLocked", typeof(DoorLockPatch)));
    internal static readonly Feature Lights = new Feature("World.Lights", f => f.Patch(Sod.Reflect.Method(typeof(NewRoom), nameof(NewRoom.SetMainLights), new[] { "newVal" }), "NewRoom.SetMainLights", typeof(LightsPatch)));
    /// <summary>
    /// Both building and address alarms feed the single AlarmChanged event, so one subscription
    /// installs both hooks.
    /// </summary>
    internal static readonly Feature Alarm = new Feature("World.Alarm", f =>
    {
        f.Hook(typeof(NewBuilding), nameof(NewBuilding.SetAlarm), BuildingAlarmBefore, BuildingAlarmAfter, false, new[] { "newVal" });
        f.Hook(typeof(NewAddress), nameof(NewAddress.SetAlarm), AddressAlarmBefore, AddressAlarmAfter, true, new[] { "newVal" });
    });
    internal static readonly Feature Business = new Feature("World.Business", f => f.Hook(typeof(Company), nameof(Company.SetOpen), BusinessBefore, BusinessAfter, false, new[] { "openClosed" }));
    internal static readonly Feature Weather = new Feature("World.Weather", f => f.Hook(typeof(SessionData), nameof(SessionData.SetWeather), WeatherBefore, WeatherAfter, false, new[] { "newRain" }));
    /// <summary>
    /// Hooks Human.Murder; the death handler treats only a change of isDead from false to true as a
    /// death.
    /// </summary>
    internal static readonly Feature Death = new Feature("World.Death", f => f.Hook(typeof(Human), nameof(Human.Murder), DeathBefore, DeathAfter, false, new[] { "killer", "setTimeOfDeath" }));
    internal static readonly Feature Damage = new Feature("World.CitizenDamage", f => f.Hook(typeof(Citizen), nameof(Citizen.RecieveDamage), DamageBefore, DamageAfter, false, new[] { "amount", "fromWho" }));
    /// <summary>
    /// Knock-out state lives on the AI controller, not on the citizen, so the controller's SetKO is
    /// hooked.
    /// </summary>
    internal static readonly Feature Knockout = new Feature("World.CitizenKO", f => f.Hook(typeof(NewAIController), nameof(NewAIController.SetKO), KoBefore, KoAfter, false, new[] { "val", "forced" }));
    internal static readonly Feature Spawn = new Feature("World.Spawn", f => f.Patch(Sod.Reflect.Method(typeof(InteractableCreator), nameof(InteractableCreator.CreateWorldInteractable), new[] { "preset", "worldPos" }), "InteractableCreator.CreateWorldInteractable", typeof(SpawnPatch)));

    // ---- Events ----------------------------------------------------------

    internal static readonly SodEvent<DoorChangedArgs> DoorOpened = EventBinding.Event<DoorChangedArgs>("World.DoorOpened", new[] { DoorOpen });
    internal static readonly SodEvent<DoorChangedArgs> DoorClosed = EventBinding.Event<DoorChangedArgs>("World.DoorClosed", new[] { DoorOpen });
    internal static readonly SodEvent<DoorChangedArgs> DoorLockChanged = EventBinding.Event<DoorChangedArgs>("World.DoorLockChanged", new[] { DoorLock });
    internal static readonly SodEvent<RoomLightsArgs> LightsChanged = EventBinding.Event<RoomLightsArgs>("World.LightsChanged", new[] { Lights });
    internal static readonly SodEvent<AlarmChangedArgs> AlarmChanged = EventBinding.Event<AlarmChangedArgs>("World.AlarmChanged", new[] { Alarm });
    internal static readonly SodEvent<BusinessArgs> BusinessOpened = EventBinding.Event<BusinessArgs>("World.BusinessOpened", new[] { Business });
    internal static readonly SodEvent<BusinessArgs> BusinessClosed = EventBinding.Event<BusinessArgs>("World.BusinessClosed", new[] { Business });
    internal static readonly SodEvent<WeatherChangedArgs> WeatherChanged = EventBinding.Event<WeatherChangedArgs>("World.WeatherChanged", new[] { Weather });
    internal static readonly SodEvent<CitizenDiedArgs> CitizenDied = EventBinding.Event<CitizenDiedArgs>("World.CitizenDied", new[] { Death });
    internal static readonly SodEvent<CitizenDamagedArgs> CitizenDamaged = EventBinding.Event<CitizenDamagedArgs>("World.CitizenDamaged", new[] { Damage });
    /// <summary>
    /// Also names the Damage feature, whose hooks fill the attacker stack that the knock-out
    /// handler reads to attribute the KO.
    /// </summary>
    internal static readonly SodEvent<CitizenKnockoutArgs> CitizenKnockedOut = EventBinding.Event<CitizenKnockoutArgs>("World.CitizenKnockedOut", new[] { Knockout }, new[] { Damage });
    internal static readonly SodEvent<CitizenKnockoutArgs> CitizenRecovered = EventBinding.Event<CitizenKnockoutArgs>("World.CitizenRecovered", new[] { Knockout });
    internal static readonly SodEvent<InteractableSpawnedArgs> InteractableSpawned = EventBinding.Event<InteractableSpawnedArgs>("World.InteractableSpawned", new[] { Spawn });

    // ---- Emission helpers (called by the patches below) -----------------

    /// <summary>Per-frame housekeeping (called from the LiveFrame tick): drop any
    /// attacker context that escaped its hit (a hit whose pop was skipped by an
    /// early-return) so it can't leak onto a later hit's attribution.</summary>
    internal static void FrameStart()
    {
        // Clears only when something is left, which keeps the per-frame call cheap in the usual
        // empty case.
        if (_attackers.Count > 0) _attackers.Clear();
    }

    /// <summary>Drop in-flight attacker context (call on save unload).</summary>
    internal static void Reset() => _attackers.Clear();

    /// <summary>The most recently entered in-flight <c>RecieveDamage</c> attacker, or null.</summary>
    private static Actor CurrentAttacker =>
        _attackers.Count > 0 ? _attackers[_attackers.Count - 1] : null;

    /// <summary>
    /// before is the ajar value from DoorOpenPatch.Prefix. Any magnitude above 0.0001 counts as
    /// open, including negative swings. Going from 0 to 0.35 raises DoorOpened, and going from 0.35
    /// to 0.6 raises nothing.
    /// </summary>
    internal static void OnDoorAjar(NewDoor door, Actor actor, float before)
    {
        float now = door.ajar;
        bool wasOpen = Math.Abs(before) > 0.0001f, isOpen = Math.Abs(now) > 0.0001f;
        if (wasOpen == isOpen) return;                   // only open/close transitions
        var ev = isOpen ? DoorOpened : DoorClosed;
        // The subscriber check comes after the event is chosen, so a mod listening only for closes
        // causes no allocation on opens.
        if (!ev.HasSubscribers) return;
        bool locked = door.isLocked;
        ev.Raise(Evt.World(new DoorChangedArgs
        {
            Door = DoorRef.From(door), Native = door, Actor = Who.CitizenOf(actor), ActorNative = actor,
            IsOpen = isOpen, WasOpen = wasOpen, IsLocked = locked, WasLocked = locked, Ajar = now
        }, actor));
    }

    /// <summary>
    /// was comes from DoorLockPatch.Prefix; if the lock state did not change, nothing is raised.
    /// </summary>
    internal static void OnDoorLock(NewDoor d, Actor actor, bool was)
    {
        bool now = d.isLocked;
        if (was == now || !DoorLockChanged.HasSubscribers) return;
        float aj = d.ajar; bool open = Math.Abs(aj) > 0.0001f;
        DoorLockChanged.Raise(Evt.World(new DoorChangedArgs
        {
            Door = DoorRef.From(d), Native = d, Actor = Who.CitizenOf(actor), ActorNative = actor,
            IsOpen = open, WasOpen = open, IsLocked = now, WasLocked = was, Ajar = aj
        }, actor));
    }

    /// <summary>
    /// before is the light state captured by LightsPatch.Prefix.
    /// </summary>
    internal static void OnLights(NewRoom room, Actor actor, bool before)
    {
        bool now = room.mainLightStatus;
        if (now == before || !LightsChanged.HasSubscribers) return;
        LightsChanged.Raise(Evt.World(new RoomLightsArgs
        {
            Room = RoomRef.From(room), Native = room, IsOn = now, Actor = Who.CitizenOf(actor),
            Address = AddressRef.From(room.gameLocation)
        }, actor));
    }

    // ---- Settle-read lifecycles -----------------------------------------

    private static void BuildingAlarmBefore(HookArgs a)
    {
        // When no snapshot is stored, BuildingAlarmAfter's Recall falls back to the current value,
        // was equals now, and nothing is raised.
        if (!Evt.Live) return;
        var b = a.InstanceAs<NewBuilding>();
        if (b != null) a.Remember("ev.a", b.alarmActive);
    }
    private static void BuildingAlarmAfter(HookArgs a)
    {
        if (!Evt.Live || !AlarmChanged.HasSubscribers) return;
        var b = a.InstanceAs<NewBuilding>();
        if (b == null) return;
        bool was = a.Recall("ev.a", b.alarmActive), now = b.alarmActive;
        if (was == now) return;
        // The target argument is read by name and is null when absent.
        var target = a.Get<Human>("target", null);
        // Address is left unset here, which makes IsBuildingWide true.
        AlarmChanged.Raise(Evt.World(new AlarmChangedArgs
        {
            Building = BuildingRef.From(b), Floor = FloorRef.From(a.Get<NewFloor>("forFloor", null)),
            IsActive = now, Target = Who.CitizenOf(target), TargetNative = target
        }));
    }

    /// <summary>Only addresses that run their own security system (standalone addresses, or ones with
    /// <c>useOwnSecuritySystem</c> set) can toggle <c>alarmActive</c>, so only those are tracked.</summary>
    private static bool OwnSystem(NewAddress ad)
    {
        var ap = ad.addressPreset;
        // Tracks an address with a preset when it has no building, and tracks one inside a
        // building only if its preset sets useOwnSecuritySystem. An address with no preset is
        // never tracked.
        return ap != null && (ad.building == null || ap.useOwnSecuritySystem);
    }

    private static void AddressAlarmBefore(HookArgs a)
    {
        if (!Evt.Live) return;
        var ad = a.InstanceAs<NewAddress>();
        if (ad != null && OwnSystem(ad)) a.Remember("ev.a", ad.alarmActive);
    }
    private static void AddressAlarmAfter(HookArgs a)
    {
        if (!Evt.Live || !AlarmChanged.HasSubscribers) return;
        var ad = a.InstanceAs<NewAddress>();
        // Addresses that OwnSystem rejected never stored "ev.a", so they stop here and never
        // raise.
        if (ad == null || a.Bag == null || !a.Bag.ContainsKey("ev.a")) return;
        bool was = a.Recall("ev.a", ad.alarmActive), now = ad.alarmActive;
        if (was == now) return;
        var target = a.Get<Human>("target", null);
        AlarmChanged.Raise(Evt.World(new AlarmChangedArgs
        {
            Building = BuildingRef.From(ad.building), Address = AddressRef.From(ad),
            Floor = FloorRef.From(ad.floor), IsActive = now, Target = Who.CitizenOf(target), TargetNative = target
        }));
    }

    private static void BusinessBefore(HookArgs a)
    {
        if (!Evt.Live) return;
        var c = a.InstanceAs<Company>();
        if (c != null) a.Remember("ev.o", c.openForBusinessActual);
    }
    private static void BusinessAfter(HookArgs a)
    {
        if (!Evt.Live) return;
        var c = a.InstanceAs<Company>();
        if (c == null) return;
        bool was = a.Recall("ev.o", c.openForBusinessActual), now = c.openForBusinessActual;
        if (was == now) return;
        // Which event is chosen depends on the new state: a change from false to true raises
        // BusinessOpened, and a change from true to false raises BusinessClosed.
        var ev = now ? BusinessOpened : BusinessClosed;
        if (!ev.HasSubscribers) return;
        ev.Raise(Evt.World(new BusinessArgs
        {
            Company = CompanyRef.From(c), Native = c, Address = AddressRef.From(c.address), Name = c.name ?? "", IsOpen = now
        }));
    }

    /// <summary>
    /// Compares the desired values that SetWeather assigns, not the weather currently shown, so a
    /// change is reported as soon as the target changes, even while it eases in.
    /// </summary>
    private static WeatherState Desired(SessionData sd) =>
        new WeatherState(sd.desiredRain, sd.desiredWind, sd.desiredSnow, sd.desiredLightning, sd.desiredFog);
    private static void WeatherBefore(HookArgs a)
    {
        if (!Evt.Live) return;
        var sd = a.InstanceAs<SessionData>();
        if (sd != null) a.Remember("ev.w", Desired(sd));
    }
    private static void WeatherAfter(HookArgs a)
    {
        if (!Evt.Live || !WeatherChanged.HasSubscribers) return;
        var sd = a.InstanceAs<SessionData>();
        // The pattern match both checks that a snapshot exists and unboxes it; a missing or
        // foreign value ends the hook silently.
        if (sd == null || a.Bag == null || !a.Bag.TryGetValue("ev.w", out var o) || !(o is WeatherState before)) return;
        var now = Desired(sd);
        // Relies on WeatherState equality, so a SetWeather call that repeats the same desired
        // values raises nothing.
        if (now == before) return;
        // IsInstant reads the updateInstantly argument and is false when it is absent.
        WeatherChanged.Raise(Evt.World(new WeatherChangedArgs
        {
            Previous = before, Current = now, IsInstant = a.Get<bool>("updateInstantly", false)
        }));
    }

    private static void DeathBefore(HookArgs a)
    {
        if (!Evt.Live) return;
        var h = a.InstanceAs<Human>();
        if (h != null) a.Remember("ev.d", h.isDead);
    }
    private static void DeathAfter(HookArgs a)
    {
        if (!Evt.Live) return;
        var h = a.InstanceAs<Human>();
        // Recall defaults to true, so a missing snapshot is treated as already dead. Only a change
        // of isDead from false to true continues.
        if (h == null || a.Recall("ev.d", true) || !h.isDead) return;   // only a real death transition
        var killer = a.Get<Human>("killer", null);
        var weapon = a.Get<Interactable>("weapon", null);
        var murder = a.Get<MurderController.Murder>("murder", null);
        // When no murder argument was passed, the death record is consulted; a non-negative murder
        // index leads to GetMurder.
        if (murder == null)
        {
            // Any failure while reading the death record is swallowed and leaves murder null, so
            // the event is still raised as a non-murder death.
            try
            {
                var death = h.death;
                if (death != null && death.murder >= 0) murder = death.GetMurder();
            }
            catch { }
        }
        // The murder lookup above runs even without subscribers, because the MurderEvents call
        // below needs it.
        if (CitizenDied.HasSubscribers)
        {
            var ev = Evt.World(new CitizenDiedArgs
            {
                Victim = Who.CitizenOf(h), VictimNative = h, Killer = Who.CitizenOf(killer), KillerNative = killer,
                Weapon = InteractableRef.From(weapon), WeaponNative = weapon, WeaponPreset = weapon.PresetName(),
                MurderId = murder != null ? murder.murderID : -1, Murder = murder,
                Room = RoomRef.From(h.currentRoom), Position = h.Position()
            }, killer);
            CitizenDied.Raise(ev);
        }
        // A real murder additionally feeds the Investigation detective loop; no-op when unused.
        if (murder != null) MurderEvents.OnKilled(h, killer, weapon, murder);
    }

    // ---- Combat context (attacker correlation for hit/KO) ----------------

    private static readonly List<Actor> _attackers = new List<Actor>();

    /// <summary>
    /// Each tracked hit pushes its attacker, even a null one, so that stack depth matches the
    /// number of hits in flight.
    /// </summary>
    private static void DamageBefore(HookArgs a)
    {
        if (!Evt.Live) return;
        var c = a.InstanceAs<Citizen>();
        if (c == null) return;   // only Citizens carry hit/KO events
        _attackers.Add(a.Get<Actor>("fromWho", null));
        // For example, an outer hit records mark 1, and a hit nested inside it records mark 2.
        a.Remember("ev.n", _attackers.Count);   // context depth at this hit's entry (survives nesting)
        // The health snapshot is what the after-hook later subtracts from to get the damage
        // amount.
        a.Remember("ev.h", c.currentHealth);
    }
    private static void DamageAfter(HookArgs a)
    {
        // A mark of 0 means DamageBefore pushed nothing, because the world was not live or the
        // instance was not a Citizen.
        int mark = a.Recall("ev.n", 0);
        if (mark <= 0) return;                            // this hit never pushed (no instance)
        // If a nested hit (same thread) left its context behind — e.g. a nested
        // RecieveDamage threw before its own pop — pop back to this hit's mark so our
        // attacker is correct and the stack can't desync / leak onto later hits.
        Actor att = mark <= _attackers.Count ? _attackers[mark - 1] : null;
        // With mark 1 and a stack of 3 left behind by nested hits, att is _attackers[0] and
        // RemoveRange(0, 3) empties the stack. If FrameStart already shrank the stack below mark,
        // att is null and nothing is removed.
        if (_attackers.Count >= mark) _attackers.RemoveRange(mark - 1, _attackers.Count - mark + 1);
        // Emission needs the hook to have reached the original body AND the hit to have
        // landed; a skipped/blocked hit (original short-circuited) leaves no event (#6).
        if (!Evt.Live || !CitizenDamaged.HasSubscribers || !a.RanOriginal) return;
        var c = a.InstanceAs<Citizen>();
        if (c == null) return;
        // Before 80 and after 65 gives Amount 15 and Health 65. A missing snapshot recalls 0, the
        // difference comes out zero or negative, and the hook returns.
        float before = a.Recall("ev.h", 0f), hp = c.currentHealth, dmg = before - hp;
        if (dmg <= 0.0001f) return;                       // no landed hit
        CitizenDamaged.Raise(Evt.World(new CitizenDamagedArgs
        {
            Citizen = Who.CitizenOf(c), Native = c, Attacker = Who.CitizenOf(att), AttackerNative = att,
            Amount = dmg, Health = hp
        }, att));
    }

    /// <summary>
    /// Captures the ko flag so KoAfter can tell a real transition from a repeated SetKO call.
    /// </summary>
    private static void KoBefore(HookArgs a)
    {
        if (!Evt.Live) return;
        var cr = a.InstanceAs<NewAIController>();
        if (cr != null) a.Remember("ev.k", cr.ko);
    }
    private static void KoAfter(HookArgs a)
    {
        if (!Evt.Live) return;
        var cr = a.InstanceAs<NewAIController>();
        if (cr == null) return;
        // Recall falls back to the current value, so without a snapshot was equals now and nothing
        // is raised.
        bool was = a.Recall("ev.k", cr.ko), now = cr.ko;
        if (was == now) return;
        var ev = now ? CitizenKnockedOut : CitizenRecovered;
        if (!ev.HasSubscribers) return;
        var h = cr.human;
        // The attacker is only looked up for a knock-out. It is the top of the attacker stack,
        // which is non-null only while a tracked hit has pushed an entry that is not yet popped or
        // cleared; a recovery never carries one.
        var att = now ? CurrentAttacker : null;
        var cargs = new CitizenKnockoutArgs { Citizen = Who.CitizenOf(h), Native = h, IsKnockedOut = now, Attacker = Who.CitizenOf(att) };
        var attPlayer = Who.PlayerOf(att);
        // On a client, an attacker resolved to a non-local player causes the args to be stamped
        // with the executing player that CoopReplay.IsRemote writes into its out parameter,
        // instead of being attributed through Evt.World.
        if (EvtSession.IsClient && !attPlayer.IsLocal)
        {
            // Don't trust an attacker resolved to a non-local player on a client — self-resolve via origin.
            CoopReplay.IsRemote(out PlayerRef exec);
            ev.Raise(cargs.Stamp(Origin.Remote, exec, false));
        }
        else ev.Raise(Evt.World(cargs, att));
    }

    /// <summary>
    /// Called by SpawnPatch.Postfix for each non-null interactable created through
    /// CreateWorldInteractable.
    /// </summary>
    internal static void OnSpawned(Interactable item)
    {
        if (!Evt.Live || !InteractableSpawned.HasSubscribers) return;   // hottest create path (orphans/pathing)
        var owner = item.belongsTo;
        InteractableSpawned.Raise(Evt.World(new InteractableSpawnedArgs
        {
            Item = InteractableRef.From(item), Native = item, PresetName = item.PresetName(),
            Position = item.Position(), Owner = Who.CitizenOf(owner), CoopKey = item.CoopKey()
        }));
    }
}

// --- Prefixes: pre-work capture; state read in the postfix ---------------

internal static class DoorOpenPatch
{
    /// <summary>
    /// NaN marks no snapshot taken: the world is not live, no one listens to either door event, or
    /// the read threw. Prefix exceptions are swallowed so that the game method still runs.
    /// </summary>
    static void Prefix(NewDoor __instance, out float __state)
    { __state = float.NaN; try { if (__instance != null && Evt.Live && (WorldEvents.DoorOpened.HasSubscribers || WorldEvents.DoorClosed.HasSubscribers)) __state = __instance.ajar; } catch { } }
    /// <summary>
    /// actor is bound from SetOpen's parameter of that name. Handler failures are reported through
    /// Evt.Fail with the event name and are not rethrown into the game.
    /// </summary>
    static void Postfix(NewDoor __instance, Actor actor, float __state)
    { if (float.IsNaN(__state)) return; try { WorldEvents.OnDoorAjar(__instance, actor, __state); } catch (System.Exception ex) { Evt.Fail(ex, "World.DoorOpened/Closed"); } }
}

internal static class DoorLockPatch
{
    /// <summary>
    /// An int carries three states, because a bool alone cannot also mean nothing captured: -1 for
    /// no snapshot, 0 for unlocked, 1 for locked.
    /// </summary>
    static void Prefix(NewDoor __instance, out int __state)
    { __state = -1; try { if (__instance != null && Evt.Live && WorldEvents.DoorLockChanged.HasSubscribers) __state = __instance.isLocked ? 1 : 0; } catch { } }
    static void Postfix(NewDoor __instance, Actor actor, int __state)
    { if (__state < 0) return; try { WorldEvents.OnDoorLock(__instance, actor, __state == 1); } catch (System.Exception ex) { Evt.Fail(ex, "World.DoorLockChanged"); } }
}

internal static class LightsPatch
{
    /// <summary>
    /// Uses the same -1, 0 and 1 encoding for the main light state as DoorLockPatch uses for the
    /// lock.
    /// </summary>
    static void Prefix(NewRoom __instance, out int __state)
    { __state = -1; try { if (__instance != null && Evt.Live && WorldEvents.LightsChanged.HasSubscribers) __state = __instance.mainLightStatus ? 1 : 0; } catch { } }
    /// <summary>
    /// A -1 state means no subscribers or not live at prefix time, so the postfix does no work.
    /// </summary>
    static void Postfix(NewRoom __instance, Actor actor, int __state)
    { if (__state < 0) return; try { WorldEvents.OnLights(__instance, actor, __state == 1); } catch (System.Exception ex) { Evt.Fail(ex, "World.LightsChanged"); } }
}

internal static class SpawnPatch
{
    /// <summary>
    /// Has no prefix, because the created object only exists as __result after the method returns;
    /// a null result is skipped.
    /// </summary>
    static void Postfix(Interactable __result)
    { if (__result == null) return; try { WorldEvents.OnSpawned(__result); } catch (System.Exception ex) { Evt.Fail(ex, "World.InteractableSpawned"); } }
}
