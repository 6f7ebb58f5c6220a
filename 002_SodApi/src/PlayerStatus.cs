/*
 * Holds a snapshot of the player's legal flags, fines, effects and modifiers, which only this
 * assembly can create and fill in; ToString reports "not ready" until IsReady is set.
 */
using System;
using System.Collections.Generic;
using SodApi.Net;
using SodApi.Net.Abstractions;

namespace SodApi
{
    /// <summary>
    /// A player's legal status as the game sees it.
    /// </summary>
    public sealed class PlayerStatus
    {
        /// <summary>
        /// Internal, so other assemblies cannot construct an instance.
        /// </summary>
        internal PlayerStatus()
        {
        }

        /// <summary>False until the status has been filled in.</summary>
        public bool IsReady { get; internal set; }

        public bool IsIllegal { get; internal set; }
        public IllegalReason Reasons { get; internal set; }

        public bool IsTrespassing { get; internal set; }
        /// <summary>
        /// ToString prints this after the flag, as in "trespass=True/2".
        /// </summary>
        public int TrespassLevel { get; internal set; }

        public bool IsIllegalAction { get; internal set; }

        public bool IsWanted { get; internal set; }

        public int Fines { get; internal set; }

        /// <summary>
        /// Effects and Modifiers start as empty arrays, so a fresh instance has Count 0.
        /// </summary>
        public IReadOnlyList<string> Effects { get; internal set; } = Array.Empty<string>();
        public IReadOnlyList<IllegalModifier> Modifiers { get; internal set; } = Array.Empty<IllegalModifier>();

        public override string ToString() =>
            IsReady
                ? $"illegal={IsIllegal} ({Reasons}), trespass={IsTrespassing}/{TrespassLevel}, action={IsIllegalAction}, wanted={IsWanted}, fines={Fines}, mods={Modifiers.Count}"
                : "not ready";
    }
}
