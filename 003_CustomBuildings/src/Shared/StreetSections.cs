namespace CustomBuildings.Shared;

/// <summary>
/// The kinds of street piece.
/// </summary>
public static class StreetSections {

    /// <summary>Every kind a piece may have.</summary>
    public static readonly string[] All = {
        "streetLong", "streetShort", "streetInsideCorner", "streetJunctionCorner", "streetOutsideCorner",
        "joinerLong", "joinerShort",
    };

    /// <summary>The kind's name in the mod's own screens.</summary>
    public static string Label(string s) => s switch {
        "streetLong"           => "Street, long stretch",
        "streetShort"          => "Street, short stretch",
        "streetInsideCorner"   => "Street, inside corner",
        "streetJunctionCorner" => "Street, junction corner",
        "streetOutsideCorner"  => "Street, outside corner",
        "joinerLong"           => "Joiner, long",
        "joinerShort"          => "Joiner, short",
        _ => s,
    };
}
