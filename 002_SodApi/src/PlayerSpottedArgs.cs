using UnityEngine;

namespace SodApi;

/// <summary>The arguments of <see cref="CitizenEvents.Spotted"/>: a citizen noticed the player.</summary>
public sealed class PlayerSpottedArgs : PlayerEventArgs {
	/// <summary>
	/// Only the library creates these, and every property has an internal setter, so handlers can
	/// read but not change them. IsAttack is false at escalation 1 and true from 2 upward.
	/// </summary>
	internal PlayerSpottedArgs() {
	}

	/// <summary>The citizen noticing. Use <see cref="SpotterNative"/> for the game object.</summary>
	public CitizenRef Spotter { get; internal set; }
	/// <summary>The game's own object for the citizen noticing, or null between levels.</summary>
	public Human? SpotterNative => Spotter.Native;
	/// <summary>The game's own score for how alarmed the citizen is by the player.</summary>
	public int Escalation { get; internal set; }
	/// <summary>True at an escalation of 2 or more.</summary>
	public bool IsAttack => Escalation >= 2;
	/// <summary>Whether what the player was seen doing is illegal.</summary>
	public bool IsIllegal { get; internal set; }
	/// <summary>Whether the player was trespassing.</summary>
	public bool IsTrespassing { get; internal set; }
	/// <summary>Where the player was noticed.</summary>
	public Vector3 Position { get; internal set; }
	/// <summary>The room the player was noticed in.</summary>
	public RoomRef Room { get; internal set; }
}
