using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace CustomBuildings;

internal static partial class Places
{
    /// <summary>Floor name → the units of its plan ("a_d"), each by its address type ("p_n"), read once.</summary>
    private static readonly Dictionary<string, List<string>> Units = new(System.StringComparer.Ordinal);

    /// <summary>
    /// The number of the address on its floor as the editor numbers it: its unit's place (from 1) in
    /// the floor plan's list. The game's addresses are matched to the plan's units by address type in
    /// order: the k-th address of a type on the floor is the k-th unit of that type in the plan.
    /// 0 or less when it can't be told, with the reason in <paramref name="how"/>.
    /// </summary>
    internal static int AddressIndex(NewAddress ad, out string how)
    {
        var floor = ad?.floor;
        if (floor == null) { how = "not on a floor"; return 0; }
        if (!Units.TryGetValue(floor.floorName ?? "", out var units))
        {
            var text = ContentLoader.FloorText(floor.floorName ?? "");
            if (text == null) { how = $"'{floor.floorName}' isn't a floor plan of this mod"; return 0; }
            units = (JsonNode.Parse(text)?["a_d"] as JsonArray ?? new JsonArray())
                .Select(a => a?["p_n"] is JsonValue v && v.TryGetValue<string>(out var n) ? n : "").ToList();
            Units[floor.floorName] = units;
        }
        string type = ad!.preset?.name ?? "";
        int k = 0;
        if (floor.addresses != null)
            foreach (NewAddress other in floor.addresses)
            {
                if (other == null) continue;
                if (other.Pointer == ad.Pointer) break;
                if ((other.preset?.name ?? "") == type) k++;
            }
        for (int i = 0, seen = 0; i < units.Count; i++)
            if (units[i] == type && seen++ == k) { how = $"unit {k + 1} of type {type}"; return i + 1; }
        how = $"the plan has no unit {k + 1} of type '{type}'";
        return -1;
    }
}
