namespace SodApi;

// Boot step: initializes the network service.
internal sealed class NetModule : IKitModule
{
    /// <summary>
    /// Sort key among boot modules; changing it moves when NetService.Init runs relative to the
    /// others.
    /// </summary>
    public int Order => -40;

    public void Init() => NetService.Init();
}
