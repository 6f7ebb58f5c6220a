/*
 * Runs mod-defined quests in a co-op session where only the host decides. Guests turn their
 * requests (offer, start, accept, goal and fail claims, choices, answers, item counts) into JSON
 * QuestMsg packets on one kit channel. The host checks each request, moves runs from offered to
 * active to ended, and after every change calls Commit, which sends the run's RunDto and its
 * queued events to every peer. A tick (Poll) runs client-side checks everywhere, and on the host
 * it also handles chained and hourly offers, goal criteria, deadlines and fail conditions. One
 * lock guards the shared lists of live runs, ended runs, per-quest stats and queued inputs, and
 * saves, join snapshots and world unload all work on that same state.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BepInEx.Logging;
using HarmonyLib;
using SodApi.Net.Abstractions;
namespace SodApi;
internal static class QuestEngine
{
    /// <summary>
    /// Every quest message is sent and received on this channel name: Send writes to it and Init
    /// registers OnMessage and the snapshot provider for it.
    /// </summary>
    internal const string Channel = "sodapi.quests";
    /// <summary>
    /// Guest-to-host requests. Handle acts on each of these only when the receiving peer is the
    /// authority, and uses the sender's own player id instead of trusting the message.
    /// </summary>
    internal const byte OpOffer = 1, OpStart = 2, OpAccept = 3, OpDecline = 4, OpControl = 5;
    internal const byte OpClaim = 6, OpFailClaim = 7, OpChoice = 8, OpAnswer = 9, OpCounts = 10;
    /// <summary>
    /// Handle treats every op at or above OpState as host-sent traffic. A new host-only op must be
    /// numbered 20 or above, and a guest request must stay below 20.
    /// </summary>
    internal const byte OpState = 20, OpSnapshot = 21, OpReward = 22, OpTake = 23, OpGive = 24;
    /// <summary>
    /// Reward, take, give and illegal are carried out locally by whoever receives them. On the
    /// host, Handle drops these ops unless they come from the local peer, so a remote client cannot
    /// cause them.
    /// </summary>
    internal const byte OpIllegal = 25;
    /// <summary>
    /// Event kinds queued on a run by Event and shipped in OpState messages. QuestLocal.Raise
    /// receives the same array on the host and on each client.
    /// </summary>
    internal const byte EvOffered = 1, EvAccepted = 2, EvDeclined = 3, EvStageStarted = 4;
    internal const byte EvStageCompleted = 5, EvGoal = 6, EvCompleted = 7, EvFailed = 8, EvAbandoned = 9;
    /// <summary>
    /// OfferTimeout, CaseWait, LostGrace and NoticeSeconds are compared against differences of
    /// Ticks.Now. For example, an offer still unanswered more than 180 after OfferedAt is ended by
    /// HostCheck as declined with reason "timeout".
    /// </summary>
    const double OfferTimeout = 180, CaseWait = 15, LostGrace = 10, NoticeSeconds = 4;
    /// <summary>
    /// A NoticedBy role only starts its watch timer on a player who is within this QuestWorld.Dist
    /// of the role's citizen and whom the citizen can see.
    /// </summary>
    const float NoticeDistance = 6f;
    /// <summary>
    /// Guards every collection below. Public reads hand out copies (Runs, Live) so that callers
    /// never iterate a list that a network apply or a host step is changing.
    /// </summary>
    static readonly object _lock = new();
    /// <summary>
    /// Offered and active runs. On clients these are mirrors built from OpState and snapshots.
    /// Retire moves ended runs from here to _ended.
    /// </summary>
    static readonly List<QuestRun> _runs = new();
    /// <summary>
    /// Up to 50 recently ended runs, oldest dropped first, which FindRun and Runs still return.
    /// </summary>
    static readonly List<QuestRun> _ended = new();
    /// <summary>
    /// Per-quest-key counters written by EndRun: C counts completions, F counts failures, L is the
    /// minute of the last completion and X the minute any active run last ended.
    /// </summary>
    static readonly Dictionary<string, StatDto> _stats = new(StringComparer.Ordinal);
    /// <summary>
    /// Messages that arrive before the world is ready, capped at 256. OnWorldReady replays them in
    /// arrival order.
    /// </summary>
    static readonly List<(PlayerRef, QuestMsg)> _early = new();
    /// <summary>
    /// Spotted events from the subscription made by EnsureSpotted. HostPoll drains them once per
    /// poll, and every run checks the same batch.
    /// </summary>
    static readonly List<(PlayerRef player, CitizenRef spotter)> _spotted = new();
    /// <summary>
    /// AfterQuest offers queued by QueueChained. The next HostPoll turns them into offers or
    /// starts.
    /// </summary>
    static readonly List<(ModQuest q, OfferDef offer, PlayerRef player)> _chain = new();
    /// <summary>
    /// Counter appended to a quest key to form run ids, such as "key#7". It is saved with the
    /// quests and restored as at least 1.
    /// </summary>
    static int _next = 1;
    /// <summary>
    /// The last in-game hour HostPoll saw. -1 means none yet, so the first poll after a reset
    /// records the hour without rolling message offers.
    /// </summary>
    static long _lastHour = -1;
    internal static readonly Random Rng = new();
    /// <summary>
    /// KitRunner.Frame at or after which Poll runs again. Poll advances it by 15 frames each time
    /// it runs.
    /// </summary>
    static int _nextPoll;
    /// <summary>
    /// Created at most once, by the first quest that declares a Spotted or SpottedBy fail. Reset
    /// leaves it in place.
    /// </summary>
    static Subscription _spottedSub;

    /// <summary>
    /// Kit tick orders: quests poll after objectives (45) and citizens (55), with the case
    /// cleanup right behind them.
    /// </summary>
    static class RunOrder
    {
        internal const int Quests = 62, QuestCases = 63;
    }

    /// <summary>
    /// Wires the whole engine: the poll and case-cleanup ticks, world-ready replay and rehydration,
    /// a full reset on world unload, the channel handler, the join snapshot and the save
    /// participant.
    /// </summary>
    internal static void Init()
    {
        Ticks.AddKit("Quests", Poll, RunOrder.Quests);
        Ticks.AddKit("QuestCases", QuestCaseCleanup.Tick, RunOrder.QuestCases);
        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ => OnWorldReady(), Run.Immediate);
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => Reset(), Run.Immediate);
        KitChannels.On(Channel, OnMessage, Kit.Self);
        KitChannels.Snapshot(Channel, CaptureSnapshot, Kit.Self);
        SaveHub.Register(new QuestSave());
    }

    // ===== public reads =====

    internal static IReadOnlyList<QuestRun> Runs(Func<QuestRun, bool> filter)
    {
        // Live runs come first, then ended ones. A null filter takes every run, and the caller
        // gets its own list.
        var r = new List<QuestRun>();
        lock (_lock)
        {
            foreach (var q in _runs)
                if (filter == null || filter(q))
                    r.Add(q);
            foreach (var q in _ended)
                if (filter == null || filter(q))
                    r.Add(q);
        }
        return r;
    }

    /// <summary>Live runs the engine is stepping, for read-only callers —
    /// iterating must not race the host's step or a network apply.</summary>
    internal static List<QuestRun> Live()
    {
        // A copy taken under the lock. HostPoll, OnQuestRemoved and ApplySnapshot iterate it while
        // Commit or Retire change _runs.
        lock (_lock)
            return new(_runs);
    }

    /// <summary>
    /// Searches live runs before ended ones with an ordinal compare. A null or empty id returns
    /// null without taking the lock.
    /// </summary>
    internal static QuestRun FindRun(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;
        lock (_lock)
        {
            foreach (var q in _runs)
                if (q.D.I == id)
                    return q;
            foreach (var q in _ended)
                if (q.D.I == id)
                    return q;
        }
        return null;
    }

    /// <summary>
    /// Returns the stored StatDto itself, which Stat and EndRun later change. An unknown or null
    /// key gets a fresh all-zero StatDto that is not stored.
    /// </summary>
    internal static StatDto StatsOf(string key)
    {
        lock (_lock)
            return key != null && _stats.TryGetValue(key, out var s) ? s : new StatDto { Q = key };
    }

    /// <summary>
    /// Creates and stores the entry on first use, so EndRun can increment counters of a quest that
    /// has never ended before.
    /// </summary>
    static StatDto Stat(string key)
    {
        lock (_lock)
        {
            if (!_stats.TryGetValue(key, out var s))
                _stats[key] = s = new StatDto { Q = key };
            return s;
        }
    }

    // ===== requirements (also what the offerings screen lists) =====

    internal static QuestFail FailAt(ModQuest q, string scope, int index)
    {
        // Scope "*" selects the quest-wide FailList, and any other scope is a stage id. An unknown
        // stage, a null quest or an index out of range gives null. HostFailClaim resolves its
        // "f|scope|i" codes through this.
        if (q == null || index < 0)
            return null;
        var list = scope == "*" ? q.FailList : q.StageById(scope)?.Fails;
        return list != null && index < list.Count ? list[index] : null;
    }

    /// <summary>
    /// A NaN bound turns the window off. When from &gt; to the window wraps past midnight: with
    /// from 22 and to 6, t = 23 and t = 3 pass and t = 12 fails. Equal bounds take the first
    /// branch, which no t satisfies.
    /// </summary>
    internal static bool InHours(float from, float to)
    {
        if (float.IsNaN(from) || float.IsNaN(to))
            return true;
        var t = Sod.Time.TimeOfDay;
        return from <= to ? t >= from && t < to : t >= from || t < to;
    }

    /// <summary>
    /// Returns null when the quest may be offered or started, otherwise the first failing reason as
    /// readable text. HostOffer and HostStart log that text, and the offerings screen shows it.
    /// </summary>
    internal static string Availability(ModQuest q, PlayerRef player, CitizenRef giver, OfferDef offer)
    {
        if (q == null || q.IsRemoved)
            return "the quest was removed";
        if (q.Mod.IsDisabled)
            return "its mod is disabled";
        if (q.Mod.IsSessionOff)
            return "its mod is off for this co-op session";
        if (!GameState.WorldReady)
            return "the world is not ready";
        // Counts every unended run of this quest in _runs, offered ones included. With
        // MaxActiveValue 1, a pending briefing already blocks a second offer.
        var active = 0;
        lock (_lock)
            foreach (var r in _runs)
                if (r.D.Q == q.Key && !r.IsEnded)
                    active++;
        if (active >= q.MaxActiveValue)
            return "it is already offered or running";
        var st = StatsOf(q.Key);
        var now = Sod.Time.Now.AbsoluteMinute;
        // Dividing minutes by MinutesPerDay gives day numbers. When the last completion and now
        // share a day number, a PerDay quest is refused until the next day.
        if (q.RepeatValue == QuestRepeat.Once && st.C > 0)
            return "it was already completed";
        if (q.RepeatValue == QuestRepeat.PerDay && st.L > 0 && st.L / TimeCalendar.MinutesPerDay == now / TimeCalendar.MinutesPerDay)
            return "it was already completed today";
        // The cooldown runs from X, which EndRun sets when any active run ends, failures and
        // abandonments included, not only completions.
        if (q.CooldownValue.TotalMinutes > 0 && st.X > 0 && now - st.X < q.CooldownValue.TotalMinutes)
            return "it is cooling down";
        // Each required id is resolved within the same mod's namespace, and that quest must have
        // at least one recorded completion.
        foreach (var req in q.RequiresList)
            if (StatsOf(QuestRegistry.KeyOf(q.Mod, req)).C == 0)
                return $"it requires '{req}' first";
        if (!InHours(q.HourFrom, q.HourTo))
            return "not at this hour";
        if (offer != null && !InHours(offer.From, offer.To))
            return "not at this hour";
        // Every When condition runs through the mod's Site. A condition that throws counts as
        // false, just like one that returns false.
        if (q.WhenList.Count > 0)
        {
            var info = new QuestOfferInfo
            {
                Quest = q,
                Player = player,
                Giver = giver,
                Now = Sod.Time.Now,
                TimesCompleted = st.C,
            };
            foreach (var when in q.WhenList)
                if (!q.Mod.Site($"Quest {q.Id} When").TryInvoke(() => when(info), out var ok)
                    || !ok)
                    return "a When condition is false";
        }
        return null;
    }

    // ===== mod requests (host applies, guests ask) =====

    static bool Ready(ModContext caller, string what)
    {
        // Shared gate for mod calls. A null caller is logged as ModRegistry.Unknown, and each
        // warning is logged only once per key.
        caller ??= ModRegistry.Unknown;
        if (!MainThreadQueue.IsMain)
        {
            caller.Log.Once("quest-offmain", what + " must be called on the main thread; the call was ignored.", LogLevel.Warning);
            return false;
        }
        if (!GameState.WorldReady)
        {
            caller.Log.Once("quest-notready", what + " before the world is ready is ignored.", LogLevel.Warning);
            return false;
        }
        return SharedWrites.Allow(caller, what);
    }

    /// <summary>
    /// On the host the run starts at once and is returned. On a guest the request goes out as
    /// OpStart and null is returned; the run appears later through OpState.
    /// </summary>
    internal static QuestRun RequestStart(ModContext caller, ModQuest q, PlayerRef acceptor, bool unused, CitizenRef giver)
    {
        if (q == null || !Ready(caller, $"Quest {q.Key} Start"))
            return null;
        if (Sod.Session.IsAuthority)
            return HostStart(q, acceptor, giver, null);
        // The host's OpStart handler honours P only for local messages. A remote guest always
        // becomes the acceptor itself.
        Send(new QuestMsg
        {
            O = OpStart, Q = q.Key, P = acceptor.Id, H = giver.Id,
        }, Target.Host);
        return null;
    }

    /// <summary>
    /// On the host the result says whether an offer run was created. On a guest it only says
    /// whether the OpOffer message was sent. N = -1 means no OfferDef.
    /// </summary>
    internal static bool RequestOffer(ModContext caller, ModQuest q, PlayerRef player, CitizenRef giver, OfferDef offer)
    {
        if (q == null || !Ready(caller, $"Quest {q.Key} Offer"))
            return false;
        if (Sod.Session.IsAuthority)
            return HostOffer(q, player, giver, offer) != null;
        return Send(new QuestMsg
        {
            O = OpOffer, Q = q.Key, P = player.Id, H = giver.Id,
            N = offer != null ? offer.Index : -1,
        }, Target.Host);
    }

    /// <summary>
    /// Guests send the command in X and its argument in Q. The host's OpControl handler then checks
    /// that the sender is the acceptor or the offered player.
    /// </summary>
    internal static bool Control(ModContext caller, QuestRun run, string cmd, string arg)
    {
        if (run == null || run.IsEnded || !Ready(caller, $"Quest run {run.Id} {cmd}"))
            return false;
        if (Sod.Session.IsAuthority)
            return HostControl(run, cmd, arg, PlayerRef.Local);
        return Send(new QuestMsg { O = OpControl, I = run.Id, X = cmd, Q = arg }, Target.Host);
    }

    /// <summary>
    /// Claim, ClaimFail and Choose all send run.D.N, the stage entry sequence. The host handlers
    /// drop the request when the run has moved to another stage entry since.
    /// </summary>
    internal static void Claim(QuestRun run, int goal)
    {
        if (Sod.Session.IsAuthority)
            HostClaim(run, run.D.N, goal, PlayerRef.Local);
        else
            Send(new QuestMsg { O = OpClaim, I = run.Id, N = run.D.N, G = goal }, Target.Host);
    }

    internal static void ClaimFail(QuestRun run, string code)
    {
        if (Sod.Session.IsAuthority)
            HostFailClaim(run, run.D.N, code, PlayerRef.Local);
        else
            Send(new QuestMsg { O = OpFailClaim, I = run.Id, N = run.D.N, X = code }, Target.Host);
    }

    internal static void Choose(QuestRun run, string stage, int choice)
    {
        if (Sod.Session.IsAuthority)
            HostChoice(run, run.D.N, stage, choice, PlayerRef.Local);
        else
            Send(new QuestMsg { O = OpChoice, I = run.Id, N = run.D.N, X = stage, G = choice }, Target.Host);
    }

    /// <summary>
    /// The sequence comes from the caller here, not from run.D.N.
    /// </summary>
    internal static void SendAnswers(QuestRun run, int seq, int goal, List<int> answers)
    {
        if (Sod.Session.IsAuthority)
            HostAnswer(run, seq, goal, answers, PlayerRef.Local);
        else
            Send(new QuestMsg { O = OpAnswer, I = run.Id, N = seq, G = goal, A = answers }, Target.Host);
    }

    /// <summary>The acceptor's answer to the briefing.</summary>
    internal static void AnswerBriefing(QuestRun run, bool accept)
    {
        // On the host the answer applies directly. A guest sends OpAccept or OpDecline, and the
        // host accepts only from the player the run was offered to.
        if (Sod.Session.IsAuthority)
        {
            if (accept)
                HostAccept(run, PlayerRef.Local);
            else
                HostDecline(run, PlayerRef.Local);
        }
        else
            Send(new QuestMsg { O = accept ? OpAccept : OpDecline, I = run.Id }, Target.Host);
    }

    /// <summary>
    /// Per-player item counts keyed by role name, stored in run.Counts under the reporter's id.
    /// ItemLost reads them to tell whether anyone still holds a quest item.
    /// </summary>
    internal static void ReportCounts(QuestRun run, Dictionary<string, int> counts)
    {
        if (Sod.Session.IsAuthority)
            run.Counts[PlayerRef.Local.Id] = counts;
        else
            Send(new QuestMsg { O = OpCounts, I = run.Id, Cn = counts }, Target.Host);
    }

    /// <summary>
    /// Serializes the message to UTF-8 JSON. Any exception is logged once and turned into false, so
    /// callers never see a throw from a send. player is used with Target.Player.
    /// </summary>
    internal static bool Send(QuestMsg msg, Target to, ushort player = 0)
    {
        try
        {
            return KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(msg), to, player, true);
        }
        catch (Exception e)
        {
            Kit.Self?.Log.Once("quest-send", "Quests: send failed: " + Guard.Unwrap(e).Message, LogLevel.Warning);
            return false;
        }
    }

    // ===== host: starting & offering =====

    static QuestRun NewRun(ModQuest q)
    {
        // The counter is read and then incremented, so the first run after a reset gets "key#1".
        // Handle's OpGive recovers the key by splitting on '#'.
        return new QuestRun(new RunDto { I = q.Key + "#" + _next++, Q = q.Key }, q);
    }

    /// <summary>The host's offer roll for one player: the run stays pending
    /// until they accept the briefing.</summary>
    internal static QuestRun HostOffer(ModQuest q, PlayerRef player, CitizenRef giver, OfferDef offer)
    {
        // The offer is refused with a log line when Availability fails or the player already has
        // an open briefing for any quest.
        var why = Availability(q, player, giver, offer);
        if (why != null)
        {
            q.Mod.Log.Info($"Quest {q.Id} not offered to {player}: {why}.");
            return null;
        }
        lock (_lock)
            foreach (var r in _runs)
                if (r.State == QuestState.Offered && r.D.O == player.Id)
                {
                    q.Mod.Log.Info($"Quest {q.Id} not offered: {player} has an open briefing.");
                    return null;
                }
        // The run gets an id here even if role resolution then fails; such a run is never added or
        // broadcast.
        var run = NewRun(q);
        run.D.S = (byte)QuestState.Offered;
        run.D.O = player.Id;
        // OfferedAt starts the OfferTimeout clock that HostCheck compares against.
        run.OfferedAt = Ticks.Now;
        if (offer != null)
            run.D.V["$offer"] = offer.Index.ToString();
        if (!QuestRoles.Resolve(run, player, giver))
            return null;
        lock (_lock)
            _runs.Add(run);
        // Offered is queued as an event and Commit broadcasts the pending run, so the briefing
        // appears on the offered player's side.
        Event(run, EvOffered, player);
        Commit(run);
        return run;
    }

    /// <summary>Host-preset start (standalone / <see cref="QuestObjective.Run"/>):
    /// skips the briefing, resolves roles from the fixed bindings.</summary>
    internal static QuestRun HostStartFixed(ModQuest q, PlayerRef acceptor,
        Dictionary<string, int> fixedRoles)
    {
        // Skips Availability and the briefing and works only on the authority. Fixed bindings are
        // set before Resolve so that Resolve can use them.
        if (q == null || q.IsRemoved || !Sod.Session.IsAuthority)
            return null;
        var run = NewRun(q);
        run.Fixed = fixedRoles;
        if (!QuestRoles.Resolve(run, acceptor, CitizenRef.None))
            return null;
        lock (_lock)
            _runs.Add(run);
        HostAccept(run, acceptor);
        return run;
    }

    /// <summary>Host start for one player (lobby request or pickup give).</summary>
    internal static QuestRun HostStart(ModQuest q, PlayerRef acceptor, CitizenRef giver, OfferDef offer)
    {
        // Like HostOffer but without the open-briefing check and without a pending state: the run
        // goes straight to HostAccept.
        var why = Availability(q, acceptor, giver, offer);
        if (why != null)
        {
            q.Mod.Log.Info($"Quest {q.Id} not started for {acceptor}: {why}.");
            return null;
        }
        var run = NewRun(q);
        if (!QuestRoles.Resolve(run, acceptor, giver))
            return null;
        lock (_lock)
            _runs.Add(run);
        HostAccept(run, acceptor);
        return run;
    }

    /// <summary>Accept: active state, the case, the first stage.</summary>
    static void HostAccept(QuestRun run, PlayerRef player)
    {
        // Returns without change for a removed definition or a run that is already active or
        // ended, so a repeated accept does nothing.
        var q = run.Def;
        if (q == null || run.IsEnded || run.IsActive)
            return;
        run.D.S = (byte)QuestState.Active;
        // A is the acceptor, O is cleared because the briefing is closed, T is the accept minute
        // and C the case name.
        run.D.A = player.Id;
        run.D.O = 0;
        run.D.T = Sod.Time.Now.AbsoluteMinute;
        run.D.C = CaseName(run);
        // CaseCheck waits CaseWait from here for the case to appear before it creates one itself.
        run.CaseSince = Ticks.Now;
        Event(run, EvAccepted, player);
        // A null stage selects item roles whose AtStage is null, which are the items placed at
        // acceptance.
        PlaceItems(run, null);
        // The first stage entry raises D.N from 0 to 1 and sets up its goals, orders and
        // objectives.
        if (q.StageList.Count > 0)
            EnterStage(run, q.StageList[0], player);
        // OnAccepted runs after the first stage is entered, so the hook sees that stage's state.
        // Commit then broadcasts everything together.
        Hook(run, q.AcceptedHook, player, "OnAccepted");
        Commit(run);
    }

    static void HostDecline(QuestRun run, PlayerRef player)
    {
        if (run.State != QuestState.Offered || run.D.O != player.Id)
            return; // someone else's offer reads as none: no leak
        // EndRun makes no stat change for a run that was never active, so declining starts no
        // cooldown.
        EndRun(run, QuestState.Declined, "declined", player);
        Commit(run);
    }

    /// <summary>The case name: the quest's display name, made unique on
    /// the board (and against other runs) by a number — repeats of one
    /// quest coexist. Client names are never trusted; the host names.</summary>
    static string CaseName(QuestRun run)
    {
        // Uses the trimmed title, or the quest id when the title is null or blank. It returns the
        // first free candidate of "name", "name (2)", "name (3)" and so on, checked against cases
        // on the board and against the C of every other unended run, case-insensitively.
        var title = run.Def.Title.Resolve() ?? run.Def.Id;
        var name = title.Trim();
        if (name.Length == 0)
            name = run.Def.Id;
        var candidate = name;
        for (var i = 2; i < 100; i++)
        {
            var taken = CasesImpl.Find(candidate) != null;
            lock (_lock)
                foreach (var r in _runs)
                    if (!ReferenceEquals(r, run) && !r.IsEnded
                        && string.Equals(r.D.C, candidate, StringComparison.OrdinalIgnoreCase))
                        taken = true;
            if (!taken)
                return candidate;
            candidate = name + " (" + i + ")";
        }
        return candidate;
    }

    /// <summary>Items of the stage: place the preset near its named role.</summary>
    static void PlaceItems(QuestRun run, string stage)
    {
        // Only item roles with a placement and an AtStage equal (ordinal, null matching null) to
        // the given stage are delivered.
        foreach (var role in run.Def.RoleList)
        {
            if (role.Kind != RoleKind.Item || role.Placement == ItemDelivery.None
                || !string.Equals(role.AtStage, stage, StringComparison.Ordinal))
                continue;
            switch (role.Placement)
            {
                case ItemDelivery.GiveAcceptor:
                    SendGive(run, role.PresetName, run.Acceptor);
                    break;
                case ItemDelivery.GiveAll:
                    // Each connected player gets their own OpGive for the preset.
                    foreach (var p in Players())
                        SendGive(run, role.PresetName, p);
                    break;
                case ItemDelivery.SpawnAt:
                    QuestWorld.SpawnInto(run, role.Name, role.Custom, role.Preset,
                        run.Place(role.PlaceRole));
                    break;
                case ItemDelivery.SpawnInHome:
                    // The preset goes to the address of the placing role's citizen. When that
                    // citizen or its home is missing, a default place is passed on.
                    var holder = run.Citizen(role.PlaceRole).Native;
                    var home = holder != null ? holder.Home() : default;
                    var place = home.IsValid ? new QuestPlace(QuestPlaceKind.Address, home.Id) : default;
                    QuestWorld.SpawnInto(run, role.Name, role.Custom, role.Preset, place);
                    break;
            }
        }
    }

    /// <summary>The host -> one player: receive the quest item preset.</summary>
    internal static void SendGive(QuestRun run, string preset, PlayerRef player)
    {
        // Nothing is sent for an empty preset or an invalid player. The receiver's OpGive handler
        // works out the owning mod from the run id.
        if (string.IsNullOrEmpty(preset) || !player.IsValid)
            return;
        Send(new QuestMsg
        {
            O = OpGive, I = run.Id, Q = preset,
        }, Target.Player, player.Id);
    }

    /// <summary>The connected players (host included).</summary>
    internal static List<PlayerRef> Players()
    {
        // When SessionState lists no ids, the local player stands in. The list is therefore never
        // empty, which AllIn, MessageOffers and the Divided split in SendRewards depend on.
        var list = new List<PlayerRef>();
        foreach (var id in SessionState.PlayerIds)
            list.Add(new PlayerRef(id));
        if (list.Count == 0)
            list.Add(PlayerRef.Local);
        return list;
    }

    // ===== host: stages =====

    static void EnterStage(QuestRun run, StageDef s, PlayerRef by)
    {
        // N rises on every stage entry, retries and re-entries included, so claims stamped with an
        // older N are dropped by the host handlers.
        var now = Sod.Time.Now.AbsoluteMinute;
        run.D.N++;
        run.D.G = s.Id;
        run.D.E = now;
        // D is an absolute deadline minute, and 0 means none. Entering at minute 600 with a
        // 30-minute deadline gives 630.
        run.D.D = s.Deadline.TotalMinutes > 0 ? now + s.Deadline.TotalMinutes : 0;
        // A fresh GoalDto per goal, index-aligned with s.Goals, so no progress carries over from
        // an earlier entry.
        run.D.Gs = new List<GoalDto>();
        for (var i = 0; i < s.Goals.Count; i++)
        {
            var gd = new GoalDto { M = new List<ushort>() };
            // Answer questions: the shuffle is per person and sticks all
            // stage long; what one player pressed, the others must hear.
            if (s.Goals[i].KindValue == QuestGoalKind.Answer)
                QuestRoles.PrepareQuestions(run, s.Goals[i], gd);
            run.D.Gs.Add(gd);
        }
        // Clears the TooFar and NoticedBy timers and the item-lost grace, so the new stage starts
        // its own clocks.
        run.FarSince.Clear();
        run.LostSince = -1;
        // Asks AddObjectives to create the case objectives. If the case does not exist yet,
        // CaseCheck retries each poll.
        run.ObjectivesPending = true;
        Event(run, EvStageStarted, by, s.Id);
        PlaceItems(run, s.Id);
        if (s.Illegal)
        {
            // The flag lives in the DTO so that ExitStage, Cleanup and Rehydrate know illegality
            // has to be retracted or resent.
            run.D.Il = true;
            SendIllegal(run, true);
        }
        Hook(run, s.Enter, by, $"stage {s.Id} OnEnter");
        IssueOrders(run, s);
        AddObjectives(run);
        run.Dirty = true;
    }

    /// <summary>Issues a stage's orders (after the hook. so orders can use
    /// state the hook just set). Orders ride the normal order layer:
    /// priorities, testimony, outcomes — and the stage remembers them so
    /// leaving the stage cancels what the quest still owns.</summary>
    internal static void IssueOrders(QuestRun run, StageDef s)
    {
        if (s == null || s.Orders.Count == 0)
            return;
        // Every order function gets the acceptor's context and runs through the mod's Site. Roles
        // without a valid citizen are skipped. Each returned order is stored with the current
        // stage sequence and marked as the quest's own.
        var ctx = new QuestContext(run, run.Acceptor);
        foreach (var (role, fn) in s.Orders)
        {
            var c = run.Citizen(role);
            if (!c.IsValid)
                continue;
            CitizenOrder o = null;
            run.Def.Mod.Site($"Quest {run.Def.Id} order").Invoke(() => o = fn(c, ctx));
            if (o != null)
                run.Orders.Add((o, run.D.N, true));
        }
    }

    static void ExitStage(QuestRun run, StageDef s, PlayerRef by)
    {
        if (s != null)
            Hook(run, s.Exit, by, $"stage {s.Id} OnExit");
        // The quest's own orders (and the triggers' follows) lapse.
        for (var i = run.Orders.Count - 1; i >= 0; i--)
        {
            // The loop goes backwards so that RemoveAt does not skip entries. Entries not marked
            // as the quest's own stay for Cleanup to cancel when the run ends.
            var (o, _, mine) = run.Orders[i];
            if (!mine)
                continue;
            run.Orders.RemoveAt(i);
            try
            {
                if (o != null && o.IsActive)
                    o.Cancel();
            }
            catch
            {
                // already gone
            }
        }
        // Spawned props of this stage conclude.
        var seq = run.D.N;
        QuestWorld.RemoveSpawned(run, sp => sp.St && sp.N == seq);
        // Objectives of this StageDef's goals follow the stage.
        foreach (var gd in run.D.Gs)
            if (!gd.D && !string.IsNullOrEmpty(gd.O))
            {
                try
                {
                    var obj = ObjectiveEngine.Find(gd.O);
                    if (obj is { IsActive: true })
                        obj.Cancel();
                }
                catch
                {
                    // already gone
                }
            }
        // Illegality ends with the stage and is retracted on every peer.
        if (run.D.Il)
        {
            run.D.Il = false;
            SendIllegal(run, false);
        }
    }

    static void CompleteStageNow(QuestRun run, PlayerRef by)
    {
        // The next target is picked in order: Finish means "$complete", then Branch's result, then
        // s.Next, then the following stage in the list. The last stage falls to "$complete"; for
        // example index 2 of 3 stages completes the quest, and index 0 moves to StageList[1].
        var s = run.Def?.StageById(run.D.G);
        if (s == null)
            return;
        Event(run, EvStageCompleted, by, s.Id);
        var next = s.Finish ? "$complete" : null;
        if (next == null && s.Branch != null)
        {
            var ctx = new QuestContext(run, by);
            // A Branch that throws or returns null falls through to Next and the list order.
            if (run.Def.Mod.Site($"Quest {run.Def.Id} Branch").TryInvoke(() => s.Branch(ctx), out var b))
                next = b;
        }
        next ??= s.Next;
        next ??= s.Index + 1 < run.Def.StageList.Count ? run.Def.StageList[s.Index + 1].Id : "$complete";
        // Exit runs before Transition, so OnExit and the release of the old stage's orders, props
        // and objectives come before the next stage enters or the run ends.
        ExitStage(run, s, by);
        Transition(run, next, by);
    }

    static void Transition(QuestRun run, string target, PlayerRef by)
    {
        // "$complete" and "$fail" are reserved targets. Any other value must be a stage id of this
        // quest.
        if (target == "$complete")
        {
            EndRun(run, QuestState.Completed, null, by);
            return;
        }
        if (target == "$fail")
        {
            // D.R may already hold the reason a choice or control set ("c|stage|i" or "!arg").
            // Otherwise "custom" is used.
            EndRun(run, QuestState.Failed, run.D.R ?? "custom", by);
            return;
        }
        var s = run.Def.StageById(target);
        if (s == null)
        {
            run.Def.Mod.Log.Warning($"Quest {run.Id}: there is no stage '{target}'; the quest fails.");
            EndRun(run, QuestState.Failed, "custom", by);
            return;
        }
        EnterStage(run, s, by);
    }

    /// <summary>Processes pending jumps at commit time. A bounded loop: a
    /// stage chain cannot recurse the stack; going around twice without
    /// moving changes nothing anyway.</summary>
    static void ProcessJump(QuestRun run)
    {
        // At most 16 jumps per commit. Jump is cleared before each step, so a hook run during the
        // transition can set the next one. The loop stops once the run is no longer active, and
        // the final clear drops anything still pending after 16.
        for (var i = 0; i < 16 && run.Jump != null; i++)
        {
            var target = run.Jump;
            run.Jump = null;
            if (!run.IsActive || run.Def == null)
                break;
            var by = run.Acceptor;
            // Ending targets go straight to Transition, because EndRun exits an active stage
            // itself. Stage targets exit the current stage first.
            if (target == "$fail" || target == "$complete")
                Transition(run, target, by);
            else
            {
                ExitStage(run, run.Def.StageById(run.D.G), by);
                Transition(run, target, by);
            }
        }
        run.Jump = null;
    }

    static void RetryStage(QuestRun run, PlayerRef by)
    {
        var s = run.Def.StageById(run.D.G);
        if (s == null)
            return;
        // Rt counts retries. Exit then enter of the same stage raises N and rebuilds every goal
        // from scratch.
        run.D.Rt++;
        ExitStage(run, s, by);
        EnterStage(run, s, by);
    }

    // ===== host: goals & defeats =====

    /// <summary>The role whose place marks this goal on the board.</summary>
    internal static string MarkerRole(QuestGoal g)
    {
        // Goal kinds not listed get no marker, and AddObjectives then creates their objective as
        // Manual.
        switch (g.KindValue)
        {
            case QuestGoalKind.GoTo:
                return g.A;
            case QuestGoalKind.Deliver:
                return g.B; // recipient role only; target = player is acceptor-implied
            case QuestGoalKind.Restrain:
            case QuestGoalKind.Killed:
            case QuestGoalKind.KnockedOut:
                return g.A;
            default:
                return null;
        }
    }

    /// <summary>Ensures every goal of the current stage exists as a case
    /// objective at the current step.</summary>
    static void AddObjectives(QuestRun run)
    {
        // The pending flag is cleared only after the case and stage are found, so a call that
        // bails out early is repeated by CaseCheck on later polls.
        if (!run.ObjectivesPending || string.IsNullOrEmpty(run.D.C))
            return;
        var c = CasesImpl.Find(run.D.C);
        if (c == null)
            return;
        var stage = run.Def.StageById(run.D.G);
        if (stage == null)
            return;
        run.ObjectivesPending = false;
        var args = QuestText.ObjectiveArgs(run);
        // The bound is the smaller of the definition's goals and the run's GoalDtos, so the two
        // lists may differ in length without an out-of-range read.
        for (var i = 0; i < stage.Goals.Count && i < run.D.Gs.Count; i++)
        {
            var gd = run.D.Gs[i];
            var def = stage.Goals[i].Objective;
            // Goals that already have an objective id are skipped, so after Rehydrate only the
            // missing ones are added.
            if (def == null || !string.IsNullOrEmpty(gd.O))
                continue;
            try
            {
                var marker = MarkerRole(stage.Goals[i]);
                var place = marker != null ? run.Place(marker) : default;
                // The marker role's place becomes the objective's goal when valid. Otherwise the
                // objective is Manual.
                var obj = def.AddTo(c, place.IsValid ? place.AsGoal : ObjectiveGoal.Manual, args);
                if (obj == null)
                    continue;
                gd.O = obj.Id;
                // A goal completed before its objective existed is completed right away, so the
                // board matches the run.
                if (gd.D)
                    obj.Complete();
            }
            catch (Exception e)
            {
                // The failure is logged once per run id. Later goals of the stage are still tried.
                Kit.Self?.Log.Once("quest-obj:" + run.Id,
                    "Quests: objectives for " + run.Id + " failed: " + Guard.Unwrap(e).Message, LogLevel.Warning);
            }
        }
        run.Dirty = true;
    }

    /// <summary>Marks one goal done and feeds its marker objective.</summary>
    static void MarkGoal(QuestRun run, int i, PlayerRef by)
    {
        // Marking a goal that is already done does nothing: no second event and no second OpTake.
        var gd = run.D.Gs[i];
        if (gd.D)
            return;
        gd.D = true;
        // B records who completed the goal. A valid player also becomes D.F, the finisher that
        // SendRewards and QueueChained use.
        gd.B = by.Id;
        if (by.IsValid)
            run.D.F = by.Id; // last one done closes a case
        Event(run, EvGoal, by, run.D.G, i);
        if (!string.IsNullOrEmpty(gd.O))
        {
            try
            {
                var obj = ObjectiveEngine.Find(gd.O);
                if (obj is { IsActive: true })
                    obj.Complete();
            }
            catch
            {
                // already gone
            }
        }
        // A Deliver goal releases the item from the bearer too — case and
        // world agree the quest has been delivered.
        var goal = run.Def.StageById(run.D.G)?.Goals[i];
        // A completed Deliver goal sends OpTake for one unit of the preset of role A to the player
        // who delivered it.
        if (goal != null && goal.KindValue == QuestGoalKind.Deliver && by.IsValid)
            Send(new QuestMsg
            {
                O = OpTake, I = run.Id, Q = run.ItemPreset(goal.A), N = 1,
            }, Target.Player, by.Id);
        run.Dirty = true;
    }

    static void HostClaim(QuestRun run, int seq, int i, PlayerRef from)
    {
        // The claim must match the current stage entry and a valid goal index.
        if (run == null || !run.IsActive || run.Def == null || run.D.N != seq
            || i < 0 || i >= run.D.Gs.Count)
            return;
        var stage = run.Def.StageById(run.D.G);
        if (stage == null || i >= stage.Goals.Count)
            return;
        var g = stage.Goals[i];
        var gd = run.D.Gs[i];
        // Only goals judged on clients (IsLocal) accept claims. Goals the host judges, and goals
        // already done, ignore them.
        if (!g.IsLocal || gd.D)
            return;
        // The answering player (or, for All-Players goals, any player).
        if (g.Rule == QuestCompletion.Acceptor && from.Id != run.D.A)
            return;
        // M collects each claiming player once, and the change alone makes the run dirty.
        if (!gd.M.Contains(from.Id))
        {
            gd.M.Add(from.Id);
            run.Dirty = true;
        }
        // For All-Players goals a partial set commits its progress and waits. With three players
        // and two claims, AllIn is false until the third claim or HostCheck sees the full set.
        if (g.Rule == QuestCompletion.AllPlayers && !AllIn(gd.M))
        {
            Commit(run);
            return;
        }
        MarkGoal(run, i, from);
        CheckStage(run, from);
        Commit(run);
    }

    /// <summary>Do these recorded players cover the session?</summary>
    static bool AllIn(List<ushort> met)
    {
        // Only players currently in the session count. Ids in met of players who left do not
        // matter, and a player who left cannot block the goal.
        foreach (var p in Players())
            if (!met.Contains(p.Id))
                return false;
        return true;
    }

    /// <summary>A lobby control completing a goal by key (or index); its
    /// marker objective completes with it.</summary>
    internal static bool HostCompleteGoal(QuestRun run, string keyOrIndex, PlayerRef by)
    {
        // Keys match case-insensitively, and with duplicate keys the last match wins. A number is
        // used as an index only when no key matched: "2" picks index 2 if no goal is keyed "2".
        // The caller runs CheckStage.
        if (run == null || !run.IsActive || run.Def == null || !Sod.Session.IsAuthority)
            return false;
        var stage = run.Def.StageById(run.D.G);
        if (stage == null)
            return false;
        var idx = -1;
        for (var i = 0; i < stage.Goals.Count; i++)
            if (stage.Goals[i].KeyValue.Length > 0
                && string.Equals(stage.Goals[i].KeyValue, keyOrIndex, StringComparison.OrdinalIgnoreCase))
                idx = i;
        if (idx < 0 && int.TryParse(keyOrIndex, out var n) && n >= 0 && n < stage.Goals.Count)
            idx = n;
        if (idx < 0 || idx >= run.D.Gs.Count || run.D.Gs[idx].D)
            return false;
        MarkGoal(run, idx, by);
        return true;
    }

    static void CheckStage(QuestRun run, PlayerRef by)
    {
        if (!run.IsActive)
            return;
        var s = run.Def.StageById(run.D.G);
        if (s == null)
            return;
        bool done;
        // Any: one done goal completes the stage. Otherwise every goal must be done, and an empty
        // list counts as done.
        if (s.Any)
        {
            // The first goal to complete completes the stage (no goals:
            // only choices, so the stage waits for a pressed action).
            done = false;
            for (var i = 0; i < run.D.Gs.Count; i++)
                if (run.D.Gs[i].D)
                {
                    done = true;
                    break;
                }
        }
        else
        {
            done = true;
            for (var i = 0; i < run.D.Gs.Count; i++)
                if (!run.D.Gs[i].D)
                {
                    done = false;
                    break;
                }
        }
        // A stage with no goals completes only when it also has no choices. Stages with choices
        // wait for HostChoice or a jump.
        if (s.Goals.Count == 0)
            done = s.Choices.Count == 0; // choices (or a jump) decide otherwise
        if (done)
            CompleteStageNow(run, by);
    }

    /// <summary>A stage choice: its hook, then its transition.</summary>
    static void HostChoice(QuestRun run, int seq, string stage, int index, PlayerRef from)
    {
        // The choice must come from the current stage entry and name the current stage id, so a
        // stale press is dropped.
        if (run == null || !run.IsActive || run.Def == null
            || run.D.N != seq || run.D.G != stage)
            return;
        var s = run.Def.StageById(stage);
        if (s == null || index < 0 || index >= s.Choices.Count)
            return;
        var c = s.Choices[index];
        // The last pick shows on the board and stays in the save.
        run.D.V["choice." + stage] = JsonSerializer.Serialize(index);
        var ctx = new QuestContext(run, from);
        // Do runs first. If it set a jump, that jump wins and the choice's own Fail, Complete or
        // Then is skipped.
        if (c.Do != null)
            run.Def.Mod.Site($"Quest {run.Def.Id} choice").Invoke(() => c.Do(ctx));
        if (run.Jump == null)
        {
            if (c.Fail)
            {
                // The reason records the stage and choice, for example "c|intro|1", and the run
                // fails at commit through ProcessJump.
                run.D.R = "c|" + stage + "|" + index;
                run.Jump = "$fail";
            }
            else if (c.Complete)
                run.Jump = "$complete";
            else if (c.Then != null)
                run.Jump = c.Then;
            else if (s.Goals.Count == 0)
                CompleteStageNow(run, from);
        }
        run.Dirty = true;
        Commit(run);
    }

    /// <summary>The acceptor's answers for one Answer goal of the current
    /// stage: checked against the stored permutation. A wrong set fails
    /// the quest when the goal's WrongFails is set.</summary>
    static void HostAnswer(QuestRun run, int seq, int i, List<int> answers, PlayerRef from)
    {
        if (run == null || !run.IsActive || run.Def == null || run.D.N != seq
            || i < 0 || i >= run.D.Gs.Count || answers == null)
            return;
        var stage = run.Def.StageById(run.D.G);
        var g = stage != null && i < stage.Goals.Count ? stage.Goals[i] : null;
        var gd = run.D.Gs[i];
        // gd.C holds the expected answers that PrepareQuestions stored. More answers than the
        // larger of 64 and the expected count are refused.
        if (g == null || g.KindValue != QuestGoalKind.Answer || gd.D || gd.C == null
            || answers.Count > Math.Max(64, gd.C.Count))
            return;
        // Correct means same length and equal at every index. For C = [2,0] and answers [2,1]: k=0
        // matches and k becomes 1, then k=1 gives 1 ≠ 0, correct turns false and the loop stops.
        var correct = answers.Count == gd.C.Count;
        for (var k = 0; correct && k < gd.C.Count; correct = answers[k] == gd.C[k], k++)
        {
        }
        // The given answers ride the save with the run.
        run.D.V["answers." + run.D.G + "." + i] = JsonSerializer.Serialize(answers);
        if (correct)
        {
            MarkGoal(run, i, from);
            CheckStage(run, from);
        }
        else if (g.WrongFails)
        {
            // With WrongFails set, one wrong set fails the whole quest with reason "wrong".
            EndRun(run, QuestState.Failed, "wrong", from);
        }
        else
        {
            // A wrong answer that shrugs off: the goal stays open, and
            // the person who erred hears it in text.
            HudService.Send(run.Def.Mod, HudService.Kind.Header, QuestText.WrongReport,
                NotifyStyle.Warn, null, null, 0f, Audience.Player(from));
        }
        run.Dirty = true;
        Commit(run);
    }

    /// <summary>Host-applied failure: its own reaction (host-narrated),
    /// then the stage's verdict (or a threaded retry).</summary>
    static void ApplyFail(QuestRun run, QuestFail f, string code, PlayerRef by)
    {
        // RetryStage takes precedence over ThenStage, and a fail with neither (or no QuestFail at
        // all) ends the run as Failed with the given code.
        if (!run.IsActive)
            return;
        if (f != null && f.RetryStage)
        {
            // The retry header goes out without an audience argument, and the stage then restarts
            // with a new sequence.
            HudService.Send(run.Def.Mod, HudService.Kind.Header, QuestText.Reason(run, code), NotifyStyle.Warn);
            RetryStage(run, by);
            return;
        }
        if (f != null && f.ThenStage != null)
        {
            ExitStage(run, run.Def.StageById(run.D.G), by);
            Transition(run, f.ThenStage, by);
            return;
        }
        EndRun(run, QuestState.Failed, code, by);
    }

    /// <summary>A claim from a guest: the code carries (criterion, index)
    /// — "f|{scope}|{i}" a stage/quest fail — and is verified.</summary>
    static void HostFailClaim(QuestRun run, int seq, string code, PlayerRef from)
    {
        if (run == null || !run.IsActive || run.Def == null || run.D.N != seq
            || string.IsNullOrEmpty(code))
            return;
        // Codes look like "f|*|0" (the quest-wide first fail) or "f|stage2|1". Anything else is
        // ignored.
        var parts = code.Split('|');
        if (parts.Length != 3 || parts[0] != "f" || !int.TryParse(parts[2], out var fi))
            return;
        // The scope must be quest-wide or the current stage, so a claim for a stage already left
        // does nothing.
        if (parts[1] != "*" && parts[1] != run.D.G)
            return;
        var f = FailAt(run.Def, parts[1], fi);
        if (f == null || !f.IsLocal)
            return; // host-judged victory conditions are not forced remotely
        ApplyFail(run, f, code, from);
        Commit(run);
    }

    /// <summary>A lobby control applied to a run (host applies; the
    /// tracker shows the result).</summary>
    internal static bool HostControl(QuestRun run, string cmd, string arg, PlayerRef from)
    {
        // Returns false for ended or undefined runs, unknown commands, and goto, complete or fail
        // on a run that is not active. goto, complete and fail only set Jump, which the Commit at
        // the end carries out.
        if (run == null || run.IsEnded || run.Def == null)
            return false;
        switch (cmd)
        {
            case "abandon":
                // Abandoning a pending offer counts as declining it, so no stats change.
                if (run.State == QuestState.Offered)
                    EndRun(run, QuestState.Declined, "declined", from);
                else
                    EndRun(run, QuestState.Abandoned, "abandoned", from);
                break;
            case "goto":
                if (!run.IsActive || run.Def.StageById(arg) == null)
                    return false;
                run.Jump = arg;
                break;
            case "complete":
                if (!run.IsActive)
                    return false;
                run.Jump = "$complete";
                break;
            case "fail":
                if (!run.IsActive)
                    return false;
                // A mod-given reason is prefixed with "!" to keep it apart from the default
                // "custom".
                run.D.R = string.IsNullOrEmpty(arg) ? "custom" : "!" + arg;
                run.Jump = "$fail";
                break;
            case "goal":
                // by key (or index): the tested goal, completed
                if (!HostCompleteGoal(run, arg, from))
                    return false;
                // The goal alone does not complete the stage; CheckStage decides that here.
                CheckStage(run, from);
                break;
            default:
                return false;
        }
        Commit(run);
        return true;
    }

    internal static void EndRun(QuestRun run, QuestState state, string reason, PlayerRef by)
    {
        // Ending is idempotent: a second EndRun on the same run returns at once.
        if (run.IsEnded)
            return;
        var wasActive = run.IsActive;
        var q = run.Def;
        // Only an active run has a stage to exit. An offered run goes straight to its end state.
        if (wasActive && q != null)
            ExitStage(run, q.StageById(run.D.G), by);
        run.D.S = (byte)state;
        run.D.R = reason;
        // The stage, deadline and pending jump are cleared, so nothing steps this run after it
        // ends.
        run.D.G = "";
        run.D.D = 0;
        run.Jump = null;
        // Without a finisher from any goal, the ending player finishes the quest, or the acceptor
        // when the ending had no player (deadline, case closed).
        if (state == QuestState.Completed && !run.Finisher.IsValid)
            run.D.F = by.IsValid ? by.Id : run.D.A; // last one done closes the case
        if (wasActive)
            Cleanup(run);
        // Stats change only for runs that were active: the end minute for cooldowns, plus
        // completion or failure counts. Declines and removals of offers leave them untouched.
        if (q != null && wasActive)
        {
            var st = Stat(q.Key);
            var now = Sod.Time.Now.AbsoluteMinute;
            st.X = now;
            if (state == QuestState.Completed)
            {
                st.C++;
                st.L = now;
            }
            else if (state == QuestState.Failed)
                st.F++;
        }
        // Every state other than Abandoned, Failed and Completed, Declined included, maps to
        // EvDeclined.
        Event(run, state switch
        {
            QuestState.Abandoned => EvAbandoned,
            QuestState.Failed => EvFailed,
            QuestState.Completed => EvCompleted,
            _ => EvDeclined,
        }, by, null, -1, reason);
        if (q == null)
            return;
        // Rewards go out before OnCompleted runs, and chained offers are queued for the next host
        // poll rather than started inside this end.
        if (state == QuestState.Completed)
        {
            SendRewards(run);
            Hook(run, q.CompletedHook, by, "OnCompleted");
            QueueChained(run);
        }
        else if (state == QuestState.Failed)
            Hook(run, q.FailedHook, by, "OnFailed");
        else if (state == QuestState.Abandoned)
            Hook(run, q.AbandonedHook, by, "OnAbandoned");
    }

    /// <summary>Ending concludes what the quest spawned and unlocked.</summary>
    static void Cleanup(QuestRun run)
    {
        // Cancels every recorded order, including ones not marked as the quest's own.
        foreach (var (o, _, _) in run.Orders)
        {
            try
            {
                if (o != null && o.IsActive)
                    o.Cancel();
            }
            catch
            {
                // already gone
            }
        }
        run.Orders.Clear();
        QuestWorld.RemoveSpawned(run, _ => true);
        // Each dialog the run unlocked (key K for citizen H) is locked again, and the list is
        // emptied so a second cleanup finds nothing.
        if (run.D.U.Count > 0)
        {
            var dialogs = Sod.Content.Dialogs;
            foreach (var u in run.D.U)
                foreach (var d in dialogs)
                    if (d.Key == u.K)
                        try
                        {
                            d.Lock(CitizenRef.FromRaw(u.H));
                        }
                        catch
                        {
                            // already gone
                        }
            run.D.U.Clear();
        }
        if (run.D.Il)
        {
            run.D.Il = false;
            SendIllegal(run, false);
        }
        // Custom-preset items leave everyone's inventory.
        if (run.Def != null)
            foreach (var role in run.Def.RoleList)
                if (role.Kind == RoleKind.Item && role.Custom != null && !role.Keep)
                    Send(new QuestMsg
                    {
                        O = OpTake,
                        I = run.Id,
                        Q = role.Custom.PresetName,
                        N = int.MaxValue,
                    }, Target.All);
    }

    /// <summary>Money / lockpicks / credit to the finisher, everything to
    /// the acceptor or everyone (the lobby's stake: the host settles with
    /// the host, each client with its own player).</summary>
    static void SendRewards(QuestRun run)
    {
        // Builds one RewardDto per player and sends it only to that player. Players whose share is
        // entirely zero get no message.
        var r = run.Def.RewardValue;
        var players = Players();
        // The finisher falls back to the acceptor when no goal recorded one.
        var finisher = run.Finisher.IsValid ? run.Finisher : run.Acceptor;
        foreach (var p in players)
        {
            RewardDto d = new();
            switch (r.Split)
            {
                case QuestSplit.Everyone:
                    d.M = r.Money;
                    d.L = r.Lockpicks;
                    d.C = r.Credit;
                    d.It = r.HasItems;
                    break;
                case QuestSplit.Finisher:
                case QuestSplit.Acceptor:
                    // Only the chosen player gets the full reward. Everyone else is skipped before
                    // any send.
                    var who = r.Split == QuestSplit.Finisher ? finisher : run.Acceptor;
                    if (p != who)
                        continue;
                    d.M = r.Money;
                    d.L = r.Lockpicks;
                    d.C = r.Credit;
                    d.It = r.HasItems;
                    break;
                case QuestSplit.Divided:
                    // equal parts; the finisher also gets the remainder
                    // and the items
                    var n = players.Count;
                    var isF = p == finisher;
                    // Integer parts with the remainder going to the finisher: money 100 among 3
                    // players gives 33 each and 34 to the finisher. Items go to the finisher only.
                    // n is never zero because Players always returns at least one.
                    d.M = r.Money / n + (isF ? r.Money % n : 0);
                    d.L = r.Lockpicks / n + (isF ? r.Lockpicks % n : 0);
                    d.C = r.Credit / n + (isF ? r.Credit % n : 0);
                    d.It = isF && r.HasItems;
                    break;
            }
            if (d.M == 0 && d.L == 0 && d.C == 0 && !d.It)
                continue;
            Send(new QuestMsg { O = OpReward, I = run.Id, Q = run.D.Q, W = d }, Target.Player, p.Id);
        }
    }

    static void QueueChained(QuestRun run)
    {
        // Every AfterQuest offer of any quest that names this quest, resolved within the offering
        // quest's mod, is queued for the finisher (or the acceptor). HostPoll turns each into an
        // offer or a start on its next pass.
        var player = run.Finisher.IsValid ? run.Finisher : run.Acceptor;
        foreach (var q in QuestRegistry.All)
            foreach (var o in q.OfferList)
                if (o.Kind == OfferKind.AfterQuest && o.AfterQuest != null
                    && QuestRegistry.KeyOf(q.Mod, o.AfterQuest) == run.D.Q)
                    lock (_lock)
                        _chain.Add((q, o, player));
    }

    /// <summary>Pushes (or retracts) illegality to the client actor's side:
    /// its NPCs know that their errand is wrong.</summary>
    internal static void SendIllegal(QuestRun run, bool on)
    {
        // N carries on (1) or off (0) and X the current stage id. Every peer applies it through
        // QuestLocal.ApplyIllegal.
        Send(new QuestMsg { O = OpIllegal, I = run.Id, N = on ? 1 : 0, X = run.D.G }, Target.All);
    }

    // ===== hooks =====

    static void Hook(QuestRun run, Action<QuestContext> hook, PlayerRef by, string what)
    {
        // No hook, or a run whose definition was removed, means nothing runs. Otherwise the hook
        // gets a context for the given player and runs through the mod's Site.
        if (hook == null || run.Def == null)
            return;
        var ctx = new QuestContext(run, by);
        run.Def.Mod.Site($"Quest {run.Def.Id} {what}").Invoke(() => hook(ctx));
    }

    static void Event(QuestRun run, byte kind, PlayerRef by, string stage = null, int goal = -1, string reason = null)
    {
        // Events only queue on the run. Nothing leaves this peer until Commit.
        run.Pending.Add(new EvDto { K = kind, G = stage, I = goal, B = by.Id, X = reason });
    }

    /// <summary>Host: pushes pending events and the run to every client,
    /// applies here, retires ended runs.</summary>
    internal static void Commit(QuestRun run)
    {
        // Jumps are processed first, so the broadcast carries their events and the final state.
        // The pending array is taken and cleared, the stats entry of this quest is attached, and
        // the state goes to the other peers before ended runs retire and local listeners hear the
        // same events.
        ProcessJump(run);
        var pending = run.Pending.ToArray();
        run.Pending.Clear();
        run.Dirty = false;
        List<StatDto> st = null;
        lock (_lock)
            if (_stats.TryGetValue(run.D.Q, out var s))
                st = new List<StatDto> { s };
        Send(new QuestMsg
        {
            O = OpState, R = run.D, Ev = new List<EvDto>(pending), St = st,
        }, Target.Others);
        if (run.IsEnded)
            Retire(run);
        QuestLocal.Raise(run, pending, Origin.Local);
    }

    static void Retire(QuestRun run)
    {
        // An ended run leaves _runs and joins _ended once. Beyond 50, the oldest ended runs are
        // dropped.
        lock (_lock)
        {
            _runs.Remove(run);
            if (!_ended.Contains(run))
                _ended.Add(run);
            while (_ended.Count > 50)
                _ended.RemoveAt(0);
        }
    }

    // ===== host poll =====

    static void Poll()
    {
        // Runs at most once every 15 frames and only in a ready world. QuestLocal.Poll runs on
        // every peer, and the host then does its own pass, with any exception logged once.
        if (!GameState.WorldReady)
            return;
        var now = KitRunner.Frame;
        if (now < _nextPoll)
            return;
        _nextPoll = now + 15;
        // Local evaluation for client-side events (the shared key leaving
        // the player, client-only custom checks, clients-only defeats on
        // a host). Shared events present surfaces where no shared
        // presentation exists.
        QuestLocal.Poll();
        if (!Sod.Session.IsAuthority)
            return;
        try
        {
            HostPoll();
        }
        catch (Exception e)
        {
            Kit.Self?.Log.Once("quest-poll", "Quests: host poll failed: " + Guard.Unwrap(e)?.ToString(), LogLevel.Warning);
        }
    }

    static void HostPoll()
    {
        var d = Sod.Time.Now;
        var min = d.AbsoluteMinute;
        // Chained offers of the next frame.
        List<(ModQuest, OfferDef, PlayerRef)> chained;
        lock (_lock)
        {
            // The chain queue is copied and cleared under the lock, and the starts happen outside
            // it.
            chained = new(_chain);
            _chain.Clear();
        }
        foreach (var ch in chained)
        {
            var (q, offer, player) = ch;
            // AtOnce skips the briefing. Either path still runs Availability and may refuse.
            if (offer.AtOnce)
                HostStart(q, player, CitizenRef.None, offer);
            else
                HostOffer(q, player, CitizenRef.None, offer);
        }
        // Message offers: one chance per in-game hour, spread over the
        // free players of the session (a running copy of the quest does
        // not interrupt).
        var hour = min / 60;
        if (_lastHour >= 0 && hour != _lastHour)
            MessageOffers();
        _lastHour = hour;
        (PlayerRef player, CitizenRef spotter)[] spotted;
        lock (_lock)
        {
            spotted = _spotted.ToArray();
            _spotted.Clear();
        }
        // Iterates a copy, because Commit may retire runs. Runs whose definition is gone or whose
        // mod is inactive are left untouched until they come back.
        foreach (var run in Live())
        {
            if (run.Def == null || run.IsEnded || !run.Def.Mod.IsActive)
                continue;
            try
            {
                HostCheck(run, min, spotted);
            }
            catch (Exception e)
            {
                Kit.Self?.Log.Once("quest-host:" + run.Id, "Quests: checking " + run.Id + " failed: " + Guard.Unwrap(e).Message, LogLevel.Warning);
            }
            // Only runs with changes, queued events or a pending jump are committed and broadcast.
            if (run.Dirty || run.Pending.Count > 0 || run.Jump != null)
                Commit(run);
        }
    }

    static void HostCheck(QuestRun run, long min, (PlayerRef player, CitizenRef spotter)[] spotted)
    {
        // A pending offer only checks its timeout. When it lapses it ends as declined for the
        // offered player.
        if (run.State == QuestState.Offered)
        {
            if (Ticks.Now - run.OfferedAt > OfferTimeout)
                EndRun(run, QuestState.Declined, "timeout", run.OfferedTo);
            return;
        }
        var q = run.Def;
        // An active run whose stage id is unknown to the definition is left as it is.
        var stage = q.StageById(run.D.G);
        if (stage == null)
            return;
        // CaseCheck may end the run when its case was closed, so the active state is checked again
        // before the goals.
        CaseCheck(run);
        if (!run.IsActive)
            return;
        // Goals: the host's criteria resolve (guest answers arrive as
        // OpClaim).
        for (var i = 0; i < stage.Goals.Count && i < run.D.Gs.Count; i++)
        {
            var g = stage.Goals[i];
            var gd = run.D.Gs[i];
            if (gd.D)
                continue;
            var done = false;
            switch (g.KindValue)
            {
                case QuestGoalKind.Restrain:
                    // A Restrain goal is done while the role's citizen has an ai that reports
                    // restrained.
                    var a = run.Citizen(g.A).Native;
                    var ai = a != null ? a.ai : null;
                    done = ai != null && ai.restrained;
                    break;
                case QuestGoalKind.Wait:
                    // Minutes since the stage was entered. Entered at 600 with a 45-minute span,
                    // the goal is done from minute 645.
                    done = min - run.D.E >= g.Span.TotalMinutes;
                    break;
                case QuestGoalKind.Custom:
                    if (g.HostCheck != null)
                    {
                        var ctx = new QuestContext(run, run.Acceptor);
                        q.Mod.Site($"Quest {q.Id} goal check").TryInvoke(() => g.HostCheck(ctx), out done);
                    }
                    break;
                default:
                    // Answer goals arrive as OpAnswer; All-Players goals
                    // resolve when every player's tick arrived.
                    if (g.Rule == QuestCompletion.AllPlayers && gd.M.Count > 0 && AllIn(gd.M))
                        done = true;
                    break;
            }
            if (done)
                MarkGoal(run, i, g.IsLocal && gd.M.Count > 0 ? new PlayerRef(gd.M[^1]) : PlayerRef.None);
        }
        // Time.
        if (run.D.D > 0 && min >= run.D.D)
        {
            if (stage.DeadlineThen != null)
            {
                ExitStage(run, stage, PlayerRef.None);
                Transition(run, stage.DeadlineThen, PlayerRef.None);
                return;
            }
            EndRun(run, QuestState.Failed, "deadline", PlayerRef.None);
            return;
        }
        // Defeats: this stage's own, then the quest's.
        if (CheckFails(run, stage.Fails, stage.Id, spotted) || !run.IsActive)
            return;
        if (CheckFails(run, q.FailList, "*", spotted))
            return;
        // CheckStage runs last, credited to the current finisher.
        CheckStage(run, run.Finisher);
    }

    /// <summary>Host defeat criteria of one list, scoped under
    /// (scope, index).</summary>
    static bool CheckFails(QuestRun run, List<QuestFail> fails, string scope, (PlayerRef player, CitizenRef spotter)[] spotted)
    {
        // The first hit in list order is applied and the scan stops. Fails judged on clients are
        // skipped here; they arrive as OpFailClaim. The code "f|scope|i" names the hit for the
        // retry text and the reason.
        for (var i = 0; i < fails.Count; i++)
        {
            var f = fails[i];
            if (f.IsLocal)
                continue; // client side
            var hit = false;
            var who = PlayerRef.None;
            var role = f.Role != null ? run.Citizen(f.Role) : CitizenRef.None;
            switch (f.Kind)
            {
                case QuestFail.FailKind.Dead:
                    var dn = role.Native;
                    hit = dn != null && dn.isDead;
                    break;
                case QuestFail.FailKind.KnockedOut:
                    var kn = role.Native;
                    var kai = kn != null ? kn.ai : null;
                    hit = kai != null && kai.ko;
                    break;
                case QuestFail.FailKind.ItemLost:
                    hit = ItemLost(run, f.Role);
                    break;
                case QuestFail.FailKind.Spotted:
                case QuestFail.FailKind.SpottedBy:
                    // Spotted fires on any spotting of a player in the session or the local
                    // player. SpottedBy also needs the spotter to be this role's citizen. The last
                    // match is credited.
                    foreach (var s in spotted)
                        if (SessionState.Contains(s.player.Id) || s.player.IsLocal)
                            if (f.Kind == QuestFail.FailKind.Spotted || s.spotter == role)
                            {
                                hit = true;
                                who = s.player;
                            }
                    break;
                // A player the role is already aware of fails the quest at once. Otherwise the
                // player must stay within NoticeDistance and in sight for NoticeSeconds, timed per
                // scope, index and player. Seen at 5 m from 100, the hit comes at 104, while
                // stepping away or out of sight restarts the timer.
                case QuestFail.FailKind.NoticedBy:
                    var nn = role.Native;
                    if (nn != null)
                    {
                        var at = GameExtensions.Position(nn);
                        foreach (var pp in Players())
                        {
                            var player = pp;
                            var spec = CitizenRef.Of(player);
                            if (Sod.Citizens.IsAwareOf(role, spec))
                            {
                                hit = true;
                                who = player;
                                break; // known: counts at once
                            }
                            var key = "n|" + scope + "|" + i + "|" + player.Id;
                            if (QuestWorld.Dist(QuestWorld.PlayerPosition(player), at) > NoticeDistance
                                || !Sod.Citizens.CanSee(role, spec))
                            {
                                run.FarSince.Remove(key);
                                continue;
                            }
                            if (!run.FarSince.TryGetValue(key, out var since))
                                run.FarSince[key] = since = Ticks.Now;
                            if (Ticks.Now - since >= NoticeSeconds)
                            {
                                hit = true;
                                who = player;
                                break;
                            }
                        }
                    }
                    break;
                // The quest fails once every player has stayed beyond f.Distance for f.Seconds.
                // Any player coming within range clears the timer.
                case QuestFail.FailKind.TooFar:
                    var tfn = role.Native;
                    if (tfn != null)
                    {
                        var at = GameExtensions.Position(tfn);
                        var beyond = true;
                        foreach (var pp in Players())
                            if (QuestWorld.Dist(QuestWorld.PlayerPosition(pp), at) <= f.Distance)
                                beyond = false;
                        var key = scope + "|" + i;
                        if (!beyond)
                            run.FarSince.Remove(key);
                        else
                        {
                            if (!run.FarSince.TryGetValue(key, out var since))
                                run.FarSince[key] = since = Ticks.Now;
                            hit = Ticks.Now - since >= f.Seconds;
                        }
                    }
                    break;
                case QuestFail.FailKind.Custom:
                    if (f.Check != null)
                    {
                        var ctx = new QuestContext(run, run.Acceptor);
                        // The custom check runs through the mod's Site with the acceptor's
                        // context, and its result becomes the hit.
                        run.Def.Mod.Site($"Quest {run.Def.Id} FailIf").TryInvoke(() => f.Check(ctx), out hit);
                    }
                    break;
            }
            if (hit)
            {
                ApplyFail(run, f, "f|" + scope + "|" + i, who);
                return true;
            }
        }
        return false;
    }

    /// <summary>Item Lost over several players: a reported copy or one
    /// left in the world counts; otherwise a grace period runs.</summary>
    static bool ItemLost(QuestRun run, string role)
    {
        // An item role without a preset never counts as lost.
        var preset = run.ItemPreset(role);
        if (string.IsNullOrEmpty(preset))
            return false;
        var here = 0;
        // Only reports from players still in the session (or the local player) that show at least
        // one copy of this role count.
        foreach (var kv in run.Counts)
            if ((SessionState.Contains(kv.Key) || kv.Key == PlayerRef.Local.Id)
                && kv.Value != null && kv.Value.TryGetValue(role, out var n) && n > 0)
                here++;
        if (here > 0)
        {
            run.LostSince = -1;
            return false;
        }
        // Nobody currently reports holding it: only a scan of the world —
        // at most every 2 s per run — decides.
        if (Ticks.Now >= run.NextItemScan)
        {
            run.NextItemScan = Ticks.Now + 2;
            if (QuestWorld.WorldCopies(preset) > 0)
            {
                run.LostSince = -1;
                return false;
            }
        }
        else if (run.LostSince < 0)
            return false; // keep the grace running between scans
        // The grace starts at the first miss and runs on between scans. Missed at 100 and still
        // absent, the item is lost from 110.
        if (run.LostSince < 0)
            run.LostSince = Ticks.Now;
        return Ticks.Now - run.LostSince >= LostGrace;
    }

    static void CaseCheck(QuestRun run)
    {
        // A run without a case name has nothing to check.
        if (string.IsNullOrEmpty(run.D.C))
            return;
        var c = CasesImpl.Find(run.D.C);
        if (c != null)
        {
            // Archived means closed only after the case was seen once. The first sighting also
            // adds any pending objectives.
            if (IsArchived(c) && run.CaseSeen)
            {
                EndRun(run, QuestState.Abandoned, "caseclosed", PlayerRef.None);
                return;
            }
            run.CaseSeen = true;
            AddObjectives(run);
            return;
        }
        // Gone from the open list. Archived and gone both read as closed —
        // but only after it was seen (loading a finished run must not
        // resurrect or kill it); if it never appeared, hold a while, then
        // open it.
        if (run.CaseSeen)
        {
            EndRun(run, QuestState.Abandoned, "caseclosed", PlayerRef.None);
            return;
        }
        // Never seen: after CaseWait the engine creates the case once, and CaseSince = -1 blocks
        // another attempt. The next CaseCheck then finds it and marks it seen.
        if (Ticks.Now - run.CaseSince > CaseWait && run.CaseSince > 0)
        {
            run.CaseSince = -1;
            var made = Sod.Cases.CreateCase(run.D.C);
            if (made == null)
            {
                // Open list full: the tracker shows the quest.
                run.ObjectivesPending = false;
                Kit.Self?.Log.Info("Quests: no case for " + run.Id + " (the board is full?); the tracker shows it.");
            }
        }
    }

    static bool IsArchived(Case c)
    {
        // A case counts as archived when its Pointer matches one returned by CasesImpl.List(false,
        // true).
        foreach (var a in CasesImpl.List(false, true))
            if (a != null && a.Pointer == c.Pointer)
                return true;
        return false;
    }

    // ===== offer rolls =====

    static void MessageOffers()
    {
        // Each Message offer with a positive chance rolls once per hour change. A chance of 0.25
        // passes when NextDouble is below 0.25.
        foreach (var q in QuestRegistry.All)
            foreach (var o in q.OfferList)
            {
                if (o.Kind != OfferKind.Message || o.Chance <= 0)
                    continue;
                if (Rng.NextDouble() >= o.Chance)
                    continue;
                // Players with an open briefing are not free. A random free player is picked, and
                // Availability can still refuse the offer.
                var free = new List<PlayerRef>();
                foreach (var p in Players())
                {
                    var busy = false;
                    lock (_lock)
                        foreach (var r in _runs)
                            if (r.State == QuestState.Offered && r.D.O == p.Id)
                                busy = true;
                    if (!busy)
                        free.Add(p);
                }
                if (free.Count == 0)
                    continue;
                var player = free[Rng.Next(free.Count)];
                if (o.AtOnce)
                    HostStart(q, player, CitizenRef.None, o);
                else
                    HostOffer(q, player, CitizenRef.None, o);
            }
    }

    // ===== definition changes (mod removal) =====

    /// <summary>A quest's handlers were registered (a concluded mod
    /// reloaded): its runs of this session resume.</summary>
    internal static void OnQuestDeclared(ModQuest q)
    {
        // The spotted subscription is made once the first quest with a Spotted or SpottedBy fail
        // is declared.
        foreach (var f in AllFails(q))
            if (f.Kind == QuestFail.FailKind.Spotted || f.Kind == QuestFail.FailKind.SpottedBy)
                EnsureSpotted();
        // Live runs of this key that lost their definition get it back. On a ready host, active
        // ones reissue orders and look up their case again.
        foreach (var r in Live())
            if (r.Def == null && r.D.Q == q.Key)
            {
                r.Def = q;
                if (GameState.WorldReady && Sod.Session.IsAuthority && r.IsActive)
                    Rehydrate(r);
            }
    }

    static IEnumerable<QuestFail> AllFails(ModQuest q)
    {
        // Quest-wide fails come first, then each stage's fails in stage order.
        foreach (var f in q.FailList)
            yield return f;
        foreach (var s in q.StageList)
            foreach (var f in s.Fails)
                yield return f;
    }

    static void EnsureSpotted()
    {
        // Subscribes only once, host-only. The handler just records the player and spotter under
        // the lock for HostPoll to drain.
        if (_spottedSub != null)
            return;
        _spottedSub = Sod.Players.Spotted.Subscribe(Kit.Self, e =>
        {
            lock (_lock)
                _spotted.Add((e.Player, e.Spotter));
        }, Run.HostOnly);
    }

    /// <summary>The host removed the quest's mod: open offers are declined,
    /// active runs conclude their stage and are shelved.</summary>
    internal static void OnQuestRemoved(ModQuest q)
    {
        // On a ready host, pending offers end as declined "removed" and are committed. Active runs
        // drop their orders without exit hooks and have their props, dialog unlocks, illegality
        // and custom items cleaned up, but they stay Active and keep their stage. With Def null,
        // the poll skips them until OnQuestDeclared restores it.
        foreach (var run in Live())
            if (ReferenceEquals(run.Def, q))
            {
                if (Sod.Session.IsAuthority && GameState.WorldReady)
                {
                    if (run.State == QuestState.Offered)
                    {
                        EndRun(run, QuestState.Declined, "removed", PlayerRef.None);
                        Commit(run);
                        continue;
                    }
                    if (run.IsActive)
                    {
                        if (q.StageById(run.D.G) != null)
                            ExitStageQuiet(run);
                        Cleanup(run);
                    }
                }
                run.Def = null;
            }
    }

    /// <summary>Stage conclusion without the stage verdict: the run simply
    /// pauses (until its mod comes back).</summary>
    static void ExitStageQuiet(QuestRun run)
    {
        // Cancels orders without hooks, stats or state changes, so the run can resume later.
        foreach (var (o, _, _) in run.Orders)
        {
            try
            {
                if (o != null && o.IsActive)
                    o.Cancel();
            }
            catch
            {
                // already gone
            }
        }
        run.Orders.Clear();
    }

    // ===== lifecycle =====

    static void OnWorldReady()
    {
        // The host rehydrates active runs before replaying queued messages, so replayed requests
        // find their stage orders and case state set up again.
        if (Sod.Session.IsAuthority)
            foreach (var run in Live())
                if (run.Def != null && run.IsActive)
                    Rehydrate(run);
        (PlayerRef, QuestMsg)[] early;
        lock (_lock)
        {
            early = _early.ToArray();
            _early.Clear();
        }
        foreach (var (from, m) in early)
        {
            try
            {
                // Each queued message is handled separately, and a failure is logged once without
                // stopping the rest.
                Handle(from, m);
            }
            catch (Exception e)
            {
                Kit.Self?.Log.Once("quest-early", "Quests: queued message failed: " + Guard.Unwrap(e).Message, LogLevel.Warning);
            }
        }
    }

    /// <summary>Stage bindings die with the session: the stage's orders are
    /// issued again, illegality is resent and the case is looked up anew.</summary>
    static void Rehydrate(QuestRun r)
    {
        // The orders of the current stage are issued again and illegality is resent.
        var stage = r.Def.StageById(r.D.G);
        IssueOrders(r, stage);
        if (r.D.Il)
            SendIllegal(r, true);
        // CaseSince restarts CaseWait, and CaseSeen false makes a missing case get recreated
        // instead of read as closed.
        r.CaseSince = Ticks.Now;
        r.CaseSeen = false;
        r.ObjectivesPending = false;
        // Objectives are requested again only for goals without an objective id.
        foreach (var g in r.D.Gs)
            if (string.IsNullOrEmpty(g.O))
                r.ObjectivesPending = true; // the case name may not be set yet
    }

    /// <summary>
    /// Clears all runs, stats and queues, restarts run ids at 1 and forgets the hour, then resets
    /// the client side. _spottedSub and _nextPoll are kept.
    /// </summary>
    internal static void Reset()
    {
        lock (_lock)
        {
            _runs.Clear();
            _ended.Clear();
            _stats.Clear();
            _early.Clear();
            _spotted.Clear();
            _chain.Clear();
        }
        _next = 1;
        _lastHour = -1;
        QuestLocal.Reset();
    }

    // ===== snapshots =====

    static byte[] CaptureSnapshot(PlayerRef who)
    {
        // The snapshot holds every live run (offered ones too) and all stats. Ended runs are left
        // out, and when both lists are empty nothing is sent.
        QuestMsg m = new() { O = OpSnapshot, L = new List<RunDto>(), St = new List<StatDto>() };
        lock (_lock)
        {
            foreach (var r in _runs)
                m.L.Add(r.D);
            m.St.AddRange(_stats.Values);
        }
        return m.L.Count == 0 && m.St.Count == 0 ? null : JsonSerializer.SerializeToUtf8Bytes(m);
    }

    // ===== wire =====

    static void OnMessage(PlayerRef from, byte[] data)
    {
        // Null data is dropped, and unreadable JSON is logged once. Messages arriving before the
        // world is ready wait in _early, and those beyond 256 are dropped.
        if (data == null)
            return;
        QuestMsg m;
        try
        {
            m = JsonSerializer.Deserialize<QuestMsg>(data);
        }
        catch (Exception e)
        {
            Kit.Self?.Log.Once("quest-bad-msg", "Quests: unreadable message: " + Guard.Unwrap(e).Message, LogLevel.Warning);
            return;
        }
        if (m == null)
            return;
        if (!GameState.WorldReady)
        {
            lock (_lock)
                if (_early.Count < 256)
                    _early.Add((from, m));
            return;
        }
        Handle(from, m);
    }

    static void Handle(PlayerRef from, QuestMsg m)
    {
        var host = Sod.Session.IsAuthority;
        // The run is looked up by id once for every op. Ops that need it skip when it is missing.
        var run = m.I != null ? FindRun(m.I) : null;
        // Host-sent traffic must come from the host.
        if (m.O >= OpState && !from.IsHost && !from.IsLocal)
            return;
        // Host-sent traffic a client simulates locally: not from remote clients.
        if (m.O >= OpReward && host && !from.IsLocal)
            return;
        switch (m.O)
        {
            case OpOffer:
                // The offer index is range-checked against the quest's offers. When a citizen
                // giver refused to offer (H not 0), the requester gets the NoWork notice.
                if (!host)
                    break;
                var oq = QuestRegistry.Find(m.Q);
                var offer = oq != null && m.N >= 0 && m.N < oq.OfferList.Count ? oq.OfferList[m.N] : null;
                if (oq != null && HostOffer(oq, from, CitizenRef.FromRaw(m.H), offer) == null
                    && m.H != 0)
                    HudService.Send(oq.Mod, HudService.Kind.Header, QuestText.NoWork, NotifyStyle.Error, null, null, 0, Audience.Player(from));
                break;
            case OpStart:
                if (!host)
                    break;
                var sq = QuestRegistry.Find(m.Q);
                // A local caller may name a different acceptor through P. A remote sender always
                // becomes the acceptor itself.
                if (sq != null)
                    HostStart(sq, from.IsLocal && m.P != 0 ? new PlayerRef(m.P) : from, CitizenRef.FromRaw(m.H), null);
                break;
            case OpAccept:
                // Only the player a pending run was offered to can accept it.
                if (!host || run is not { State: QuestState.Offered })
                    break;
                if (run.D.O != from.Id)
                    break; // someone else's offer reads as none: no leak
                HostAccept(run, from);
                break;
            case OpDecline:
                if (!host || run == null)
                    break;
                HostDecline(run, from);
                break;
            case OpControl:
                // The host's own peer may control any run. Others must be its acceptor or offered
                // player, and an argument over 256 characters is refused.
                if (!host || run == null || (!from.IsLocal && run.D.A != from.Id
                    && run.D.O != from.Id) || (m.Q != null && m.Q.Length > 256))
                    break;
                HostControl(run, m.X, m.Q, from);
                break;
            case OpClaim:
                if (!host || run == null)
                    break;
                HostClaim(run, m.N, m.G, from);
                break;
            case OpFailClaim:
                if (!host || run == null)
                    break;
                HostFailClaim(run, m.N, m.X, from);
                break;
            case OpChoice:
                if (!host || run == null)
                    break;
                HostChoice(run, m.N, m.X, m.G, from);
                break;
            case OpAnswer:
                if (!host || run == null)
                    break;
                HostAnswer(run, m.N, m.G, m.A, from);
                break;
            case OpCounts:
                // At most 256 roles per report. Each report replaces the sender's previous counts.
                if (!host || run == null || m.Cn == null || m.Cn.Count > 256)
                    break;
                run.Counts[from.Id] = m.Cn;
                break;
            case OpState:
                // Only clients apply state and snapshots. On the host its own broadcasts would
                // otherwise come back.
                if (host || m.R == null)
                    break;
                ApplyState(m);
                break;
            case OpSnapshot:
                if (host || m.L == null)
                    break;
                ApplySnapshot(m);
                break;
            case OpReward:
                // Reward, take, give and illegal act on the receiving peer's own player and world.
                QuestLocal.ApplyReward(m);
                break;
            case OpTake:
                QuestWorld.TakeLocal(m.Q, m.N);
                break;
            case OpGive:
                // The owning mod comes from the run, or from the quest key before '#' in the id
                // when the run is not known here.
                var owner = run?.Def?.Mod ?? QuestRegistry.Find(m.I?.Split('#')[0])?.Mod;
                QuestWorld.GiveLocal(owner, m.Q);
                break;
            case OpIllegal:
                QuestLocal.ApplyIllegal(run, m.N != 0, m.X);
                break;
        }
    }

    static void ApplyStats(List<StatDto> st)
    {
        // Entries are replaced whole by key, and entries without a key are skipped.
        if (st == null)
            return;
        lock (_lock)
            foreach (var s in st)
                if (s?.Q != null)
                    _stats[s.Q] = s;
    }

    static void ApplyState(QuestMsg m)
    {
        ApplyStats(m.St);
        // An unknown run is created from the DTO with its definition looked up by key, which may
        // be null. A known run takes the new DTO. Ended runs retire, and the events are raised as
        // remote.
        var run = FindRun(m.R.I);
        if (run == null)
        {
            run = new QuestRun(m.R, QuestRegistry.Find(m.R.Q));
            lock (_lock)
                _runs.Add(run);
        }
        else
            run.D = m.R;
        if (run.IsEnded)
            Retire(run);
        QuestLocal.Raise(run, m.Ev?.ToArray() ?? Array.Empty<EvDto>(), Origin.Remote);
    }

    static void ApplySnapshot(QuestMsg m)
    {
        ApplyStats(m.St);
        // Snapshot runs are added or updated, then live runs the snapshot lacks are removed. Ended
        // runs are kept.
        var have = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in m.L)
        {
            if (r?.I == null)
                continue;
            have.Add(r.I);
            var run = FindRun(r.I);
            if (run == null)
                lock (_lock)
                    _runs.Add(new QuestRun(r, QuestRegistry.Find(r.Q)));
            else
                run.D = r;
        }
        foreach (var run in Live())
            if (!have.Contains(run.D.I))
                lock (_lock)
                    _runs.Remove(run);
    }

    // ===== save =====

    sealed class QuestSave : ISaveParticipant
    {
        public string Key => "quests";
        public ModContext Owner => Kit.Self;
        public bool WorldScoped => true;

        public string Capture()
        {
            if (!Sod.Session.IsAuthority)
                return null; // guests hold a cache the host's save owns
            // Only Active runs are saved, and offered ones are dropped on load. Nothing is saved
            // when there are no runs and no stats.
            var dto = new QuestSaveDto { Next = _next };
            lock (_lock)
            {
                foreach (var r in _runs)
                    if (r.State == QuestState.Active)
                        dto.Runs.Add(r.D); // offered ones simply re-roll
                dto.Stats.AddRange(_stats.Values);
            }
            return dto.Runs.Count == 0 && dto.Stats.Count == 0
                ? null
                : JsonSerializer.Serialize(dto);
        }

        public void Restore(string json)
        {
            // Every restore starts from a reset, so a guest or an empty save leaves clean state.
            // The restore itself runs only on the authority.
            Reset();
            if (!Sod.Session.IsAuthority || string.IsNullOrEmpty(json))
                return;
            var dto = JsonSerializer.Deserialize<QuestSaveDto>(json);
            if (dto == null)
                return;
            // Run ids continue from the saved counter, so new runs do not reuse ids of restored
            // ones.
            _next = Math.Max(1, dto.Next);
            lock (_lock)
            {
                if (dto.Stats != null)
                    foreach (var s in dto.Stats)
                        if (s?.Q != null)
                            _stats[s.Q] = s;
                if (dto.Runs != null)
                    foreach (var r in dto.Runs)
                    {
                        // Records without an id or key are skipped. Runs whose quest is missing or
                        // removed keep a null definition until OnQuestDeclared restores it, and
                        // OnWorldReady rehydrates the rest.
                        if (r?.I == null || r.Q == null)
                            continue;
                        var q = QuestRegistry.Find(r.Q);
                        _runs.Add(new QuestRun(r, q is { IsRemoved: false } ? q : null));
                    }
            }
        }

        /// <summary>
        /// Save-side resets clear the same state as a world unload.
        /// </summary>
        public void Reset() => QuestEngine.Reset();
    }
}
