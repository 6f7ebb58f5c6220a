using System;
using System.Collections.Generic;

namespace SodApi.Net.Abstractions
{
    /// <summary>
    /// Arbitrary-key rule store carried host → client.
    ///
    /// Rule keys are namespaced by the declaring mod: "court.caseThreshold". The host is the sole authority;
    /// client writes return false.
    /// </summary>
    public interface ICoopSession
    {
        // ---- Rules ----

        /// <summary>Host: writes and replicates to every client. Client: returns false.</summary>
        bool SetRule(string key, string value);

        /// <summary>Returns null for unset rules; callers treat null as "defaults apply".</summary>
        string GetRule(string key);

        /// <summary>Fires when a rule changes.</summary>
        event Action<string /* key */> RuleChanged;

        // ---- Mod tier policy ----

        /// <summary>Full-tier mods present on this peer.</summary>
        IReadOnlyCollection<string> EnabledMods { get; }

        /// <summary>
        /// Fires when the EnabledMods set changes. The event carries no payload, so handlers
        /// re-read EnabledMods to learn the new set instead of relying on a copy taken earlier.
        /// </summary>
        event Action EnabledModsChanged;

        // ---- Case hooks ----

        /// <summary>
        /// Fires when a case is judged.
        ///
        /// Payload: (playerId, crimeSlug, guilty, sentenceMinutesApplied).
        /// </summary>
        event Action<ushort, string, bool, int> CaseJudged;
    }
}
