namespace SodApi;

public enum ObjectiveState
{
    /// <summary>Not yet reported one way or the other.</summary>
    Current,
    /// <summary>Handed over, now being shown by the game's own tracker.</summary>
    Active,
    Completed,
    Cancelled,
    Failed,
    Pending = Current,
}

public sealed class CaseObjectiveArgs : SodEventArgs
{
    /// <summary>
    /// Only this library creates these arguments.
    /// </summary>
    internal CaseObjectiveArgs() { }
    public CaseObjective? Objective { get; internal set; }
    public ObjectiveState State { get; internal set; }
    public ObjectiveState Previous { get; internal set; }

    /// <summary>The objective's own recorded marks; see <see cref="CaseObjective"/>.</summary>
    public PlayerRef CompletedBy => Objective?.CompletedBy ?? PlayerRef.None;
    public Case? Case => Objective?.Case;
    /// <summary>
    /// Empty, not null, when no objective is attached. Case is null then too.
    /// </summary>
    public string Text => Objective != null ? Objective.Text : "";
}
