/*
 * Keeps a per-world registry of mod objectives attached to game cases and replicates their
 * lifecycle over one channel, with the authority (host) deciding every state change. Add creates a
 * Pending record locally. The host checks it in HostAccept and broadcasts an OpState, which
 * receivers pass to Apply; Apply moves the record on, creates or adopts the game's Objective
 * through Native, and raises the definition's events. Ends follow the same path: End, a client
 * claim from PollOne, or the game ending the objective itself all reach HostEnd, which broadcasts
 * the final state. Poll, run as a tick, retries waiting host requests, tests goals and rescans
 * case boards for prefixed game objectives brought back by save data, while _lock guards the
 * shared collections that Reset clears on unload.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SodApi.Net.Abstractions;
using System.Collections.Generic;
using System.Text.Json;

namespace SodApi;

/// <summary>
/// Objectives for cases.
/// </summary>
internal static partial class ObjectiveEngine
{
    /// <summary>
    /// Carries the add, claim, complete, cancel, state, snapshot and merge messages, and is also
    /// the channel whose snapshot CaptureSnapshot supplies.
    /// </summary>
    internal const string Channel = "sodapi.objectives";
    /// <summary>
    /// A game objective whose entryRef starts with this prefix is treated as ours; the rest of the
    /// entryRef is the record id looked up in _byId.
    /// </summary>
    internal const string EntryPrefix = "sodapi:";
    /// <summary>
    /// Marker.Parse rejects any chapter string without this prefix, so a game objective's own
    /// chapter text is never read as a marker.
    /// </summary>
    internal const string MarkerPrefix = "sodapi1|";
    /// <summary>
    /// Values at or above OpState are host-sent traffic, and Handle drops them from anyone else by
    /// comparing against OpState; a new client request code must therefore stay below 10.
    /// </summary>
    private const byte OpAdd = 1, OpClaim = 2, OpComplete = 3, OpCancel = 4, OpState = 10, OpSnapshot = 11, OpMerged = 12;
    /// <summary>
    /// All three are seconds on the Ticks.Now clock: the gap between repeated claims, between board
    /// scans, and how long the host holds a request whose case it cannot find.
    /// </summary>
    private const double ClaimRetry = 5, ScanInterval = 3, CaseWait = 10;

    internal static void Init()
    {
        Ticks.AddKit("Objectives", Poll, 45);
        // OnWorldReady binds objectives the save brought back, then replays messages queued in
        // _early; unload wipes all per-world state.
        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ => OnWorldReady());
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => Reset());
        KitChannels.On(Channel, OnMessage, Kit.Self);
        KitChannels.Snapshot(Channel, CaptureSnapshot, Kit.Self);
    }

    internal static string CleanKey(string key)
    {
        // Null, empty and whitespace-only keys are rejected; otherwise the key is trimmed before
        // the character check, so " a " becomes "a".
        if (string.IsNullOrWhiteSpace(key)) throw new System.ArgumentException("An objective key must not be empty.", nameof(key));
        key = key.Trim();
        // '#' is the separator SplitId looks for between the key and the id's suffix, so a key may
        // not contain it.
        if (key.IndexOf('#') >= 0 || key.IndexOf('|') >= 0)
            throw new System.ArgumentException("An objective key must not contain '#' or '|'.", nameof(key));
        return key;
    }

    internal static void Register(ObjectiveDef d)
    {
        // Registering another definition with the same id replaces the earlier one.
        lock (_lock) _defs[d.Id] = d;
    }

    internal static void Unregister(ObjectiveDef d)
    {
        lock (_lock)
        {
            // Removal happens only when the stored definition is this very instance, so
            // unregistering a definition that was already replaced leaves its replacement in
            // place.
            if (_defs.TryGetValue(d.Id, out var r) && ReferenceEquals(r, d)) _defs.Remove(d.Id);
        }
    }

    internal static ObjectiveDef DefOf(string modId, string key)
    {
        if (modId == null || key == null) return null;
        // Definitions are keyed "modId/key", the same text that starts every record id built in
        // Add.
        lock (_lock) return _defs.TryGetValue(modId + "/" + key, out var d) ? d : null;
    }

    private static HookHandle _setupHook;
    private static bool _setupHookTried;

    internal static void EnsureSetupHook()
    {
        // Only one attempt is made; Reset does not clear _setupHookTried, so a failed install is
        // not retried in a later world.
        if (_setupHookTried) return;
        _setupHookTried = true;
        try
        {
            // Hooks the Objective.Setup overload that has a newCase parameter, so SetupBefore can
            // give our objectives their text as the game sets them up.
            _setupHook = SharedHooks.Add(Sod.Reflect.Method(typeof(Objective), nameof(Objective.Setup), "newCase"),
                Kit.Self, "Objectives Objective.Setup", SetupBefore, true);
            // Without the hook, Native.Create still sets the name straight after construction, so
            // only a warning is logged.
            if (!_setupHook.IsInstalled)
                Kit.Self?.Log.Once("obj-setup-hook",
                    $"SOD API objectives: Objective.Setup hook unavailable ({_setupHook.Outcome} {_setupHook.Detail}); texts are set right after creation instead.",
                    BepInEx.Logging.LogLevel.Warning);
        }
        catch (System.Exception ex)
        {
            Kit.Self?.Log.Once("obj-setup-hook", "SOD API objectives: Objective.Setup hook failed: " + Guard.Unwrap(ex).Message, BepInEx.Logging.LogLevel.Warning);
        }
    }

    private static void SetupBefore(HookArgs a)
    {
        // Only objectives with our entry prefix and a readable marker are touched. The name comes
        // from the local definition if one is registered, otherwise from the marker's stored text
        // T, so a machine without the mod still shows readable text.
        var o = a.InstanceAs<Objective>();
        var qe = o?.queueElement;
        if (qe == null) return;
        var entry = qe.entryRef;
        if (entry == null || !entry.StartsWith(EntryPrefix, System.StringComparison.Ordinal)) return;
        var marker = Marker.Parse(qe.chapterString);
        if (marker == null) return;
        var def = DefOf(marker.M, marker.K);
        if (def != null) o.name = Format(def, GoalFrom(marker.G), marker.A ?? System.Array.Empty<string>());
        else if (!string.IsNullOrEmpty(marker.T)) o.name = marker.T;
    }

    // -------------------------------------------------------------- registry

    private static CaseObjective Get(string id)
    {
        if (id == null) return null;
        lock (_lock) return _byId.TryGetValue(id, out var r) ? r : null;
    }

    private static void Put(CaseObjective r)
    {
        lock (_lock)
        {
            // A duplicate id is ignored and the first record stays; callers that may meet an
            // existing id look it up with Get first.
            if (_byId.ContainsKey(r.Id)) return;
            _byId[r.Id] = r;
            _order.Add(r);
        }
    }

    internal static IReadOnlyList<CaseObjective> List(System.Func<CaseObjective, bool> @where = null)
    {
        // Returns a copy taken under the lock, so callers can go on iterating while Put or
        // DropPending change _order. The predicate itself runs inside the lock.
        var r = new List<CaseObjective>();
        lock (_lock)
            foreach (var v in _order)
                if (@where == null || @where(v)) r.Add(v);
        return r;
    }

    internal static CaseObjective Find(string id) => Get(id);

    internal static CaseObjective FindByNative(Objective o)
    {
        if (o == null) return null;
        string entry = null;
        // Reading the native queue element can throw on a broken object; that case counts as not
        // ours.
        try { entry = o.queueElement?.entryRef; } catch { }
        if (entry == null || !entry.StartsWith(EntryPrefix, System.StringComparison.Ordinal)) return null;
        return Get(entry.Substring(EntryPrefix.Length));
    }

    private static void Reset()
    {
        // Registered definitions survive, since mods register them once and not per world.
        lock (_lock) { _byId.Clear(); _order.Clear(); _early.Clear(); _waiting.Clear(); _addRates.Clear(); }
        // The next world starts without a clock reading, and its first Poll scans the board at once.
        _lastCheckHours = -1f; _nextScan = 0;
    }

    // ------------------------------------------------------------------ API

    private static int _nextPoll;
    /// <summary>
    /// Measured in Ticks.Now seconds, whereas _nextPoll counts frames.
    /// </summary>
    private static double _nextScan;

    internal static CaseObjective Add(ModContext caller, ObjectiveDef def, Case c, ObjectiveGoal goal, string[] args, bool once)
    {
        caller ??= def?.Mod ?? ModRegistry.Unknown;
        if (def == null || c == null) return null;
        // Adds are refused outside the main thread, before world ready, or when SharedWrites
        // denies the caller, and each refusal returns null.
        if (!MainThreadQueue.IsMain)
        {
            caller.Log.Once("obj-offmain", "Objectives: AddTo was called off the main thread and was ignored.", BepInEx.Logging.LogLevel.Warning);
            return null;
        }
        if (!GameState.WorldReady)
        {
            caller.Log.Once("obj-notready", "Objectives: AddTo before the world is ready is ignored; add objectives from WorldReady on.", BepInEx.Logging.LogLevel.Warning);
            return null;
        }
        if (!SharedWrites.Allow(caller, "Objective " + def.Id + " AddTo")) return null;

        string id;
        // A once objective first reuses any record of the same mod and key on this case, pending
        // ones included. Failing that, it gets an id derived from the case name, e.g.
        // "mymod/find#once-" plus eight hex digits of Fnv(case name), so repeated adds to the same
        // case name yield the same id.
        if (once)
        {
            var existing = FindOnce(def.Mod.Id, def.Key, c, c.name ?? "", null, true);
            if (existing != null) return existing;
            id = def.Id + "#once-" + Fnv(c.name ?? "").ToString("x8");
            var existingId = Get(id);
            if (existingId != null) return existingId;
        }
        else id = def.Id + "#" + System.Guid.NewGuid().ToString("N").Substring(0, 10);

        // The args are cloned so later changes to the caller's array cannot alter the record, and
        // CaseHint lets ResolveCase prefer the case object over a name lookup.
        var rec = new CaseObjective(id, def.Mod.Id, def.Key)
        {
            CaseName = c.name ?? "", Goal = goal, ArgsValue = args != null ? (string[])args.Clone() : System.Array.Empty<string>(),
            State = ObjectiveState.Pending, CaseHint = c
        };
        // The formatted text travels in the marker, so peers without the definition can still show
        // it.
        rec.FallbackText = Format(def, goal, rec.ArgsValue);
        // The record is registered before any reply can arrive, so Apply finds it and fires Added
        // on the Pending to Active change.
        Put(rec);

        // The host accepts its own request directly as Local, which skips ClientAddOk. A client
        // sends OpAdd and returns the still-Pending record, which a later OpState activates or
        // cancels and an OpMerged drops.
        if (Sod.Session.IsAuthority)
        {
            var d0 = ToDto(rec);
            d0.N = once;
            HostAccept(d0, PlayerRef.Local);
        }
        else
        {
            var d = ToDto(rec);
            d.N = once;
            if (!Send(new ObjMsgDto { O = OpAdd, R = d }, Target.Host))
                caller.Log.Once("obj-send", "Objectives: the request could not be sent to the host; the objective stays pending.", BepInEx.Logging.LogLevel.Warning);
        }
        return rec;
    }

    internal static bool End(ModContext caller, CaseObjective rec, bool completed)
    {
        caller ??= ModRegistry.Unknown;
        // Only Active records can end; pending or already ended ones return false.
        if (rec == null || rec.State != ObjectiveState.Active) return false;
        if (!MainThreadQueue.IsMain)
        {
            caller.Log.Once("obj-offmain-end", "Objectives: Complete/Cancel was called off the main thread and was ignored.", BepInEx.Logging.LogLevel.Warning);
            return false;
        }
        if (!SharedWrites.Allow(caller, "Objective " + rec.Id + (completed ? " Complete" : " Cancel"))) return false;
        // A cancel credits nobody, while a client's complete carries its own id in B, which the
        // host turns into credit for that sender.
        if (Sod.Session.IsAuthority) return HostEnd(rec.Id, completed, completed ? PlayerRef.Local : PlayerRef.None);
        return Send(new ObjMsgDto { O = completed ? OpComplete : OpCancel, I = rec.Id, B = PlayerRef.Local.Id }, Target.Host);
    }

    // -------------------------------------------------------- host decisions

    private static void HostAccept(ObjRecDto dto, PlayerRef from, bool final = false)
    {
        // Requests missing an id, mod id or key are dropped silently.
        if (dto == null || string.IsNullOrEmpty(dto.I) || string.IsNullOrEmpty(dto.M) || string.IsNullOrEmpty(dto.K)) return;
        // final marks a retry from RetryWaiting, which skips the checks that the first arrival
        // already passed.
        if (!final && !from.IsLocal && !ClientAddOk(dto, from)) return;
        var existing = Get(dto.I);
        // An id that is already decided is not decided again; a remote asker gets the current
        // record back as a one-entry snapshot.
        if (existing != null && existing.State != ObjectiveState.Pending)
        {
            if (!from.IsLocal) SendTo(from, new ObjMsgDto { O = OpSnapshot, L = new List<ObjRecDto> { ToDto(existing) } });
            return;
        }
        // The record's own CaseHint, which exists only when this host created the record, wins if
        // the case panel still lists that case; otherwise the case is found by the name in dto.C.
        var c = existing is { CaseHint: { } registered } && IsRegistered(registered) ? registered : CasesImpl.Find(dto.C);
        // A remote client's objective can reference a case this host has not synced yet: keep it pending and
        // retry briefly instead of cancelling it on a race.
        if (c == null && !final)
        {
            lock (_lock)
            {
                // One waiting entry per id, so a repeated request does not queue twice.
                foreach (var (d, _, _) in _waiting)
                    if (d.I == dto.I) return;
                _waiting.Add((dto, from, Ticks.Now + CaseWait));
            }
            return;
        }
        // For once objectives the host looks for an existing non-pending record of the same mod
        // and key on this case under another id; the requester is then pointed to it rather than
        // creating a second one.
        if (c != null && dto.N)
        {
            var merged = FindOnce(dto.M, dto.K, c, dto.C, dto.I, false);
            if (merged != null)
            {
                // The same objective already exists on this case under another id: hand the sender the id
                // the others use instead of doubling it.
                if (from.IsLocal) DropPending(dto.I);
                else SendTo(from, new ObjMsgDto { O = OpMerged, I = dto.I, R = ToDto(merged) });
                return;
            }
        }
        var d2 = Clone(dto);
        // A request with no case, which only a final retry reaches, is broadcast as Cancelled
        // rather than left pending forever. B records the requester.
        d2.S = c != null ? (byte)ObjectiveState.Active : (byte)ObjectiveState.Cancelled;
        d2.B = from.Id;
        if (c == null)
            Kit.Self?.Log.Once("obj-nocase:" + dto.C, $"SOD API objectives: case '{dto.C}' did not appear on the host within {CaseWait:0} s; objective {dto.I} was cancelled.", BepInEx.Logging.LogLevel.Warning);
        Send(new ObjMsgDto { O = OpState, R = d2 }, Target.All);
    }

    private static bool ClientAddOk(ObjRecDto d, PlayerRef from)
    {
        // Size limits on every text field: for example a 300-character id, a 200-character mod id
        // or 33 args each reject the request before the rate check runs.
        if (d.I.Length > 256 || d.M.Length > 128 || d.K.Length > 128
            || d.C?.Length > 256 || d.T?.Length > 2048) return false;
        // The id must start with "mod/key#" from the same message, so a request cannot carry an id
        // belonging to another definition.
        if (!d.I.StartsWith(d.M + "/" + d.K + "#", System.StringComparison.Ordinal)) return false;
        if (d.A != null && d.A.Length > 32) return false;
        if (d.A != null) foreach (var t in d.A) if (t != null && t.Length > 512) return false;
        // Non-finite goal coordinates or radius are refused, since they would flow into distance
        // checks and UI positions.
        if (d.G != null && (!float.IsFinite(d.G.X) || !float.IsFinite(d.G.Y) || !float.IsFinite(d.G.Z) || !float.IsFinite(d.G.R) || d.G.S?.Length > 256))
            return false;
        lock (_lock)
        {
            // A sender without a bucket starts from the default value; the bucket is a value that
            // Take changes, so it is written back.
            _addRates.TryGetValue(from.Id, out var r);
            bool ok = r.Take(0, 2, 30, 1.0, 1);
            _addRates[from.Id] = r;
            return ok;
        }
    }

    /// <summary>Ends an active objective on the host and replicates the new state to everyone.</summary>
    private static bool HostEnd(string id, bool completed, PlayerRef by)
    {
        var r = Get(id);
        if (r == null || r.State != ObjectiveState.Active) return false;
        var d = ToDto(r);
        d.S = completed ? (byte)ObjectiveState.Completed : (byte)ObjectiveState.Cancelled;
        // Only a completion records who did it; a cancel always carries 0.
        d.B = completed ? by.Id : (ushort)0;
        return Send(new ObjMsgDto { O = OpState, R = d }, Target.All);
    }

    private static uint Fnv(string s)
    {
        // FNV-1a over the trimmed, lower-cased text, so "Case A " and "case a" hash alike; the
        // multiply depends on unchecked arithmetic wrapping in uint.
        uint h = 2166136261;
        var t = s.Trim().ToLowerInvariant();
        for (int i = 0; i < t.Length; i++) { h ^= t[i]; h *= 16777619; }
        return h;
    }

    // ------------------------------------------------------------ transport

    private static bool Send(ObjMsgDto msg, Target to, ushort player = 0)
    {
        // Any serializer or channel exception turns into false, logged once, so callers only need
        // to check the result.
        try { return KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(msg), to, player, true); }
        catch (System.Exception ex)
        {
            Kit.Self?.Log.Once("obj-send-fail", "SOD API objectives: send failed: " + Guard.Unwrap(ex).Message, BepInEx.Logging.LogLevel.Warning);
            return false;
        }
    }

    private static bool SendTo(PlayerRef player, ObjMsgDto msg) => Send(msg, Target.Player, player.Id);

    private static void DropPending(string id)
    {
        CaseObjective r;
        lock (_lock)
        {
            // Only Pending records are dropped; an Active or ended record with that id stays.
            if (id == null || !_byId.TryGetValue(id, out r) || r.State != ObjectiveState.Pending) return;
            _byId.Remove(id);
            _order.Remove(r);
        }
        // Anyone still holding the record object now sees it as Cancelled even though it has left
        // the registry.
        r.State = ObjectiveState.Cancelled;
    }

    private static byte[] CaptureSnapshot(PlayerRef who)
    {
        // Pending records are left out because the host has not decided them; null means there is
        // nothing to send.
        var all = List(o => o.State != ObjectiveState.Pending);
        if (all.Count == 0) return null;
        var recs = new List<ObjRecDto>(all.Count);
        foreach (var d in all) recs.Add(ToDto(d));
        return JsonSerializer.SerializeToUtf8Bytes(new ObjMsgDto { O = OpSnapshot, L = recs });
    }

    private static readonly object _lock = new();
    private static readonly Dictionary<string, ObjectiveDef> _defs = new(System.StringComparer.Ordinal);
    private static readonly Dictionary<string, CaseObjective> _byId = new(System.StringComparer.Ordinal);
    private static readonly List<CaseObjective> _order = new();
    /// <summary>
    /// Messages that arrive before the world is ready, capped at 512; any beyond that are dropped.
    /// </summary>
    private static readonly List<(PlayerRef, ObjMsgDto)> _early = new();
    private static readonly List<(ObjRecDto, PlayerRef, double)> _waiting = new();
    private static readonly Dictionary<ushort, RateBucket> _addRates = new();
    /// <summary>
    /// Game time of the last minute tick; -1 means no reading yet.
    /// </summary>
    private static float _lastCheckHours = -1f;

    private static void OnMessage(PlayerRef from, byte[] data)
    {
        if (data == null) return;
        ObjMsgDto m;
        try { m = JsonSerializer.Deserialize<ObjMsgDto>(data); }
        catch (System.Exception ex) { Kit.Self?.Log.Once("obj-bad-msg", "SOD API objectives: unreadable message: " + Guard.Unwrap(ex).Message, BepInEx.Logging.LogLevel.Warning); return; }
        if (m == null) return;
        // Messages can't be applied before cases exist, so they wait here until OnWorldReady
        // drains them.
        if (!GameState.WorldReady) { lock (_lock) { if (_early.Count < 512) _early.Add((from, m)); } return; }
        Handle(from, m);
    }

    private static void Handle(PlayerRef from, ObjMsgDto m)
    {
        bool authority = Sod.Session.IsAuthority;
        // States, snapshots and merges are host-sent traffic and must come from the host.
        if (m.O >= OpState && !from.IsHost && !from.IsLocal) return;
        switch (m.O)
        {
            // Requests are acted on only by the authority; on clients these cases fall through and
            // do nothing.
            case OpAdd when authority:
                HostAccept(m.R, from);
                break;
            case OpClaim when authority: // a client has reached the complete condition
                HostEnd(m.I, true, from);
                break;
            case OpComplete when authority:
                // For the host's own message, B names who completed it; for a remote one, a
                // non-zero B credits the sender itself, never the id it wrote. PollOne's end
                // report sends no B, so it credits nobody.
                HostEnd(m.I, true, from.IsLocal ? m.B != 0 ? new PlayerRef(m.B) : PlayerRef.None : m.B != 0 ? from : PlayerRef.None);
                break;
            case OpCancel when authority:
                HostEnd(m.I, false, PlayerRef.None);
                break;
            case OpState:
                // The host alone decides an end state; a state from a client is not one.
                if (m.R == null || (authority && !from.IsLocal)) break;
                // OpState reaching the host from itself is its own broadcast coming back, which is
                // where the host applies its decisions.
                Apply(m.R, from, from.IsLocal ? Origin.Local : Origin.Remote);
                break;
            case OpSnapshot when !authority:
                // Snapshot records apply as Restore, which raises events but pays no reward.
                if (m.L != null) foreach (var d in m.L) Apply(d, from, Origin.Restore);
                break;
            case OpMerged when !authority:
                // The host already has this objective: a local request of ours collapses into its one.
                DropPending(m.I);
                if (m.R != null) Apply(m.R, from, Origin.Restore);
                break;
        }
    }

    /// <summary>
    /// An id seen for the first time gets a Pending record built from the dto, so the later Pending
    /// to Active change raises Added. A state equal to the current one returns early, so repeated
    /// messages do nothing.
    /// </summary>
    private static void Apply(ObjRecDto dto, PlayerRef from, Origin origin)
    {
        if (dto == null || string.IsNullOrEmpty(dto.I)) return;
        var to = (ObjectiveState)dto.S;
        var rec = Get(dto.I);
        if (rec == null) { rec = FromDto(dto); rec.State = ObjectiveState.Pending; Put(rec); }
        var prev = rec.State;
        if (prev == to) return;
        if (to == ObjectiveState.Completed) rec.CompletedBy = dto.B != 0 ? new PlayerRef(dto.B) : PlayerRef.None;
        rec.State = to;
        // A state change clears both throttles, so a later claim or end report is not held back.
        rec.ClaimAt = -1;
        rec.EndReportAt = -1;
        try
        {
            // A failure creating or ending the game objective is logged; the record's state and
            // events still go ahead.
            if (to == ObjectiveState.Active) EnsureNative(rec, from, origin);
            else if (to != ObjectiveState.Pending) EndNative(rec, to == ObjectiveState.Completed, from, origin);
        }
        catch (System.Exception ex) { Kit.Self?.Log.Once("obj-native:" + rec.Id, "SOD API objectives: game objective for " + rec.Id + " failed: " + Guard.Unwrap(ex).Message, BepInEx.Logging.LogLevel.Warning); }

        var def = rec.Definition;
        if (def == null) return; // a marker-only client gets the saved state, no events
        var by = dto.B != 0 ? new PlayerRef(dto.B) : PlayerRef.None;
        // Added fires only on the Pending to Active change; a jump from Pending straight to an end
        // raises only the end event.
        if (to == ObjectiveState.Active && prev == ObjectiveState.Pending) Raise(def.AddedEvent, rec, to, prev, origin, by);
        else if (to is ObjectiveState.Completed or ObjectiveState.Cancelled)
        {
            // The reward goes to the local player on each machine that applies a live completion;
            // restored states pay nothing.
            if (to == ObjectiveState.Completed && origin != Origin.Restore) PayReward(def);
            Raise(to == ObjectiveState.Completed ? def.CompletedEvent : def.CancelledEvent, rec, to, prev, origin, by);
        }
    }

    private static void Raise(SodEvent<CaseObjectiveArgs> ev, CaseObjective rec, ObjectiveState state, ObjectiveState prev, Origin origin, PlayerRef by)
    {
        if (!ev.HasSubscribers) return;
        var a = new CaseObjectiveArgs { Objective = rec, State = state, Previous = prev };
        ev.Raise(a.Stamp(origin, by, Sod.Session.IsAuthority));
    }

    // ----------------------------------------------------- reward and clock

    private static void PayReward(ObjectiveDef def)
    {
        // A definition with no reward returns before any call, and payment errors are caught
        // inside def.Mod.Try.
        if (def.RewardMoney == 0 && def.RewardLockpicks == 0 && def.RewardCredit == 0) return;
        def.Mod.Try("Objective " + def.Id + " reward", () =>
        {
            if (def.RewardMoney != 0) Sod.Player.AddMoney(def.RewardMoney, true);
            if (def.RewardLockpicks != 0) Sod.Player.AddLockpicks(def.RewardLockpicks, true);
            if (def.RewardCredit != 0) Sod.Player.AddSocialCredit(def.RewardCredit, true);
        });
    }

    private static void OnWorldReady()
    {
        // Binding runs before the queued messages, so a message about a saved objective meets its
        // already bound record rather than building a new one.
        try { Bind(); }
        catch (System.Exception ex) { Kit.Self?.Log.Once("obj-bind", "SOD API objectives: reading objectives from the save failed: " + Guard.Unwrap(ex).Message, BepInEx.Logging.LogLevel.Warning); }
        (PlayerRef, ObjMsgDto)[] pending;
        // Swapped out under the lock, then handled outside it, because Handle takes the lock
        // itself.
        lock (_lock) { pending = _early.ToArray(); _early.Clear(); }
        foreach (var (from, m) in pending)
            try { Handle(from, m); }
            catch (System.Exception ex) { Kit.Self?.Log.Once("obj-early", "SOD API objectives: queued message failed: " + Guard.Unwrap(ex).Message, BepInEx.Logging.LogLevel.Warning); }
    }

    private static void Bind()
    {
        // At world start ended objectives are adopted too, so saved completed or cancelled ones
        // are known again.
        foreach (var c in CasesImpl.List(true, true)) ScanCase(c, true);
    }

    private static void ScanCase(Case c, bool adoptEnded)
    {
        ScanList(c, c.currentActiveObjectives, adoptEnded);
        ScanList(c, c.inactiveCurrentObjectives, adoptEnded);
        if (adoptEnded) ScanList(c, c.endedObjectives, true);
    }

    /// <summary>
    /// Takes up the game objectives of one list that carry our entry prefix: a known record gets
    /// its game objective and case, an unknown one is read back from the objective. An ended
    /// objective nobody knows is taken up only when <paramref name="adoptEnded"/> is set.
    /// </summary>
    private static void ScanList(Case c, Il2CppSystem.Collections.Generic.List<Objective> list, bool adoptEnded)
    {
        for (int i = 0; list != null && i < list.Count; i++)
        {
            var o = list[i];
            string entry = null;
            try { entry = o?.queueElement?.entryRef; } catch { }
            if (entry == null || !entry.StartsWith(EntryPrefix, System.StringComparison.Ordinal)) continue;
            var id = entry.Substring(EntryPrefix.Length);
            var rec = Get(id);
            if (rec != null)
            {
                // Fills in only what the record lacks; a native or case already set is kept.
                rec.NativeValue ??= o;
                rec.CaseHint ??= c;
                continue;
            }
            // Periodic scans leave unknown ended objectives alone, so each scan doesn't keep
            // adding old history.
            if (!adoptEnded && (o.isComplete || o.isCancelled)) continue;
            rec = FromNative(id, o, c);
            if (rec == null) continue;
            rec.CaseHint = c;
            Put(rec);
        }
    }

    /// <summary>
    /// A record of the same mod and key already on this case (by case object, else by its name in
    /// any case), other than <paramref name="exceptId"/>; pending ones count only when asked.
    /// </summary>
    private static CaseObjective FindOnce(string modId, string key, Case c, string caseName, string exceptId, bool includePending)
    {
        lock (_lock)
            foreach (var r in _order)
            {
                // Matching is by case object when both sides have one, otherwise by trimmed,
                // case-insensitive case name.
                if (r.ModId != modId || r.Key != key || r.Id == exceptId) continue;
                if (!includePending && r.State == ObjectiveState.Pending) continue;
                bool same = r.CaseHint != null && c != null
                    ? r.CaseHint.Pointer == c.Pointer
                    : string.Equals((r.CaseName ?? "").Trim(), (caseName ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase);
                if (same) return r;
            }
        return null;
    }

    private static CaseObjective FromNative(string id, Objective o, Case c)
    {
        // Without a marker the id alone must split into mod and key; an id that does not split is
        // not ours and is skipped.
        var m = Marker.Parse(o.queueElement.chapterString);
        if (m == null && !SplitId(id, out _, out _)) return null; // not ours
        SplitId(id, out string modId, out string key);
        // The state is read from the native flags, completion first; the goal falls back to Manual
        // and the text to the objective's own name.
        return new CaseObjective(id, m != null ? m.M : modId, m != null ? m.K : key)
        {
            CaseName = c.name ?? "", Goal = m != null ? GoalFrom(m.G) : ObjectiveGoal.Manual,
            ArgsValue = m?.A ?? System.Array.Empty<string>(), FallbackText = m?.T ?? o.name,
            State = o.isComplete ? ObjectiveState.Completed : o.isCancelled ? ObjectiveState.Cancelled : ObjectiveState.Active,
            CompletedBy = m is { B: not 0 } ? new PlayerRef(m.B) : PlayerRef.None, NativeValue = o
        };
    }

    private static bool SplitId(string id, out string modId, out string key)
    {
        modId = key = null;
        // Takes the first '/' and the last '#': "x/y/z#abc" gives mod "x" and key "y/z". A missing
        // part, or '#' before '/', fails.
        int hash = id.LastIndexOf('#');
        int slash = id.IndexOf('/');
        if (hash <= 0 || slash <= 0 || slash >= hash) return false;
        modId = id.Substring(0, slash);
        key = id.Substring(slash + 1, hash - slash - 1);
        return key.Length > 0;
    }

    // -------------------------------- native objectives: create and replace

    private static void EnsureNative(CaseObjective rec, PlayerRef from, Origin origin)
    {
        // Already bound records return at once, so Poll can call this repeatedly.
        if (rec.NativeValue != null) return;
        var c = ResolveCase(rec);
        if (c == null) return; // stays Active; Poll tries again
        // The resolved case's current name replaces the stored one; a null name keeps the old one.
        rec.CaseName = c.name ?? rec.CaseName;
        // An existing game objective with our entry is adopted, so a saved one is not duplicated.
        var o = Native.FindIn(c, EntryPrefix + rec.Id);
        // Work caused by another player runs between KitReplay.Enter and Exit for that player;
        // finally guarantees Exit even if the game call throws.
        bool wrap = origin != Origin.Local;
        if (wrap) KitReplay.Enter(from);
        try
        {
            if (o == null) o = Native.Create(c, rec);
            else Native.Adopt(o, rec);
        }
        finally
        {
            if (wrap) KitReplay.Exit();
        }
        rec.NativeValue = o;
    }

    private static void EndNative(CaseObjective rec, bool completed, PlayerRef from, Origin origin)
    {
        Objective o = rec.NativeValue;
        if (o == null)
        {
            var c = ResolveCase(rec);
            if (c != null) o = rec.NativeValue = Native.FindIn(c, EntryPrefix + rec.Id);
        }
        if (o == null) return;
        Native.WriteMarker(o, rec);
        // If the game already ended it, only the case lists are fixed; ending it a second time is
        // skipped.
        if (o.isComplete || o.isCancelled) { Native.Tidy(o); return; }
        bool wrap = origin != Origin.Local;
        if (wrap) KitReplay.Enter(from);
        try
        {
            if (completed) o.Complete();
            else o.Cancel();
        }
        finally
        {
            if (wrap) KitReplay.Exit();
        }
        Native.Tidy(o);
    }

    internal static Case CaseOf(CaseObjective rec)
    {
        // Off the main thread or before the world is ready this returns null without touching game
        // objects.
        if (rec == null || !MainThreadQueue.IsMain || !GameState.WorldReady) return null;
        try { return rec.NativeValue?.thisCase ?? ResolveCase(rec); }
        catch { return null; }
    }

    private static Case ResolveCase(CaseObjective rec)
    {
        // A hint counts only while the case panel still lists it among active or archived cases; a
        // stale hint is cleared and the case is found by name.
        if (IsRegistered(rec.CaseHint)) return rec.CaseHint;
        rec.CaseHint = null;
        return CasesImpl.Find(rec.CaseName);
    }

    private static bool IsRegistered(Case c)
    {
        if (c == null) return false;
        var p = CasePanelController.Instance;
        if (p == null) return false;
        return Native.Contains(p.activeCases, c) || Native.Contains(p.archivedCases, c);
    }

    // ------------------------------------------------------------- display

    internal static string TextOf(CaseObjective rec)
    {
        if (rec == null) return "";
        try
        {
            var def = rec.Definition;
            // The definition's text wins; otherwise the game's name is used unless it is empty or
            // still the raw prefixed entry, then the fallback text, then the key.
            if (def != null) return Format(def, rec.Goal, rec.ArgsValue);
            var o = rec.NativeValue;
            var t = o?.name;
            return string.IsNullOrEmpty(t) || t.StartsWith(EntryPrefix, System.StringComparison.Ordinal) ? rec.FallbackText ?? rec.Key : t;
        }
        catch { return rec.FallbackText ?? rec.Key; }
    }

    /// <summary>The players' language with {0}/{1} (and {target}) substituted; a missing resource shows the key.</summary>
    internal static string Format(ObjectiveDef def, ObjectiveGoal goal, IReadOnlyList<string> args)
    {
        // Example: text "Find {target} in {0}" with a goal naming "Kitchen" and args ["the
        // cellar"] gives "Find Kitchen in the cellar"; a placeholder with no matching arg stays
        // literal.
        string t = def.TextValue != null ? def.TextValue.Resolve() : def.Key;
        if (string.IsNullOrEmpty(t)) t = def.Key;
        // Text with no brace skips all substitution.
        if (t.IndexOf('{') < 0) return t;
        if (t.IndexOf("{target}", System.StringComparison.Ordinal) >= 0) t = t.Replace("{target}", goal.TargetName);
        if (args != null)
            for (int i = 0; i < args.Count; i++)
                t = t.Replace("{" + i + "}", args[i] ?? "");
        return t;
    }

    // ------------------------------------------------------ poll and scan

    private static void Poll()
    {
        if (!GameState.WorldReady) return;
        int all;
        int waiting;
        lock (_lock) { all = _order.Count; waiting = _waiting.Count; }
        // With nothing tracked and nothing waiting, the rest of the poll is skipped.
        if (all == 0 && waiting == 0) return;
        int frame = KitRunner.Frame;
        if (frame < _nextPoll) return;
        // The body runs at most once every 15 frames.
        _nextPoll = frame + 15;
        double now = Ticks.Now;
        if (waiting > 0) RetryWaiting(now);

        // Custom checks run once per game minute.
        float hours = GameHours();
        bool minute = false;
        // 30/1800 of an hour is one game minute. From 8.00 to 8.02 hours the gap 0.02 exceeds
        // 0.0167, so minute is true; a clock that moved backwards resets the reading without
        // firing.
        if (_lastCheckHours < 0 || hours < _lastCheckHours || hours - _lastCheckHours >= 30f / 1800f)
        { minute = _lastCheckHours >= 0; _lastCheckHours = hours; }

        bool host = Sod.Session.IsAuthority;
        // Works on a copy of the Active records, so PollOne may change states while the loop runs.
        foreach (var rec in List(x => x.State == ObjectiveState.Active))
        {
            try { PollOne(rec, now, minute, host); }
            catch (System.Exception ex) { Kit.Self?.Log.Once("obj-poll:" + rec.Id, "SOD API objectives: checking " + rec.Id + " failed: " + Guard.Unwrap(ex).Message, BepInEx.Logging.LogLevel.Warning); }
        }

        if (now >= _nextScan)
        {
            _nextScan = now + ScanInterval;
            try
            {
                // Periodic scans pass false, so they adopt only live objectives.
                foreach (var c in CasesImpl.List(true, false)) ScanCase(c, false);
            }
            catch (System.Exception ex) { Kit.Self?.Log.Once("obj-scan", "SOD API objectives: board scan failed: " + Guard.Unwrap(ex).Message, BepInEx.Logging.LogLevel.Warning); }
        }
    }

    private static void RetryWaiting(double now)
    {
        (ObjRecDto, PlayerRef, double)[] batch;
        // The whole batch is taken out; entries that must keep waiting are added back one by one.
        lock (_lock) { batch = _waiting.ToArray(); _waiting.Clear(); }
        foreach (var (dto, from, deadline) in batch)
        {
            // Once this machine is no longer the authority, its waiting entries are dropped.
            if (!Sod.Session.IsAuthority) continue;
            // An entry keeps waiting until its case appears or its deadline passes; after that it
            // is accepted as final, which cancels it if the case is still missing.
            if (now < deadline && CasesImpl.Find(dto.C) == null) { lock (_lock) _waiting.Add((dto, from, deadline)); continue; }
            try { HostAccept(dto, from, true); }
            catch (System.Exception ex) { Kit.Self?.Log.Once("obj-wait", "SOD API objectives: a waiting request failed: " + Guard.Unwrap(ex).Message, BepInEx.Logging.LogLevel.Warning); }
        }
    }

    private static void PollOne(CaseObjective rec, double now, bool minute, bool host)
    {
        var native = rec.NativeValue;
        if (native == null)
        {
            // The game objective could not be created yet (e.g. its case was not found): try again every two seconds.
            if (now >= rec.NativeTryAt)
            {
                // The two-second retry is stored per record, so one missing case does not slow the
                // others.
                rec.NativeTryAt = now + 2;
                EnsureNative(rec, host ? PlayerRef.Local : PlayerRef.Host, host ? Origin.Local : Origin.Remote);
            }
        }
        else if (native.isComplete || native.isCancelled)
        {
            // The game ended it on its own: report that, at most every five seconds.
            if (rec.EndReportAt >= 0 && now - rec.EndReportAt < 5) return;
            // Reports are throttled to one per five seconds until a state arrives and clears
            // EndReportAt.
            rec.EndReportAt = now;
            if (host) HostEnd(rec.Id, native.isComplete, PlayerRef.None);
            else Send(new ObjMsgDto { O = native.isComplete ? OpComplete : OpCancel, I = rec.Id }, Target.Host);
            return;
        }
        var def = rec.Definition;
        if (def == null) return;
        // ManualValue turns off the built-in goal test. The custom Check runs only on minute
        // ticks, and when CheckOn is Authority only on the host.
        bool met = !def.ManualValue && Goals.IsMet(rec.Goal);
        // A predicate that throws counts as "not met" instead of breaking the poll.
        if (!met && def.Check != null && minute && (def.CheckOn != Run.Authority || host)
            && def.Mod.Site("Objective " + def.Id + " CompleteWhen").TryInvoke(() => def.Check(rec), out bool m))
            met = m;
        if (!met) return;
        // A met goal is claimed at most once per ClaimRetry seconds until the host's answer clears
        // ClaimAt.
        if (rec.ClaimAt >= 0 && now - rec.ClaimAt < ClaimRetry) return;
        rec.ClaimAt = now;
        if (host) HostEnd(rec.Id, true, PlayerRef.Local);
        else Send(new ObjMsgDto { O = OpClaim, I = rec.Id }, Target.Host);
    }

    private static float GameHours()
    {
        // Without session data, or on an error, this reads 0, which Poll treats as a clock that
        // moved backwards.
        try { var s = SessionData.Instance; return s != null ? s.gameTime : 0; }
        catch { return 0; }
    }
}
