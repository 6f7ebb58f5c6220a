using System;

namespace SodApi;

/// <summary>How to carry out an order handed to <see cref="Citizen"/>.</summary>
/// <remarks>
/// Every field is read the instant the order is given: changing the object afterwards does
/// not change an order already in progress.
/// </remarks>
public sealed class CitizenOrderOptions {
	/// <summary>How the order is weighed against the citizen's own goals and other orders.</summary>
	public CitizenOrderPriority Priority { get; set; } = CitizenOrderPriority.Normal;
	/// <summary>Whether the citizen runs rather than walks.</summary>
	public bool Run { get; set; }
	/// <summary>How long to stay once they arrive, in in-game time; zero leaves at once.</summary>
	public GameSpan StayFor { get; set; }
	/// <summary>Give up after this long in-game; zero means never.</summary>
	public GameSpan Timeout { get; set; }
	/// <summary>How close the citizen must get to the point for the order to be complete, in metres.</summary>
	/// <remarks>Between 1 and 50; leave at the default unless there is a reason. NaN means the default.</remarks>
	public float Distance { get; set; } = 2.5f;
	/// <summary>Whether a target in a private room may be entered.</summary>
	public bool AllowTrespass { get; set; } = true;
	/// <summary>Whether locked doors are ignored.</summary>
	public bool IgnoreLockedDoors { get; set; }

	/// <summary>A copy with its settings checked and within range. The caller's object is
	/// never kept, so nothing can change an order already in progress by editing it later.</summary>
	internal CitizenOrderOptions Copy() => new() {
		Priority = Priority, Run = Run,
		StayFor = StayFor.TotalMinutes > 0 ? StayFor : GameSpan.Zero,
		Timeout = Timeout.TotalMinutes > 0 ? Timeout : GameSpan.Zero,
		Distance = float.IsNaN(Distance) ? 2.5f : Math.Max(1f, Math.Min(Distance, 50f)),
		AllowTrespass = AllowTrespass, IgnoreLockedDoors = IgnoreLockedDoors
	};

	/// <summary>
	/// StayFor and Timeout are shown in in-game minutes and Distance to one decimal. Trespass and
	/// lock settings appear only when not at their defaults, e.g. "Normal, walk, stay 0 min,
	/// timeout 0 min, distance 2.5 m".
	/// </summary>
	public override string ToString() {
		var s = $"{Priority}, {(Run ? "run" : "walk")}, stay {StayFor.TotalMinutes} min, timeout {Timeout.TotalMinutes} min, distance {Distance:0.#} m";
		return s + (AllowTrespass ? "" : ", no trespassing") + (IgnoreLockedDoors ? ", ignores locks" : "");
	}
}
