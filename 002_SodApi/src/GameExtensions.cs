using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SodApi;

/// <summary>
/// Every guarded getter here returns an empty or default value when the receiver is null or the
/// read throws. The failure goes to WorldGuard.Fail, tagged "GameExtensions." plus the caller's
/// member name, so the log names the getter that failed.
/// </summary>
public static class GameExtensions
{
    // Gameplay extensions over the game's own types: handles, helpers and read-only queries.
    // Every call is guarded with a fallback and reports its failure, never a silent catch.

    static T FailDefault<T>(Exception ex, T fallback, [CallerMemberName] string member = "") =>
        WorldGuard.Fail(ex, fallback, "GameExtensions." + member);

    // ---- Human -----------------------------------------------------------------------------

    public static CitizenRef Ref(this Human human) => CitizenRef.From(human);

    // True when this citizen is any connected player, including the host.
    public static bool IsAnyPlayer(this Human human) => Sod.Session.IsPlayer(human);

    // The player handle for this citizen, or the invalid ref when they are not a player. Feed it
    // straight into Sod.Players.Name(player).
    public static PlayerRef AsPlayer(this Human human) => Sod.Session.PlayerOf(human);

    public static string DisplayName(this Human human)
    {
        // A null name from the game is turned into "", so callers never receive null.
        try { return human != null ? human.GetCitizenName() ?? "" : ""; }
        catch (Exception ex) { return FailDefault(ex, ""); }
    }

    public static AddressRef Home(this Human human)
    {
        // A null citizen gives the invalid AddressRef rather than an exception.
        try { return human != null ? AddressRef.From(human.home) : default; }
        catch (Exception ex) { return FailDefault(ex, default(AddressRef)); }
    }

    public static AddressRef Workplace(this Human human)
    {
        // No null check is needed here because ExtImpl.Workplace handles a null citizen and a
        // missing job itself.
        try { return ExtImpl.Workplace(human); } catch (Exception ex) { return FailDefault(ex, default(AddressRef)); }
    }

    public static CompanyRef Employer(this Human human)
    {
        // A citizen without a job gives the invalid CompanyRef.
        try { return ExtImpl.Employer(human); } catch (Exception ex) { return FailDefault(ex, default(CompanyRef)); }
    }

    public static RoomRef CurrentRoom(this Human human)
    {
        try { return human != null ? RoomRef.From(human.currentRoom) : default; }
        catch (Exception ex) { return FailDefault(ex, default(RoomRef)); }
    }

    public static AddressRef CurrentAddress(this Human human)
    {
        // This reads the citizen's game location, not the room; CurrentRoom reads the room.
        try { return human != null ? AddressRef.From(human.currentGameLocation) : default; }
        catch (Exception ex) { return FailDefault(ex, default(AddressRef)); }
    }

    public static BuildingRef CurrentBuilding(this Human human)
    {
        try { return human != null ? BuildingRef.From(human.currentBuilding) : default; }
        catch (Exception ex) { return FailDefault(ex, default(BuildingRef)); }
    }

    public static Vector3 Position(this Human human)
    {
        // Vector3.zero stands for both a null citizen and a failed read, so it cannot be told
        // apart from a citizen standing at the origin.
        try { return human != null ? human.transform.position : Vector3.zero; }
        catch (Exception ex) { return FailDefault(ex, Vector3.zero); }
    }

    public static bool IsAlive(this Human human)
    {
        // A null citizen, a dead one and a failed read all report false.
        try { return human != null && !human.isDead; }
        catch (Exception ex) { return FailDefault(ex, false); }
    }

    // ---- NewRoom / NewAddress / NewGameLocation --------------------------------------------

    public static RoomRef Ref(this NewRoom room) => RoomRef.From(room);

    public static string DisplayName(this NewRoom room)
    {
        try { return Lookup.RoomName(room); } catch (Exception ex) { return FailDefault(ex, ""); }
    }

    public static AddressRef Ref(this NewAddress address) => AddressRef.From(address);

    // NewAddress derives from NewGameLocation, so these are the route back to the concrete kind.
    public static AddressRef AsAddress(this NewGameLocation location) => AddressRef.From(location);
    public static StreetRef AsStreet(this NewGameLocation location) => StreetRef.From(location);

    // The gameplay name of the location.
    public static string DisplayName(this NewGameLocation location)
    {
        try { return Lookup.LocationName(location); } catch (Exception ex) { return FailDefault(ex, ""); }
    }

    // ---- Streets / buildings / districts / companies ----------------------------------------

    public static StreetRef Ref(this StreetController street) => StreetRef.From(street);
    /// <summary>
    /// These Ref overloads are not wrapped in try; whatever they do with null is up to each From.
    /// </summary>
    public static BuildingRef Ref(this NewBuilding building) => BuildingRef.From(building);
    public static FloorRef Ref(this NewFloor floor) => FloorRef.From(floor);
    public static DistrictRef Ref(this DistrictController district) => DistrictRef.From(district);
    public static CompanyRef Ref(this Company company) => CompanyRef.From(company);
    public static DoorRef Ref(this NewDoor door) => DoorRef.From(door);

    // ---- Interactable ----------------------------------------------------------------------

    public static InteractableRef Ref(this Interactable interactable) => InteractableRef.From(interactable);

    // Name of this object's preset ("" when unknown).
    public static string PresetName(this Interactable interactable)
    {
        try { return Lookup.PresetNameOf(interactable); }
        catch (Exception ex) { return FailDefault(ex, ""); }
    }

    // True when this object is an instance of the preset with this name. Resolved through the
    // preset index and compared by identity; falls back to the preset's name when the index has none.
    public static bool IsPreset(this Interactable interactable, string presetName)
    {
        // A null object or an empty name gives false before any lookup is made.
        try { return ExtImpl.IsPreset(interactable, presetName); }
        catch (Exception ex) { return FailDefault(ex, false); }
    }

    public static string DisplayName(this Interactable interactable)
    {
        try { return Lookup.InteractableName(interactable); }
        catch (Exception ex) { return FailDefault(ex, ""); }
    }

    public static Vector3 Position(this Interactable interactable)
    {
        try { return Lookup.InteractablePosition(interactable); }
        catch (Exception ex) { return FailDefault(ex, Vector3.zero); }
    }

    // The room the object stands in now. Live, never stored.
    public static RoomRef Room(this Interactable interactable)
    {
        // The room is looked up again on every call, so a moved object reports its new room.
        try { return Lookup.InteractableRoom(interactable); }
        catch (Exception ex) { return FailDefault(ex, default(RoomRef)); }
    }

    // The co-op key for this object: a hash of position plus preset, so every client computes the
    // same value for the same object. 0 when it cannot be derived. See ExtImpl.CoopKey.
    public static int CoopKey(this Interactable interactable)
    {
        // 0 is the only value that means the key could not be derived.
        try { return ExtImpl.CoopKey(interactable); }
        catch (Exception ex) { return FailDefault(ex, 0); }
    }

    // ---- Cases -------------------------------------------------------------------------------

    // The objectives of a case. Ended objectives are excluded unless includeEnded is true.
    public static IReadOnlyList<Objective> Objectives(this Case @case, bool includeEnded = false) =>
        Sod.Cases.Objectives(@case, includeEnded);
}
