using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

public static partial class Sod
{
    public static partial class Content
    {
        /// <summary>Declare a crime.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModCrime Crime(string id, Action<CrimeBuilder> configure)
            => CrimeEngine.Declare(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, configure);

        /// <summary>Explicit-ModContext overload: the given mod owns the crime; a null mod falls
        /// back to the calling assembly's.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModCrime Crime(ModContext mod, string id, Action<CrimeBuilder> configure)
            => CrimeEngine.Declare(mod ?? ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), id, configure);

        /// <summary>Declared crimes, their runs and their events.</summary>
        public static class Crimes
        {
            /// <summary>
            /// The four crime events share one pattern: the getter returns the engine's event, and
            /// any assignment is discarded.
            /// </summary>
            public static SodEvent<CrimeEventArgs> Staged { get => CrimeEngine.StagedEvent; set { } }

            public static SodEvent<CrimeEventArgs> Discovered { get => CrimeEngine.DiscoveredEvent; set { } }

            public static SodEvent<CrimeEventArgs> Solved { get => CrimeEngine.SolvedEvent; set { } }

            public static SodEvent<CrimeEventArgs> Failed { get => CrimeEngine.FailedEvent; set { } }

            /// <summary>Every declared crime across mods.</summary>
            public static IReadOnlyList<ModCrime> All => CrimeEngine.Definitions;

            /// <summary>Every crime run.</summary>
            public static IReadOnlyList<CrimeRun> Runs => CrimeEngine.Runs;

            /// <summary>Find a crime by id or key, the calling assembly's mod first.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ModCrime Find(string idOrKey)
                => CrimeEngine.FindDef(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), idOrKey);

            /// <summary>The run with <paramref name="runId"/>.</summary>
            public static CrimeRun Run(string runId) => CrimeEngine.FindRun(runId);

            /// <summary>The run bound to <paramref name="case"/>, or null.</summary>
            public static CrimeRun RunOf(Case @case)
            {
                // A null case has no run.
                if (@case is null) return null;
                // This is a linear scan, and the first matching run wins. Runs with no case are
                // skipped.
                foreach (CrimeRun run in CrimeEngine.Runs)
                {
                    Case c = run.Case;
                    // Native pointers are compared so that two managed wrappers of the same case
                    // still match.
                    if (c is not null && c.Pointer == @case.Pointer) return run;
                }
                return null;
            }

            public static IReadOnlyList<string> Missing => CrimeEngine.MissingKeys;

            /// <summary>
            /// IsAvailable and UnavailableReason both read CrimeEngine.Failure, so the reason is
            /// null exactly when crimes are available.
            /// </summary>
            public static bool IsAvailable => CrimeEngine.Failure == null;

            public static string UnavailableReason => CrimeEngine.Failure;
        }
    }
}
