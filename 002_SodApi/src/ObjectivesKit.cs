using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SodApi;

/// <summary>
/// A mod's case objectives: definitions are declared once per mod by key (<see cref="ObjectiveDef"/>)
/// and objectives are added from them to cases.
/// </summary>
public sealed class ModObjectives : IDisposable
{
    private readonly ModContext _mod;

	/// <summary>
	/// Keys compare ordinally, so keys that differ only in case are separate definitions.
	/// </summary>
	private readonly Dictionary<string, ObjectiveDef> _defs = new Dictionary<string, ObjectiveDef>(StringComparer.Ordinal);

    internal ModObjectives(ModContext mod) => _mod = mod;

    /// <summary>
    /// "Define(key)": create (or return) the definition for <paramref name="key"/>.
    /// first call wins - re-calls return the existing def and never overwrite its settings.
    /// </summary>
    public ObjectiveDef Define(string key)
    {
        // Define cleans the key, but Get only trims it, so both must agree for Get to find what
        // Define stored.
        key = ObjectiveEngine.CleanKey(key);
        lock (_defs)
		{
		    if (_defs.TryGetValue(key, out var d)) return d;
            d = new ObjectiveDef(_mod, key);
            _defs[key] = d;
            // Registration happens inside the lock, so the engine is told about each key only once
            // even under concurrent Define calls.
            ObjectiveEngine.Register(d);
            return d;
        }
    }

    /// <summary>The definition for <paramref name="key"/> (yours only), or null.</summary>
    public ObjectiveDef? Get(string key)
	{
		if (string.IsNullOrWhiteSpace(key)) return null;
		lock (_defs)
		{
		    return _defs.TryGetValue(key.Trim(), out var d) ? d : null;
		}
	}

	/// <summary>Every definition this mod has registered (a snapshot).</summary>
	public IReadOnlyList<ObjectiveDef> All
    {
        get
        {
            // Callers get a copy, so iterating it can't clash with a concurrent Define.
            lock (_defs) return new List<ObjectiveDef>(_defs.Values);
        }
	}

	/// <summary>Every objective tracked anywhere that this mod added (any def, any case).</summary>
	public IReadOnlyList<CaseObjective> Instances => ObjectiveEngine.List(o => o.ModId == _mod.Id);

    public void Dispose()
    {
        ObjectiveDef[] all;
        lock (_defs)
        {
            all = new ObjectiveDef[_defs.Count];
            _defs.Values.CopyTo(all, 0);
            // The dictionary is emptied under the lock, but the engine is called outside it, so
            // the lock is not held during unregistration. A later Define for the same key builds a
            // new definition.
            _defs.Clear();
        }

        foreach (var d in all) ObjectiveEngine.Unregister(d);
    }
}

/// <summary>
/// One case-objective definition - build it with the fluent setters.
/// </summary>
public sealed class ObjectiveDef
{
	/// <summary>The defining mod.</summary>
	public ModContext Mod { get; }

	/// <summary>This mod's key as passed to Define.</summary>
	public string Key { get; }

	/// <summary>"modId/key".</summary>
	public string Id { get; }

	internal readonly SodEvent<CaseObjectiveArgs> AddedEvent;
	internal LocalizedText? TextValue;
    internal InterfaceControls.Icon IconValue;
    internal bool PointerValue;
    internal bool ManualValue;
    internal int RewardMoney, RewardLockpicks, RewardCredit;
    internal Func<CaseObjective, bool>? Check;
    /// <summary>
    /// Auto-complete checks run on the host unless CompleteWhen says otherwise.
    /// </summary>
    internal Run CheckOn = Run.Authority;
    internal readonly SodEvent<CaseObjectiveArgs> CompletedEvent;
    internal readonly SodEvent<CaseObjectiveArgs> CancelledEvent;

	internal ObjectiveDef(ModContext mod, string key)
    {
        Mod = mod;
        Key = key;
        // For mod "mymod" and key "find", Id is "mymod/find" and the events are named
        // "Objectives.mymod/find.Added" and so on.
        Id = mod.Id + "/" + key;
        AddedEvent = new SodEvent<CaseObjectiveArgs>("Objectives." + Id + ".Added");
        CompletedEvent = new SodEvent<CaseObjectiveArgs>("Objectives." + Id + ".Completed");
        CancelledEvent = new SodEvent<CaseObjectiveArgs>("Objectives." + Id + ".Cancelled");
    }

    /// <summary>Raised when an objective of this definition is added to a case.</summary>
    public SodEvent<CaseObjectiveArgs> Added
    {
        get => AddedEvent;
        // The setter discards the value; the event instance is fixed at construction.
        set { }
    }

    /// <summary>Raised when an objective of this definition is completed.</summary>
    public SodEvent<CaseObjectiveArgs> Completed
    {
        get => CompletedEvent;
        set { }
    }

    /// <summary>Raised when an objective of this definition is cancelled.</summary>
    public SodEvent<CaseObjectiveArgs> Cancelled
    {
        get => CancelledEvent;
        set { }
    }

	/// <summary>The text shown for this objective.</summary>
	public ObjectiveDef Text(LocalizedText text)
    {
        TextValue = text;
        return this;
    }

    /// <summary>The objective's icon.</summary>
    public ObjectiveDef Icon(InterfaceControls.Icon icon)
    {
        IconValue = icon;
        return this;
    }

    /// <summary>Whether the objective shows the game's pointer.</summary>
    public ObjectiveDef Pointer(bool show = true)
    {
        PointerValue = show;
        return this;
    }

	/// <summary>
	/// Your code ends the objective via Complete().
	/// </summary>
	public ObjectiveDef CompleteManually(bool manual = true)
    {
        ManualValue = manual;
        return this;
    }

    /// <summary>Rewards for completing (0 = none).</summary>
    public ObjectiveDef Reward(int money = 0, int lockpicks = 0, int socialCredit = 0)
    {
        RewardMoney = money;
        RewardLockpicks = lockpicks;
        RewardCredit = socialCredit;
        return this;
    }

	/// <summary>
	/// Auto-complete check: return true and the kit completes the objective for you. Runs on
	/// <paramref name="checkOn"/>, by default the host.
	/// </summary>
	public ObjectiveDef CompleteWhen(Func<CaseObjective, bool> check, Run checkOn = Run.Authority)
    {
        Check = check;
        CheckOn = checkOn;
        return this;
    }

	/// <summary>
	/// Listen for THIS objective definition being added to a case. The handler belongs to the calling
	/// mod.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public ObjectiveDef OnAdded(global::System.Action<CaseObjectiveArgs> handler, Run run = Run.Everywhere)
    {
        // NoInlining keeps this frame intact, so GetCallingAssembly names the mod calling OnAdded.
        // That mod owns the handler.
        AddedEvent.Subscribe(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), handler, run);
        return this;
    }

	/// <summary>
	/// Listen for THIS objective definition being completed.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public ObjectiveDef OnCompleted(global::System.Action<CaseObjectiveArgs> handler, Run run = Run.Everywhere)
    {
        CompletedEvent.Subscribe(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), handler, run);
        return this;
    }

    /// <summary>Listen for THIS objective definition being cancelled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ObjectiveDef OnCancelled(
		global::System.Action<CaseObjectiveArgs> handler,
		Run run = Run.Everywhere
	)
    {
        CancelledEvent.Subscribe(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), handler, run);
        return this;
    }

	/// <summary>
	/// Add this objective to <paramref name="case" /> at the given goal.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public CaseObjective AddTo(Case @case, ObjectiveGoal goal, params string[] args)
    {
        // The calling mod is passed in; the final false allows repeat adds of this definition to
        // the same case, unlike AddOnceTo.
        return ObjectiveEngine.Add(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), this, @case, goal, args, false);
    }

    /// <summary>
    /// Like AddTo, but adds this definition to the case only once.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public CaseObjective AddOnceTo(Case @case, ObjectiveGoal goal, params string[] args)
    {
        return ObjectiveEngine.Add(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), this, @case, goal, args, true);
    }

    /// <summary>Every objective of this def on a live case (across cases).</summary>
    public IReadOnlyList<CaseObjective> Instances =>
        ObjectiveEngine.List(o => o.ModId == Mod.Id && o.Key == Key);

    public override string ToString() => Id;
}
