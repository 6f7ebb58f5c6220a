using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using UnityEngine;

namespace SodApi;

/// <summary>A handle on a citizen — an NPC or a player. Wraps main's per-process human id:
/// positive = NPC (<c>Human.id</c>), negative = player (<c>-playerId</c>), 0 = none. Because
/// it stores the id rather than the object, a retained handle may go stale — re-resolve it
/// each game.</summary>
[JsonConverter(typeof(CitizenRefJsonConverter))]
public readonly struct CitizenRef : IEquatable<CitizenRef>
{
    public readonly int Id;

    /// <summary>
    /// A session player with id 3 appears as network human id 200003, which maps to citizen id -3.
    /// </summary>
    internal const int AvatarIdBase = 200000;

    // A positive id maps to itself, except main's host player id and the network id of a
    // session player (AvatarIdBase + player id), which both map to that player's negative id.
    public CitizenRef(int humanId) => Id = FromHumanId(humanId);
    private static int FromHumanId(int humanId)
    {
        if (humanId < -65535) return 0;                        // beyond any 1..65535 player id: malformed
        // With a local id of 2, human id 1 becomes -2.
        if (humanId == 1) return -SessionState.LocalId;        // main's host player id: the local player
        // a network human id: AvatarIdBase + the id of a player in this session
        int player = humanId - AvatarIdBase;
        // A network id maps to a player only when the session is not Offline and contains that
        // player; otherwise 200003 stays a positive NPC id. The upper bound keeps the ushort cast
        // exact: for 270000 the player part is 70000, which would wrap.
        if (player > 0 && player <= ushort.MaxValue && SessionState.Role != SessionRole.Offline
            && SessionState.Contains((ushort)player))
            return -player;
        return humanId;                                        // native NPCs and any other human id
    }
    // internal: the value is already a normalized id, stored unchanged.
    internal static CitizenRef FromRaw(int id)
    {
        // Unlike the public constructor, no host or network mapping is applied here, so 1 stays 1
        // and 200003 stays positive.
        return new CitizenRef(id, true);
    }

    /// <summary>
    /// Only the lower bound is applied; the bool exists only to select this overload. For example,
    /// -70000 becomes 0, while -3 is kept as player 3.
    /// </summary>
    private CitizenRef(int id, bool raw) => Id = id < -65535 ? 0 : id;   // a malformed value is "none"

    public static CitizenRef None => default;

    /// <summary>
    /// This is None when the local player ref is not valid.
    /// </summary>
    public static CitizenRef LocalPlayer => Of(PlayerRef.Local);   // main's Player::Instance

    // A player's citizen id is the negated player ref id.
    public static CitizenRef Of(PlayerRef player) => player.IsValid ? new CitizenRef(-player.Id, raw: true) : None;

    public bool IsValid => Id != 0;
    public bool IsPlayer => Id < 0;

    /// <summary>
    /// The range check keeps the ushort cast exact. Any other id gives PlayerRef.None.
    /// </summary>
    public PlayerRef Player => Id < 0 && Id >= -65535 ? new PlayerRef((ushort)-Id) : PlayerRef.None;

    /// <summary>Main's live Human for this citizen, or null (wrong scene, not loaded, role-less process).</summary>
    public Human Native { get { try { return Lookup.HumanById(Id); } catch { return null; } } }
    /// <summary>True when the Human is currently loaded/streamed-in.</summary>
    public bool IsLoaded => Native != null;
    /// <summary>The human's <c>humanName</c>, or "" if unloaded.</summary>
    public string Name { get { try { return Lookup.HumanName(Id); } catch { return ""; } } }
    /// <summary>True when the citizen is alive; false if the lookup fails.</summary>
    public bool IsAlive { get { try { return Lookup.IsAlive(Id); } catch { return false; } } }
    /// <summary>Main's raw citizen id (<c>humanID</c>), resolving a <see cref="Player"/> too; 0 if unresolvable.</summary>
    public int HumanId { get { if (Id > 0) return Id; try { return Lookup.HumanIdOf(Native); } catch { return 0; } } }
    /// <summary>The resolved Human; re-resolve each frame.</summary>
    public Human Resolve() => Native;
    /// <summary>
    /// Any exception during the lookup yields None instead of propagating.
    /// </summary>
    public static CitizenRef From(Human human) { try { return Lookup.CitizenRefOf(human); } catch { return default; } }
    public static implicit operator CitizenRef(Human human) => From(human);
    public static implicit operator CitizenRef(PlayerRef player) => Of(player);
    /// <summary>
    /// The explicit int conversion runs the host and network mapping. An already normalized id
    /// should go through FromRaw instead.
    /// </summary>
    public static explicit operator CitizenRef(int humanId) => new CitizenRef(humanId);
    /// <summary>
    /// Equality and hashing use Id alone. Handles compare equal whether or not the citizen is
    /// loaded, and across games that reuse an id.
    /// </summary>
    public bool Equals(CitizenRef other) => Id == other.Id;
    public override bool Equals(object obj) => obj is CitizenRef c && c.Id == Id;
    public override int GetHashCode() => Id;
    public static bool operator ==(CitizenRef a, CitizenRef b) => a.Id == b.Id;
    public static bool operator !=(CitizenRef a, CitizenRef b) => a.Id != b.Id;
    /// <summary>
    /// Players print with their positive player number.
    /// </summary>
    public override string ToString() => IsValid ? RefText.Of(IsPlayer ? "Player" : "Citizen", IsPlayer ? -Id : Id, Name) : "no citizen";
}

/// <summary>A handle on a room. Wraps main's plain NewRoom.roomID int, so it is runtime-only —
/// never persisted. Re-resolve each game; the room may also be unloaded when its streaming
/// cell goes out.</summary>
[JsonConverter(typeof(RoomRefJsonConverter))]
public readonly struct RoomRef : IEquatable<RoomRef>
{
    public readonly int Id;   // room id

    /// <summary>
    /// Zero and negative room ids collapse to 0, so RoomRef(-5) is None.
    /// </summary>
    public RoomRef(int roomId) => Id = roomId > 0 ? roomId : 0;

    public static RoomRef None => default;

    public bool IsValid => Id > 0;

    /// <summary>Main's live NewRoom for this id, or null (wrong scene, cell streamed out, role-less process).</summary>
    public NewRoom Native { get { try { return Lookup.RoomById(Id); } catch { return null; } } }
    /// <summary>True when the room is currently loaded/streamed-in.</summary>
    public bool IsLoaded => Native != null;
    /// <summary>The room template's name, or "" if unloaded.</summary>
    public string Name { get { try { return Lookup.RoomName(Native); } catch { return ""; } } }
    /// <summary>The owning address (null if outside all addresses, e.g. a courtyard).</summary>
    public AddressRef Address { get { try { return Lookup.RoomAddress(Native); } catch { return default; } } }
    /// <summary>The street this room's address sits on (empty if outside).</summary>
    public StreetRef Street { get { try { return Lookup.RoomStreet(Native); } catch { return default; } } }
    /// <summary>The parent building.</summary>
    public BuildingRef Building { get { try { return Lookup.RoomBuilding(Native); } catch { return default; } } }
    /// <summary>The floor containing this room.</summary>
    public FloorRef Floor { get { try { return Lookup.RoomFloor(Native); } catch { return default; } } }
    /// <summary>Centre of the room in world space.</summary>
    public Vector3 Position { get { try { return Lookup.RoomCenter(Native); } catch { return Vector3.zero; } } }
    /// <summary>Whether the room's main lights are on.</summary>
    public bool LightsOn { get { try { return Lookup.RoomLightsOn(Native); } catch { return false; } } }
    /// <summary>Switch the room's main lights.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]   // resolves the caller's own mod
    public bool SetLights(bool on) => WorldOps.SetLightsGuarded(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), this, on, "RoomRef.SetLights");
    /// <summary>The resolved room; re-resolve each frame.</summary>
    public NewRoom Resolve() => Native;
    /// <summary>
    /// Lookup failures give None, so the implicit conversion below never throws.
    /// </summary>
    public static RoomRef From(NewRoom room) { try { return Lookup.RoomRefOf(room); } catch { return default; } }
    public static implicit operator RoomRef(NewRoom room) => From(room);
    public static explicit operator RoomRef(int roomId) => new RoomRef(roomId);
    /// <summary>
    /// Only the id is compared; whether the room is loaded does not matter.
    /// </summary>
    public bool Equals(RoomRef other) => Id == other.Id;
    public override bool Equals(object obj) => obj is RoomRef r && r.Id == Id;
    public override int GetHashCode() => Id;
    public static bool operator ==(RoomRef a, RoomRef b) => a.Id == b.Id;
    public static bool operator !=(RoomRef a, RoomRef b) => a.Id != b.Id;
    public override string ToString() => IsValid ? RefText.Of("Room", Id, Name) : "no room";
}

/// <summary>A handle on a street address. Wraps main's plain NewAddress.id int — runtime-only.
/// Re-resolve each game.</summary>
[JsonConverter(typeof(AddressRefJsonConverter))]
public readonly struct AddressRef : IEquatable<AddressRef>
{
    public readonly int Id;   // NewAddress.id

    /// <summary>
    /// Zero and negative ids collapse to 0, which is None.
    /// </summary>
    public AddressRef(int addressId) => Id = addressId > 0 ? addressId : 0;

    public static AddressRef None => default;

    public bool IsValid => Id > 0;

    /// <summary>Main's resolved NewAddress.</summary>
    public NewAddress Native { get { try { return Lookup.AddressById(Id); } catch { return null; } } }
    /// <summary>True when the address object is currently loaded/streamed-in.</summary>
    public bool IsLoaded => Native != null;
    /// <summary>The address name, or "" if unloaded.</summary>
    public string Name { get { try { return Lookup.LocationName(Native); } catch { return ""; } } }
    /// <summary>The building of this address, or an invalid ref.</summary>
    public BuildingRef Building { get { try { return Lookup.LocationBuilding(Native); } catch { return default; } } }
    /// <summary>The floor of this address, or an invalid ref.</summary>
    public FloorRef Floor { get { try { return Lookup.LocationFloor(Native); } catch { return default; } } }
    /// <summary>The district of this address, or an invalid ref.</summary>
    public DistrictRef District { get { try { return Lookup.LocationDistrict(Native); } catch { return default; } } }
    /// <summary>The company at this address, or none.</summary>
    public CompanyRef Company { get { try { return Lookup.AddressCompany(Native); } catch { return default; } } }
    /// <summary>The resolved NewAddress; note it extends NewGameLocation, not NewBuilding.</summary>
    public NewAddress Resolve() => Native;
    /// <summary>Bridge from the game's own location objects.</summary>
    public static AddressRef From(NewGameLocation location) { try { return Lookup.AddressRefOf(location); } catch { return default; } }
    /// <summary>
    /// A NewAddress converts through the NewGameLocation bridge, so both kinds of input share one
    /// lookup.
    /// </summary>
    public static implicit operator AddressRef(NewAddress address) => From(address);
    public static explicit operator AddressRef(int addressId) => new AddressRef(addressId);
    /// <summary>
    /// Compared by id alone, loaded or not.
    /// </summary>
    public bool Equals(AddressRef other) => Id == other.Id;
    public override bool Equals(object obj) => obj is AddressRef r && r.Id == Id;
    public override int GetHashCode() => Id;
    public static bool operator ==(AddressRef a, AddressRef b) => a.Id == b.Id;
    public static bool operator !=(AddressRef a, AddressRef b) => a.Id != b.Id;
    public override string ToString() => IsValid ? RefText.Of("Address", Id, Name) : "no address";
}

/// <summary>A handle on a whole building. Wraps main's plain NewBuilding.buildingID int —
/// runtime-only; prefer fresh wrappers from <see cref="AddressRef.Building"/> etc. over
/// re-resolving a stored id. Re-resolve each game; buildings stream in/out with their cells.</summary>
[JsonConverter(typeof(BuildingRefJsonConverter))]
public readonly struct BuildingRef : IEquatable<BuildingRef>
{
    public readonly int Id;   // NewBuilding.buildingID

    /// <summary>
    /// Zero and negative ids collapse to 0, which is None.
    /// </summary>
    public BuildingRef(int buildingId) => Id = buildingId > 0 ? buildingId : 0;

    public static BuildingRef None => default;

    public bool IsValid => Id > 0;

    /// <summary>Main's live NewBuilding for this id, or null (wrong scene, cell streamed out, role-less process).</summary>
    public NewBuilding Native { get { try { return Lookup.BuildingById(Id); } catch { return null; } } }
    /// <summary>True when the building is currently loaded/streamed-in.</summary>
    public bool IsLoaded => Native != null;
    /// <summary>The building's name, or "" if unloaded.</summary>
    public string Name { get { try { return Lookup.ObjectName(Native); } catch { return ""; } } }
    /// <summary>The parent street.</summary>
    public StreetRef Street { get { try { return Lookup.BuildingStreet(Native); } catch { return default; } } }
    /// <summary>Building centre in world space (zero if unloaded).</summary>
    public Vector3 Position { get { try { return Lookup.BuildingPosition(Native); } catch { return Vector3.zero; } } }
    public NewBuilding Resolve() => Native;
    /// <summary>
    /// Unlike the other refs, this reads buildingID directly instead of going through Lookup. An
    /// exception while reading it yields None, and a non-positive id becomes None through the
    /// constructor.
    /// </summary>
    public static BuildingRef From(NewBuilding building) { try { return building != null ? new BuildingRef(building.buildingID) : default; } catch { return default; } }
    public static implicit operator BuildingRef(NewBuilding building) => From(building);
    public static explicit operator BuildingRef(int buildingId) => new BuildingRef(buildingId);
    /// <summary>
    /// Compared by id alone, loaded or not.
    /// </summary>
    public bool Equals(BuildingRef other) => Id == other.Id;
    public override bool Equals(object obj) => obj is BuildingRef r && r.Id == Id;
    public override int GetHashCode() => Id;
    public static bool operator ==(BuildingRef a, BuildingRef b) => a.Id == b.Id;
    public static bool operator !=(BuildingRef a, BuildingRef b) => a.Id != b.Id;
    public override string ToString() => IsValid ? RefText.Of("Building", Id, Name) : "no building";
}
