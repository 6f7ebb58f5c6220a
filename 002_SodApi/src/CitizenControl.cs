/*
 * Exposes citizen-control actions to mods as extension methods on CitizenRef. Each action finds
 * the calling mod from the calling assembly, then hands an action code and its packed arguments
 * (one int slot, a float array) to ControlEngine.Do. Do runs the action locally or forwards it to
 * the host. Behavior flags skip that route and go straight to CitizenRules, keyed by the calling
 * mod, and Behavior reads the effective flags back.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SodApi;

public static class CitizenControl
{
    /// <summary>
    /// Maps an assembly to its registered mod context; ControlEngine.Do accepts a null result.
    /// </summary>
    private static ModContext Caller(System.Reflection.Assembly asm) => ModRegistry.ForAssembly(asm);

    /// <summary>
    /// NoInlining on each caller-resolving entry point keeps GetCallingAssembly reporting the mod
    /// that called, since inlining would shift the frame it inspects. A seconds value of 0 requests
    /// a knockout with no timer, and Exec clamps the value to 0–3600.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool KnockOut(this CitizenRef citizen, float seconds = 0f) =>
        ControlEngine.Do(Caller(System.Reflection.Assembly.GetCallingAssembly()), ControlEngine.KKo, citizen, 0, seconds);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool WakeUp(this CitizenRef citizen) =>
        ControlEngine.Do(Caller(System.Reflection.Assembly.GetCallingAssembly()), ControlEngine.KWake, citizen);

    /// <summary>
    /// Exec clamps seconds to 1–3600, and uses 60 if the value is NaN or infinite.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Restrain(this CitizenRef citizen, float seconds) =>
        ControlEngine.Do(Caller(System.Reflection.Assembly.GetCallingAssembly()), ControlEngine.KRestrain, citizen, 0, seconds);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Release(this CitizenRef citizen) =>
        ControlEngine.Do(Caller(System.Reflection.Assembly.GetCallingAssembly()), ControlEngine.KRelease, citizen);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Trip(this CitizenRef citizen) =>
        ControlEngine.Do(Caller(System.Reflection.Assembly.GetCallingAssembly()), ControlEngine.KTrip, citizen);

    /// <summary>
    /// The position travels as three floats. Exec snaps it to the nearest node and returns false if
    /// none is found.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Teleport(this CitizenRef citizen, Vector3 position) =>
        ControlEngine.Do(Caller(System.Reflection.Assembly.GetCallingAssembly()), ControlEngine.KTeleport, citizen, 0, position.x, position.y, position.z);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ConfineTo(this CitizenRef citizen, AddressRef address) =>
        ControlEngine.Do(Caller(System.Reflection.Assembly.GetCallingAssembly()), ControlEngine.KConfine, citizen, address.Id);

    /// <summary>
    /// Address id 0 makes Exec clear the confinement instead of looking up an address.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Unconfine(this CitizenRef citizen) =>
        ControlEngine.Do(Caller(System.Reflection.Assembly.GetCallingAssembly()), ControlEngine.KConfine, citizen, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Avoid(this CitizenRef citizen, AddressRef address) =>
        ControlEngine.Do(Caller(System.Reflection.Assembly.GetCallingAssembly()), ControlEngine.KAvoid, citizen, address.Id);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool StopAvoiding(this CitizenRef citizen, AddressRef address) =>
        ControlEngine.Do(Caller(System.Reflection.Assembly.GetCallingAssembly()), ControlEngine.KUnavoid, citizen, address.Id);

    /// <summary>
    /// Exec clamps the fraction to 0.01–1 of maximum health, so 0 leaves the citizen at 1% of it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetHealth(this CitizenRef citizen, float fraction) =>
        ControlEngine.Do(Caller(System.Reflection.Assembly.GetCallingAssembly()), ControlEngine.KHealth, citizen, 0, fraction);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetNerve(this CitizenRef citizen, float fraction) =>
        ControlEngine.Do(Caller(System.Reflection.Assembly.GetCallingAssembly()), ControlEngine.KNerve, citizen, 0, fraction);

    /// <summary>
    /// The need travels as its byte value in the int slot. A value with no matching case makes Exec
    /// return false.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetNeed(this CitizenRef citizen, CitizenNeed need, float value) =>
        ControlEngine.Do(Caller(System.Reflection.Assembly.GetCallingAssembly()), ControlEngine.KNeed, citizen, (byte)need, value);

    /// <summary>
    /// The multiplier is clamped to 0.2–4 and applied to the speeds first recorded for this
    /// citizen, so repeated calls replace each other rather than compound.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetSpeed(this CitizenRef citizen, float multiplier) =>
        ControlEngine.Do(Caller(System.Reflection.Assembly.GetCallingAssembly()), ControlEngine.KSpeed, citizen, 0, multiplier);

    /// <summary>
    /// Replaces this mod's whole flag set for the citizen. CitizenRules is called directly, with no
    /// main-thread or host routing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetBehavior(this CitizenRef citizen, CitizenBehavior rules)
    {
        if (!citizen.IsValid || citizen.IsPlayer) return false;
        return CitizenRules.Set(Caller(System.Reflection.Assembly.GetCallingAssembly()), citizen.Id, rules);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool AddBehavior(this CitizenRef citizen, CitizenBehavior rules)
    {
        var mod = Caller(System.Reflection.Assembly.GetCallingAssembly());
        if (!citizen.IsValid || citizen.IsPlayer) return false;
        // ORs the new flags into the set CitizenRules.Own returns for this mod and citizen, then
        // stores the result.
        return CitizenRules.Set(mod, citizen.Id, CitizenRules.Own(mod, citizen.Id) | rules);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool RemoveBehavior(this CitizenRef citizen, CitizenBehavior rules)
    {
        var mod = Caller(System.Reflection.Assembly.GetCallingAssembly());
        if (!citizen.IsValid || citizen.IsPlayer) return false;
        // Clears only the given flags from this mod's own set; for example own = A|B with rules =
        // B stores A.
        return CitizenRules.Set(mod, citizen.Id, CitizenRules.Own(mod, citizen.Id) & ~rules);
    }

    /// <summary>
    /// Returns CitizenRules.Effective without the validity and player checks the setters apply.
    /// </summary>
    public static CitizenBehavior Behavior(this CitizenRef citizen) => CitizenRules.Effective(citizen.Id);
}
