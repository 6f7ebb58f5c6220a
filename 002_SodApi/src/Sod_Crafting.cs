using System.Collections.Generic;

namespace SodApi;

/// <summary>
/// Machine-agnostic modded recipes.
/// </summary>
public static partial class Sod
{
    /// <summary>
    /// Both lookups delegate to CraftEngine. All spans every registered mod, and At narrows the
    /// result to one station preset name.
    /// </summary>
    public static class Crafting
    {
        /// <summary>Every modded recipe across all registered mods.</summary>
        public static IReadOnlyList<ModRecipe> All => CraftEngine.All();

        /// <summary>Modded recipes for one machine preset (by name).</summary>
        public static IReadOnlyList<ModRecipe> At(string stationPreset)
            => CraftEngine.AtStation(stationPreset, true);
    }
}
