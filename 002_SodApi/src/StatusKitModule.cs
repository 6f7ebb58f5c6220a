/*
 * Plugs the illegal-status engine into kit startup, running its Init at order 46.
 */
namespace SodApi;

internal sealed class StatusKitModule : IKitModule
{
    public int Order => 46;                                                            // after Sod.Player (45)
    public void Init() => IllegalStatusEngine.Init();
}
