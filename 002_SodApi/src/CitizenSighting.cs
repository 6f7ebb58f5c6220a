using UnityEngine;

namespace SodApi;

/// <summary>One point in where a citizen has been, as known to the game.</summary>
public readonly struct CitizenSighting {
	/// <summary>When the sighting was.</summary>
	public GameDate Time { get; }
	/// <summary>Where they were.</summary>
	public Vector3 Position => new(_px, _py, _pz);
	/// <summary>
	/// Position and Destination are kept as separate floats and a new Vector3 is built on each
	/// read.
	/// </summary>
	private readonly float _px, _py, _pz;
	/// <summary>Whether they were on the move.</summary>
	public bool IsMoving { get; }
	/// <summary>Where they were going.</summary>
	public Vector3 Destination => new(_dx, _dy, _dz);
	private readonly float _dx, _dy, _dz;
	/// <summary>Whether they were running, as far as the game recorded.</summary>
	public bool IsRunning { get; }
	/// <summary>Whether they were drunk, as far as the game recorded.</summary>
	public bool IsDrunk { get; }
	/// <summary>Whether they were on their phone, from the game's own record.</summary>
	public bool WasOnPhone { get; }
	/// <summary>Whether this was a noise somebody heard rather than somebody seen.</summary>
	public bool WasHeard { get; }

	/// <summary>
	/// Only the library creates sightings.
	/// </summary>
	internal CitizenSighting(GameDate time, Vector3 position, bool moving, Vector3 destination,
		bool running, bool drunk, bool phone, bool heard) {
		Time = time;
		_px = position.x; _py = position.y; _pz = position.z;
		IsMoving = moving;
		_dx = destination.x; _dy = destination.y; _dz = destination.z;
		IsRunning = running; IsDrunk = drunk; WasOnPhone = phone; WasHeard = heard;
	}

	/// <summary>
	/// Shows only the time, the position to one decimal and whether it was heard. Destination and
	/// the other flags are left out.
	/// </summary>
	public override string ToString()
		=> $"{Time.ToString("t")} at ({_px:0.#}, {_py:0.#}, {_pz:0.#})" + (WasHeard ? ", heard" : "");
}
