using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;

namespace CustomBuildings.Shared;

/// <summary>A coastal wall piece: a copy of one of the game's three edge pieces (see <see cref="Role"/>) that
/// takes its place in the city, Minimum..HardLimit times per city, optionally with a pier and a model of its own.</summary>
public class EdgePieceDef
{
    /// <summary>
    /// Also names the piece's folder (via EdgeStore.PieceDir), so a changed Id saves to a new
    /// folder.
    /// </summary>
    [Category("1. Piece"), Description("Name of this wall piece in the game. Must not be one of the game's (BoundaryCoastal01, BoundaryCoastal02, BoundaryCorner01).")]
    public string Id { get; set; } = "BoundaryCoastal03";

    [Category("1. Piece"), Description("Name shown in the game.")]
    public string DisplayName { get; set; } = "Pier wall";

    [Category("1. Piece"), Description("Untick to keep it in the folder but not give it to the game.")]
    public bool Enabled { get; set; } = true;

    [Category("1. Piece"), Description("Straight = a normal stretch of wall, Platform = with a square platform, Corner = a corner. It's a copy of the game's piece of that kind and takes its place in the city.")]
    public EdgeRole Role { get; set; } = EdgeRole.Straight;

    [Category("2. How many"), Description("At least this many in every new city (the plugin picks the tiles; the game itself ignores limits on edge pieces).")]
    public int Minimum { get; set; } = 1;

    [Category("2. How many"), Description("At most this many in a city; each city gets a random number from Minimum to HardLimit. 0 = exactly Minimum.")]
    public int HardLimit { get; set; } = 1;

    [Category("3. Notes"), Description("Free notes, for you.")]
    public string Notes { get; set; } = "";

    /// <summary>A pier over this wall; null = no pier.</summary>
    [Browsable(false)]
    public PierDef? Pier { get; set; }

    /// <summary>The options of the piece's model folder; null = none.</summary>
    [Browsable(false)]
    public EdgeModelInfo? Model { get; set; }

    /// <summary>Which game piece this one is a copy of, taken from the role.</summary>
    [JsonIgnore, Browsable(false)]
    public string BasePreset => GameEdgePieces.BaseFor(Role);

    [Browsable(false)]
    public int Format { get; set; } = 1;

    /// <summary>The shared shape (<see cref="IBuildingDef"/>) for the plugin's registry, overrides and replacements.</summary>
    public BuildingDef ToBuildingDef() => new()
    {
        Id = Id, BasePreset = BasePreset, DisplayName = DisplayName, Edge = this,
        Overrides = new BuildingOverrides { Minimum = Minimum, HardLimit = HardLimit },
    };

    public EdgePieceDef Clone()
    {
        // MemberwiseClone copies only the references of Pier and Model, so both are cloned next;
        // otherwise the copy and the original would share them and an edit to one would show in
        // the other.
        var copy = (EdgePieceDef)MemberwiseClone();
        copy.Pier = Pier?.Clone();
        copy.Model = Model?.Clone();
        return copy;
    }

    /// <summary>
    /// E.g. "BoundaryCoastal03 (Straight, pier)", or "BoundaryCoastal03 (Corner, off)" when
    /// disabled.
    /// </summary>
    public override string ToString() => $"{Id} ({Role}{(Enabled ? "" : ", off")}{(Pier != null ? ", pier" : "")})";
}
