/*
 * Two string-keyed maps: integer ids, and original string values.
 */
namespace NewLife;

public sealed class PlacesState
{
    public Dictionary<string, int> Ids { get; set; } = new();
    public Dictionary<string, string> Originals { get; set; } = new();
}
