// Stand-in for the outside co-op transport mod: its provider (INetProvider, ICoopSession, ICoopWorld, ICoopPlayers) over TCP.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx.Logging;
using SodApi.Net.Abstractions;

namespace Coop
{
    /// <summary>
    /// A star: the host is player 1 and listens; each client gets the lowest free id from 2 up and reaches the
    /// other clients through the host, which stamps the real sender on what it relays. TCP keeps every frame in
    /// order, which satisfies each Delivery mode. What arrives is queued and raised from Poll.
    /// </summary>
    public sealed class TcpCoopProvider : INetProvider, ICoopSession, ICoopWorld, ICoopPlayers
    {
        private const byte SpawnOp = 0, DestroyOp = 1, JobOp = 2, TimeOp = 3;

        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("CoopTransport");

        private readonly ConcurrentQueue<Action> _inbox = new ConcurrentQueue<Action>();
        private readonly List<ushort> _players = new List<ushort>();
        private readonly HashSet<ushort> _ready = new HashSet<ushort>();
        // Host: one link per client, keyed by its id. Client: the host's link under 1.
        private readonly Dictionary<ushort, Link> _links = new Dictionary<ushort, Link>();
        private readonly Dictionary<string, string> _rules = new Dictionary<string, string>();
        private readonly Dictionary<ushort, int> _groups = new Dictionary<ushort, int>();
        private readonly Dictionary<ushort, Look> _looks = new Dictionary<ushort, Look>();
        // The other players' bodies in this world, by player id.
        private readonly Dictionary<ushort, Human> _avatars = new Dictionary<ushort, Human>();
        private UnityEngine.Vector3 _lastPose;
        private long _nextPose, _fullPose;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private TcpListener _listener;
        private string[] _hostMods;
        private string _roomTag;
        private volatile bool _closed;
        private long _nextPing;
        private int _applyDepth;
        private ushort _applySender;

        private sealed class Look
        {
            public bool TagVisible = true, MarkerVisible = true, AvatarVisible = true;
            public string TagText;
            public uint TagRgba, MarkerRgba;
        }

        public int ContractVersion => 1;
        public string Name => "TcpDevelopment";
        public NetRole Role { get; private set; }
        public ushort LocalPlayerId { get; private set; }
        public bool IsConnected { get; private set; }
        public bool IsWorldLive { get; private set; }
        public IReadOnlyList<ushort> Players => _players;

        public event FrameHandler FrameReceived;
        public event Action<NetRole> SessionStarted;
        public event Action SessionEnded;
        public event Action<ushort> PlayerJoined;
        public event Action<ushort> PlayerWorldReady;
        public event Action<ushort> PlayerLeft;
        public event Action<string> RuleChanged;
        public event Action EnabledModsChanged;
        public event Action<ushort, string, bool, int> CaseJudged;
        public event Action BoardGroupsChanged;

        // ---- start / frame / stop ----

        internal void StartHost(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Role = NetRole.Host;
            LocalPlayerId = 1;
            IsConnected = true;
            _players.Add(1);
            Log.LogInfo($"Hosting a co-op session on 127.0.0.1:{port} as player 1.");
            _inbox.Enqueue(() => SessionStarted?.Invoke(NetRole.Host));
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var link = new Link(_listener.AcceptTcpClient());
                        _inbox.Enqueue(() => Accepted(link));
                        link.Read(Received, Lost);
                    }
                }
                catch { }   // the listener was stopped
            }) { IsBackground = true, Name = "coop-accept" }.Start();
        }

        internal void StartJoin(int port)
        {
            Log.LogInfo($"Joining the co-op session on 127.0.0.1:{port}...");
            new Thread(() =>
            {
                // The host may not be listening yet: try again every half second until it is, or until Close.
                while (!_closed)
                {
                    var tcp = new TcpClient();
                    try { tcp.Connect(IPAddress.Loopback, port); }
                    catch (SocketException) { tcp.Dispose(); Thread.Sleep(500); continue; }
                    var link = new Link(tcp) { Id = 1 };
                    _inbox.Enqueue(() => { if (_closed) link.Close(); else _links[1] = link; });
                    link.Read(Received, Lost);
                    return;
                }
            }) { IsBackground = true, Name = "coop-connect" }.Start();
        }

        /// <summary>Once per frame on the game's thread: raises what arrived, and pings the linked peers each second.</summary>
        public void Poll()
        {
            WatchCases();
            while (_inbox.TryDequeue(out var a))
            {
                try { a(); }
                catch (Exception e) { Log.LogError(e); }
            }
            if (IsConnected) SendPose();
            if (!IsConnected || _clock.ElapsedMilliseconds < _nextPing) return;
            _nextPing = _clock.ElapsedMilliseconds + 1000;
            var ping = Frame(Op.Ping, w => w.Write(_clock.ElapsedMilliseconds));
            foreach (var l in _links.Values) l.Write(ping);
        }

        private readonly HashSet<Case> _processing = new HashSet<Case>();

        /// <summary>On the host: a case the game was processing that it has closed is judged, right when solved, with the
        /// rewards of its questions.</summary>
        private void WatchCases()
        {
            var gp = GameplayController.Instance;
            if (Role != NetRole.Host || gp == null) return;
            foreach (var kv in gp.caseProcessing) _processing.Add(kv.Key);
            foreach (var c in new List<Case>(_processing))
            {
                if (gp.caseProcessing.ContainsKey(c)) continue;
                _processing.Remove(c);
                if (c.caseStatus != Case.CaseStatus.closed) continue;
                int reward = 0;
                if (c.isSolved) foreach (var q in c.resolveQuestions) reward += q.reward;
                CaseJudged?.Invoke(LocalPlayerId, c.caseType.ToString().ToLowerInvariant() + ":" + c.id, c.isSolved, reward);
            }
        }

        /// <summary>The game's world was loaded (true) or unloaded; the peers hear of a loaded world.</summary>
        public void SetWorldLive(bool live)
        {
            if (live == IsWorldLive) return;
            IsWorldLive = live;
            if (live) _ready.Add(LocalPlayerId); else _ready.Remove(LocalPlayerId);
            if (live && IsConnected) Broadcast(Frame(Op.WorldReady, w => w.Write(LocalPlayerId)), 0);
        }

        public void Close()
        {
            if (_closed) return;
            _closed = true;
            try { _listener?.Stop(); } catch { }
            foreach (var l in _links.Values) l.Close();
            _links.Clear();
            EndSession();
            NetProviders.Unregister(this);
        }

        private void EndSession()
        {
            bool was = IsConnected;
            Role = NetRole.Offline;
            LocalPlayerId = 0;
            IsConnected = false;
            _players.Clear(); _ready.Clear(); _rules.Clear(); _groups.Clear(); _looks.Clear();
            foreach (var body in _avatars.Values) if (body != null) UnityEngine.Object.Destroy(body.gameObject);
            _avatars.Clear();
            _hostMods = null;
            if (was) SessionEnded?.Invoke();
        }

        // ---- links ----

        private void Received(Link link, byte[] body) => _inbox.Enqueue(() => Handle(link, body));

        private void Lost(Link link) => _inbox.Enqueue(() => Dropped(link));

        private void Accepted(Link link)
        {
            if (_closed) { link.Close(); return; }
            ushort id = 2;
            while (_links.ContainsKey(id)) id++;
            link.Id = id;
            _links[id] = link;
            _players.Add(id);
            var mods = EnabledMods;
            link.Write(Frame(Op.Welcome, w =>
            {
                w.Write(id);
                w.Write(_players.Count); foreach (var p in _players) w.Write(p);
                w.Write(_ready.Count); foreach (var p in _ready) w.Write(p);
                w.Write(_rules.Count); foreach (var kv in _rules) { w.Write(kv.Key); w.Write(kv.Value); }
                w.Write(mods.Count); foreach (var m in mods) w.Write(m);
                w.Write(_groups.Count); foreach (var kv in _groups) { w.Write(kv.Key); w.Write(kv.Value); }
            }));
            Broadcast(Frame(Op.Joined, w => w.Write(id)), id);
            Log.LogInfo($"Player {id} joined the co-op session.");
            PlayerJoined?.Invoke(id);
        }

        private void Dropped(Link link)
        {
            link.Close();
            if (_closed || !_links.TryGetValue(link.Id, out var known) || known != link) return;
            _links.Remove(link.Id);
            if (Role != NetRole.Host)
            {
                Log.LogInfo("The link to the host closed; the co-op session ended.");
                EndSession();
                return;
            }
            Broadcast(Frame(Op.Left, w => w.Write(link.Id)), 0);
            Gone(link.Id);
        }

        private void Gone(ushort id)
        {
            _players.Remove(id); _ready.Remove(id); _groups.Remove(id); _looks.Remove(id);
            if (_avatars.TryGetValue(id, out var body) && body != null) UnityEngine.Object.Destroy(body.gameObject);
            _avatars.Remove(id);
            Log.LogInfo($"Player {id} left the co-op session.");
            PlayerLeft?.Invoke(id);
        }

        private void Handle(Link from, byte[] b)
        {
            if (_closed) return;
            bool host = Role == NetRole.Host;
            var r = new BinaryReader(new MemoryStream(b, 1, b.Length - 1));
            switch ((Op)b[0])
            {
                case Op.Data when host:
                    // Data: op, target, player (u16), delivery, flags, sender (u16), payload. The host stamps the
                    // link's id as sender, routes by target, and keeps what is addressed to it.
                    BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(6), from.Id);
                    var to = (Target)b[1];
                    ushort player = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(2));
                    if (to == Target.Player && player != 1 && _links.TryGetValue(player, out var peer)) peer.Write(b);
                    if (to == Target.Others || to == Target.All) Broadcast(b, from.Id);
                    if (to != Target.Player || player == 1) Deliver(b);
                    break;
                case Op.Data:
                    Deliver(b);
                    break;
                case Op.Welcome when !host:
                    LocalPlayerId = r.ReadUInt16();
                    for (int n = r.ReadInt32(); n > 0; n--) _players.Add(r.ReadUInt16());
                    var ready = new List<ushort>();
                    for (int n = r.ReadInt32(); n > 0; n--) ready.Add(r.ReadUInt16());
                    for (int n = r.ReadInt32(); n > 0; n--) _rules[r.ReadString()] = r.ReadString();
                    _hostMods = new string[r.ReadInt32()];
                    for (int i = 0; i < _hostMods.Length; i++) _hostMods[i] = r.ReadString();
                    for (int n = r.ReadInt32(); n > 0; n--) _groups[r.ReadUInt16()] = r.ReadInt32();
                    Role = NetRole.Client;
                    IsConnected = true;
                    Log.LogInfo($"Joined the co-op session as player {LocalPlayerId}.");
                    SessionStarted?.Invoke(NetRole.Client);
                    foreach (var p in _players.ToArray()) if (p != LocalPlayerId) PlayerJoined?.Invoke(p);
                    foreach (var p in ready) { _ready.Add(p); PlayerWorldReady?.Invoke(p); }
                    foreach (var k in new List<string>(_rules.Keys)) RuleChanged?.Invoke(k);
                    EnabledModsChanged?.Invoke();
                    if (_groups.Count > 0) BoardGroupsChanged?.Invoke();
                    if (IsWorldLive) { _ready.Add(LocalPlayerId); from.Write(Frame(Op.WorldReady, w => w.Write(LocalPlayerId))); }
                    break;
                case Op.Joined when !host:
                    ushort joined = r.ReadUInt16();
                    if (!_players.Contains(joined)) _players.Add(joined);
                    PlayerJoined?.Invoke(joined);
                    break;
                case Op.Left when !host:
                    Gone(r.ReadUInt16());
                    break;
                case Op.WorldReady:
                    ushort live = host ? from.Id : r.ReadUInt16();
                    if (host) Broadcast(Frame(Op.WorldReady, w => w.Write(live)), live);
                    _ready.Add(live);
                    PlayerWorldReady?.Invoke(live);
                    break;
                case Op.Rule when !host:
                    string key = r.ReadString();
                    if (r.ReadBoolean()) _rules[key] = r.ReadString(); else _rules.Remove(key);
                    RuleChanged?.Invoke(key);
                    break;
                case Op.Group when !host:
                    _groups[r.ReadUInt16()] = r.ReadInt32();
                    BoardGroupsChanged?.Invoke();
                    break;
                case Op.Chat:
                    // Chat: op, sender (u16), addressee (u16), text. The host stamps the sender and passes on what
                    // is not for it.
                    if (host) BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(1), from.Id);
                    ushort sender = r.ReadUInt16(), addressee = r.ReadUInt16();
                    if (host && addressee != 1) { if (_links.TryGetValue(addressee, out var next)) next.Write(b); }
                    else Log.LogMessage($"{GetPlayerName(sender) ?? "Player " + sender}: {r.ReadString()}");
                    break;
                case Op.Kick when !host:
                    Log.LogWarning("The host removed you from the co-op session: " + r.ReadString());
                    break;
                case Op.Ping:
                    long stamp = r.ReadInt64();
                    from.Write(Frame(Op.Pong, w => w.Write(stamp)));
                    break;
                case Op.Pong:
                    from.Rtt = (int)(_clock.ElapsedMilliseconds - r.ReadInt64());
                    break;
                case Op.World when !host:
                    byte op = r.ReadByte();
                    int id = r.ReadInt32();
                    float time = r.ReadSingle();
                    if (op == TimeOp)
                    {
                        Log.LogInfo($"The host pushed game time {time}.");
                        if (SessionData.Instance != null) using (BeginApplyRemote(1)) SessionData.Instance.SetGameTime(time);
                    }
                    else Log.LogInfo($"The host {(op == SpawnOp ? "spawned interactable" : op == DestroyOp ? "removed interactable" : "resynced side job")} {id}.");
                    break;
                case Op.Pose:
                    // Pose: op, player (u16), position. The host stamps the sender and passes it on.
                    if (host) { BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(1), from.Id); Broadcast(b, from.Id); }
                    ushort mover = r.ReadUInt16();
                    if (host) mover = from.Id;
                    Move(mover, new UnityEngine.Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                    break;
            }
        }

        private void Deliver(byte[] b)
        {
            var info = new FrameInfo(BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(6)), (Delivery)b[4]);
            FrameReceived?.Invoke(in info, b.AsSpan(8));
        }

        private void Broadcast(byte[] body, ushort except)
        {
            foreach (var l in _links.Values)
                if (l.Id != except) l.Write(body);
        }

        private static byte[] Frame(Op op, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) { w.Write((byte)op); body(w); }
            return ms.ToArray();
        }

        // ---- INetProvider ----

        public string GetPlayerName(ushort player) => _players.Contains(player) ? "Player " + player : null;

        // The body this side gave the player (Move); the local player's is the game's own.
        public object GetPlayerAvatar(ushort player) => _avatars.TryGetValue(player, out var body) && body != null ? body : null;

        public bool Send(ReadOnlySpan<byte> payload, Target to, ushort player, Delivery delivery, FrameFlags flags)
        {
            if (!IsConnected || (to == Target.Player && !_players.Contains(player))) return false;
            var b = new byte[8 + payload.Length];
            b[0] = (byte)Op.Data;
            b[1] = (byte)to;
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(2), player);
            b[4] = (byte)delivery;
            b[5] = (byte)flags;
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(6), LocalPlayerId);
            payload.CopyTo(b.AsSpan(8));

            bool self = to == Target.All || (to == Target.Player ? player == LocalPlayerId : to == Target.Host && Role == NetRole.Host);
            if (self) _inbox.Enqueue(() => Deliver(b));
            if (to == Target.Player && player == LocalPlayerId) return true;
            // A client reaches everyone through the host, which routes by the frame's target.
            if (Role == NetRole.Client) return _links.TryGetValue(1, out var hostLink) && hostLink.Write(b);
            if (to == Target.Player) return _links.TryGetValue(player, out var link) && link.Write(b);
            if (to != Target.Host) Broadcast(b, 0);
            return true;
        }

        public bool IsApplyingRemote => _applyDepth > 0;
        public ushort ApplyingSender => _applyDepth > 0 ? _applySender : (ushort)0;

        public IDisposable BeginApplyRemote(ushort sender)
        {
            var scope = new ApplyScope(this, _applySender);
            _applyDepth++;
            _applySender = sender;
            return scope;
        }

        private sealed class ApplyScope : IDisposable
        {
            private TcpCoopProvider _owner;
            private readonly ushort _previous;

            public ApplyScope(TcpCoopProvider owner, ushort previous) { _owner = owner; _previous = previous; }

            public void Dispose()
            {
                if (_owner == null) return;
                _owner._applyDepth--;
                _owner._applySender = _previous;
                _owner = null;
            }
        }

        // ---- ICoopSession: the host holds the rules and the mod selection, clients get copies ----

        public bool SetRule(string key, string value)
        {
            if (Role != NetRole.Host || key == null) return false;
            if (value == null) _rules.Remove(key); else _rules[key] = value;
            Broadcast(Frame(Op.Rule, w => { w.Write(key); w.Write(value != null); if (value != null) w.Write(value); }), 0);
            _inbox.Enqueue(() => RuleChanged?.Invoke(key));
            return true;
        }

        public string GetRule(string key) => key != null && _rules.TryGetValue(key, out var v) ? v : null;

        /// <summary>Host: the mods of its catalog. Client: the host's list from the welcome; null before it.</summary>
        public IReadOnlyCollection<string> EnabledMods
        {
            get
            {
                if (Role != NetRole.Host) return _hostMods;
                var ids = new List<string>();
                foreach (var m in ModCatalog.Installed()) ids.Add(m.Id);
                return ids;
            }
        }

        // ---- ICoopWorld: the host sends each change with its id ----

        public bool ReplicateSpawn(object interactable) => interactable is Interactable i && World(SpawnOp, i.id, 0);
        public bool ReplicateDestroy(int interactableId) => World(DestroyOp, interactableId, 0);
        public bool ResyncSideJob(int jobId) => World(JobOp, jobId, 0);
        public bool PushTime() => SessionData.Instance != null && World(TimeOp, 0, SessionData.Instance.gameTime);

        // Every machine loads the same stand-in city, so an object has the same id on both sides.
        public int LocalIdOf(int hostId) => hostId;
        public int HostIdOf(int localId) => localId;

        private bool World(byte op, int id, float time)
        {
            if (Role != NetRole.Host) return false;
            Broadcast(Frame(Op.World, w => { w.Write(op); w.Write(id); w.Write(time); }), 0);
            return true;
        }

        // ---- ICoopPlayers: looks are held per player; board groups are the host's and replicated ----

        private Look LookOf(ushort player)
        {
            if (!_players.Contains(player)) return null;
            if (!_looks.TryGetValue(player, out var look)) _looks[player] = look = new Look();
            return look;
        }

        public bool SetNameTagVisible(ushort player, bool visible) { if (LookOf(player) is not { } l) return false; l.TagVisible = visible; return true; }
        public bool SetNameTagText(ushort player, string text, uint rgba) { if (LookOf(player) is not { } l) return false; l.TagText = text; l.TagRgba = rgba; return true; }
        public bool SetMapMarkerVisible(ushort player, bool visible) { if (LookOf(player) is not { } l) return false; l.MarkerVisible = visible; return true; }
        public bool SetMapMarkerColor(ushort player, uint rgba) { if (LookOf(player) is not { } l) return false; l.MarkerRgba = rgba; return true; }
        public bool SetAvatarVisible(ushort player, bool visible) { if (LookOf(player) is not { } l) return false; l.AvatarVisible = visible; return true; }

        public bool SendMessage(string text, ushort toPlayer)
        {
            if (!IsConnected || text == null) return false;
            var f = Frame(Op.Chat, w => { w.Write(LocalPlayerId); w.Write(toPlayer); w.Write(text); });
            return _links.TryGetValue(Role == NetRole.Host ? toPlayer : (ushort)1, out var l) && l.Write(f);
        }

        public bool Kick(ushort player, string reason)
        {
            if (Role != NetRole.Host || !_links.TryGetValue(player, out var l)) return false;
            l.Write(Frame(Op.Kick, w => w.Write(reason ?? "")));
            // Shut the sending side only: the player reads the reason, closes, and leaves on a later Poll.
            try { l.Tcp.Client.Shutdown(SocketShutdown.Send); } catch { }
            return true;
        }

        public int GetPing(ushort player) => player == LocalPlayerId ? 0 : _links.TryGetValue(player, out var l) ? l.Rtt : -1;

        public bool SetRoomTag(string text)
        {
            _roomTag = text;
            return IsConnected;
        }

        public bool SetBoardGroup(ushort player, int group)
        {
            if (Role != NetRole.Host || !_players.Contains(player)) return false;
            _groups[player] = group;
            Broadcast(Frame(Op.Group, w => { w.Write(player); w.Write(group); }), 0);
            _inbox.Enqueue(() => BoardGroupsChanged?.Invoke());
            return true;
        }

        public int GetBoardGroup(ushort player) => _groups.TryGetValue(player, out var g) ? g : 0;

        // ---- avatars: each player has a body in the others' worlds, a human with id 200000 + the player's number ----

        /// <summary>Tells the others where the local player is: at most ten times a second while moving, else once a second.</summary>
        private void SendPose()
        {
            long now = _clock.ElapsedMilliseconds;
            var p = Player.Instance;
            if (!IsWorldLive || p == null || now < _nextPose) return;
            var at = p.transform.position;
            if (at == _lastPose && now < _fullPose) return;
            _nextPose = now + 100;
            _fullPose = now + 1000;
            _lastPose = at;
            var f = Frame(Op.Pose, w => { w.Write(LocalPlayerId); w.Write(at.x); w.Write(at.y); w.Write(at.z); });
            foreach (var l in _links.Values) l.Write(f);
        }

        /// <summary>Puts the player's body where they are, making it the first time.</summary>
        private void Move(ushort player, UnityEngine.Vector3 at)
        {
            if (player == LocalPlayerId || !_players.Contains(player) || CityData.Instance == null) return;
            if (!_avatars.TryGetValue(player, out var body) || body == null)
            {
                body = new UnityEngine.GameObject("Player " + player).AddComponent<Human>();
                body.humanID = 200000 + player;
                body.firstName = "Player"; body.surName = player.ToString(); body.citizenName = "Player " + player;
                var made = body.gameObject.AddComponent<InteractableController>();
                made.interactable = new Interactable { name = body.citizenName, isActor = body, controller = made };
                _avatars[player] = body;
                Log.LogInfo($"Player {player} has a body in this world.");
            }
            var handle = body.gameObject.GetComponent<InteractableController>().interactable;
            if (PathFinder.Instance != null && PathFinder.Instance.nodeMap.TryGetValue(CityData.Instance.RealPosToNode(at), out var node)) { body.Teleport(node); handle.node = node; }
            body.transform.position = at;
            handle.wPos = at;
        }
    }
}
