using System;

namespace SodApi;

/// <summary>Opens the event replay window for the host's world marks, ahead of <see cref="EventsKitModule"/>.</summary>
internal sealed class EventsReplayOpenModule : IKitModule
{
    /// <summary>
    /// Keep this below EventsKitModule's 21. Its handlers for the same lights and weather marks are
    /// then registered first, so Enter is set up before the matching Exit.
    /// </summary>
    public int Order => 19;

    public void Init()
    {
        KitChannels.On("sodapi.world.lights", (from, _) => KitReplay.Enter(from));
        KitChannels.On("sodapi.world.weather", WeatherMarks.Open);
        // Reopens a held window on world ready, before EventsKitModule's own world-ready handler
        // closes it again.
        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ => WeatherMarks.OpenPending());
    }
}

/// <summary>Hosts the event store on a kit.</summary>
internal sealed class EventsKitModule : IKitModule
{
    public int Order => 21;

    public void Init()
    {
        KitChannels.On("sodapi.world.lights",
            (_, _) => KitReplay.Exit());
        KitChannels.On("sodapi.world.weather",
            (_, _) => KitReplay.Exit());
        // ClosePending runs before ResetWorld, so the held window closes before the stores are
        // cleared.
        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ => { WeatherMarks.ClosePending(); ResetWorld(); });
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => { ResetWorld(); WeatherMarks.Reset(); KitReplay.Reset(); });
        Sod.Session.ChangedEvent.Subscribe(Kit.Self, _ => SessionChanged());

        KitChannels.On("sodapi.players.events", PlayerEvents.OnReceive);
        KitChannels.On(MurderEvents.Channel, MurderEvents.OnReceive);

        Ticks.AddKit("Events", Tick, 50);
        // Applies the current role at start, so a session already running gets its forwarding
        // without waiting for a change.
        SessionChanged();                  // forwarding mode from the start
    }

    private static void Tick()
    {
        WorldEvents.FrameStart();
        PlayerEvents.Poll();
        try { CaseEvents.Poll(); } catch (Exception ex) { Evt.Fail(ex, "Cases poll"); }
    }

    private static void SessionChanged()
    {
        try { MurderEvents.OnSessionChanged(); } catch (Exception ex) { Evt.Fail(ex, "Murders host forwarding"); }
    }

    private static void ResetWorld()
    {
        PlayerEvents.Reset();
        WorldEvents.Reset();
        CaseEvents.Reset();
        MurderEvents.Reset();
    }
}

/// <summary>The replay window a weather mark opens, held over until the world is ready.</summary>
internal static class WeatherMarks
{
    /// <summary>The world was not loaded when the mark arrived.</summary>
    private static bool _pending;

    /// <summary>The held mark opened the event replay window, and must close it again.</summary>
    private static bool _open;
    private static PlayerRef _from;

    internal static void Open(PlayerRef from, byte[] data)
    {
        KitReplay.Enter(from);
        // Only a host mark that arrives before the world loads is held. The Enter above is paired
        // with the Exit in EventsKitModule's handler for the same mark.
        if (!GameState.WorldReady && from.IsHost)
        {
            _pending = true;
            _from = from;
        }
    }

    internal static void OpenPending()
    {
        // _open stops a second world-ready from entering the window twice before ClosePending
        // runs.
        if (!_pending || _open) return;
        _open = true;
        KitReplay.Enter(_from);
    }

    /// <summary>Closes the window a held mark opened.</summary>
    internal static void ClosePending()
    {
        if (_open) { _open = false; KitReplay.Exit(); }
        _pending = false;
    }

    /// <summary>
    /// This does not Exit. In the unload handler, KitReplay.Reset follows and clears the window
    /// itself.
    /// </summary>
    internal static void Reset() { _pending = false; _open = false; }
}
