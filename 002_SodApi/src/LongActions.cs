/*
 * Tracks the player's long, bar-driven actions in two ways: it drives a mod's own custom long
 * action through the game's InteractionController lock and progress bar, and it watches the
 * controller's active-action flag to report anyone's long action as started, completed or
 * cancelled events. One per-frame tick does both, and it runs only while a custom run exists or
 * some event has a subscriber. StartCustom creates the single Run held in _run, and Drive advances
 * it each frame. End is the shared exit: it clears _run, releases the lock, calls the action's
 * handlers, charges the cost and raises events. OnWorldGone resets all of this state when the
 * world unloads.
 */
using System;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;

namespace SodApi;

internal static partial class LongActions
{
    /// <summary>
    /// Compared case-insensitively with interactionActionName; Watch, IsBusy and CancelAny all skip
    /// an action with this name.
    /// </summary>
    private const string KoName = "ko";

    /// <summary>
    /// State of the one custom long action in flight. Started is set only after the game accepted
    /// the lock and the bar. Done keeps Drive from finishing the same run twice. Silent suppresses
    /// the action's handlers, but a started silent run still raises the events.
    /// </summary>
    internal sealed class Run
    {
        public ModAction Action;
        public ActionContext Ctx;
        public Interactable Target;
        /// <summary>
        /// Compared each frame with the controller's locked interactable to tell whether the game
        /// still holds this action.
        /// </summary>
        public IntPtr TargetPtr;
        public double StartedAt;         // Ticks.Now
        /// <summary>
        /// RealSeconds and GameHours grow only while ActionGame.Playing() is true; Drive divides
        /// one of them by the action's length to get the progress.
        /// </summary>
        public double RealSeconds;
        public double GameHours;
        public bool Started;
        public bool Done;
        public bool Silent;             // no handler
    }

    /// <summary>
    /// All three events pass the same AcquireEvents/ReleaseEvents pair, so _eventUsers is one count
    /// shared by the three.
    /// </summary>
    internal static readonly SodEvent<LongActionArgs> StartedEvent = new("Players.LongActionStarted", AcquireEvents, ReleaseEvents);
    internal static readonly SodEvent<LongActionArgs> CompletedEvent = new("Players.LongActionCompleted", AcquireEvents, ReleaseEvents);
    internal static readonly SodEvent<LongActionArgs> CancelledEvent = new("Players.LongActionCancelled", AcquireEvents, ReleaseEvents);
    private static readonly object _lock = new();

    /// <summary>
    /// Null when no custom run exists. Exit paths compare against a captured copy, so a run that
    /// something else already ended is not ended again.
    /// </summary>
    private static Run _run;
    private static TickHandle _tick;
    private static int _eventUsers;

    // native action frame (works for vanilla and anyone else's long action)
    private static InteractionController _ic;
    /// <summary>
    /// Watch's edge-detection state: _primed says a baseline read exists, and _active mirrors
    /// activeInteractionAction from the last tick. _ignored marks an action whose end raises no
    /// event: a get-up, one already running when listening began, or this code's own custom run.
    /// </summary>
    private static bool _primed;
    private static bool _active;
    private static bool _ignored;
    private static string _name;
    private static LongActionKind _kind;
    private static Interactable _target;
    /// <summary>
    /// Captured when the action starts; the amount read at its end is measured against it.
    /// </summary>
    private static float _threshold;
    private static double _startedAt;

    internal static Run Current => _run;
    internal static ModAction RunningAction => _run?.Action;

    /// <summary>
    /// Re-reads the instance when the cache is empty, or on frames where Frame &amp; 63 is zero (0,
    /// 64, 128, ...), so a replaced controller is picked up within 64 frames.
    /// </summary>
    private static InteractionController IC()
    {
        if (_ic is null || (KitRunner.Frame & 63) == 0) _ic = InteractionController.Instance;
        return _ic;
    }

    // ------------------------------------------------------------ event wiring

    private static void AcquireEvents()
    {
        lock (_lock) _eventUsers++;
        _primed = false; // do not judge a long action that was already in flight when we started listening
        EnsureTick();
    }

    private static void ReleaseEvents()
    {
        // Clamped so an unmatched release leaves the count at zero instead of negative.
        lock (_lock) _eventUsers = Math.Max(0, _eventUsers - 1);
    }

    private static void EnsureTick()
    {
        lock (_lock)
        {
            // Keeps a single registration; a handle that is no longer active is replaced. Without
            // Kit.Self nothing registers, and the next call tries again.
            if (_tick is { IsActive: true }) return;
            var c = Kit.Self;
            if (c == null) return;
            _tick = c.Ticks.Update("Actions.LongActions", Tick);
        }
    }

    private static void StopTick()
    {
        TickHandle old;
        // The handle is swapped out under the lock but disposed outside it.
        lock (_lock) { old = _tick; _tick = null; }
        old?.Dispose();
    }

    /// <summary>
    /// Drive runs before Watch. StartCustom marks the game's resulting action as ignored, so Watch
    /// does not report a custom run a second time.
    /// </summary>
    private static void Tick()
    {
        if (!GameState.WorldReady)
        {
            // no world: forget everything
            _primed = false;
            return;
        }
        var ic = IC();
        if (ic is not null)
        {
            var run = _run;
            if (run != null)
            {
                // A throwing Drive is reported and the run is cancelled, so a broken action cannot
                // keep the player locked in.
                try { Drive(ic, run); }
                catch (Exception ex) { ActionRuntime.Fail(ex, "long action"); CancelCustom(false); }
            }
            if (_eventUsers > 0)
            {
                try { Watch(ic); }
                catch (Exception ex) { ActionRuntime.Fail(ex, "long-action events"); _primed = false; }
            }
            else _primed = false; // let go so the next subscriber starts from a clean read
        }
        // Stops once there is nothing to drive and nobody listening; StartCustom or AcquireEvents
        // starts it again through EnsureTick.
        if (_run == null && _eventUsers <= 0) StopTick();
    }

    // -------------------------------------------------------- custom long actions

    // Is the game free to start a new interaction right now? Pure read.
    internal static bool CanStart(Interactable target)
    {
        // Refuses while a custom run exists, while the game already has an active action, locked
        // interaction or dialog, or during a knockout.
        if (_run != null || target == null) return false;
        var ic = InteractionController.Instance;
        var p = Player.Instance;
        if (ic == null || p == null) return false;
        if (ic.activeInteractionAction || ic.lockedInInteraction != null || ic.dialogMode || p.playerKOInProgress) return false;
        if (target.controller == null) return false; // nothing to stand next to
        return true;
    }

    // Returns true only when the game actually took the interaction; false means
    // nothing started and nothing was charged.
    internal static bool StartCustom(ModAction a, ActionContext ctx)
    {
        // Order matters: _run and the Watch flags are set before the lock is taken, so the action
        // the game starts for it is treated as ours.
        var t = ctx.Native;
        var ic = InteractionController.Instance;
        if (ic == null || t == null) return false;
        if (!CanStart(t))
        {
            if (_run == null && t.controller == null) a.Mod.Log.Once("action-unspawned:" + a.Key,
                "Action '" + a.Id + "': the object is not spawned, so the long action cannot start.", LogLevel.Warning);
            return false;
        }
        var run = new Run
        {
            Action = a,
            Ctx = ctx,
            Target = t,
            TargetPtr = ((Il2CppObjectBase)t).Pointer,
            StartedAt = Ticks.Now
        };
        ctx.IsRunning = true;
        ctx.Progress = 0f;
        var illegal = false;
        // Illegal only when the action is flagged illegal and the spot counts as a crime; any
        // error leaves it legal.
        try { illegal = a.IsIllegal && ActionGame.IllegalHere(t); } catch { /* ignore */ }
        _run = run;
        _primed = true; _active = true; _ignored = true;
        var began = false;
        try
        {
            // Progress wording falls back to the menu label.
            var txt = a.TextKey + "-p";
            // The key written here is the one OnWorldGone compares with interactionActionName to
            // find this bar.
            ActionGame.PutText(txt, a.ResolveProgress(ctx));
            ic.SetLockedInInteractionMode(t, 0, true);
            var lk = ic.lockedInInteraction;
            // Begun only when the lock landed on this very target and the bar started.
            began = lk != null && ((Il2CppObjectBase)lk).Pointer == run.TargetPtr && ActionGame.StartBar(ic, txt, illegal);
        }
        catch (Exception ex) { ActionRuntime.Fail(ex, "start"); }
        // Also covers _run having been replaced or cleared during the calls above. Started is
        // still false, so End only resets the context and releases the lock, with no handler,
        // charge or event.
        if (!began || _run != run)
        {
            // nothing happened: no charge, no handler
            run.Silent = true;
            if (_run == run) { SafeCancel(ic); End(run, false); }
            return false;
        }
        run.Started = true;
        EnsureTick();
        // Raised only for a run the game accepted.
        if (StartedEvent.HasSubscribers) StartedEvent.Raise(CustomArgs(run, 0f));
        return true;
    }

    /// <summary>
    /// One frame of a custom long action. Its time (real seconds, or game hours for an in-game
    /// duration) runs while the game plays; the bar and the context follow the progress and
    /// OnProgress hears it. It completes at full progress and is cancelled when the game has
    /// dropped the interaction or moved the lock elsewhere.
    /// </summary>
    private static void Drive(InteractionController ic, Run run)
    {
        if (!run.Started || run.Done) return;
        var lk = ic.lockedInInteraction;
        // Ends as cancelled when the controller's action stops or its lock points at another
        // object.
        if (!ic.activeInteractionAction || lk == null || ((Il2CppObjectBase)lk).Pointer != run.TargetPtr) { End(run, false); return; }
        if (ActionGame.Playing())
        {
            run.RealSeconds += UnityEngine.Time.deltaTime;
            run.GameHours += GameHoursThisFrame();
        }
        var a = run.Action;
        var ctx = run.Ctx;
        // With LongSeconds 4, after 1 real second p = 0.25. Otherwise game minutes are divided by
        // LongMinutes, at least 1: with LongMinutes 30 and 0.25 hours passed, p = 15 / 30 = 0.5.
        double p = a.LongSeconds > 0 ? run.RealSeconds / a.LongSeconds : run.GameHours * 60.0 / Math.Max(1, a.LongMinutes);
        ctx.Progress = (float)Math.Min(1.0, p);
        ctx.Elapsed = Ticks.Now - run.StartedAt;
        float th = ic.interactionActionThreshold;
        // Scaled to the controller's threshold: a threshold of 2 at progress 0.5 writes 1. Without
        // a positive threshold the raw progress is written.
        ActionGame.WriteAmount(ic, th > 0f ? ctx.Progress * th : ctx.Progress);
        if (a.ProgressHandler != null) a.HandlerSite.Invoke(a.ProgressHandler, ctx);
        // The handler may have cancelled it (ActionContext.Cancel).
        if (_run != run || ctx.Progress < 1f) return;
        // Set before cancelling the game's action and calling End, so Drive returns at once for
        // this run from then on.
        run.Done = true;
        SafeCancel(ic);
        End(run, true);
    }

    // Game hours the update loop advanced this frame; 0 without a session.
    private static double GameHoursThisFrame()
    {
        try
        {
            var d = SessionData.Instance;
            return d != null ? d.gameTimePassedThisFrame : 0d;
        }
        catch { return 0d; }
    }

    // raw cancel (silent = no handler)
    internal static bool CancelCustom(bool silent)
    {
        // Returns false only when no run exists. ActionContext.Cancel passes silent false, so the
        // Cancelled handler still runs.
        var run = _run;
        if (run == null) return false;
        if (silent) run.Silent = true;
        var ic = IC();
        if (ic is not null) SafeCancel(ic);
        End(run, false);
        return true;
    }

    private static void SafeCancel(InteractionController ic)
    {
        // Only cancels an action the controller still shows as active.
        try { if (ic.activeInteractionAction) ic.CancelInteractionAction(); }
        catch (Exception ex) { ActionRuntime.Fail(ex, "cancel"); }
    }

    /// <summary>
    /// A second call for the same run does nothing. Context flags are set before any handler runs,
    /// so handlers see the final state.
    /// </summary>
    private static void End(Run run, bool completed)
    {
        if (_run != run) return;
        _run = null;
        var ctx = run.Ctx;
        ctx.IsRunning = false;
        ctx.Elapsed = Ticks.Now - run.StartedAt;
        if (completed)
        {
            ctx.IsCompleted = true;
            ctx.Progress = 1f;
        }
        else ctx.IsCancelled = true;
        // Release InteractionController.lockedInInteraction so the player can
        // interact again.
        if (GameState.WorldReady) ReleaseLock(run);
        // A run the game never accepted gets no handler, no charge and no event.
        if (!run.Started) return;
        var a = run.Action;
        if (!run.Silent)
        {
            if (completed)
            {
                // The cost is charged only when there is no Completed handler or its Invoke
                // returned true, and no handler called Fail.
                if ((a.CompletedHandler == null || a.HandlerSite.Invoke(a.CompletedHandler, ctx)) && !ctx.IsFailed)
                    ActionGame.Charge(a, ctx.Cost);
            }
            else
            {
                if (a.CancelledHandler != null) a.HandlerSite.Invoke(a.CancelledHandler, ctx);
            }
        }
        var e = completed ? CompletedEvent : CancelledEvent;
        // No events after the world is gone.
        if (GameState.WorldReady && e.HasSubscribers) e.Raise(CustomArgs(run, ctx.Progress));
    }

    private static void ReleaseLock(Run run)
    {
        try
        {
            var ic = InteractionController.Instance;
            if (ic == null) return;
            var lk = ic.lockedInInteraction;
            // The lock is released only while it still points at this run's target.
            if (lk != null && ((Il2CppObjectBase)lk).Pointer == run.TargetPtr)
                ic.SetLockedInInteractionMode(null, 0, true);
            else // the game already moved on; make sure no stale bar/state lingers
                ActionRuntime.Refresh();
        }
        catch (Exception ex) { ActionRuntime.Fail(ex, "release"); }
    }

    // --------------------------------------------- native / other-mod observation

    private static void Watch(InteractionController ic)
    {
        // Reports edges of activeInteractionAction between ticks. The first read after priming
        // only records a baseline.
        var now = ic.activeInteractionAction;
        if (!_primed)
        {
            _primed = true; _active = now; _ignored = now;
            return;
        }
        if (!_active)
        {
            if (!now) return;
            _active = true;
            var name = ic.interactionActionName ?? "";
            if (string.Equals(name, KoName, StringComparison.OrdinalIgnoreCase)) { _ignored = true; return; } // get-up, not a player action
            _ignored = false;
            _name = name;
            _kind = KindOf(name);
            _target = ic.lockedInInteraction;
            _threshold = ic.interactionActionThreshold;
            _startedAt = Ticks.Now;
            if (StartedEvent.HasSubscribers) StartedEvent.Raise(GameArgs(0f, 0d));
        }
        else
        {
            if (now) return;
            _active = false;
            if (_ignored) { _ignored = false; return; }
            var amount = ActionGame.ReadAmount(ic);
            // With threshold 3, amount 1.5 gives cancelled at progress 0.5; amount 2.99995 is
            // within the 0.0001 tolerance and counts as completed at progress 1. A threshold of 0
            // or less always counts as completed.
            var ok = _threshold <= 0f || amount >= _threshold - 0.0001f;
            var progress = _threshold > 0f ? Math.Max(0f, Math.Min(1f, amount / _threshold)) : 1f;
            var a = GameArgs(ok ? 1f : progress, Ticks.Now - _startedAt);
            _target = null;
            var e = ok ? CompletedEvent : CancelledEvent;
            if (e.HasSubscribers) e.Raise(a);
        }
    }

    /// <summary>
    /// Lowercases the controller's action name; an unlisted or null name maps to Other.
    /// </summary>
    internal static LongActionKind KindOf(string name) => (name ?? "").ToLowerInvariant() switch
    {
        "lockpicking" => LongActionKind.Lockpick,
        "sabotaging" => LongActionKind.Sabotage,
        "search" => LongActionKind.Search,
        "takeprint" => LongActionKind.TakePrint,
        "handcuff" => LongActionKind.Handcuff,
        "filling cup" => LongActionKind.Drink,
        "vomiting" => LongActionKind.Vomit,
        _ => LongActionKind.Other
    };

    private static LongActionArgs GameArgs(float progress, double seconds)
    {
        var a = new LongActionArgs { Player = PlayerRef.Local, Kind = _kind };
        a.Name = _name ?? "";
        a.Progress = progress;
        a.Seconds = seconds;
        Fill(a, _target);
        return a.Stamp(Origin.Local, PlayerRef.Local, true);
    }

    private static LongActionArgs CustomArgs(Run run, float progress)
    {
        var a = new LongActionArgs { Player = PlayerRef.Local, Kind = LongActionKind.Custom, Name = run.Action.Key, Action = run.Action, Progress = progress };
        // Zero for a run the game never accepted.
        a.Seconds = run.Started ? Ticks.Now - run.StartedAt : 0d;
        Fill(a, run.Target);
        return a.Stamp(Origin.Local, PlayerRef.Local, true);
    }

    private static void Fill(LongActionArgs a, Interactable t)
    {
        // A null target leaves Target, Door and Citizen inert.
        if (t == null) return;
        a.TargetNative = t;
        a.Target = InteractableRef.From(t);
        // Each lookup is separate, so one failing leaves the others filled.
        try { a.Door = DoorRef.From(ActionGame.DoorOf(t)); } catch { /* object gone */ }
        try { a.Citizen = CitizenRef.From(ActionGame.HumanOf(t)); } catch { /* object gone */ }
    }

    /// <summary>
    /// Busy while a custom run exists or the game shows an active action other than a get-up.
    /// </summary>
    internal static bool IsBusy
    {
        get
        {
            if (_run != null) return true;
            var ic = InteractionController.Instance;
            if (ic == null || !ic.activeInteractionAction) return false;
            return !string.Equals(ic.interactionActionName, KoName, StringComparison.OrdinalIgnoreCase);
        }
    }

    // Cancel whatever is playing (ours or anyone's).
    internal static bool CancelAny()
    {
        // A custom run goes through CancelCustom; otherwise the game's lock is released before its
        // action is cancelled. A get-up is never cancelled.
        if (_run != null) return CancelCustom(false);
        var ic = InteractionController.Instance;
        if (ic == null || !ic.activeInteractionAction) return false;
        var name = ic.interactionActionName;
        if (string.Equals(name, KoName, StringComparison.OrdinalIgnoreCase)) return false;
        if (ic.lockedInInteraction != null) ic.SetLockedInInteractionMode(null, 0, true);
        if (ic.activeInteractionAction) ic.CancelInteractionAction();
        return true;
    }

    // The game's world is gone. An in-flight custom run is cancelled
    // (the object we captured may already be destroyed); nothing is charged.
    internal static void OnWorldGone()
    {
        // _run is cleared without End, so nothing is charged, no lock is released and no event is
        // raised; only a started, non-silent run hears its Cancelled handler.
        var run = _run;
        _run = null;
        if (run != null)
        {
            run.Ctx.IsRunning = false;
            run.Ctx.IsCancelled = true;
            var a = run.Action;
            // Stop the game's bar if it still shows this action.
            try
            {
                var ic = InteractionController.Instance;
                if (ic is not null && ic != null && ic.activeInteractionAction &&
                    ic.interactionActionName == a.TextKey + "-p")
                    ic.CancelInteractionAction();
            }
            catch { /* the game is gone */ }
            if (run.Started && !run.Silent && a.CancelledHandler != null) a.HandlerSite.Invoke(a.CancelledHandler, run.Ctx);
        }
        // Watch's flags and the cached controller are cleared, so the next world starts from a
        // fresh baseline read.
        _ignored = _active = _primed = false;
        _target = null;
        _ic = null;
    }
}
