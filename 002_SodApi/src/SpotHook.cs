using System;
using System.Reflection;
using HarmonyLib;

namespace SodApi;

/// <summary>
/// Reference-counted hook shared by two holders, the Spotted event and the host role. Each holder
/// adds at most one reference, and the hooks exist only while the count is above zero.
/// </summary>
internal static class SpotHook {
	private const string PrevKey = "sodapi.citizens.prevTarget";
	private static HookHandle? _before, _after;
	private static int _refs;                                // acquisitions from either source
	private static bool _hostHold, _eventHeld;               // host hold / event hold

	/// <summary>Engage the detection hook on behalf of <see cref="CitizenEvents.Spotted"/>.</summary>
	/// <exception cref="InvalidOperationException">The patch target could not be resolved.</exception>
	internal static void AcquireForEvent() {
		// A second subscription must not add another reference, or the count would never return to
		// zero.
		if (_eventHeld)
			return;
		Acquire();
		// Only the after-hook reports spots. Without it the reference is handed back before
		// throwing, and the event is not marked as held.
		if (_after is not { IsInstalled: true }) {
			Release();
			throw new InvalidOperationException("NewAIController.SetPersueTarget could not be hooked on this game build");
		}
		_eventHeld = true;
	}
	/// <summary>Drop the event's engagement when its last handler leaves.</summary>
	internal static void ReleaseForEvent() {
		if (!_eventHeld)
			return;
		_eventHeld = false;
		Release();
	}

	private static void Acquire() {
		// Only the first acquisition installs the hooks; later ones just count.
		if (++_refs > 1)
			return;
		var target = Sod.Reflect.Method(typeof(NewAIController), "SetPersueTarget", new[] { "newTarget" });
		_before = SharedHooks.Add(target, Kit.Self, "Citizens NewAIController.SetPersueTarget", Before, true);
		_after = SharedHooks.Add(target, Kit.Self, "Citizens NewAIController.SetPersueTarget", After, false);
		if (_before is not { IsInstalled: true } || _after is not { IsInstalled: true })
			Kit.Self?.Log.Once("citizens-spot-hook",
				$"Citizens: Players.Spotted is unavailable on this game build ({_after?.Outcome} {_after?.Detail}).",
				BepInEx.Logging.LogLevel.Warning);
	}
	private static void Release() {
		// An unmatched release leaves the count at zero instead of going negative.
		if (_refs <= 0)
			return;
		if (--_refs > 0)
			return;
		// Handles are cleared so a later check never mistakes a disposed hook for an installed
		// one.
		_before?.Dispose();
		_after?.Dispose();
		_after = null;
		_before = null;
	}
	/// <summary>Holds the hook while this machine is the session's host, and drops that hold otherwise.</summary>
	internal static void OnSessionChanged(SessionRole role) {
		var host = role == SessionRole.Host;
		// A role change that keeps host status changes nothing, so the host reference is taken
		// only once.
		if (host == _hostHold)
			return;
		_hostHold = host;
		if (host)
			Acquire();
		else
			Release();
	}

	/// <summary>Remembers the target before the game has a say.</summary>
	private static void Before(HookArgs a) {
		if (!a.IsMainThread || !GameState.WorldReady)
			return;
		var self = a.InstanceAs<NewAIController>();
		var previous = self != null ? self.persuitTarget : null;
		// The pointer is stored, or IntPtr.Zero for no target, so After can compare targets by
		// identity.
		a.Remember(PrevKey, previous != null ? previous.Pointer : IntPtr.Zero);
	}

	/// <summary>After the game aims at its target, says so if that target is a player.</summary>
	private static void After(HookArgs a) {
		if (!a.IsMainThread || !GameState.WorldReady || !a.RanOriginal || !CitizenGame.AiRunsHere)
			return; // citizen AI does not run on a client; a target set there means nothing
		var target = a.Get<Actor>("newTarget");
		// Only a change of target counts as a new sighting.
		if (target == null || target.Pointer == a.Recall<nint>(PrevKey))
			return; // no target, or the same one as before
		var human = target.TryCast<Human>();
		if (human == null) {
			return; // non-human targets are not a player
		}
		var player = PlayerOfBody(human);
		if (!player.IsValid)
			return;
		var controller = a.InstanceAs<NewAIController>();
		var spotter = controller != null ? controller.human : null;
		// A spotter that is a player's body is not a citizen and reports nothing.
		if (spotter == null || CitizenGame.IsPlayerBody(spotter))
			return;
		CitizenSenses.QueueSpot(spotter.humanID, player.Id);
	}

	/// <summary>Which connected player owns a body, including this machine's own.</summary>
	private static PlayerRef PlayerOfBody(Human h) {
		if (h.isPlayer)
			return PlayerRef.Local;
		// Other players' bodies carry humanID offset by 200000; for example 200003 gives player 3.
		// This applies only within 1..65535 and for a player in the session.
		var fromId = h.humanID - 200000;
		if (fromId is > 0 and <= ushort.MaxValue && SessionState.Role != SessionRole.None
			&& SessionState.Contains((ushort)fromId))
			return new PlayerRef((ushort)fromId);
		if (!Sod.Session.IsMultiplayer)
			return PlayerRef.None;
		return Sod.Session.PlayerOf(h);
	}
}
