using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace SodApi;

/// <summary>One order request as it crosses the wire.</summary>
internal sealed class OrderRequest {
	/// <summary>
	/// W names the kind of place. At(where, id) puts its ID in R, At(Vector3) sets WherePosition
	/// with X/Y/Z, and Person puts the person in T.
	/// </summary>
	internal const byte WhereNone = 0, WhereRoom = 1, WhereAddress = 2, WhereBuilding = 3, WherePosition = 4,
		WherePerson = 5, WhereHere = 6;
	public byte K { get; set; }               // CitizenOrderKind
	public int C { get; set; }                // citizen
	public byte W { get; set; }               // where
	public int R { get; set; }                // the ID of the place named by W
	public float X { get; set; }
	public float Y { get; set; }
	public float Z { get; set; }
	public int T { get; set; }                // person
	public long D { get; set; }
	public bool F { get; set; }
	public byte Pr { get; set; }              // CitizenOrderPriority
	public bool Rn { get; set; }              // run
	public long St { get; set; }              // stay for (in-game minutes)
	public long To { get; set; }              // timeout (in-game minutes)
	public float Di { get; set; }             // stopping distance
	public bool Tr { get; set; }              // allow trespass
	public bool Lk { get; set; }              // ignore locked doors

	internal CitizenOrderKind Kind => (CitizenOrderKind)K;
	internal Vector3 Point => new(X, Y, Z);

	/// <summary>
	/// Null options mean the defaults. Distance travels unclamped, and the receiving host applies
	/// the checks in Options().
	/// </summary>
	internal static OrderRequest Of(CitizenOrderKind kind, CitizenRef citizen, CitizenOrderOptions? o) {
		o ??= new CitizenOrderOptions();
		return new() {
			K = (byte)kind, C = citizen.Id, Pr = (byte)o.Priority, Rn = o.Run,
			St = o.StayFor.TotalMinutes, To = o.Timeout.TotalMinutes, Di = o.Distance,
			Tr = o.AllowTrespass, Lk = o.IgnoreLockedDoors
		};
	}
	/// <summary>Interprets the message through the same checks any local order gets.</summary>
	internal CitizenOrderOptions Options() {
		var o = new CitizenOrderOptions {
			Priority = Pr <= 2 ? (CitizenOrderPriority)Pr : CitizenOrderPriority.Normal,
			Run = Rn,
			StayFor = GameSpan.FromMinutes(Math.Max(0, St)),
			Timeout = GameSpan.FromMinutes(Math.Max(0, To)),
			Distance = Di, AllowTrespass = Tr, IgnoreLockedDoors = Lk
		};
		// Copy clamps Distance to 1..50 and turns NaN into 2.5; for example 0.2 becomes 1 and 80
		// becomes 50.
		return o.Copy();
	}
	/// <summary>
	/// Each builder returns the same instance so calls can be chained.
	/// </summary>
	internal OrderRequest At(byte where, int id) { W = where; R = id; return this; }
	internal OrderRequest At(Vector3 p) { W = WherePosition; X = p.x; Y = p.y; Z = p.z; return this; }
	internal OrderRequest Person(CitizenRef who) { T = who.Id; return this; }
}
