using SodApi;

namespace SodApi.Tests;

/// <summary>Mod audio: clips from the mod's folder played through the game's sound engine.</summary>
[Collection("Game")]
public class AudioTests
{
    private static ModContext Mod => TestMod.Instance.Mod;

    /// <summary>Half a second of silence as a WAVE file (8 kHz, 8 bit, mono) in the mod's folder.</summary>
    private static SoundClip Beep()
    {
        var data = new byte[4000];
        using (var w = new BinaryWriter(File.Create(Path.Combine(Mod.PluginDir, "beep.wav"))))
        {
            w.Write("RIFF".ToCharArray()); w.Write(36 + data.Length); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
            w.Write("data".ToCharArray()); w.Write(data.Length); w.Write(data);
        }
        return Mod.Audio.Clip("beep", "beep.wav");
    }

    [Fact]
    public void ClipsPlayAndStop()
    {
        var clip = Beep();
        Assert.Same(clip, Sod.Audio.Find("sodapi.tests/beep"));
        var sound = clip.Play(0.5f);
        Game.Frames(2);
        Assert.True(sound.IsPlaying);
        Assert.Equal(0.5f, clip.Length, 2);
        sound.Stop();
        Game.Frames(2);
        Assert.False(sound.IsPlaying);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]   // in the world: a one-shot where it is made
    public void GameSoundsPlayByName(bool inTheWorld)
    {
        Assert.True(Sod.Audio.Exists("mainButton"));
        var sound = inTheWorld ? Mod.Audio.PlayAt("mainButton", Sod.Player.Position, 0.5f) : Mod.Audio.Play("mainButton", 0.5f);
        Game.Frames(2);
        Assert.True(sound.IsPlaying);
        sound.Stop();
        Game.Frames(2);
        Assert.False(sound.IsPlaying);
    }

    [Theory]
    [InlineData(0.25f, 0.25f)]
    [InlineData(3f, 1f)]            // volumes stay between silence and full
    [InlineData(-1f, 0f)]
    [InlineData(float.NaN, 0.6f)]   // a volume that is no number keeps the one it had
    public void VolumesStayInRange(float set, float level)
    {
        var sound = Beep().Play(0.6f);
        Game.Frames(2);
        sound.Volume = set;
        Game.Frames(2);
        Assert.Equal(level, sound.Volume, 3);
        sound.Stop();
    }
}
