using System;

namespace SodApi;

// One event for "the host's data arrived". This fires once per world, when the data is there.
internal static class HostData
{
    private static bool _raised;

    internal static void Check()
    {
        // _raised limits this to once per world. WorldUnloaded clears it, so the next world raises
        // it again.
        if (_raised || !Sod.Session.HostDataReady) return;
        _raised = true;
        Sod.Session.HostDataArrivedEvent.Raise(new GameEventArgs().Stamp(Origin.Local, PlayerRef.None, Sod.Session.IsAuthority));
    }

    internal static void Init()
    {
        // If the data is not ready at world-ready, Check does nothing until it is called again.
        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ => Check());
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => _raised = false);
    }
}

internal sealed class HostDataKitModule : IKitModule
{
    public int Order => 12;
    public void Init() => HostData.Init();
}
