/*
 * Carries the computer, the citizen using it and the app or mod app involved in a computer event.
 * Only this assembly can create or fill it, because the constructor and setters are internal.
 */
namespace SodApi;

/// <summary>Describes something that happened on a game computer.</summary>
public sealed class ComputerEventArgs : SodEventArgs
{
    internal ComputerEventArgs() { }

    public ComputerInfo Computer { get; internal set; }
    public CitizenRef User { get; internal set; }
    public string? App { get; internal set; }
    public ModComputerApp? ModApp { get; internal set; }

    public override string ToString() => $"ComputerEventArgs({Computer}, user {User}, app {App})";
}
