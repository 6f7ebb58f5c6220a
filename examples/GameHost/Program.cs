// The start: does BepInEx's part for the plugins in the stand-in game. The game, BepInEx and Unity are stand-ins
// (stubs/): this host points BepInEx's paths at a folder of its own, loads the plugins as BepInEx's IL2CPP
// chainloader does, shows the BepInEx log on the console, lets the game stand-in load its small city, runs frames and
// unloads the plugins.
//   dotnet run --project examples/GameHost -- --frames 600 [--host PORT | --join PORT]
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

int frames = -1, host = 0, join = 0;
for (int i = 0; i < args.Length - 1; i++)
    if (args[i] == "--frames") frames = int.Parse(args[i + 1]);
    else if (args[i] == "--host") host = int.Parse(args[i + 1]);
    else if (args[i] == "--join") join = int.Parse(args[i + 1]);

var root = Path.Combine(Directory.GetCurrentDirectory(), "run");
Paths.SetExecutablePath(Path.Combine(root, "SOD.exe"), Path.Combine(root, "BepInEx"));
Directory.CreateDirectory(Paths.ConfigPath);
Logger.Listeners.Add(new ConsoleListener());
var log = Logger.CreateLogSource("GameHost");

// BepInEx finds the plugins in plugins/<plugin>/ and resolves their references from those folders.
CopyTree(Path.Combine(AppContext.BaseDirectory, "plugins"), Paths.PluginPath);
AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
{
    var file = new AssemblyName(e.Name).Name + ".dll";
    var found = Directory.GetFiles(Paths.PluginPath, file, SearchOption.AllDirectories).FirstOrDefault();
    return found == null ? null : Assembly.LoadFrom(found);
};

var chainloader = new IL2CPPChainloader();
IL2CPPChainloader.Instance = chainloader;
foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
    foreach (var type in Assembly.LoadFrom(dll).GetTypes())
        if (typeof(BasePlugin).IsAssignableFrom(type) && MetadataHelper.GetMetadata(type) is { } meta)
            chainloader.Plugins[meta.GUID] = new PluginInfo { Metadata = meta, TypeName = type.FullName, Location = dll };
chainloader.Execute();

// The co-op transport stand-in, on 127.0.0.1: --host PORT or --join PORT, offline without either.
var coop = host > 0 ? Coop.CoopTransport.Host(host) : join > 0 ? Coop.CoopTransport.Join(join) : null;

bool stop = false;
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop = true; };
// SOD API reports the world ready through Sod.Game.IsWorldReady.
var worldReady = chainloader.Plugins.TryGetValue("sodapi.core", out var sodApi) && sodApi.Instance != null
    ? sodApi.Instance.GetType().Assembly.GetType("SodApi.Sod+Game")?.GetProperty("IsWorldReady") : null;
bool ready = false;

// The main menu is up for ten frames over three seconds, as a player reads it (the plugins' start-up work paced by the real
// clock, e.g. NewLife's places, happens there), then a new game loads the city, one load state per frame.
const int MenuFrames = 10;
StandInGame.Boot();
for (int frame = 0; !stop && (frames < 0 || frame < frames); frame++)
{
    if (frame == MenuFrames) { StandInGame.LoadCity(); coop?.SetWorldLive(true); }
    StandInGame.Frame(1f / 60f);
    if (frame < MenuFrames) Thread.Sleep(300);
    if (!ready && worldReady?.GetValue(null) is true) { ready = true; log.LogInfo($"World ready at frame {frame}: {CityData.Instance.cityName}"); }
    coop?.Poll();
}
log.LogInfo($"Stopped after {UnityEngine.Time.frameCount} frames at game time {SessionData.Instance.gameTime:0.00} h");

coop?.Close();
foreach (var info in chainloader.Plugins.Values)
    if (info.Instance is BasePlugin plugin)
        plugin.Unload();
log.LogInfo("Plugins unloaded");
return 0;

static void CopyTree(string from, string to)
{
    if (!Directory.Exists(from)) return;
    foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
    {
        var target = Path.Combine(to, Path.GetRelativePath(from, file));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(file, target, true);
    }
}

sealed class ConsoleListener : ILogListener
{
    public LogLevel LogLevelFilter => LogLevel.All;
    public void LogEvent(object sender, LogEventArgs e) => Console.WriteLine(e.ToString());
    public void Dispose() { }
}
