using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

public static partial class Sod
{
    public static partial class Content
    {
        /// <summary>Declare a murder MO.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModMurderMO MurderMO(string id, Action<MurderMOBuilder> configure)
            => MurderMORegistry.Declare(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, configure);

        /// <summary>Explicit-ModContext overload of MurderMO.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModMurderMO MurderMO(ModContext mod, string id, Action<MurderMOBuilder> configure)
            => MurderMORegistry.Declare(mod ?? ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id,
                configure);

        /// <summary>Declared murder MOs and the murder system's availability.</summary>
        public static class MurderMOs
        {
            /// <summary>Every declared murder MO across mods.</summary>
            public static IReadOnlyList<ModMurderMO> All => MurderMORegistry.All;

            /// <summary>Find a murder MO: the calling assembly's mod first, else any. Null when
            /// unknown.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ModMurderMO Find(string idOrPresetName)
            {
                // Null, empty or whitespace input returns null without any lookup.
                if (string.IsNullOrWhiteSpace(idOrPresetName)) return null;
                // Trimming means " x " finds the same entry as "x".
                string key = idOrPresetName.Trim();
                // The calling assembly's mod is searched first, then every mod. NoInlining keeps
                // GetCallingAssembly reporting the real caller; if inlined, the caller's caller
                // could be reported.
                return MurderMORegistry.Find(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), key)
                    ?? MurderMORegistry.Find(key);
            }

            /// <summary>The game's own murder MO names.</summary>
            public static IReadOnlyList<string> GameNames => MurderMORegistry.GameNames();

            public static IReadOnlyList<string> Missing => MurderGuard.Missing;

            /// <summary>
            /// Both MurderDirector and MurderGuard must report no failure.
            /// </summary>
            public static bool IsAvailable => MurderDirector.Failure == null && MurderGuard.Failure == null;

            /// <summary>
            /// The director's failure is reported ahead of the guard's. This is null exactly when
            /// IsAvailable is true.
            /// </summary>
            public static string UnavailableReason => MurderDirector.Failure ?? MurderGuard.Failure;
        }
    }
}
