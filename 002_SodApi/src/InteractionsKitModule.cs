
namespace SodApi;

/// <summary>Wires the interactions surface to the world's lifetime.</summary>
internal sealed class InteractionsKitModule : IKitModule
{
    public int Order => 62;

    public void Init()
    {
        // Runs immediately on unload, so the long-action and injection state is dropped together
        // with the world's objects.
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, (GameEventArgs _) => ActionRuntime.OnWorldGone(), Run.Immediate);
    }
}
