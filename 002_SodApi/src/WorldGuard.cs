using System;
using System.Runtime.CompilerServices;
using BepInEx.Logging;

namespace SodApi;

/// <summary>
/// Defensive world reads: a read that fails on the current game build is logged once and answered with
/// its fallback instead of taking the host down.
/// </summary>
internal static class WorldGuard
{
    /// <summary>
    /// Record why a report read failed and return its fallback. The exception's type and message are
    /// logged once per member.
    /// </summary>
    internal static T Fail<T>(Exception ex, T fallback, [CallerMemberName] string member = "")
    {
        try
        {
            Exception shown = Guard.Unwrap(ex);
            // The key includes the member name, so each read logs once however often it fails.
            // Callers passing the same name share one entry.
            Kit.Self?.Log.Once("world-fail:" + member, $"SOD API: '{member}' failed on this game build and returned a default value: {shown.GetType().Name}: {shown.Message}", LogLevel.Warning);
        }
        catch { }   // a failing report must never take the read path down with logging
        // The fallback is returned whether or not the report could be written.
        return fallback;
    }

    /// <summary>
    /// True when the calling thread is not the main thread, recording once that the call was ignored
    /// and a default value returned.
    /// </summary>
    internal static bool OffMain(string what)
    {
        // Main-thread calls return false without logging. Only off-thread use is logged, once per
        // what.
        if (MainThreadQueue.IsMain) return false;
        try
        {
            Kit.Self?.Log.Once("world-offmain:" + what, $"SOD API: {what} was used off the main thread; game objects exist only on the main thread, so a default value was returned.", LogLevel.Warning);
        }
        catch { }   // never let the guard take the call path down with it
        return true;
    }

}
