
namespace SodApi;

/// <summary>Wires the job engine into the kit.</summary>
internal sealed class JobsKitModule : IKitModule
{
    /// <summary>
    /// Position among kit modules; Init subscribes the engine to save, world and session events.
    /// </summary>
    public int Order => 51;
    public void Init() => JobsEngine.Init();
}
