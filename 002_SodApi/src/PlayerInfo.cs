using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

namespace SodApi;

// A connected player. Construction is free; every live read checks connectivity at read time, so a
// handle obtained earlier answers the true state. Native, Position, Room and the rest resolve
// through the player's character.
public readonly struct PlayerInfo : IEquatable<PlayerInfo>
{
    /// <summary>
    /// Only the ref is stored and nothing is checked, so an invalid ref still builds a PlayerInfo
    /// whose calls fail soft.
    /// </summary>
    public PlayerInfo(PlayerRef player) { Ref = player; }

    static T FailDefault<T>(Exception ex, T fallback, [CallerMemberName] string member = "") =>
        WorldGuard.Fail(ex, fallback, "PlayerInfo." + member);

    // ---- Control ---------------------------------------------------------
    //
    // The co-op mod owns the pawn, so the facade calls below route through it. Without the co-op
    // mod they return false and each read returns its own default. Teleport, Freeze, GiveMoney,
    // GiveItem and Announce are host commands carried out on the player's machine.

    // Show or hide the floating name tag over the pawn.
    public bool SetNameTagVisible(bool visible) =>
        PlayerControl.Call(Ref.Id, (p, id) => p.SetNameTagVisible(id, visible));

    // The floating name tag over the pawn. A null colour clears the colour.
    public bool SetNameTag(string text, Color? color = null) =>
        PlayerControl.Call(Ref.Id, (p, id) => p.SetNameTagText(id, text, PlayerControl.Rgba(color)));

    /// <summary>
    /// Like the other facade calls, this returns false when the co-op mod is absent or its call
    /// throws.
    /// </summary>
    public bool SetMapMarkerVisible(bool visible) =>
        PlayerControl.Call(Ref.Id, (p, id) => p.SetMapMarkerVisible(id, visible));

    /// <summary>
    /// A null colour is sent as 0, meaning clear. Any real colour is sent as a nonzero value.
    /// </summary>
    public bool SetMapMarkerColor(Color? color) =>
        PlayerControl.Call(Ref.Id, (p, id) => p.SetMapMarkerColor(id, PlayerControl.Rgba(color)));

    // Make the pawn visible / invisible.
    public bool SetVisible(bool visible) =>
        PlayerControl.Call(Ref.Id, (p, id) => p.SetAvatarVisible(id, visible));

    // Round-trip time in milliseconds as the network provider measures it; 0 for the local player.
    // -1 when it cannot be read.
    public int Ping => Ref.IsLocal ? 0 : PlayerControl.Get(Ref.Id, (p, id) => p.GetPing(id), -1);

    // Which board group the player's actions count toward. 0 is the default.
    public int BoardGroup =>
        PlayerControl.Get(Ref.Id, (p, id) => p.GetBoardGroup(id), 0);

    // Teleport the player. Host only; true when sent.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Teleport(Vector3 position, Quaternion? rotation = null) =>
        PlayerControl.Command(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), Ref,
            new PlayerControl.Cmd
            {
                Op = "tp",
                P = BuildRecord.A(position),
                R = rotation.HasValue ? BuildRecord.A(rotation.Value.eulerAngles) : null,
            });

    // Freeze or thaw movement for the player. Host only.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Freeze(bool frozen) =>
        PlayerControl.Command(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), Ref,
            new PlayerControl.Cmd { Op = "freeze", B = frozen });

    // Give the player crows. Host only.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GiveMoney(int crows, bool showMessage = true) =>
        PlayerControl.Command(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), Ref,
            new PlayerControl.Cmd { Op = "money", N = crows, B = showMessage });

    // Put an item in the recipient's hands: the game's own pickup path on that machine.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GiveItem(string preset) =>
        PlayerControl.Command(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), Ref,
            new PlayerControl.Cmd { Op = "item", S = preset });

    // A message that appears for that one player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Announce(string text, float seconds = 3f) =>
        PlayerControl.Command(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), Ref,
            new PlayerControl.Cmd { Op = "say", S = text, F = seconds });

    // Remove the player from the session. Host only; the local player cannot be kicked.
    public bool Kick(string reason) =>
        Sod.Session.IsHost && !Ref.IsLocal
        && PlayerControl.Call(Ref.Id, (p, id) => p.Kick(id, reason ?? ""));

    // Move the player into another board group. Host only; negative groups become 0.
    public bool SetBoardGroup(int group) =>
        Sod.Session.IsHost
        && PlayerControl.Call(Ref.Id, (p, id) => p.SetBoardGroup(id, Math.Max(0, group)));

    // ---- Identity -------------------------------------------------------

    public PlayerRef Ref { get; }
    public bool IsValid => Ref.IsValid;
    public bool IsLocal => Ref.IsLocal;
    public bool IsHost => Ref.IsHost;
    /// <summary>
    /// These forward to the ref, so they are exactly as live as PlayerRef's own answers.
    /// </summary>
    public string Name => Ref.Name;

    // ---- Guarded reads --------------------------------------------------

    // The Human this player's pawn is right now, or null off the main thread or before the world
    // is ready.
    public Human Native
    {
        get
        {
            // Any exception, even from the ref, gives null here and is not reported.
            try { return MainThreadQueue.IsMain && GameState.WorldReady ? Ref.Native : null; }
            catch { return null; }
        }
    }

    // True when this player's pawn is loaded.
    public bool IsLoaded
    {
        // This is re-evaluated on every read, so it can change between two calls.
        get => Native != null;
    }

    // The citizen this player is represented by (their local Human when loaded).
    public CitizenRef Citizen => CitizenRef.Of(Ref);

    // Their position in the world; Vector3.zero when they are not loaded.
    public Vector3 Position
    {
        // PlayersImpl receives the possibly null Native and supplies the unloaded default.
        get { try { return PlayersImpl.Position(Native); } catch (Exception ex) { return FailDefault(ex, Vector3.zero); } }
    }

    // The room they are in now (invalid handle when unavailable).
    public RoomRef Room
    {
        get { try { return PlayersImpl.Room(Native); } catch (Exception ex) { return FailDefault(ex, default(RoomRef)); } }
    }

    // The address they are at now (invalid handle when unavailable).
    public AddressRef Address
    {
        get { try { return PlayersImpl.Address(Native); } catch (Exception ex) { return FailDefault(ex, default(AddressRef)); } }
    }

    // The building they are in now (invalid handle when unavailable).
    public BuildingRef Building
    {
        get { try { return PlayersImpl.Building(Native); } catch (Exception ex) { return FailDefault(ex, default(BuildingRef)); } }
    }

    // Distance in world units to a point; +inf when they are not loaded.
    public float DistanceTo(Vector3 position)
    {
        // This check is needed because Position alone would return zero for an unloaded player,
        // which would measure distance from the origin.
        if (!IsLoaded) return float.PositiveInfinity;
        // Position resolves Native again, so it can read zero if the pawn unloads between these
        // two reads.
        var p = Position;
        var dx = p.x - position.x;
        var dy = p.y - position.y;
        var dz = p.z - position.z;
        // For example, a player at (3, 4, 0) is 5 units from the origin.
        return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    // ---- Identity equality ----------------------------------------------
    // Two PlayerInfo are equal when their refs are equal.

    public bool Equals(PlayerInfo other) => Ref == other.Ref;
    /// <summary>
    /// Equality and hashing go by the ref only, so two PlayerInfo built at different times for the
    /// same player are equal.
    /// </summary>
    public override bool Equals(object obj) => obj is PlayerInfo p && p.Ref == Ref;
    public override int GetHashCode() => Ref.GetHashCode();
    public static bool operator ==(PlayerInfo a, PlayerInfo b) => a.Ref == b.Ref;
    public static bool operator !=(PlayerInfo a, PlayerInfo b) => a.Ref != b.Ref;

    /// <summary>
    /// This lets a PlayerInfo be passed wherever a PlayerRef is expected.
    /// </summary>
    public static implicit operator PlayerRef(PlayerInfo info) => info.Ref;

    public override string ToString() => Ref.ToString();
}
