/*
 * Exposes the game's security systems (alarms, cameras and other devices, breakers, locks and
 * four-digit passcodes) through a main-thread-only facade that turns exceptions into fallback
 * values. Code changes and devices held off are persisted in a save slot and reapplied: ApplyCodes
 * rewrites keypad digits on world ready and on each slot change, and Tick keeps held devices
 * switched off. Hooks on the investigation, barge and lockpick methods raise spotted and
 * forced-door events locally. In co-op, clients report those events to the host over one JSON
 * channel, and the host sends lock and learn messages back. Host-side reports are rate-limited per
 * sender and kind.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using BepInEx.Logging;
using SodApi.Net.Abstractions;

namespace SodApi;

/// <summary>Alarms, the cameras that see you, and the locks that hold the doors.</summary>
internal static class SecurityEngine
{
    /// <summary>
    /// Every co-op message in this file is sent and received on this one channel name.
    /// </summary>
    private const string Channel = "sodapi.security";
    /// <summary>
    /// Upper bound on saved code entries. SetCode refuses a new key once this many exist, but it
    /// can still overwrite a key that is already stored.
    /// </summary>
    private const int MaxCodes = 4096;
    /// <summary>
    /// Upper bound on held device ids. Hold silently ignores new holds beyond it.
    /// </summary>
    private const int MaxHeld = 1024;
    /// <summary>
    /// Minimum gap, in Ticks.Now units, between two accepted reports of the same kind from one
    /// sender. HostReport drops anything closer.
    /// </summary>
    private const double ReportGap = 0.5;

    // The game's special-case flags that mark a security device.
    private const InteractablePreset.SpecialCase CameraCase = (InteractablePreset.SpecialCase)8;
    /// <summary>
    /// IsDevice and Classify compare a preset's specialCaseFlag against these values.
    /// </summary>
    private const InteractablePreset.SpecialCase SentryCase = (InteractablePreset.SpecialCase)7;
    private const InteractablePreset.SpecialCase OtherSecurityCase = (InteractablePreset.SpecialCase)32;
    private const InteractablePreset.SpecialCase GasVentCase = (InteractablePreset.SpecialCase)33;

    // What a passcode belongs to, as the game numbers it.
    private const GameplayController.PasscodeType CitizenCode = (GameplayController.PasscodeType)0;
    private const GameplayController.PasscodeType RoomCode = (GameplayController.PasscodeType)1;
    private const GameplayController.PasscodeType AddressCodeType = (GameplayController.PasscodeType)2;
    private const GameplayController.PasscodeType ObjectCode = (GameplayController.PasscodeType)3;

    /// <summary>
    /// Keypad compares a door preset's lockType against this value to decide whether the door has a
    /// keypad.
    /// </summary>
    private const DoorPreset.LockType KeypadLock = (DoorPreset.LockType)2;

    /// <summary>
    /// Routing values passed to KitChannels.Send. Spot and door reports go to the host, lock
    /// messages are broadcast, and learn messages go to a single player.
    /// </summary>
    private const SodApi.Net.Abstractions.Target SendHost = (SodApi.Net.Abstractions.Target)0;
    private const SodApi.Net.Abstractions.Target SendBroadcast = (SodApi.Net.Abstractions.Target)1;
    private const SodApi.Net.Abstractions.Target SendPlayer = (SodApi.Net.Abstractions.Target)3;

    /// <summary>
    /// Incremented on every world unload, so it counts the world sessions seen so far.
    /// </summary>
    internal static int Epoch;

    // ################################################################################
    // #                            Saved state                                       #
    // ################################################################################

    private static SaveSlot<StoreDto> _slot;

    /// <summary>
    /// Subscription to WorldEvents.AlarmChanged, held only while AlarmRaisedEvent is being watched.
    /// UnwatchAlarm disposes it and clears it.
    /// </summary>
    private static Subscription _alarm;

    /// <summary>
    /// Persisted shape of the "security" save slot. C maps a KeyOf key such as "2:57" to a
    /// four-digit string, and H lists interactable ids that Tick keeps switched off.
    /// </summary>
    internal sealed class StoreDto
    {
        // Wherever you put a code. Keyed by where it lives, never by a value.
        public Dictionary<string, string> C { get; set; } = new();

        // Devices held off, by their interactable id.
        public List<int> H { get; set; } = new();
    }

    /// <summary>
    /// Pairs a live passcode with the string key it is saved under. A default instance has a null
    /// Code, and SetCode, Learn and Known treat that as "no code". The Key can be null for an
    /// object code whose source cannot be resolved, and such a slot cannot be saved or sent.
    /// </summary>
    internal readonly struct CodeSlot
    {
        internal readonly GameplayController.Passcode Code;
        internal readonly string Key;

        internal CodeSlot(GameplayController.Passcode code, string key)
        {
            Code = code;
            Key = key;
        }
    }

    /// <summary>
    /// Wire format for every co-op message. O names the operation ("learn", "lock", "spot" or
    /// "door"), and the other fields carry whatever that operation needs: an id, address and
    /// building ids, an escalation or force kind, a lock state, or a code key.
    /// </summary>
    private sealed class Msg
    {
        public int I { get; set; }
        public int A { get; set; }
        public int B { get; set; }
        public int E { get; set; }
        public bool V { get; set; }
        public string C { get; set; }
        public string O { get; set; } = "";
    }

    /// <summary>
    /// Maps a sender id and operation name to the Ticks.Now time of the last report the host
    /// accepted. It is cleared on world unload, so the rate limit starts fresh in each world.
    /// </summary>
    private static readonly Dictionary<(ushort, string), double> _rate = new();

    /// <summary>
    /// The hook captures the "newTarget" argument of OnInvestigate and runs both a before and an
    /// after handler, so the two can compare the tracked target from before the call with the new
    /// one.
    /// </summary>
    internal static readonly Feature Spot = new Feature("Security.Spot",
        f => f.Hook(typeof(SecuritySystem), "OnInvestigate", SpotBefore, SpotAfter, false, new[] { "newTarget" }), null, null);

    /// <summary>
    /// Barge is hooked on both sides to see whether a locked door became unlocked.
    /// OnCompleteLockpick is hooked only afterwards, with no captured arguments.
    /// </summary>
    internal static readonly Feature Force = new Feature("Security.Force", f =>
    {
        f.Hook(typeof(NewDoor), "Barge", BargeBefore, BargeAfter, false, new[] { "barger" });
        f.Hook(typeof(NewDoor), "OnCompleteLockpick", null, PickAfter, true, Array.Empty<string>());
    }, null, null);

    /// <summary>
    /// Each event is bound to the feature whose hooks produce it, so the spotted and forced-door
    /// events depend on those hooks being installed.
    /// </summary>
    internal static readonly SodEvent<CameraSpottedArgs> SpottedEvent = EventBinding.Event<CameraSpottedArgs>("Security.PlayerSpotted", new[] { Spot });
    internal static readonly SodEvent<DoorForcedArgs> ForcedEvent = EventBinding.Event<DoorForcedArgs>("Security.DoorForced", new[] { Force });
    /// <summary>
    /// Unlike the other two events, this one has no hook feature behind it. WatchAlarm and
    /// UnwatchAlarm are passed as its add and remove callbacks, and they attach to
    /// WorldEvents.AlarmChanged instead.
    /// </summary>
    internal static readonly SodEvent<AlarmChangedArgs> AlarmRaisedEvent = new SodEvent<AlarmChangedArgs>("Security.AlarmRaised", WatchAlarm, UnwatchAlarm);

    /// <summary>Builds the slot. A slot change writes straight into the keypads, and a
    /// new world gets the saved codes applied again.</summary>
    internal static void Init()
    {
        // The factory supplies an empty store when nothing is saved, so _slot.Value can be read
        // without a null check once Init has run.
        _slot = Kit.Self.Save.Slot("security", () => new StoreDto());
        // A change to the slot's contents, such as one arriving from a save load or from SetCode,
        // pushes every saved code back into the live passcodes.
        _ = _slot.Changed.Subscribe(Kit.Self, _ => ApplyCodes());

        // Receives this channel's co-op messages, owned by Kit.Self. OnReceive re-posts itself to
        // the main thread when it is called off it.
        KitChannels.On(Channel, OnReceive, Kit.Self);
        // Runs Tick every 3 units of this tick scheduler to keep held devices switched off.
        Kit.Self.Ticks.Every(3, "Security", Tick);

        // Passcode objects belong to the loaded world, so saved codes must be written again each
        // time a world becomes ready.
        Sod.Game.WorldReady.Subscribe(Kit.Self, _ => ApplyCodes());
        _ = Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ =>
        {
            // Rate-limit state is cleared together with the epoch change, so a sender is never
            // throttled by timestamps left over from a previous world.
            Epoch++;
            _rate.Clear();
        });
    }

    /// <summary>
    /// Runs f only on the main thread. Off it, the call returns fallback without touching game
    /// objects. An exception is handed to WorldGuard.Fail, labelled "Sod.Security." plus the
    /// caller's name (for example "Sod.Security.AlarmOn"), and whatever Fail returns is passed
    /// back.
    /// </summary>
    internal static T Read<T>(Func<T> f, T fallback, [CallerMemberName] string what = "")
    {
        if (!MainThreadQueue.IsMain)
        {
            return fallback;
        }

        try
        {
            return f();
        }
        catch (Exception e)
        {
            return WorldGuard.Fail(e, fallback, "Sod.Security." + what);
        }
    }

    // ################################################################################
    // #                              Alarms                                          #
    // ################################################################################

    /// <summary>Whether the address rides on its building's security system.</summary>
    internal static bool Shared(NewAddress a)
    {
        AddressPreset preset = a.addressPreset;
        // An address shares only when it has a preset, belongs to a building, and that preset does
        // not set useOwnSecuritySystem. An address without a preset is therefore treated as having
        // its own system.
        return preset != null && a.building != null && !preset.useOwnSecuritySystem;
    }

    /// <summary>
    /// Resolves which object owns a zone's alarm state, and exactly one of the two out values is
    /// set on success. An address with its own system wins. Otherwise the building is used: the
    /// address's building if there is an address, or else the zone's building. For example, an
    /// apartment that shares its building's system resolves to that building. The method returns
    /// false off the main thread or when no owner exists.
    /// </summary>
    private static bool Source(SecurityZone z, out NewAddress address, out NewBuilding building)
    {
        address = null;
        building = null;
        if (!MainThreadQueue.IsMain)
        {
            return false;
        }

        // The zone's address takes priority over its building, mirroring the order in IsIntruder,
        // SetAlarm and Devices.
        NewAddress a = z.Address.Native;
        if (a != null && !Shared(a))
        {
            address = a;
            return true;
        }

        // A shared address falls back to its own building, not the zone's building reference.
        building = a != null ? a.building : z.Building.Native;
        return building != null;
    }

    internal static bool AlarmOn(SecurityZone z)
    {
        // The owner's alarmActive flag is read only when Source succeeded, so the null-conditional
        // choice between a and b is always safe here.
        return Read(() => Source(z, out NewAddress a, out NewBuilding b) && (a != null ? a.alarmActive : b.alarmActive), false);
    }

    internal static GameSpan AlarmLeft(SecurityZone z)
    {
        return Read(() =>
        {
            if (!Source(z, out NewAddress a, out NewBuilding b))
            {
                return default;
            }

            if (!(a != null ? a.alarmActive : b.alarmActive))
            {
                return default;
            }

            // The timer is taken as game hours and clamped at zero, so a negative timer reads as
            // an empty span. An inactive alarm returns default without looking at the timer.
            return GameSpan.FromHours(Math.Max(0f, a != null ? a.alarmTimer : b.alarmTimer));
        }, default(GameSpan));
    }

    internal static SecurityTargets TargetsOf(SecurityZone z)
    {
        return Read(() =>
        {
            if (!Source(z, out NewAddress a, out NewBuilding b))
            {
                return SecurityTargets.IllegalActivity;
            }

            // The game's target-mode value is cast straight to SecurityTargets, so the two enums
            // are read as sharing their numbering. IllegalActivity is the result whenever there is
            // no owner.
            return a != null ? (SecurityTargets)a.targetMode : (SecurityTargets)b.targetMode;
        }, SecurityTargets.IllegalActivity);
    }

    /// <summary>
    /// Lists the owner's current alarm targets as citizens, skipping null entries. It returns an
    /// empty list when there is no owner or no target list.
    /// </summary>
    internal static List<CitizenRef> Intruders(SecurityZone z)
    {
        return Read(() =>
        {
            var result = new List<CitizenRef>();
            if (!Source(z, out NewAddress a, out NewBuilding b))
            {
                return result;
            }

            Il2CppSystem.Collections.Generic.List<Human> targets = a != null ? a.alarmTargets : b.alarmTargets;
            if (targets == null)
            {
                return result;
            }

            for (int i = 0; i < targets.Count; i++)
            {
                Human h = targets[i];
                if (h != null)
                {
                    result.Add(Who.CitizenOf(h));
                }
            }

            return result;
        }, new List<CitizenRef>());
    }

    internal static bool IsIntruder(SecurityZone z, CitizenRef who)
    {
        return Read(() =>
        {
            Human h = who.Native;
            if (h == null)
            {
                return false;
            }

            // This asks the zone's address directly, even when that address shares its building's
            // system. It falls back to the building only when the zone has no address.
            NewAddress a = z.Address.Native;
            if (a != null)
            {
                return a.IsAlarmSystemTarget(h);
            }

            NewBuilding b = z.Building.Native;
            return b != null && b.IsAlarmSystemTarget(h);
        }, false);
    }

    /// <summary>
    /// Turns the alarm on or off on the zone's address if it has one, otherwise on its building. It
    /// returns false if the mod may not write, there is no owner, or the game call throws.
    /// </summary>
    internal static bool SetAlarm(ModContext mod, SecurityZone z, bool on, CitizenRef target, string what)
    {
        if (!WorldOps.Writable(mod, what, true))
        {
            return false;
        }

        try
        {
            // The target is passed only when switching on. Turning the alarm off always passes a
            // null human.
            Human h = on ? target.Native : null;
            NewAddress a = z.Address.Native;
            if (a != null)
            {
                a.SetAlarm(on, h);
                return true;
            }

            NewBuilding b = z.Building.Native;
            if (b == null)
            {
                return false;
            }

            b.SetAlarm(on, h, null);
            return true;
        }
        catch (Exception e)
        {
            return WorldGuard.Fail(e, false, what);
        }
    }

    internal static bool SetTargets(ModContext mod, SecurityZone z, SecurityTargets targets, bool permanent)
    {
        if (!WorldOps.Writable(mod, "SecurityZone.SetTargets", true))
        {
            return false;
        }

        try
        {
            if (!Source(z, out NewAddress a, out NewBuilding b))
            {
                return false;
            }

            // SecurityTargets is cast straight back to the game's enum, which relies on the same
            // shared numbering as TargetsOf.
            NewBuilding.AlarmTargetMode mode = (NewBuilding.AlarmTargetMode)targets;
            if (a != null)
            {
                // The game call receives the inverse of permanent, so a permanent change passes
                // false.
                a.SetTargetMode(mode, !permanent);
            }
            else
            {
                b.SetTargetMode(mode, !permanent);
            }

            return true;
        }
        catch (Exception e)
        {
            return WorldGuard.Fail(e, false, "SecurityZone.SetTargets");
        }
    }

    /// <summary>
    /// Returns the zone the local player stands in, preferring the current address over the current
    /// building. It returns null when there is no player or neither reference is valid.
    /// </summary>
    internal static SecurityZone Here()
    {
        return Read(() =>
        {
            Player p = Player.Instance;
            if (p == null)
            {
                return null;
            }

            // Address first, so a player inside an apartment gets the apartment's zone rather than
            // the building's.
            AddressRef address = AddressRef.From(p.currentGameLocation);
            if (address.IsValid)
            {
                return Sod.Security.Of(address);
            }

            BuildingRef building = BuildingRef.From(p.currentBuilding);
            return building.IsValid ? Sod.Security.Of(building) : null;
        }, null);
    }

    /// <summary>
    /// Collects buildings first and then addresses from the controller's active-alarm lists,
    /// skipping null entries. An address and its building can both appear if both lists hold them.
    /// </summary>
    internal static List<SecurityZone> ActiveAlarms()
    {
        return Read(() =>
        {
            var result = new List<SecurityZone>();
            GameplayController gc = GameplayController.Instance;
            if (gc == null)
            {
                return result;
            }

            Il2CppSystem.Collections.Generic.List<NewBuilding> buildings = gc.activeAlarmsBuildings;
            if (buildings != null)
            {
                for (int i = 0; i < buildings.Count; i++)
                {
                    if (buildings[i] != null)
                    {
                        result.Add(Sod.Security.Of(BuildingRef.From(buildings[i])));
                    }
                }
            }

            Il2CppSystem.Collections.Generic.List<NewAddress> addresses = gc.activeAlarmsLocations;
            if (addresses != null)
            {
                for (int i = 0; i < addresses.Count; i++)
                {
                    if (addresses[i] != null)
                    {
                        result.Add(Sod.Security.Of(AddressRef.From(addresses[i])));
                    }
                }
            }

            return result;
        }, new List<SecurityZone>());
    }

    /// <summary>
    /// Subscribes first and then checks availability. When AlarmChanged cannot be provided, the
    /// method throws with its reason so the caller learns the event cannot fire.
    /// </summary>
    private static void WatchAlarm()
    {
        _alarm = WorldEvents.AlarmChanged.Subscribe(Kit.Self, OnAlarm);
        if (!WorldEvents.AlarmChanged.IsAvailable)
        {
            throw new InvalidOperationException(WorldEvents.AlarmChanged.UnavailableReason);
        }
    }

    /// <summary>
    /// Disposes the subscription if there is one and clears the field, so calling this twice does
    /// nothing the second time.
    /// </summary>
    private static void UnwatchAlarm()
    {
        _alarm?.Dispose();
        _alarm = null;
    }

    private static void OnAlarm(AlarmChangedArgs e)
    {
        // Only activations are forwarded. An alarm switching off raises nothing here.
        if (!e.IsActive)
        {
            return;
        }

        // For an event that did not originate locally, the mirror scope is left while handlers run
        // and re-entered in finally under the AlarmChanged name. This restores the scope even if a
        // handler throws.
        bool mirrored = e.Origin != Origin.Local;
        if (mirrored)
        {
            ExecScope.ExitMirror();
        }

        try
        {
            AlarmRaisedEvent.Raise(e);
        }
        finally
        {
            if (mirrored)
            {
                ExecScope.EnterMirror(WorldEvents.AlarmChanged.Name);
            }
        }
    }

    // ################################################################################
    // #                              Cameras                                         #
    // ################################################################################

    private static bool IsDevice(Interactable i)
    {
        // A null interactable or a missing preset counts as not a device. HostReport relies on
        // this when its lookup returns null.
        InteractablePreset preset = i?.preset;
        if (preset == null)
        {
            return false;
        }

        InteractablePreset.SpecialCase flag = preset.specialCaseFlag;
        // Each of the four special-case flags above counts as a security device. Any other flag
        // does not.
        return flag == CameraCase || flag == SentryCase || flag == OtherSecurityCase || flag == GasVentCase;
    }

    /// <summary>
    /// The flag decides Camera, Sentry or GasVent first. Any other preset, including the
    /// other-security flag, becomes Laser only when its preset name contains "laser" in any letter
    /// case, for example "LaserGrid". Everything else is Other, as is a preset-less item.
    /// </summary>
    internal static SecurityDeviceKind Classify(Interactable i)
    {
        InteractablePreset preset = i.preset;
        if (preset == null)
        {
            return SecurityDeviceKind.Other;
        }

        InteractablePreset.SpecialCase flag = preset.specialCaseFlag;
        if (flag == CameraCase)
        {
            return SecurityDeviceKind.Camera;
        }

        if (flag == SentryCase)
        {
            return SecurityDeviceKind.Sentry;
        }

        if (flag == GasVentCase)
        {
            return SecurityDeviceKind.GasVent;
        }

        // A null name is checked before IndexOf, so a preset without a name falls through to
        // Other.
        string name = preset.name;
        if (name == null || name.IndexOf("laser", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return SecurityDeviceKind.Other;
        }

        return SecurityDeviceKind.Laser;
    }

    /// <summary>
    /// Returns the security system attached to the item's controller, or null when the item has no
    /// controller.
    /// </summary>
    internal static SecuritySystem SystemOf(Interactable i)
    {
        InteractableController controller = i.controller;
        return controller != null ? controller.securitySystem : null;
    }

    /// <summary>
    /// Appends wrapped devices from one native list. Devices are de-duplicated by native pointer
    /// across every list given the same seen set, so an item found in both the camera and other
    /// lists is added once. The kind filter is applied after de-duplication; a null filter keeps
    /// everything.
    /// </summary>
    private static void AddDevices(List<SecurityDevice> into, HashSet<IntPtr> seen, Il2CppSystem.Collections.Generic.List<Interactable> from, SecurityDeviceKind? only)
    {
        if (from == null)
        {
            return;
        }

        for (int i = 0; i < from.Count; i++)
        {
            Interactable item = from[i];
            // The pointer is recorded even when the kind filter then rejects the item, so it
            // cannot be considered again through a later list.
            if (item != null && seen.Add(item.Pointer))
            {
                var device = new SecurityDevice(item);
                if (!only.HasValue || device.Kind == only.Value)
                {
                    into.Add(device);
                }
            }
        }
    }

    /// <summary>
    /// Gathers a zone's cameras, sentry guns and other security devices, optionally limited to one
    /// kind. It uses the address's lists when the zone has an address, and the building's lists
    /// only when it has none.
    /// </summary>
    internal static List<SecurityDevice> Devices(SecurityZone z, SecurityDeviceKind? only)
    {
        return Read(() =>
        {
            var result = new List<SecurityDevice>();
            var seen = new HashSet<IntPtr>();
            NewAddress a = z.Address.Native;
            if (a != null)
            {
                AddDevices(result, seen, a.securityCameras, only);
                AddDevices(result, seen, a.sentryGuns, only);
                AddDevices(result, seen, a.otherSecurity, only);
                return result;
            }

            NewBuilding b = z.Building.Native;
            if (b != null)
            {
                AddDevices(result, seen, b.securityCameras, only);
                AddDevices(result, seen, b.sentryGuns, only);
                AddDevices(result, seen, b.otherSecurity, only);
            }

            return result;
        }, new List<SecurityDevice>());
    }

    /// <summary>
    /// Lists the citizens a device's security system currently sees acting illegally. The keys of
    /// seesIllegal are mapped to humans and then to citizens, and entries that do not resolve to a
    /// valid citizen are dropped.
    /// </summary>
    internal static List<CitizenRef> Sees(Interactable i)
    {
        return Read(() =>
        {
            var result = new List<CitizenRef>();
            SecuritySystem s = SystemOf(i);
            Il2CppSystem.Collections.Generic.Dictionary<Actor, float> seen = s != null ? s.seesIllegal : null;
            if (seen == null)
            {
                return result;
            }

            foreach (var entry in seen)
            {
                CitizenRef who = Who.CitizenOf(Who.HumanOf(entry.Key));
                if (who.IsValid)
                {
                    result.Add(who);
                }
            }

            return result;
        }, new List<CitizenRef>());
    }

    /// <summary>
    /// Adds or removes an interactable id in the saved hold list, which Tick enforces. An id of 0
    /// is never stored. Example: holding id 42 twice writes once, holding when 1024 ids are already
    /// stored does nothing, and releasing an id that is not stored does nothing.
    /// </summary>
    private static void Hold(Interactable i, bool held)
    {
        int id = i.id;
        if (id == 0)
        {
            return;
        }

        StoreDto store = _slot.Value;
        // The checks run against the current value, so the slot is updated only when the list
        // would actually change.
        if (held ? store.H.Contains(id) || store.H.Count >= MaxHeld : !store.H.Contains(id))
        {
            return;
        }

        // The change goes through _slot.Update rather than editing Value in place, so it follows
        // the slot's own update path.
        _slot.Update(p =>
        {
            if (held)
            {
                p.H.Add(id);
            }
            else
            {
                p.H.Remove(id);
            }

            return p;
        });
    }

    /// <summary>
    /// Switches a device on or off. Turning it on restores its extra state to the item's security
    /// strength, and turning it off sets the extra state to zero. It returns false if the mod may
    /// not write, the device is invalid, or a game call throws.
    /// </summary>
    internal static bool SetDevice(ModContext mod, SecurityDevice d, bool on, bool stayOff, string what)
    {
        if (!WorldOps.Writable(mod, what, true) || !d.IsValid)
        {
            return false;
        }

        try
        {
            Interactable i = d.N;
            i.SetExtraStateValue(on ? i.GetSecurityStrength() : 0f, true);
            i.SetSwitchState(on, null, true, false, false);
            // The hold follows the requested state: turning off with stayOff adds the id, while
            // turning on, or off without stayOff, removes any existing hold. So SetDevice(on:
            // true) also undoes an earlier stayOff.
            Hold(i, !on & stayOff);
            return true;
        }
        catch (Exception e)
        {
            return WorldGuard.Fail(e, false, what);
        }
    }

    /// <summary>
    /// Any kind other than Lights or Security, including Doors, resolves to the doors breaker. The
    /// floor overload below works the same way.
    /// </summary>
    private static Interactable BreakerOf(NewAddress a, BreakerKind k)
    {
        switch (k)
        {
            case BreakerKind.Lights:
                return a.GetBreakerLights();
            case BreakerKind.Security:
                return a.GetBreakerSecurity();
            default:
                return a.GetBreakerDoors();
        }
    }

    private static Interactable BreakerOf(NewFloor f, BreakerKind k)
    {
        switch (k)
        {
            case BreakerKind.Lights:
                return f.GetBreakerLights();
            case BreakerKind.Security:
                return f.GetBreakerSecurity();
            default:
                return f.GetBreakerDoors();
        }
    }

    /// <summary>
    /// Lists a zone's breakers in Security, Lights, Doors order. An address contributes its own
    /// three. For a building, every floor is asked for each kind and breakers are de-duplicated by
    /// native pointer, so a breaker shared by several floors appears once, under the first kind it
    /// was found as.
    /// </summary>
    internal static List<SecurityBreaker> Breakers(SecurityZone z)
    {
        return Read(() =>
        {
            var result = new List<SecurityBreaker>();
            // This order is also what FirstBreaker sees, so changing it changes which breaker
            // FirstBreaker returns.
            BreakerKind[] kinds = { BreakerKind.Security, BreakerKind.Lights, BreakerKind.Doors };
            NewAddress a = z.Address.Native;
            if (a != null)
            {
                foreach (BreakerKind kind in kinds)
                {
                    Interactable breaker = BreakerOf(a, kind);
                    if (breaker != null)
                    {
                        result.Add(new SecurityBreaker(breaker, kind));
                    }
                }

                return result;
            }

            // A zone with neither an address nor a building with floors yields an empty list.
            Il2CppSystem.Collections.Generic.Dictionary<int, NewFloor> floors = z.Building.Native?.floors;
            if (floors == null)
            {
                return result;
            }

            var seen = new HashSet<IntPtr>();
            foreach (var floor in floors)
            {
                if (floor.Value == null)
                {
                    continue;
                }

                foreach (BreakerKind kind in kinds)
                {
                    Interactable breaker = BreakerOf(floor.Value, kind);
                    if (breaker != null && seen.Add(breaker.Pointer))
                    {
                        result.Add(new SecurityBreaker(breaker, kind));
                    }
                }
            }

            return result;
        }, new List<SecurityBreaker>());
    }

    /// <summary>
    /// Returns the first breaker of the requested kind from Breakers, or null. A building scan
    /// stops at the earliest floor in dictionary enumeration order.
    /// </summary>
    internal static SecurityBreaker FirstBreaker(SecurityZone z, BreakerKind kind)
    {
        foreach (SecurityBreaker b in Breakers(z))
        {
            if (b.Kind == kind)
            {
                return b;
            }
        }

        return null;
    }

    internal static bool SetBreaker(ModContext mod, SecurityBreaker b, bool on, bool stayOff)
    {
        if (!WorldOps.Writable(mod, "SecurityBreaker.Set", true))
        {
            return false;
        }

        try
        {
            // A breaker's on or off state is its extra state value, 1 or 0. No switch call is
            // made, unlike SetDevice.
            b.N.SetExtraStateValue(on ? 1f : 0f, true);
            Hold(b.N, !on & stayOff);
            return true;
        }
        catch (Exception e)
        {
            return WorldGuard.Fail(e, false, "SecurityBreaker.Set");
        }
    }

    // Keeps every held device switched off.
    private static void Tick()
    {
        // Only the authority enforces holds, and only while a world is loaded. Other peers leave
        // device state alone.
        if (!GameState.WorldReady || !Sod.Session.IsAuthority)
        {
            return;
        }

        // The null-conditional access covers a Tick that runs before Init has built the slot.
        List<int> held = _slot?.Value?.H;
        if (held == null || held.Count == 0)
        {
            return;
        }

        // Ids that do not resolve in the current world are skipped but stay in the saved list, so
        // they apply again when that object exists.
        foreach (int id in held)
        {
            Interactable i = Lookup.InteractableById(id);
            if (i == null)
            {
                continue;
            }

            // Each device is handled in its own try, so one failing item does not stop the others
            // from being switched off. Each state is written only when it differs, which avoids
            // redundant sets every tick.
            try
            {
                if (i.GetExtraStateValue() > 0f)
                {
                    i.SetExtraStateValue(0f, true);
                }

                if (i.sw0)
                {
                    i.SetSwitchState(false, null, true, false, false);
                }
            }
            catch
            {
            }
        }
    }

    // ################################################################################
    // #                              Passcodes                                       #
    // ################################################################################

    internal static bool Locked(SecurityLock l)
    {
        return Read(() =>
        {
            NewDoor door = l.Door.Native;
            if (door != null)
            {
                return door.isLocked;
            }

            Interactable item = l.Item.Native;
            return item != null && item.locked;
        }, false);
    }

    /// <summary>
    /// For a door this is its wall's current lock strength, or 0 without a wall. For a lockable
    /// item it is the item's extra state value. A lock that resolves to neither returns 0.
    /// </summary>
    internal static float Strength(SecurityLock l)
    {
        return Read(() =>
        {
            NewDoor door = l.Door.Native;
            if (door != null)
            {
                return door.wall == null ? 0f : door.wall.currentLockStrength;
            }

            Interactable item = l.Item.Native;
            return item == null ? 0f : item.GetExtraStateValue();
        }, 0f);
    }

    /// <summary>
    /// A door counts as a keypad only when its preset's lockType is KeypadLock. An item counts as
    /// one when it has a password source.
    /// </summary>
    internal static bool Keypad(SecurityLock l)
    {
        return Read(() =>
        {
            NewDoor door = l.Door.Native;
            if (door != null)
            {
                DoorPreset preset = door.preset;
                return preset != null && preset.lockType == KeypadLock;
            }

            // LockCode itself calls Read, which this already runs inside. That works because both
            // only need the main thread.
            return LockCode(l).Code != null;
        }, false);
    }

    /// <summary>
    /// Wraps an address's own passcode with its save key. An address without a passcode yields the
    /// default slot.
    /// </summary>
    internal static CodeSlot AddressCode(AddressRef a)
    {
        return Read(() =>
        {
            NewAddress address = a.Native;
            GameplayController.Passcode code = address != null ? address.passcode : null;
            // There is no holder, so an object-type code gets a null key here and cannot be saved
            // or sent.
            return code == null ? default : new CodeSlot(code, KeyOf(code, null));
        }, default(CodeSlot));
    }

    /// <summary>
    /// Finds the passcode a lock checks. For a door this is the front lock interactable's password
    /// source. For an item it is the source of its lock interactable if it has one, and otherwise
    /// of the item itself.
    /// </summary>
    internal static CodeSlot LockCode(SecurityLock l)
    {
        return Read(() =>
        {
            NewDoor door = l.Door.Native;
            Interactable holder = null;
            if (door != null)
            {
                holder = door.lockInteractableFront;
            }
            else
            {
                Interactable item = l.Item.Native;
                if (item != null)
                {
                    holder = item.lockInteractable != null ? item.lockInteractable : item;
                }
            }

            GameplayController.Passcode code = holder != null ? holder.GetPasswordSource() : null;
            return code == null ? default : new CodeSlot(code, KeyOf(code, holder));
        }, default(CodeSlot));
    }

    /// <summary>
    /// Builds the save key "type:id", for example "2:57" for an address code. Object codes use the
    /// host-side id of the password source's interactable, so the key matches on every co-op peer.
    /// The result is null when that source is missing or is not an interactable.
    /// </summary>
    private static string KeyOf(GameplayController.Passcode c, Interactable holder)
    {
        if (c.type != ObjectCode)
        {
            return $"{(int)c.type}:{c.id}";
        }

        // TryCast returns null when the password source is some other kind of object, and that
        // leads to the null key below.
        Interactable source = holder != null && holder.passwordSource != null ? holder.passwordSource.TryCast<Interactable>() : null;
        if (source == null)
        {
            return null;
        }

        return $"{(int)c.type}:{CoopWorld.ToHost(source.id)}";
    }

    /// <summary>
    /// Reverses KeyOf. It parses "type:id" and looks up the owner by id, using the passcode type to
    /// pick the lookup. It returns null for an empty or over-long key, a missing or leading colon,
    /// a non-numeric part, an unknown type, or an owner that no longer exists.
    /// </summary>
    private static GameplayController.Passcode Find(string key)
    {
        // Keys are capped at 24 characters before parsing, which bounds the work on a key that
        // arrived from a co-op message.
        if (string.IsNullOrEmpty(key) || key.Length > 24)
        {
            return null;
        }

        // IndexOf finds the first colon, so a key such as "1:2:3" fails the id parse and is
        // rejected.
        int colon = key.IndexOf(':');
        if (colon <= 0 || !int.TryParse(key.Substring(0, colon), out int type) || !int.TryParse(key.Substring(colon + 1), out int id))
        {
            return null;
        }

        switch ((GameplayController.PasscodeType)type)
        {
            case CitizenCode:
                return Lookup.HumanById(id)?.passcode;
            case RoomCode:
                return Lookup.RoomById(id)?.passcode;
            case AddressCodeType:
                return Lookup.AddressById(id)?.passcode;
            case ObjectCode:
                // Object ids were stored in host numbering by KeyOf, so they are mapped back to
                // this peer's local ids before lookup.
                return Lookup.InteractableById(CoopWorld.ToLocal(id))?.passcode;
            default:
                return null;
        }
    }

    /// <summary>
    /// Accepts exactly four ASCII digits. "0427" passes, while "427", "04275" and "04a7" fail.
    /// </summary>
    private static bool ValidCode(string code)
    {
        if (code == null || code.Length != 4)
        {
            return false;
        }

        foreach (char c in code)
        {
            if (c < '0' || c > '9')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Joins the passcode's digits into one string, for example digits 0, 4, 2, 7 give "0427". It
    /// returns an empty string for a default slot or when there is no digit list.
    /// </summary>
    internal static string CodeOf(CodeSlot s)
    {
        return Read(() =>
        {
            Il2CppSystem.Collections.Generic.List<int> digits = s.Code != null ? s.Code.GetDigits() : null;
            if (digits == null)
            {
                return "";
            }

            var sb = new StringBuilder();
            for (int i = 0; i < digits.Count; i++)
            {
                sb.Append(digits[i]);
            }

            return sb.ToString();
        }, "");
    }

    /// <summary>
    /// True when the game's acquired-passcode list contains this exact passcode object, meaning the
    /// local player has learned it.
    /// </summary>
    internal static bool Known(CodeSlot s)
    {
        return Read(() =>
        {
            GameplayController gc = GameplayController.Instance;
            return s.Code != null && gc != null && gc.acquiredPasscodes != null && gc.acquiredPasscodes.Contains(s.Code);
        }, false);
    }

    /// <summary>
    /// Replaces the digits in place, so every holder sharing this passcode object sees the new
    /// code. "0427" becomes 0, 4, 2, 7 because each character minus '0' gives its number. Callers
    /// check ValidCode first.
    /// </summary>
    private static void WriteDigits(GameplayController.Passcode c, string code)
    {
        Il2CppSystem.Collections.Generic.List<int> digits = c.digits;
        digits.Clear();
        foreach (char ch in code)
        {
            digits.Add(ch - '0');
        }
    }

    /// <summary>
    /// Writes every saved code into its live passcode. It does nothing until a world is ready and
    /// only runs on the main thread, since it touches game objects.
    /// </summary>
    private static void ApplyCodes()
    {
        if (!GameState.WorldReady || !MainThreadQueue.IsMain)
        {
            return;
        }

        Dictionary<string, string> codes = _slot?.Value?.C;
        if (codes == null)
        {
            return;
        }

        foreach (KeyValuePair<string, string> entry in codes)
        {
            // Malformed saved values are skipped rather than written, so a damaged entry cannot
            // put non-digits into a passcode.
            if (!ValidCode(entry.Value))
            {
                continue;
            }

            try
            {
                GameplayController.Passcode code = Find(entry.Key);
                if (code != null)
                {
                    WriteDigits(code, entry.Value);
                }
            }
            catch (Exception e)
            {
                Kit.Self.Log.Once("security-code", "Security: a door code could not be set: " + Guard.Unwrap(e).Message, LogLevel.Warning);
            }
        }
    }

    /// <summary>
    /// The code is saved first and then written into the live passcode. It returns false when the
    /// mod may not write, the slot has no code or key, the code is not four digits, the store is
    /// full for a new key, or the write throws.
    /// </summary>
    internal static bool SetCode(ModContext mod, CodeSlot s, string code, string what)
    {
        if (!WorldOps.Writable(mod, what, true))
        {
            return false;
        }

        if (s.Code == null || s.Key == null)
        {
            return false;
        }

        if (!ValidCode(code))
        {
            mod.Log.Once("security-digits", what + ": a code is exactly 4 digits.", LogLevel.Warning);
            return false;
        }

        // The update delegate cannot return a second result, so full is captured to report the
        // cap.
        bool full = false;
        _slot.Update(p =>
        {
            // Replacing an existing key is always allowed. Only a new key is refused once MaxCodes
            // entries exist.
            if (p.C.Count < MaxCodes || p.C.ContainsKey(s.Key))
            {
                p.C[s.Key] = code;
            }
            else
            {
                full = true;
            }

            return p;
        });
        if (full)
        {
            return false;
        }

        try
        {
            // The saved value stays in place even if this live write fails, so ApplyCodes can
            // write it again later.
            WriteDigits(s.Code, code);
            return true;
        }
        catch (Exception e)
        {
            return WorldGuard.Fail(e, false, what);
        }
    }

    /// <summary>
    /// Teaches a code to a player. An invalid player means the local one. Locally the passcode is
    /// added directly; for anyone else the save key is sent to that player as a "learn" message.
    /// Only the remote case needs write permission and a key.
    /// </summary>
    internal static bool Learn(ModContext mod, CodeSlot s, PlayerRef player, string what)
    {
        if (!MainThreadQueue.IsMain || !GameState.WorldReady || s.Code == null)
        {
            return false;
        }

        PlayerRef to = player.IsValid ? player : PlayerRef.Local;
        if (to.IsLocal)
        {
            return Acquire(s.Code, what);
        }

        if (!WorldOps.Writable(mod, what, true) || s.Key == null)
        {
            return false;
        }

        // The receiver resolves the key with Find, and it acts on a "learn" message only when that
        // message comes from the host.
        return Send(new Msg { O = "learn", C = s.Key }, SendPlayer, to.Id);
    }

    /// <summary>
    /// Adds the passcode to the game's acquired list. Any exception, including one from a missing
    /// GameplayController, goes through WorldGuard.Fail and yields false.
    /// </summary>
    private static bool Acquire(GameplayController.Passcode c, string what)
    {
        try
        {
            GameplayController.Instance.AddPasscode(c, true);
            return true;
        }
        catch (Exception e)
        {
            return WorldGuard.Fail(e, false, what);
        }
    }

    internal static bool SetLocked(ModContext mod, SecurityLock l, bool locked, string what)
    {
        if (!WorldOps.Writable(mod, what, true))
        {
            return false;
        }

        // Doors go through the shared guarded door path. Only lockable items are handled here.
        if (l.Door.IsValid)
        {
            return WorldOps.SetDoorLockedGuarded(mod, l.Door, locked, what);
        }

        try
        {
            Interactable item = l.Item.Native;
            if (item == null)
            {
                return false;
            }

            item.SetLockedState(locked, null, true, true);
            // In multiplayer the item's lock state is broadcast. Receiving clients apply it only
            // when the message comes from the host, mapping the id with CoopWorld.ToLocal.
            if (Sod.Session.IsMultiplayer)
            {
                Send(new Msg { O = "lock", I = item.id, V = locked }, SendBroadcast, 0);
            }

            return true;
        }
        catch (Exception e)
        {
            return WorldGuard.Fail(e, false, what);
        }
    }

    // ################################################################################
    // #                              Spotting                                        #
    // ################################################################################

    private static void SpotBefore(HookArgs a)
    {
        if (!Evt.Live)
        {
            return;
        }

        SecuritySystem s = a.InstanceAs<SecuritySystem>();
        if (s != null)
        {
            // Stores the pointer of the target tracked before the call, so SpotAfter can tell a
            // new sighting from a repeat.
            a.Remember("sec.t", Evt.Ptr(s.trackingTarget));
        }
    }

    /// <summary>
    /// Raises PlayerSpotted when the original method ran and chose a player target different from
    /// the one tracked before. Calls that keep the same target raise nothing.
    /// </summary>
    private static void SpotAfter(HookArgs a)
    {
        if (!Evt.Live || !a.RanOriginal)
        {
            return;
        }

        Actor target = a.Get<Actor>("newTarget", null);
        // Non-player targets are ignored. IntPtr.Zero stands for "no previous target", so a player
        // picked up from nothing always counts as new.
        if (target == null || !target.isPlayer || a.Recall<IntPtr>("sec.t", IntPtr.Zero) == target.Pointer)
        {
            return;
        }

        SecuritySystem s = a.InstanceAs<SecuritySystem>();
        Interactable device = s != null ? s.interactable : null;
        if (device == null)
        {
            return;
        }

        NewNode n = device.node;
        AddressRef address = AddressRef.From(n?.gameLocation);
        BuildingRef building = n == null ? default : BuildingRef.From(n.building);
        // The escalation defaults to 1 when the hook has no such argument, and it is clamped to 0
        // through 2, the same range HostReport enforces.
        int escalation = Math.Clamp(a.Get<int>("escalation", 1), 0, 2);
        var args = new CameraSpottedArgs { Player = PlayerRef.Local, Device = new SecurityDevice(device), Address = address, Building = building, Escalation = escalation }
            .Stamp(Origin.Local, PlayerRef.Local, Sod.Session.IsAuthority);
        SpottedEvent.Raise(args);
        // A client also reports the sighting to the host using the host-side device id. The host
        // looks that id up directly, without converting it.
        if (Sod.Session.IsClient)
        {
            Send(new Msg { O = "spot", I = CoopWorld.ToHost(device.id), A = address.Id, B = building.Id, E = escalation }, SendHost, 0);
        }
    }

    // ################################################################################
    // #                              Doors                                           #
    // ################################################################################

    private static void BargeBefore(HookArgs a)
    {
        if (!Evt.Live)
        {
            return;
        }

        NewDoor door = a.InstanceAs<NewDoor>();
        if (door != null)
        {
            // Only a door that was locked before the barge can count as forced open.
            a.Remember("sec.l", door.isLocked);
        }
    }

    /// <summary>
    /// Raises DoorForced only when the door was locked before the barge and is unlocked afterwards.
    /// A missing memory reads as false, so nothing is raised.
    /// </summary>
    private static void BargeAfter(HookArgs a)
    {
        if (!Evt.Live || !a.Recall<bool>("sec.l", false))
        {
            return;
        }

        NewDoor door = a.InstanceAs<NewDoor>();
        if (door != null && !door.isLocked)
        {
            Forced(door, a.Get<Actor>("barger", null), DoorForceKind.Barge);
        }
    }

    /// <summary>
    /// There is no before hook, so any door that is unlocked once a lockpick completes raises the
    /// event.
    /// </summary>
    private static void PickAfter(HookArgs a)
    {
        if (!Evt.Live)
        {
            return;
        }

        NewDoor door = a.InstanceAs<NewDoor>();
        if (door != null && !door.isLocked)
        {
            // The lockpick is credited to the local player rather than to an argument of the
            // hooked method.
            Forced(door, Player.Instance, DoorForceKind.Lockpick);
        }
    }

    /// <summary>
    /// Builds and raises DoorForced for the door, then forwards it to the host when this peer is a
    /// client and the act was local. The how value is sent as its integer, which HostReport limits
    /// to 0 or 1.
    /// </summary>
    private static void Forced(NewDoor d, Actor who, DoorForceKind how)
    {
        DoorRef door = DoorRef.From(d);
        DoorForcedArgs args = Evt.World(new DoorForcedArgs { Door = door, How = how, Who = Who.CitizenOf(Who.HumanOf(who)) }, who);
        ForcedEvent.Raise(args);
        if (Sod.Session.IsClient && args.By.IsLocal)
        {
            Send(new Msg { O = "door", I = door.Id, E = (int)how }, SendHost, 0);
        }
    }

    // ################################################################################
    // #                              Co-op                                           #
    // ################################################################################

    private static bool Send(Msg m, SodApi.Net.Abstractions.Target to, ushort player)
    {
        try
        {
            // Serializes the message to UTF-8 JSON and sends it on this channel. Any exception
            // during serialization or sending yields false.
            return KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(m), to, player, true);
        }
        catch
        {
            return false;
        }
    }

    private static void OnReceive(PlayerRef from, byte[] data)
    {
        // Messages that are null, larger than 512 bytes, or echoed from the local player are
        // dropped before any parsing.
        if (data == null || data.Length > 512 || from.IsLocal)
        {
            return;
        }

        // Game state may only change on the main thread, so the same call is queued there and
        // returns at once.
        if (!MainThreadQueue.IsMain)
        {
            MainThreadQueue.Post(Kit.Self, () => OnReceive(from, data));
            return;
        }

        if (!GameState.WorldReady)
        {
            return;
        }

        Msg msg;
        try
        {
            msg = JsonSerializer.Deserialize<Msg>(data);
        }
        catch
        {
            return;
        }

        if (msg == null || msg.O == null)
        {
            return;
        }

        // The host accepts only spot and door reports, and HostReport decides what to do with
        // them.
        if (Sod.Session.IsHost)
        {
            HostReport(from, msg);
            return;
        }

        // A client acts only on messages from the host. Messages from other clients are ignored.
        if (!from.IsHost)
        {
            return;
        }

        // The item's lock state is applied inside a replay scope for the sender. Exit runs in
        // finally, so the scope closes even when the lock call throws.
        if (msg.O == "lock")
        {
            Interactable item = Lookup.InteractableById(CoopWorld.ToLocal(msg.I));
            if (item == null)
            {
                return;
            }

            KitReplay.Enter(from);
            try
            {
                item.SetLockedState(msg.V, null, true, true);
            }
            catch (Exception e)
            {
                WorldGuard.Fail(e, false, "co-op object lock");
            }
            finally
            {
                KitReplay.Exit();
            }

            return;
        }

        // Looks the key up with Find and adds the passcode locally. An unknown key does nothing.
        if (msg.O == "learn")
        {
            GameplayController.Passcode code = Find(msg.C);
            if (code != null)
            {
                Acquire(code, "co-op door code");
            }
        }
    }

    /// <summary>
    /// Turns a client's report into a local event raised with a remote origin. Reports of the same
    /// kind from one sender are rate-limited: with a 0.5 gap, one accepted at 10.0 drops another at
    /// 10.3 but accepts one at 10.6.
    /// </summary>
    private static void HostReport(PlayerRef from, Msg m)
    {
        if (m.O != "spot" && m.O != "door")
        {
            return;
        }

        double now = Ticks.Now;
        (ushort, string) key = (from.Id, m.O);
        // A dropped report does not update the stored time, so the gap is measured from the last
        // accepted report.
        if (_rate.TryGetValue(key, out double last) && now - last < ReportGap)
        {
            return;
        }

        _rate[key] = now;

        if (m.O == "spot")
        {
            var address = new AddressRef(m.A);
            var building = new BuildingRef(m.B);
            // The reported device is kept only if it resolves to a security device, and the
            // address and building only if they are loaded. Otherwise they become None, so
            // handlers never receive a dangling reference.
            Interactable device = m.I != 0 ? Lookup.InteractableById(m.I) : null;
            SpottedEvent.Raise(new CameraSpottedArgs
            {
                Player = from,
                Device = IsDevice(device) ? new SecurityDevice(device) : null,
                Address = address.IsLoaded ? address : AddressRef.None,
                Building = building.IsLoaded ? building : BuildingRef.None,
                Escalation = Math.Clamp(m.E, 0, 2)
            }.Stamp(Origin.Remote, from, true));
            return;
        }

        // The door report goes through the same rate limit, and it is raised only when the door is
        // loaded here.
        var door = new DoorRef(m.I);
        // Any force kind other than 0 or 1 is rejected before it is cast to DoorForceKind.
        if (!door.IsLoaded || (m.E != 0 && m.E != 1))
        {
            return;
        }

        ForcedEvent.Raise(new DoorForcedArgs { Door = door, How = (DoorForceKind)m.E, Who = CitizenRef.Of(from) }.Stamp(Origin.Remote, from, true));
    }
}
