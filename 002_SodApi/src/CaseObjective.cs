using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

/// <summary>
/// One objective a mod added to a case.
/// </summary>
public sealed class CaseObjective
{
	internal string? FallbackText;
	internal Objective? NativeValue;
    internal Case? CaseHint;
    internal double NativeTryAt;

    internal CaseObjective(string id, string modId, string key)
    {
        // Only the identity is set here; the engine fills state, goal, case and args afterwards.
        Id = id;
        ModId = modId;
        Key = key;
    }

	/// <summary>The objective's id.</summary>
	public string Id { get; }

	/// <summary>The defining mod's id.</summary>
	public string ModId { get; }

	/// <summary>The def key; Definition resolves the def again.</summary>
	public string Key { get; }

	/// <summary>The defining ObjectiveDef, or null.</summary>
	public ObjectiveDef? Definition => ObjectiveEngine.DefOf(ModId, Key);

	/// <summary>The name of the case this objective is on.</summary>
	public string CaseName { get; internal set; } = "";

	/// <summary>The case it's on, or null.</summary>
	public Case? Case => ObjectiveEngine.CaseOf(this);

	/// <summary>The game's Objective behind it, or null.</summary>
	public Objective? Native => NativeValue;

	/// <summary>The goal it was added at.</summary>
	public ObjectiveGoal Goal { get; internal set; }

	/// <summary>[arg1, arg2] the caller added it with, as strings.</summary>
	public IReadOnlyList<string> Args => ArgsValue;
	/// <summary>
	/// This starts empty rather than null, so Args can be enumerated before any args are assigned.
	/// </summary>
	internal string[] ArgsValue = Array.Empty<string>();

	/// <summary>Pending, Active, Completed or Cancelled.</summary>
	public ObjectiveState State { get; internal set; }

	/// <summary>True while State is Active.</summary>
	public bool IsActive => State == ObjectiveState.Active;

	/// <summary>completed or cancelled - either way it's done with.</summary>
	public bool IsEnded => State == ObjectiveState.Completed || State == ObjectiveState.Cancelled;

	/// <summary>Who completed it, or null.</summary>
	public PlayerRef CompletedBy { get; internal set; }

	internal double ClaimAt = -1;

    internal double EndReportAt = -1;

    internal float LastCheckHours = -1;

    /// <summary>The displayed text.</summary>
    public string Text => ObjectiveEngine.TextOf(this);

	/// <summary>
	/// Mark this objective completed. Returns false if it could not be ended.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool Complete() => ObjectiveEngine.End(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), this, true);

    /// <summary>
    /// Cancel this objective. Returns false if it could not be ended.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Cancel() => ObjectiveEngine.End(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), this, false);

    /// <summary>
    /// Used for logs; it shows id, state and case name together.
    /// </summary>
    public override string ToString() => $"{Id} ({State}) on {CaseName}";
}
