namespace CustomBuildings.Shared;

/// <summary>A pier over an edge piece: how it attaches and the boxes and ramps it is made of.</summary>
public class PierDef
{
    public PierAttach Attach { get; set; } = PierAttach.Wall;

    public WallRailingGap RailingGap { get; set; } = WallRailingGap.Cut;

    public List<PierBox> Boxes { get; set; } = new();

    public List<PierRamp> Ramps { get; set; } = new();

    /// <summary>A deep copy: the boxes and ramps are structs, so new lists copy them.</summary>
    public PierDef Clone()
    {
        var copy = (PierDef)MemberwiseClone();
        copy.Boxes = new List<PierBox>(Boxes ?? new());
        copy.Ramps = new List<PierRamp>(Ramps ?? new());
        return copy;
    }
}
