using System.Collections.Generic;

namespace CustomBuildings.Shared;

/// <summary>The game's three edge pieces (every edge piece is a copy of one of them) and measures of its coastal tiles.</summary>
public static class GameEdgePieces
{
    public const string Straight = "BoundaryCoastal01";
    public const string Platform = "BoundaryCoastal02";
    public const string Corner = "BoundaryCorner01";

    /// <summary>Length of one tile.</summary>
    public const float TileLength = 37.8f;

    /// <summary>Height of the street.</summary>
    public const float StreetY = 0.2f;

    /// <summary>Height of the sea.</summary>
    public const float SeaY = -12f;
    public const float WadeY = -9.6f;

    /// <summary>
    /// Every role but Platform and Corner, including undefined enum values, maps to the straight
    /// piece.
    /// </summary>
    public static string BaseFor(EdgeRole role) => role switch
    {
        EdgeRole.Platform => Platform,
        EdgeRole.Corner => Corner,
        _ => Straight,
    };

    /// <summary>The game's three edge pieces.</summary>
    public static readonly IReadOnlyList<string> All = new[] { Straight, Platform, Corner };
}
