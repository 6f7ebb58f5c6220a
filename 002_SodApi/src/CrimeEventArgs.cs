namespace SodApi;

/// <summary>What a crime's callbacks are told: the run, its state and end, and the player.</summary>
public sealed class CrimeEventArgs : SodEventArgs
{
	/// <summary>
	/// Internal, like the setters, so only this library fills in the arguments.
	/// </summary>
	internal CrimeEventArgs() { }

	public CrimeRun Run { get; internal set; }
	/// <summary>The crime of the run.</summary>
	public ModCrime Crime => Run?.Crime;
	public CrimeState State { get; internal set; }
	public CrimeEnd End { get; internal set; }
	public PlayerRef Player { get; internal set; }
}
