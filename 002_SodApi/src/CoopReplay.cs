using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using SodApi.Net.Abstractions;

namespace SodApi;

/// <summary>
/// Tells a subscriber whether the change currently being applied is one a peer made.
///
/// The kit's own replay is checked first, then the network provider's apply scope, then the replay flags
/// SOD MP keeps on its sync classes, and last its DispatchDepth.
///
/// Read reflectively and bound once, while every type involved is already loaded, so nothing here names a
/// CoopMod2 symbol and the kit still links with the mod absent and under the headless host.
/// </summary>
internal static class CoopReplay
{
    // The sync classes whose apply scopes are the native effects we would otherwise report, plus the envelope
    // kinds the kit itself replays. A class that does not exist on this SOD MP build is simply not watched.
    private static readonly (string Type, string Property)[] FlagNames =
    {
        ("AlarmSync", "IsReplaying"),
        ("BoardSync", "IsReplaying"),
        ("ConversationSync", "IsReplaying"),
        ("CrimeSceneSync", "IsReplaying"),
        ("DataKeySync", "IsReplaying"),
        ("DialogOptionSync", "IsReplaying"),
        ("DoorSync", "IsReplaying"),
        ("ElevatorSync", "IsReplaying"),
        ("EvidenceSync", "IsReplaying"),
        ("FactSync", "IsReplaying"),
        ("FootprintSync", "IsReplaying"),
        ("InteractableLockSync", "IsReplaying"),
        ("ItemSync", "IsReplaying"),
        ("JobSync", "IsReplaying"),
        ("ObjectiveSync", "IsReplaying"),
        ("PrintSync", "IsReplaying"),
        ("ResolveSync", "IsReplaying"),
        ("RestraintSync", "IsReplaying"),
        ("RoomLightSync", "IsReplaying"),
        // NpcSync carries the apply marks for both npc-died and npc-event envelopes.
        ("NpcSync", "DeathReplaying"),
        ("NpcSync", "EventReplaying"),
        ("CombatSync", "ApplyingAggroStart"),
        ("CoopReplay", "Active"),
    };

    /// <summary>
    /// Set on the first bind attempt once the game is present, whether the bind succeeds or not.
    /// </summary>
    private static bool _bound;
    private static Func<bool>[] _flags = Array.Empty<Func<bool>>();
    private static Func<int> _dispatchDepth;
    private static Func<ushort> _sender;
    private static Func<ushort> _dispatchSender;

    internal static bool SodMpPresent { get; private set; }

    /// <summary>
    /// True while the change currently being applied is one a peer made. <paramref name="sender"/> is the
    /// peer when it is known, otherwise PlayerRef.None.
    /// </summary>
    internal static bool IsRemote(out PlayerRef sender)
    {
        sender = PlayerRef.None;

        // The kit's own replay comes first and is authoritative: it is an envelope the kit decoded and
        // dispatched itself.
        if (KitReplay.Active)
        {
            sender = KitReplay.Sender;
            return true;
        }

        var provider = NetProviders.Current;
        if (provider != null)
        {
            try
            {
                // The provider's scope outranks SOD MP's flags. A sender id of 0 means unknown and
                // leaves PlayerRef.None.
                if (provider.IsApplyingRemote)
                {
                    ushort id = provider.ApplyingSender;
                    if (id != 0) sender = new PlayerRef(id);
                    return true;
                }
            }
            catch
            {
                // A provider that predates this member is just not helping.
            }
        }

        EnsureBound();

        bool remote = false;
        var flags = _flags;
        // The loop stops at the first flag that reads true; a getter that throws counts as false.
        for (int i = 0; i < flags.Length && !remote; i++)
        {
            try { remote = flags[i](); } catch { }
        }

        // DispatchDepth is consulted last, only when no replay flag is set.
        if (!remote && _dispatchDepth != null)
        {
            try { remote = _dispatchDepth() > 0; } catch { }
        }

        if (!remote) return false;
        sender = GuessSender();   // best effort; remote is remote either way
        return true;
    }

    /// <summary>True while the change currently being applied is one a peer made, under any sender.</summary>
    internal static bool IsRemote() => IsRemote(out _);

    /// <summary>
    /// The sender SOD MP recorded for the change: Sender first, then DispatchSender on the builds that carry it.
    /// </summary>
    private static PlayerRef GuessSender()
    {
        try
        {
            ushort id = _sender != null ? _sender() : (ushort)0;
            // 0 means no sender was recorded, so DispatchSender is read only as a fallback.
            if (id == 0 && _dispatchSender != null) id = _dispatchSender();
            return id != 0 ? new PlayerRef(id) : PlayerRef.None;
        }
        catch { return PlayerRef.None; }
    }

    private static void EnsureBound()
    {
        // Binding waits until the game is present. _bound is set before Bind, so a failing bind is
        // logged once and never retried.
        if (_bound || GameState.Phase == GamePhase.Boot) return;
        _bound = true;
        try { Bind(); }
        catch (Exception e)
        {
            Kit.Self?.Log.Once("coopreplay-bind",
                "SOD API events: could not read SOD MP replay flags: " + Guard.Unwrap(e).Message, BepInEx.Logging.LogLevel.Warning);
        }
    }

    private static void Bind()
    {
        Assembly asm = null;
        foreach (var candidate in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                // Dynamic assemblies are skipped, and an assembly whose type lookup throws is
                // passed over.
                if (candidate.IsDynamic) continue;
                // DoorSync identifies the SOD MP assembly; the first loaded assembly carrying it
                // is used.
                if (candidate.GetType("CoopMod2.DoorSync", throwOnError: false) != null)
                {
                    asm = candidate;
                    break;
                }
            }
            catch { }
        }
        if (asm == null) return;

        SodMpPresent = true;
        var made = new List<Func<bool>>();
        foreach (var (typeName, member) in FlagNames)
        {
            // Names absent from this build yield a null getter and are dropped, so _flags holds
            // only members that exist.
            var f = Getter<bool>(asm.GetType("CoopMod2." + typeName, throwOnError: false), member);
            if (f != null) made.Add(f);
        }
        _flags = made.ToArray();

        var dispatch = asm.GetType("CoopMod2.CoopReplay", throwOnError: false);
        // Each of these may stay null when CoopMod2.CoopReplay or the member is absent, and
        // callers check before invoking.
        _dispatchDepth = Getter<int>(dispatch, "DispatchDepth");
        _sender = Getter<ushort>(dispatch, "Sender");
        _dispatchSender = Getter<ushort>(dispatch, "DispatchSender");

        Kit.Self?.Log.Info($"SOD API events: SOD MP detected, watching {_flags.Length} replay flags.");
    }

    /// <summary>A static property or field as a delegate, or null when the member is absent.</summary>
    private static Func<T> Getter<T>(Type t, string name)
    {
        if (t == null) return null;
        const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        Expression body = null;
        var p = t.GetProperty(name, F);
        // A property without any getter falls back to a field of the same name.
        if (p != null && p.GetGetMethod(nonPublic: true) != null)
        {
            body = Expression.Property(null, p);
        }
        else
        {
            var f = t.GetField(name, F);
            if (f != null) body = Expression.Field(null, f);
        }
        if (body == null) return null;

        try
        {
            // A member of another type is converted, for example a byte field widened to ushort.
            // When no conversion exists the expression throws and the getter is null.
            if (body.Type != typeof(T)) body = Expression.Convert(body, typeof(T));
            return Expression.Lambda<Func<T>>(body).Compile();
        }
        catch { return null; }
    }
}

/// <summary>
/// The kit's own record that a replay envelope is being applied right now, and the peer who sent it.
/// </summary>
internal static class KitReplay
{
    private static int _depth;
    private static PlayerRef _sender;

    /// <summary>True from the kit arming a handler until its unwind, on the calling (game) thread.</summary>
    internal static bool Active => _depth > 0;

    internal static PlayerRef Sender => _depth > 0 ? _sender : PlayerRef.None;

    internal static void Enter(PlayerRef from)
    {
        // Nested Enter calls stack. Sender is the peer from the most recent Enter and is cleared
        // when the outermost Exit unwinds.
        _depth++;
        _sender = from;
    }

    internal static void Exit()
    {
        // An unmatched Exit is ignored instead of driving the depth negative.
        if (_depth <= 0) return;
        if (--_depth == 0) _sender = PlayerRef.None;
    }

    internal static void Reset()
    {
        _depth = 0;
        _sender = PlayerRef.None;
    }
}
