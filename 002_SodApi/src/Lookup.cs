/*
 * Resolves integer ids to live game objects, and game objects back to typed refs, for humans,
 * rooms, addresses, buildings, floors, streets, districts, companies, doors and interactables.
 * Id-to-object methods check the main-thread flag, directly or through City, and then read a
 * CityData dictionary or WorldCache. Room and door refs are issued only after the object's id has
 * been looked up again and found to be that same object. The small accessors turn a null object
 * into an empty string, a zero vector, false or a default ref, so calls can be chained without
 * null checks.
 */
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SodApi;

/* Typed handle <-> game object. Handles resolve to objects only through these helpers. All
   dictionary lookups go through TryGetValue so ids that were never registered yield null
   instead of throwing. */
internal static class Lookup
{
    // Engine state may only be touched from the main thread.
    internal static bool Main => MainThreadQueue.IsMain;

    /// <summary>
    /// The city instance, or null off the main thread or when nothing is loaded.
    /// </summary>
    internal static CityData City => Main ? CityData.Instance : null;

    // ---------------- Human

    internal static Human HumanById(int id)
    {
        // Zero is never a valid id, and off the main thread nothing resolves, so callers get null
        // rather than touching engine state.
        if (id == 0 || !Main)
        {
            return null;
        }
        // A negative id names a session peer by its slot; resolving it against the local
        // human dictionary would hit an unrelated citizen.
        if (id < 0)
        {
            // The slot is the negated id, so -3 names slot 3; ids below -65535 cannot fit a ushort
            // slot and resolve to nothing.
            return id < -ushort.MaxValue ? null : SessionState.HumanOf((ushort)-id);
        }
        // Read directly rather than through City, because the main-thread check has already passed
        // above.
        CityData city = CityData.Instance;
        if (city == null)
        {
            return null;
        }
        // GetHuman reports success through its return value, and a false result maps to null
        // whatever the out value holds.
        Human found;
        return city.GetHuman(id, out found, true) ? found : null;
    }

    /// <summary>
    /// Network citizen identity for a live local human: the local player, a session peer, or
    /// an NPC's own id; default when none applies.
    /// </summary>
    internal static CitizenRef CitizenRefOf(Human h)
    {
        // Resolution order is the local player, then a session peer (only outside solo play), then
        // the human's own id.
        if (!Main || h == null)
        {
            return default;
        }
        if (h.isPlayer)
        {
            return CitizenRef.Of(PlayerRef.Local);
        }
        if (SessionState.Role != SessionRole.Solo)
        {
            // A human with no peer mapping gives an invalid ref and falls through to the id path
            // below.
            PlayerRef remote = Sod.Session.PlayerOf(h);
            if (remote.IsValid)
            {
                return CitizenRef.Of(remote);
            }
        }
        // humanID values of 0 and 1 are not transported as NPC identities.
        int disk = h.humanID;
        // A humanID of 57, for example, becomes CitizenRef.FromRaw(57).
        return disk <= 1 ? default : CitizenRef.FromRaw(disk);
    }

    /// <summary>
    /// Zero doubles as the null result, the same id HumanById rejects.
    /// </summary>
    internal static int HumanIdOf(Human h) => h != null ? h.humanID : 0;

    internal static string HumanName(int id)
    {
        if (id == 0 || !Main)
        {
            return "";
        }
        // A negative id names a session peer, whose name comes from the session state.
        if (id < 0 && SessionState.Role != SessionRole.Solo)
        {
            return SessionState.NameOf((ushort)-id);
        }
        // In solo play a negative id still reaches this call, which resolves it through the
        // session slot inside HumanById.
        Human human = HumanById(id);
        string outfit = human != null ? human.GetCitizenName() : null;
        // Fallback for that solo case: when the peer human is missing or has no name, the slot's
        // session name is used, so id -2 reads NameOf(2). Positive ids with no name end as an
        // empty string.
        return string.IsNullOrEmpty(outfit) && id < 0 && id >= -ushort.MaxValue
            ? SessionState.NameOf((ushort)-id)
            : outfit ?? "";
    }

    internal static bool IsAlive(int id)
    {
        // Unknown ids, id 0 and calls off the main thread all count as not alive.
        Human human = HumanById(id);
        return human != null && !human.isDead;
    }

    // ---------------- Room

    internal static NewRoom RoomById(int id)
    {
        // Room ids start at 1, and the main-thread check happens inside City.
        if (id <= 0)
        {
            return null;
        }
        CityData city = City;
        if (city == null)
        {
            return null;
        }
        NewRoom room;
        // A missing dictionary and a missing key both give null.
        return city.roomDictionary != null && city.roomDictionary.TryGetValue(id, out room) ? room : null;
    }

    internal static RoomRef RoomRefOf(NewRoom room)
    {
        if (!Main || room == null)
        {
            return default;
        }
        int id = room.roomID;
        NewRoom found = RoomById(id);
        // The ref is issued only when the id maps back to this same native room. Comparing Pointer
        // rather than the managed wrappers lets two wrappers of one native object match, while a
        // room absent from the dictionary or replaced under its id yields default.
        return found != null && found.Pointer == room.Pointer ? new RoomRef(id) : default;
    }

    internal static string RoomName(NewRoom r) => r != null ? r.GetName() ?? "" : "";
    /// <summary>
    /// Address and street both come from the room's gameLocation, and each helper returns default
    /// when the matching thisAs field on that location is null.
    /// </summary>
    internal static AddressRef RoomAddress(NewRoom r) => r != null ? AddressRefOf(r.gameLocation) : default;
    internal static StreetRef RoomStreet(NewRoom r) => r != null ? StreetRefOf(r.gameLocation) : default;
    internal static BuildingRef RoomBuilding(NewRoom r) => r != null ? BuildingRef.From(r.building) : default;
    internal static FloorRef RoomFloor(NewRoom r) => r != null ? FloorRef.From(r.floor) : default;
    internal static Vector3 RoomCenter(NewRoom r) => r != null ? r.middleRoomPosition : Vector3.zero;
    internal static bool RoomLightsOn(NewRoom r) => r != null && r.mainLightStatus;

    // ---------------- Address

    internal static NewAddress AddressById(int id)
    {
        // Same shape as RoomById: non-positive ids are rejected, and City supplies the main-thread
        // check.
        if (id <= 0)
        {
            return null;
        }
        CityData city = City;
        if (city == null)
        {
            return null;
        }
        NewAddress found;
        return city.addressDictionary != null && city.addressDictionary.TryGetValue(id, out found) ? found : null;
    }

    // ---------------- Location and Building ids

    internal static AddressRef AddressRefOf(NewGameLocation loc)
    {
        if (!Main || loc == null)
        {
            return default;
        }
        // Unlike rooms and doors, the address id is wrapped without looking it up again.
        NewAddress address = loc.thisAsAddress;
        return address != null ? new AddressRef(address.id) : default;
    }

    internal static StreetRef StreetRefOf(NewGameLocation loc)
    {
        if (!Main || loc == null)
        {
            return default;
        }
        StreetController street = loc.thisAsStreet;
        // A location with no street side gives default, as does a null location.
        return street != null ? new StreetRef(street.streetID) : default;
    }

    internal static string LocationName(NewGameLocation loc) => loc != null ? loc.name ?? "" : "";
    internal static BuildingRef LocationBuilding(NewGameLocation loc) => loc != null ? BuildingRef.From(loc.building) : default;
    internal static FloorRef LocationFloor(NewGameLocation loc) => loc != null ? FloorRef.From(loc.floor) : default;
    internal static DistrictRef LocationDistrict(NewGameLocation loc) => loc != null ? DistrictRef.From(loc.district) : default;
    internal static CompanyRef AddressCompany(NewAddress a) => a != null ? CompanyRef.From(a.company) : default;

    internal static string ObjectName(UnityEngine.Object o) => o != null ? o.name ?? "" : "";

    /// <summary>
    /// Buildings come from WorldCache rather than a CityData dictionary, and ids below 1 never
    /// reach the cache.
    /// </summary>
    internal static NewBuilding BuildingById(int id) => id > 0 && Main ? WorldCache.Building(id) : null;

    /// <summary>
    /// The building's street is passed in as a NewGameLocation, so StreetRefOf applies its
    /// thisAsStreet test to it.
    /// </summary>
    internal static StreetRef BuildingStreet(NewBuilding b) => b != null ? StreetRefOf(b.street) : default;
    internal static Vector3 BuildingPosition(NewBuilding b) => b != null ? b.worldPosition : Vector3.zero;

    // ---------------- Floor

    internal static NewFloor FloorById(int id) => Main ? WorldCache.Floor(id) : null;
    internal static string FloorName(NewFloor f) => f != null ? f.floorName ?? "" : "";
    internal static int FloorLevel(NewFloor f) => f != null ? f.floor : 0;
    internal static BuildingRef FloorBuilding(NewFloor f) => f != null ? BuildingRef.From(f.building) : default;

    // ---------------- Static world data cache resolution

    internal static StreetController StreetById(int id) => id > 0 && Main ? WorldCache.Street(id) : null;
    /// <summary>
    /// Streets, districts and companies resolve from WorldCache with the same id and main-thread
    /// guard as buildings.
    /// </summary>
    internal static DistrictController DistrictById(int id) => id > 0 && Main ? WorldCache.District(id) : null;
    internal static Company CompanyById(int id) => id > 0 && Main ? WorldCache.Company(id) : null;
    internal static string CompanyName(Company c) => c != null ? c.name ?? "" : "";

    /// <summary>
    /// The company's address goes through AddressRefOf, so it is default off the main thread.
    /// </summary>
    internal static AddressRef CompanyAddress(Company c) => c != null ? AddressRefOf(c.address) : default;

    // ---------------- Door

    internal static NewDoor DoorById(int id)
    {
        // Only zero is rejected here, so negative ids still reach the dictionary lookup.
        if (id == 0)
        {
            return null;
        }
        CityData city = City;
        if (city == null)
        {
            return null;
        }
        NewDoor found;
        return city.doorDictionary != null && city.doorDictionary.TryGetValue(id, out found) ? found : null;
    }

    // The door's id is the smaller id of its wall/otherWall pair, the key
    // CityData.doorDictionary is looked up by.
    internal static DoorRef DoorRefOf(NewDoor door)
    {
        if (!Main || door == null)
        {
            return default;
        }
        NewWall wall = door.wall;
        if (wall == null)
        {
            return default;
        }
        int doorId = wall.id;
        NewWall other = wall.otherWall;
        if (other != null)
        {
            // A wall with id 12 whose otherWall has id 7 gives door id 7, so the same door reached
            // from either wall yields one ref.
            doorId = Math.Min(doorId, other.id);
        }
        // Zero cannot be looked up, because DoorById rejects it.
        if (doorId == 0)
        {
            return default;
        }
        NewDoor found = DoorById(doorId);
        // As with rooms, the computed id must map back to this same native door; otherwise the
        // result is default.
        return found != null && found.Pointer == door.Pointer ? new DoorRef(doorId) : default;
    }

    internal static string DoorName(NewDoor d) => d != null ? d.GetName() ?? "" : "";
    internal static bool DoorIsOpen(NewDoor d) => d != null && !d.isClosed;
    internal static bool DoorIsLocked(NewDoor d) => d != null && d.isLocked;
    internal static Vector3 DoorPosition(NewDoor d) => d != null ? d.transform.position : Vector3.zero;

    // ---------------- Interactable

    internal static Interactable InteractableById(int id)
    {
        // Only savableInteractableDictionary is searched, so interactables that are not registered
        // there resolve to null.
        if (id == 0)
        {
            return null;
        }
        CityData city = City;
        if (city == null)
        {
            return null;
        }
        Interactable found;
        return city.savableInteractableDictionary != null
               && city.savableInteractableDictionary.TryGetValue(id, out found)
            ? found
            : null;
    }

    internal static string InteractableName(Interactable i) => i != null ? i.GetName() ?? "" : "";
    /// <summary>
    /// The `is not null` test checks the wrapper reference itself and bypasses Unity's overloaded
    /// null comparison.
    /// </summary>
    internal static string PresetNameOf(Interactable i) => i != null && i.preset is not null ? i.preset.name ?? "" : "";

    internal static Vector3 InteractablePosition(Interactable i) =>
        i != null ? i.GetWorldPosition(true) : Vector3.zero;

    internal static RoomRef InteractableRoom(Interactable i)
    {
        if (i == null)
        {
            return default;
        }
        // A node's room takes precedence, and worldObjectRoomParent is used when there is no node.
        // Either path goes through RoomRefOf's round-trip check.
        if (i.node != null)
        {
            return RoomRefOf(i.node.room);
        }
        return RoomRefOf(i.worldObjectRoomParent);
    }

    /// <summary>
    /// A null holder, the local player, a peer and an NPC are all sorted out by CitizenRefOf.
    /// </summary>
    internal static CitizenRef InteractableHolder(Interactable i) =>
        i != null ? CitizenRefOf(i.inInventory) : default;

    internal static CitizenRef InteractableOwner(Interactable i) =>
        i != null ? CitizenRefOf(i.belongsTo) : default;
}
