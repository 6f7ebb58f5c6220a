using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using SodApi;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NewLife.Tests;

/// <summary>
/// Starts SOD API, NewLife and CustomBuildings as examples/GameHost does: BepInEx's paths in a temp folder, the IL2CPP
/// chainloader with the plugins, the stand-in game booted, its menu up for a few seconds, the city loaded, frames run
/// until the world is ready. The game is process-global, so every test shares it (one collection).
/// </summary>
public sealed class Game
{
    /// <summary>Every line the BepInEx log got.</summary>
    public static readonly List<string> Log = new();

    public Game()
    {
        if (IL2CPPChainloader.Instance != null) return;
        var root = Path.Combine(Path.GetTempPath(), "newlife-tests-" + Guid.NewGuid().ToString("N"));
        Paths.SetExecutablePath(Path.Combine(root, "SOD.exe"), Path.Combine(root, "BepInEx"));
        Directory.CreateDirectory(Paths.ConfigPath);
        Logger.Listeners.Add(new LogList());
        // The game's notifications show nowhere in the stand-in; the log keeps them as "[Note] ...".
        var harmony = new HarmonyLib.Harmony("newlife.tests");
        harmony.Patch(typeof(InterfaceController).GetMethod(nameof(InterfaceController.NewGameMessage)),
            prefix: new HarmonyLib.HarmonyMethod(typeof(Game).GetMethod(nameof(Note), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
        var loader = new IL2CPPChainloader();
        IL2CPPChainloader.Instance = loader;
        foreach (var type in new[] { typeof(SodApiPlugin), typeof(Plugin), typeof(CustomBuildings.Plugin) })
        {
            var meta = MetadataHelper.GetMetadata(type);
            loader.Plugins[meta.GUID] = new PluginInfo { Metadata = meta, TypeName = type.FullName, Location = type.Assembly.Location };
        }
        loader.Execute();
        StandInGame.Boot();
        // The popup's text is kept by the prefix below.
        harmony.Patch(typeof(PopupMessageController).GetMethod(nameof(PopupMessageController.PopupMessage)),
            prefix: new HarmonyLib.HarmonyMethod(typeof(Game).GetMethod(nameof(Popup), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
        for (int i = 0; i < 10; i++) { Frames(1); Thread.Sleep(300); }
        StandInGame.LoadCity();
        for (int i = 0; i < 600 && !Sod.Game.IsWorldReady; i++) Frames(1);
        Assert.True(Sod.Game.IsWorldReady, "the world did not get ready");
        // NewLife's welcome asks how to start: the detective (stay yourself, a home, 1,000 Crows).
        // SOD API's ticks run on the wall clock: the welcome comes a few real seconds after the load.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!PopupMessageController.Instance.active && clock.Elapsed.TotalSeconds < 15) { Frames(1); Thread.Sleep(10); }
        Assert.Contains("Welcome to NewLife", Play.PopupTitle);
        Play.Answer(0);
        StartMoney = Sod.Player.Money;
    }

    /// <summary>The money right after the start was chosen.</summary>
    public static int StartMoney;

    /// <summary>Runs n frames of 1/60 s.</summary>
    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) StandInGame.Frame(1f / 60f);
    }

    /// <summary>The text of the popup shown last.</summary>
    public static string PopupText = "";
    private static void Popup(string mainTextPreWrittenOverride) => PopupText = mainTextPreWrittenOverride;
    private static void Note(string newMessage) { lock (Log) Log.Add("[Note] " + newMessage); }

    private sealed class LogList : ILogListener
    {
        public LogLevel LogLevelFilter => LogLevel.All;
        public void LogEvent(object sender, LogEventArgs e) { lock (Log) Log.Add(e.ToString()); }
        public void Dispose() { }
    }
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<Game> { }
