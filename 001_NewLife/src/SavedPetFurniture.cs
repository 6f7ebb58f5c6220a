using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NewLife;

// A piece of pet furniture as saved with a home: its preset, position, angle, scale, offsets,
// wall covers and whether it is stored.
public sealed class SavedPetFurniture
{
    public string Preset { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public int Angle { get; set; }
    /// <summary>
    /// Defaults to 1, so a save without a Scale value loads the piece at full size rather than
    /// zero.
    /// </summary>
    public float Scale { get; set; } = 1f;
    public float OffX { get; set; }
    public float OffY { get; set; }
    public float OffZ { get; set; }
    public List<string> Covers { get; set; } = new();
    public bool Stored { get; set; }
}
