using SodApi;

namespace SodApi.Tests;

/// <summary>Television: programmes a mod puts on the city's channel, and the game's picture put back after.</summary>
[Collection("Game")]
public class TvTests
{
    private static ModContext Mod => TestMod.Instance.Mod;
    private const string Screen = "_EmissiveColorMap";

    /// <summary>The city's first channel, showing a cell of its show's picture sheet on every television.</summary>
    private static SessionData.TelevisionChannel Channel() => SessionData.Instance.televisionChannels[0];

    /// <summary>A programme with a one-pixel picture from the mod's folder (text cards need the system's font renderer).</summary>
    private static TvProgramme Show(string id)
    {
        File.WriteAllBytes(Path.Combine(Mod.PluginDir, "tv.png"), Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
        return Mod.Tv.Programme(id, p => p.Title("Weather").Image("tv.png"));
    }

    [Fact]
    public void ProgrammesGoOnAirAndTheGamesPictureComesBack()
    {
        var channel = Channel();
        var screen = channel.broadcastMaterialInstanced;
        var weather = Show("weather");
        Assert.True(weather.Air(GameSpan.FromHours(1)));
        Assert.True(Game.FramesUntil(() => weather.IsOnAir));
        Assert.NotSame(channel.currentShow.spriteSheet, screen.GetTexture(Screen));
        Assert.Equal(1, screen.GetTexture(Screen).width);
        Assert.True(weather.Stop());
        Assert.True(Game.FramesUntil(() => !weather.IsOnAir));
        Assert.Same(channel.currentShow.spriteSheet, screen.GetTexture(Screen));
    }

    [Theory]
    [InlineData(1, 1, 0, 1f, 1f, 0f, 0f)]
    [InlineData(4, 2, 5, 0.25f, 0.5f, 0.25f, 0f)]   // rows count from the top, offsets from the bottom
    [InlineData(4, 2, 2, 0.25f, 0.5f, 0.5f, 0.5f)]
    public void TheGamesPictureIsPutBackAtItsCellOfTheSheet(int width, int height, int index, float sx, float sy, float ox, float oy)
    {
        var channel = Channel();
        (channel.currentShow.indexWidth, channel.currentShow.indexHeight, channel.currentImageIndex) = (width, height, index);
        var news = Show("cell" + width + index);
        news.Air(GameSpan.FromHours(1));
        Assert.True(Game.FramesUntil(() => news.IsOnAir));
        news.Stop();
        Assert.True(Game.FramesUntil(() => !news.IsOnAir));
        var screen = channel.broadcastMaterialInstanced;
        Assert.Equal((sx, sy, ox, oy), (screen.GetTextureScale(Screen).x, screen.GetTextureScale(Screen).y, screen.GetTextureOffset(Screen).x, screen.GetTextureOffset(Screen).y));
    }
}
