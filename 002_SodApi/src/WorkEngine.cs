/*
 * Runs jobs that mods declare. Each task of a job becomes a repeatable personal quest, and players
 * hire on, clock in and out, take breaks, do tasks and get paid. Employment records live in one
 * save slot keyed per player, and only the authority changes them. Request either runs a verb
 * through Host directly or sends it over the channel, where the host's OnReceive rate-limits it
 * and runs it for the sending peer. Money and tools are applied on the worker's own machine, so
 * the host sends them back as pay, tools and untools messages. Tick ends overdue shifts, hands out
 * tasks and strikes missed shifts, while quest outcomes reach TaskEnded.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace SodApi {
    /// <summary>
    /// Jobs, ranks, shifts, payslips and tasks. See <see cref="WorkApi"/> for the rules.
    ///
    /// <para>The host keeps the roster in a save slot and is the only thing that pays anyone.</para>
    /// </summary>
    internal static class WorkEngine {
        const string Channel = "sodapi.work";

        /// <summary>
        /// Keyed by mod id, "/" and job id, ignoring case, so ModA/clerk and moda/Clerk are the
        /// same job; every access locks the dictionary itself.
        /// </summary>
        static readonly Dictionary<string, ModJob> _jobs = new Dictionary<string, ModJob>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a task quest's key back to its task definition, for TaskEnded.
        /// </summary>
        static readonly Dictionary<string, JobTaskDef> _byQuest = new Dictionary<string, JobTaskDef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Employment records keyed by KeyOf: "host", "a:" plus an account id, or "p:" plus a name.
        /// </summary>
        static SaveSlot<Dictionary<string, EmpDto>> _slot;

        static readonly System.Random _rng = new System.Random();
        /// <summary>
        /// _rate is the last accepted request time per peer; _given holds the item ids handed out,
        /// per preset list.
        /// </summary>
        static readonly Dictionary<ushort, double> _rate = new Dictionary<ushort, double>();
        static readonly Dictionary<string, List<int>> _given = new Dictionary<string, List<int>>();

        /// <summary>
        /// WorkUi is installed when the first job is declared, not in Init.
        /// </summary>
        static bool _ui;

        internal static void Init() {
            _slot = Kit.Self.Save.Slot("work", () => new Dictionary<string, EmpDto>(), 1);
            KitChannels.On(Channel, OnReceive, Kit.Self);
            NetService.AllowClientRelay(Channel);
            // The shift clock runs on the kit's scheduler every 2 of its units.
            Kit.Self.Ticks.Every(2, "Work shifts", Tick);
        }

        // ---------------------------------------------------------------- registry

        internal static ModJob Declare(ModContext mod, string id, LocalizedText title, Action<JobBuilder> configure) {
            // Same key format that ModWork.Get and Find use.
            var key = mod.Id + "/" + id;
            lock (_jobs) {
                // A repeated declaration returns the existing job without running configure again.
                if (_jobs.TryGetValue(key, out var existing))
                    return existing;
            }
            var job = new ModJob(mod, id, title);
            configure(new JobBuilder(job));
            // A job with no ranks gets one WorkText.Worker rank at 0 XP and ×1 pay. Sorting by XP
            // makes index order the promotion order: ranks declared at 300, 0 and 100 XP become
            // indexes 0, 1 and 2 for 0, 100 and 300.
            if (job.RankList.Count == 0)
                job.RankList.Add(new JobRank(WorkText.Worker, 0, 1f));
            job.RankList.Sort((a, b) => a.Xp.CompareTo(b.Xp));
            // Tasks are turned into quests before the job becomes findable in _jobs.
            foreach (var t in job.TaskList)
                BuildTask(job, t);
            lock (_jobs)
                _jobs[key] = job;
            if (!_ui) {
                _ui = true;
                WorkUi.Install();
            }
            return job;
        }

        /// <summary>Each task is an ordinary quest, so whatever a quest can ask for, a task can.</summary>
        static void BuildTask(ModJob job, JobTaskDef t) {
            // The quest id joins job id and task id under the job's mod, so task ids need only be
            // unique within their job.
            t.Quest = Sod.Content.Quest(job.Mod, "work-" + job.Id + "-" + t.Id, t.Title, q => {
                // The "work" place must be a business; StartTask later pins it to the worker's own
                // workplace.
                q.Place("work", p => p.Business());
                if (t.Summary != null)
                    q.Summary(t.Summary);
                // Always repeatable with up to 64 active runs, so many workers can hold the same
                // task at once.
                q.Repeatable(QuestRepeat.Always).MaxActive(64).Level(QuestLevel.Easy);
                // The boss only takes part when the task says it is about them.
                if (t.Report)
                    q.Citizen("boss", c => c.WorksAt("work").Where(x => x.IsAtWork).Optional());
                foreach (var a in t.Build)
                    a(q);
                if (t.Report)
                    q.Stage("report", st => {
                        st.Text(WorkText.Report)
                          .OnEnter(ctx => { if (!ctx.Citizen("boss").IsValid) ctx.Complete(); })
                          .Goal(QuestGoal.Ask("boss", t.ReportLine ?? WorkText.ReportLine, WorkText.ReportReply));
                    });
                if (t.Limit.HasValue) {
                    var lim = t.Limit.Value.TotalMinutes;
                    // The limit is in game minutes, counted from the run's ctx.R.D.T minute; with
                    // a 30-minute limit the run fails once more than 30 minutes have passed.
                    // TaskEnded measures the speed bonus from the same minute.
                    q.FailIf(QuestFail.When(ctx => Sod.Time.Now.AbsoluteMinute - ctx.R.D.T > lim, WorkText.OutOfTime));
                }
            });
            t.Quest.Personal = true;
            // Goals left on the default rule are switched to the acceptor.
            foreach (var st in t.Quest.StageList)
                foreach (var g in st.Goals)
                    if (g.Rule == default(QuestCompletion))
                        g.Rule = QuestCompletion.Acceptor;
            // Registered under the quest's key so TaskEnded can find the task again from any run
            // of it.
            lock (_byQuest)
                _byQuest[t.Quest.Key] = t;

            // Host-authoritative, so these fire where the money is decided.
            t.Quest.Completed.Subscribe(Kit.Self, a => { if (a.IsAuthoritative) TaskEnded(a.Run, true); });
            t.Quest.Failed.Subscribe(Kit.Self, a => { if (a.IsAuthoritative) TaskEnded(a.Run, false); });
            t.Quest.Abandoned.Subscribe(Kit.Self, a => { if (a.IsAuthoritative) TaskEnded(a.Run, false); });
        }

        internal static IReadOnlyList<ModJob> AllJobs() {
            lock (_jobs) {
                // Copies are returned so callers can enumerate them outside the lock.
                return new List<ModJob>(_jobs.Values);
            }
        }

        internal static IReadOnlyList<ModJob> JobsOf(string modId) {
            var l = new List<ModJob>();
            lock (_jobs) {
                foreach (var j in _jobs.Values)
                    if (j.Mod.Id == modId)
                        l.Add(j);
            }
            return l;
        }

        internal static ModJob Find(string key) {
            // Expects the full mod/id key; a null key gives null.
            if (key == null)
                return null;
            lock (_jobs) {
                return _jobs.TryGetValue(key, out var j) ? j : null;
            }
        }

        /// <summary>Whether the job's mod is neither disabled nor switched off for the session.</summary>
        static bool Live(ModJob j) {
            return j != null && !j.Mod.IsDisabled && !j.Mod.IsSessionOff;
        }

        // ---------------------------------------------------------------- records

        /// <summary>
        /// Account id where there is one, so the record survives the owner changing a name.
        ///
        /// The name fallback covers a client whose account id is not yet known, and records saved
        /// under a name are moved over to the account id once it is known.
        /// </summary>
        internal static string KeyOf(PlayerRef p) {
            // The host, single player and invalid refs all share the key "host", so a
            // single-player record is the host's record in co-op.
            if (!p.IsValid || p.IsHost || !Sod.Session.IsMultiplayer)
                return "host";
            string acc = null;
            // A failing or missing account lookup falls back to the name key.
            try { acc = PlayerControl.Provider?.GetAccountId(p.Id); } catch { }
            return string.IsNullOrEmpty(acc) ? NameKey(p) : "a:" + acc;
        }

        static string NameKey(PlayerRef p) {
            return "p:" + p.Name;
        }

        /// <summary>The player behind a record's key, or none when nobody in the session has it.</summary>
        internal static PlayerRef PlayerOf(string key) {
            // "host" maps to the host in co-op and to the local player otherwise. Other keys are
            // matched against the players now in the session, so an absent worker gives None.
            if (key == "host")
                return Sod.Session.IsMultiplayer ? PlayerRef.Host : PlayerRef.Local;
            foreach (var p in Sod.Session.Players)
                if (KeyOf(p) == key)
                    return p;
            return PlayerRef.None;
        }

        static EmpDto Get(PlayerRef p) {
            var m = _slot?.Value;
            if (m == null)
                return null;
            // Looks up the KeyOf key first, then the name key. A record found under the name is
            // moved to the account key, but only on the authority, while clients just read it. For
            // example, a record saved as p:<name> is re-keyed to a:<account> the first time the
            // host reads it after the account id is known.
            var k = KeyOf(p);
            if (m.TryGetValue(k, out var d))
                return d;
            var old = NameKey(p);
            if (k != old && k != "host" && m.TryGetValue(old, out d)) {
                if (Sod.Session.IsAuthority)
                    _slot.Update(mm => { mm.Remove(old); mm[k] = d; return mm; });
                return d;
            }
            return null;
        }

        static void Put(PlayerRef p, EmpDto d) {
            var k = KeyOf(p);
            // Each call rewrites the whole map through Update; passing null removes the player's
            // record.
            _slot.Update(map => {
                if (d == null)
                    map.Remove(k);
                else
                    map[k] = d;
                return map;
            });
        }

        internal static WorkInfo Info(PlayerRef p) {
            var d = Get(p);
            // Null when there is no record, or when the record's job is not live.
            return d == null ? null : ToInfo(d, p);
        }

        static WorkInfo ToInfo(EmpDto d, PlayerRef p) {
            var job = Find(d.J);
            if (!Live(job))
                return null; // its owner was switched off; the save keeps the record for when it comes back
            return new WorkInfo {
                Job = job,
                Player = p,
                Workplace = new AddressRef(d.A),
                Rank = Math.Min(d.R, job.RankList.Count - 1),
                Xp = d.X,
                Strikes = d.S,
                Earned = d.E,
                OnShift = d.On,
                ShiftStart = GameDate.FromAbsoluteMinute(d.T),
                ShiftTaskPay = d.Tp,
                ShiftTasks = d.Tn,
                Task = d.Run != null ? QuestEngine.FindRun(d.Run) : null,
                TaskId = d.Tk,
                OnBreak = d.On && d.Bk > Sod.Time.Now.AbsoluteMinute,
                BreaksLeft = Math.Max(0, job.BreaksPerShift - d.Bn),
                ShiftsWorked = d.Sh,
                TasksDone = d.Tt,
                BestShift = d.Bs,
                Late = d.Lt
            };
        }

        internal static IReadOnlyList<WorkInfo> Workers(ModJob job) {
            var l = new List<WorkInfo>();
            var m = _slot?.Value;
            if (m == null)
                return l;
            foreach (var kv in m) {
                // A null job lists the records of every job; records whose worker is away are
                // still listed, with PlayerOf's None as the player.
                if (job != null && !string.Equals(kv.Value.J, job.Key, StringComparison.OrdinalIgnoreCase))
                    continue;
                var i = ToInfo(kv.Value, PlayerOf(kv.Key));
                if (i != null)
                    l.Add(i);
            }
            return l;
        }

        // ---------------------------------------------------------------- workplaces

        /// <summary>Whether a place will do for this job.</summary>
        internal static bool Fits(ModJob job, NewAddress a) {
            try {
                // Lobbies, outdoor places and addresses without rooms are never workplaces, and a
                // business job needs an address with a company.
                if (a == null || a.isLobby || a.isOutside || a.isOutsideAddress || a.rooms == null || a.rooms.Count == 0)
                    return false;
                var isBiz = a.company != null;
                if (job.Business && !isBiz)
                    return false;
                if (job.PlaceFilters.Count == 0)
                    return true;

                var cand = new QuestPlaceCandidate {
                    Address = AddressRef.From(a),
                    Native = a,
                    Name = a.name ?? "",
                    IsBusiness = isBiz,
                    IsResidence = a.residence != null,
                    Company = isBiz ? CompanyRef.From(a.company) : default,
                    Building = BuildingRef.From(a.building),
                    Floor = a.floor != null ? a.floor.floor : 0,
                    Residents = a.inhabitants != null ? a.inhabitants.Count : 0,
                    Position = QuestWorld.RoughAnchor(a),
                    PlayerPos = Vector3.zero,
                    RolePos = role => null
                };
                foreach (var f in job.PlaceFilters)
                    if (!job.Mod.Site("Job " + job.Id + " workplace filter").TryInvoke(() => f(cand), out var keep) || !keep)
                        return false;
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>What the choice screen lists: the nearest few places that would take the job.</summary>
        internal static IReadOnlyList<AddressRef> Workplaces(ModJob job, PlayerRef player, int max) {
            var all = new List<(AddressRef r, float d)>();
            var pos = PlayerPos(player);
            // Scans every world address, keeps those Fits accepts and sorts them by distance from
            // the player, or from the origin when the player has no body here.
            foreach (var a in Sod.World.Addresses)
                if (Fits(job, a))
                    all.Add((AddressRef.From(a), Vector3.Distance(QuestWorld.RoughAnchor(a), pos)));
            all.Sort((x, y) => x.d.CompareTo(y.d));
            var l = new List<AddressRef>();
            // At least one place is returned whenever any fits, even when max is 0 or negative.
            for (var i = 0; i < all.Count && l.Count < Math.Max(1, max); i++)
                l.Add(all[i].r);
            return l;
        }

        static Vector3 PlayerPos(PlayerRef p) {
            try {
                var h = p.Native;
                return h != null ? h.transform.position : Vector3.zero;
            } catch {
                return Vector3.zero;
            }
        }

        /// <summary>Where a player is, for telling whether they came to work.</summary>
        internal static int AddressOf(PlayerRef p) {
            try {
                // Gives 0 when the location cannot be read.
                if (p.IsLocal)
                    return PlayerImpl.Address().Id;
                var h = p.Native;
                return h != null ? AddressRef.From(h.currentGameLocation).Id : 0;
            } catch {
                return 0;
            }
        }

        // ---------------------------------------------------------------- shifts

        /// <summary>
        /// The window a job's hours mean, anchored to the day they start on.
        ///
        /// A night job has to be anchored to its own start, not to today, or it would open at the end
        /// of the previous day's hours.
        /// </summary>
        internal static (long from, long to) Window(ModJob job, long now) {
            // Minutes are absolute game minutes and 1440 is one day; day is midnight of now's day.
            // For a 9–17 job at 10:00 on day 3 (now 4920), day is 4320 and the window is
            // 4860–5340.
            var day = now - now % 1440;
            var start = day + (long)Math.Round(job.FromHour * 60);
            var end = day + (long)Math.Round(job.ToHour * 60);
            // A night job ends after midnight, so its end moves into the next day.
            if (end <= start)
                end += 1440;
            // Before today's window and still inside a wrapped night that started yesterday.
            if (job.ToHour < job.FromHour && now < start - 60 && now < end - 1440) {
                start -= 1440;
                end -= 1440;
            }
            return (start, end);
        }

        /// <summary>Whether a shift may begin today.</summary>
        internal static bool WorkDay(ModJob job, long start) {
            // The weekday is taken from the window's start, so a night shift counts for the day it
            // begins; an empty day list means every day.
            if (job.DayList.Count == 0)
                return true;
            return job.DayList.Contains(GameDate.FromAbsoluteMinute(start).Weekday);
        }

        /// <summary>Whether a shift may begin now, including an hour before the start.</summary>
        internal static bool CanClockIn(ModJob job, long now, out (long from, long to) w) {
            w = Window(job, now);
            // A 9–17 job accepts clock-ins from 8:00 up to, but not including, 17:00.
            return WorkDay(job, w.from) && now >= w.from - 60 && now < w.to;
        }

        internal static float RankPay(ModJob job, int rank) {
            // Clamps a stored rank to the declared ranks; 1 with no ranks, though Declare always
            // adds one.
            return job.RankList.Count > 0 ? job.RankList[Math.Clamp(rank, 0, job.RankList.Count - 1)].PayMultiplier : 1f;
        }

        /// <summary>The job's hours as text, for example "9:00–17:00".</summary>
        internal static string Hours(ModJob job) {
            return Clock(job.FromHour) + "–" + Clock(job.ToHour);
        }

        static string Clock(float h) {
            // 9.5 gives "9:30", and 24 wraps to "0:00"; minutes are always two digits.
            var minutes = (int)Math.Round(h * 60f) % 1440;
            return $"{minutes / 60}:{minutes % 60:00}";
        }

        // ---------------------------------------------------------------- networking

        /// <summary>One place asks, the host decides.</summary>
        internal static bool Request(ModContext caller, string op, PlayerRef player, string job, int address) {
            if (caller == null)
                caller = ModRegistry.Unknown;
            // Off the main thread the call is queued, and true only means it was queued.
            if (!MainThreadQueue.IsMain) {
                MainThreadQueue.Post(caller, () => Request(caller, op, player, job, address));
                return true;
            }
            if (!GameState.WorldReady) {
                caller.Log.Once("work-notready", "Work: requests before the world is ready are ignored.", BepInEx.Logging.LogLevel.Warning);
                return false;
            }
            // The authority runs the verb at once and returns its result.
            if (Sod.Session.IsAuthority)
                return Host(op, player, job, address);

            if (!player.IsLocal) {
                caller.Log.Once("work-other", "Work: a co-op client can only ask for its own player.", BepInEx.Logging.LogLevel.Warning);
                return false;
            }
            // On a client, true means the message was sent, not that the host accepted it.
            return Send(new Msg { O = op, J = job, A = address }, SodApi.Net.Abstractions.Target.Host);
        }

        static bool Send(Msg m, SodApi.Net.Abstractions.Target to, ushort player = 0) {
            try {
                // The player id is used only with Target.Player. Serialisation or send failures
                // give false.
                return KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(m), to, player);
            } catch {
                return false;
            }
        }

        static void OnReceive(PlayerRef from, byte[] data) {
            // Payloads over 4096 bytes are dropped before parsing.
            if (data == null || data.Length > 4096)
                return;
            if (!MainThreadQueue.IsMain) {
                // Handling is moved to the main thread, because the verbs touch game objects.
                MainThreadQueue.Post(Kit.Self, () => OnReceive(from, data));
                return;
            }
            Msg m;
            try { m = JsonSerializer.Deserialize<Msg>(data); } catch { return; }
            if (m == null)
                return;

            // Pay and tools come from the host only and are applied to this client only.
            if (m.O == "pay" || m.O == "tools" || m.O == "untools") {
                if (from.IsLocal || !from.IsHost)
                    return;
                // Pay arrives with the text and payslip already built by the host; calling Pay
                // with PlayerRef.Local takes its local branch.
                if (m.O == "pay")
                    Pay(PlayerRef.Local, m.N, m.Tx, m.A, m.Sb);
                else
                    Tools(PlayerRef.Local, m.Tl, m.O == "tools");
                return;
            }

            // Requests are handled only by the host, and never for its own loopback messages.
            if (!Sod.Session.IsHost || from.IsLocal)
                return;
            // At most one request per sender every half second.
            var now = Ticks.Now;
            // A dropped request does not reset the timer: with requests at 10.0, 10.2 and 10.6,
            // the second is dropped and the third is accepted.
            if (_rate.TryGetValue(from.Id, out var t) && now - t < 0.5)
                return;
            _rate[from.Id] = now;

            // The host answers for the sender it actually has, and never for anyone else.
            if (m.O == "hire" || m.O == "quit" || m.O == "in" || m.O == "out" || m.O == "break" || m.O == "mop")
                Host(m.O, from, m.J, m.A);
        }

        static bool Host(string op, PlayerRef p, string jobKey, int address) {
            try {
                // An unknown op, or an exception inside a verb, gives false; exceptions are logged
                // as warnings each time.
                switch (op) {
                    case "hire": return Hire(p, Find(jobKey), address);
                    case "quit": return Quit(p, false, null);
                    case "in": return ClockIn(p);
                    case "out": return ClockOut(p, null);
                    case "break": return Break(p);
                    case "mop": return Mop(p, address);
                }
            } catch (Exception e) {
                Kit.Self.Log.Warning("Work: " + op + " failed: " + Guard.Unwrap(e).Message);
            }
            return false;
        }

        // ---------------------------------------------------------------- host only

        static void Tell(PlayerRef p, LocalizedText text, NotifyStyle style = NotifyStyle.Info) {
            try {
                // In single player, or for the local player, the notice is shown here; otherwise
                // it goes only to that player. Errors are swallowed.
                Sod.Hud.Notify(text, style,
                    p.IsLocal || !Sod.Session.IsMultiplayer ? Audience.Local : Audience.Player(p));
            } catch {
            }
        }

        /// <summary>Pays locally, or sends the pay to the client it belongs to.</summary>
        static void Pay(PlayerRef p, int crows, string text, int workplace = 0, string slip = null) {
            // Zero or negative pay with no payslip does nothing. A payslip alone still goes out,
            // while money is added only when positive.
            if (crows <= 0 && slip == null)
                return;
            if (p.IsLocal || !Sod.Session.IsMultiplayer) {
                if (crows > 0)
                    Sod.Player.AddMoney(crows);
                if (!string.IsNullOrEmpty(text))
                    Sod.Hud.Notify(text);
                if (slip != null)
                    Payslip(workplace, slip);
                return;
            }
            // On the host for a remote worker, everything is forwarded in one pay message.
            Send(new Msg { O = "pay", N = crows, Tx = text, A = workplace, Sb = slip }, SodApi.Net.Abstractions.Target.Player, p.Id);
        }

        /// <summary>
        /// The payslip, in the worker's own inbox, sent by someone on the workplace's roster,
        /// the owner when there is one.
        /// </summary>
        static void Payslip(int workplace, string body) {
            try {
                var a = new AddressRef(workplace).Native;
                if (a == null)
                    return;
                var from = new CitizenRef();
                var co = a.company;
                if (co != null && co.companyRoster != null)
                    foreach (var o in co.companyRoster)
                        if (o != null && o.employee != null) {
                            from = CitizenRef.From(o.employee);
                            if (o.isOwner)
                                break;
                        }
                // No valid sender, or no citizen for this peer's player, means no payslip.
                if (!from.IsValid)
                    return;
                var player = Sod.Player.Citizen;
                if (!player.IsValid)
                    return;
                Sod.VMail.Send(from, player, WorkText.SlipSubject, body);
            } catch (Exception e) {
                Kit.Self.Log.Once("work-slip", "Work: payslip not sent: " + Guard.Unwrap(e).Message, BepInEx.Logging.LogLevel.Warning);
            }
        }

        /// <summary>Gives or takes back the shift's tools, on the worker's own machine.</summary>
        static void Tools(PlayerRef p, List<string> presets, bool give) {
            if (presets == null || presets.Count == 0)
                return;
            if (!p.IsLocal && Sod.Session.IsMultiplayer) {
                Send(new Msg { O = give ? "tools" : "untools", Tl = presets }, SodApi.Net.Abstractions.Target.Player, p.Id);
                return;
            }
            // The preset list joined with | is the key, so taking tools back needs the same
            // presets in the same order as giving them.
            var key = string.Join("|", presets);
            if (give) {
                var made = new List<int>();
                foreach (var p2 in presets) {
                    var it = Sod.Player.GiveItem(p2);
                    if (it.IsValid)
                        made.Add(it.Id);
                }
                // Giving again with the same list replaces the remembered ids, and only items that
                // came out valid are recorded.
                _given[key] = made;
            } else if (_given.TryGetValue(key, out var made)) {
                _given.Remove(key);
                // They may have bought their own in the meantime, so only what was made here goes.
                var set = new HashSet<int>(made);
                foreach (var it in Sod.Player.Inventory)
                    if (set.Contains(it.Item.Id)) {
                        try {
                            it.Native?.SafeDelete(true);
                        } catch {
                        }
                    }
            }
        }

        static WorkArgs Args(ModJob job, PlayerRef p, EmpDto d) {
            // Stamped as authoritative, with the worker as the player.
            return new WorkArgs { Job = job, Player = p, Workplace = new AddressRef(d.A), Rank = d.R }
                .Stamp(Origin.Local, p, true);
        }

        // ---------------------------------------------------------------- the verbs

        static bool Hire(PlayerRef p, ModJob job, int address) {
            if (!Live(job))
                return false;
            // Requirements run in order. The first one that throws or returns false is told to the
            // player with its own message, or WorkText.NotHired.
            foreach (var (check, fail) in job.Requirements) {
                var ok = true;
                if (!job.Mod.Site("Job " + job.Id + " requirement").TryInvoke(() => check(p), out ok) || !ok) {
                    Tell(p, fail ?? WorkText.NotHired, NotifyStyle.Warning);
                    return false;
                }
            }
            NewAddress where = null;
            // A requested address is used only when Fits accepts it; otherwise, or with none, the
            // nearest fitting place is taken.
            if (address != 0) {
                var a = new AddressRef(address).Native;
                if (Fits(job, a))
                    where = a;
            }
            if (where == null) {
                var all = Workplaces(job, p, 1);
                if (all.Count > 0)
                    where = all[0].Native;
            }
            if (where == null) {
                Tell(p, WorkText.NoWorkplace, NotifyStyle.Warning);
                return false;
            }
            // An existing job is quit silently first, which also ends and pays an open shift.
            if (Get(p) != null)
                Quit(p, false, null, true);
            // H is the hire minute; Tick uses it so no strike is given for a window that began
            // before hiring.
            var d = new EmpDto { J = job.Key, A = where.id, H = Sod.Time.Now.AbsoluteMinute };
            Put(p, d);
            // The message is built when shown, from the job title, the workplace name and the
            // hours.
            Tell(p, new LocalizedText(() => string.Format(WorkText.HiredAt.Resolve(), job.Title.Resolve(), where.name, Hours(job))), NotifyStyle.Success);
            job.HiredEvent.Raise(Args(job, p, d));
            return true;
        }

        static bool Quit(PlayerRef p, bool fired, LocalizedText why, bool silent = false) {
            var d = Get(p);
            if (d == null)
                return false;
            var job = Find(d.J);
            // An open shift is closed and paid before the record is dropped.
            if (d.On)
                ClockOut(p, null);
            d = Get(p) ?? d; // clocking out paid and cleared the shift
            Put(p, null);
            if (!silent)
                Tell(p, fired ? why ?? WorkText.Fired : WorkText.Quit, fired ? NotifyStyle.Warning : NotifyStyle.Info);
            // LeftEvent is raised whenever the job is still registered, even if its mod is off.
            if (job != null) {
                var a = Args(job, p, d);
                a.Fired = fired;
                job.LeftEvent.Raise(a);
            }
            return true;
        }

        static bool ClockIn(PlayerRef p) {
            var d = Get(p);
            var job = d != null ? Find(d.J) : null;
            // Fails when the player has no record, the job is not live, or a shift is already
            // open.
            if (!Live(job) || d.On)
                return false;
            var now = Sod.Time.Now.AbsoluteMinute;
            if (!CanClockIn(job, now, out var w)) {
                Tell(p, new LocalizedText(() => string.Format(WorkText.NotNow.Resolve(), Hours(job))), NotifyStyle.Warning);
                return false;
            }
            // The player must stand at their own workplace address.
            if (AddressOf(p) != d.A) {
                Tell(p, WorkText.NotAtWork, NotifyStyle.Warning);
                return false;
            }
            // Late is judged from the window start plus grace. With a 9:00 start and 10 minutes of
            // grace, 9:10 is on time and 9:11 is late; clocking in up to an hour early is on time.
            var late = now > w.from + (long)job.GraceValue.TotalMinutes;
            d.On = true;
            d.T = now;
            d.Tp = 0;
            d.Tn = 0;
            d.Run = null;
            d.Tk = null;
            // The first task may start two minutes after clocking in.
            d.Nx = now + 2;
            // Ld records the day of the window being worked, which stops Tick from striking that
            // window.
            d.Ld = w.from / 1440;
            d.Lt = late;
            d.Bk = 0;
            d.Bn = 0;
            Put(p, d);
            // Tools go to the worker's own machine, and ClockOut takes the same list back.
            Tools(p, job.ToolList, true);
            Tell(p, late ? WorkText.Late : WorkText.ShiftOn, late ? NotifyStyle.Warning : NotifyStyle.Success);
            job.ShiftStartedEvent.Raise(Args(job, p, d));
            return true;
        }

        /// <summary>Pays for the hours actually done, overtime, quota and the tasks.</summary>
        static bool ClockOut(PlayerRef p, LocalizedText reason) {
            var d = Get(p);
            var job = d != null ? Find(d.J) : null;
            if (job == null || !d.On)
                return false;
            var now = Sod.Time.Now.AbsoluteMinute;
            // The window comes from the clock-in minute, so a night shift is measured against the
            // window it began in.
            var w = Window(job, d.T);

            // With a 9–17 window, clock-in 8:30, clock-out 18:00, OvertimeMax 120 minutes and
            // OvertimeMul 1.5: time counts from 9:00, hours is 8 and overtime is 1 hour (18:00 is
            // within 17:00 + 2h). At PayValue 20 and rank ×1.5, per is 30, hourly is 240 and
            // overPay is 45.
            var worked = Math.Max(d.T, w.from);
            var regularEnd = Math.Min(now, w.to);
            var hardEnd = Math.Min(now, w.to + (long)job.OvertimeMax.TotalMinutes);
            var hours = Math.Max(0L, regularEnd - worked) / 60d;
            var over = job.OvertimeMul > 0 ? Math.Max(0L, hardEnd - Math.Max(worked, w.to)) / 60d : 0d;

            var per = job.PayValue * RankPay(job, d.R);
            // A late shift has its regular pay cut by LatePenaltyValue; overtime is not cut.
            var hourly = (int)Math.Round(hours * per * (d.Lt ? 1f - job.LatePenaltyValue : 1f));
            var overPay = (int)Math.Round(over * per * job.OvertimeMul);
            // The quota bonus needs at least QuotaTasks tasks this shift; task pay earned during
            // the shift is added on top.
            var quota = job.QuotaTasks > 0 && d.Tn >= job.QuotaTasks ? job.QuotaBonus : 0;
            var total = hourly + overPay + quota + d.Tp;

            // End whatever they were in the middle of, through the normal path.
            if (d.Run != null) {
                var run = QuestEngine.FindRun(d.Run);
                d.Run = null;
                if (run != null && !run.IsEnded)
                    QuestEngine.HostControl(run, "abandon", null, p);
            }
            // Kept before the shift counters are reset, for the summary and the payslip.
            var done = d.Tn;
            var taskPay = d.Tp;
            d.On = false;
            d.E += total;
            d.Sh++;
            d.Bs = Math.Max(d.Bs, total);
            d.Tp = 0;
            d.Tn = 0;
            d.Tk = null;
            d.Bk = 0;
            Put(p, d);
            Tools(p, job.ToolList, false);

            // The summary shows regular hours plus overtime, to one decimal.
            var summary = string.Format(WorkText.ShiftPaid.Resolve(), total, (hours + over).ToString("0.#"), done);
            string slip = null;
            if (job.PayslipOn) { // how much was paid, for what, how late and overtime
                var sb = new StringBuilder();
                sb.AppendLine(string.Format(WorkText.SlipHead.Resolve(), job.Title.Resolve(), job.RankList[Math.Clamp(d.R, 0, job.RankList.Count - 1)].Name.Resolve()));
                sb.AppendLine(string.Format(WorkText.SlipHours.Resolve(), hours.ToString("0.#"), hourly));
                if (d.Lt && job.LatePenaltyValue > 0)
                    sb.AppendLine(WorkText.SlipLate.Resolve());
                if (overPay > 0)
                    sb.AppendLine(string.Format(WorkText.SlipOvertime.Resolve(), over.ToString("0.#"), overPay));
                sb.AppendLine(string.Format(WorkText.SlipTasks.Resolve(), done, taskPay));
                if (quota > 0)
                    sb.AppendLine(string.Format(WorkText.SlipQuota.Resolve(), quota));
                sb.Append(string.Format(WorkText.SlipTotal.Resolve(), total));
                slip = sb.ToString();
            }
            // With zero pay and no payslip, only the summary is shown.
            if (total > 0 || slip != null)
                Pay(p, total, summary, d.A, slip);
            else
                Tell(p, summary);

            if (reason != null)
                Tell(p, reason);
            var a = Args(job, p, d);
            a.Pay = total;
            job.ShiftEndedEvent.Raise(a);
            return true;
        }

        static bool Mop(PlayerRef p, int room) {
            var d = Get(p);
            // Works only while a task is running, and only on a room inside the worker's own
            // workplace.
            if (!Live(d != null ? Find(d.J) : null) || !d.On || d.Run == null)
                return false;
            var r = Lookup.RoomById(room);
            if (r == null || AddressRef.From(r.gameLocation).Id != d.A)
                return false;
            ForensicsEngine.CleanRoom(r);
            return true;
        }

        static bool Break(PlayerRef p) {
            var d = Get(p);
            var job = d != null ? Find(d.J) : null;
            if (!Live(job) || !d.On)
                return false;
            var now = Sod.Time.Now.AbsoluteMinute;
            // Refused during a break, when the breaks per shift are used up, or when the job has
            // no break length.
            if (d.Bk > now || d.Bn >= job.BreaksPerShift || job.BreakValue.TotalMinutes <= 0) {
                Tell(p, WorkText.NoBreak, NotifyStyle.Warning);
                return false;
            }
            d.Bn++;
            // Breaks are counted per shift; ClockIn resets the count.
            d.Bk = now + job.BreakValue.TotalMinutes;
            // No new task until the break is over.
            d.Nx = Math.Max(d.Nx, d.Bk);
            Put(p, d);
            Tell(p, string.Format(WorkText.BreakOn.Resolve(), job.BreakValue.TotalMinutes));
            return true;
        }

        // ---------------------------------------------------------------- tasks

        static void TaskEnded(QuestRun run, bool done) {
            if (run == null)
                return;
            var m = _slot?.Value;
            if (m == null)
                return;
            // Finds the one record whose current run is this run; a run that belongs to no record
            // does nothing.
            foreach (var kv in m) {
                if (kv.Value.Run != run.Id)
                    continue;
                var d = kv.Value;
                var p = PlayerOf(kv.Key);
                var job = Find(d.J);
                JobTaskDef task;
                lock (_byQuest) _byQuest.TryGetValue(run.QuestKey, out task);
                d.Run = null;
                // The next task may come after the job's gap, or after 10 minutes when the job is
                // no longer registered.
                d.Nx = Sod.Time.Now.AbsoluteMinute + (job != null ? (long)job.GapValue.TotalMinutes : 10);
                var a = job != null ? Args(job, p, d) : null;
                if (a != null)
                    a.Task = task != null ? task.Id : null;

                if (done && task != null) {
                    var bonus = 0;
                    // The bonus needs a time limit, and completion within half of it. With a
                    // 40-minute limit, done by minute 20, pay 50 and SpeedBonusValue 0.2 give 10
                    // extra.
                    if (task.Limit.HasValue && job != null && job.SpeedBonusValue > 0 &&
                        Sod.Time.Now.AbsoluteMinute - run.D.T <= task.Limit.Value.TotalMinutes / 2)
                        bonus = (int)Math.Round(task.Pay * job.SpeedBonusValue);

                    d.Tp += task.Pay + bonus;
                    d.Tn++;
                    d.Tt++;
                    d.X += task.Xp;
                    // Promotion is read straight off the XP total, so several ranks can be passed at once.
                    var rank = d.R;
                    // With ranks at 0, 100 and 250 XP, going from 90 to 260 XP moves rank 0
                    // straight to 2.
                    while (job != null && rank + 1 < job.RankList.Count && d.X >= job.RankList[rank + 1].Xp)
                        rank++;
                    var promoted = rank > d.R;
                    d.R = rank;
                    Put(p, d);
                    Tell(p, string.Format(bonus > 0 ? WorkText.TaskPaidFast.Resolve() : WorkText.TaskPaid.Resolve(), task.Title.Resolve(), task.Pay, bonus), NotifyStyle.Success);
                    if (a != null) {
                        a.Pay = task.Pay + bonus;
                        a.Rank = rank;
                        job.TaskCompletedEvent.Raise(a);
                    }
                    if (promoted && job != null) {
                        Tell(p, new LocalizedText(() => string.Format(WorkText.Promoted.Resolve(), job.RankList[rank].Name.Resolve())), NotifyStyle.Success);
                        job.PromotedEvent.Raise(Args(job, p, d));
                    }
                } else {
                    // A failed or abandoned task pays nothing; the record is saved with its run
                    // cleared.
                    Put(p, d);
                    if (a != null)
                        job.TaskFailedEvent.Raise(a);
                }
                // Only the first matching record is handled.
                return;
            }
        }

        /// <summary>
        /// The shift clock. Host only. Ends overdue shifts, hands out tasks and gives strikes for
        /// missed shifts.
        /// </summary>
        static void Tick() {
            if (!GameState.WorldReady || !Sod.Session.IsAuthority || _slot == null)
                return;
            var m = _slot.Value;
            if (m == null || m.Count == 0)
                return;
            var now = Sod.Time.Now.AbsoluteMinute;
            // Iterates over a copy, because the verbs rewrite the slot's map while the loop runs.
            foreach (var kv in new List<KeyValuePair<string, EmpDto>>(m)) {
                try {
                    var d = kv.Value;
                    var job = Find(d.J);
                    if (!Live(job))
                        continue;
                    var p = PlayerOf(kv.Key);
                    if (!p.IsValid)
                        continue; // they are away; do not strike them for a disconnect

                    if (d.On) {
                        var w = Window(job, d.T);
                        // An open shift ends itself at the window's end plus the overtime
                        // allowance, but no sooner than an hour after the end.
                        if (now >= w.to + Math.Max(60L, (long)job.OvertimeMax.TotalMinutes)) {
                            ClockOut(p, WorkText.ShiftOver);
                            continue;
                        }
                        if (d.Run != null) {
                            var run = QuestEngine.FindRun(d.Run);
                            // A run that is gone or already ended is cleared, and the next task
                            // waits for the job's gap.
                            if (run == null || run.IsEnded) {
                                d.Run = null;
                                d.Nx = now + (long)job.GapValue.TotalMinutes;
                                Put(p, d);
                            }
                        }
                        // A new task starts only when none is running, the Nx minute has passed,
                        // any break is over, and the overtime limit has not been reached.
                        if (d.Run == null && now >= d.Nx && now >= d.Bk && now < w.to + (long)job.OvertimeMax.TotalMinutes)
                            StartTask(p, job, d, now);
                        continue;
                    }

                    // A strike is only given once the whole window has gone by.
                    var cur = Window(job, now);
                    // Until the current window has gone by, the one before it is the one checked.
                    if (now < cur.to + 30)
                        cur = Window(job, now - 1440);
                    var day = cur.from / 1440;
                    // A strike needs all of these: strikes are enabled, the window fell on a work
                    // day, 30 minutes have passed since it ended, nobody clocked in for that day
                    // (Ld), no strike was given for it yet (Lc), and hiring came before the
                    // window. Lc makes each missed window cost one strike however often Tick runs.
                    if (job.MaxStrikesValue > 0 && WorkDay(job, cur.from) && now >= cur.to + 30 && d.Ld < day && d.Lc < day && d.H < cur.from) {
                        d.S++;
                        d.Lc = day;
                        Put(p, d);
                        // Reaching MaxStrikesValue fires the worker; with 3, the third missed
                        // shift ends the job.
                        if (d.S >= job.MaxStrikesValue)
                            Quit(p, true, WorkText.Fired);
                        else
                            Tell(p, string.Format(WorkText.Missed.Resolve(), d.S, job.MaxStrikesValue), NotifyStyle.Warning);
                    }
                } catch (Exception e) {
                    Kit.Self.Log.Once("work-tick", "Work: shift check failed: " + Guard.Unwrap(e).Message, BepInEx.Logging.LogLevel.Warning);
                }
            }
        }

        /// <summary>
        /// Picks a task open to the worker's rank, by weight, at their own workplace, and starts it for
        /// them alone. If a task cannot be made it is dropped for the next draw.
        /// </summary>
        static void StartTask(PlayerRef p, ModJob job, EmpDto d, long now) {
            var all = new List<JobTaskDef>();
            var total = 0;
            // Eligible tasks have a built quest and a FromRank at or below the worker's rank.
            foreach (var t in job.TaskList)
                if (t.Quest != null && t.FromRank <= d.R) {
                    all.Add(t);
                    total += t.Weight;
                }
            // Nx is pushed 15 minutes ahead first, so if no task can be started, Tick tries again
            // then.
            d.Nx = now + 15;
            for (var i = 0; i < 3 && all.Count > 0; i++) {
                // Weighted draw: with weights 3 and 1 the total is 4. A roll of 0–2 picks the
                // first task; a roll of 3 drops to 0 after subtracting 3, which is below 1, so the
                // second is picked.
                var roll = _rng.Next(total);
                var pick = 0;
                while (roll >= all[pick].Weight) {
                    roll -= all[pick].Weight;
                    pick++;
                }
                var t = all[pick];
                // The quest's "work" place is fixed to the worker's workplace address.
                var run = QuestEngine.HostStartFixed(t.Quest, p, new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["work"] = d.A });
                if (run != null) {
                    d.Run = run.Id;
                    d.Tk = t.Id;
                    break;
                }
                // A task that could not start is removed from this draw, and at most three draws
                // are made.
                total -= t.Weight;
                all.RemoveAt(pick);
            }
            Put(p, d);
        }

        /// <summary>One employee's record in the save.</summary>
        internal sealed class EmpDto {
            /// <summary>
            /// Job key in the form Find expects.
            /// </summary>
            public string J {
                get;
                set;
            } = "";

            /// <summary>
            /// Workplace address id, compared against AddressOf at clock-in.
            /// </summary>
            public int A {
                get;
                set;
            }

            public int R {
                get;
                set;
            }

            public int X {
                get;
                set;
            }

            public int S {
                get;
                set;
            }

            public int E {
                get;
                set;
            }

            /// <summary>
            /// Hire minute, compared with a window's start before striking.
            /// </summary>
            public long H {
                get;
                set;
            }

            /// <summary>
            /// Day number of the last window worked and of the last strike; -1 means none, so day 0
            /// can still count.
            /// </summary>
            public long Ld {
                get;
                set;
            } = -1;

            public long Lc {
                get;
                set;
            } = -1;

            public bool On {
                get;
                set;
            }

            /// <summary>
            /// Clock-in minute; ClockOut and Tick derive the shift window from it.
            /// </summary>
            public long T {
                get;
                set;
            }

            /// <summary>
            /// Task pay and task count for the open shift, both reset at clock-in and clock-out.
            /// </summary>
            public int Tp {
                get;
                set;
            }

            public int Tn {
                get;
                set;
            }

            public string Run {
                get;
                set;
            }

            public string Tk {
                get;
                set;
            }

            /// <summary>
            /// Earliest minute for the next task, pushed forward by gaps, breaks and failed draws.
            /// </summary>
            public long Nx {
                get;
                set;
            }

            public bool Lt {
                get;
                set;
            }

            /// <summary>
            /// Minute the current break ends, and the number of breaks taken this shift.
            /// </summary>
            public long Bk {
                get;
                set;
            }

            public int Bn {
                get;
                set;
            }

            public int Sh {
                get;
                set;
            }

            public int Tt {
                get;
                set;
            }

            public int Bs {
                get;
                set;
            }
        }

        sealed class Msg {
            // op: "in" | "out" | "break" | "hire" | "quit" | "mop" | "pay" | "tools" | "untools"
            public string O {
                get;
                set;
            } = "";

            public string J {
                get;
                set;
            }

            /// <summary>
            /// Address for hire, room id for mop, and workplace for pay.
            /// </summary>
            public int A {
                get;
                set;
            }

            /// <summary>
            /// Money paid, in the same units Pay adds to the player.
            /// </summary>
            public int N {
                get;
                set;
            }

            /// <summary>
            /// Notification text shown with the pay.
            /// </summary>
            public string Tx {
                get;
                set;
            }

            /// <summary>A payslip, to the worker alone; only ever sent with <see cref="N"/>.</summary>
            public string Sb {
                get;
                set;
            }

            /// <summary>The shift's tools, given or taken back.</summary>
            public List<string> Tl {
                get;
                set;
            }
        }
    }
}
