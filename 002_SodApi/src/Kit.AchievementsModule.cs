/*
 * Starts the achievements engine during kit start-up, at order 56.
 */
namespace SodApi;

internal sealed class AchievementsKitModule : IKitModule
{
    public int Order => 56;
    public void Init() => AchievementsEngine.Init();
}
