using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SodApi;

/// <summary>
/// Local enforcement: evaluates the local objective predicates against live game state and
/// reports satisfaction to the authority. All checks answer for the LOCAL player; remote
/// claims travel as a few bytes, so nothing depends on the acceptor being this client.
/// </summary>
internal static class QuestLocal {
    // The STAY poll iterates a player-radius probe and allocates a list - run it at 1Hz, not
    // once per quest per frame.
    static double _nextSeenCheck, _seenToastAt;
    /// <summary>
    /// These are shared by every run and every STAY_UNSEEN goal, so one probe result serves all of
    /// them until the next check.
    /// </summary>
    static bool _seen;

    /// <summary>Quest state is save/world-scoped; drop what does not survive the scene change.</summary>
    internal static void Reset() {
        // This forces the first STAY_UNSEEN check after the change to probe at once instead of
        // reusing a result from the old scene.
        _nextSeenCheck = 0;
        _seen = false;
        QuestTracker.MarkDirty();
    }

    internal static void Poll() {
        foreach(QuestRun run in QuestEngine.Live()) {
            if(run.Def == null) continue;
            // A failing run is logged once per id and does not stop the other runs or the tracker
            // poll.
            try { PollRun(run); } catch(Exception ex) { Kit.Self?.Log.Once("quest-local:" + run.Id, "Quests: local check of " + run.Id + " failed: " + Guard.Unwrap(ex).Message); }
        }
        QuestTracker.Poll();
    }

    static void PollRun(QuestRun run) {
        // An offered run only opens the briefing; no goals are checked until it is accepted.
        if(run.State == QuestState.Offered) { OpenBriefing(run); return; }
        if(!run.IsActive) return;
        ModQuest q = run.Def;
        // A locally granted job must also board its case - the Cases port only board in assignment context.
        if(run.Acceptor.IsLocal && !run.CaseTried && !string.IsNullOrEmpty(run.D.C)) {
            // CaseTried is set before the attempt, so a full board is tried once per run and its
            // notice shows once.
            run.CaseTried = true;
            // Find comes first so an existing case is not created twice. A null from CreateCase is
            // reported as a full board.
            if(CasesImpl.Find(run.D.C) == null && Sod.Cases.CreateCase(run.D.C) == null)
                HudService.Send(q.Mod, HudService.Kind.Notify, string.Format(QuestText.BoardFull.Resolve(), run.D.C), NotifyStyle.Note);
        }
        StageDef stage = q.StageById(run.D.G);
        if(stage == null) return;
        // Fresh progress slots per stage.
        if(run.ProgSeq != run.D.N) { run.ProgSeq = run.D.N; run.StaySince.Clear(); run.Prog = new float[stage.Goals.Count]; run.Det = new string[stage.Goals.Count]; }
        ushort me = PlayerRef.Local.Id;
        long now = Sod.Time.Now.AbsoluteMinute;
        bool acceptor = run.Acceptor.IsLocal;
        // Bounded by both lists, so a stage whose definition and synced goal list differ in length
        // only checks the shared prefix.
        for(int i = 0; i < stage.Goals.Count && i < run.D.Gs.Count; i++) {
            QuestGoal g = stage.Goals[i];
            GoalDto st = run.D.Gs[i];
            if(st.D || !g.IsLocal) continue;
            if(g.Rule == QuestCompletion.Acceptor && !acceptor) continue;
            if(g.KindValue == QuestGoalKind.Answer && g.A == null) {
                // Auto-opened chat questions: the first Acceptor client puts the questions up.
                // Retry is paced so a client that cannot open dialogs right now tries again later.
                if(acceptor && run.AnswerShownSeq != run.D.N && Ticks.Now >= run.AnswerRetryAt) {
                    run.AnswerShownSeq = run.D.N;
                    ShowQuestions(run, i);
                }
                continue;
            }
            if(!Met(run, g, i, now)) continue;
            // M holds the ids of clients that already reported this goal.
            if(st.M != null && st.M.Contains(me)) continue; // already reported this client
            string key = run.D.N + ":" + i;
            // Claims are throttled per stage sequence and goal index. A claim at tick 10.0 blocks
            // repeats until 13.0. Because the key carries D.N, a new stage starts with no
            // throttle.
            if(run.ClaimAt.TryGetValue(key, out double t) && Ticks.Now - t < 3) continue;
            run.ClaimAt[key] = Ticks.Now;
            QuestEngine.Claim(run, i);
        }
        // While the player stays knocked out, this runs every poll; LocalFail's 3-second throttle
        // paces the repeat claims.
        if(Sod.Player.IsKnockedOut) {
            LocalFail(run, stage.Fails, stage.Id);
            // The "*" scope keeps quest-wide witnesses apart from stage ones with the same index,
            // e.g. "f|*|0" versus "f|s2|0".
            LocalFail(run, q.FailList, "*");
        }
        ReportCounts(run);
    }

    /// <summary>PLAYER_KO sensing: the client that gets knocked out reports it; it rides the
    /// ordinary fail claim as a stage-local witness (it never garbles any other run). Claims
    /// are throttled per run the same way goal claims are.</summary>
    static void LocalFail(QuestRun run, List<QuestFail> fails, string scope) {
        for(int i = 0; i < fails.Count; i++) {
            if(fails[i].Kind != QuestFail.FailKind.PlayerKo) continue;
            // Example: scope "s2", fail index 1, D.N 4 gives witness "f|s2|1" and throttle key
            // "fail:4:f|s2|1".
            string wit = "f|" + scope + "|" + i;
            string key = "fail:" + run.D.N + ":" + wit;
            if(run.ClaimAt.TryGetValue(key, out double t) && Ticks.Now - t < 3) continue;
            run.ClaimAt[key] = Ticks.Now;
            QuestEngine.ClaimFail(run, wit);
        }
    }

    /// <summary>Report item-fail counts when they change. Compared by value, never by
    /// reference identity - GetItemCount may legitimately return a new snapshot even with a
    /// cached list (see the Cases port's FindLocalItem).</summary>
    static void ReportCounts(QuestRun run) {
        // This stays null until an ITEM_LOST role exists. Quests without such fails allocate
        // nothing and report nothing.
        Dictionary<string, int> wanted = null;
        foreach(string role in AllItemFails(run.Def)) {
            wanted ??= new Dictionary<string, int>(StringComparer.Ordinal);
            // A role used by several fails is counted once.
            if(!wanted.ContainsKey(role)) wanted[role] = QuestWorld.CountLocal(run.ItemPreset(role));
        }
        if(wanted == null) return;
        // A different number of roles counts as a change. Otherwise any single differing count
        // triggers a report, e.g. {key:1} to {key:0}.
        bool same = run.LastCounts != null && run.LastCounts.Count == wanted.Count;
        if(same) foreach(KeyValuePair<string, int> kv in wanted)
            if(!run.LastCounts.TryGetValue(kv.Key, out int prev) || prev != kv.Value) { same = false; break; }
        if(same) return;
        run.LastCounts = wanted;
        QuestEngine.ReportCounts(run, wanted);
    }

    static IEnumerable<string> AllItemFails(ModQuest q) {
        foreach(QuestFail f in q.FailList) if(f.Kind == QuestFail.FailKind.ItemLost && f.Role != null) yield return f.Role;
        foreach(StageDef s in q.StageList) foreach(QuestFail f in s.Fails)
                if(f.Kind == QuestFail.FailKind.ItemLost && f.Role != null) yield return f.Role;
    }

    static bool Met(QuestRun run, QuestGoal g, int i, long nowMin) {
        switch(g.KindValue) {
            case QuestGoalKind.GoTo:
                return run.Place(g.A).ContainsLocalPlayer;
            case QuestGoalKind.Reach:
                return Goals.IsMet(g.Raw);
            case QuestGoalKind.Leave: {
                // Leave is not met before the player is ready, so load-time position cannot read
                // as having left. An invalid place never counts.
                if(!Sod.Player.IsReady) return false;
                QuestPlace p = run.Place(g.A);
                return p.IsValid && !p.ContainsLocalPlayer;
            }
            case QuestGoalKind.PickUp:
                return QuestWorld.CountLocal(run.ItemPreset(g.A)) > 0;
            case QuestGoalKind.Deliver:
                // The item and the target must hold on the same poll.
                return QuestWorld.CountLocal(run.ItemPreset(g.A)) > 0 && AtTarget(run, g.B);
            case QuestGoalKind.Inspect: {
                InteractableRef it = run.Item(g.A);
                return it.IsValid && Goals.IsMet(ObjectiveGoal.Inspect(it));
            }
            case QuestGoalKind.TalkTo:
                return Goals.IsMet(ObjectiveGoal.TalkTo(run.Citizen(g.A)));
            case QuestGoalKind.Discover:
                return Found(run, g.A);
            case QuestGoalKind.Stay:
            case QuestGoalKind.StayNear:
            case QuestGoalKind.StayUnseen:
                return Timed(run, g, i, nowMin);
            case QuestGoalKind.Tail: {
                CitizenRef target = run.Citizen(g.A);
                Human h = target.Native;
                if(h == null) return false;
                // Det shows whole metres, e.g. 12.6 becomes "13 m". It is updated even when the
                // target is out of range.
                float d = QuestWorld.Dist(Sod.Player.Position, h.Position());
                // Mutating run from inside a query name: the Det array is owned by the run and its
                // resident UI, and engine calls are main-thread only - accepted, disclosed here.
                if(i < run.Det.Length) run.Det[i] = $"{d:0} m";
                if(d > g.Distance) return false;
                QuestPlace anchor = run.Place(g.B);
                return anchor.Contains(target);
            }
            case QuestGoalKind.CustomLocal:
                if(g.LocalCheck == null) return false;
                // User code behind the authoring contract: isolated, and a throwing check simply
                // does not count as met.
                run.Def.Mod.Site("Quest " + run.Def.Id + " local goal").TryInvoke(() => g.LocalCheck(run), out bool v);
                return v;
            default: return false;
        }
    }

    /// <summary>DELIVER target resolution: a Place role, or a citizen the player is holding.</summary>
    static bool AtTarget(QuestRun run, string role) {
        RoleDef r = run.Def.RoleByName(role);
        if(r == null) return false;
        if(r.Kind == RoleKind.Place) return run.Place(role).ContainsLocalPlayer;
        CitizenRef who = run.Citizen(role);
        // A citizen target counts if the talk-to goal for them is met, or if the player is within
        // 2 m.
        if(Goals.IsMet(ObjectiveGoal.TalkTo(who))) return true;
        Human h = who.Native;
        return h != null && QuestWorld.Dist(Sod.Player.Position, h.Position()) <= 2f;
    }

    /// <summary>
    /// DISCOVER reads the NPC's evidence entry / the case board state machine - never
    /// <c>case.isKnown</c>, which flips while the case is still hidden (the probes' finding).
    /// A null role resolves as an event handle (saved events and police-file events alike).
    /// </summary>
    static bool Found(QuestRun run, string what) {
        RoleDef r = run.Def.RoleByName(what);
        // Any exception while reading evidence counts as not found.
        try {
            if(r != null && r.Kind == RoleKind.Citizen) {
                Human h = run.Citizen(what).Native;
                return h != null && h.evidenceEntry is { isFound: true };
            }
            if(r != null && r.Kind == RoleKind.Place) {
                QuestPlace p = run.Place(what);
                // Only Address places carry an evidence entry read here, so a Building place never
                // counts as found.
                NewGameLocation addr = p.Kind == QuestPlaceKind.Address ? p.Address.Native : null;
                return addr != null && addr.evidenceEntry is { isFound: true };
            }
            // A name that resolves to a role of another kind returns false here. Only names with
            // no role are read as event handles.
            return r == null && Goals.IsMet(ObjectiveGoal.Discover(what));
        } catch { return false; }
    }

    static bool Timed(QuestRun run, QuestGoal g, int i, long nowMin) {
        QuestPlace pl = run.Place(g.A);
        bool inside;
        if(g.KindValue == QuestGoalKind.StayNear) {
            inside = pl.IsValid && Sod.Player.IsReady && QuestWorld.Dist(Sod.Player.Position, pl.Position) <= g.Distance;
        } else {
            inside = pl.ContainsLocalPlayer;
        }
        // STAY_UNSEEN: a citizen can see the local player (bounded WhoCanSee probe).
        if(inside && g.KindValue == QuestGoalKind.StayUnseen) {
            if(Ticks.Now >= _nextSeenCheck) {
                _nextSeenCheck = Ticks.Now + 1.0;
                try { _seen = Sod.Citizens.WhoCanSee(CitizenRef.LocalPlayer, 30f).Count > 0; }
                catch { _seen = false; }
            }
            if(_seen) {
                inside = false;
                // The check runs before StaySince is cleared below, so the notice only fires when
                // a running stay is broken. It fires at most once per 20 seconds across all runs.
                if(run.StaySince.ContainsKey(i) && Ticks.Now - _seenToastAt > 20) {
                    _seenToastAt = Ticks.Now;
                    HudService.Send(run.Def.Mod, HudService.Kind.Notify, QuestText.Seen, NotifyStyle.Note);
                }
            }
        }
        // A span of zero or below still needs one game minute, so a STAY goal can never complete
        // on the same poll that starts its timer.
        long need = System.Math.Max(1, g.Span.TotalMinutes);
        if(!inside) { run.StaySince.Remove(i); if(i < run.Prog.Length) { run.Prog[i] = 0; run.Det[i] = $"0/{need} min"; } return false; }
        if(!run.StaySince.TryGetValue(i, out long start)) run.StaySince[i] = start = nowMin;
        // The span must be satisfied by CONTINUOUS time in the target - a backward clock jump
        // (editor time control) must not count as time served.
        long spent = System.Math.Max(0, nowMin - start);
        if(i < run.Prog.Length) { run.Prog[i] = System.Math.Min(1f, spent / (float)need); run.Det[i] = $"{System.Math.Min(spent, need)}/{need} min"; }
        return spent >= need;
    }

    internal static IReadOnlyList<QuestGoalStatus> GoalStatuses(QuestRun run) {
        List<QuestGoalStatus> list = new List<QuestGoalStatus>();
        StageDef stage = run.Def?.StageById(run.D.G);
        if(stage == null) return list;
        ushort me = PlayerRef.Local.Id;
        for(int i = 0; i < stage.Goals.Count && i < run.D.Gs.Count; i++) {
            QuestGoal g = stage.Goals[i];
            GoalDto st = run.D.Gs[i];
            // Prog and Det belong to the stage sequence they were sized for. Values from an
            // earlier stage read as 0 and empty.
            bool fresh = run.ProgSeq == run.D.N;
            list.Add(new QuestGoalStatus {
                Index = i, Key = g.KeyValue, Kind = g.KindValue,
                Text = QuestText.Format(run, QuestText.GoalRaw(run.Def, stage, g)),
                IsDone = st.D, CompletedBy = new PlayerRef(st.B),
                MetByMe = st.M != null && st.M.Contains(me),
                Progress = st.D ? 1f : (fresh && i < run.Prog.Length ? run.Prog[i] : 0f),
                Detail = st.D ? "" : (fresh && i < run.Det.Length ? run.Det[i] ?? "" : "")
            });
        }
        return list;
    }

    /// <summary>Opens the briefing popup when the local player was offered this quest.</summary>
    static void OpenBriefing(QuestRun run) {
        // A non-null Briefing stops the popup from reopening on every poll while the offer stands.
        if(!run.OfferedTo.IsLocal || run.Briefing != null || run.BriefingAnswered) return;
        OfferDef offer = null;
        // "$offer" selects the offer by index. A missing, unparsable or out-of-range value leaves
        // offer null.
        if(run.D.V.TryGetValue("$offer", out string v) && int.TryParse(v, out int oi) && oi >= 0 && oi < run.Def.OfferList.Count) offer = run.Def.OfferList[oi];
        string body = QuestText.Briefing(run, offer);
        run.Briefing = PopupService.Open(run.Def.Mod, run.Def.Title, body, new[] { QuestText.Decline, QuestText.Accept },
            r => {
                // This guard stops a second answer, e.g. after a Declined event has closed the
                // popup. Index 1 is Accept, matching the button order.
                if(run.BriefingAnswered) return;
                run.BriefingAnswered = true;
                if(run.State == QuestState.Offered) QuestEngine.AnswerBriefing(run, r == 1);
            });
    }

    /// <summary>Shows a goal's chat checks one after another (ANSWER goal); committed at the end.</summary>
    internal static void ShowQuestions(QuestRun run, int goal) {
        StageDef stage = run.Def?.StageById(run.D.G);
        if(stage == null || goal < 0 || goal >= stage.Goals.Count || goal >= run.D.Gs.Count) return;
        QuestGoal g = stage.Goals[goal];
        GoalDto gd = run.D.Gs[goal];
        // The synced option lists must match the defined questions one to one, or nothing is
        // shown.
        if(gd.Q == null || gd.Q.Count != g.Questions.Length) return;
        int seq = run.D.N;
        List<int> answers = new List<int>();
        Ask(0);

        void Ask(int k) {
            // The sequence captured at the start makes a popup answered after a stage change do
            // nothing.
            if(run.D.N != seq || !run.IsActive) return; // superseded
            // Answers go out only after the last question. A cancel part-way drops what was
            // collected, and the next showing starts again from the first question.
            if(k >= g.Questions.Length) { QuestEngine.SendAnswers(run, seq, goal, answers); return; }
            QuestQuestion q = g.Questions[k];
            List<int> opts = gd.Q[k];
            LocalizedText[] choices = new LocalizedText[opts.Count];
            // Place lookup once, not per option.
            QuestPlace where = q.Kind == QuestQuestion.QuestionKind.Where ? run.Place(q.Role) : default;
            for(int i = 0; i < opts.Count; i++) {
                int raw = opts[i];
                string name = q.Kind switch {
                    QuestQuestion.QuestionKind.Who => CitizenRef.FromRaw(raw).Name,
                    QuestQuestion.QuestionKind.Where => where.Kind == QuestPlaceKind.Building ? new BuildingRef(raw).Name : new AddressRef(raw).Name,
                    _ => raw >= 0 && raw < q.Options.Length ? (q.Options[raw]?.Resolve() ?? "") : ""
                };
                // An option with no resolvable name shows as "#" plus its raw value.
                choices[i] = string.IsNullOrEmpty(name) ? (LocalizedText)("#" + raw) : name;
            }
            PopupService.Open(run.Def.Mod, run.Def.Title, run.Format(q.TextValue), choices, r => {
                if(r < 0) {
                    // Back/cancel: not an answer - re-show after a cooldown rather than
                    // stripping the quest (this popup is a nicety, not a server action).
                    run.AnswerShownSeq = -1;
                    run.AnswerRetryAt = Ticks.Now + 60;
                    return;
                }
                answers.Add(r);
                Ask(k + 1);
            });
        }
    }

    // ----- player-facing hooks --------------------------------------------------

    internal static bool OfferApplies(ModQuest q, OfferDef o, DialogTarget t) {
        if(q.IsRemoved || !GameState.WorldReady) return false;
        if(o.Who != null && !o.Who(t)) return false;
        if(!QuestEngine.InHours(o.From, o.To)) return false;
        // Only one open offer to the local player is allowed across all quests.
        foreach(QuestRun r in QuestEngine.Live()) if(r.State == QuestState.Offered && r.OfferedTo.IsLocal) return false;
        // Availability returns null when the quest can be offered.
        return QuestEngine.Availability(q, PlayerRef.Local, t.Citizen, o) == null;
    }

    internal static void OnOfferChosen(ModQuest q, OfferDef o, DialogContext ctx) {
        CitizenRef giver = ctx.Citizen;
        ctx.Reply(o.Reply ?? QuestText.OfferReply)   // player line
           .Then(() => {
               if(!QuestEngine.RequestOffer(q.Mod, q, PlayerRef.Local, giver, o))
                   HudService.Send(q.Mod, HudService.Kind.Notify, QuestText.NoWork, NotifyStyle.Info);
           })
           .End();
    }

    internal static QuestRun StageRun(ModQuest q, StageDef s, string role, CitizenRef citizen, int goal) {
        if(!GameState.WorldReady) return null;
        ushort me = PlayerRef.Local.Id;
        foreach(QuestRun r in QuestEngine.Live()) {
            if(r.Def != q || !r.IsActive || r.D.G != s.Id) continue;
            // When a role is given, the run's citizen for it must be the one being spoken to.
            if(role != null && r.Citizen(role) != citizen) continue;
            if(goal >= 0) {
                if(goal >= r.D.Gs.Count || r.D.Gs[goal].D) continue;
                if(s.Goals[goal].Rule == QuestCompletion.Acceptor && !r.Acceptor.IsLocal) continue;
                if(r.D.Gs[goal].M != null && r.D.Gs[goal].M.Contains(me)) continue; // this client reported
            }
            return r;
        }
        return null;
    }

    internal static void OnAsk(ModQuest q, StageDef s, int goal, DialogContext ctx) {
        // goal must be a valid index into s.Goals.
        QuestRun run = StageRun(q, s, s.Goals[goal].A, ctx.Citizen, goal);
        if(run == null) { ctx.Fail(); return; }
        // The NPC's reply renders through the byte context and ends the moment the player picks a
        // line; the report always commits on this path, so the end arrives with the line.
        LocalizedText line = s.Goals[goal].ReplyText;
        if(line != null) ctx.Reply(run.Format(line));
        QuestEngine.Claim(run, goal);
    }

    internal static void OnReport(ModQuest q, StageDef s, int goal, DialogContext ctx) {
        QuestRun run = StageRun(q, s, s.Goals[goal].A, ctx.Citizen, goal);
        if(run == null) { ctx.Fail(); return; }
        ctx.Reply(QuestText.ReportReply).Then(() => ShowQuestions(run, goal)).End();
    }

    internal static void OnChoice(ModQuest q, StageDef s, int choice, DialogContext ctx) {
        ChoiceDef c = s.Choices[choice];
        QuestRun run = StageRun(q, s, c.Role, ctx.Citizen, -1);
        if(run == null) { ctx.Fail(); return; }
        if(c.Reply != null) ctx.Reply(run.Format(c.Reply));
        QuestEngine.Choose(run, s.Id, choice);
    }

    /// <summary>A job run (not this client's) whose USE goal this item/building targets.</summary>
    internal static QuestRun ActionRun(ModQuest q, StageDef s, int goal, Interactable target) {
        if(target == null) return null;
        QuestGoal g = s.Goals[goal];
        foreach(QuestRun r in QuestEngine.Live()) {
            if(r.Def != q || !r.IsActive || r.D.G != s.Id || goal >= r.D.Gs.Count || r.D.Gs[goal].D) continue;
            if(g.Rule == QuestCompletion.Acceptor && !r.Acceptor.IsLocal) continue;
            if(g.KindValue == QuestGoalKind.Use) {
                if(QuestWorld.IsRoleItem(r, g.A, target)) return r;
            } else {
                QuestPlace p = r.Place(g.A);
                if(!p.IsValid) continue;
                RoomRef room = target.Room();
                // Address places compare the room's address id; any other kind compares its
                // building id.
                bool inside = p.Kind == QuestPlaceKind.Address ? room.Address.Id == p.Id : room.Building.Id == p.Id;
                if(inside) return r;
            }
        }
        return null;
    }

    internal static void OnUsed(ModQuest q, StageDef s, int goal, ActionContext ctx) {
        QuestRun run = ActionRun(q, s, goal, ctx.Native);
        if(run == null) { ctx.Fail(); return; }
        QuestEngine.Claim(run, goal);
    }

    /// <summary>Additive, locally-disclosed reward effects on every active client, plus the
    /// author's custom reward delegates running through the authoring contract
    /// (<c>dist/QUESTS.md</c> - content executes here).</summary>
    internal static void ApplyReward(QuestMsg m) {
        ModQuest q = QuestRegistry.Find(m.Q);
        RewardDto w = m.W;
        if(w == null) return;
        // Without a registered quest, only money, lockpicks and social credit apply, under the
        // toolkit's own context.
        ModContext ctx = q?.Mod ?? Kit.Self;
        ctx.Try("Quest reward", () => {
            // Zero fields are skipped. Other values pass through as they are, so a negative amount
            // acts as a penalty.
            if(w.M != 0) Sod.Player.AddMoney(w.M);
            if(w.L != 0) Sod.Player.AddLockpicks(w.L);
            if(w.C != 0) Sod.Player.AddSocialCredit(w.C);
        });
        // It gates items, disks and custom delegates together.
        if(!w.It || q == null) return;
        RewardDef rw = q.RewardValue;
        foreach(var (item, name, n) in rw.Items)
            for(int i = 0; i < n; i++) QuestWorld.GiveLocal(ctx, item != null ? item.PresetName : name);
        foreach(SyncDisk disk in rw.Disks) ctx.Try("Quest reward disk", () => disk.Give());
        QuestRun run = QuestEngine.FindRun(m.I);
        foreach(System.Action<QuestRun> custom in rw.Custom)
            ctx.Site("Quest " + q.Id + " reward").Invoke(() => custom(run));
    }

    /// <summary>Enforces the run's illegal debuff on this client only — content must never add
    /// the existing global illegal status, and persisted state is ignored.</summary>
    internal static void ApplyIllegal(QuestRun run, bool on, string stage) {
        if(run?.Def == null) return;
        // The per-run source means removal only clears this run's status.
        string source = "quest:" + run.Id;
        try {
            if(!on) {
                IllegalStatusEngine.Remove(run.Def.Mod, source);
                return;
            }
            StageDef s = run.Def.StageById(stage);
            // With no stage text, the quest title is the reason.
            LocalizedText reason = s?.IllegalText != null ? (LocalizedText)run.Format(s.IllegalText) : run.Def.Title;
            IllegalStatusEngine.Add(run.Def.Mod, source, reason, IllegalKind.Action);
        } catch(Exception ex) { Kit.Self?.Log.Once("quest-illegal", "Quests: illegal status failed: " + Guard.Unwrap(ex).Message); }
    }

    // ----- events + narrated HUD effects ----------------------------------------

    internal static void Raise(QuestRun run, EvDto[] evs, Origin origin) {
        QuestTracker.MarkDirty();
        foreach(EvDto e in evs) {
            if(e == null) continue;
            QuestEventArgs a = new QuestEventArgs {
                Quest = run.Def, Run = run, QuestKey = run.D.Q, Stage = e.G ?? "", Goal = e.I,
                Reason = e.X != null ? QuestText.Reason(run, e.X) : ""
            };
            a.Stamp(origin, new PlayerRef(e.B), Sod.Session.IsAuthority);
            ModQuest q = run.Def;
            switch(e.K) {
                case QuestEngine.EvOffered: Fire(q?.OfferedEvent, Sod.Content.Quests.OfferedEvent, a); break;
                case QuestEngine.EvAccepted: Fire(q?.AcceptedEvent, Sod.Content.Quests.AcceptedEvent, a); break;
                case QuestEngine.EvDeclined: Fire(q?.DeclinedEvent, Sod.Content.Quests.DeclinedEvent, a); break;
                case QuestEngine.EvStageStarted: Fire(q?.StageStartedEvent, Sod.Content.Quests.StageStartedEvent, a); break;
                case QuestEngine.EvStageCompleted: Fire(q?.StageCompletedEvent, Sod.Content.Quests.StageCompletedEvent, a); break;
                case QuestEngine.EvGoal: Fire(q?.GoalCompletedEvent, Sod.Content.Quests.GoalCompletedEvent, a); break;
                case QuestEngine.EvCompleted: Fire(q?.CompletedEvent, Sod.Content.Quests.CompletedEvent, a); break;
                case QuestEngine.EvFailed: Fire(q?.FailedEvent, Sod.Content.Quests.FailedEvent, a); break;
                case QuestEngine.EvAbandoned: Fire(q?.AbandonedEvent, Sod.Content.Quests.AbandonedEvent, a); break;
            }
            // Effects run after the events fire. Their failures share one log key, so they are
            // logged once in total.
            try { Effects(run, e, a); } catch(Exception ex) { Kit.Self?.Log.Once("quest-fx", "Quests: HUD effect failed: " + Guard.Unwrap(ex).Message); }
        }
    }

    /// <summary>
    /// The quest's own event fires before the global one. own is null when the run has no
    /// definition.
    /// </summary>
    static void Fire(SodEvent<QuestEventArgs> own, SodEvent<QuestEventArgs> all, QuestEventArgs a) { own?.Raise(a); all.Raise(a); }

    /// <summary>Narrated toasts/banners keyed off the hint flags (the quest text stack: $line
    /// after "quests", provider picks the worded toast after that).</summary>
    static void Effects(QuestRun run, EvDto ev, QuestEventArgs a) {
        ModQuest q = run.Def;
        // Personal quests narrate only on the acceptor's client.
        if(q == null || (q.Personal && !run.Acceptor.IsLocal)) return;
        ModContext ctx = q.Mod;
        switch(ev.K) {
            case QuestEngine.EvStageStarted:
                // A StageStarted event for a stage the run has already left shows nothing.
                if(!run.IsActive || ev.G != run.D.G) break;
                if(q.Personal && !run.Acceptor.IsLocal) break;
                StageDef s = q.StageById(ev.G);
                if(s == null) break;
                // Index 0, Rt 0 and N 1 mark the very first stage start, which gets the new-job
                // banner. Later stages show a banner only when marked as a header.
                if(s.Index == 0 && run.D.Rt == 0 && run.D.N == 1) {
                    HudService.Send(ctx, HudService.Kind.Header, q.Title, NotifyStyle.Info);
                    HudService.Send(ctx, HudService.Kind.Notify, string.Format(QuestText.NewJob.Resolve(), run.Title), NotifyStyle.Success);
                } else if(s.Header && s.Text != null) {
                    HudService.Send(ctx, HudService.Kind.Header, run.Format(s.Text), NotifyStyle.Info);
                }
                break;
            case QuestEngine.EvCompleted:
                HudService.Send(ctx, HudService.Kind.Notify, string.Format(QuestText.JobDone.Resolve(), run.Title), NotifyStyle.Success);
                break;
            case QuestEngine.EvFailed:
                HudService.Send(ctx, HudService.Kind.Notify, string.Format(QuestText.JobFailed.Resolve(), run.Title, a.Reason), NotifyStyle.Error);
                break;
            case QuestEngine.EvAbandoned:
                HudService.Send(ctx, HudService.Kind.Notify, string.Format(QuestText.JobAbandoned.Resolve(), run.Title), NotifyStyle.Note);
                break;
            case QuestEngine.EvDeclined:
                // Marking the briefing answered before closing keeps its callback from sending a
                // second answer.
                if(run.Briefing != null && !run.BriefingAnswered) { run.BriefingAnswered = true; run.Briefing.Close(); }
                break;
        }
    }
}
