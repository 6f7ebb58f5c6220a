using SodApi;

namespace SodApi.Tests;

/// <summary>The end of the run: the game quits before the plugins unload.</summary>
[Collection("Quit")]
public class QuitTests
{
    [Fact]
    public void SodApiReportsQuittingOnceWhenTheGameQuits()
    {
        int quitting = 0;
        using var sub = Sod.Game.Quitting.Subscribe(_ => quitting++);
        UnityEngine.StandIn.Quit();   // what GameHost does after its last frame
        Assert.Equal(1, quitting);
    }
}
