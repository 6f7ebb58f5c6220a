/*
 * Runs the mod's co-op networking on top of whichever INetProvider is attached, and adds a
 * loopback mode that simulates a host with one peer. Transport callbacks only enqueue raw frames
 * or post work to the main thread. The Pump tick then runs every frame in a fixed order: it
 * reconciles session state, drains received frames into validation and dispatch, delivers
 * same-machine sends, and pushes outgoing frames through hold, chunk and outbox queues to the
 * provider. Session start and end, the roster and ready set, world edges and chunk reassembly all
 * share the static fields below.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SodApi.Net.Abstractions;
using UnityEngine;

namespace SodApi;

internal static class NetService
{
    /// <summary>
    /// One received frame: the sender id as the transport reported it, the delivery it arrived
    /// with, and an owned copy of its bytes.
    /// </summary>
    private readonly struct Inbound
    {
        public readonly ushort Sender;
        public readonly Delivery Delivery;
        public readonly byte[] Data;

        public Inbound(ushort sender, Delivery delivery, byte[] data)
        {
            Sender = sender;
            Delivery = delivery;
            Data = data;
        }
    }

    /// <summary>
    /// Peer id that loopback adds to the roster; loopback echoes come back stamped with it.
    /// </summary>
    internal const ushort LoopbackPeer = 2;
    /// <summary>The host's player id: the host is always player 1.</summary>
    internal const ushort HostId = 1;
    /// <summary>The client's player id in loopback, where this game plays both sides.</summary>
    internal const ushort ClientId = LoopbackPeer;
    /// <summary>
    /// Limits on the incoming hold queue: at most this many frames and HeldInBytesMax bytes (256
    /// MiB), with the oldest evicted first.
    /// </summary>
    private const int HeldInMax = 20000;
    private const long HeldInBytesMax = 256L << 20;
    /// <summary>
    /// Capacity of the outgoing hold queue. When it is full, the oldest held frame is discarded to
    /// make room.
    /// </summary>
    private const int HeldOutMax = 4096;
    /// <summary>
    /// Per-pump caps on transport frames drained, held frames processed and local deliveries run.
    /// This keeps one frame's work bounded when a backlog builds up.
    /// </summary>
    private const int InboxPerFrame = 8192;
    private const int HeldPerFrame = 4000;
    private const int LocalPerFrame = 4096;
    /// <summary>
    /// Outbox byte budget per pump. The last frame sent may push it below zero, because the check
    /// happens before each send.
    /// </summary>
    private const int OutBytesPerFrame = 128 * 1024;

    /// <summary>
    /// The attached provider. It is null when none is attached or when the current one failed the
    /// contract check.
    /// </summary>
    private static INetProvider? _provider;
    private static bool _sessionUp;
    private static bool _loopback;
    private static SessionRole _role;
    private static ushort _local = 1;
    /// <summary>
    /// Starts true and is only cleared for a client that is waiting for the host's snapshot.
    /// IsSynced also treats any non-client role as synced.
    /// </summary>
    private static bool _synced = true;
    private static bool _worldActive;
    /// <summary>
    /// The provider's IsWorldLive value as of the last PollWorld or StartSession. PollWorld
    /// compares against it to detect edges.
    /// </summary>
    private static bool _providerLive;

    /// <summary>
    /// Remote player ids in ascending order. SyncRoster keeps out 0, the local id and duplicates,
    /// so the local player is never in it.
    /// </summary>
    private static readonly List<ushort> _roster = new();
    /// <summary>
    /// Peers that the host has sent snapshots to and announced as ready. Only these receive state
    /// broadcasts.
    /// </summary>
    private static readonly HashSet<ushort> _ready = new();
    private static readonly List<ushort> _tmpIds = new();
    private static readonly List<ushort> _tmpJoined = new();
    private static readonly List<ushort> _tmpLeft = new();

    /// <summary>
    /// Concurrent because OnFrame can be called on the transport's thread. Everything else is
    /// dequeued on the main thread.
    /// </summary>
    private static readonly ConcurrentQueue<Inbound> _inbox = new();
    /// <summary>
    /// Frames echoed by LoopbackEcho. It is touched only on the main thread, so a plain queue is
    /// enough.
    /// </summary>
    private static readonly Queue<Inbound> _loopInbox = new();
    /// <summary>
    /// Non-session frames parked until gameplay is open. _heldInBytes tracks their total size for
    /// the byte cap.
    /// </summary>
    private static readonly Queue<Inbound> _heldIn = new();
    private static long _heldInBytes;
    private static readonly Queue<Outbound> _heldOut = new();
    private static readonly Queue<Outbound> _outbox = new();
    private static readonly Queue<Action> _localQueue = new();
    private static uint _nextTransfer;
    /// <summary>
    /// Half-built chunk transfers, keyed by the transport-reported sender and that sender's
    /// transfer id. Equal ids from different peers never collide.
    /// </summary>
    private static readonly Dictionary<(ushort sender, uint id), ChunkSet> _chunks = new();
    /// <summary>
    /// Receive budgets per peer and mod. A key missing from the dictionary starts as a default
    /// bucket.
    /// </summary>
    private static readonly Dictionary<(ushort peer, ModContext mod), RateBucket> _inRates = new();
    private static double _lastExpire;
    /// <summary>
    /// A frame waiting to be sent. It carries the mod that is charged for it in NetStats and the
    /// flags handed to the provider.
    /// </summary>
    private readonly struct Outbound
    {
        public readonly byte[] Data;
        public readonly ushort To;
        public readonly Delivery Delivery;
        public readonly FrameFlags Flags;
        public readonly ModContext Mod;

        public Outbound(byte[] data, ushort to, Delivery delivery, FrameFlags flags, ModContext mod)
        {
            Data = data;
            To = to;
            Delivery = delivery;
            Flags = flags;
            Mod = mod;
        }
    }

    /// <summary>
    /// Chunks gathered so far for one transfer. Parts is indexed by chunk index, Got counts
    /// distinct chunks, Bytes sums their payloads, and Touched is the Ticks.Now of the last chunk,
    /// used for expiry and eviction.
    /// </summary>
    private sealed class ChunkSet
    {
        public byte[][] Parts = null!;
        public int Got;
        public long Bytes;
        public double Touched;
        public Delivery Delivery;
    }

    internal static INetProvider? Provider => _provider;
    internal static bool HasRealSession => _sessionUp;
    internal static bool IsLoopback => _loopback;
    internal static bool InSession => _sessionUp || _loopback;
    /// <summary>
    /// Only a client in a real session can read false here. Hosts, loopback and offline play always
    /// count as synced.
    /// </summary>
    internal static bool IsSynced => _synced || SessionState.Role != SessionRole.Client;

    internal static IReadOnlyList<ushort> Roster => _roster;

    internal static string? TransportName
    {
        get
        {
            // Loopback reports its own name, even when a provider is attached. A provider whose
            // Name getter throws is shown with a generic label instead.
            if (_loopback) return "SOD API loopback";
            var p = _provider;
            if (p == null) return null;
            try { return p.Name; } catch { return "co-op transport"; }
        }
    }

    // ===== main wiring =====

    internal static void Init()
    {
        // The transport and resolver hooks are installed before any provider is attached, so a
        // session that starts during Attach already finds them.
        KitChannels.Transport = KitTransport;
        SessionState.NameResolver = ResolveName;
        SessionState.AvatarResolver = ResolveAvatar;
        Handshake.Init();
        // The pump is registered as a kit tick, so every queue below is drained once per tick on
        // the main thread.
        Ticks.AddKit("Net", Pump, order: -40);

        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ => WorldUp());
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => WorldGone());

        NetProviders.Changed += OnProviderChanged;
        Kit.OnShutdown(() =>
        {
            // Unplug the transport on shutdown.
            try { Attach(null); } catch { }
        });

        // A provider registered before Init is attached here. Later changes arrive through
        // NetProviders.Changed.
        if (NetProviders.Current != null) Attach(NetProviders.Current);
    }

    /// <summary>
    /// The handler ignores its argument and re-reads NetProviders.Current on the main thread. A
    /// burst of changes therefore settles on whichever provider is current when the post runs.
    /// </summary>
    private static void OnProviderChanged(INetProvider? p) => OnMain(() => Attach(NetProviders.Current));

    // Whatever was attached is unhooked first, so the old transport's traffic
    // is no longer handled.
    private static void Attach(INetProvider? p)
    {
        // Attaching the provider that is already attached does nothing, so no duplicate event
        // subscriptions are made.
        if (ReferenceEquals(p, _provider)) return;

        var old = _provider;
        if (old != null)
        {
            Unsubscribe(old);
            SessionMods.Detach(old);
            _provider = null;
            // Ending the session here raises leave events for every rostered peer and clears all
            // queued traffic of the old transport.
            if (_sessionUp) EndSession("transport removed");
        }

        if (p == null) return;

        int version;
        // A getter that throws counts as version -1, so that provider is rejected along with any
        // other version that is not 1.
        try { version = p.ContractVersion; }
        catch { version = -1; }
        if (version != 1)
        {
            Kit.Log.LogError($"[Net] Co-op transport '{SafeName(p)}' implements network contract {version}; this SOD API needs 1. SOD API co-op is off.");
            return;
        }

        // Handlers are subscribed before Reconcile runs. A session the provider already has open
        // is picked up at once, and later changes arrive through the events.
        _provider = p;
        p.FrameReceived += OnFrame;
        p.SessionStarted += OnSessionStarted;
        p.SessionEnded += OnSessionEnded;
        p.PlayerJoined += OnPlayerChanged;
        p.PlayerLeft += OnPlayerChanged;
        p.PlayerWorldReady += OnPlayerWorldReady;
        Kit.Log.LogInfo($"[Net] Co-op transport: {SafeName(p)}");

        SessionMods.Attach(p);
        Reconcile();
    }

    private static void Unsubscribe(INetProvider p)
    {
        // Removing handlers from a provider that throws must not stop the detach, so failures are
        // swallowed.
        try
        {
            p.FrameReceived -= OnFrame;
            p.SessionStarted -= OnSessionStarted;
            p.SessionEnded -= OnSessionEnded;
            p.PlayerJoined -= OnPlayerChanged;
            p.PlayerLeft -= OnPlayerChanged;
            p.PlayerWorldReady -= OnPlayerWorldReady;
        }
        catch { }
    }

    private static string SafeName(INetProvider p)
    {
        try { return p.Name ?? "?"; }
        catch { return "?"; }
    }

    private static void OnMain(Action a)
    {
        // Transport events can arrive on any thread. Posting them keeps all session state changes
        // on the main thread, and both paths go through Step so a throw is logged instead of
        // propagating.
        if (MainThreadQueue.IsMain) Step("transport event", a);
        else MainThreadQueue.Post(Kit.Self, () => Step("transport event", a));
    }

    // An unguarded exception here would skip the rest of this frame's work,
    // so each step is its own isolation boundary.
    private static void Step(string what, Action a)
    {
        try { a(); }
        catch (Exception ex) { StepFailed(what, ex); }
    }

    private static void StepFailed(string what, Exception ex)
    {
        ex = Guard.Unwrap(ex);
        // Logging once per step name and exception type stops a step that fails every pump from
        // flooding the log.
        Kit.Self.Log.Once($"net-step:{what}:{ex.GetType().Name}", $"[Net] {what} failed: {ex}");
    }

    private static void OnFrame(in FrameInfo info, ReadOnlySpan<byte> payload)
    {
        // Smaller than any valid frame, or larger than the transport promises, is
        // dropped here before it takes a queue slot.
        if (payload.Length < 2 || payload.Length > 65536) return;
        // The span is only valid during the callback, so its bytes are copied into an array before
        // being queued for the main thread.
        _inbox.Enqueue(new Inbound(info.Sender, info.Delivery, payload.ToArray()));
    }

    /// <summary>
    /// Session start and player join or leave events carry data that is ignored. Reconcile re-reads
    /// everything from the provider instead.
    /// </summary>
    private static void OnSessionStarted(NetRole role) => OnMain(Reconcile);

    private static void OnSessionEnded() => OnMain(() => { if (_sessionUp) EndSession("session ended"); });

    private static void OnPlayerChanged(ushort id) => OnMain(Reconcile);

    private static void OnPlayerWorldReady(ushort id) => OnMain(() =>
    {
        // Reconcile runs first so a peer that just joined is already in the roster when
        // HostPlayerReady checks for it.
        Reconcile();
        if (!_sessionUp || _role != SessionRole.Host) return;
        var now = Ticks.Now;
        // A second ready edge for the same id within 20 units of Ticks.Now is ignored, so the
        // snapshot and announce are not sent twice.
        if (_readyAt.TryGetValue(id, out var last) && now - last < 20) return; // duplicate edge
        _readyAt[id] = now;
        HostPlayerReady(id);
    });

    private static readonly Dictionary<ushort, double> _readyAt = new();

    /// <summary>Follow the provider's session state. Runs on the main thread.</summary>
    private static void Reconcile()
    {
        var p = _provider;
        if (p == null) return;

        NetRole role;
        ushort local;
        bool connected;
        try
        {
            // Role, local id and connection are read together. If any getter throws, this pass
            // makes no change at all.
            role = p.Role;
            local = p.LocalPlayerId;
            connected = p.IsConnected;
        }
        catch (Exception ex)
        {
            Kit.Self.Log.Once("net-state", $"[Net] transport state unreadable: {Guard.Unwrap(ex).Message}");
            return;
        }

        // Without a connection, a role and a local id there is no session.
        if (!connected || role == NetRole.Offline || local == 0)
        {
            if (_sessionUp) EndSession("disconnected");
            return;
        }

        var wanted = role == NetRole.Host ? SessionRole.Host : SessionRole.Client;
        // A change of role or local id cannot be applied in place. The old session is ended, with
        // leave events, and then a fresh one is started below.
        if (_sessionUp && (wanted != _role || local != _local)) EndSession("role changed");
        if (!_sessionUp)
        {
            // A real session takes priority over loopback. CheckLoopback then keeps loopback off
            // while _sessionUp is set.
            if (_loopback) StopLoopback();
            StartSession(p, wanted, local);
        }
        SyncRoster(p);
    }

    private static void StartSession(INetProvider p, SessionRole role, ushort local)
    {
        _sessionUp = true;
        _role = role;
        _local = local;
        _roster.Clear();
        _ready.Clear();
        // A host is its own world; only a client has to wait for the host's snapshot.
        _synced = role == SessionRole.Host;
        _providerLive = SafeLive(p);
        // At first the session lists only the local player. SyncRoster then adds the remote
        // players and raises their join events.
        SessionState.Set(role, local, new[] { local }, SafeName(p));
        Handshake.SessionStarted();
        Kit.Log.LogInfo($"[Net] Co-op session started: {(role == SessionRole.Host ? "host" : "client")} #{local} via {SafeName(p)}.");
    }

    private static void ClearTraffic()
    {
        // ConcurrentQueue has no Clear here, so the inbox is emptied by dequeuing until it is
        // empty.
        while (_inbox.TryDequeue(out _)) { }
        _heldIn.Clear(); _heldInBytes = 0; _heldOut.Clear(); _outbox.Clear();
        _chunks.Clear(); _inRates.Clear();
    }

    /// <summary>Ends the session: undelivered frames, chunk assemblies,
    /// handshake identities and per-peer state go with it.</summary>
    private static void EndSession(string reason)
    {
        // The roster is copied before it is cleared, so a leave event can still be raised for
        // every former peer after the state has been reset.
        var left = _roster.ToArray();
        bool host = _role == SessionRole.Host;
        _sessionUp = false;

        _roster.Clear();
        _ready.Clear();
        _avatars.Clear();
        ClearTraffic();
        // The session shrinks to the local player before the leave events fire. Handlers then see
        // only the local player and not the departed peers.
        SessionState.Set(_role, _local, new[] { _local }, SessionState.Transport);

        foreach (var id in left) RaisePlayer(Sod.Session.PlayerLeftEvent, id, host ? Origin.Local : Origin.Remote, host);

        Handshake.SessionEnded();
        // Setting synced before RunWhenSynced releases the callbacks that were waiting on a client
        // sync that will now never complete.
        _synced = true;
        SessionState.Reset();
        Kit.Log.LogInfo($"[Net] Co-op session ended ({reason}).");
        RunWhenSynced();
    }

    /// <summary>Diff the transport's roster against ours and announce the change.</summary>
    private static void SyncRoster(INetProvider p)
    {
        IReadOnlyList<ushort>? now;
        try { now = p.Players; }
        catch { return; }
        _tmpIds.Clear();
        int count = now?.Count ?? 0;
        for (int i = 0; i < count; i++)
        {
            var id = now![i];
            // Ids of 0, the local id and repeated ids are skipped. For example, players [1,3,3,0]
            // with local 1 give [3].
            if (id == 0 || id == _local || _tmpIds.Contains(id)) continue;
            _tmpIds.Add(id);
        }

        _tmpJoined.Clear();
        _tmpLeft.Clear();
        // The loop walks backwards so that RemoveAt does not shift entries the loop has yet to
        // visit.
        for (int i = _roster.Count - 1; i >= 0; i--)
            if (!_tmpIds.Contains(_roster[i])) { _tmpLeft.Add(_roster[i]); _roster.RemoveAt(i); }
        foreach (var id in _tmpIds)
            if (!_roster.Contains(id)) { _roster.Add(id); _tmpJoined.Add(id); }

        if (_tmpJoined.Count == 0 && _tmpLeft.Count == 0) return;
        _roster.Sort();
        PushSessionState(SafeName(p));

        // Arrays are copied because _tmpJoined and _tmpLeft are shared scratch lists that the next
        // SyncRoster call overwrites.
        var left = _tmpLeft.ToArray();
        var joined = _tmpJoined.ToArray();
        bool host = _role == SessionRole.Host;
        foreach (var id in left)
        {
            _ready.Remove(id);
            RaisePlayer(Sod.Session.PlayerLeftEvent, id, host ? Origin.Local : Origin.Remote, host);
            // The peer is gone: its identity and any half-assembled chunks go
            // with them.
            Handshake.PeerLeft(id);
            // Dropping the sender clears its chunk assemblies and rate buckets, so a new peer that
            // reuses the id starts from scratch.
            DropSender(id);
        }
        foreach (var id in joined)
        {
            Handshake.PeerJoined(id);
            RaisePlayer(Sod.Session.PlayerJoinedEvent, id, host ? Origin.Local : Origin.Remote, host);
        }
    }

    private static void PushSessionState(string transport)
    {
        // The local id always comes first, followed by the sorted remote ids.
        var all = new List<ushort>(_roster.Count + 1) { _local };
        all.AddRange(_roster);
        SessionState.Set(_role, _local, all, transport);
    }

    private static void RaisePlayer(SodEvent<PlayerSessionArgs> ev, ushort id, Origin origin, bool authoritative)
    {
        var p = new PlayerRef(id);
        ev.Raise(new PlayerSessionArgs { Player = p }.Stamp(origin, p, authoritative));
    }

    /// <summary>Host side: world-ready edge from one client. Sends the snapshot
    /// it was owed, then announces the player everywhere.</summary>
    private static void HostPlayerReady(ushort id)
    {
        // A ready edge for an id that is not in the roster, for example one that already left, is
        // ignored.
        if (!_roster.Contains(id)) return;

        var who = new PlayerRef(id);
        if (Handshake.PeerMayReceive(id, Kit.Self))
        {
            // Internal channel snapshots.
            foreach (var kv in KitChannels.Snapshots)
            {
                var (mod, capture) = kv.Value;
                // A capture that throws or returns null is skipped, so one failing snapshot does
                // not stop the others from being sent.
                if (!mod.Site($"Snapshot {kv.Key}").TryInvoke(() => capture(who), out var bytes) || bytes == null) continue;
                SendKitTo(kv.Key, bytes, id);
            }

            foreach (var st in NetRegistry.States())
            {
                if (!NetGate.Networked(st.Mod) || !Handshake.PeerMayReceive(id, st.Mod)) continue;
                var bytes = st.CaptureSnapshot();
                if (bytes == null) continue;
                // Each state snapshot goes only to this peer, as type 1 with origin 1. The peer's
                // handshake must show it runs the state's mod.
                var frame = FrameHeader.Build(FrameKind.State, st.Channel, 1, Target.Player, Delivery.ReliableOrdered, 1, id, bytes);
                SendFrame(st.Mod, frame, id, Delivery.ReliableOrdered, false);
            }
        }

        // The peer is marked ready only after its snapshots are queued. Broadcasts from here on
        // reach it after its snapshot.
        _ready.Add(id);

        Span<byte> ann = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(ann, id);
        // The announce is a type-2 handshake frame whose 2-byte body is the ready id. Transmit
        // queues reliable-ordered frames behind any pending outbox entries, so the announce cannot
        // overtake a chunked snapshot.
        var announce = FrameHeader.Build(FrameKind.Handshake, 0, 2, Target.All, Delivery.ReliableOrdered, 1, 0, ann);
        // The ready peer is in the roster too, so it receives its own announce.
        // OnRemotePlayerReady then marks it synced.
        foreach (var peer in _roster)
            if (Handshake.PeerMayReceive(peer, Kit.Self))
                SendFrame(Kit.Self, announce, peer, Delivery.ReliableOrdered, false);

        RaisePlayer(Sod.Session.PlayerReadyEvent, id, Origin.Local, true);
    }

    /// <summary>Client side: the host announced that a player is ready.</summary>
    internal static void OnRemotePlayerReady(ushort id)
    {
        if (id == 0) return;

        // The host announcing this client ready means its snapshot is complete.
        if (id == _local) MarkSynced();
        RaisePlayer(Sod.Session.PlayerReadyEvent, id, Origin.Remote, false);
    }

    internal static void MarkSynced()
    {
        // Only a client in a real session that is not yet synced can change state here. Repeated
        // calls are no-ops.
        if (_synced || !_sessionUp || _role != SessionRole.Client) return;
        _synced = true;
        Sod.Net.SyncedEvent.Raise(new PlayerSessionArgs { Player = PlayerRef.Local }.Stamp(Origin.Local, PlayerRef.Local, true));
        RunWhenSynced();
    }

    internal static void WhenSynced(ModContext mod, Action action)
    {
        // The lock lets mods register from any thread. An action that is already allowed to run is
        // run at once, outside the lock.
        lock (_whenSynced)
        {
            if (!IsSynced)
            {
                _whenSynced.Add((mod, action));
                return;
            }
        }
        mod.Try("WhenSynced", action);
    }

    private static void RunWhenSynced()
    {
        (ModContext Mod, Action Action)[] ready;
        lock (_whenSynced)
        {
            if (_whenSynced.Count == 0) return;
            // The list is taken and cleared under the lock, then run outside it. An action can
            // register again without changing the list being walked.
            ready = _whenSynced.ToArray();
            _whenSynced.Clear();
        }
        foreach (var (m, a) in ready) m.Try("WhenSynced", a);
    }

    private static readonly List<(ModContext Mod, Action Action)> _whenSynced = new();

    /// <summary>
    /// Held incoming frames are processed when there is no provider or session, or when the
    /// provider reports its world live.
    /// </summary>
    private static bool GameplayOpen => _provider == null || !_sessionUp || SafeLive(_provider);

    // ===== the pump =====

    // The cached step delegates are the whole allocation story of the pump.
    private static readonly Action StepLoopback = CheckLoopback;
    private static readonly Action StepSession = Reconcile;
    private static readonly Action StepWorld = PollWorld;
    private static readonly Action StepLocal = DrainLocal;
    private static readonly Action StepReceive = DrainInbox;
    private static readonly Action StepHeld = FlushHeldOut;
    private static readonly Action StepSend = DrainOutbox;
    private static readonly Action StepHandshake = Handshake.Tick;
    private static readonly Action StepChunks = ExpireAssemblies;

    /// <summary>
    /// The order matters. The session is reconciled before frames are received, so they are judged
    /// against the current roster. Held sends are moved into the outbox before the outbox is
    /// drained.
    /// </summary>
    private static void Pump()
    {
        Step("loopback", StepLoopback);
        Step("session", StepSession);
        Step("world", StepWorld);
        Step("local delivery", StepLocal);
        Step("receive", StepReceive);
        Step("held sends", StepHeld);
        Step("send", StepSend);
        Step("handshake", StepHandshake);
        Step("chunks", StepChunks);
    }

    // ---- receive ----

    private static void DrainInbox()
    {
        for (int n = 0; n < InboxPerFrame && _inbox.TryDequeue(out var f); n++)
        {
            // Off a session the transport has no business delivering; a frame
            // that does arrive is dropped, not parked for a session that may
            // not include it.
            if (!_sessionUp) continue;
            try { Accept(f); }
            catch (Exception ex) { StepFailed("receive", ex); }
        }

        // Loopback's own echoes: same handling, main thread only.
        if (_loopback && _loopInbox.Count > 0)
            while (_loopInbox.Count > 0)
            {
                var lf = _loopInbox.Dequeue();
                try { Accept(lf); }
                catch (Exception ex) { StepFailed("receive", ex); }
            }
        else if (!_loopback)
            _loopInbox.Clear();

        if (!GameplayOpen) return;
        int b = HeldPerFrame;
        // Held frames are replayed oldest first, at most HeldPerFrame of them per pump.
        // _heldInBytes is kept in step with each frame removed.
        while (b-- > 0 && _heldIn.Count > 0)
        {
            var f = _heldIn.Dequeue();
            _heldInBytes -= f.Data.Length;
            try { Process(f); }
            catch (Exception ex) { StepFailed("receive", ex); }
        }
    }

    /// <summary>Handle one arrived frame. Chunks are reassembled into the frame
    /// they carry and re-enter as that frame.</summary>
    private static void Accept(Inbound f)
    {
        if (!InSession) return;   // left between the drain check and this frame

        // Peek the kind before parsing the full header.
        if (!FrameHeader.PeekKind(f.Data, out var kind)) { Malformed(f.Sender, "bad header"); return; }

        if (kind == FrameKind.Chunk)
        {
            // Reassemble returns null until every chunk of the transfer has arrived. The whole
            // frame is then accepted with the delivery of the final chunk.
            var whole = Reassemble(f);
            if (whole == null) return;
            // One level only; anything else inside a chunk is a malformed peer.
            if (whole.Length < 2 || whole[1] == (byte)FrameKind.Chunk) { Malformed(f.Sender, "nested chunk"); return; }
            Accept(new Inbound(f.Sender, f.Delivery, whole));
            return;
        }

        // Session bootstrap frames are processed at once. All other frames wait in _heldIn until
        // gameplay is open.
        if (IsSessionFrame(f.Data)) Process(f);
        else
        {
            // Before parking a frame, the oldest entries are evicted until both the count cap and
            // the byte cap have room. An empty queue always takes the frame, whatever its size.
            while (_heldIn.Count > 0 && (_heldIn.Count >= HeldInMax || _heldInBytes + f.Data.Length > HeldInBytesMax))
            {
                _heldInBytes -= _heldIn.Dequeue().Data.Length;
                NetStats.Dropped(ModRegistry.Unknown, "incoming backlog full");
            }
            _heldIn.Enqueue(f);
            _heldInBytes += f.Data.Length;
        }
    }

    /// <summary>Is this frame part of the session bootstrap, which is handled
    /// at once instead of waiting for the world to be live?</summary>
    private static bool IsSessionFrame(byte[] f)
    {
        // Frames under 13 bytes never count as session frames.
        if (f.Length < 13) return false;
        var kind = (FrameKind)f[1];
        // A handshake frame counts only when the little-endian 16-bit field at offset 6 reads 1.
        if (kind == FrameKind.Handshake) return BinaryPrimitives.ReadUInt16LittleEndian(f.AsSpan(6)) == 1;
        if (kind != FrameKind.Internal) return false;
        return TryReadChannel(f, out var channel, out _) && IsSessionChannel(channel);
    }

    /// <summary>Channels of the session bootstrap: save, settings and session traffic.</summary>
    internal static bool IsSessionChannel(string channel)
        => channel != null && (channel.StartsWith("sodapi.save", StringComparison.Ordinal)
                            || channel.StartsWith("sodapi.settings", StringComparison.Ordinal)
                            || channel.StartsWith("sodapi.session", StringComparison.Ordinal)
                            || channel.IndexOf(".session", StringComparison.Ordinal) >= 0);

    /// <summary>
    /// Internal channels a client may ask the host to forward. AllowClientRelay can add more, which
    /// is why every access takes the lock.
    /// </summary>
    private static readonly HashSet<string> _relayChannels = new HashSet<string>(StringComparer.Ordinal)
    {
        "sodapi.players.events",
        "sodapi.hud.notify",
        "sodapi.world.lights",
        "sodapi.diagnostics.digest.request",
        "sodapi.diagnostics.digest.reply",
    };

    internal static void AllowClientRelay(string channel)
    {
        if (string.IsNullOrEmpty(channel)) return;
        lock (_relayChannels) _relayChannels.Add(channel);
    }

    internal static bool IsRelayChannel(string channel)
    {
        if (channel == null) return false;
        lock (_relayChannels) return _relayChannels.Contains(channel);
    }

    /// <summary>Validate and dispatch one complete frame. The sender id is the
    /// peer id the transport reported for that peer, never something the frame
    /// itself claims; with host routing the Origin field says who the sender is
    /// relaying for.</summary>
    private static void Process(Inbound f)
    {
        if (!InSession) return;
        if (!FrameHeader.TryRead(f.Data, out var hdr)) { Malformed(f.Sender, "bad header"); return; }

        // Any role other than client is treated as the receiving host here, and every sender is
        // then a client.
        bool wasHost = SessionState.Role != SessionRole.Client;
        ushort sender;
        if (wasHost)
        {
            // A host trusts only the transport's id. Id 0 or its own id means the frame is
            // malformed.
            if (f.Sender == 0 || f.Sender == _local) { Malformed(f.Sender, "frame from self"); return; }
            sender = f.Sender;
        }
        else
        {
            // On a client, frames from the host (id 1) carry the player they are relayed for in
            // Origin. For example, host-relayed Origin 3 gives sender 3, Origin 0 gives 1, and a
            // frame directly from player 4 gives 4.
            sender = f.Sender == 1 ? (hdr.Origin != 0 ? hdr.Origin : (ushort)1) : f.Sender;
        }

        var r = new NetReceived(sender, hdr, f.Data, fromClient: wasHost);
        switch (hdr.Kind)
        {
            case FrameKind.Internal:
                OnInternal(r, f);
                break;
            case FrameKind.Handshake:
                NetStats.Received(Kit.Self, f.Data.Length);
                Handshake.OnFrame(r, f.Sender);
                break;
            case FrameKind.Message:
            case FrameKind.State:
                OnEndpointFrame(r, f);
                break;
        }
    }

    private static void OnInternal(in NetReceived r, Inbound f)
    {
        // The header's channel hash must match the hash of the channel name carried in the body. A
        // header that routes to a different channel than its name is rejected.
        if (!TryReadChannel(f.Data, out var channel, out int off) || Fnv.KitChannel(channel) != r.Header.Channel)
        {
            Malformed(f.Sender, "bad internal channel");
            return;
        }

        NetStats.Received(Kit.Self, f.Data.Length);
        // The payload is everything after the name, copied out so the handler does not see the
        // frame's header bytes.
        var data = new byte[f.Data.Length - off];
        Buffer.BlockCopy(f.Data, off, data, 0, data.Length);
        var from = new PlayerRef(r.Origin);

        // On the host, a client's frame may be relayed to the other clients.
        if (r.FromClient)
        {
            if (!RateIn(r.Origin, Kit.Self, f.Data.Length)) return;   // flooding is dropped, not forwarded
            var h = r.Header;
            // Others and All include the host. For example, a client's All frame on
            // "sodapi.hud.notify" is both delivered here and relayed, while Player 3 is only
            // relayed.
            bool local = h.Target == Target.Host || h.Target == Target.Others || h.Target == Target.All || h.Player == _local;
            if (h.Target != Target.Host && !(h.Target == Target.Player && h.Player == _local))
            {
                // Only channels the host allows are relayed for a client.
                if (IsRelayChannel(channel)) Forward(Kit.Self, r, modFilter: false);
                else
                {
                    NetStats.Dropped(Kit.Self, $"player {r.Origin} may not relay {channel}");
                    Kit.Self.Log.Once($"net-relay:{r.Origin}:{channel}", $"[Net] player {r.Origin} sent '{channel}' to other players; only the host may send on that channel, so it was not forwarded.");
                }
            }
            if (local) KitChannels.Deliver(channel, from, data);
        }
        else
        {
            KitChannels.Deliver(channel, from, data);
        }
    }

    /// <summary>Host side: pass a client's frame on to the other players it
    /// addresses, restamped with its origin.</summary>
    internal static void Forward(ModContext mod, in NetReceived r, bool modFilter)
    {
        var h = r.Header;
        if (h.Target == Target.Host) return;
        // A frame addressed to one player who is neither this host nor in the roster is dropped.
        if (h.Target == Target.Player && h.Player != _local && !_roster.Contains(h.Player))
        {
            NetStats.Dropped(mod, $"player {r.Origin} addressed player {h.Player}, who is not in the session");
            return;
        }

        // The frame is restamped at most once, and only when at least one peer will receive it. It
        // is never sent back to the player it came from.
        byte[]? restamped = null;
        bool session = IsSessionFrame(r.Frame);
        foreach (var peer in _roster)
        {
            if (peer == r.Origin) continue;
            if (h.Target == Target.Player && peer != h.Player) continue;
            // modFilter decides whose mod presence is checked. It is the endpoint's mod for
            // endpoint frames, and Kit.Self otherwise.
            if (!Handshake.PeerMayReceive(peer, modFilter ? mod : Kit.Self)) continue;
            restamped ??= FrameHeader.Restamp(r.Frame, r.Origin);
            SendFrame(mod, restamped, peer, h.Delivery, session);
        }
    }

    private static void OnEndpointFrame(in NetReceived r, Inbound f)
    {
        if (!NetRegistry.TryGet(r.Header.Channel, out var ep)) { NetStats.Dropped(ModRegistry.Unknown, "unknown channel"); return; }

        // The wire kind must match the endpoint's kind, or the header byte is
        // being used to route one endpoint's bytes through another's decoder.
        if (r.Header.Kind != (ep is NetState ? FrameKind.State : FrameKind.Message))
        { ep.Drop("frame kind does not match"); return; }

        if (!NetGate.Networked(ep.Mod)) { ep.Drop("network off for this mod"); return; }

        var mod = ep.Mod;
        if (r.FromClient)
        {
            // The extra size and rate checks apply only to frames a client sent to this host.
            if (f.Data.Length > 65549) { ep.Drop($"oversized frame from player {r.Origin}"); return; }
            if (!RateIn(r.Origin, mod, f.Data.Length)) return;   // flooding is dropped, not forwarded
        }
        NetStats.Received(mod, f.Data.Length);
        ep.OnFrame(r);
    }

    /// <summary>Per-peer, per-mod receive budget. A peer cannot mint budget by
    /// claiming to be someone else: the origin field is restamped by the host.</summary>
    private static bool RateIn(ushort sender, ModContext mod, int bytes)
    {
        if (_loopback) return true;
        var key = (sender, mod);
        // The bucket is read, charged and written back, so the charged state persists in the
        // dictionary. Mods flagged IsSodApi get larger allowances than other mods.
        _inRates.TryGetValue(key, out var rate);
        bool ok = mod.IsSodApi ? rate.Take(bytes, 600, 2000, 4 << 20, 16 << 20)
                               : rate.Take(bytes, 240, 720, 1 << 20, 4 << 20);
        _inRates[key] = rate;
        if (!ok)
        {
            NetStats.Dropped(mod, $"rate limit (player {sender})");
            Kit.Self.Log.Once($"net-ratein:{sender}:{mod.Id}", $"[Net] player {sender} exceeds the rate limit for {mod.Name}; extra frames are dropped.");
        }
        return ok;
    }

    private static void Malformed(ushort sender, string why)
    {
        NetStats.Dropped(ModRegistry.Unknown, "malformed: " + why);
        Kit.Self.Log.Once($"net-malformed:{sender}:{why}", $"[Net] dropped a malformed SOD API frame from player {sender} ({why}).");
    }

    // ---- local delivery (same-machine sends) ----

    private static void DrainLocal()
    {
        int n = 0;
        // At most LocalPerFrame actions run per pump. The rest wait, in order, for later pumps.
        while (n++ < LocalPerFrame && _localQueue.Count > 0)
        {
            var a = _localQueue.Dequeue();
            try { a(); }
            catch (Exception ex) { StepFailed("local delivery", ex); }
        }
    }

    internal static bool SendFromLocal(NetEndpoint ep, Target target, ushort player, Delivery d, byte[] payload, ushort type, Action<byte[]> deliverLocal)
    {
        // A mod may send from a background thread; sending runs on the main thread.
        if (!MainThreadQueue.IsMain)
        {
            // A call from another thread is posted back and reports true at once. The actual
            // result is decided later on the main thread.
            MainThreadQueue.Post(ep.Mod, () => SendFromLocal(ep, target, player, d, payload, type, deliverLocal));
            return true;
        }

        var mod = ep.Mod;
        if (!RateOut(ep.Owner, payload.Length)) return false;

        ushort local = SessionState.LocalId;
        // When the mod is not networked or there is no session, the sender acts as its own
        // authority and everything stays local.
        bool wasClient = InSession && NetGate.Networked(mod);
        bool authority = SessionState.Role != SessionRole.Client || !wasClient;

        // For example, a client with Target.Host sends only to peer 1, with deliverSelf false. A
        // host with Target.All sends to the roster and also delivers to itself.
        bool deliverSelf = target == Target.All
                        || (target == Target.Host && authority)
                        || (target == Target.Player && player == local);

        bool networked = wasClient &&
            (target == Target.Others || target == Target.All
            || (target == Target.Host && !authority)
            || (target == Target.Player && player != local));
        if (networked)
        {
            // For a HostOnly mod, the authority sends nothing over the network except to
            // Target.Host. A player target outside the roster is never sent.
            if (mod.Coop == CoopPolicy.HostOnly && authority && target != Target.Host) networked = false;
            if (target == Target.Player && !_roster.Contains(player)) networked = false;
        }

        bool sent = false;
        if (networked)
        {
            var bytes = BuildEndpointFrame(ep, FrameKind.Message, type, target, player, d, local, payload, out var used);
            if (authority)
            {
                foreach (var peer in _roster)
                {
                    if (target == Target.Player && peer != player) continue;
                    if (!Handshake.PeerMayReceive(peer, mod)) continue;
                    if (SendFrame(mod, bytes, peer, used, session: false)) sent = true;
                }
            }
            else if (Handshake.PeerMayReceive(1, mod))
            {
                sent = SendFrame(mod, bytes, 1, used, session: false);
            }

            if (LoopbackEcho(mod, bytes, target, player, used)) sent = true;
        }

        if (deliverSelf)
        {
            var copy = payload;
            // Self delivery is queued and runs in DrainLocal on a later step, never inside this
            // call.
            _localQueue.Enqueue(() => deliverLocal(copy));
            sent = true;
        }
        return sent;
    }

    private static byte[] BuildEndpointFrame(NetEndpoint ep, FrameKind kind, ushort type, Target target, ushort player, Delivery d, ushort origin, byte[] payload, out Delivery used)
    {
        used = d;
        var bytes = FrameHeader.Build(kind, ep.Channel, type, target, d, origin, target == Target.Player ? player : (ushort)0, payload);
        // The size check includes the header. An unreliable or sequenced frame over 900 bytes is
        // rebuilt as ReliableUnordered, because the header records the delivery.
        if (d is Delivery.Unreliable or Delivery.Sequenced && bytes.Length > 900)
        {
            ep.Mod.Log.Once("net-unrel:" + ep.Name, $"{ep.KindName} '{ep.Name}': {payload.Length} bytes is too big for {d} delivery; sent reliably instead.");
            used = Delivery.ReliableUnordered;
            bytes = FrameHeader.Build(kind, ep.Channel, type, target, used, origin, target == Target.Player ? player : (ushort)0, payload);
        }
        return bytes;
    }

    // ---- states ----

    /// <summary>Host side: send a state change to every ready peer.</summary>
    internal static void BroadcastState(NetState st, ushort type, byte[] payload, ushort by)
    {
        if (!InSession || SessionState.Role == SessionRole.Client || !NetGate.Networked(st.Mod)) return;
        byte[]? frame = null;
        foreach (var peer in _roster)
        {
            if (!_ready.Contains(peer) || !Handshake.PeerMayReceive(peer, st.Mod)) continue;
            // The frame is built once and reused for every ready peer that may receive it. Its
            // origin is the given by, or this host when by is 0.
            frame ??= FrameHeader.Build(FrameKind.State, st.Channel, type, Target.Others, Delivery.ReliableOrdered, by == 0 ? _local : by, 0, payload);
            SendFrame(st.Mod, frame, peer, Delivery.ReliableOrdered, false);
        }
    }

    /// <summary>Client side: ask the host to change a state.</summary>
    internal static bool RequestState(NetState st, byte[] payload)
    {
        if (!MainThreadQueue.IsMain)
        {
            MainThreadQueue.Post(st.Mod, () => RequestState(st, payload));
            return true;
        }

        if (!_sessionUp || _role != SessionRole.Client) return false;
        // A null answer, meaning the host's mods are not yet known, still lets the request go out.
        // Only a definite false blocks it.
        if (Handshake.PeerHasMod(1, st.Mod) == false)
        {
            st.Mod.Log.Once("net-nohost:" + st.Name, $"{st.KindName} '{st.Name}': the host does not run {st.Mod.Name}; the change was not sent.");
            return false;
        }
        if (!RateOut(st.Owner, payload.Length)) return false;
        // Requests are type 3, addressed to the host as peer 1.
        var frame = FrameHeader.Build(FrameKind.State, st.Channel, 3, Target.Host, Delivery.ReliableOrdered, _local, 0, payload);
        return SendFrame(st.Mod, frame, 1, Delivery.ReliableOrdered, false);
    }

    /// <summary>Host side: a restored state is sent to every ready peer as a fresh snapshot.</summary>
    internal static void OnStateRestored(NetState st)
    {
        if (!_sessionUp || _role != SessionRole.Host || !NetGate.Networked(st.Mod)) return;
        var snapshot = st.CaptureSnapshot();
        if (snapshot == null) return;
        foreach (var peer in _roster)
        {
            if (!_ready.Contains(peer) || !Handshake.PeerMayReceive(peer, st.Mod)) continue;
            // Each peer gets its own frame, because the Player field names that peer.
            var frame = FrameHeader.Build(FrameKind.State, st.Channel, 1, Target.Player, Delivery.ReliableOrdered, _local, peer, snapshot);
            SendFrame(st.Mod, frame, peer, Delivery.ReliableOrdered, false);
        }
    }

    // ---- internal channels ----

    private static bool KitTransport(string channel, byte[] payload, Target to, ushort player, bool reliable)
    {
        if (payload == null) payload = Array.Empty<byte>();
        if (channel == null) return false;
        if (!MainThreadQueue.IsMain)
        {
            // The payload is cloned before posting, so the caller can reuse its array before the
            // main thread sends it.
            var copy = (byte[])payload.Clone();
            MainThreadQueue.Post(Kit.Self, () => KitTransport(channel, copy, to, player, reliable));
            return true;
        }

        if (payload.Length > 8388608)
        {
            Kit.Log.LogError($"[Net] internal channel {channel}: {payload.Length} bytes exceeds {8388608}; not sent.");
            return false;
        }

        ushort local = SessionState.LocalId;
        bool authority = SessionState.Role != SessionRole.Client;
        bool deliverSelf = to == Target.All
                        || (to == Target.Host && authority)
                        || (to == Target.Player && player == local);
        // Unlike SendFromLocal there is no mod gate: any session or loopback networks internal
        // channels. Self delivery here is synchronous.
        bool networked = InSession &&
            (to == Target.Others || to == Target.All
            || (to == Target.Host && !authority)
            || (to == Target.Player && player != local));

        bool sent = false;
        if (networked)
        {
            var d = reliable ? Delivery.ReliableOrdered : Delivery.Unreliable;
            var frame = BuildKitFrame(channel, payload, to, player, ref d);
            bool session = IsSessionChannel(channel);
            if (authority)
            {
                foreach (var peer in _roster)
                {
                    if (to == Target.Player && peer != player) continue;
                    if (Handshake.PeerMayReceive(peer, Kit.Self) && SendFrame(Kit.Self, frame, peer, d, session)) sent = true;
                }
            }
            else
            {
                // A client sends to the host without checking the handshake.
                sent = SendFrame(Kit.Self, frame, 1, d, session);
            }
        }

        if (deliverSelf)
        {
            KitChannels.Deliver(channel, PlayerRef.Local, payload);
            sent = true;
        }
        return sent;
    }

    private static void SendKitTo(string channel, byte[] payload, ushort peer)
    {
        var d = Delivery.ReliableOrdered;
        var frame = BuildKitFrame(channel, payload, Target.Player, peer, ref d);
        SendFrame(Kit.Self, frame, peer, d, IsSessionChannel(channel));
    }

    /// <summary>An internal frame carries its channel name (length-prefixed UTF-8)
    /// ahead of the payload.</summary>
    private static byte[] BuildKitFrame(string channel, byte[] payload, Target to, ushort player, ref Delivery d)
    {
        var name = Encoding.UTF8.GetBytes(channel);
        // The body layout is a 2-byte length, the UTF-8 name, then the payload. For example,
        // "sodapi.hud.notify" (17 bytes) with a 5-byte payload gives a body of 24 bytes.
        var body = new byte[2 + name.Length + payload.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(body, (ushort)name.Length);
        Buffer.BlockCopy(name, 0, body, 2, name.Length);
        Buffer.BlockCopy(payload, 0, body, 2 + name.Length, payload.Length);
        // The 13 added here is the header length that TryReadChannel also skips. An unreliable
        // frame that ends up over 900 bytes is promoted to ReliableUnordered through the ref
        // parameter.
        if (d == Delivery.Unreliable && body.Length + 13 > 900) d = Delivery.ReliableUnordered;
        return FrameHeader.Build(FrameKind.Internal, Fnv.KitChannel(channel), 0, to, d, SessionState.LocalId, to == Target.Player ? player : (ushort)0, body);
    }

    private static bool TryReadChannel(byte[] f, out string channel, out int dataOffset)
    {
        channel = null!;
        dataOffset = 0;
        if (f.Length < 15) return false;
        // The name length sits right after the 13-byte header, so the name starts at 15. Lengths
        // of 0, lengths over 256, and names running past the frame are rejected.
        int len = BinaryPrimitives.ReadUInt16LittleEndian(f.AsSpan(13));
        if (len == 0 || len > 256 || 15 + len > f.Length) return false;
        try { channel = Encoding.UTF8.GetString(f, 15, len); }
        catch { return false; }
        dataOffset = 15 + len;
        return true;
    }

    // ---- loopback ----

    private static bool RateOut(ModNet net, int bytes)
    {
        // Loopback and off-session sends are not limited.
        if (_loopback || !InSession) return true;
        // The budget is shared by all endpoints of one ModNet owner. A send over budget is dropped
        // and counted, not queued.
        if (net.OutRate.Take(bytes, 120, 360, 524288, 2097152)) return true;
        NetStats.Dropped(net.Mod, "send rate limit");
        net.Mod.Log.Once("net-rate", $"{net.Mod.Name} sends more than 120/s network messages; extra messages are dropped.");
        return false;
    }

    private static void CheckLoopback()
    {
        // Loopback is wanted only while the config flag is on and no real session is up.
        bool want = !_sessionUp && KitConfig.Loopback?.Value == true;
        if (want == _loopback) return;
        if (want) StartLoopback(); else StopLoopback();
    }

    private static void StartLoopback()
    {
        _loopback = true;
        _role = SessionRole.Host;
        _local = 1;
        _roster.Clear();
        _roster.Add(LoopbackPeer);
        _ready.Clear();
        _synced = true;
        // Loopback plays the host as player 1, with LoopbackPeer as the only remote player.
        SessionState.Set(SessionRole.Host, 1, new ushort[] { 1, LoopbackPeer }, "SOD API loopback");
        Handshake.LoopbackStarted(LoopbackPeer);
        Kit.Log.LogWarning("[Net] LoopbackCoop is ON (development): you are the host of a simulated session with player 2. Every message your mods send to others comes back as Remote from player 2. Turn it off for normal play.");
        RaisePlayer(Sod.Session.PlayerJoinedEvent, LoopbackPeer, Origin.Local, true);
        // If the world is already up, the simulated peer becomes ready now. Otherwise WorldUp does
        // it later.
        if (_worldActive) LoopbackReady();
    }

    private static void LoopbackReady()
    {
        foreach (var st in NetRegistry.States())
        {
            if (!NetGate.Networked(st.Mod)) continue;
            // Each state's snapshot is captured only to check that it produces bytes. Nothing is
            // sent, so a null result is just logged.
            if (st.CaptureSnapshot() == null)
                st.Mod.Log.Once($"net-snap:{st.Name}", $"[Loopback] {st.KindName} '{st.Name}' produced no snapshot for a late joiner.");
        }
        _ready.Add(LoopbackPeer);
        RaisePlayer(Sod.Session.PlayerReadyEvent, LoopbackPeer, Origin.Local, true);
    }

    private static void StopLoopback()
    {
        _roster.Clear();
        _ready.Clear();
        // Echo frames left in _loopInbox are not cleared here. DrainInbox discards them on its
        // next pass once _loopback is false.
        _heldIn.Clear();
        _heldInBytes = 0;
        SessionState.Set(SessionRole.Host, 1, new ushort[] { 1 }, "SOD API loopback");
        RaisePlayer(Sod.Session.PlayerLeftEvent, LoopbackPeer, Origin.Local, true);
        _loopback = false;
        Handshake.SessionEnded();
        SessionState.Reset();
        Kit.Log.LogInfo("[Net] LoopbackCoop is off.");
    }

    /// <summary>While loopback is simulating host+peer-2, copy a host send to the
    /// simulated peer instead of the (absent) transport. Restamped as if it came
    /// from peer 2, so the simulated peer renders it as Remote.</summary>
    private static bool LoopbackEcho(ModContext mod, byte[] frame, Target target, ushort player, Delivery d)
    {
        if (!_loopback || !_roster.Contains(LoopbackPeer)) return false;
        Target t;
        // Others and All come back as Others from player 2. A send to player 2 comes back
        // addressed to the host. Any other target has no echo.
        if (target == Target.Others || target == Target.All) t = Target.Others;
        else if (target == Target.Player && player == LoopbackPeer) t = Target.Host;
        else return false;
        // Account the same bytes a real remote peer would receive, so dev-time
        // stats match shipped stats.
        NetStats.Sent(mod, frame.Length);
        _loopInbox.Enqueue(new Inbound(LoopbackPeer, d, FrameHeader.Restamp(frame, LoopbackPeer, t, 0)));
        return true;
    }

    // ---- world ----

    private static bool SafeLive(INetProvider p)
    {
        try { return p.IsWorldLive; }
        catch { return false; }
    }

    private static void PollWorld()
    {
        var p = _provider;
        if (p == null || !_sessionUp) return;
        bool live = SafeLive(p);
        if (live == _providerLive) return;
        _providerLive = live;
        // Only the falling edge needs action. A rising edge just records the new value.
        if (live) return;

        // The map went down between our edges (a transition we never heard
        // about). Make sure our own ready flag reflects reality so the next
        // edge is accepted.
        _ready.Clear();
        // A client must see a fresh host snapshot after the map returns, so it is marked unsynced
        // until the next ready announce.
        if (_role == SessionRole.Client) _synced = false;
    }

    private static void WorldUp()
    {
        // Repeated world-ready events are ignored until a world unload clears the flag.
        if (_worldActive) return;
        _worldActive = true;
        if (_loopback) LoopbackReady();
    }

    private static void WorldGone()
    {
        if (!_worldActive) return;
        _worldActive = false;

        // Session state goes with the world, so each state returns to its
        // initial value.
        foreach (var st in NetRegistry.States())
        {
            try { st.ResetToInitial(raise: false); }
            catch (Exception ex) { st.Mod.Log.Warning($"{st.KindName} '{st.Name}' reset failed: {Guard.Unwrap(ex).Message}"); }
        }

        _ready.Clear();
        _avatars.Clear();
        if (_sessionUp && _role == SessionRole.Client) _synced = false;
    }

    // ---- sending ----

    internal static bool SendFrame(ModContext mod, byte[] frame, ushort to, Delivery d, bool session)
    {
        var p = _provider;
        if (p == null || !_sessionUp) return false;
        // A host sends only to rostered peers. A client's frames always go to the host in
        // ProviderSend, whatever to says.
        if (_role == SessionRole.Host && !_roster.Contains(to)) return false;   // the peer left

        bool unreliable = d == Delivery.Unreliable || d == Delivery.Sequenced;
        // Session frames get Session even when unreliable; other unreliable frames get
        // Perishable.
        var flags = session ? FrameFlags.Session : unreliable ? FrameFlags.Perishable : FrameFlags.None;
        var o = new Outbound(frame, to, d, flags, mod);

        // Non-session frames wait while the world is not live, and also while anything is already
        // held, so they keep their order behind held frames. Session frames skip this.
        if (!session && (_heldOut.Count > 0 || !SafeLive(p)))
        {
            // Unreliable frames are dropped rather than held.
            if (unreliable)
            {
                NetStats.Dropped(mod, "world not live");
                return false;
            }
            if (_heldOut.Count >= HeldOutMax)
            {
                _heldOut.Dequeue();
                NetStats.Dropped(mod, "outgoing backlog full");
            }
            _heldOut.Enqueue(o);
            // A held frame reports success even though it has not been sent yet.
            return true;
        }

        Transmit(o);
        return true;
    }

    /// <summary>Reliable frames larger than 16 KiB are chunked and reassembled
    /// on the other side; the rest go out whole.</summary>
    private static void Transmit(Outbound o)
    {
        if ((o.Delivery == Delivery.ReliableOrdered || o.Delivery == Delivery.ReliableUnordered) && o.Data.Length > 16384)
        {
            uint id = ++_nextTransfer;
            int step = 16384;
            // The chunk count is a rounded-up division. For example, 40000 bytes gives 3 chunks of
            // 16384, 16384 and 7232 bytes, all sharing one transfer id.
            int count = (o.Data.Length + step - 1) / step;
            if (count > 514)
            {
                NetStats.Dropped(o.Mod, "frame too large");
                Kit.Log.LogError($"[Net] a {o.Data.Length}-byte frame of {o.Mod.Name} exceeds {8388608} bytes; dropped.");
                return;
            }
            for (int i = 0; i < count; i++)
            {
                int off = i * step;
                var part = ChunkHeader.Build(id, (ushort)i, (ushort)count, o.Data, off, Math.Min(step, o.Data.Length - off));
                // Chunks always travel ReliableOrdered through the outbox, so DrainOutbox paces
                // them under its byte budget.
                _outbox.Enqueue(new Outbound(part, o.To, Delivery.ReliableOrdered, o.Flags, o.Mod));
            }
            return;
        }

        // Don't let fresh traffic jump ahead of held reliable frames.
        if (o.Delivery == Delivery.ReliableOrdered && _outbox.Count > 0) { _outbox.Enqueue(o); return; }

        ProviderSend(o);
    }

    private static void FlushHeldOut()
    {
        if (_heldOut.Count == 0 || _provider == null || !SafeLive(_provider)) return;
        // Every held frame is moved at once. Transmit then either sends each one or queues it in
        // the outbox, keeping their order.
        while (_heldOut.Count > 0)
        {
            var o = _heldOut.Dequeue();
            Transmit(o);
        }
    }

    private static void DrainOutbox()
    {
        var p = _provider;
        if (p == null || _outbox.Count == 0) return;
        bool live = SafeLive(p);
        int budget = OutBytesPerFrame;
        while (_outbox.Count > 0 && budget > 0)
        {
            var o = _outbox.Peek();
            // The loop breaks instead of skipping, so a non-session frame at the head also holds
            // back any session frames behind it.
            if (!live && (o.Flags & FrameFlags.Session) == 0) break;   // bootstrap traffic may precede the map
            _outbox.Dequeue();
            // The budget is charged after the check, so the last frame sent may overshoot. 128 KiB
            // lets through about eight full chunks per pump.
            budget -= o.Data.Length;
            ProviderSend(o);
        }
    }

    private static void ProviderSend(Outbound o)
    {
        var p = _provider;
        if (p == null) return;
        bool ok;
        try
        {
            // A client always sends to the host, and the host always names the peer. A false
            // result or an exception counts as a drop.
            ok = _role == SessionRole.Client
                ? p.Send(o.Data, Target.Host, 0, o.Delivery, o.Flags)
                : p.Send(o.Data, Target.Player, o.To, o.Delivery, o.Flags);
        }
        catch (Exception ex)
        {
            ok = false;
            Kit.Self.Log.Once("net-send-throw", "[Net] the co-op transport threw while sending: " + Guard.Unwrap(ex).Message);
        }

        if (ok) NetStats.Sent(o.Mod, o.Data.Length);
        else NetStats.Dropped(o.Mod, "transport refused the frame");
    }

    // ---- chunks ----

    private static byte[]? Reassemble(Inbound f)
    {
        // Chunk payloads start after a 10-byte chunk header, which is also subtracted from the
        // length below.
        if (!ChunkHeader.TryRead(f.Data, out uint id, out ushort index, out ushort count)) { Malformed(f.Sender, "bad chunk"); return null; }

        var key = (f.Sender, id);
        if (!_chunks.TryGetValue(key, out var set))
        {
            // A peer may have this many half-finished transfers open at once;
            // past that the oldest is discarded, never the newest.
            const int PerPeerMax = 4;
            int of = 0;
            var oldest = default((ushort, uint));
            double oldestTouched = double.MaxValue;
            foreach (var kvp in _chunks)
                if (kvp.Key.sender == f.Sender)
                {
                    of++;
                    if (kvp.Value.Touched < oldestTouched) { (oldestTouched, oldest) = (kvp.Value.Touched, kvp.Key); }
                }
            if (of >= PerPeerMax) _chunks.Remove(oldest);

            set = new ChunkSet { Parts = new byte[count][], Delivery = f.Delivery };
            _chunks[key] = set;
        }
        // Every chunk of a transfer must carry the same count. A mismatch discards the whole
        // transfer.
        if (set.Parts.Length != count) { _chunks.Remove(key); Malformed(f.Sender, "chunk count changed"); return null; }

        set.Touched = Ticks.Now;
        // A repeated chunk index is ignored. It neither counts toward Got nor adds bytes.
        if (set.Parts[index] != null) return null;
        int len = f.Data.Length - 10;
        set.Bytes += len;
        // The running byte total is checked before the copy, so one transfer cannot grow past 8
        // MiB.
        if (set.Bytes > 8388608) { _chunks.Remove(key); Malformed(f.Sender, "oversized transfer"); return null; }

        var part = new byte[len];
        Buffer.BlockCopy(f.Data, 10, part, 0, len);
        set.Parts[index] = part;
        if (++set.Got < count) return null;

        _chunks.Remove(key);
        // Parts are joined in index order, whatever order they arrived in. The total length was
        // already summed in Bytes.
        var whole = new byte[set.Bytes];
        int pos = 0;
        foreach (var p in set.Parts) { Buffer.BlockCopy(p, 0, whole, pos, p.Length); pos += p.Length; }
        return whole;
    }

    private static void ExpireAssemblies()
    {
        double now = Ticks.Now;
        // The scan runs at most once per unit of Ticks.Now. Assemblies left untouched for more
        // than 60 are removed.
        if (_chunks.Count == 0 || now - _lastExpire < 1.0) return;
        _lastExpire = now;
        List<(ushort, uint)>? stale = null;
        foreach (var kvp in _chunks)
            if (now - kvp.Value.Touched > 60) (stale ??= new()).Add(kvp.Key);
        if (stale != null) foreach (var k in stale) _chunks.Remove(k);
    }

    /// <summary>Drop every byte from a peer that left, so a rejoining client
    /// cannot resume another machine's transfers or spend its predecessor's
    /// rate budget.</summary>
    private static void DropSender(ushort id)
    {
        List<(ushort, uint)>? gone = null;
        foreach (var kvp in _chunks)
            if (kvp.Key.sender == id) (gone ??= new()).Add(kvp.Key);
        if (gone != null) foreach (var k in gone) _chunks.Remove(k);

        List<(ushort, ModContext)>? rates = null;
        foreach (var kvp in _inRates)
            if (kvp.Key.peer == id) (rates ??= new()).Add(kvp.Key);
        if (rates != null) foreach (var k in rates) _inRates.Remove(k);
    }

    // ---- provider behaviour ----

    /// <summary>Asks the provider to open its scope for applying a remote change, if it has one.</summary>
    internal static IDisposable? BeginApplyRemote(ushort sender)
    {
        var p = _provider;
        if (p == null || !_sessionUp) return null;
        // The result is null when there is no session or the provider throws, so callers must cope
        // with having no scope.
        try { return p.BeginApplyRemote(sender); }
        catch { return null; }
    }

    private static string? ResolveName(ushort id)
    {
        // The handshake name takes priority over the loopback label and the provider's name.
        var name = Handshake.NameOf(id);
        if (!string.IsNullOrEmpty(name)) return name;
        if (_loopback && id == LoopbackPeer) return "Loopback player 2";

        var p = _provider;
        if (p == null || !_sessionUp) return null;
        try { return p.GetPlayerName(id); }
        catch { return null; }
    }

    private static Human? ResolveAvatar(ushort id)
    {
        var p = _provider;
        if (p == null || !_sessionUp) return null;

        // Off the main thread the per-frame cache is not used.
        if (!MainThreadQueue.IsMain) return FetchAvatar(p, id);

        int frame = KitRunner.Frame;
        // The cache holds one lookup per id per KitRunner frame. A stale entry is simply
        // overwritten by a new fetch.
        if (_avatars.TryGetValue(id, out var cached) && cached.frame == frame) return cached.human;

        var human = FetchAvatar(p, id);
        _avatars[id] = (frame, human);
        return human;
    }

    private static Human? FetchAvatar(INetProvider p, ushort id)
    {
        object? o;
        try { o = p.GetPlayerAvatar(id); }
        catch { return null; }
        if (o == null) return null;
        // The provider may return a Human, a GameObject that carries one, or another interop
        // object that can be cast to one. Anything else gives null.
        if (o is Human h) return h;
        try
        {
            if (o is GameObject go) return go.GetComponent<Human>();
            if (o is Il2CppObjectBase b) return b.TryCast<Human>();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Main-thread cache of avatars, keyed by player id. It is cleared when the session ends and
    /// when the world unloads.
    /// </summary>
    private static readonly Dictionary<ushort, (int frame, Human? human)> _avatars = new();
}
