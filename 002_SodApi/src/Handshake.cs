using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx.Configuration;
using SodApi.Net.Abstractions;
namespace SodApi;

/// <summary>
/// The mod-version handshake: every participant ships the same <see cref="ManifestDto"/> as the
/// first thing it sends when a session loads, and SOD API evaluates the manifests against each
/// other's loaded mods — disabling mods that require a matching copy on a peer that lacks
/// one, and surfacing a notice either way.
///
/// What crosses the isolation seam is what the host actually inspects, descriptively: the
/// mod ids, versions and policies plus SOD API's own versions. A mod can never speak for another
/// mod or for SOD API — only the manifest SOD API built on its behalf is sent. The manifest is
/// kept verbatim per peer so the host can forward it: one message per player state string means a
/// late joiner learns everyone's versions regardless of delivery order.
///
/// Handshake messages for a mod that isn't loaded locally are not delivered to that mod, but
/// they still feed this state. Version strings are not trusted for safety — the wire schema hash
/// and the host's own checks are: a peer that sends a mangled manifest can at worst claim a mod
/// it then can't exchange data for.
/// </summary>
internal static class Handshake {
    /// <summary>
    /// A peer still Waiting this many seconds after it was first tracked is marked NoSodApi by
    /// Tick.
    /// </summary>
    private const double ManifestTimeout = 20;  // seconds before a silent peer is declared non-SOD
    private const double ResendInterval = 1;    // coalesce local changes
    private const int MaxMods = 512;            // a manifest claiming more is dropped
    /// <summary>
    /// Checked before any parsing, and also used as the rate bucket's minimum, so one full-size
    /// manifest always fits.
    /// </summary>
    private const int MaxManifestBytes = 256 * 1024;
    private const int MaxLogged = 2048;         // bound the log on a hostile corpus of manifests
    private const byte ManifestMessage = 1;     // handshake frame types
    private const byte ReadyMessage = 2;

    /// <summary>
    /// Raw is the exact payload received, kept so the host can forward it unchanged. Since is when
    /// tracking began and starts the manifest timeout.
    /// </summary>
    private sealed class Peer {
        public ushort Id;
        public double Since;
        public NetPeerStatus Status;
        public ManifestDto Manifest;
        public byte[] Raw;
        public NetPeerInfo Info;
        public RateBucket ManifestRate;
    }

    private static readonly Dictionary<ushort, Peer> _peers = new();
    /// <summary>
    /// Keyed by mod id, ignoring case. Entries are added by Evaluate but only removed when a
    /// session starts or ends, so a mod disabled for a missing or mismatched copy stays off for the
    /// whole session.
    /// </summary>
    private static readonly Dictionary<string, string> _disabled = new(StringComparer.OrdinalIgnoreCase);
    // Mods parked because a peer is running a different copy (versions agree, network contract does
    // not). Kept per pass so the disable/re-enable works on the *typed* mismatch rather than on
    // whatever reason string Mods/Disabled happens to render.
    private static Dictionary<string, string> _schemaOff = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each notice string is logged at most once per session, up to MaxLogged entries; after that
    /// nothing new is logged.
    /// </summary>
    private static readonly HashSet<string> _logged = new(StringComparer.Ordinal);
    private static bool _dirty;
    private static double _lastSent;
    private static string _playerKey;
    private static ConfigEntry<string> _nameCfg;

    /// <summary>
    /// If the config bind throws, _nameCfg stays null and DisplayName reads as empty.
    /// </summary>
    internal static void Init() {
        try {
            _nameCfg = Kit.Plugin?.Config.Bind("Network", "PlayerName", "",
                "Your name as other co-op players see it in SOD API mods (empty = \"Player N\").");
        } catch { }
        ModRegistry.Registered += _ => MarkDirty();
    }

    internal static IReadOnlyList<string> Mismatches => _mismatches;
    private static List<string> _mismatches = new();

    internal static string DisplayName {
        get { try { return (_nameCfg?.Value ?? "").Trim(); } catch { return ""; } }
    }

    /// <summary>
    /// A random id this game install presents to other mods. It is stored in the Kit data folder,
    /// never in a SaveFile: SaveFile.Load JsonUtility-deserializes every *.txt in saves/, and an
    /// extra field some other mod added to it would be silently lost the next time the game
    /// rewrites the save.
    /// </summary>
    internal static string PlayerKey {
        get {
            // Cached for the process lifetime, so the key file is read at most once.
            if (_playerKey != null) return _playerKey;
            try {
                string dir = Path.Combine(Kit.DataDir ?? "", "net");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "player.key");
                if (File.Exists(file)) {
                    string existing = File.ReadAllText(file).Trim();
                    // A stored key is reused only when it is 16 to 64 characters after trimming;
                    // otherwise a new one overwrites it.
                    if (existing.Length is >= 16 and <= 64) return _playerKey = existing;
                }
                // The "N" format gives 32 hex digits with no dashes, which fits the 16–64 check on
                // the next read.
                string fresh = Guid.NewGuid().ToString("N");
                File.WriteAllText(file, fresh);
                return _playerKey = fresh;
            } catch {
                // If the folder or file can't be used, the key still stays fixed for this run but
                // will differ on the next launch.
                return _playerKey = Guid.NewGuid().ToString("N");
            }
        }
    }

    /// <summary>A registered mod was added — re-evaluate (versions are declared in code).</summary>
    internal static void MarkDirty() => _dirty = true;

    /// <summary>Re-evaluate immediately (called from <see cref="NetService.SyncMods"/> on every pass).</summary>
    internal static void Reevaluate() { if (NetService.InSession) Evaluate(); }

    /// <summary>
    /// The Count checks avoid hashing the id when neither map holds anything.
    /// </summary>
    internal static bool IsDisabled(ModContext mod)
        => mod != null && ((_disabled.Count > 0 && _disabled.ContainsKey(mod.Id))
                           || (_schemaOff.Count > 0 && _schemaOff.ContainsKey(mod.Id)));

    internal static string DisabledReason(ModContext mod)
        => mod == null ? null
           : _disabled.TryGetValue(mod.Id, out string r) ? r
           : _schemaOff.TryGetValue(mod.Id, out r) ? r
           : null;

    /// <summary>Does <paramref name="peer"/> run <paramref name="mod"/>?<br/>
    /// <c>null</c> means "don't know yet" — the manifest won't say. A participant that SENT the
    /// manifest has the mod by definition (SOD API probed it), even when its info doesn't list it
    /// (e.g. a net-capable mod that never declared its version, so it isn't in the wire set).</summary>
    internal static bool? PeerHasMod(ushort peer, ModContext mod) {
        // The order of checks matters: local first, then unknown or Waiting (null), then NoSodApi
        // (false), then the manifest's mod list.
        if (mod == null) return false;
        if (peer == SessionState.LocalId) return true;
        if (!_peers.TryGetValue(peer, out Peer p) || p.Status == NetPeerStatus.Waiting) return null;
        if (p.Status == NetPeerStatus.NoSodApi) return false;
        return mod.IsSodApi || p.Info.HasMod(mod.Id);
    }

    /// <summary>May an outgoing mod message for a ClientSide mod reach <paramref name="peer"/>?<br/>
    /// Only a peer known to lack the mod is excluded; a peer whose manifest has not arrived yet
    /// still receives it.</summary>
    internal static bool PeerMayReceive(ushort peer, ModContext mod)
        => PeerHasMod(peer, mod) != false;   // false = known to lack the mod: don't send

    // ---- session lifecycle ----

    internal static void SessionStarted() {
        // The client speaks first to the host; the host greets each peer from PeerJoined instead.
        _peers.Clear(); _disabled.Clear(); _schemaOff = new(StringComparer.OrdinalIgnoreCase);
        _mismatches = new List<string>(); _logged.Clear(); _dirty = false;
        if (SessionState.Role == SessionRole.Client) SendManifest(NetService.HostId);
    }

    internal static void SessionEnded() {
        _peers.Clear(); _disabled.Clear(); _schemaOff = new(StringComparer.OrdinalIgnoreCase);
        _mismatches = new List<string>(); _dirty = false;
    }

    /// <summary>Solo/loopback: the loopback peer (2) is a SOD API client acting SOD API.</summary>
    internal static void LoopbackStarted(ushort peer) {
        // Resets all state, then accepts the locally built manifest directly for the loopback
        // peer, with no frame sent.
        SessionStarted();
        byte[] manifest = BuildManifest();
        var p = new Peer { Id = peer, Since = Ticks.Now };
        _peers[peer] = p;
        Accept(p, manifest);
    }

    internal static void PeerJoined(ushort id) {
        // Keeps an existing entry, because a manifest can arrive and create the peer before the
        // join notice does.
        if (!_peers.ContainsKey(id)) _peers[id] = new Peer { Id = id, Since = Ticks.Now,
            Status = NetPeerStatus.Waiting, Info = NewInfo(id) };
        if (SessionState.Role == SessionRole.Host) SendManifest(id);   // greet the newcomer (no timing)
    }

    /// <summary>
    /// Re-evaluates so notices about the leaver disappear; mods already in _disabled stay disabled.
    /// </summary>
    internal static void PeerLeft(ushort id) { _peers.Remove(id); Evaluate(); }

    // ---- Runtime hook ----

    internal static void Tick() {
        if (!NetService.InSession) return;
        double now = Ticks.Now;

        bool changed = false;
        // Changing Status on the Peer objects while iterating is fine, because the dictionary
        // itself is not modified.
        foreach (var p in _peers.Values) {
            if (p.Status != NetPeerStatus.Waiting) continue;
            if (now - p.Since < ManifestTimeout) continue;
            p.Status = NetPeerStatus.NoSodApi;
            p.Info.Status = NetPeerStatus.NoSodApi;
            changed = true;
            Kit.Log?.LogInfo(
                $"[Net] {SessionState.NameOf(p.Id)} sent no SOD API handshake; SOD API mods will not talk to them.");
            // Without the host's manifest the client cannot trust the roster / leader / session
            // identity it was sent; everything waits until the host is recognised.
            if (p.Id == 1) NetService.MarkSynced();   // the host is definitively not SOD API: proceed without
        }
        if (changed) Evaluate();

        if (!_dirty || now - _lastSent < ResendInterval) return;          // coalesce
        _dirty = false;
        // In loopback the fresh manifest is fed straight into Accept, which already runs Evaluate,
        // so the method returns here.
        if (NetService.IsLoopback) {
            _lastSent = now;
            if (_peers.TryGetValue(NetService.ClientId, out Peer lp)) Accept(lp, BuildManifest());
            return;
        }
        if (SessionState.Role == SessionRole.Client) SendManifest(NetService.HostId);
        else foreach (ushort id in NetService.Roster) SendManifest(id);
        Evaluate();
    }

    // ---- outgoing ----

    private static void SendManifest(ushort to) {
        // Stamped before building, so a build that fails still waits a full interval before the
        // next try.
        _lastSent = Ticks.Now;
        byte[] raw = BuildManifest();
        if (raw == null) return;
        SendManifestFrame(raw, to, SessionState.LocalId);
    }

    /// <summary>
    /// A manifest frame, unencrypted: it is not Mod-addressed, so NetService.SendFrame never
    /// encrypts it — declared openly in net.md so a host's decryption failure is explainable.
    /// Unreliable: a lost manifest is recovered on the next re-evaluation or join, and the
    /// host→client direction must not wait behind a game save's reliable queue.
    /// </summary>
    private static void SendManifestFrame(byte[] raw, ushort to, ushort origin) {
        // A client's frame is addressed to the host with a zero target id; the host addresses each
        // peer directly. Origin names whose manifest it is, which lets the host forward other
        // players' manifests.
        bool hostIsClient = SessionState.Role == SessionRole.Client;
        byte[] frame = FrameHeader.Build(FrameKind.Manifest, 0, 1,
            hostIsClient ? Target.Host : Target.Player,
            Delivery.Unreliable, origin, hostIsClient ? (ushort)0 : to, raw);
        NetService.SendFrame(Kit.Self, frame, to, Delivery.Unreliable, true);
    }

    internal static byte[] BuildManifest() {
        try {
            var mods = new List<ModDto>();
            foreach (var m in ModRegistry.All) {
                // SOD API itself is described by Kit and Api, not as a mod entry; the Unknown
                // placeholder is never sent.
                if (m.IsSodApi || m == ModRegistry.Unknown) continue;
                bool net = m.TryGetFacet<ModNet>(out var n) && n.HasEndpoints;
                mods.Add(new ModDto {
                    Id = m.Id,
                    Ver = m.Version,
                    Pol = (byte)m.Coop,
                    Schema = net ? n.SchemaHash : 0,
                    Net = net,
                });
            }
            var dto = new ManifestDto {
                Kit = Kit.Version,
                Api = Kit.ApiVersion,
                Key = PlayerKey,
                Name = DisplayName,
                Mods = mods,
            };
            return JsonSerializer.SerializeToUtf8Bytes(dto, NetJson.Options);
        } catch (Exception e) {
            Kit.Log?.LogError($"[Net] could not build the mod manifest: {Guard.Unwrap(e).Message}");
            // A null result makes SendManifest skip the send; _dirty has already been cleared by
            // then.
            return null;
        }
    }

    // ---- incoming ----

    internal static void OnFrame(in NetReceived r, ushort sender) {
        switch (r.Header.Type) {
            case ManifestMessage: OnManifest(in r, sender); break;
            case ReadyMessage:
                // The host's word that a late joiner's load is complete. Trusted from the host
                // only: clients have nothing to wait on each other for, and accepting it from anyone
                // else would let a player un-buffer another player's traffic.
                if (SessionState.Role != SessionRole.Client || sender != NetService.HostId
                    || r.Payload.Length < 2) break;
                NetService.OnRemotePlayerReady(System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(r.Payload));
                break;
        }
    }

    /// <summary>
    /// A manifest, verified by who sent it over which link — never by the peer's word about
    /// itself. <see cref="NetReceived.Origin"/> is the player id SOD API assigned to the real
    /// sender, and must equal it: a client's frame over host↔client is for the host and the host
    /// owns a fixed id, so a client claiming another player's id is a lie the transport must
    /// refuse. (Declared openly in net.md.)
    /// </summary>
    private static void OnManifest(in NetReceived r, ushort sender) {
        ushort id = r.Origin;
        // Zero and our own id are ignored, so a forwarded copy of our own manifest never creates a
        // peer entry for ourselves.
        if (id == 0 || id == SessionState.LocalId) return;
        if (r.Payload.Length > MaxManifestBytes) return;
        if (!_peers.TryGetValue(id, out Peer p))
            _peers[id] = p = new Peer { Id = id, Since = Ticks.Now, Info = NewInfo(id) };
        // A client can't spend more than MaxManifestBytes per second on this. The host sends
        // one to each peer on change, so the allowance is generous.
        if (r.FromClient && !p.ManifestRate.Take(r.Payload.Length, 1, 5,
                MaxManifestBytes, 1024 * 1024)) {
            NetStats.Dropped(Kit.Self, $"manifest rate limit (player {id})");
            return;
        }
        // A separate copy is kept as Raw for later forwarding.
        byte[] raw = r.Payload.ToArray();
        // Computed before Accept sets Status to HasSodApi.
        bool first = p.Status != NetPeerStatus.HasSodApi;
        if (!Accept(p, raw)) return;

        // Host re-broadcast: others may hear of an edge about this peer first, and a late
        // joiner must learn everyone's versions from this one message regardless of order.
        if (SessionState.Role == SessionRole.Host && r.FromClient) {
            // The host answers a first manifest with its own, in case its unreliable greeting was
            // lost.
            if (first) SendManifest(id);
            foreach (ushort other in NetService.Roster) {
                if (other == id) continue;
                // Don't push a SOD API manifest at a peer already recognised as NOT running
                // SOD API (`false`); a peer whose manifest hasn't arrived yet (null) still gets it.
                bool? othersSod = PeerHasSodApi(other);
                if (othersSod == false) continue;
                SendManifestFrame(raw, other, id);
            }
            // The newcomer receives each manifest stored so far, with the owning peer as origin;
            // peers with no manifest yet (Raw null) are skipped.
            if (first) {
                // A new participant learns every participant's versions.
                foreach (var kv in _peers) {
                    if (kv.Key == id || kv.Value.Raw == null) continue;
                    SendManifestFrame(kv.Value.Raw, id, kv.Key);
                }
            }
        }
    }

    /// <summary>
    /// Tri-state: null if untracked or still Waiting, otherwise whether the peer has SOD API.
    /// </summary>
    private static bool? PeerHasSodApi(ushort id)
        => _peers.TryGetValue(id, out Peer p) && p.Status != NetPeerStatus.Waiting
            ? p.Status == NetPeerStatus.HasSodApi : null;

    private static bool Accept(Peer p, byte[] raw) {
        if (raw == null) return false;
        ManifestDto m;
        try { m = JsonSerializer.Deserialize<ManifestDto>(raw, NetJson.Options); }
        catch (Exception e) {
            Kit.Log?.LogWarning($"[Net] unreadable handshake from player {p.Id}: {Guard.Unwrap(e).Message}");
            return false;
        }
        if (m == null) return false;
        // More than MaxMods entries are cut down to the first MaxMods, not rejected.
        if (m.Mods != null && m.Mods.Count > MaxMods) m.Mods = m.Mods.GetRange(0, MaxMods);

        // Peer state changes only after a successful parse; an unreadable manifest leaves the
        // previous state as it was.
        p.Manifest = m;
        p.Raw = raw;
        p.Status = NetPeerStatus.HasSodApi;
        // The existing NetPeerInfo instance is updated in place, so references already handed out
        // by PeerInfos see the new values.
        var info = p.Info ?? NewInfo(p.Id);
        info.Status = NetPeerStatus.HasSodApi;
        info.SodApiVersion = Clip(m.Kit, 32);
        info.ApiVersion = Clip(m.Api, 16);
        info.DisplayName = PlainName(Clip(m.Name, 48));
        info.PlayerKey = Clip(m.Key, 64);
        // Entries with null or empty ids are dropped. A policy byte above 3 (for example 7) reads
        // as Compatible instead of becoming an undefined enum value.
        info.Mods = (m.Mods ?? new List<ModDto>())
            .Where(m => !string.IsNullOrEmpty(m?.Id))
            .Select(m => new NetModInfo {
                Id = Clip(m.Id, 128),
                Version = Clip(m.Ver, 32),
                Coop = m.Pol > 3 ? CoopPolicy.Compatible : (CoopPolicy)m.Pol,
                Schema = m.Schema,
                UsesNetwork = m.Net,
            }).ToArray();
        p.Info = info;
        Kit.Log?.LogInfo($"[Net] {SessionState.NameOf(p.Id)} runs SOD API {info.SodApiVersion} with: {(info.Mods.Count == 0 ? "no mods" : string.Join(", ", info.Mods.Select(x => x.Id + " " + x.Version)))}.");
        // Evaluate runs before the event is raised, so handlers see the updated disable state.
        Evaluate();
        var args = new NetManifestArgs { Player = new PlayerRef(p.Id), Peer = info }
            .Stamp(Origin.Local, new PlayerRef(p.Id), true);
        Sod.Net.ManifestReceivedEvent.Raise(args);
        return true;
    }

    /// <summary>
    /// Null becomes ""; for example, Clip("abcdef", 4) gives "abcd".
    /// </summary>
    private static string Clip(string s, int max) => s == null ? "" : (s.Length <= max ? s : s[..max]);

    // A display name is printed verbatim next to co-op mod state, so it must not carry markup the
    // host's own consoles or UI widgets would interpret (C0/C1 control bytes read as terminal
    // escapes; a "<...>" in a widget built by SOD API would be turned into UI structure).
    // Stripped at the trust boundary — after this the name is data everywhere in SOD API, not a
    // matter of each display site remembering to wrap it up.
    private static string PlainName(string s) {
        // For example, "<b>Ann</b>" followed by a newline becomes "bAnn/b".
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char ch in s)
            if (!char.IsControl(ch) && ch != '<' && ch != '>') sb.Append(ch);
        return sb.ToString().Trim();
    }

    private static NetPeerInfo NewInfo(ushort id) => new() { Player = new PlayerRef(id), Status = NetPeerStatus.Waiting };

    internal static string NameOf(ushort id) {
        // An empty local name returns null, so callers fall back to the default "Player N" label.
        if (id == SessionState.LocalId) { string n = DisplayName; return n == "" ? null : n; }
        if (!_peers.TryGetValue(id, out Peer p) || string.IsNullOrEmpty(p.Info?.DisplayName)) return null;
        return p.Info.DisplayName;
    }

    // ---- public views ----

    internal static NetPeerInfo LocalInfo() {
        // Uses the same filter and schema rule as BuildManifest, so the local view matches what
        // peers receive.
        var mods = new List<NetModInfo>();
        foreach (var m in ModRegistry.All) {
            if (m.IsSodApi || m == ModRegistry.Unknown) continue;
            bool net = m.TryGetFacet<ModNet>(out var n) && n.HasEndpoints;
            mods.Add(new NetModInfo { Id = m.Id, Version = m.Version, Coop = m.Coop,
                Schema = net ? n.SchemaHash : 0, UsesNetwork = net });
        }
        return new NetPeerInfo {
            Player = PlayerRef.Local,
            Status = NetPeerStatus.HasSodApi,
            SodApiVersion = Kit.Version,
            ApiVersion = Kit.ApiVersion,
            DisplayName = DisplayName,
            PlayerKey = PlayerKey,
            Mods = mods,
        };
    }

    /// <summary>
    /// Sorted by id. A peer with no Info gets a fresh Waiting info that is not stored.
    /// </summary>
    internal static IReadOnlyList<NetPeerInfo> PeerInfos()
        => _peers.Values.OrderBy(p => p.Id).Select(p => p.Info ?? NewInfo(p.Id)).ToArray();

    internal static NetPeerInfo PeerInfo(ushort id) {
        if (id == SessionState.LocalId) return LocalInfo();
        // Never returns null: an unknown id gets a new Waiting info.
        return _peers.TryGetValue(id, out Peer p) && p.Info != null ? p.Info : NewInfo(id);
    }

    // ---- evaluation ----

    private static void Evaluate() {
        // schemaOff is rebuilt from scratch on every pass, so a schema mismatch clears once both
        // copies match. _disabled is only ever added to.
        var reasons = new List<string>();
        var schemaOff = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var roster = NetService.Roster;
        foreach (var mod in ModRegistry.All) {
            if (mod.IsSodApi || mod == ModRegistry.Unknown) continue;
            if (!mod.IsActive) continue;                       // already off by its own choice
            bool net = mod.TryGetFacet<ModNet>(out var n) && n.HasEndpoints;
            if (mod.Coop == CoopPolicy.RequiredOnAll) {
                foreach (ushort id in roster) {
                    // No verdict on a peer that is untracked or still Waiting; it is judged after
                    // its manifest arrives or it times out.
                    if (!_peers.TryGetValue(id, out Peer p) || p.Status == NetPeerStatus.Waiting) continue;
                    string who = SessionState.NameOf(id);
                    string why = null;
                    bool wireDrift = false;                    // same version, different wire contract
                    if (p.Status == NetPeerStatus.NoSodApi) why = $"{who} has no SOD API";
                    else {
                        var theirs = p.Info.FindMod(mod.Id);
                        // Versions are compared exactly, case and all, so "1.0" and "1.0.0" count
                        // as different.
                        if (theirs == null) why = $"{who} does not have it";
                        else if (!string.Equals(theirs.Version, mod.Version, StringComparison.Ordinal))
                            why = $"{who} has version {theirs.Version}";
                        // Same version but a different network contract: versions say the
                        // copies agree; the wire does not. Without this the co-op features would
                        // fail only at the first message, with nothing telling the host why.
                        else if (net && theirs.UsesNetwork && theirs.Schema != n.SchemaHash) {
                            why = $"{who}'s copy declares different network data (schema {theirs.Schema:x8} vs {n.SchemaHash:x8})";
                            wireDrift = true;
                        }
                    }
                    if (why != null) {
                        string msg = wireDrift
                            ? $"{mod.Name} {mod.Version} is required on every player, but {why}. Its co-op features are off until this matches."
                            : $"{mod.Name} {mod.Version} is required on every player, but {why}. Its co-op features are off for this session.";
                        // Schema drift goes into the per-pass map. Any other reason is kept for
                        // the session, and only the first reason recorded for a mod is kept.
                        if (wireDrift) schemaOff[mod.Id] = msg;
                        else if (!_disabled.ContainsKey(mod.Id)) _disabled[mod.Id] = msg;
                        // The "mod:" prefix keeps this per-mod log entry separate from the
                        // Kit-level log of the same text below, so each is written once.
                        if (_logged.Count < MaxLogged && _logged.Add("mod:" + msg))
                            mod.Log.Warning(msg);
                        reasons.Add(msg);
                    }
                }
            } else if (mod.Coop == CoopPolicy.Compatible && net) {
                // For Compatible networked mods the result is only a notice; nothing is disabled.
                // Peers without SOD API are reported in the roster loop below.
                foreach (ushort id in roster) {
                    if (!_peers.TryGetValue(id, out Peer p)) continue;
                    if (p.Status != NetPeerStatus.HasSodApi || p.Info.HasMod(mod.Id)) continue;
                    reasons.Add($"{SessionState.NameOf(id)} does not have {mod.Name}; its co-op messages are not sent to them.");
                }
            }
        }

        foreach (ushort id in roster) {
            if (!_peers.TryGetValue(id, out Peer p)) continue;
            if (p.Status == NetPeerStatus.NoSodApi) {
                reasons.Add($"{SessionState.NameOf(id)} has no SOD API: SOD API mods do not sync with them.");
                continue;
            }
            // If either API string fails to parse, the versions count as different.
            if (p.Status == NetPeerStatus.HasSodApi && !SameApi(p.Info.ApiVersion)) {
                reasons.Add($"{SessionState.NameOf(id)} runs SOD API {p.Info.SodApiVersion} (API {p.Info.ApiVersion}); you run {Kit.Version} (API {Kit.ApiVersion}). Update both to the same version.");
            }
        }

        // Compatibility disables from before this round are already announced — don't repeat.
        foreach (var kv in _disabled) if (!reasons.Contains(kv.Value)) reasons.Add(kv.Value);
        _schemaOff = schemaOff;
        var distinct = reasons.Distinct().ToList();
        foreach (string r in distinct) {
            if (_logged.Count < MaxLogged && _logged.Add(r))
                Kit.Log?.LogWarning("[Net] " + r);
        }
        // A new list is assigned rather than the old one being changed, so a list already read
        // through Mismatches stays unchanged.
        _mismatches = distinct;
    }

    /// <summary>Same API level (a higher number is only a hint, and a different forked number isn't related at all).</summary>
    private static bool SameApi(string api) {
        if (!ApiLevel.TryParse(api, out ApiLevel a) || !ApiLevel.TryParse(Kit.ApiVersion, out ApiLevel mine))
            return false;
        return a.CompareTo(mine) == 0;
    }

    internal sealed class ManifestDto {
        public int V { get; set; } = 1;             // manifest schema, independent of the wire protocol
        public string Kit { get; set; }
        public string Api { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }            // what the player calls themselves; display only, empty = not set
        public List<ModDto> Mods { get; set; }
    }

    internal sealed class ModDto {
        public string Id { get; set; }
        public string Ver { get; set; }
        /// <summary>
        /// Holds the CoopPolicy value as a byte; Accept maps anything above 3 to Compatible.
        /// </summary>
        public byte Pol { get; set; }
        public uint Schema { get; set; }
        public bool Net { get; set; }
    }
}
