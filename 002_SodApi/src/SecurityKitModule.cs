
/*
 * A kit module whose Init simply hands off to SecurityEngine.Init.
 */
namespace SodApi;

internal sealed class SecurityKitModule : IKitModule
{
    public int Order => 81;
    public void Init() => SecurityEngine.Init();
}
