using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using Object = UnityEngine.Object;
using HarmonyLib;

namespace SodApi;

/// <summary>
/// A building's own security system: its cameras, sentries and lasers, its alarm,
/// who it has in its sights, and its code. Mods rework how a place keeps itself secure.
/// </summary>
public sealed class SecurityZone
{
    internal SecurityZone(AddressRef address, BuildingRef building)
    {
        Address = address;
        Building = building;
    }

    /// <summary>The floor this was found through, or nothing if it was found by building.</summary>
    public AddressRef Address { get; }

    /// <summary>The building it belongs to. Always valid.</summary>
    public BuildingRef Building { get; }

    /// <summary>
    /// Falls back to the building's name when the zone was found by building.
    /// </summary>
    public string Name => Address.IsValid ? Address.Name : Building.Name;

    /// <summary>
    /// Whether this address keeps its own system rather than sharing one.
    /// </summary>
    public bool HasOwnSystem
        => SecurityEngine.Read(() => { var a = Address.Native; return a != null && !SecurityEngine.Shared(a); }, false);

    // ------------------------------------------------------------- alarm --

    public bool IsAlarmActive => SecurityEngine.AlarmOn(this);
    public GameSpan AlarmTimeLeft => SecurityEngine.AlarmLeft(this);

    // ------------------------------------------------------------ senses --

    /// <summary>What this zone's devices look for.</summary>
    public SecurityTargets Targets => SecurityEngine.TargetsOf(this);

    /// <summary>
    /// Who this zone has flagged as an intruder.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<CitizenRef> Intruders => SecurityEngine.Intruders(this);

    public bool IsIntruder(CitizenRef who) => SecurityEngine.IsIntruder(this, who);

    // ------------------------------------------------------------ parts --

    /// <summary>Every device the zone reported when it was found. Re-ask rather than caching this.</summary>
    public IReadOnlyList<SecurityDevice> Devices => SecurityEngine.Devices(this, null);
    /// <summary>
    /// Each list is asked for afresh on every read, filtered by kind.
    /// </summary>
    public IReadOnlyList<SecurityDevice> Cameras => SecurityEngine.Devices(this, SecurityDeviceKind.Camera);
    public IReadOnlyList<SecurityDevice> Sentries => SecurityEngine.Devices(this, SecurityDeviceKind.Sentry);
    public IReadOnlyList<SecurityDevice> Lasers => SecurityEngine.Devices(this, SecurityDeviceKind.Laser);

    public IReadOnlyList<SecurityBreaker> Breakers => SecurityEngine.Breakers(this);
    /// <summary>
    /// The first breaker of that kind, if there is one.
    /// </summary>
    public SecurityBreaker? Breaker(BreakerKind kind) => SecurityEngine.FirstBreaker(this, kind);

    // --------------------------------------------------------- the code --

    /// <summary>This address's door code.</summary>
    public string Code => SecurityEngine.CodeOf(SecurityEngine.AddressCode(Address));

    /// <summary>Whether this address's code is known.</summary>
    public bool CodeKnown => SecurityEngine.Known(SecurityEngine.AddressCode(Address));

    // -------------------------------------------------------- control --

    /// <summary>
    /// Sounds the alarm. Returns whether it was done.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool RaiseAlarm(CitizenRef target = default)
        => SecurityEngine.SetAlarm(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), this, true, target, "SecurityZone.RaiseAlarm");

    /// <summary>
    /// NoInlining keeps this method in its own frame, so GetCallingAssembly names the mod that
    /// called it. If inlined, it would name that mod's caller instead. The same holds for every
    /// control method here.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool SilenceAlarm()
        => SecurityEngine.SetAlarm(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), this, false, CitizenRef.None, "SecurityZone.SilenceAlarm");

    /// <summary>
    /// Sets what this zone looks for. Returns whether it was done.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool SetTargets(SecurityTargets targets, bool permanent = false)
        => SecurityEngine.SetTargets(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), this, targets, permanent);

    /// <summary>
    /// Changes the stored code for this address. Returns whether it was done.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool SetCode(string code)
        => SecurityEngine.SetCode(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()),
                                  SecurityEngine.AddressCode(Address), code, "SecurityZone.SetCode");

    /// <summary>Has the player learn this address's code.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool LearnCode(PlayerRef player = default)
        => SecurityEngine.Learn(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()),
                                SecurityEngine.AddressCode(Address), player, "SecurityZone.LearnCode");

    /// <summary>
    /// Shows the address when it is valid, otherwise the building.
    /// </summary>
    public override string ToString() => $"SecurityZone({(Address.IsValid ? Address.ToString() : Building.ToString())})";
}

/// <summary>One device: a camera, sentry or laser. Read it fresh rather than holding it across a cutscene.</summary>
public sealed class SecurityDevice
{
    /// <summary>
    /// The game's own object, kept as found. Every read below goes through SecurityEngine.Read with
    /// its own fallback value.
    /// </summary>
    internal readonly Interactable N;
    /// <summary>
    /// The engine's epoch when this was made. Any change to it marks the device stale.
    /// </summary>
    private readonly int _epoch;

    internal SecurityDevice(Interactable i)
    {
        N = i;
        // Kind is worked out once, when the device is made.
        Kind = SecurityEngine.Classify(i);
        _epoch = SecurityEngine.Epoch;
    }

    public SecurityDeviceKind Kind { get; }

    /// <summary>False once the world behind it has unloaded, as nothing here is to be trusted then.</summary>
    public bool IsValid => _epoch == SecurityEngine.Epoch;

    public InteractableRef Item => SecurityEngine.Read(() => InteractableRef.From(N), default);
    public string Name => SecurityEngine.Read(() => N.GetName() ?? "", "");
    public Vector3 Position => SecurityEngine.Read(() => N.GetWorldPosition(true), Vector3.zero);
    public RoomRef Room => SecurityEngine.Read(() => Lookup.InteractableRoom(N), default);
    /// <summary>
    /// A device with no node reports no address.
    /// </summary>
    public AddressRef Address => SecurityEngine.Read(() => { var n = N.node; return n == null ? default : AddressRef.From(n.gameLocation); }, default);

    /// <summary>Whether it is switched on.</summary>
    public bool IsOn => SecurityEngine.Read(() => N.sw0, false);

    /// <summary>Only means something on a sentry, which tracks things once switched on.</summary>
    public bool IsArmed => SecurityEngine.Read(() => N.sw1, false);

    /// <summary>What a sentry has locked on, once it has. Nothing on anything else.</summary>
    public CitizenRef Tracking => SecurityEngine.Read(() =>
    {
        var s = SecurityEngine.SystemOf(N);
        // No security system behind it means no one is tracked.
        return s != null ? Who.CitizenOf(Who.HumanOf(s.trackingTarget)) : default;
    }, default);

    /// <summary>
    /// False when the device has no system.
    /// </summary>
    public bool HasLockedOn => SecurityEngine.Read(() => { var s = SecurityEngine.SystemOf(N); return s != null && s.acquiredTarget; }, false);

    /// <summary>
    /// Who this device can see right now.
    /// </summary>
    public IReadOnlyList<CitizenRef> Sees => SecurityEngine.Sees(N);

    // --------------------------------------------------------- control --

    /// <summary>
    /// Switches it off. <paramref name="stayOff"/> asks for it to stay off.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Disable(bool stayOff = false)
        => SecurityEngine.SetDevice(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), this, false, stayOff, "SecurityDevice.Disable");

    /// <summary>
    /// Enable never asks the device to stay on; stayOff is always false here.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Enable()
        => SecurityEngine.SetDevice(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), this, true, false, "SecurityDevice.Enable");

    public override string ToString() => $"SecurityDevice({Kind}, {Name})";
}

/// <summary>One of a zone's breakers.</summary>
public sealed class SecurityBreaker
{
    internal readonly Interactable N;

    /// <summary>
    /// The kind comes from whoever found the breaker, not from the object itself.
    /// </summary>
    internal SecurityBreaker(Interactable i, BreakerKind kind) { N = i; Kind = kind; }

    public BreakerKind Kind { get; }
    public InteractableRef Item => SecurityEngine.Read(() => InteractableRef.From(N), default);
    public Vector3 Position => SecurityEngine.Read(() => N.GetWorldPosition(true), Vector3.zero);
    public bool IsOn => SecurityEngine.Read(() => N.sw0, false);

    /// <summary>The breaker's extra state value.</summary>
    public float Charge => SecurityEngine.Read(() => N.GetExtraStateValue(), 0f);

    /// <summary>
    /// Switches it. <paramref name="stayOff"/> asks for it to stay off. Returns whether it was handled.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Set(bool on, bool stayOff = false)
        => SecurityEngine.SetBreaker(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), this, on, stayOff);

    /// <summary>
    /// Reads IsOn, so a failed read shows as off.
    /// </summary>
    public override string ToString() => $"SecurityBreaker({Kind}, {(IsOn ? "on" : "off")})";
}
