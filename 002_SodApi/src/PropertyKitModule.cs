namespace SodApi;

/// <summary>
/// Starts the property kit.
/// </summary>
internal sealed class PropertyKitModule : IKitModule {
    public int Order => 58;

    /// <summary>
    /// Sets up saving, the network channel and the day tick. The menu waits for the first declared
    /// listing.
    /// </summary>
    public void Init() => PropertyEngine.Init();
}
