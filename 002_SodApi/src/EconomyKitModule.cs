/*
 * Kit module whose Init starts EconomyEngine, with Order 50.
 */
namespace SodApi;

internal sealed class EconomyKitModule : IKitModule
{
    public int Order => 50;
    public void Init() => EconomyEngine.Init();
}
