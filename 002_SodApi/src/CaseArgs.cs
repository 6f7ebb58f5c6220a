/*
 * Event argument types for case and objective events. Their constructors are internal, so only
 * this assembly creates them, and the value properties are copied from the game object when the
 * event is raised.
 */
using Il2CppInterop.Runtime;

namespace SodApi;

public class CaseArgs : SodEventArgs
{
    internal CaseArgs() { }
    public Case Native { get; internal set; } = null!;
    public string Name { get; internal set; } = "";
    public int Id { get; internal set; }
    public Case.CaseType Type { get; internal set; }
    public Case.CaseStatus Status { get; internal set; }
    public bool IsMurderCase => Type == Case.CaseType.Murder;
}

public sealed class CaseStatusChangedArgs : CaseArgs
{
    internal CaseStatusChangedArgs() { }
    /// <summary>
    /// The case's status read before SetStatus ran. CaseEvents raises only when this differs from
    /// Status.
    /// </summary>
    public Case.CaseStatus Previous { get; internal set; }
}

public sealed class ObjectiveArgs : SodEventArgs
{
    internal ObjectiveArgs() { }
    public Objective Native { get; internal set; } = null!;
    public Case Case { get; internal set; } = null!;
    public string CaseName { get; internal set; } = "";
    public string Text { get; internal set; } = "";
    public string Key { get; internal set; } = "";
}
