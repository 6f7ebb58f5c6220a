using BepInEx;
using BepInEx.Unity.IL2CPP;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("CustomBuildings.Tests.GameFirst", "CustomBuildings.Tests")]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomBuildings.Tests;

/// <summary>
/// Starts CustomBuildings as examples/GameHost does: BepInEx's paths in a temp folder, the plugin's own folder (the one
/// its DLL is in: here the tests' output folder) with the files the game tests read, the IL2CPP chainloader with the
/// plugin, the stand-in game booted and its city loaded. The game is process-global: it starts once, before the other
/// tests (which set up game objects of their own).
/// </summary>
public sealed class Game
{
    /// <summary>Every line the plugin logged.</summary>
    public static readonly List<string> Log = new();

    /// <summary>The files of the plugin's folder: an edge piece with a pier of a box and a ramp; a place, and one based on a missing place.</summary>
    private static readonly Dictionary<string, string> Files = new()
    {
        ["Edge/TestPier/piece.json"] = """
            { "Id": "TestPier", "Role": "Straight", "Minimum": 1, "HardLimit": 1,
              "Pier": { "Attach": "Wall", "RailingGap": "Cut",
                "Boxes": [ { "Part": "Deck", "A0": -2, "A1": 2, "U0": 0, "U1": 8, "Y0": -0.5, "Y1": 0, "Solid": true, "Visible": true } ],
                "Ramps": [ { "Part": "Stairs", "A0": 0, "U0": 8, "Y0": 0, "A1": 0, "U1": 12, "Y1": -3, "Width": 2, "Thick": 0.25, "Visible": true } ] } }
            """,
        ["Places/test.json"] = """{ "Places": [ { "Id": "TestShop", "BasedOn": "shop" }, { "Id": "TestLostPlace", "BasedOn": "NoSuchPlace" } ] }""",
    };

    public Game()
    {
        if (IL2CPPChainloader.Instance != null) return;
        var root = Path.Combine(Path.GetTempPath(), "cbgame-" + Guid.NewGuid().ToString("N"));
        Paths.SetExecutablePath(Path.Combine(root, "SOD.exe"), Path.Combine(root, "BepInEx"));
        Directory.CreateDirectory(Paths.ConfigPath);
        var dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!;
        foreach (var (file, text) in Files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file))!);
            File.WriteAllText(Path.Combine(dir, file), text);
        }
        var loader = new IL2CPPChainloader();
        IL2CPPChainloader.Instance = loader;
        var meta = MetadataHelper.GetMetadata(typeof(Plugin));
        loader.Plugins[meta.GUID] = new PluginInfo { Metadata = meta, TypeName = typeof(Plugin).FullName, Location = typeof(Plugin).Assembly.Location };
        loader.Execute();
        Plugin.L.LogEvent += (_, e) => { lock (Log) Log.Add(e.ToString()); };
        StandInGame.Boot();
        for (int i = 0; i < 610 && !PierBuilder.CityReady(); i++)
        {
            if (i == 10) StandInGame.LoadCity();   // the main menu settles for a few frames first
            StandInGame.Frame(1f / 60f);
        }
        Assert.True(PierBuilder.CityReady(), "the city did not load");
    }
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<Game> { }

/// <summary>The game starts before the tests that set up game objects of their own.</summary>
public sealed class GameFirst : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName != "Game");
}
