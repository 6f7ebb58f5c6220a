using System;
using BepInEx.Configuration;

namespace SodApi;

internal static class KitConfig
{
    /// <summary>
    /// Null until Bind runs; IsDev reads false in that state.
    /// </summary>
    internal static ConfigEntry<bool>? DevMode, Loopback;
    internal static void Bind(ConfigFile cfg)
    {
        DevMode = cfg.Bind("Development", "DevMode", false,
            "Strict checks for mod authors: shared-state writes from mirrored event handlers throw instead of being dropped, and more diagnostics are logged.");
        Loopback = cfg.Bind("Development", "LoopbackCoop", false,
            "Test co-op on one PC: you host a simulated session with a second player (id 2). Messages your mods send to others (ToAll, ToOthers, ToPlayer(2)) come back as if player 2 sent them; commands, shared state and SOD API's internal traffic are not echoed.");
    }
    internal static bool IsDev => DevMode?.Value ?? false;
}

// The mirrored-handler write gate: every place a mod mutates shared state checks it is allowed.
internal static class SharedWrites
{
    // False (and logged) if the write should be dropped. Dev mode makes this throw instead, so authors see the bug.
    internal static bool Allow(ModContext mod, string what)
    {
        // Outside a mirror scope every write is allowed.
        if (!ExecScope.InMirror) return true;
        var msg = $"Write to shared state '{what}' from a Run.Everywhere handler of '{ExecScope.MirrorEvent}' reacting to another machine's event was dropped, " +
                  "because every machine would apply it (double counting). Subscribe with Run.Authority or Run.Owner, or wrap in Sod.Session.WriteAnyway(reason).";
        if (KitConfig.IsDev) throw new InvalidOperationException(msg);
        (mod ?? ModRegistry.Unknown).Log.Once("mirror-write:" + what, msg);
        return false;
    }
}
