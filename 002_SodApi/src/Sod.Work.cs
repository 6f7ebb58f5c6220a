/*
 * Exposes declared jobs, worker state and three clock requests. Each request finds the calling
 * assembly's mod, replaces an invalid player with the local one, and passes an action string
 * ("in", "break" or "out") to WorkEngine.Request, returning its result. NoInlining keeps each
 * request a real call frame, so Assembly.GetCallingAssembly sees the mod that called it.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

public static partial class Sod
{
    /// <summary>
    /// Jobs, shifts and breaks — clocking in, taking a break and clocking out.
    /// </summary>
    public static class Work
    {
        /// <summary>Every declared job.</summary>
        public static IReadOnlyList<ModJob> Jobs => WorkEngine.AllJobs();

        /// <summary>A worker's work state.</summary>
        public static WorkInfo Of(PlayerRef player = default) => WorkEngine.Info(player.IsValid ? player : PlayerRef.Local);

        /// <summary>Every worker.</summary>
        public static IReadOnlyList<WorkInfo> Workers => WorkEngine.Workers(null);

        /// <summary>Ask to clock in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ClockIn(PlayerRef player = default) => WorkEngine.Request(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), "in", player.IsValid ? player : PlayerRef.Local, null, 0);
        /// <summary>
        /// Same path as ClockIn, with the "break" action.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TakeBreak(PlayerRef player = default) => WorkEngine.Request(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), "break", player.IsValid ? player : PlayerRef.Local, null, 0);
        /// <summary>
        /// Same path as ClockIn, with the "out" action.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ClockOut(PlayerRef player = default) => WorkEngine.Request(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), "out", player.IsValid ? player : PlayerRef.Local, null, 0);
    }
}
