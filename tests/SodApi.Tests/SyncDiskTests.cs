using SodApi;

namespace SodApi.Tests;

/// <summary>Sync disks a mod declares: copied into the game's sync-disk list from a game disk.</summary>
[Collection("Game")]
public class SyncDiskTests
{
    private static ModContext Mod => TestMod.Instance.Mod;

    [Fact]
    public void DeclaredDiskJoinsTheGameWithTheGameDisksItem()
    {
        var disk = Sod.Content.SyncDisk(Mod, "night-owl", b => b.Name("Night Owl").Price(750)
            .Option("Awake", "Stay up", o => o.Game(SyncDiskPreset.Effect.NoLoitering, 2f)));
        Assert.True(Game.FramesUntil(() => disk.IsRegistered), "the disk did not join the game");
        SyncDiskPreset game = Toolbox.Instance.allSyncDisks[0];
        Assert.Contains(disk.Preset, Toolbox.Instance.allSyncDisks.ToArray());
        Assert.Same(game.interactable, disk.Preset.interactable);
        Assert.Equal(750, disk.Preset.price);
        Assert.Equal(2f, disk.Preset.mainEffect1Value);
        Assert.Same(disk, Sod.Content.SyncDisks.Find("night-owl"));

        // Given to the player: a copy of the disk's item appears in front of them.
        var given = disk.Give();
        Assert.NotNull(given);
        Assert.Same(game.interactable, given.preset);
    }

    [Theory]
    [InlineData(false)]   // no game effect and no callbacks
    [InlineData(true)]    // a base value alone
    public void AnOptionNeedsAGameEffectOrCallbacks(bool withValue)
    {
        Assert.Throws<InvalidOperationException>(() => Sod.Content.SyncDisk(Mod, "empty-" + withValue,
            b => b.Option("Nothing", "", o => { if (withValue) o.Value(1f); })));
        Assert.Null(Sod.Content.SyncDisks.Find("empty-" + withValue));
    }
}
