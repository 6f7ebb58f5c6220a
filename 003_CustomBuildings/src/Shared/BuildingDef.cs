namespace CustomBuildings.Shared;

/// <summary>One building of the mod's own, as written in its <c>Buildings/&lt;Id&gt;/building.json</c>; its floor
/// plans lie next to it in <c>floors/&lt;floor name&gt;.json</c>.</summary>
public class BuildingDef
{
    /// <summary>The preset name of the building in the game; also its folder's name.</summary>
    public string Id { get; set; } = "";

    /// <summary>The game's building it is a copy of.</summary>
    public string BasePreset { get; set; } = "";

    /// <summary>The name shown in the game; empty = the Id.</summary>
    public string DisplayName { get; set; } = "";

    /// <summary>Old layout only: an edge piece written as a building (EdgeStore.Migrate moves it to Edge).</summary>
    public EdgePieceDef? Edge { get; set; }

    /// <summary>Settings of the base preset changed in the copy.</summary>
    public BuildingOverrides Overrides { get; set; } = new();

    /// <summary>Units that are always made a certain kind of place.</summary>
    public List<ReservedPlace> ReservedPlaces { get; set; } = new();

    /// <summary>Furniture placed by hand in the editor, put in place of the game's own furnishing.</summary>
    public List<FurnitureItem> Furniture { get; set; } = new();

    /// <summary>The name shown in the game: the DisplayName, or the Id when it is blank.</summary>
    public string GameName() => string.IsNullOrWhiteSpace(DisplayName) ? Id : DisplayName;

    public override string ToString() => $"{Id} ({BasePreset})";
}

/// <summary>Changes to the copied preset; an empty value keeps the base preset's.</summary>
public class BuildingOverrides
{
    /// <summary>At least this many in every new city.</summary>
    public int? Minimum { get; set; }

    /// <summary>At most this many in a city.</summary>
    public int? HardLimit { get; set; }
}

/// <summary>A unit of a floor that is always made this kind of place.</summary>
public class ReservedPlace
{
    /// <summary>The floor plan's name (its file name without .json).</summary>
    public string Floor { get; set; } = "";

    /// <summary>The unit's number on the floor, from 1, in the order of the floor plan's units.</summary>
    public int Address { get; set; }

    /// <summary>The place (AddressPreset) it is made: one of the game's or one of yours.</summary>
    public string Place { get; set; } = "";

    public override string ToString() => $"{Floor} #{Address} → {Place}";
}

/// <summary>One piece of furniture placed in the editor.</summary>
public class FurnitureItem
{
    /// <summary>The game's FurniturePreset.</summary>
    public string Preset { get; set; } = "";

    public string Floor { get; set; } = "";

    /// <summary>The unit's number on the floor, from 1 (as <see cref="ReservedPlace.Address"/>).</summary>
    public int Address { get; set; }

    /// <summary>The unit's layout variation it is for, from 0.</summary>
    public int Variation { get; set; }

    /// <summary>The floor cell of its corner.</summary>
    public int X { get; set; }
    public int Y { get; set; }

    /// <summary>Degrees as the editor shows them.</summary>
    public int Angle { get; set; }

    /// <summary>
    /// The cells it covers for a piece <paramref name="w"/> × <paramref name="h"/> cells: turned a
    /// quarter (90 or 270 degrees, negatives included) the sides swap, so 2×1 at 90 covers 1×2.
    /// </summary>
    public (int, int) Footprint(int w, int h) => ((Angle % 360) + 360) % 360 is 90 or 270 ? (h, w) : (w, h);
}
