using System;
using System.Linq;
using System.Text;

namespace SodApi;

/// <summary>
/// Common behaviour of the shared values (<see cref="NetVar{T}"/>,
/// <see cref="NetCounter"/>, <see cref="NetSet{T}"/> and <see cref="NetMap{TKey,TValue}"/>).
/// 
/// The authority host is the single writer: changes coming from a client arrive
/// as requests, are checked with <c>Validate</c>, and the result goes to everybody
/// in one broadcast. A request is a wish, a broadcast is a fact – a client never
/// changes its own value by itself.
/// 
/// <para>
/// A <c>Persist</c> state joins the <see cref="SaveHub"/> as a save participant:
/// <see cref="ISaveParticipant.Capture"/> serializes the replica as a whole, a
/// restore applies it as a snapshot and a reset returns to the declared start.
/// Events raised for a snapshot are stamped <see cref="Origin.Restore"/>.
/// </para>
/// 
/// Failure policy: writes that cannot work (not active, value too large,
/// failed serialization, a rejected request) are dropped and logged once per state –
/// they never throw into the game.
/// </summary>
public abstract class NetState : NetEndpoint, ISaveParticipant
{
    /// <summary>
    /// Frame types on the wire. Only StateRequest is accepted from a client.
    /// </summary>
    private const ushort StateSnapshot = 1, StateOp = 2, StateRequest = 3;
    /// <summary>
    /// Snapshots may be this large. A single change is held to MaxOpBytes.
    /// </summary>
    private const int MaxSnapshotBytes = 8387584;
    internal const int MaxOpBytes = 65536;

    internal readonly bool Persist;
    private bool _registered;   // always on the main thread

    /// <summary>True on the host that owns the state.</summary>
    public bool IsAuthority => Owner.IsAuthority;

    /// <summary>Whether this state takes part in restore/backup/reset.</summary>
    public bool Persistent => Persist;

    // ----- subtype contract ---------------------------------------------------

    /// <summary>The entire state as one JSON document; handed out to late joiners and saves.</summary>
    internal abstract byte[]? CaptureContent();

    /// <summary>Replaces the whole content; raises the changed event stamped with <paramref name="origin"/>.</summary>
    internal abstract void ApplySnapshot(ReadOnlySpan<byte> json, Origin origin, PlayerRef by);

    /// <summary>Applies a change broadcast by the owner. No re-broadcast.</summary>
    internal abstract void ApplyOp(ReadOnlySpan<byte> json, PlayerRef by);

    /// <summary>Host only: a wish of a client.</summary>
    internal abstract void HandleRequest(ReadOnlySpan<byte> json, PlayerRef from);

    /// <summary>Forgets all content and returns to the declared start; <paramref name="raise"/> fires the changed event.</summary>
    internal abstract void ResetToInitial(bool raise);

    internal NetState(ModNet owner, string name, string kind, bool persist) : base(owner, name, kind)
    {
        Persist = persist;
    }

    /// <summary>
    /// Persistent states join the save hub so that they are captured with each
    /// save and restored or reset with it.
    /// </summary>
    internal void Attach()
    {
        // Only persistent states join the hub, and the flag keeps a second Attach from registering
        // twice.
        if (!Persist || _registered)
        {
            return;
        }
        _registered = true;
        SaveHub.Register(this);
    }

    internal override void Detach()
    {
        // A Detach without a matching Attach, or a second Detach, does nothing.
        if (!_registered)
        {
            return;
        }
        _registered = false;
        SaveHub.Unregister(this);
    }

    /// <summary>
    /// The replica as one document for a snapshot sent to joining or reloading
    /// players. If the document is too large the snapshot is logged once and
    /// dropped (the save still carries it; joiners see only later changes).
    /// Returns null when there is nothing to send.
    /// </summary>
    internal byte[]? CaptureSnapshot()
    {
        var json = CaptureContent();
        // A document of exactly MaxSnapshotBytes is still sent. Null passes through as nothing to
        // send.
        if (json is null || json.Length <= MaxSnapshotBytes)
        {
            return json;
        }
        Mod.Log.Once($"net-snapshot:{Name}",
            $"{Mod.Name}: {KindName} '{Name}' holds {json.Length} bytes of JSON; a snapshot for players who join " +
            $"or reload can carry at most {MaxSnapshotBytes}. Those players do not receive it and see " +
            "only later changes. It is still saved with the game. Split it into several states.", BepInEx.Logging.LogLevel.Error);
        return null;
    }

    /// <summary>
    /// Serializes a whole-state content document, logging once per state on failure.
    /// It needs no single-change limit – snapshots are large by design.
    /// </summary>
    internal byte[]? Content<TV>(TV value)
    {
        if (NetJson.TrySerialize(value, out var json, out var error))
        {
            return json;
        }
        Mod.Log.Once($"net-content:{Name}",
            $"{Mod.Name}: the content of {KindName} '{Name}' could not be serialized ({error}); " +
            "it is missing from snapshots and from the save.", BepInEx.Logging.LogLevel.Error);
        return null;
    }

    // ----- incoming frames ----------------------------------------------------

    internal override void OnFrame(in NetReceived r)
    {
        var type = r.Header.Type;
        // Clients may only ask. A snapshot or op from a client would bypass Validate, so it is
        // dropped.
        if (r.FromClient)
        {
            if (type != StateRequest) { Drop($"player {r.Origin} sent state op {type}; clients may only request"); return; }
            HandleRequest(r.Payload, new PlayerRef(r.Origin));
            return;
        }
        // Only a client takes snapshots and ops. The owner already holds the value it broadcast.
        if (SessionState.Role != SessionRole.Client) { Drop("state update received by the owner"); return; }
        switch (type)
        {
            case StateSnapshot: ApplySnapshot(r.Payload, Origin.Restore, PlayerRef.Host); break;
            case StateOp: ApplyOp(r.Payload, new PlayerRef(r.Origin)); break;
            default: Drop($"unknown state op {type}"); break;
        }
    }

    // ----- helpers for the typed subclasses -----------------------------------

    internal bool BeginWrite()
    {
        // An inactive mod writes nothing and logs nothing here.
        if (!Mod.IsActive)
        {
            return false;
        }
        return SharedWrites.Allow(Mod, $"{KindName} '{Name}'");
    }

    internal bool Serialize<TV>(TV value, out byte[] json)
    {
        if (!NetJson.TrySerialize(value, out json, out var error))
        {
            Mod.Log.Once($"net-ser:{Name}",
                $"{KindName} '{Name}': value could not be serialized, write ignored: {error}", BepInEx.Logging.LogLevel.Warning);
            return false;
        }
        // The limit is per change, so a change of exactly MaxOpBytes still passes.
        if (json.Length > MaxOpBytes)
        {
            Mod.Log.Once($"net-size:{Name}",
                $"{KindName} '{Name}': a {json.Length}-byte change exceeds {MaxOpBytes} bytes, write ignored.", BepInEx.Logging.LogLevel.Warning);
            return false;
        }
        return true;
    }

    internal bool Decode<TV>(ReadOnlySpan<byte> json, out TV value)
    {
        if (NetJson.TryDeserialize(json, out value, out var error))
        {
            return true;
        }
        Drop($"undecodable: {error}");
        return false;
    }

    /// <summary>
    /// The author's id travels with the op so that receivers stamp their events with it.
    /// </summary>
    internal void Broadcast(byte[] op, PlayerRef by) => NetService.BroadcastState(this, StateOp, op, by.Id);
    internal bool Request(byte[] request) => NetService.RequestState(this, request);

    internal void Raise<TA>(SodEvent<TA> ev, TA args, Origin origin, PlayerRef by) where TA : SodEventArgs
    {
        // Without subscribers no args are stamped and no remote-apply scope is opened.
        if (!ev.HasSubscribers)
        {
            return;
        }
        args.Stamp(origin, by, IsAuthority);

        // Only local writes run outside a scope. Remote and restored changes reach handlers inside
        // a remote-apply scope for the author.
        var scope = origin == Origin.Local ? null : NetService.BeginApplyRemote(by.Id);
        try
        {
            ev.Raise(args);
        }
        finally
        {
            // A failure while closing the scope is swallowed so that it cannot replace an
            // exception thrown by a handler.
            try
            {
                scope?.Dispose();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Null on either side counts as different, so a missing encoding never matches.
    /// </summary>
    internal static bool Same(byte[]? a, byte[]? b) => a is not null && b is not null && a.AsSpan().SequenceEqual(b);

    // ----- ISaveParticipant ---------------------------------------------------

    string ISaveParticipant.Key => $"net/{Mod.Id}/{Name}";
    ModContext ISaveParticipant.Owner => Mod;
    bool ISaveParticipant.WorldScoped => true;

    string? ISaveParticipant.Capture()
    {
        var json = CaptureContent();
        return json is null ? null : Encoding.UTF8.GetString(json);
    }

    void ISaveParticipant.Restore(string? json)
    {
        // Null means nothing was saved under this key. The current content is kept, unlike in
        // Reset.
        if (json is null)
        {
            return;
        }
        var bytes = Encoding.UTF8.GetBytes(json);
        // Restores may arrive off the main thread. The content is only touched there, so the work
        // is posted.
        if (!MainThreadQueue.IsMain)
        {
            MainThreadQueue.Post(Mod, () => RestoreNow(bytes));
            return;
        }
        RestoreNow(bytes);
    }

    void ISaveParticipant.Reset()
    {
        if (!MainThreadQueue.IsMain)
        {
            MainThreadQueue.Post(Mod, ResetNow);
            return;
        }
        ResetNow();
    }

    private void ResetNow()
    {
        ResetToInitial(true);
        // The service is told only after the content is back at its start.
        NetService.OnStateRestored(this);
    }

    private void RestoreNow(byte[] bytes)
    {
        // A save restore has no author. Its events are stamped Origin.Restore.
        ApplySnapshot(bytes, Origin.Restore, PlayerRef.None);
        NetService.OnStateRestored(this);
    }
}
