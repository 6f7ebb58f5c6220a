using BepInEx;
using BepInEx.Unity.IL2CPP;
using SodApi;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("SodApi.Tests.ReloadLast", "SodApi.Tests")]

namespace SodApi.Tests;

/// <summary>
/// Starts SOD API as examples/GameHost does: BepInEx's paths in a temp folder, the IL2CPP chainloader with SodApiPlugin
/// and the test mod, the stand-in game booted, the city loaded, frames run until the world is ready. The game is
/// process-global: it starts once, for the first collection, and stays up for the next.
/// </summary>
public sealed class Game
{
    private static IL2CPPChainloader _loader;
    public IL2CPPChainloader Loader => _loader;

    public Game()
    {
        if (_loader != null) return;
        _loader = new IL2CPPChainloader();
        var root = Path.Combine(Path.GetTempPath(), "sodapi-tests-" + Guid.NewGuid().ToString("N"));
        Paths.SetExecutablePath(Path.Combine(root, "SOD.exe"), Path.Combine(root, "BepInEx"));
        Directory.CreateDirectory(Paths.ConfigPath);
        UnityEngine.Application.persistentDataPath = Path.Combine(root, "data");
        IL2CPPChainloader.Instance = _loader;
        foreach (var type in new[] { typeof(SodApiPlugin), typeof(TestMod) })
        {
            var meta = MetadataHelper.GetMetadata(type);
            _loader.Plugins[meta.GUID] = new PluginInfo { Metadata = meta, TypeName = type.FullName, Location = type.Assembly.Location };
        }
        _loader.Execute();
        StandInGame.Boot();
        Frames(10);
        StandInGame.LoadCity();
        for (int i = 0; i < 600 && !Sod.Game.IsWorldReady; i++) Frames(1);
        Assert.True(Sod.Game.IsWorldReady, "the world did not get ready");
    }

    /// <summary>Runs n frames of 1/60 s.</summary>
    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) StandInGame.Frame(1f / 60f);
    }

    /// <summary>Runs frames at about real speed until done holds (for work SOD API paces by the real clock).</summary>
    public static bool FramesUntil(Func<bool> done, double seconds = 3)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) { Frames(1); Thread.Sleep(15); }
        return done();
    }
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<Game> { }

/// <summary>Tests that load the city again run after all others.</summary>
[CollectionDefinition("Reload")]
public sealed class ReloadCollection : ICollectionFixture<Game> { }

/// <summary>Quitting the game, as GameHost does at the end, comes after those.</summary>
[CollectionDefinition("Quit")]
public sealed class QuitCollection : ICollectionFixture<Game> { }

public sealed class ReloadLast : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName == "Quit").ThenBy(c => c.DisplayName == "Reload");
}

/// <summary>The test mod: registers through SodPlugin's Load and declares what the tests use in OnLoad.</summary>
[BepInPlugin("sodapi.tests", "SodApi Tests", "1.0.0")]
[BepInDependency("sodapi.core", BepInDependency.DependencyFlags.HardDependency)]
[SodMod(MinApi = "0.8")]
public sealed class TestMod : SodPlugin<TestMod>
{
    public int WorldReadyCount;

    protected override void OnLoad()
    {
        Sod.Game.WorldReady.Subscribe(_ => WorldReadyCount++);
        Sod.Content.Item("stash-coin", "Stash coin", b => b.Like("Soda").WorldSpawn(ItemPlacement.Homes, 2, 3));
    }
}
