using System;
using System.Collections.Generic;

namespace SodApi;

// An action added to the object context menu. One live definition per (mod, id);
// declaring again returns the existing one and updates its label.
//
// A condition that throws is contained and counted by the mod's guard site, after
// which the action simply stays hidden.
public sealed class ModAction : IDisposable
{
    /// <summary>
    /// Guards the two lists. Readers iterate the snapshot arrays without locking, and writers
    /// replace each array whole.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<Func<ActionTarget, bool>> _when = new();
    private readonly List<(Func<ActionTarget, bool> cond, LocalizedText reason)> _require = new();
    private Func<ActionTarget, bool>[] _whenSnap = Array.Empty<Func<ActionTarget, bool>>();
    private (Func<ActionTarget, bool> cond, LocalizedText reason)[] _requireSnap = Array.Empty<(Func<ActionTarget, bool>, LocalizedText)>();

    internal bool OwnOnly;
    internal ActionKey KeyChoice;
    internal int Rank;
    internal bool IsIllegal;
    internal double LongSeconds;       // > 0 makes it a long action
    internal long LongMinutes;         // or an in-game duration; exactly one is set
    internal LocalizedText ProgressText;
    internal Action<ActionContext> ExecuteHandler;
    internal Action<ActionContext> ProgressHandler;
    internal Action<ActionContext> CompletedHandler;
    internal Action<ActionContext> CancelledHandler;
    internal InteractablePreset.InteractionAction GameAction;
    internal AIActionPreset GamePreset;                          // AI actions
    internal readonly int Order;       // stable per-process declaration order

    internal ActionTargets Kinds = ActionTargets.Any;

    internal ModAction(ModContext mod, string id, LocalizedText label, int order)
    {
        Mod = mod;
        Id = id;
        // Mod "m" with id "x" gives key "m/x".
        Key = mod.Id + "/" + id;
        Order = order;
        TextKey = ActionGame.TextKey(Key);
        // A null label falls back to the id as text.
        _label = label ?? new LocalizedText(id);
    }

    public string Id { get; }
    public string Key { get; }
    public ModContext Mod { get; }
    public bool IsRemoved { get; private set; }

    // False when the menu hook is not available — the action is installed, the game
    // will simply never show it.
    public bool IsAvailable => ActionHooks.Available;
    public string UnavailableReason => ActionHooks.Reason;

    public bool IsLong => LongSeconds > 0 || LongMinutes > 0;
    public bool IsRunning => ReferenceEquals(LongActions.RunningAction, this);

    internal string TextKey { get; }

    // ------------------------------------------------------------ declaration

    private LocalizedText _label;
    private Func<ActionTarget, LocalizedText> _labelFor;
    private int _cost;
    private Func<ActionTarget, int> _costFor;
    // Per-mod so one mod's broken callback is counted against it.
    private GuardSite _handlerSite, _conditionSite, _progressSite;
    // Read without the lock; writers swap in a new set.
    private HashSet<string> _presets;

    /// <summary>
    /// Text(null) keeps the current label but still drops any per-object label.
    /// </summary>
    public ModAction Text(LocalizedText label) { _label = label ?? _label; _labelFor = null; return this; }
    public ModAction Text(Func<ActionTarget, LocalizedText> perObject) { _labelFor = perObject; return this; }

    // Restrict to objects built from these presets (the preset's asset name or its
    // preset name). Additive and case-insensitive.
    public ModAction On(params string[] presetNames)
    {
        if (presetNames == null || presetNames.Length == 0) return this;
        lock (_lock)
        {
            // Copy-on-write, so a reader holding the old set is unaffected.
            var set = _presets != null
                ? new HashSet<string>(_presets, StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in presetNames)
                if (!string.IsNullOrWhiteSpace(n)) set.Add(n.Trim());
            // An empty result leaves no preset filter, which matches any object.
            _presets = set.Count > 0 ? set : null;
        }
        return this;
    }

    public ModAction Targets(ActionTargets kinds) { Kinds = kinds; return this; }
    public ModAction InOwnApartment(bool only = true) { OwnOnly = only; return this; }

    public ModAction When(Func<ActionTarget, bool> condition)
    {
        if (condition == null) return this;
        lock (_lock) { _when.Add(condition); _whenSnap = _when.ToArray(); }
        return this;
    }

    // A precondition the player is actually told about: shown and disabled while
    // unmet, instead of silently absent. Cost is checked separately.
    public ModAction Require(Func<ActionTarget, bool> requirement, LocalizedText reason)
    {
        if (requirement == null) return this;
        lock (_lock) { _require.Add((requirement, reason)); _requireSnap = _require.ToArray(); }
        return this;
    }

    public ModAction UseKey(ActionKey key) { KeyChoice = key; return this; }
    public ModAction Priority(int priority) { Rank = priority; return this; }
    /// <summary>
    /// Negative prices clamp to 0.
    /// </summary>
    public ModAction Cost(int crows) { _cost = Math.Max(0, crows); _costFor = null; return this; }
    public ModAction Cost(Func<ActionTarget, int> price) { _costFor = price; return this; }
    public ModAction Illegal(bool illegal = true) { IsIllegal = illegal; return this; }

    // Seconds the action runs, at most an hour; charging happens on completion.
    public ModAction Long(double seconds, LocalizedText progressText = null)
    {
        // NaN or a non-positive value gives 0, a short action. The value is capped at an hour, so
        // 5000 becomes 3600. Minutes are cleared so only one duration is set.
        LongSeconds = double.IsNaN(seconds) || seconds <= 0 ? 0 : Math.Min(seconds, 3600);
        LongMinutes = 0;
        ProgressText = progressText;
        return this;
    }

    // In-game duration instead of seconds.
    public ModAction Long(GameSpan duration, LocalizedText progressText = null)
    {
        // Negative durations become 0.
        LongMinutes = Math.Max(0, duration.TotalMinutes);
        LongSeconds = 0;
        ProgressText = progressText;
        return this;
    }

    public ModAction OnExecute(Action<ActionContext> handler) { ExecuteHandler = handler; return this; }
    public ModAction OnProgress(Action<ActionContext> handler) { ProgressHandler = handler; return this; }
    public ModAction OnCompleted(Action<ActionContext> handler) { CompletedHandler = handler; return this; }
    public ModAction OnCancelled(Action<ActionContext> handler) { CancelledHandler = handler; return this; }

    // ---------------------------------------------------------------- runtime

    public bool AppliesTo(Interactable target)
    {
        // Off the main thread or without a world, no condition runs and the answer is false.
        if (target == null || IsRemoved || !MainThreadQueue.IsMain || !GameState.WorldReady) return false;
        try { return Applies(new ActionTarget(target, this)); }
        catch (Exception ex) { return WorldGuard.Fail(ex, false, "ModAction.AppliesTo"); }
    }

    // Run the action on a target outside the normal menu flow.
    public bool Perform(Interactable target)
    {
        if (target == null || IsRemoved || !Mod.IsActive || !MainThreadQueue.IsMain || !GameState.WorldReady) return false;
        try { return ActionRuntime.Perform(this, target); }
        catch (Exception ex) { return WorldGuard.Fail(ex, false, "ModAction.Perform"); }
    }

    // Cancel the action currently running, if it is this one.
    public bool Cancel() => MainThreadQueue.IsMain && IsRunning && LongActions.CancelCustom(false);

    public void Remove()
    {
        // Removing twice does nothing.
        if (IsRemoved) return;
        IsRemoved = true;
        ActionRegistry.Remove(this);
    }

    public void Dispose() => Remove();
    public override string ToString() => "ModAction(" + Key + ")";

    /// <summary>
    /// Guard sites are created lazily, once per action, and are charged to the owning mod.
    /// </summary>
    internal GuardSite HandlerSite => _handlerSite ??= Mod.Site("Action " + Id);
    internal GuardSite ConditionSite => _conditionSite ??= Mod.Site("Action condition " + Id);
    internal GuardSite ProgressSite => _progressSite ??= Mod.Site("Action progress " + Id);

    internal bool Applies(ActionTarget t)
    {
        if (IsRemoved || !Mod.IsActive) return false;
        // The target's kind must share at least one flag bit with Kinds.
        if (Kinds != ActionTargets.Any && (Kinds & t.Kind) == 0) return false;
        if (_presets is { } names && !PresetMatches(t.Native, names)) return false;
        if (OwnOnly && !t.IsInOwnApartment) return false;
        var conds = _whenSnap;
        for (var i = 0; i < conds.Length; i++)
        {
            var c = conds[i];
            // Conditions run in declaration order and stop at the first false one. A throwing
            // condition counts as false.
            if (!ConditionSite.TryInvoke(() => c(t), out var ok) || !ok) return false;
        }
        return true;
    }

    internal LocalizedText BlockReason(ActionTarget t, int cost)
    {
        var reqs = _requireSnap;
        for (var i = 0; i < reqs.Length; i++)
        {
            var r = reqs[i];
            // The first unmet requirement's reason is returned, or NotNowText when it has none.
            // Requirements are checked before money.
            if (!ConditionSite.TryInvoke(() => r.cond(t), out var ok) || !ok) return r.reason ?? ActionGame.NotNowText;
        }
        if (cost > 0 && ActionGame.Money() < cost) return ActionGame.NoMoneyText;
        return null;
    }

    internal string ResolveLabel(ActionTarget t)
    {
        var basic = _label;
        var perObject = _labelFor;
        // A null or throwing per-object label falls back to the static label, and then to the id.
        if (perObject != null && ConditionSite.TryInvoke(() => perObject(t), out var owned) && owned != null)
            basic = owned;
        try { return basic?.Resolve() ?? Id; } catch { return Id; }
    }

    internal int ResolveCost(ActionTarget t)
    {
        var fn = _costFor;
        if (fn == null) return _cost;
        // A throwing price function falls back to the fixed cost; a negative result becomes 0.
        return ConditionSite.TryInvoke(() => fn(t), out var c) ? Math.Max(0, c) : _cost;
    }

    internal string ResolveProgress(ActionTarget t)
    {
        // Progress wording falls back to the resolved label.
        if (ProgressText == null) return ResolveLabel(t);
        try { return ProgressText.Resolve() ?? ResolveLabel(t); } catch { return ResolveLabel(t); }
    }

    internal void MarkRemoved() => IsRemoved = true;

    private static bool PresetMatches(Interactable i, HashSet<string> names)
    {
        var pre = i?.preset;
        if (pre == null) return false;
        // Matches either the asset name or the preset name.
        if (pre.name != null && names.Contains(pre.name)) return true;
        return pre.presetName != null && names.Contains(pre.presetName);
    }
}
