/*
 * Helpers the event code shares: stamping an event with who caused it and whether this machine is
 * the authority, logging failures once, and mapping game actors to players and citizens.
 * NativeField finds a field's offset once and reads a pointer at that offset from any object of
 * the type.
 */
using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace SodApi;

/// <summary>Shared helpers for raising events.</summary>
internal static class Evt
{
    /// <summary>True on the main thread with a world loaded.</summary>
    internal static bool Live => GameState.WorldReady && MainThreadQueue.IsMain;

    internal static double Now => Ticks.Now;

    /// <summary>Stamps a world event with who caused it.</summary>
    internal static T World<T>(T args, Actor actor = null) where T : SodEventArgs
    {
        // During a replay from another player the event is always remote, and the replaying player
        // is preferred over the actor's player.
        if (CoopReplay.IsRemote(out var replayFrom))
        {
            var by = replayFrom.IsValid ? replayFrom : Who.PlayerOf(actor);
            return args.Stamp(Origin.Remote, by, EvtSession.IsAuthority);
        }
        var player = Who.PlayerOf(actor);
        // Outside a replay, only an actor that is a non-local player makes the event remote; no
        // actor, or the local player, makes it local.
        var origin = player.IsValid && !player.IsLocal ? Origin.Remote : Origin.Local;
        return args.Stamp(origin, player, EvtSession.IsAuthority);
    }

    /// <summary>Logs a failure once per place, and never throws.</summary>
    internal static void Fail(Exception ex, string @where)
    {
        try
        {
            var inner = Guard.Unwrap(ex);
            // The log key includes the place, so each place logs only its first failure; the outer
            // catch keeps the logging itself from throwing.
            Kit.Self?.Log.Once("evt-fail:" + @where,
                $"SOD API events: '{@where}' failed and was skipped: {inner.GetType().Name}: {inner.Message}\n{inner.StackTrace}",
                BepInEx.Logging.LogLevel.Warning);
        }
        catch { }
    }

    internal static nint Ptr(Il2CppObjectBase o) => o == null ? IntPtr.Zero : o.Pointer;

    internal static float Distance(UnityEngine.Vector3 a, UnityEngine.Vector3 b)
    {
        float dx = a.x - b.x;
        float dy = a.y - b.y;
        float dz = a.z - b.z;
        return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    internal static string NameOf(UnityEngine.Object o)
    {
        try { return o != null ? o.name ?? "" : ""; }
        catch { return ""; }
    }
}

/// <summary>Maps game actors to players and citizens.</summary>
internal static class Who
{
    internal static Human HumanOf(Actor a)
    {
        if (a == null) return null;
        try { return a.TryCast<Human>(); }
        catch { return null; }
    }

    internal static PlayerRef PlayerOf(Actor a) => a == null ? PlayerRef.None : PlayerOf(HumanOf(a));

    internal static PlayerRef PlayerOf(Human h)
    {
        if (h == null) return PlayerRef.None;
        try
        {
            if (h.isPlayer) return PlayerRef.Local;
            // Player humans have ids offset by 200000: id 200003 gives peer 3, which becomes a
            // player only in a running session that holds that peer; otherwise a multiplayer
            // session's own lookup decides.
            int peer = h.humanID - 200000;
            if (peer > 0 && peer <= ushort.MaxValue && SessionState.Role != SessionRole.Offline
                && SessionState.Contains((ushort)peer))
                return new PlayerRef((ushort)peer);
            return Sod.Session.IsMultiplayer ? Sod.Session.PlayerOf(h) : PlayerRef.None;
        }
        catch { return PlayerRef.None; }
    }

    internal static CitizenRef CitizenOf(Human h)
    {
        if (h == null) return default;
        var player = PlayerOf(h);
        // A human that maps to a player becomes that player's citizen rather than a citizen built
        // from the human.
        return player.IsValid ? CitizenRef.Of(player) : CitizenRef.From(h);
    }

    internal static CitizenRef CitizenOf(Actor a) => CitizenOf(HumanOf(a));

    internal static CitizenRef FromHumanId(int humanId)
    {
        // Zero and negative ids mean no citizen; id 1 maps to the local player's citizen.
        if (humanId <= 0) return default;
        if (humanId == 1) return CitizenRef.Of(PlayerRef.Local);
        return new CitizenRef(humanId);
    }
}

internal static class EvtSession
{
    internal static bool IsClient => SessionState.Role == SessionRole.Client;

    /// <summary>
    /// Offline and host both count as authority; only a client does not.
    /// </summary>
    internal static bool IsAuthority => !IsClient;
}

/// <summary>A native field read by its offset.</summary>
internal readonly struct NativeField
{
    private readonly int _offset;

    private NativeField(int offset) { _offset = offset; }

    internal bool Ok => _offset > 0;

    internal static NativeField Of<T>(string name) where T : Il2CppObjectBase
    {
        try
        {
            var field = IL2CPP.GetIl2CppField(Il2CppClassPointerStore<T>.NativeClassPtr, name);
            // A missing field or any failure gives offset 0, which Ok and Read treat as unusable.
            return field == IntPtr.Zero ? default : new NativeField((int)IL2CPP.il2cpp_field_get_offset(field));
        }
        catch { return default; }
    }

    internal nint Read(Il2CppObjectBase o)
    {
        if (o == null || _offset <= 0) return IntPtr.Zero;
        nint ptr = o.Pointer;
        // Reads a pointer-sized value at the object's native address plus the offset; a null
        // object, unusable offset or zero address gives zero.
        return ptr == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(ptr, _offset);
    }
}
