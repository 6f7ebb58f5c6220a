using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using SodApi.Net.Abstractions;
using UnityEngine;

namespace SodApi;

/// <summary>Co-op transport for Citizens: orders from clients run on the host, and their state,
/// lines, awareness and sightings are mirrored to the other players.</summary>
internal static class CitizenSync {
	internal const string Channel = "sodapi.citizens";

	/// <summary>
	/// Both ends must agree on these values, because the first field of every message selects its
	/// handling.
	/// </summary>
	private const byte OpRequest = 1, OpUpdate = 2, OpCancel = 3;
	private const byte OpSay = 4, OpBark = 5, OpAware = 6, OpSpotted = 7;

	/// <summary>A larger message is refused before it is parsed.</summary>
	private const int MaxPayload = 16 * 1024;
	/// <summary>Per-sender cap on lines and barks within one window, in seconds.</summary>
	private const int MaxSaysPerWindow = 20;
	private const double SayWindow = 10d;

	/// <summary>
	/// Zero, false and null fields are left out when writing, so each message carries only what its
	/// operation sets. Missing fields read back as their defaults.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new() {
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
	};
	/// <summary>
	/// Keyed by operation and sender, so each player has a separate budget for each operation.
	/// </summary>
	private static readonly Dictionary<(byte op, ushort from), (double start, int count)> _rate = new();

	/// <summary>Register the transport.</summary>
	internal static void Init() {
		KitChannels.On(Channel, OnMessage, Kit.Self);
	}

	/// <summary>Drops rate-limit state from a previous session.</summary>
	internal static void Reset() => _rate.Clear();

	// ----- wire -------------------------------------------------------------

	private static bool Send(Msg m, Target to, ushort player = 0) {
		try {
			return KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(m, Json), to, player, true);
		} catch (Exception ex) {
			Kit.Self?.Log.Once("citizens-send", "Citizens: a co-op message could not be sent: " + Guard.Unwrap(ex).Message,
				BepInEx.Logging.LogLevel.Warning);
			return false;
		}
	}

	internal static bool SendRequest(CitizenOrder o, OrderRequest q) => Send(new() { O = OpRequest, I = o.Id, Q = q }, Target.Host);

	internal static void SendCancel(CitizenOrder o) => Send(new() { O = OpCancel, I = o.Id }, Target.Host);

	/// <summary>Send one citizen's state, optionally with its destination included (the initial snapshot).</summary>
	internal static void SendUpdate(CitizenOrder o, bool withDestination) {
		if (o.RemotePlayer == 0)
			return;
		var p = o.Destination;
		// A destination exactly at the origin is sent as no position.
		var hasPosition = withDestination && (p.x != 0f || p.y != 0f || p.z != 0f); // keep updates small
		Send(new() {
			O = OpUpdate, I = o.RemoteId, S = (byte)o.State, E = (byte)o.EndReason,
			X = o.IsActive ? null : o.Detail, A = o.HasArrived, U = o.IsSuspended,
			P = hasPosition ? new[] { p.x, p.y, p.z } : null
		}, Target.Player, o.RemotePlayer);
	}

	/// <summary>Shares a citizen's line with the other players.</summary>
	/// <param name="except">The player who already showed it themselves (0 for none).</param>
	internal static void ShareSay(int citizen, LocalizedText text, bool shout, ushort except) {
		if (!Sod.Session.IsMultiplayer)
			return;
		var msg = new Msg { O = OpSay, C = citizen, T = TextWire.Pack(text), H = shout };
		if (!Sod.Session.IsHost) {
			// A client sends only to the host. The host shows the line and forwards it with the
			// sender as except.
			Send(msg, Target.Host); // the host sees every line; forwarding them back is what spreads them
		} else if (except == 0) {
			Send(msg, Target.Others);
		} else { // everyone but this machine and the player who already showed it
			foreach (var id in SessionState.PlayerIds)
				if (id != SessionState.LocalId && id != except)
					Send(msg, Target.Player, id);
		}
	}

	internal static bool SendBark(int citizen, int bark) => Send(new() { O = OpBark, C = citizen, B = bark }, Target.Host);

	internal static void SendAware(int[] list) => Send(new Msg { O = OpAware, L = list ?? Array.Empty<int>() }, Target.Others);

	/// <summary>Tells the other players that a citizen noticed a player.</summary>
	internal static void SendSpotted(PlayerSpottedArgs a) {
		var p = a.Position;
		Send(new Msg { O = OpSpotted, C = a.Spotter.Id, Pl = a.Player.Id, Es = a.Escalation, Il = a.IsIllegal,
			Tr = a.IsTrespassing, P = new[] { p.x, p.y, p.z }, Rm = a.Room.Id }, Target.Others);
	}

	/// <summary>One co-op message; which fields are set depends on the operation.</summary>
	internal sealed class Msg {
		public byte O { get; set; }
		public int I { get; set; }
		public OrderRequest? Q { get; set; }
		public byte S { get; set; }
		public byte E { get; set; }
		public string? X { get; set; }
		public bool A { get; set; }
		public bool U { get; set; }
		public float[]? P { get; set; }
		public int C { get; set; }
		public Dictionary<string, string>? T { get; set; }
		public bool H { get; set; }
		public int B { get; set; }
		public int[]? L { get; set; }
		public ushort Pl { get; set; }
		public int Es { get; set; }
		public bool Il { get; set; }
		public bool Tr { get; set; }
		public int Rm { get; set; }
	}

	/// <summary>Reads and dispatches one message from another player, on the main thread.</summary>
	private static void OnMessage(PlayerRef from, byte[] data) {
		// Size is checked before the main-thread hop and the parse, so an oversized payload is
		// never queued or read.
		if (data == null || data.Length == 0 || data.Length > MaxPayload)
			return;
		if (!MainThreadQueue.IsMain) {
			MainThreadQueue.Post(Kit.Self, () => OnMessage(from, data));
			return;
		}
		Msg m;
		try { m = JsonSerializer.Deserialize<Msg>(data, Json)!; } catch (Exception ex) {
			Kit.Self?.Log.Once("citizens-bad-msg", "Citizens: unreadable co-op message: " + Guard.Unwrap(ex).Message,
				BepInEx.Logging.LogLevel.Warning);
			return;
		}
		// Messages from this machine are ignored.
		if (m == null || from.IsLocal)
			return;
		switch (m.O) {
		case OpRequest:
			if (!Sod.Session.IsHost || m.Q == null) return; // commands are only ever for the host to run
			// A repeated request from a peer whose message was delayed cannot stack a second copy
			if (OrderEngine.FindRemote(from.Id, m.I) != null) return;
			// Requests allow up to 60 per window. A refusal goes back as a Cancelled update under
			// the sender's own ID, so its order ends there.
			var refusal = !Allowed(OpRequest, from, 60) ? "too many orders"
				: !float.IsFinite(m.Q.X) || !float.IsFinite(m.Q.Y) || !float.IsFinite(m.Q.Z) || !float.IsFinite(m.Q.Di) ? "bad position"
				: null;
			if (refusal != null) {
				Send(new Msg { O = OpUpdate, I = m.I, S = (byte)CitizenOrderState.Cancelled,
					E = (byte)CitizenOrderEnd.Bad, X = refusal }, Target.Player, from.Id);
				return;
			}
			OrderEngine.IssueRemote(from, m.I, m.Q);
			break;
		case OpCancel:
			if (!Sod.Session.IsHost) return;
			// A peer cancels only its own, by the ID it assigned: players start from the
			// same small numbers, so the sender is part of the key
			var own = OrderEngine.FindRemote(from.Id, m.I);
			if (own != null) OrderEngine.End(own, CitizenOrderEnd.Cancelled, "cancelled by " + from.Name, undo: true);
			break;
		case OpUpdate:
			if (!Sod.Session.IsClient || !from.IsHost) return; // a command from any other peer is not believed
			var mine = OrderEngine.FindForwarded(m.I); // a host message must never resolve a local citizen that shares the number
			if (mine == null) return;
			OrderEngine.ApplyUpdate(mine, (CitizenOrderState)m.S, (CitizenOrderEnd)m.E, m.X ?? "", m.A, m.U,
				m.P is { Length: 3 } ? new(m.P[0], m.P[1], m.P[2]) : null);
			break;
		case OpSay:
			OnSay(from, m);
			break;
		case OpBark:
			// Only a defined bark value reaches the game.
			if (!Sod.Session.IsHost || !GameState.WorldReady || !Enum.IsDefined(typeof(SpeechController.Bark), m.B)) return;
			if (!Allowed(OpBark, from, MaxSaysPerWindow)) return;
			var speaker = CitizenRef.FromRaw(m.C).Native;
			// A player's body and a dead citizen are never made to bark.
			if (speaker != null && !CitizenGame.IsPlayerBody(speaker) && !speaker.isDead) CitizenGame.Bark(speaker, m.B);
			break;
		case OpAware:
			if (!Sod.Session.IsClient || !from.IsHost) return;
			CitizenSenses.ApplyAware(m.L);
			break;
		case OpSpotted:
			if (!Sod.Session.IsClient || !from.IsHost || !GameState.WorldReady) return;
			CitizenSenses.RaiseRemoteSpotted(CitizenRef.FromRaw(m.C), new PlayerRef(m.Pl), m.Es, m.Il, m.Tr,
				m.P is { Length: 3 } ? new(m.P[0], m.P[1], m.P[2]) : Vector3.zero, new RoomRef(m.Rm));
			break;
		}
	}

	/// <summary>
	/// Fixed window per operation and sender, opened by the first message after the previous window
	/// expired. With max 20, twenty lines between t=0 and t=9 pass and a 21st at t=9.5 is refused.
	/// A line at t=10 opens a new window with count 1.
	/// </summary>
	private static bool Allowed(byte op, PlayerRef from, int max) {
		var now = Ticks.Now;
		var key = (op, from.Id);
		if (_rate.TryGetValue(key, out var r) && now - r.start < SayWindow) {
			if (r.count >= max)
				return false;
			_rate[key] = (r.start, r.count + 1);
		} else {
			_rate[key] = (now, 1);
		}
		return true;
	}

	private static void OnSay(PlayerRef from, Msg m) {
		if (!GameState.WorldReady || m.T == null)
			return;
		// The host rate-limits every sender, while a client accepts lines only from the host.
		if (Sod.Session.IsHost) {
			if (!Allowed(OpSay, from, MaxSaysPerWindow)) return;
		} else if (!from.IsHost) {
			return;
		}
		var text = TextWire.Unpack(m.T);
		var c = CitizenRef.FromRaw(m.C).Native;
		if (c != null && !CitizenGame.IsPlayerBody(c))
			try { CitizenGame.Say(c, text.Resolve(), m.H); } catch (Exception ex) {
				Kit.Self?.Log.Once("citizens-say-remote", "Citizens: a line from another player could not be shown: " + Guard.Unwrap(ex).Message,
					BepInEx.Logging.LogLevel.Warning);
			}
		if (Sod.Session.IsHost)
			ShareSay(m.C, text, m.H, from.Id); // that is what gets a line heard on every machine
	}
}
