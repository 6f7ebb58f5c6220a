using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace SodApi;

// ---- Stable world identities ------------------------------------------------------------------
//
// Immutable value types over the game's own int ids, which serialize as bare numbers.
//
// A ref resolves *live*, every call, and a dangling ref is simply IsLoaded == false. It never
// caches an object.
//
// FloorRef stores id+1, so a zeroed struct (default) == "no floor".

/// <summary>A floor of a building, by the game's floor id.</summary>
[JsonConverter(typeof(FloorRefJsonConverter))]
public readonly struct FloorRef : IEquatable<FloorRef>
{
    // id+1 so that a zeroed struct means "none" (see header comment)
    private readonly int _v;

    /// <summary>
    /// Ids from 0 up are stored as id+1, so floor 0 is valid (stored as 1). Negative ids and
    /// int.MaxValue, where +1 would overflow, become None. Example: FloorRef(-1) == None.
    /// </summary>
    public FloorRef(int floorId) => _v = floorId >= 0 && floorId < int.MaxValue ? floorId + 1 : 0;

    /// <summary>The game's floor id. -1 for <see cref="None"/>.</summary>
    public int Id => _v - 1;

    public static FloorRef None => default;
    /// <summary>
    /// Only the zeroed struct is invalid, since every accepted id is stored as at least 1.
    /// </summary>
    public bool IsValid => _v != 0;

    /// <summary>The live floor, or null if nothing with this id is loaded right now.</summary>
    public NewFloor Native { get { try { return IsValid ? Lookup.FloorById(Id) : null; } catch { return null; } } }
    /// <summary>
    /// Each call repeats the lookup; nothing is cached, so the result can change between calls.
    /// </summary>
    public bool IsLoaded => Native != null;

    /// <summary>The game's display name for the floor, or "" on failure.</summary>
    public string Name { get { try { return Lookup.FloorName(Native); } catch { return ""; } } }

    /// <summary>The floor's level; 0 on failure.</summary>
    public int Level { get { try { return Lookup.FloorLevel(Native); } catch { return 0; } } }

    /// <summary>The building this floor belongs to.</summary>
    public BuildingRef Building { get { try { return Lookup.FloorBuilding(Native); } catch { return default; } } }

    /// <summary>The live floor (null if unloaded). Only valid on the game's main thread.</summary>
    public NewFloor Resolve() => Native;

    /// <summary>
    /// Reading floorID sits inside the try, so any failure yields None rather than throwing.
    /// </summary>
    public static FloorRef From(NewFloor floor) { try { return floor != null ? new FloorRef(floor.floorID) : None; } catch { return None; } }
    public static implicit operator FloorRef(NewFloor floor) => From(floor);
    /// <summary>
    /// -1 (the Id of None) converts back to None, so Id round-trips for every ref.
    /// </summary>
    public static explicit operator FloorRef(int floorId) => new(floorId);

    /// <summary>
    /// Equality compares the stored value, so all out-of-range ids compare equal to None.
    /// </summary>
    public bool Equals(FloorRef other) => _v == other._v;
    public override bool Equals(object obj) => obj is FloorRef o && o._v == _v;
    public override int GetHashCode() => _v;
    public static bool operator ==(FloorRef a, FloorRef b) => a._v == b._v;
    public static bool operator !=(FloorRef a, FloorRef b) => a._v != b._v;
    public override string ToString() => IsValid ? RefText.Of("Floor", Id, Name) : "no floor";
}

/// <summary>A street, by the game's street id.</summary>
[JsonConverter(typeof(StreetRefJsonConverter))]
public readonly struct StreetRef : IEquatable<StreetRef>
{
    /// <summary>The game's street id; 0 for <see cref="None"/>.</summary>
    public readonly int Id;

    /// <summary>
    /// Unlike FloorRef, id 0 and negatives collapse to 0 here, so 0 can never name a street.
    /// </summary>
    public StreetRef(int streetId) => Id = streetId > 0 ? streetId : 0;

    public static StreetRef None => default;
    public bool IsValid => Id > 0;

    /// <summary>The street that answers to this id, or null if unresolved.</summary>
    public StreetController Native { get { try { return Lookup.StreetById(Id); } catch { return null; } } }
    public bool IsLoaded => Native != null;

    /// <summary>The street's name, or "" on failure.</summary>
    public string Name { get { try { return Lookup.LocationName(Native); } catch { return ""; } } }

    /// <summary>The district the street is part of.</summary>
    public DistrictRef District { get { try { return Lookup.LocationDistrict(Native); } catch { return default; } } }

    /// <summary>The live street (null if unloaded). Only valid on the game's main thread.</summary>
    public StreetController Resolve() => Native;

    /// <summary>
    /// Lookup decides which locations count as streets; any exception yields None.
    /// </summary>
    public static StreetRef From(NewGameLocation location) { try { return Lookup.StreetRefOf(location); } catch { return default; } }

    /// <summary>
    /// A street converts through the NewGameLocation overload of From.
    /// </summary>
    public static implicit operator StreetRef(StreetController street) => From(street);
    public static explicit operator StreetRef(int streetId) => new(streetId);

    public bool Equals(StreetRef other) => Id == other.Id;
    public override bool Equals(object obj) => obj is StreetRef o && o.Id == Id;
    public override int GetHashCode() => Id;
    public static bool operator ==(StreetRef a, StreetRef b) => a.Id == b.Id;
    public static bool operator !=(StreetRef a, StreetRef b) => a.Id != b.Id;
    public override string ToString() => IsValid ? RefText.Of("Street", Id, Name) : "no street";
}

/// <summary>A district, by the game's district id.</summary>
[JsonConverter(typeof(DistrictRefJsonConverter))]
public readonly struct DistrictRef : IEquatable<DistrictRef>
{
    public readonly int Id;

    /// <summary>
    /// Ids of zero or below collapse to None.
    /// </summary>
    public DistrictRef(int districtId) => Id = districtId > 0 ? districtId : 0;

    public static DistrictRef None => default;
    public bool IsValid => Id > 0;

    /// <summary>The live district, or null if unloaded.</summary>
    public DistrictController Native { get { try { return Lookup.DistrictById(Id); } catch { return null; } } }
    public bool IsLoaded => Native != null;

    /// <summary>The district's name, or "" on failure.</summary>
    public string Name { get { try { return Lookup.ObjectName(Native); } catch { return ""; } } }

    /// <summary>The live district (null if unloaded). Only valid on the game's main thread.</summary>
    public DistrictController Resolve() => Native;

    public static DistrictRef From(DistrictController district) { try { return district != null ? new DistrictRef(district.districtID) : None; } catch { return None; } }
    public static implicit operator DistrictRef(DistrictController district) => From(district);
    public static explicit operator DistrictRef(int districtId) => new(districtId);

    public bool Equals(DistrictRef other) => Id == other.Id;
    public override bool Equals(object obj) => obj is DistrictRef o && o.Id == Id;
    public override int GetHashCode() => Id;
    public static bool operator ==(DistrictRef a, DistrictRef b) => a.Id == b.Id;
    public static bool operator !=(DistrictRef a, DistrictRef b) => a.Id != b.Id;
    public override string ToString() => IsValid ? RefText.Of("District", Id, Name) : "no district";
}

/// <summary>A company, by the game's company id.</summary>
[JsonConverter(typeof(CompanyRefJsonConverter))]
public readonly struct CompanyRef : IEquatable<CompanyRef>
{
    public readonly int Id;

    /// <summary>
    /// Ids of zero or below collapse to None.
    /// </summary>
    public CompanyRef(int companyId) => Id = companyId > 0 ? companyId : 0;

    public static CompanyRef None => default;
    public bool IsValid => Id > 0;

    /// <summary>The live company, or null if unloaded.</summary>
    public Company Native { get { try { return Lookup.CompanyById(Id); } catch { return null; } } }
    public bool IsLoaded => Native != null;

    /// <summary>The company's name, or "" on failure.</summary>
    public string Name { get { try { return Lookup.CompanyName(Native); } catch { return ""; } } }

    /// <summary>Where the premises are; invalid on failure.</summary>
    public AddressRef Address { get { try { return Lookup.CompanyAddress(Native); } catch { return default; } } }

    /// <summary>The live company (null if unloaded). Only valid on the game's main thread.</summary>
    public Company Resolve() => Native;

    public static CompanyRef From(Company company) { try { return company != null ? new CompanyRef(company.companyID) : None; } catch { return None; } }
    public static implicit operator CompanyRef(Company company) => From(company);
    public static explicit operator CompanyRef(int companyId) => new(companyId);

    public bool Equals(CompanyRef other) => Id == other.Id;
    public override bool Equals(object obj) => obj is CompanyRef o && o.Id == Id;
    public override int GetHashCode() => Id;
    public static bool operator ==(CompanyRef a, CompanyRef b) => a.Id == b.Id;
    public static bool operator !=(CompanyRef a, CompanyRef b) => a.Id != b.Id;
    public override string ToString() => IsValid ? RefText.Of("Company", Id, Name) : "no company";
}

/// <summary>A door, by its wall id; 0 is reserved as <see cref="None"/>.</summary>
[JsonConverter(typeof(DoorRefJsonConverter))]
public readonly struct DoorRef : IEquatable<DoorRef>
{
    public readonly int Id;

    /// <summary>
    /// Any nonzero wall id is kept, negatives included; only 0 means no door.
    /// </summary>
    public DoorRef(int wallId) => Id = wallId;

    public static DoorRef None => default;
    public bool IsValid => Id != 0;

    /// <summary>The live door, or null if nothing with this id is loaded right now.</summary>
    public NewDoor Native { get { try { return Lookup.DoorById(Id); } catch { return null; } } }
    public bool IsLoaded => Native != null;

    /// <summary>The door's display name, or "" on failure.</summary>
    public string Name { get { try { return Lookup.DoorName(Native); } catch { return ""; } } }

    /// <summary>
    /// False when the lookup throws, so false does not by itself mean closed or unlocked.
    /// </summary>
    public bool IsOpen { get { try { return Lookup.DoorIsOpen(Native); } catch { return false; } } }
    public bool IsLocked { get { try { return Lookup.DoorIsLocked(Native); } catch { return false; } } }

    /// <summary>The door's position; zero on failure.</summary>
    public Vector3 Position { get { try { return Lookup.DoorPosition(Native); } catch { return default; } } }

    /// <summary>NoInlining keeps the caller's real frame, so the calling assembly resolves to its
    /// owning mod.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Open(bool instant = false) => WorldOps.SetDoorOpenGuarded(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), this, true, instant, "DoorRef.Open");

    /// <summary>
    /// NoInlining for the same reason as Open: if inlined, GetCallingAssembly could report the
    /// wrong assembly and the wrong mod.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Close(bool instant = false) => WorldOps.SetDoorOpenGuarded(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), this, false, instant, "DoorRef.Close");

    /// <summary>
    /// NoInlining so GetCallingAssembly sees the mod's frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Lock() => WorldOps.SetDoorLockedGuarded(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), this, true, "DoorRef.Lock");

    /// <summary>
    /// NoInlining so GetCallingAssembly sees the mod's frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Unlock() => WorldOps.SetDoorLockedGuarded(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), this, false, "DoorRef.Unlock");

    /// <summary>The live door (null if unloaded). Only valid on the game's main thread.</summary>
    public NewDoor Resolve() => Native;

    /// <summary>
    /// Lookup builds the ref from the door; any exception yields None.
    /// </summary>
    public static DoorRef From(NewDoor door) { try { return Lookup.DoorRefOf(door); } catch { return None; } }

    /// <summary>The door hanging off a wall, if any.</summary>
    public static DoorRef From(NewWall wall) { try { return Lookup.DoorRefOf(wall?.door); } catch { return None; } }

    public static implicit operator DoorRef(NewDoor door) => From(door);
    public static explicit operator DoorRef(int wallId) => new(wallId);

    public bool Equals(DoorRef other) => Id == other.Id;
    public override bool Equals(object obj) => obj is DoorRef o && o.Id == Id;
    public override int GetHashCode() => Id;
    public static bool operator ==(DoorRef a, DoorRef b) => a.Id == b.Id;
    public static bool operator !=(DoorRef a, DoorRef b) => a.Id != b.Id;
    public override string ToString() => IsValid ? RefText.Of("Door", Id, Name) : "no door";
}

/// <summary>An interactable object, by the game's own <c>Interactable.id</c>.</summary>
[JsonConverter(typeof(InteractableRefJsonConverter))]
public readonly struct InteractableRef : IEquatable<InteractableRef>
{
    // Ids from here up are world objects.
    internal const int FirstWorldId = 100_000_000;

    public readonly int Id;

    /// <summary>
    /// Every id is kept as given; its sign and size choose Kind.
    /// </summary>
    public InteractableRef(int id) => Id = id;

    public static InteractableRef None => default;
    public bool IsValid => Id != 0;

    /// <summary>
    /// Examples: -5 is Furniture, 42 is Room, 100000000 is World, 0 is None.
    /// </summary>
    public InteractableIdKind Kind => Id switch
    {
        0 => InteractableIdKind.None,
        < 0 => InteractableIdKind.Furniture,
        >= FirstWorldId => InteractableIdKind.World,
        _ => InteractableIdKind.Room,
    };

    /// <summary>True for any valid id below <see cref="FirstWorldId"/>.</summary>
    public bool IsStableAcrossMachines => Id != 0 && Id < FirstWorldId;

    /// <summary>Live object, or null. Only valid on the game's main thread.</summary>
    public Interactable Native { get { try { return Lookup.InteractableById(Id); } catch { return null; } } }
    public bool IsLoaded => Native != null;

    /// <summary>Instance name, or "" on failure.</summary>
    public string Name { get { try { return Lookup.InteractableName(Native); } catch { return ""; } } }

    /// <summary>Preset name, or "" on failure.</summary>
    public string PresetName { get { try { return Lookup.PresetNameOf(Native); } catch { return ""; } } }

    /// <summary>World position; zero on failure.</summary>
    public Vector3 Position { get { try { return Lookup.InteractablePosition(Native); } catch { return default; } } }

    /// <summary>The room containing this object; invalid on failure.</summary>
    public RoomRef Room { get { try { return Lookup.InteractableRoom(Native); } catch { return default; } } }

    /// <summary>True while a citizen holds the item.</summary>
    public bool IsInInventory => Holder.IsValid;
    /// <summary>
    /// IsInInventory calls this, which does a fresh lookup each time.
    /// </summary>
    public CitizenRef Holder { get { try { return Lookup.InteractableHolder(Native); } catch { return default; } } }

    /// <summary>The object's owner; invalid on failure.</summary>
    public CitizenRef Owner { get { try { return Lookup.InteractableOwner(Native); } catch { return default; } } }

    /// <summary>The live object (null if unloaded). Only valid on the game's main thread.</summary>
    public Interactable Resolve() => Native;

    /// <summary>
    /// Reading id sits inside the try, so a failing native object yields None.
    /// </summary>
    public static InteractableRef From(Interactable interactable) { try { return interactable != null ? new InteractableRef(interactable.id) : None; } catch { return None; } }
    public static implicit operator InteractableRef(Interactable interactable) => From(interactable);
    public static explicit operator InteractableRef(int id) => new(id);

    public bool Equals(InteractableRef other) => Id == other.Id;
    public override bool Equals(object obj) => obj is InteractableRef o && o.Id == Id;
    public override int GetHashCode() => Id;
    public static bool operator ==(InteractableRef a, InteractableRef b) => a.Id == b.Id;
    public static bool operator !=(InteractableRef a, InteractableRef b) => a.Id != b.Id;
    public override string ToString() => IsValid ? RefText.Of("Item", Id, Name) : "no item";
}

/// <summary>
/// Shared text form for every ref's ToString. Example: Of("Door", 7, "") gives "Door #7".
/// </summary>
internal static class RefText
{
    /// <summary>`Street #42 (name)` on the main thread; off it, or without a name, the name is left out.</summary>
    internal static string Of(string kind, int id, string name) =>
        !MainThreadQueue.IsMain || string.IsNullOrEmpty(name) ? $"{kind} #{id}" : $"{kind} #{id} ({name})";
}

/// <summary>JSON converter for a struct ref: every ref is written as a bare number; a JSON string
/// holding a number is read too, and dictionary keys round-trip as strings.</summary>
internal abstract class IdRefJsonConverter<T> : JsonConverter<T> where T : struct
{
    /// <summary>
    /// Writes the id that FromId must turn back into an equal ref.
    /// </summary>
    protected abstract int ToId(T value);
    /// <summary>
    /// Applies the ref type's own clamping, so bad ids read as None instead of failing.
    /// </summary>
    protected abstract T FromId(int id);

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            // JSON null reads as None.
            case JsonTokenType.Null: return default;
            // GetInt32 throws for fractions or numbers outside the int range.
            case JsonTokenType.Number: return FromId(reader.GetInt32());
            // A quoted number such as "42" or "-3" is accepted. NumberStyles.Integer also allows
            // leading and trailing whitespace.
            case JsonTokenType.String when int.TryParse(reader.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n):
                return FromId(n);
            // Anything else, non-numeric strings included, is rejected.
            default: throw new JsonException("Expected a number for " + typeof(T).Name + ".");
        }
    }

    /// <summary>
    /// Always a bare number. FloorRef.None writes -1 and DoorRef.None writes 0.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => writer.WriteNumberValue(ToId(value));

    /// <summary>
    /// Dictionary keys arrive as strings and must parse as integers.
    /// </summary>
    public override T ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var name = reader.GetString();
        if (int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return FromId(n);
        throw new JsonException("Expected a number as a " + typeof(T).Name + " dictionary key.");
    }

    /// <summary>
    /// Invariant culture keeps the minus sign and digits the same whatever the machine's locale.
    /// </summary>
    public override void WriteAsPropertyName(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WritePropertyName(ToId(value).ToString(CultureInfo.InvariantCulture));
}

internal sealed class CitizenRefJsonConverter : IdRefJsonConverter<CitizenRef>
{
    protected override int ToId(CitizenRef v) => v.Id;
    protected override CitizenRef FromId(int id) => CitizenRef.FromRaw(id);
}

internal sealed class RoomRefJsonConverter : IdRefJsonConverter<RoomRef>
{
    protected override int ToId(RoomRef v) => v.Id;
    protected override RoomRef FromId(int id) => new(id);
}

internal sealed class AddressRefJsonConverter : IdRefJsonConverter<AddressRef>
{
    protected override int ToId(AddressRef v) => v.Id;
    protected override AddressRef FromId(int id) => new(id);
}

internal sealed class BuildingRefJsonConverter : IdRefJsonConverter<BuildingRef>
{
    protected override int ToId(BuildingRef v) => v.Id;
    protected override BuildingRef FromId(int id) => new(id);
}

internal sealed class FloorRefJsonConverter : IdRefJsonConverter<FloorRef>
{
    protected override int ToId(FloorRef v) => v.Id;
    /// <summary>
    /// Negatives, including the -1 written for None, read back as None.
    /// </summary>
    protected override FloorRef FromId(int id) => id >= 0 ? new FloorRef(id) : default;
}

internal sealed class StreetRefJsonConverter : IdRefJsonConverter<StreetRef>
{
    protected override int ToId(StreetRef v) => v.Id;
    protected override StreetRef FromId(int id) => new(id);
}

internal sealed class DistrictRefJsonConverter : IdRefJsonConverter<DistrictRef>
{
    protected override int ToId(DistrictRef v) => v.Id;
    protected override DistrictRef FromId(int id) => new(id);
}

internal sealed class CompanyRefJsonConverter : IdRefJsonConverter<CompanyRef>
{
    protected override int ToId(CompanyRef v) => v.Id;
    protected override CompanyRef FromId(int id) => new(id);
}

internal sealed class DoorRefJsonConverter : IdRefJsonConverter<DoorRef>
{
    protected override int ToId(DoorRef v) => v.Id;
    /// <summary>
    /// No clamping: any number becomes a DoorRef, and only 0 reads as None.
    /// </summary>
    protected override DoorRef FromId(int id) => new(id);
}

internal sealed class InteractableRefJsonConverter : IdRefJsonConverter<InteractableRef>
{
    protected override int ToId(InteractableRef v) => v.Id;
    protected override InteractableRef FromId(int id) => new(id);
}
