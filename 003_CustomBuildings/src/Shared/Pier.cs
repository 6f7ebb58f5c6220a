/*
 * Enums and two plain structs for pier pieces: a box spans three coordinate ranges, while a ramp
 * runs between two points with a width and thickness.
 */
namespace CustomBuildings.Shared;

public enum EdgeRole { Straight = 0, Platform, Corner }

public enum PierAttach { Wall = 0, Platform }

public enum PierPart { Deck = 0, Stairs, Post, Rail, Bollard, Lamp }

public enum WallRailingGap { Cut = 0, StepsOver }

/// <summary>
/// Zero-initialized, an instance is a Deck box with Solid and Visible false.
/// </summary>
public struct PierBox {
    public PierPart Part;
    public float A0;
    public float A1;
    public float U0;
    public float U1;
    public float Y0;
    public float Y1;
    public bool Solid;
    public bool Visible;
}

public struct PierRamp {
    public PierPart Part;
    public float A0;
    public float U0;
    public float Y0;
    public float A1;
    public float U1;
    public float Y1;
    public float Width;
    public float Thick;
    public bool Solid;
    public bool Visible;
}
