namespace SodApi;

/// <summary>
/// <c>Sod.Random</c>'s wiring: the "shared by every mod in this city" stream.
/// Its one piece of state is <see cref="RandomCity"/>'s save key, primed when
/// the world is ready and dropped when the world is unloaded, so a new save
/// re-reads it.
/// </summary>
internal sealed class RandomModule : IKitModule
{
    public int Order => 50;

    public void Init()
    {
        // Run.Before on both events, so other handlers of WorldReady see this save's key and not
        // the previous one.
        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ => RandomCity.Prime(), Run.Before);
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => RandomCity.Forget(), Run.Before);
    }
}
