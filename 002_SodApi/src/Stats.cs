using System.Collections.Generic;

namespace SodApi;

public static partial class Sod
{
    /// <summary>Character statistics registered by mods.</summary>
    public static class Stats
    {
        /// <summary>Every registered stat.</summary>
        public static IReadOnlyList<ModStat> All => StatsEngine.AllStats();

        /// <summary>Find a stat by key.</summary>
        public static ModStat? Find(string key) => StatsEngine.Find(key);
    }
}
