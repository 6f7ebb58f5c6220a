/*
 * Turns the game's case file, objective, evidence and side-job activity into SodApi events. Case
 * creation and closing arrive on two paths. One path is the patch and hooks on
 * CasePanelController, which call OnCreated, Reconcile or Closed at once. The other is Poll, run
 * from the frame tick, which rescans the active case list to catch changes made elsewhere. Both
 * paths share the _known map of case pointers, so each case is announced once. The objective and
 * side-job hooks pair a before-hook that remembers a flag with an after-hook that raises only if
 * the flag turned on during the call. FoundPatch does the same for evidence through Harmony's
 * __state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace SodApi;

/// <summary>
/// The case file: cases, objectives, evidence and side jobs.
///
/// CaseCreated, CaseStatusChanged, CaseClosed and the Objective events are observations of one live case file,
/// so in a co-op session they fire on every machine, each firing in the machine that observed it; Origin.Remote
/// marks the firings produced by applying a peer's change. EvidenceDiscovered and SideJob
/// are recorded facts and fire on arrival.
/// </summary>
internal static partial class CaseEvents
{
    /// <summary>
    /// The started callback clears _primed, so the next Poll or created case re-primes from the
    /// current file rather than announcing old cases.
    /// </summary>
    internal static readonly Feature Track = new Feature("Cases.Track", f =>
    {
        f.Patch(Sod.Reflect.Method(typeof(CasePanelController), "CreateNewCase", "newType", "isSilent"),
            "CasePanelController.CreateNewCase", typeof(CreateCasePatch), true);
        f.Hook(typeof(CasePanelController), "OnCreateNewCustomCase", null, CustomCaseAfter, true);
        f.Hook(typeof(CasePanelController), "CloseCase", null, CloseCaseAfter, true, "closeThisCase");
    }, started: () => _primed = false);

    internal static readonly Feature Status = new Feature("Cases.Status", f =>
        f.Hook(typeof(Case), "SetStatus", StatusBefore, StatusAfter, false, "newStatus"));

    internal static readonly Feature ObjectiveSetup = new Feature("Cases.ObjectiveSetup", f =>
        f.Hook(typeof(Objective), "Setup", null, SetupAfter, false, "newCase"));

    internal static readonly Feature ObjectiveEnd = new Feature("Cases.ObjectiveEnd", f =>
    {
        f.Hook(typeof(Objective), "Complete", CompleteBefore, CompleteAfter, false);
        f.Hook(typeof(Objective), "Cancel", CancelBefore, CancelAfter, false);
    });

    internal static readonly Feature Found = new Feature("Cases.Found",
        f => f.Patch(Sod.Reflect.Method(typeof(CaseComponent), "SetFound", "newVal"), "CaseComponent.SetFound",
            typeof(FoundPatch)));

    internal static readonly Feature JobAccept = new Feature("Cases.JobAccept",
        f => f.Hook(typeof(SideJob), "AcceptJob", AcceptBefore, AcceptAfter, false));
    internal static readonly Feature JobComplete = new Feature("Cases.JobComplete",
        f => f.Hook(typeof(SideJob), "Complete", null, JobCompleteAfter, false));
    internal static readonly Feature JobPost = new Feature("Jobs.Posted",
        f => f.Hook(typeof(SideJob), "PostJob", null, JobPostAfter, false));

    /// <summary>
    /// Each event is bound to the feature whose hooks raise it; CaseCreated and CaseClosed both
    /// come from Track's patch, hooks and Poll.
    /// </summary>
    internal static readonly SodEvent<CaseArgs> CaseCreated = EventBinding.Event<CaseArgs>(
        "Cases.CaseCreated", Track);
    internal static readonly SodEvent<CaseStatusChangedArgs> CaseStatusChanged = EventBinding.Event<CaseStatusChangedArgs>(
        "Cases.CaseStatusChanged", Status);
    internal static readonly SodEvent<CaseArgs> CaseClosed = EventBinding.Event<CaseArgs>(
        "Cases.CaseClosed", Track);

    internal static readonly SodEvent<ObjectiveArgs> ObjectiveAdded = EventBinding.Event<ObjectiveArgs>(
        "Cases.ObjectiveAdded", ObjectiveSetup);
    internal static readonly SodEvent<ObjectiveArgs> ObjectiveCompleted = EventBinding.Event<ObjectiveArgs>(
        "Cases.ObjectiveCompleted", ObjectiveEnd);
    internal static readonly SodEvent<ObjectiveArgs> ObjectiveCancelled = EventBinding.Event<ObjectiveArgs>(
        "Cases.ObjectiveCancelled", ObjectiveEnd);

    internal static readonly SodEvent<EvidenceDiscoveredArgs> EvidenceDiscovered = EventBinding.Event<
        EvidenceDiscoveredArgs>("Cases.EvidenceDiscovered", Found);

    internal static readonly SodEvent<SideJobArgs> SideJobAccepted = EventBinding.Event<SideJobArgs>(
        "Cases.SideJobAccepted", JobAccept);
    internal static readonly SodEvent<SideJobArgs> SideJobCompleted = EventBinding.Event<SideJobArgs>(
        "Cases.SideJobCompleted", JobComplete);
    internal static readonly SodEvent<SideJobArgs> SideJobPosted = EventBinding.Event<SideJobArgs>(
        "Jobs.Posted", JobPost);

    // ---- case file reconciliation ---------------------------------------------------------------------

    private static readonly Dictionary<IntPtr, Case> _known = new Dictionary<IntPtr, Case>();
    /// <summary>
    /// _seen and _gone are scratch collections reused by Reconcile on every scan instead of being
    /// allocated each time.
    /// </summary>
    private static readonly HashSet<IntPtr> _seen = new HashSet<IntPtr>();
    private static readonly List<Case> _gone = new List<Case>();
    /// <summary>
    /// Ids of jobs already reported as completed, so a repeated Complete on the same job raises
    /// once until Reset.
    /// </summary>
    private static readonly HashSet<int> _completedJobs = new HashSet<int>();

    private static bool _primed;
    /// <summary>
    /// Starts at -1 so the first poll after priming always finds a count change and reconciles.
    /// </summary>
    private static int _lastCount = -1;
    /// <summary>
    /// Frame at which Poll runs Reconcile again even when the case count is unchanged.
    /// </summary>
    private static int _nextScan;
    /// <summary>
    /// Frame gate for Poll itself, advanced by 10 on each check.
    /// </summary>
    private static int _nextCheck;
    // Cached panel wrapper, re-resolved every 64 ticks.
    private static CasePanelController _panel;

    /// <summary>
    /// Clears all tracking so the next Poll or created case primes again from the live file.
    /// </summary>
    internal static void Reset()
    {
        _known.Clear();
        _seen.Clear();
        _gone.Clear();
        _completedJobs.Clear();
        _primed = false;
        _lastCount = -1;
        _nextCheck = 0;
        _panel = null;
    }

    /// <summary>
    /// The cases already in the file were there before tracking began: they become known without
    /// being announced. <paramref name="except"/> is left out, so its creation is still announced.
    /// </summary>
    private static void Prime(Case except)
    {
        // The map is rebuilt from scratch. The excluded case stays unknown, so OnCreated's
        // following Created call still announces it.
        _known.Clear();
        var file = Panel()?.activeCases;
        for (int i = 0; file != null && i < file.Count; i++)
        {
            var c = file[i];
            if (c != null && (except == null || c.Pointer != except.Pointer)) _known[c.Pointer] = c;
        }
        _primed = true;
    }

    private static CasePanelController Panel()
    {
        // (Frame & 63) == 0 holds on frames 0, 64, 128 and so on. Between those frames the cached
        // wrapper is reused unless it is null.
        if (_panel == null || (KitRunner.Frame & 63) == 0)
            _panel = CasePanelController.Instance;
        return _panel;
    }

    /// <summary>
    /// Copies the case's current fields into the given args and returns that same instance, which
    /// lets StatusAfter cast it back to CaseStatusChangedArgs.
    /// </summary>
    private static CaseArgs Fill(CaseArgs a, Case c)
    {
        a.Native = c;
        a.Name = c.name ?? "";
        a.Id = c.id;
        a.Type = c.caseType;
        a.Status = c.caseStatus;
        return a;
    }

    /// <summary>
    /// Linear pointer comparison against the active list. Returns false when the panel, the list or
    /// the case is missing.
    /// </summary>
    private static bool IsActive(Case c)
    {
        var active = Panel()?.activeCases;
        if (active == null || c == null) return false;
        var ptr = c.Pointer;
        for (int i = 0; i < active.Count; i++)
        {
            var a = active[i];
            if (a != null && a.Pointer == ptr) return true;
        }
        return false;
    }

    /// <summary>Called from the kit frame tick. Throttled and cheap: the case list is
    /// short and is checked every 10 frames.</summary>
    internal static void Poll()
    {
        if (!Track.On || !Evt.Live) return;
        var f = KitRunner.Frame;
        if (f < _nextCheck) return;
        // Example: a check at frame 100 sets the next one to 110, so the case list is read at most
        // every 10 frames.
        _nextCheck = f + 10;

        var case_file = Panel()?.activeCases;
        if (case_file == null) return;
        int count = case_file.Count;

        // The first pass after start or Reset only records the cases already present, so cases
        // loaded with a game are not announced as created.
        if (!_primed)
        {
            Prime(null);
            return;
        }

        // Patches are the creation source; this scan also catches changes made outside the patched paths,
        // on a count change or every 30 frames.
        if (count == _lastCount && f < _nextScan) return;
        // Example: count 3 at frame 200 sets _nextScan to 230. An unchanged count skips until
        // then, while a count of 4 at frame 210 reconciles at once.
        _lastCount = count;
        _nextScan = f + 30;

        Reconcile();
    }

    /// <summary>
    /// Announces cases not yet in _known, then closes known cases that are missing from the file.
    /// Null entries are ignored, and _seen deduplicates repeated pointers.
    /// </summary>
    private static void Reconcile()
    {
        var case_file = Panel()?.activeCases;
        if (case_file == null) return;

        _seen.Clear();
        for (int i = 0; i < case_file.Count; i++)
        {
            var c = case_file[i];
            if (c == null) continue;
            _seen.Add(c.Pointer);
            if (!_known.ContainsKey(c.Pointer)) Created(c);
        }
        // After the loop every seen pointer is in _known, so equal counts mean no case was removed
        // and the close pass can be skipped.
        if (_seen.Count == _known.Count) return;

        _gone.Clear();
        foreach (var kv in _known)
            if (!_seen.Contains(kv.Key)) _gone.Add(kv.Value);
        if (_gone.Count == 0) return;

        // Copy before raising: a subscriber may shuffle the file while we announce a close.
        var closed = _gone.ToArray();
        _gone.Clear();
        foreach (var c in closed) Closed(c);
    }

    /// <summary>
    /// Called from CreateCasePatch. If tracking is not primed yet, this primes while leaving the
    /// new case out. The ContainsKey check drops the case when a Reconcile already announced it.
    /// </summary>
    internal static void OnCreated(Case c)
    {
        if (c == null || !Evt.Live || !Track.On) return;
        if (!_primed) Prime(c);
        if (!_known.ContainsKey(c.Pointer)) Created(c);
    }

    private static void Created(Case c)
    {
        // The case is recorded before raising, so a Reconcile triggered by a subscriber does not
        // announce it a second time.
        _known[c.Pointer] = c;
        if (CaseCreated.HasSubscribers) CaseCreated.Raise(Evt.World(Fill(new CaseArgs(), c)));
    }

    private static void Closed(Case c)
    {
        // Remove returns false for unknown or already closed cases, so each close is raised once
        // and only for announced cases.
        if (!_known.Remove(c.Pointer)) return;
        if (CaseClosed.HasSubscribers) CaseClosed.Raise(Evt.World(Fill(new CaseArgs(), c)));
    }

    // ---- native hooks ----------------------------------------------------------------------------------

    private static void CustomCaseAfter(HookArgs a)
    {
        // Before priming, Reconcile would announce every existing case as new, so this waits for
        // Prime.
        if (!Evt.Live || !_primed) return;
        Reconcile();
    }

    private static void CloseCaseAfter(HookArgs a)
    {
        if (!Evt.Live || !_primed) return;
        var c = a.Get<Case>("closeThisCase");
        // Raised only when the case really left the active list after CloseCase returned.
        // Otherwise nothing is announced.
        if (c != null && !IsActive(c)) Closed(c);
    }

    private static void StatusBefore(HookArgs a)
    {
        if (!Evt.Live) return;
        var c = a.InstanceAs<Case>();
        // The prior status is stored as an int so StatusAfter can compare it with the status after
        // the call.
        if (c != null) a.Remember("ev.s", (int)c.caseStatus);
    }

    private static void StatusAfter(HookArgs a)
    {
        if (!Evt.Live || !CaseStatusChanged.HasSubscribers) return;
        var c = a.InstanceAs<Case>();
        if (c == null) return;
        // -1 means the before-hook stored nothing. That case, an unchanged status and a case
        // outside the active list all raise nothing.
        int prev = a.Recall("ev.s", -1);
        int now = (int)c.caseStatus;
        if (prev < 0 || prev == now || !IsActive(c)) return;

        var e = (CaseStatusChangedArgs)Fill(new CaseStatusChangedArgs(), c);
        e.Previous = (Case.CaseStatus)prev;
        CaseStatusChanged.Raise(Evt.World(e));
    }

    private static ObjectiveArgs ObjectiveOf(Objective o)
    {
        var c = o.thisCase;
        // queueElement.entryRef is an observed case-file key; the kit never writes it.
        string key = "";
        // The queue element may already be destroyed; reading it then throws, and the key stays
        // empty.
        try { key = o.queueElement?.entryRef ?? ""; } catch { /* destroyed */ }
        return new ObjectiveArgs
        {
            Native = o,
            Case = c,
            CaseName = c == null ? "" : (c.name ?? ""),
            Text = o.name ?? "",
            Key = key,
        };
    }

    private static void RaiseObjective(SodEvent<ObjectiveArgs> ev, Objective o)
    {
        var e = ObjectiveOf(o);
        // True when the objective belongs to a case of type Panel; this selects the first stamping
        // branch below.
        bool panel = e.Case != null && e.Case.caseType == Case.CaseType.Panel;
        // A client's own panel objective changes are reported as remote and not shared; a peer's
        // replayed change carries its sender; everything else is local.
        bool remote = CoopReplay.IsRemote(out var sender);
        if (panel && EvtSession.IsClient) e.Stamp(Origin.Remote, sender, false);
        else if (remote) e.Stamp(Origin.Remote, sender, panel);
        else e.Stamp(Origin.Local, PlayerRef.None, true);
        ev.Raise(e);
    }

    private static void SetupAfter(HookArgs a)
    {
        if (!Evt.Live || !ObjectiveAdded.HasSubscribers) return;
        var o = a.InstanceAs<Objective>();
        if (o != null) RaiseObjective(ObjectiveAdded, o);
    }

    private static void CompleteBefore(HookArgs a)
    {
        if (!Evt.Live) return;
        var o = a.InstanceAs<Objective>();
        if (o != null) a.Remember("ev.c", o.isComplete);
    }

    private static void CompleteAfter(HookArgs a)
    {
        if (!Evt.Live || !ObjectiveCompleted.HasSubscribers) return;
        var o = a.InstanceAs<Objective>();
        // Recall defaults to true, so a missing before-value suppresses the event. Only a change
        // from not complete to complete is raised. CancelAfter follows the same rule for
        // isCancelled.
        if (o == null || a.Recall("ev.c", true) || !o.isComplete) return;
        RaiseObjective(ObjectiveCompleted, o);
    }

    private static void CancelBefore(HookArgs a)
    {
        if (!Evt.Live) return;
        var o = a.InstanceAs<Objective>();
        if (o != null) a.Remember("ev.x", o.isCancelled);
    }

    private static void CancelAfter(HookArgs a)
    {
        if (!Evt.Live || !ObjectiveCancelled.HasSubscribers) return;
        var o = a.InstanceAs<Objective>();
        if (o == null || a.Recall("ev.x", true) || !o.isCancelled) return;
        RaiseObjective(ObjectiveCancelled, o);
    }

    internal static void OnFound(CaseComponent cc)
    {
        // isFound is read again after SetFound ran. TryCast returns null for case components that
        // are not Evidence.
        if (!cc.isFound || !EvidenceDiscovered.HasSubscribers) return;
        var ev = cc.TryCast<Evidence>();
        if (ev == null) return;  // The root SetFound is patched; only Evidence instances are reported.
        var e = new EvidenceDiscoveredArgs
        {
            Native = ev,
            EvidenceId = ev.evID ?? "",
            Name = ev.name ?? "",
            Item = InteractableRef.From(ev.interactable),
        };
        // A replayed peer change is stamped with its sender, and anything else is stamped as the
        // local player's discovery.
        if (CoopReplay.IsRemote(out var sender)) e.Stamp(Origin.Remote, sender, false);
        else e.Stamp(Origin.Local, PlayerRef.Local, true);
        EvidenceDiscovered.Raise(e);
    }

    /// <summary>
    /// Builds a fresh snapshot of the job's id, preset name, poster, case and reward for each
    /// raise.
    /// </summary>
    private static SideJobArgs JobArgs(SideJob j) => new SideJobArgs
    {
        Native = j,
        JobId = j.jobID,
        Preset = Evt.NameOf(j.preset),
        Poster = Who.CitizenOf(j.poster),
        Case = j.thisCase,
        Reward = j.reward,
    };

    private static void AcceptBefore(HookArgs a)
    {
        if (!Evt.Live) return;
        var j = a.InstanceAs<SideJob>();
        if (j != null) a.Remember("ev.a", j.accepted);
    }

    private static void AcceptAfter(HookArgs a)
    {
        if (!Evt.Live || !SideJobAccepted.HasSubscribers) return;
        var j = a.InstanceAs<SideJob>();
        // Raised only on a change from not accepted to accepted, and only for jobs that have a
        // case attached.
        if (j == null || a.Recall("ev.a", true) || !j.accepted || j.thisCase == null) return;
        SideJobAccepted.Raise(Evt.World(JobArgs(j)));
    }

    private static void JobPostAfter(HookArgs a)
    {
        if (!Evt.Live || !SideJobPosted.HasSubscribers) return;
        var j = a.InstanceAs<SideJob>();
        if (j == null) return;
        // Unlike accept and complete, posting has no transition check and raises on every PostJob
        // call.
        SideJobPosted.Raise(Evt.World(JobArgs(j)));
    }

    private static void JobCompleteAfter(HookArgs a)
    {
        if (!Evt.Live || !SideJobCompleted.HasSubscribers) return;
        var j = a.InstanceAs<SideJob>();
        // HashSet.Add returns false for an id already reported, which suppresses the repeat.
        if (j == null || !_completedJobs.Add(j.jobID)) return;
        SideJobCompleted.Raise(Evt.World(JobArgs(j)));
    }
}

/// <summary>CasePanelController.CreateNewCase.</summary>
internal static class CreateCasePatch
{
    /// <summary>
    /// Exceptions from event handling are reported through Evt.Fail and kept from propagating out
    /// of the patched game method.
    /// </summary>
    private static void Postfix(Case __result)
    {
        if (__result == null) return;
        try { CaseEvents.OnCreated(__result); }
        catch (Exception e) { Evt.Fail(e, "Cases.CaseCreated"); }
    }
}


/// <summary>CaseComponent.SetFound. Raises only for Evidence, and only when it
/// turns from not found to found.</summary>
internal static class FoundPatch
{
    /// <summary>
    /// __state is -1 when not tracking (not live, no subscribers, or the read failed), 0 when the
    /// component was not found and 1 when it already was. Postfix continues only on 0.
    /// </summary>
    private static void Prefix(CaseComponent __instance, out int __state)
    {
        __state = -1;
        try
        {
            if (__instance != null && Evt.Live && CaseEvents.EvidenceDiscovered.HasSubscribers)
                __state = __instance.isFound ? 1 : 0;
        }
        catch { }
    }

    private static void Postfix(CaseComponent __instance, int __state)
    {
        if (__state != 0) return;
        try { CaseEvents.OnFound(__instance); }
        catch (Exception e) { Evt.Fail(e, "Cases.EvidenceDiscovered"); }
    }
}
