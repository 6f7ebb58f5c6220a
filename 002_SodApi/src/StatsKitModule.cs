namespace SodApi;

/// <summary>
/// Plugs the stats engine into kit start-up at order 54.
/// </summary>
internal sealed class StatsKitModule : IKitModule
{
    public int Order => 54;                                                            // after the player surface they ride
    public void Init() => StatsEngine.Init();
}
