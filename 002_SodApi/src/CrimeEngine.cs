using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using BepInEx.Logging;
using UnityEngine;

namespace SodApi
{
    /// <summary>The shared engine behind mod-declared crimes.</summary>
    /// A <see cref="ModCrime"/> is declared by a mod; <see cref="ModCrime.Stage"/> makes the host cast one
    /// into the world as a run. A staged run is discovered at once or when the player walks into its scene;
    /// it then gets a case on the board whose questions are the run's own (a culprit question by default;
    /// see <see cref="ModCrime.Questions"/>). Handing the case in judges the run: it is solved by a right
    /// answer, fails on a wrong one when the crime allows a single attempt, fails past
    /// <see cref="ModCrime.DeadlineHours"/>, or is cancelled by code (<see cref="CrimeRun.Cancel"/>, which
    /// restores the scene and closes the case). Runs are published to every co-op client and saved by the host.
    internal static class CrimeEngine
    {
        internal const string Channel = "sodapi.crimes";
        /// <summary>The text table the question captions are registered in and read back from.</summary>
        internal const string Postings = "missions.postings";
        private const byte KRun = 1, KSnapshot = 2, KEnter = 3, KSubmit = 4, KResult = 5;
        private const float CaseWaitSeconds = 4f, KeepEndedHours = 168f;
        private const string QuestionPrefix = "sodapi.crime.";
        private const InterfaceControls.Icon MessageIcon = (InterfaceControls.Icon)26;

        private static List<RunDto> _pendingRestore;
        private static List<RunDto> _pendingSnapshot;
        private static bool _inited;
        private static bool _handInTried;
        private static HookHandle _handIn;
        private static HookHandle _objectiveSetup;
        private static int _nextPoll;
        private static MethodInfo _createCase;
        private static MethodInfo _message;

        private static readonly object _lock = new object();
        private static readonly Dictionary<string, ModCrime> _defs = new Dictionary<string, ModCrime>(StringComparer.Ordinal);
        private static readonly List<CrimeRun> _runs = new List<CrimeRun>();
        private static readonly HashSet<string> _applied = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> _submittedHere = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<(string, ushort)> _submittedBy = new HashSet<(string, ushort)>();
        private static readonly HashSet<string> _enterSent = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Client wait start times by run id, plus "full:" markers.
        /// </summary>
        private static readonly Dictionary<string, float> _caseWait = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Run id to this machine's own case id.
        /// </summary>
        private static readonly Dictionary<string, int> _localCase = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<string, (Case.CaseStatus, bool)> _lastCase = new Dictionary<string, (Case.CaseStatus, bool)>(StringComparer.Ordinal);
        private static readonly HashSet<string> _closedHere = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> _configured = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Why the hand-in hook could not be installed on this game build; null while it works.</summary>
        internal static string Failure { get; private set; }

        internal static void Init()
        {
            if (_inited) return;
            _inited = true;

            KitChannels.On(Channel, (from, data) => OnReceive(from, data), Kit.Self);
            KitChannels.Snapshot(Channel, player => SnapshotFor(player), Kit.Self);
            SaveHub.Register(new Participant());

            // The hand-in hook is installed lazily, when the first case is configured.
            Sod.Session.ChangedEvent.Subscribe(Kit.Self, _ => OnSessionChanged());
            Ticks.AddKit("Crimes.Runs", Tick, 45);
        }

        // ---- declared crimes ----

        internal static ModCrime Declare(ModContext mod, string id, Action<CrimeBuilder> configure)
        {
            mod ??= ModRegistry.Unknown;
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A crime needs an id.", nameof(id));
            foreach (var c in id)
                if (!char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.')
                    throw new ArgumentException($"Crime id '{id}': use letters, digits, '-', '_' and '.' only (saved runs store the crime under this id).", nameof(id));
            if (configure == null) throw new ArgumentNullException(nameof(configure));
            // The key is "modId/id", e.g. mod "m" and id "theft" give "m/theft", and RunDto.K
            // stores it.
            var key = $"{mod.Id}/{id}";

            // A live declaration with the same key wins; a disposed one is replaced.
            lock (_lock)
                if (_defs.TryGetValue(key, out var existing) && !existing.Disposed)
                {
                    mod.Log.Warning($"Crime '{id}' is declared twice; the first declaration is kept and the second one is ignored.");
                    return existing;
                }

            var def = new ModCrime(mod, id);
            // If configure throws, the crime is never registered.
            configure(new CrimeBuilder(def));
            def.Sealed = true;

            if (def.WitnessQuestion != null)
            {
                // The witness question is offered only to the citizen who saw a discovered run of this crime.
                var dialog = DialogRegistry.Declare(mod, "sodapi-crime-" + id + "-witness", def.WitnessQuestion);
                // Both the condition and the choice look the run up again, because the run can
                // change state between them.
                dialog.When(t => WitnessRunFor(def, t.Citizen) != null)
                      .OnChosen(ctx => { var run = WitnessRunFor(def, ctx.Citizen); if (run != null) ctx.Reply(AnswerFor(def, run)); });
                def.WitnessDialog = dialog;
            }

            lock (_lock) _defs[key] = def;
            // The library's own crimes are not added to a mod's crime list.
            if (!mod.IsSodApi)
                mod.Facet(_ => new ModCrimes()).Add(def);
            Init();
            // Runs whose crime was missing or disposed are re-attached to the new declaration.
            if (MainThreadQueue.IsMain) Rebind(); else MainThreadQueue.Post(Kit.Self, Rebind);
            return def;
        }

        internal static void Retire(ModCrime def)
        {
            def.Disposed = true;
            try { def.WitnessDialog?.Remove(); } catch { }
        }

        /// <summary>Re-find each run's declared crime by key → runs loaded before a mod re-registers.</summary>
        private static void Rebind()
        {
            lock (_lock)
                foreach (var r in _runs)
                    if (r.Def == null || r.Def.Disposed)
                        r.Def = _defs.TryGetValue(r.Data.K ?? "", out var d) && !d.Disposed ? d : null;
        }

        internal static IReadOnlyList<ModCrime> Definitions { get { lock (_lock) return _defs.Values.Where(d => !d.Disposed).ToArray(); } }
        internal static ModCrime FindDef(ModContext mod, string idOrKey)
        {
            if (string.IsNullOrWhiteSpace(idOrKey)) return null;
            lock (_lock)
            {
                // A mod's own short id is tried first, then the full key. Example: "theft" from
                // mod "m" finds "m/theft", and "other/theft" matches as given.
                if (mod != null && _defs.TryGetValue(mod.Id + "/" + idOrKey.Trim(), out var d) && !d.Disposed) return d;
                return _defs.TryGetValue(idOrKey.Trim(), out d) && !d.Disposed ? d : null;
            }
        }
        internal static IReadOnlyList<CrimeRun> Runs { get { lock (_lock) return _runs.ToArray(); } }
        internal static IReadOnlyList<CrimeRun> RunsOf(ModCrime def) { lock (_lock) return _runs.Where(r => r.Def == def).ToArray(); }
        internal static CrimeRun FindRun(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_lock) return _runs.FirstOrDefault(r => r.Data.Id == id);
        }
        /// <summary>Keys of saved runs whose crime is not installed right now.</summary>
        internal static IReadOnlyList<string> MissingKeys
        {
            get { lock (_lock) return _runs.Where(r => r.Def == null).Select(r => r.Data.K).Distinct().ToArray(); }
        }

        internal static IReadOnlyList<InteractableRef> Refs(List<ItemDto> items)
        {
            if (items == null || items.Count == 0) return Array.Empty<InteractableRef>();
            var r = new InteractableRef[items.Count];
            for (int i = 0; i < r.Length; i++) r[i] = new InteractableRef(items[i].Id);
            return r;
        }

        // ---- casting (host only) ----

        private static bool HostGate(ModContext mod, string what)
        {
            // Writable is checked first; on a client the warning is logged once per call name.
            if (!WorldOps.Writable(mod, what)) return false;
            if (!Sod.Session.IsAuthority)
            {
                mod.Log.Once("crime-client:" + what,
                    $"{what} was called on a co-op client; the host stages and decides crimes. The call was ignored.",
                    LogLevel.Warning);
                return false;
            }
            return true;
        }

        internal static CrimeRun Stage(ModCrime def, Action<CrimeStageOptions> configure)
        {
            if (def == null || def.Disposed) return null;
            if (!HostGate(def.Mod, "ModCrime.Stage")) return null;
            var opts = new CrimeStageOptions();
            if (configure != null)
            {
                // Options that throw cancel the staging, and nothing is cast.
                try { configure(opts); }
                catch (Exception e) { def.Mod.Log.Error($"Crime '{def.Id}': the stage options threw: {Guard.Unwrap(e).Message}"); return null; }
            }

            Init();
            var pick = CrimeStaging.Cast(def, opts);
            // Null means no cast was found; no run is added.
            if (pick == null) return null;
            var now = SessionData.Instance != null ? SessionData.Instance.gameTime : 0f;
            // The run id is "c" plus ten hex digits, eleven characters in all.
            var dto = new RunDto
            {
                Id = "c" + Guid.NewGuid().ToString("N").Substring(0, 10),
                K = def.Key, Kd = (byte)def.KindValue,
                V = pick.Victim.humanID, C = pick.Culprit.humanID,
                W = pick.Witness != null ? pick.Witness.humanID : 0,
                S = pick.SceneAddress.id, SN = SafeName(pick.SceneAddress), T0 = now,
            };
            var run = new CrimeRun(dto) { Def = def };
            // A staging that fails part-way still keeps the run.
            try { CrimeStaging.Apply(def, run, pick); }
            catch (Exception e) { def.Mod.Log.Warning($"Crime '{def.Id}': staging was incomplete: {Guard.Unwrap(e).Message}"); }
            lock (_lock) _runs.Add(run);
            // Marks the staging as done here, so AfterArrival never mirrors it again on this
            // machine.
            _applied.Add(dto.Id);

            def.Mod.Log.Info($"Crime '{def.Id}' staged at {dto.SN}: victim {run.Victim}, culprit {run.Culprit}{(run.Witness.IsValid ? ", witness " + run.Witness : "")}.");
            Publish(run, CrimeState.Staged, PlayerRef.None);
            // A crime discovered at once gets its case right away.
            if (opts.DiscoverAtOnce || def.DiscoveryValue == CrimeDiscovery.Immediately) Discover(run, PlayerRef.None, false);
            return run;
        }

        internal static string SafeName(NewGameLocation loc) { try { return Lookup.LocationName(loc) ?? ""; } catch { return ""; } }

        // ---- lifetime ----

        /// <summary>Discover a staged run: its deadline starts, its case texts are written and its case
        /// is made.</summary>
        internal static bool Discover(CrimeRun run, PlayerRef by, bool fromCode)
        {
            if (run == null) return false;
            var owner = run.Def?.Mod ?? Kit.Self;
            if (fromCode && !HostGate(owner, "CrimeRun.Discover")) return false;
            // Only a staged run can be discovered, so a second call returns false.
            if (run.State != CrimeState.Staged) return false;
            var d = run.Data;
            var now = SessionData.Instance != null ? SessionData.Instance.gameTime : d.T0;
            d.St = (byte)CrimeState.Discovered; d.T1 = now; d.DB = by.Id;
            // TD is absolute game time; zero means no deadline. Example: discovered at 100 with
            // DeadlineHours 24 gives TD 124.
            if (run.Def?.DeadlineHours != null) d.TD = now + run.Def.DeadlineHours.Value;
            // The texts are written before Publish so that clients receive CN and Q inside the
            // run.
            BuildCaseTexts(run);
            Publish(run, CrimeState.Discovered, by);
            // Off the main thread this does nothing; Poll makes the case later.
            EnsureCase(run);
            return true;
        }

        /// <summary>Name the run's case and write its questions from the run's facts, at discovery. Both
        /// are kept in the run (<see cref="RunDto.CN"/> and <see cref="RunDto.Q"/>), so they stay the same
        /// afterwards.</summary>
        private static void BuildCaseTexts(CrimeRun run)
        {
            var d = run.Data;
            var def = run.Def;
            var facts = CrimeTexts.Of(d);
            // The name is resolved in the host's language at discovery and then kept as it is.
            var text = CrimeTexts.Apply(def != null ? def.Name.Resolve() : "Crime", facts, LocalizedText.CurrentLanguage);
            if (string.IsNullOrWhiteSpace(text)) text = run.Kind.ToString();
            d.CN = UniqueCaseName(text.Trim());
            d.Q.Clear();
            // Without declared questions there is one culprit question, rewarded with the crime's
            // reward, or 300 when no crime is bound.
            var specs = def is { QuestionList.Count: > 0 }
                ? def.QuestionList
                : new List<ModCrime.QuestionSpec>
                {
                    new ModCrime.QuestionSpec { Text = CrimeTexts.CulpritQuestion, Answer = CrimeAnswer.Culprit, Reward = def?.RewardValue ?? 300 },
                };
            for (int i = 0; i < specs.Count; i++)
            {
                var q = specs[i];
                d.Q.Add(new QDto
                {
                    N = (QuestionPrefix + d.Id + ".q" + i).ToLowerInvariant(),
                    T = CrimeTexts.Format(q.Text, facts),
                    A = (byte)q.Answer, V = CorrectAnswer(d, q.Answer), R = q.Reward, P = q.Penalty, O = q.Optional,
                });
            }
        }

        // ---- the board entry ----

        /// <summary>The answer a question expects: the scene's id, the culprit's home id or the culprit's id.</summary>
        private static string CorrectAnswer(RunDto d, CrimeAnswer a)
        {
            switch (a)
            {
                case CrimeAnswer.Scene:
                    return d.S.ToString();
                case CrimeAnswer.CulpritHome:
                    // Without a culprit or a home the expected answer is empty.
                    try { var c = Lookup.HumanById(d.C); return c != null && c.home != null ? c.home.id.ToString() : ""; }
                    catch { return ""; }
                default:
                    return d.C.ToString();
            }
        }

        /// <summary>A case name that no other run and no case on the board uses yet, since a run finds
        /// its case by name when it has no case id. A taken name gets a number after it.</summary>
        private static string UniqueCaseName(string name)
        {
            // Names compare ignoring case, so "Theft" and "theft" count as the same.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (_lock)
                foreach (var r in _runs)
                    if (!string.IsNullOrEmpty(r.Data.CN)) taken.Add(r.Data.CN);
            try
            {
                foreach (var c in CasesImpl.List(true, true))
                    if (c != null && c.name != null) taken.Add(c.name);
            }
            catch { }
            if (!taken.Contains(name)) return name;
            // Example: "Theft" taken gives "Theft (2)", then "(3)", up to "(999)"; past that a
            // four-character random suffix is added.
            for (int n = 2; n < 1000; n++) { var x = $"{name} ({n})"; if (!taken.Contains(x)) return x; }
            return name + " " + Guid.NewGuid().ToString("N").Substring(0, 4);
        }

        /// <summary>The board entry of a run that is part of a case (always local; null without one).</summary>
        internal static Case CaseOf(CrimeRun run)
        {
            // Only on the main thread with the world ready; errors give null.
            if (run == null || !MainThreadQueue.IsMain || !GameState.WorldReady) return null;
            try { return FindCase(run); } catch { return null; }
        }

        private static Case FindCase(CrimeRun run)
        {
            var cp = CasePanelController.Instance;
            if (cp == null) return null;
            // The local case id comes first. The host can fall back to the saved CI; a client
            // passes -1, because CI holds the host's own case id, not one of the client's.
            int @ref = _localCase.TryGetValue(run.Data.Id, out var li) ? li : (Sod.Session.IsAuthority ? run.Data.CI : -1);
            Case fallback = null;
            // Active cases are searched before archived ones.
            foreach (var list in new Il2CppSystem.Collections.Generic.List<Case>[] { cp.activeCases, cp.archivedCases })
            {
                if (list == null) continue;
                for (int i = 0; i < list.Count; i++)
                {
                    var c = list[i];
                    if (c == null) continue;
                    if (@ref >= 0 && c.id == @ref) return c;
                    // The name match applies only to custom cases; a match by id anywhere wins
                    // over it.
                    if (fallback == null && !string.IsNullOrEmpty(run.Data.CN) && c.name == run.Data.CN && c.caseType == Case.CaseType.custom) fallback = c;
                }
            }
            return fallback;
        }

        internal static bool IsCrimeCase(Case c) => RunForCase(c) != null;

        private static RunDto RunForCase(Case c)
        {
            if (c == null) return null;
            lock (_lock)
                foreach (var r in _runs)
                {
                    if (_localCase.TryGetValue(r.Data.Id, out var id) && id == c.id) return r.Data;
                    if (!string.IsNullOrEmpty(r.Data.CN) && r.Data.CN == c.name && c.caseType == Case.CaseType.custom) return r.Data;
                }
            return null;
        }

        /// <summary>Make sure a discovered or ended run with questions has its case and that the case is
        /// configured. A missing case is made only for a discovered run not closed here; a client first
        /// waits a few seconds for the host's case to arrive.</summary>
        private static void EnsureCase(CrimeRun run)
        {
            // Staged and cancelled runs never get a case.
            if (!MainThreadQueue.IsMain || !GameState.WorldReady || run.State == CrimeState.Staged || run.State == CrimeState.Cancelled) return;
            if (run.Data.Q == null || run.Data.Q.Count == 0 || string.IsNullOrEmpty(run.Data.CN)) return;
            RegisterTexts(run);
            var c = FindCase(run);
            if (c == null)
            {
                // A missing case is not recreated for an ended run or one already closed here.
                if (run.State != CrimeState.Discovered || _closedHere.Contains(run.Data.Id)) return;
                if (Sod.Session.IsClient)
                {
                    var now = Time.realtimeSinceStartup;
                    // The first call only records when the wait began; creation follows after
                    // CaseWaitSeconds of real time, not game time.
                    if (!_caseWait.TryGetValue(run.Data.Id, out var began)) { _caseWait[run.Data.Id] = now; return; }
                    if (now - began < CaseWaitSeconds) return;
                }
                c = CreateCase(run);
                if (c == null) return;
            }
            // Track the case by its id, so later lookups do not depend on its name
            _localCase[run.Data.Id] = c.id;
            // Only the host stores the case id in the run, since only the host saves runs.
            if (Sod.Session.IsAuthority) run.Data.CI = c.id;
            Configure(c, run);
        }

        /// <summary>Create the run's case through the case panel, silently and under the run's case name.
        /// A full case board is logged and told to the player once per run; creation is retried later.</summary>
        private static Case CreateCase(CrimeRun run)
        {
            var cp = CasePanelController.Instance;
            if (_createCase == null) _createCase = Sod.Reflect.Method(typeof(CasePanelController), "CreateNewCase", "newType", "isSilent");
            if (cp == null || _createCase == null) return null;
            var made = Sod.Reflect.Invoke(cp, _createCase, Case.CaseType.custom, Case.CaseStatus.closed, true, run.Data.CN) as Case;
            if (made == null)
                (run.Def?.Mod ?? Kit.Self).Log.Once("crime-board-full:" + run.Data.Id,
                    $"Crime '{run.Data.K}': its case could not be added (the case board is full); SOD API retries.", LogLevel.Warning);
            // The "full:" key reuses _caseWait as a once-per-run marker; its value is never read.
            // It is cleared with the other sets, so a new session can show the notice again.
            if (made == null && !_caseWait.ContainsKey("full:" + run.Data.Id))
            {
                _caseWait["full:" + run.Data.Id] = 0f; // one "no free case folder" per run, not per retry
                Notify(CrimeTexts.BoardFull.Resolve());
            }
            return made;
        }

        /// <summary>Register each question's caption for <see cref="NameQuestionObjectives"/> —
        /// idempotent, so restoring a run registers its captions too.</summary>
        private static void RegisterTexts(CrimeRun run)
        {
            var owner = run.Def?.Mod ?? Kit.Self;
            foreach (var q in run.Data.Q)
                if (q != null && !string.IsNullOrEmpty(q.N) && !TextRegistry.Has(Postings, q.N))
                    TextRegistry.Add(owner, Postings, q.N, CrimeTexts.ToText(q.T));
        }

        /// <summary>Fill the case's hand-in list and question list from the run's own data, and make sure
        /// every declared question exists on the case.</summary>
        private static void Configure(Case c, CrimeRun run)
        {
            // An empty hand-in list gets the city's case trays, so the case can be handed in there
            var trays = CityData.Instance != null ? CityData.Instance.caseTrays : null;
            // Only an existing, empty hand-in list is filled; a list that already has entries is
            // left as it is.
            if (c.handIn != null && c.handIn.Count == 0 && trays != null)
                for (int i = 0; i < trays.Count; i++)
                    if (trays[i] != null) c.handIn.Add(trays[i].id);
            var board = c.resolveQuestions;
            if (board == null) return;
            bool added = false;
            foreach (var q in run.Data.Q)
            {
                bool present = false;
                // Questions are matched by name, so repeated calls never add one twice.
                for (int i = 0; i < board.Count; i++) if (board[i] != null && board[i].name == q.N) { present = true; break; }
                if (present) continue;
                var rq = new Case.ResolveQuestion
                {
                    name = q.N, inputType = q.A == 0 ? Case.InputType.citizen : Case.InputType.location,
                    reward = q.R, penalty = q.P, isOptional = q.O,
                    // Shown as an objective on the case
                    displayObjective = true, input = "...",
                };
                rq.correctAnswers ??= new Il2CppSystem.Collections.Generic.List<string>();
                rq.correctAnswers.Add(q.V ?? "");
                board.Add(rq);
                added = true;
            }
            // True only the first time this run is configured on this machine in the session.
            bool configured = _configured.Add(run.Data.Id);

            // A new question, or the first configuration here, opens a discovered run's case for hand-in
            // unless it is solved or already submitted; on the host it also gets the scene objective.
            if (run.State == CrimeState.Discovered && (added | configured) && !c.isSolved && c.caseStatus != Case.CaseStatus.submitted)
            {
                c.SetStatus(Case.CaseStatus.handInCollected, true);
                if (Sod.Session.IsAuthority) AddSceneObjective(c, run);
            }
            EnsureHandInHook();
            NameQuestionObjectives(c);
            // Seeds Poll's baseline only once, so a later status change is still seen as a change.
            if (!_lastCase.ContainsKey(run.Data.Id)) _lastCase[run.Data.Id] = (c.caseStatus, c.isSolved);
        }

        private static ObjectiveDef _sceneObjective;
        private static void AddSceneObjective(Case c, CrimeRun run)
        {
            try
            {
                _sceneObjective ??= Kit.Self.Objectives.Define("crime-scene").Text(CrimeTexts.SceneObjective).Pointer(true);
                _sceneObjective.AddOnceTo(c, ObjectiveGoal.ReachAddress(run.Scene), run.SceneName);
            }
            catch (Exception e) { Kit.Log?.LogDebug($"Crimes: scene objective not added: {Guard.Unwrap(e).Message}"); }
        }

        /// <summary>Install, once, the hooks after the game's case hand-in and after an objective's setup.</summary>
        internal static void EnsureHandInHook()
        {
            // The flag is set before trying, so a failed install is not retried; Failure reports
            // it instead.
            if (_handInTried) return;
            _handInTried = true;
            try
            {
                var m = Sod.Reflect.Method(typeof(ActionController), nameof(ActionController.HandInCase), "what");
                _handIn = SharedHooks.Add(m, Kit.Self, "Crimes.HandIn", AfterHandIn, false);
                // Objective texts are written in Objective.Setup, so the caption is put back right after it.
                _objectiveSetup = SharedHooks.Add(Sod.Reflect.Method(typeof(Objective), nameof(Objective.Setup), "newCase"),
                    Kit.Self, "Crimes.ObjectiveText", AfterObjectiveSetup, false);
                // Only the hand-in hook's outcome sets Failure; the objective-text hook is not
                // checked.
                if (!_handIn.IsInstalled)
                {
                    Failure = $"{nameof(ActionController)}.{nameof(ActionController.HandInCase)} could not be hooked ({_handIn.Outcome} {_handIn.Detail})";
                    Kit.Log?.LogWarning($"Crimes: {Failure}. Crime cases cannot be handed in at the city hall trays on this game build.");
                }
            }
            catch (Exception e) { Failure = "the hand-in hook failed: " + Guard.Unwrap(e).Message; Kit.Log?.LogWarning($"Crimes: {Failure}"); }
        }

        /// <summary>Put a crime question's caption back onto its objective after the game's
        /// Objective.Setup has written the objective's text.</summary>
        private static void AfterObjectiveSetup(HookArgs a)
        {
            // Hook calls off the main thread are ignored.
            if (!a.IsMainThread) return;
            var o = a.InstanceAs<Objective>();
            if (o == null) return;
            NameQuestionObjective(o);
        }

        /// <summary>Rename one objective to its question's caption when it is one of ours → did so,
        /// so the caller knows a visible list must be re-read.</summary>
        private static bool NameQuestionObjective(Objective o)
        {
            var start = o.queueElement;
            var c = o.thisCase;
            if (start == null || c == null || c.caseType != Case.CaseType.custom) return false;
            var key = start.entryRef;
            // Keys starting with "sodapi:" are left alone.
            if (string.IsNullOrEmpty(key) || key.StartsWith("sodapi:", StringComparison.Ordinal)) return false;
            // Ours: a crime question's key, a case that belongs to a run, or a case with board questions
            if (!key.StartsWith(QuestionPrefix, StringComparison.Ordinal) && RunForCase(c) == null
                && !BoardEngine.HasOurQuestions(c)) return false;
            var caption = Strings.Get(Postings, key, Strings.Casing.asIs, false, false, false, null);
            // A missing caption comes back as the key itself; in that case, or when unchanged,
            // nothing is renamed, so nothing is redrawn.
            if (string.IsNullOrEmpty(caption) || caption == key || caption == o.name) return false;
            o.name = caption;
            return true;
        }

        /// <summary>Rename every question objective already on the case, and when one changed, redraw
        /// the matching rows of the objective list on screen.</summary>
        internal static void NameQuestionObjectives(Case c)
        {
            var list = c.currentActiveObjectives;
            if (list == null) return;
            var owned = false;
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && NameQuestionObjective(list[i])) owned = true;
            if (!owned) return;
            var rows = InterfaceController.Instance != null ? InterfaceController.Instance.objectiveList : null;
            if (rows == null) return;
            for (int i = 0; i < rows.Count; i++)
            {
                var b = rows[i];
                if (b != null && b.objective != null && b.text != null && b.objective.thisCase == c && b.text.text != b.objective.name) b.text.text = b.objective.name;
            }
        }

        /// <summary>After the game has handled a HandInCase call on a crime case that is ready for hand-in:
        /// mark the case as processing, submit it and tell the host who submitted it.</summary>
        private static void AfterHandIn(HookArgs a)
        {
            if (!a.IsMainThread || !GameState.WorldReady) return;
            var cp = CasePanelController.Instance;
            var c = cp != null ? cp.activeCase : null;
            // Only a custom case that is ready for hand-in and valid is handled.
            if (c == null || c.caseType != Case.CaseType.custom || c.caseStatus != Case.CaseStatus.handInCollected || !c.handInValid) return;
            var run = RunForCase(c);
            if (run == null) return;
            var gp = GameplayController.Instance;
            float now = SessionData.Instance != null ? SessionData.Instance.gameTime : 0f;
            // The processing start is set to now, replacing any earlier time.
            if (gp != null && gp.caseProcessing != null) { if (gp.caseProcessing.ContainsKey(c)) gp.caseProcessing[c] = now; else gp.caseProcessing.Add(c, now); }
            c.SetStatus(Case.CaseStatus.submitted, true);
            Notify(CrimeTexts.Submitted.Resolve());
            // Poll judges a run only on the machine whose player handed its case in.
            _submittedHere.Add(run.Id);
            // The host records itself as submitter. A client tells the host, which then accepts a
            // result only from that client.
            if (Sod.Session.IsAuthority) { run.Sub = PlayerRef.Local.Id; return; }
            Send(new Wire { K = KSubmit, Id = run.Id }, SodApi.Net.Abstractions.Target.Host);
        }

        /// <summary>Show a game message; without the game's message method, the HUD text is used instead.</summary>
        private static void Notify(string text)
        {
            try
            {
                var ic = InterfaceController.Instance;
                _message ??= Sod.Reflect.Method(typeof(InterfaceController), nameof(InterfaceController.NewGameMessage), "newType", "newMessage");
                if (ic != null && _message != null) { Sod.Reflect.Invoke(ic, _message, InterfaceController.GameMessageType.notification, 0, text, MessageIcon); return; }
            }
            catch { }
            try { Sod.Hud.Notify(text); } catch { }
        }

        /// <summary>End an open run, undoing the scene on a cancel.</summary>
        internal static bool EndRun(CrimeRun run, CrimeState state, CrimeEnd end, PlayerRef by, bool fromCode)
        {
            if (run == null) return false;
            var owner = run.Def?.Mod ?? Kit.Self;
            if (fromCode && !HostGate(owner, state == CrimeState.Cancelled ? "CrimeRun.Cancel" : state == CrimeState.Solved ? "CrimeRun.Solve" : "CrimeRun.Fail")) return false;
            // An ended run cannot end again, so a second call returns false.
            if (!run.IsOpen) return false;
            var d = run.Data;
            d.St = (byte)state; d.E = (byte)end;
            if (state == CrimeState.Solved) d.SB = by.Id;
            if (state == CrimeState.Cancelled)
            {
                // A failed undo is logged, but the run still ends.
                try { CrimeStaging.Undo(run, true); } catch (Exception e) { owner.Log.Warning($"Crime '{d.K}': cleanup was incomplete: {Guard.Unwrap(e).Message}"); }
            }
            Publish(run, state, by);
            ApplyEndLocally(run);
            return true;
        }

        /// <summary>Close an ended run's case here, once: a cancelled run's case is closed and its
        /// objectives cleared; a solved or failed run's case is marked closed and the player told, unless
        /// it is submitted (the hand-in still decides it) or already closed.</summary>
        private static void ApplyEndLocally(CrimeRun run)
        {
            // Runs once per run per machine; _closedHere records that it ran.
            if (run.IsOpen || _closedHere.Contains(run.Data.Id) || !MainThreadQueue.IsMain || !GameState.WorldReady) return;
            var c = FindCase(run);
            if (c == null)
            {
                // Without a case there is nothing to close, so it is not tried again.
                _closedHere.Add(run.Data.Id);
                return;
            }
            try
            {
                if (run.State == CrimeState.Cancelled)
                {
                    _closedHere.Add(run.Data.Id);
                    try { GameplayController.Instance?.caseProcessing?.Remove(c); } catch { }
                    try { c.ClearAllObjectives(); } catch { }
                    CasePanelController.Instance?.CloseCase(c);
                    CancelSceneObjectives(c);
                    return;
                }
                if (c.caseStatus == Case.CaseStatus.submitted) return;   // hand-in in flight — Poll owns the rest
                _closedHere.Add(run.Data.Id);
                if (c.caseStatus == Case.CaseStatus.closed || c.caseStatus == Case.CaseStatus.archived) return;   // already closed
                // isSolved is set before the status change that closes the case.
                if (run.State == CrimeState.Solved) c.isSolved = true;
                c.SetStatus(Case.CaseStatus.closed, true);
                // The text's {0} is filled with the run's case name.
                Notify(string.Format(run.State == CrimeState.Solved ? CrimeTexts.SolvedElsewhere.Resolve() : CrimeTexts.WentCold.Resolve(), run.CaseName));
            }
            catch (Exception e) { Kit.Log?.LogWarning($"Crimes: the case of '{run.Data.K}' could not be closed: {Guard.Unwrap(e).Message}"); }
        }

        private static void CancelSceneObjectives(Case c)
        {
            if (_sceneObjective == null) return;
            try { foreach (var o in Sod.Cases.ModObjectivesOf(c)) if (o.Key == _sceneObjective.Key && o.IsActive) o.Cancel(); }
            catch { }
        }

        private static void Judged(CrimeRun run, bool solved)
        {
            // The host applies the result itself; a client sends it to the host.
            if (Sod.Session.IsAuthority) ApplyResult(run, solved, PlayerRef.Local);
            else Send(new Wire { K = KResult, Id = run.Data.Id, Ok = solved }, SodApi.Net.Abstractions.Target.Host);
        }

        private static void ApplyResult(CrimeRun run, bool solved, PlayerRef by)
        {
            if (!run.IsOpen) return;
            // The solver's own case was already closed by the game, so marking it closed here
            // skips the "solved elsewhere" notice.
            if (solved) { if (by.IsLocal) _closedHere.Add(run.Data.Id); EndRun(run, CrimeState.Solved, CrimeEnd.Solved, by, false); return; }
            // A counts wrong answers.
            run.Data.A++;
            // One wrong answer closes it when the crime allows a single attempt
            if (run.Def != null && run.Def.OneAttemptValue) { EndRun(run, CrimeState.Failed, CrimeEnd.WrongAnswer, by, false); return; }
            // No local event is raised; clients get the new count with Ev zero.
            Publish(run, CrimeState.Discovered, by, false);   // stays discovered; only the count of tries changed
        }

        // ---- host poll: discovery, deadline, and the case's own submission ----

        private static void Tick()
        {
            // Polling runs every 30 frames.
            int s = KitRunner.Frame;
            if (s < _nextPoll) return;
            _nextPoll = s + 30;
            if (!GameState.WorldReady) return;
            if (_pendingRestore != null) ApplyRestore();
            if (_pendingSnapshot != null) ApplySnapshot();
            // A copy is taken, so Poll can add or end runs.
            CrimeRun[] runs; lock (_lock) { if (_runs.Count == 0) return; runs = _runs.ToArray(); }
            bool host = Sod.Session.IsAuthority;
            float now = SessionData.Instance != null ? SessionData.Instance.gameTime : 0f;
            AddressRef here = default;
            try { here = AddressRef.From(Player.Instance != null ? Player.Instance.currentGameLocation : null); } catch { }
            foreach (var r in runs)
            {
                // A failing run is logged once and does not stop the others.
                try { Poll(r, host, now, here); }
                catch (Exception e) { Kit.Self.Log.Once("crime-poll:" + r.Data.Id, $"Crimes: run {r.Data.Id} could not be updated: {Guard.Unwrap(e).Message}", LogLevel.Warning); }
            }
        }

        private static void Poll(CrimeRun run, bool host, float now, AddressRef here)
        {
            var d = run.Data;
            if (!run.IsOpen) { ApplyEndLocally(run); return; }
            // Runs of an inactive mod are paused entirely, deadline included. Runs with no crime
            // bound still go on, so their case can be handed in.
            if (run.Def != null && !run.Def.Mod.IsActive) return;
            if (run.State == CrimeState.Staged)
            {
                // A staged run waits until the player walks into the scene.
                // (Immediately-discovering runs were discovered at the cast, so they never sit here.)
                if (run.Def == null || run.Def.DiscoveryValue != CrimeDiscovery.PlayerEntersScene) return;
                if (!here.IsValid || here.Id != d.S) return;
                if (host) Discover(run, PlayerRef.Local, false);
                else if (_enterSent.Add(d.Id)) Send(new Wire { K = KEnter, Id = d.Id }, SodApi.Net.Abstractions.Target.Host);
                return;
            }
            EnsureCase(run);
            // Deadlines are enforced only on the host, and only for runs whose crime is installed;
            // dormant runs never expire.
            if (host && d.TD > 0f && now >= d.TD && run.Def != null)
            {
                EndRun(run, CrimeState.Failed, CrimeEnd.Deadline, PlayerRef.None, false);
                return;
            }
            var c = FindCase(run);
            if (c == null) return;
            var status = c.caseStatus; bool solved = c.isSolved;
            // The first observation only records a baseline, so no transition is read from a stale
            // state.
            if (!_lastCase.TryGetValue(d.Id, out var prev)) { _lastCase[d.Id] = (status, solved); return; }
            _lastCase[d.Id] = (status, solved);
            // Acts only on a change away from submitted, i.e. when the game has judged the
            // hand-in.
            if (prev.Item1 != Case.CaseStatus.submitted || status == Case.CaseStatus.submitted) return;
            bool mine = _submittedHere.Remove(d.Id);
            // Only closed and marked solved counts as right; any other outcome counts as a wrong
            // answer.
            bool ok = solved && status == Case.CaseStatus.closed;
            if (mine) Judged(run, ok);
            else if (host && ok && d.Sub > 0) ApplyResult(run, true, new PlayerRef((ushort)d.Sub));
        }

        // ---- events the rest of the game can listen to ----

        internal static readonly SodEvent<CrimeEventArgs> StagedEvent = new SodEvent<CrimeEventArgs>("Crimes.Staged");
        internal static readonly SodEvent<CrimeEventArgs> DiscoveredEvent = new SodEvent<CrimeEventArgs>("Crimes.Discovered");
        internal static readonly SodEvent<CrimeEventArgs> SolvedEvent = new SodEvent<CrimeEventArgs>("Crimes.Solved");
        internal static readonly SodEvent<CrimeEventArgs> FailedEvent = new SodEvent<CrimeEventArgs>("Crimes.Failed");

        private static SodEvent<CrimeEventArgs> EventFor(CrimeState s) =>
            s == CrimeState.Staged ? StagedEvent : s == CrimeState.Discovered ? DiscoveredEvent : s == CrimeState.Solved ? SolvedEvent : FailedEvent;

        private static void Publish(CrimeRun run, CrimeState state, PlayerRef by, bool raise = true)
        {
            if (raise) Raise(run, state, by, true);
            if (!Sod.Session.IsMultiplayer) return;
            // Ev carries one more than the state, so zero means "no event": the clients update
            // their copy of the run but raise nothing.
            Send(new Wire { K = KRun, R = run.Data, Ev = raise ? (byte)((byte)state + 1) : (byte)0, By = by.Id }, SodApi.Net.Abstractions.Target.Others);
        }

        private static void Raise(CrimeRun run, CrimeState state, PlayerRef by, bool local)
        {
            var args = new CrimeEventArgs { Run = run, State = state, End = run.End, Player = by };
            // A local change is stamped as authoritative, a received one as not.
            args = local ? args.Stamp(Origin.Local, by, isAuthoritative: true) : args.Stamp(Origin.Remote, by, isAuthoritative: false);
            var ev = EventFor(state);
            if (ev.HasSubscribers) ev.Raise(args);
            // Mod callbacks run only on the machine where the state changed, not for remote
            // copies.
            if (!local || run.Crime == null) return;
            var d = run.Crime;
            var cb = state == CrimeState.Staged ? d.StagedCallback
                   : state == CrimeState.Discovered ? d.DiscoveredCallback
                   : state == CrimeState.Solved ? d.SolvedCallback : d.FailedCallback;
            // A cancelled run calls FailedCallback under an "OnFailed" label.
            if (cb != null) d.Mod.Site("Crime " + d.Id + " On" + (state == CrimeState.Cancelled ? "Failed" : state.ToString())).Invoke(cb, args);
        }

        // ---- wire ----

        private static void Send(Wire w, SodApi.Net.Abstractions.Target to)
        {
            // A failed send is logged once in all.
            try { KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(w), to); }
            catch (Exception e) { Kit.Self.Log.Once("crime-send", "Crimes: a co-op message could not be sent: " + Guard.Unwrap(e).Message, LogLevel.Warning); }
        }

        private static byte[] SnapshotFor(PlayerRef player)
        {
            // Only the host answers; null when there are no runs.
            if (!Sod.Session.IsAuthority) return null;
            List<RunDto> all; lock (_lock) all = _runs.Select(r => r.Data).ToList();
            return all.Count == 0 ? null : JsonSerializer.SerializeToUtf8Bytes(new Wire { K = KSnapshot, All = all });
        }

        private static void OnReceive(PlayerRef from, byte[] data)
        {
            // Own, empty and unreadable messages are dropped.
            if (data == null || data.Length == 0 || from.IsLocal) return;
            Wire w; try { w = JsonSerializer.Deserialize<Wire>(data); } catch { return; }
            if (w == null) return;
            switch (w.K)
            {
                case KRun:
                    // Run updates are taken only from the host, and only on clients.
                    if (!from.IsHost || Sod.Session.IsAuthority || w.R == null) return;
                    Upsert(w.R, w.Ev, new PlayerRef((ushort)Math.Max(0, w.By)));
                    break;
                case KSnapshot:
                    if (!from.IsHost || Sod.Session.IsAuthority || w.All == null) return;
                    _pendingSnapshot = w.All;
                    // Applied now when possible; otherwise Tick or OnWorldReady applies it.
                    if (GameState.WorldReady && MainThreadQueue.IsMain) ApplySnapshot();
                    break;
                case KEnter:    // a client arrived at a staged scene → host discovers it
                    if (!Sod.Session.IsAuthority) return;
                    { var r = FindRun(w.Id); if (r != null && r.State == CrimeState.Staged && r.Def?.DiscoveryValue == CrimeDiscovery.PlayerEntersScene) Discover(r, from, false); }
                    break;
                case KSubmit:   // a client handed in their case → mark it and await the result
                    if (!Sod.Session.IsAuthority) return;
                    { var r = FindRun(w.Id); if (r != null && r.IsOpen) { r.Data.Sub = from.Id; _submittedBy.Add((r.Data.Id, from.Id)); } }
                    break;
                case KResult:   // the submitter decided a case → apply it on the host
                    if (!Sod.Session.IsAuthority) return;
                    { var r = FindRun(w.Id); if (r != null && _submittedBy.Remove((r.Data.Id, from.Id))) ApplyResult(r, w.Ok, from); }
                    break;
            }
        }

        private static void Upsert(RunDto dto, byte ev, PlayerRef by)
        {
            if (string.IsNullOrEmpty(dto.Id)) return;
            CrimeRun r;
            lock (_lock)
            {
                r = _runs.FirstOrDefault(x => x.Data.Id == dto.Id);
                if (r == null) { r = new CrimeRun(dto); _runs.Add(r); }
                else r.Data = dto;
                // The crime is re-bound by key on every arrival; an unknown key leaves it null.
                r.Def = _defs.TryGetValue(dto.K ?? "", out var d) && !d.Disposed ? d : null;
            }
            // Before the world is ready the run is only stored; OnWorldReady makes its case.
            if (!GameState.WorldReady) return;
            AfterArrival(r);
            if (ev > 0) Raise(r, (CrimeState)(ev - 1), by, false);
        }

        private static void AfterArrival(CrimeRun run)
        {
            // A run's staging is mirrored once per session on this machine.
            if (_applied.Add(run.Data.Id))
            {
                try { CrimeStaging.ApplyOnClient(run); }
                catch (Exception e) { Kit.Log?.LogDebug($"Crimes: staging of {run.Data.Id} not mirrored here: {Guard.Unwrap(e).Message}"); }
            }
            // Runs before ApplyEndLocally marks the run closed here, so the scene is undone once.
            if (run.State == CrimeState.Cancelled && !_closedHere.Contains(run.Data.Id)) { try { CrimeStaging.Undo(run, false); } catch { } }
            if (run.IsOpen) EnsureCase(run);
            else ApplyEndLocally(run);
        }

        private static void ApplySnapshot()
        {
            var all = _pendingSnapshot; _pendingSnapshot = null;
            if (all == null || Sod.Session.IsAuthority) return;
            // A snapshot replaces the whole list of runs.
            lock (_lock) _runs.Clear();
            foreach (var d in all) if (d != null) Upsert(d, 0, PlayerRef.None);
        }

        private static void OnSessionChanged()
        {
            // Only clients drop their runs on a session change; the host keeps its own.
            if (!Sod.Session.IsClient) return;
            lock (_lock) _runs.Clear();
            _applied.Clear(); _submittedHere.Clear(); _enterSent.Clear(); _caseWait.Clear(); _localCase.Clear(); _lastCase.Clear(); _closedHere.Clear(); _configured.Clear();
        }

        // ---- the witness's line ----

        /// <summary>The run this particular citizen witnessed, if any — the run stored their id when
        /// they were picked, so the check is two integers.</summary>
        private static CrimeRun WitnessRunFor(ModCrime def, CitizenRef citizen)
        {
            if (!citizen.IsValid) return null;
            lock (_lock)
                foreach (var r in _runs)
                    if (r.Def == def && r.State == CrimeState.Discovered && r.Data.W > 0 && r.Data.W == citizen.HumanId)
                        return r;
            return null;
        }

        private static LocalizedText AnswerFor(ModCrime def, CrimeRun run)
        {
            LocalizedText answer = def.WitnessAnswer;
            if (def.WitnessAnswerFor != null)
            {
                LocalizedText computed = null;
                // Through the mod's guarded call site, so a throwing callback does not break the dialog
                def.Mod.Site("Crime " + def.Id + " witness answer").Invoke(() => computed = def.WitnessAnswerFor(run));
                answer = computed;
            }
            // The run's facts are filled into the answer's text
            return answer == null ? new LocalizedText("...") : CrimeTexts.ToText(CrimeTexts.Format(answer, CrimeTexts.Of(run.Data)));
        }

        // ---- save ---- → own key; saved by the host, reloaded when play starts ----

        internal static void OnWorldReady()
        {
            // The restore is applied before the snapshot.
            if (_pendingRestore != null) ApplyRestore();
            if (_pendingSnapshot != null) ApplySnapshot();
            CrimeRun[] runs;
            lock (_lock) runs = _runs.ToArray();
            foreach (var r in runs)
            {
                try
                {
                    RegisterTexts(r);                   // question captions
                    if (r.IsOpen) EnsureCase(r);
                    else _closedHere.Add(r.Data.Id);    // nothing to close and nothing to retry later
                }
                catch { }
            }
        }
        internal static void OnWorldGone()
        {
            lock (_lock) _runs.Clear();
            _applied.Clear(); _submittedHere.Clear(); _submittedBy.Clear(); _enterSent.Clear(); _caseWait.Clear(); _localCase.Clear(); _lastCase.Clear(); _closedHere.Clear(); _configured.Clear();
            _pendingSnapshot = null;            // a restore held for when the world is ready outlives this world
        }

        private static void ApplyRestore()
        {
            var runs = _pendingRestore; _pendingRestore = null;
            // Clients ignore saved runs; only the host restores.
            if (runs == null || !Sod.Session.IsAuthority) return;
            lock (_lock)
            {
                _runs.Clear();
                foreach (var d in runs)
                {
                    if (d == null || string.IsNullOrEmpty(d.Id)) continue;
                    var run = new CrimeRun(d) { Def = _defs.TryGetValue(d.K ?? "", out var def) && !def.Disposed ? def : null };
                    _runs.Add(run);
                    // Saved runs are already staged in the loaded world, so they are marked
                    // applied and not staged again.
                    _applied.Add(d.Id);
                    if (run.Def == null && run.IsOpen) Kit.Log?.LogWarning($"Crimes: the save has an open run of '{d.K}', whose mod is not installed; it stays dormant (its case can still be handed in).");
                }
            }
        }

        // ---- data ----

        internal sealed class ItemDto
        {
            public int Id { get; set; }
            public string P { get; set; }
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }
            public float EX { get; set; }
            public float EY { get; set; }
            public float EZ { get; set; }
            public int O { get; set; }
        }

        internal sealed class QDto
        {
            public string N { get; set; }
            public Dictionary<string, string> T { get; set; }
            public byte A { get; set; }
            public string V { get; set; }
            public int R { get; set; }
            public int P { get; set; }
            public bool O { get; set; }
        }

        /// <summary>
        /// These short property names are the JSON names in saves and on the wire, so renaming one
        /// breaks reading old saves and talking to peers running another build.
        /// </summary>
        internal sealed class RunDto
        {
            public string Id { get; set; }
            public string K { get; set; }
            public byte Kd { get; set; }
            public byte St { get; set; }
            public byte E { get; set; }
            public int V { get; set; }
            public int C { get; set; }
            public int W { get; set; }
            public int S { get; set; }
            public string SN { get; set; }
            public string CN { get; set; }
            public float T0 { get; set; }
            public float T1 { get; set; }
            public float TD { get; set; }
            public int A { get; set; }
            public int DB { get; set; }
            public int SB { get; set; }
            public int Sub { get; set; }
            /// <summary>
            /// -1 means no case id is known yet.
            /// </summary>
            public int CI { get; set; } = -1;
            public List<QDto> Q { get; set; } = new List<QDto>();
            public List<ItemDto> Tk { get; set; } = new List<ItemDto>();
            public List<ItemDto> Og { get; set; } = new List<ItemDto>();
            public List<ItemDto> Lf { get; set; } = new List<ItemDto>();
            public List<int> Pr { get; set; } = new List<int>();
        }

        private sealed class Wire
        {
            public byte K { get; set; }
            public RunDto R { get; set; }
            public List<RunDto> All { get; set; }
            public string Id { get; set; }
            public bool Ok { get; set; }
            public byte Ev { get; set; }
            public int By { get; set; }
        }

        private sealed class Participant : ISaveParticipant
        {
            /// <summary>
            /// Saved runs are stored under this key; changing it leaves existing saves unread.
            /// </summary>
            public string Key => "crimes/sodapi.core/runs";
            public ModContext Owner => Kit.Self;
            public bool WorldScoped => true;
            public string Capture()
            {
                if (!Sod.Session.IsAuthority) return null;
                var now = SessionData.Instance != null ? SessionData.Instance.gameTime : 0f;
                List<RunDto> runs;
                // Ended runs are saved for 168 game hours after their staging or discovery,
                // whichever is later. Example: a run discovered at 200 leaves the save from game
                // time 368 on.
                lock (_lock) runs = _runs.Where(r => r.IsOpen || (now - Math.Max(r.Data.T0, r.Data.T1)) < KeepEndedHours).Select(r => r.Data).ToList();
                // Null when there is nothing to save.
                return runs.Count == 0 ? null : JsonSerializer.Serialize(runs);
            }
            public void Restore(string json)
            {
                // An empty save still sets an empty list, so the runs are cleared when it is
                // applied.
                if (string.IsNullOrWhiteSpace(json)) { _pendingRestore = new List<RunDto>(); return; }
                try { _pendingRestore = JsonSerializer.Deserialize<List<RunDto>>(json) ?? new List<RunDto>(); }
                catch (Exception e) { _pendingRestore = new List<RunDto>(); Kit.Log?.LogWarning($"Crimes: saved crime runs could not be read: {Guard.Unwrap(e).Message}"); }
                if (GameState.WorldReady && MainThreadQueue.IsMain) ApplyRestore();   // late restore after the world loaded
            }
            public void Reset() { _pendingRestore = null; lock (_lock) _runs.Clear(); }
        }
    }
}
