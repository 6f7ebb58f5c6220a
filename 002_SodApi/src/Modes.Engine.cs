using System.Linq;
using System.Text.Json;
using BepInEx.Logging;
using SodApi.Net;
using SodApi.Net.Abstractions;
using UnityEngine;

namespace SodApi;

/// <summary>
/// The runtime of the modes system: the registry, the match lifecycle, scoring, and the sync of all of it over a save slot.
///
/// The match is one slot value, written by the host on every transition. Every client reacts to the same write, which is what keeps rounds, scores and the end of the match identical for everyone. Between transitions the host rewrites the value now and then so the clients' countdown stays right.
///
/// A mode is switched off by its mod's kill switch or by the session's off switch.
///
/// Scoring from a client goes to the host, and only for modes that allow it with ClientScore.
/// </summary>
internal static class ModesEngine
{
    private const string Channel = "sodapi.modes";

    internal static void Init()
    {
        _slot = Kit.Self.Save.Slot<MatchDto>("modes", () => new MatchDto(), 1);
        // This handler runs on every machine for every write, including the host's own writes and
        // the 15-second refreshes.
        _slot.Changed.Subscribe(Kit.Self, _ =>
        {
            // Clients count down from this arrival time. For example, if L = 30 arrives at tick
            // 100, Left() returns 18 at tick 112.
            _recvAt = Ticks.Now;
            // On the host, the end time is re-anchored to the duration just written, so the host's
            // clock and the clients' clocks start from the same L.
            if (Sod.Session.IsAuthority) _phaseEnd = Ticks.Now + (_slot.Value?.L ?? 0f);
            RetagAll();
        });

        KitChannels.On(Channel, OnReceive, Kit.Self);
        // Clients must be allowed to send on this channel, because client scores reach the host
        // only through it.
        NetService.AllowClientRelay(Channel);
        // Phase transitions and countdown numbers can land up to a quarter second late.
        Kit.Self.Ticks.Every(0.25, "Modes", Tick);

        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ =>
        {
            // Clearing these on unload means tags never refer to players of a previous world, and
            // the next countdown announces its first number again.
            _tagged.Clear();
            _lastCount = -1;
        });
    }

    // ---- static: the registry ----

    private static readonly Dictionary<string, ModMode> _modes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The key is the mod id, a slash and the id, compared ignoring case. Declaring the same id
    /// again returns the first mode, and configure is not run a second time.
    /// </summary>
    internal static ModMode Declare(ModContext mod, string id, LocalizedText name, Action<ModeBuilder>? configure)
    {
        var key = mod.Id + "/" + id;
        ModMode m;
        lock (_modes)
        {
            if (_modes.TryGetValue(key, out m!)) return m;
        }

        m = new ModMode(mod, id, name);
        // The mode is configured before it is stored, so Find never returns a half-built mode.
        configure?.Invoke(new ModeBuilder(m));
        lock (_modes) { _modes[key] = m; }
        ModesHud.Ensure();
        return m;
    }

    internal static ModMode? Find(string key)
    {
        if (key == null) return null;
        lock (_modes) { return _modes.TryGetValue(key, out var m) ? m : null; }
    }

    internal static List<ModMode> AllModes()
    {
        // This returns a copy, so callers can iterate without holding the lock.
        lock (_modes) return new List<ModMode>(_modes.Values);
    }

    // ---- the synced match ----

    /// <summary>
    /// The synced value: a few dictionaries of numbers and one string.
    /// </summary>
    internal sealed class MatchDto
    {
        /// <summary>The running mode's key (mod id and id), or null between matches.</summary>
        public string? M { get; set; }

        /// <summary>
        /// This is 0 between start and the first round, and 1-based from then on.
        /// </summary>
        public int R { get; set; }
        public int St { get; set; }   // ModePhase
        public float L { get; set; }  // seconds left in the current phase, sent as a duration so it does not depend on synced clocks
        public Dictionary<string, int> Sc { get; set; } = new();
        public Dictionary<string, int> Tm { get; set; } = new();  // keys to team indices
        /// <summary>
        /// Team totals, indexed like the mode's team list and sized once at start.
        /// </summary>
        public int[] Ts { get; set; } = Array.Empty<int>();
    }

    private static SaveSlot<MatchDto>? _slot;

    private static MatchDto? D => _slot?.Value;

    internal static ModMode? Running
    {
        get
        {
            var d = D;
            // A match counts as not running if it is over, if its mode is not registered on this
            // machine, or if its mod is switched off. The match value itself stays in the slot.
            if (d == null || d.St == (int)ModePhase.None) return null;
            var m = Find(d.M!);
            return m != null && !m.Mod.IsDisabled && !m.Mod.IsSessionOff ? m : null;
        }
    }

    internal static ModePhase Phase => (ModePhase)(D?.St ?? 0);
    internal static int RoundNow => D?.R ?? 0;

    // Times, not counters: every time within a phase derives from an end time.

    private static double _phaseEnd;   // host only, in ticks; every time within a phase derives from the end time
    private static double _recvAt;     // client only: when the value that started this phase arrived, in ticks
    private static double _lastWrite;
    private static double _lastTick;   // for adding back the time spent paused

    internal static float Left()
    {
        var d = D;
        if (d == null || d.St == (int)ModePhase.None) return 0f;
        // The host reads its own end time. A client subtracts the time since the value arrived.
        // Both are clamped at zero.
        if (Sod.Session.IsAuthority) return (float)Math.Max(0, _phaseEnd - Ticks.Now);

        return (float)Math.Max(0, d.L - (Ticks.Now - _recvAt));
    }

    internal static int ScoreOf(PlayerRef p)
    {
        var d = D;
        // Scores are keyed by WorkEngine.KeyOf, not by the player id. A player without an entry
        // scores 0.
        return d != null && d.Sc.TryGetValue(WorkEngine.KeyOf(p), out var v) ? v : 0;
    }

    internal static int TeamScoreOf(int team)
    {
        var d = D;
        return d != null && team >= 0 && team < d.Ts.Length ? d.Ts[team] : 0;
    }

    internal static ModeTeam? TeamOf(PlayerRef p)
    {
        var m = Running;
        var d = D;
        // This is null with no teams, with no assignment, or when the stored index is outside the
        // team list.
        return m == null || m.TeamList.Count == 0 || d == null || !d.Tm.TryGetValue(WorkEngine.KeyOf(p), out var t) ? null
            : t >= 0 && t < m.TeamList.Count ? m.TeamList[t] : null;
    }

    internal static List<(PlayerRef, int)> Board()
    {
        var res = new List<(PlayerRef, int)>();
        foreach (var p in StatsEngine.Players()) res.Add((p, ScoreOf(p)));
        // Highest score first.
        res.Sort((a, b) => b.Item2.CompareTo(a.Item2));
        return res;
    }

    private static bool HostOnly(ModContext? caller, string what)
    {
        // Before the world is ready, the call is refused without a warning. On a client, the
        // warning is logged once per operation name.
        if (!GameState.WorldReady) return false;
        if (Sod.Session.IsAuthority) return true;
        (caller ?? Kit.Self).Log.Once("modes-host:" + what, "Modes: " + what + " is for the host; the call was ignored.", LogLevel.Warning);
        return false;
    }

    // ---- lifecycle, host side ----

    internal static bool HostStart(ModContext caller, ModMode m)
    {
        if (!MainThreadQueue.IsMain)
        {
            // Off the main thread, the call is queued and true means only "queued". The later
            // result is discarded.
            MainThreadQueue.Post(caller, () => HostStart(caller, m));
            return true;
        }

        if (!HostOnly(caller, "Start") || m.Mod.IsDisabled || m.Mod.IsSessionOff) return false;

        var players = new List<PlayerRef>(StatsEngine.Players());
        if (players.Count < m.MinPlayerCount)
        {
            m.Mod.Log.Info($"Mode {m.Id}: {players.Count} of {m.MinPlayerCount} players, not started.");
            return false;
        }

        var cur = Running;
        // A running match is ended as stopped first, so its end handlers run before the new
        // match's start.
        if (cur != null) HostEnd(cur, stopped: true);

        // This makes the initial Break carry L = 0. NextRound below replaces it at once.
        _phaseEnd = Ticks.Now;
        Write(d =>
        {
            d.M = m.Key;
            d.R = 0;
            d.St = (int)ModePhase.Break;
            d.Sc = new Dictionary<string, int>();
            d.Tm = new Dictionary<string, int>();
            // With no teams this array is empty, and TeamScoreOf returns 0.
            d.Ts = new int[m.TeamList.Count];
            if (m.TeamList.Count > 0)
            {
                // Balanced by team size, spreading the players in order (sorted, so every client agrees) round the teams.
                players.Sort((a, b) => a.Id.CompareTo(b.Id));
                // For example, with 5 players and 2 teams the teams are 0, 1, 0, 1, 0.
                for (var i = 0; i < players.Count; i++) d.Tm[WorkEngine.KeyOf(players[i])] = i % m.TeamList.Count;
            }
        });

        // The room tag, so joiners see what is going on before they get in.
        try { if (Sod.Session.IsHost) Sod.Session.SetRoomTag((m.Tag ?? m.Name).Resolve()); } catch { }

        // Start handlers run at round 0, before the first round or countdown is written.
        Fire(m, m.StartFn, m.StartedEvent, Args(m), "start");
        NextRound(m);
        return true;
    }

    internal static bool HostStop(ModContext caller)
    {
        if (!MainThreadQueue.IsMain)
        {
            MainThreadQueue.Post(caller, () => HostStop(caller));
            return true;
        }

        if (!HostOnly(caller, "Stop")) return false;
        var m = Running;
        if (m == null) return false;
        HostEnd(m, stopped: true);
        return true;
    }

    internal static bool HostEndRound(ModContext caller)
    {
        if (!MainThreadQueue.IsMain)
        {
            MainThreadQueue.Post(caller, () => HostEndRound(caller));
            return true;
        }

        if (!HostOnly(caller, "EndRound")) return false;
        var m = Running;
        if (m == null || Phase != ModePhase.Playing) return false;
        RoundOver(m);
        return true;
    }

    internal static bool HostFinish(ModContext caller)
    {
        if (!MainThreadQueue.IsMain)
        {
            MainThreadQueue.Post(caller, () => HostFinish(caller));
            return true;
        }

        if (!HostOnly(caller, "Finish")) return false;
        var m = Running;
        if (m == null) return false;
        HostEnd(m, stopped: false);
        return true;
    }

    internal static bool HostSetTeam(PlayerRef p, int team)
    {
        if (!HostOnly(null, "SetTeam")) return false;
        var key = WorkEngine.KeyOf(p);
        // The team index is stored as given. An index outside the team list yields no team and
        // collects no team score.
        Write(d => d.Tm[key] = team);
        return true;
    }

    /// <summary>
    /// Credit a score. On the host it lands directly; from a client it is sent to the host, only for the local player, only when the mode allows it, and only by a small amount at a time.
    /// </summary>
    internal static bool Score(ModContext caller, PlayerRef p, int points)
    {
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(caller, () => Score(caller, p, points)); return true; }

        var m = Running;
        // A zero score is refused.
        if (m == null || points == 0 || !GameState.WorldReady) return false;

        if (!Sod.Session.IsAuthority)
        {
            if (!m.ClientScore || !p.IsLocal)
            {
                caller?.Log.Once("modes-score", "Modes: clients score only their own player, and only with ClientScoring() (" + m.Id + ").", LogLevel.Warning);
                return false;
            }

            try
            {
                var payload = JsonSerializer.SerializeToUtf8Bytes(new Msg { K = m.Key, N = points });
                // The return value says whether the message was sent, not whether the host
                // credited it.
                return KitChannels.Send(Channel, payload, Target.Host, 0, reliable: true);
            }
            catch
            {
                return false;
            }
        }

        return HostScore(m, p, points);
    }

    private static bool HostScore(ModMode m, PlayerRef p, int points)
    {
        // Points outside the Playing phase are dropped, including during countdowns and breaks.
        if (Phase != ModePhase.Playing) return false;

        var key = WorkEngine.KeyOf(p);
        var d = D!;
        // The old score is read before the write, so the event and the win check see both the old
        // and the new value.
        var old = d.Sc.TryGetValue(key, out var v) ? v : 0;
        var team = m.TeamList.Count > 0 && d.Tm.TryGetValue(key, out var t) ? t : -1;

        Write(x =>
        {
            // Team totals add up each credited amount. Moving a player to another team later
            // leaves their earlier points with the old team.
            x.Sc[key] = old + points;
            if (team >= 0 && team < x.Ts.Length) x.Ts[team] += points;
        });

        var args = Args(m, p); args.Player = p; args.Old = old; args.Score = old + points;
        args.Team = team >= 0 && team < m.TeamList.Count ? m.TeamList[team] : null;
        m.ScoreChangedEvent.Raise(args);

        // A player on a team is checked against the team total, and otherwise against their own
        // score. For example, with WinScore 10, a team at 8 that gets +3 reaches 11 and the match
        // finishes.
        if (m.WinScore > 0 && ((team >= 0 ? TeamScoreOf(team) : old + points) >= m.WinScore)) HostEnd(m, stopped: false);
        return true;
    }

    private static void OnReceive(PlayerRef from, byte[] data)
    {
        // Checks that need no main thread run first, so oversized or misdirected data is never
        // queued.
        if (data == null || data.Length > 512 || from.IsLocal || !Sod.Session.IsHost) return;
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => OnReceive(from, data)); return; }

        // Rate-limited per sender: a client flooding this channel must not monopolise the host.
        var now = Ticks.Now;
        // The window is recorded before parsing, so malformed messages also use up the sender's
        // 0.2 s. That allows at most five accepted messages a second, and the extra ones are
        // dropped, not queued.
        if (_rate.TryGetValue(from.Id, out var prev) && now - prev < 0.2) return;
        _rate[from.Id] = now;

        Msg? msg;
        try { msg = JsonSerializer.Deserialize<Msg>(data); }
        catch { return; }

        var m = Running;
        // The key must match the running mode, so a score aimed at an earlier match is dropped.
        // Each message carries at most 1000 points either way.
        if (msg == null || m == null || !m.ClientScore || msg.K != m.Key || msg.N == 0 || Math.Abs(msg.N) > 1000) return;
        // Points go to the sender; the message cannot name another player.
        HostScore(m, from, msg.N);
    }

    private static readonly Dictionary<ushort, double> _rate = new();

    // ---- the round machine, host only ----

    private static void NextRound(ModMode m)
    {
        // The first call after start gives round 1.
        var round = RoundNow + 1;
        if (m.CountdownLen > 0f)
        {
            // _phaseEnd must be set before Write, because Write derives L from it.
            _phaseEnd = Ticks.Now + m.CountdownLen;
            Write(d => { d.R = round; d.St = (int)ModePhase.Countdown; });
            // Reset so that the first number of this countdown is announced.
            _lastCount = -1;

            foreach (var p in StatsEngine.Players())
            {
                // Each player is frozen separately, so a failure on one does not skip the others.
                try { new PlayerInfo(p).Freeze(true); } catch { }
            }
        }
        else
        {
            BeginPlay(m, round);
        }
    }

    private static void BeginPlay(ModMode m, int round)
    {
        // With no round length, the round ends only by EndRound, the win score or Finish.
        _phaseEnd = m.RoundLen > 0f ? Ticks.Now + m.RoundLen : double.MaxValue / 4;
        Write(d => { d.R = round; d.St = (int)ModePhase.Playing; });

        foreach (var p in StatsEngine.Players())
        {
            try
            {
                var pi = new PlayerInfo(p);
                pi.Freeze(false);
                // GO! is announced only when a countdown came before it.
                if (m.CountdownLen > 0f) pi.Announce(T("GO!", "ВПЕРЁД!").Resolve(), 1.2f);
            }
            catch { }
        }

        Fire(m, m.RoundStartFn, m.RoundStartedEvent, Args(m), "round start");
    }

    private static void RoundOver(ModMode m)
    {
        // End-of-round handlers run while the phase is still Playing.
        Fire(m, m.RoundEndFn, m.RoundEndedEvent, Args(m), "round end");

        // The end callback may have ended the match itself (a score limit, or a Finish); do not move on then.
        if (!ReferenceEquals(Running, m)) return;

        // The last round ends the match as finished. With RoundCount 3, the match finishes after
        // round 3. With RoundCount 0 or 1, it finishes after the first round.
        if (RoundNow >= m.RoundCount) { HostEnd(m, stopped: false); return; }

        // With a BreakLen of 0, the next round starts on the next tick.
        _phaseEnd = Ticks.Now + m.BreakLen;
        Write(d => d.St = (int)ModePhase.Break);

        // R changes only in NextRound, so RoundNow is still the round that just ended.
        AnnounceAll(string.Format(T("Round {0} over", "Раунд {0} окончен").Resolve(), RoundNow), 2.5f);
    }

    private static void HostEnd(ModMode m, bool stopped)
    {
        var args = Args(m);
        args.Stopped = stopped;

        if (!stopped)
        {
            // A win goes to the best scorer; on a tie, the first of them (so it is the same for every client).
            var board = Board();
            // No individual winner is named unless the best score is above zero.
            if (board.Count > 0 && board[0].Item2 > 0) { args.Winner = board[0].Item1; args.Score = board[0].Item2; }

            if (m.TeamList.Count > 0)
            {
                var best = -1; var top = int.MinValue;
                for (var i = 0; i < m.TeamList.Count; i++)
                {
                    var s = TeamScoreOf(i);
                    // Strict comparison: on a tie, the lowest-index team wins. A team win replaces
                    // args.Score.
                    if (s > top) { top = s; best = i; }
                }

                if (best >= 0 && top > 0) { args.WinnerTeam = m.TeamList[best]; args.Score = top; }
            }
        }

        foreach (var p in StatsEngine.Players())
        {
            try { new PlayerInfo(p).Freeze(false); } catch { }
        }

        var msg = stopped ? T("Match stopped", "Матч остановлен").Resolve()
            : args.WinnerTeam != null ? string.Format(T("{0} win!", "Победа: {0}!").Resolve(), args.WinnerTeam.Name.Resolve())
            : !args.Winner.IsValid ? T("Nobody wins", "Без победителя").Resolve()
            : string.Format(T("{0} wins!", "Победил {0}!").Resolve(), args.Winner.Name);

        AnnounceAll(msg, 4f);

        // End handlers run before St becomes None, so Running still returns this mode and the
        // final scores are still readable.
        Fire(m, m.EndFn, m.EndedEvent, args, "end");

        _phaseEnd = Ticks.Now;
        // Mode key, scores and teams stay in the value until the next start clears them.
        Write(d => d.St = (int)ModePhase.None);

        try { if (Sod.Session.IsHost) Sod.Session.SetRoomTag(null); } catch { }
    }

    private static void AnnounceAll(string text, float seconds)
    {
        foreach (var p in StatsEngine.Players())
        {
            try { new PlayerInfo(p).Announce(text, seconds); }
            catch { }
        }
    }

    // Compared just below.
    private static int _lastCount = -1;

    // ---- the clock, every client ----

    private static void Tick()
    {
        if (!GameState.WorldReady) return;

        // Pause: a single player's clock stops; in multiplayer the clock keeps running.
        var now0 = Ticks.Now;
        // Only a single-player pause moves the end time, by the ticks spent paused. A 10 s pause
        // moves it 10 s later.
        if (Sod.Time.IsPaused && !Sod.Session.IsMultiplayer)
        {
            // Everything is measured in times, so add back however long we were frozen.

            if (_lastTick > 0) _phaseEnd += now0 - _lastTick;
            // _lastTick advances on every paused tick, so each tick adds back only its own
            // interval.
            _lastTick = now0;
            return;
        }

        _lastTick = now0;

        var m = Running;
        if (m == null) return;
        if (!Sod.Session.IsAuthority) return;  // the corrections and the transitions are the host's job

        var p = Phase;
        if (p == ModePhase.Countdown)
        {
            // The number is rounded up, so 2.3 s left shows "3". Zero is not announced; GO! takes
            // its place.
            var n = (int)Math.Ceiling(_phaseEnd - now0);
            if (n != _lastCount && n > 0)
            {
                _lastCount = n;
                AnnounceAll(n.ToString(), 0.9f);
            }
        }

        // A player who got into the session after the match started joins the team with fewest players.
        if (p == ModePhase.Playing && m.TeamList.Count > 0) AssignLate(m);

        var now = now0;
        if (now >= _phaseEnd)
        {
            switch (p)
            {
                // NextRound already wrote the round number at the start of the countdown.
                case ModePhase.Countdown: BeginPlay(m, RoundNow); break;
                case ModePhase.Playing: RoundOver(m); break;
                case ModePhase.Break: NextRound(m); break;
            }
            // A transition has just written the value, so no refresh is needed on this tick.
            return;
        }

        // Refresh the clients' clock every 15 seconds without flooding the network with identical values.
        if (now - _lastWrite > 15.0) Write(_ => { });
    }

    private static void AssignLate(ModMode m)
    {
        var d = D!;
        foreach (var p in StatsEngine.Players())
        {
            var key = WorkEngine.KeyOf(p);
            if (d.Tm.ContainsKey(key)) continue;

            // Team sizes are recounted for each late player, because the previous assignment
            // changed them. Ties go to the lowest index, so sizes [3,2,2] choose team 1.
            var sizes = new int[m.TeamList.Count];
            foreach (var t in d.Tm.Values) if (t >= 0 && t < sizes.Length) sizes[t]++;
            var best = 0;
            for (var i = 1; i < sizes.Length; i++) if (sizes[i] < sizes[best]) best = i;
            Write(x => x.Tm[key] = best);
            // Re-read after the write, so the next player sees this assignment.
            d = D!;
        }
    }

    // ---- name tags, coop only ----

    private static readonly HashSet<ushort> _tagged = new();

    private static void RetagAll()
    {
        try
        {
            // Name tags apply only to co-op sessions with player features.
            if (!Sod.Session.IsMultiplayer || !Sod.Session.HasPlayerFeatures) return;

            var m = Running;
            foreach (var p in Sod.Session.Players)
            {
                if (p.IsLocal) continue;

                var t = m != null && m.TeamTags ? TeamOf(p) : null;
                if (t == null)
                {
                    // Only tags set here are cleared, so players this code never tagged are left
                    // alone.
                    if (_tagged.Remove(p.Id)) new PlayerInfo(p).SetNameTag(null);
                }
                else
                {
                    new PlayerInfo(p).SetNameTag(null, t.Color);
                    _tagged.Add(p.Id);
                }
            }
        }
        catch
        {
        }
    }

    // ---- plumbing ----

    internal static LocalizedText T(string en, string ru) => new(en, ("Russian", ru));

    /// <summary>
    /// Invoke a mode's code on its mod's site and raise its event, so a broken callback is logged and does not leave the match wedged.
    /// </summary>
    private static void Fire(ModMode m, Action<ModeArgs>? fn, SodEvent<ModeArgs> ev, ModeArgs args, string what)
    {
        // The event is raised whether or not a callback exists.
        if (fn != null) m.Mod.Site("Mode " + m.Id + " " + what).Invoke(() => fn(args));
        ev.Raise(args);
    }

    /// <summary>
    /// Without a player, the args are stamped with the local player.
    /// </summary>
    private static ModeArgs Args(ModMode m, PlayerRef by = default) =>
        new ModeArgs { Mode = m, Round = RoundNow }.Stamp(Origin.World, by.IsValid ? by : PlayerRef.Local, true);

    /// <summary>
    /// The host changes the match through a slot write, which sends it; the changed event runs on every client, including the host.
    /// </summary>
    private static void Write(Action<MatchDto> change)
    {
        _slot!.Update(d =>
        {
            // A null slot value is replaced, so the first write always has a value to change.
            d ??= new MatchDto();
            change(d);
            // L is recomputed from _phaseEnd on every write, whatever the change was.
            d.L = (float)Math.Max(0, _phaseEnd - Ticks.Now);
            return d;
        });
        // This restarts the 15-second refresh interval.
        _lastWrite = Ticks.Now;
    }

    private sealed class Msg
    {
        public string K { get; set; } = "";
        public int N { get; set; }
    }
}

internal sealed class ModesKitModule : IKitModule
{
    public int Order => 57;

    public void Init() => ModesEngine.Init();
}
