using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;

namespace CustomBuildings.Shared;

/// <summary>One places file: the room types and places it defines.</summary>
public class PlacesFile
{
    public List<RoomTypeDef> RoomTypes { get; set; } = new();

    public List<PlaceDef> Places { get; set; } = new();
}

/// <summary>A room type: a copy of one of the game's, with only the settings given here changed.</summary>
public class RoomTypeDef
{
    [Category("1. Room type"), Description("Unique name, e.g. MyVetWaitingRoom. Keep it the same once cities use it: saves find room types by name.")]
    public string Id { get; set; } = "";

    [Category("1. Room type"), Description("The game's room type it is copied from. Its furniture, walls, floors and lights come with it.")]
    [TypeConverter(typeof(RoomConfigConverter))]
    public string BasedOn { get; set; } = "";

    [Category("1. Room type"), Description("Which kind of room in a floor plan it goes into (RetailSpace = a shop's front room, PrivateOffice = a back office, Reception …). Empty = the same as BasedOn.")]
    [TypeConverter(typeof(RoomKindConverter))]
    public string GoesInto { get; set; } = "";

    /// <summary>
    /// Null means the setting is not applied, so the three states Yes, No and empty need bool?
    /// together with YesNoConverter.
    /// </summary>
    [Category("2. Changes"), Description("Brightly lit (like shops and clinics). Empty = as BasedOn.")]
    [TypeConverter(typeof(YesNoConverter))]
    public bool? WellLit { get; set; }

    [Category("2. Changes"), Description("Lights on when the city starts. Empty = as BasedOn.")]
    [TypeConverter(typeof(YesNoConverter))]
    public bool? LightsOnAtStart { get; set; }

    /// <summary>
    /// Null keeps BasedOn's value. The 0..10 range is only stated in the description and is not
    /// checked here.
    /// </summary>
    [Category("2. Changes"), Description("How clean it is, 0 (filthy) to 10 (spotless). Empty = as BasedOn.")]
    public int? Cleanness { get; set; }

    [Category("2. Changes"), Description("Customers and visitors may go in (No = staff only, like a back office). Empty = as BasedOn.")]
    [TypeConverter(typeof(YesNoConverter))]
    public bool? Public { get; set; }

    [Category("3. Notes"), Description("Only for you; the game ignores it.")]
    public string Notes { get; set; } = "";

    /// <summary>
    /// Placeholder so unnamed entries still show in lists.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Id) ? "(new room type)" : Id;
}

/// <summary>
/// One place: a copy of one of the game's (same trading company, staff, opening hours,
/// signs, menu …), with only the rooms it is made of changed.
/// </summary>
public class PlaceDef
{
    [Category("1. Place"), Description("Unique name, e.g. MyPetVet. This is what you pick under 'Always make it this kind of place'. Keep it the same once cities use it.")]
    public string Id { get; set; } = "";

    [Category("1. Place"), Description("The game's place it is copied from: its company, staff, opening hours, signs and what it sells come with it.")]
    [TypeConverter(typeof(PlaceConverter))]
    public string BasedOn { get; set; } = "";

    /// <summary>
    /// Defaults to true, so a new place is used only where a unit is reserved for it.
    /// </summary>
    [Category("1. Place"), Description("Only where a building reserves a unit for it (recommended). No = the game may also pick it by itself for fitting units in any building.")]
    public bool OnlyReserved { get; set; } = true;

    [Category("1. Place"), Description("Address types it fits (Retail, Office …), separated by commas. Empty = the same as BasedOn.")]
    public string Fits { get; set; } = "";

    /// <summary>
    /// Hidden from the property grid but still saved with the place.
    /// </summary>
    [Browsable(false)]
    public List<PlaceRoom> Rooms { get; set; } = new();

    [Category("3. Notes"), Description("Only for you; the game ignores it.")]
    public string Notes { get; set; } = "";

    public override string ToString() => string.IsNullOrEmpty(Id) ? "(new place)" : Id;

    /// <summary>The Fits names as a list (empty = don't change them).</summary>
    public IEnumerable<string> FitsList() =>
        (Fits ?? "").Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0);
}

/// <summary>One room the place is made of: which kind of room in a floor plan uses which room type.</summary>
public class PlaceRoom
{
    [Description("The kind of room in a floor plan (RetailSpace, PrivateOffice, Bathroom …).")]
    [TypeConverter(typeof(RoomKindConverter))]
    public string Kind { get; set; } = "";

    [Description("The room type used for it: one of the game's or one of yours.")]
    [TypeConverter(typeof(RoomConfigConverter))]
    public string Room { get; set; } = "";

    /// <summary>
    /// An empty side shows as "?", e.g. "RetailSpace → ?".
    /// </summary>
    public override string ToString() => (string.IsNullOrEmpty(Kind) ? "?" : Kind) + " → " + (string.IsNullOrEmpty(Room) ? "?" : Room);
}
