using System.Collections.Generic;

namespace SodApi;

public static partial class Sod
{
    /// <summary>Reputation: registered factions and their members.</summary>
    public static class Reputation
    {
        /// <summary>Every registered faction.</summary>
        public static IReadOnlyList<ModFaction> All => ReputationEngine.All();

        /// <summary>Find a faction by key.</summary>
        public static ModFaction? Find(string key) => ReputationEngine.Find(key);

        /// <summary>Factions a citizen belongs to.</summary>
        public static IReadOnlyList<ModFaction> Of(CitizenRef citizen)
        {
            // Each call builds a new list in the order ReputationEngine.All() gives. It is empty
            // when the citizen belongs to no faction.
            var results = new List<ModFaction>();
            foreach (ModFaction f in ReputationEngine.All()) if (f.IsMember(citizen)) results.Add(f);
            return results;
        }
    }
}
