// The start: does BepInEx's part for the plugins in the stand-in game. The game, BepInEx and Unity are stand-ins
// (stubs/): this host points BepInEx's paths at a folder of its own, loads the plugins as BepInEx's IL2CPP
// chainloader does, shows the BepInEx log on the console, lets the game stand-in load its small city, runs frames, quits
// the game and unloads the plugins. Without --frames it runs in real time until "quit" (or Ctrl+C), and takes the player's input
// from standard input, one command a line, done at the next frame:
//   look NAME   go up to the thing called NAME (the nearest) and face it, "[Look] NAME" once the game shows it looked at;
//               no interactable of that name: a thing of it (e.g. a mod's animal), eyes following it; "look" alone turns about
//   go PLACE    walk to the address called PLACE (its door, inside), or out on the street called PLACE (midway); the next commands wait till it is in view
//   press KEYS  hold keys for one frame: E, F, Q (the Primary, Secondary, Alternative interactions), C (crouch, stand up), Ctrl+Alt+T, ...
//   hold KEYS SECONDS  hold keys for that many seconds of frames (W walks forward, W+Shift runs); the next commands wait till
//               they are let go
//   answer N    press button N (0 = first) of the popup that is open
//   click LABEL point the mouse at the button whose label starts with LABEL (of a window open, the menu, or the computer screen in
//               use) and, the next frame, hold Mouse0 for one frame
//   quit
// The screen shows on the console too: popups as "[Popup] text", notifications as "[Note] text", a mod's window as it opens
// as "[Window] its texts".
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
UnityEngine.Application.persistentDataPath = Path.Combine(root, "data");   // the game's saves stay with the run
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

var screen = new HarmonyLib.Harmony("gamehost.screen");
screen.Patch(typeof(PopupMessageController).GetMethod(nameof(PopupMessageController.PopupMessage)), prefix: new HarmonyLib.HarmonyMethod(typeof(Screen).GetMethod(nameof(Screen.Popup))));
screen.Patch(typeof(InterfaceController).GetMethod(nameof(InterfaceController.NewGameMessage)), prefix: new HarmonyLib.HarmonyMethod(typeof(Screen).GetMethod(nameof(Screen.Note))));

var chainloader = new IL2CPPChainloader();
IL2CPPChainloader.Instance = chainloader;
foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
    foreach (var type in Assembly.LoadFrom(dll).GetTypes())
        if (typeof(BasePlugin).IsAssignableFrom(type) && MetadataHelper.GetMetadata(type) is { } meta)
            chainloader.Plugins[meta.GUID] = new PluginInfo { Metadata = meta, TypeName = type.FullName, Location = dll };
chainloader.Execute();

// The co-op transport stand-in, on 127.0.0.1: --host PORT or --join PORT, offline without either.
var coop = host > 0 ? Coop.CoopTransport.Host(host) : join > 0 ? Coop.CoopTransport.Join(join) : null;

bool stop = false, click = false;
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop = true; };
// SOD API reports the world ready through Sod.Game.IsWorldReady.
var worldReady = chainloader.Plugins.TryGetValue("sodapi.core", out var sodApi) && sodApi.Instance != null
    ? sodApi.Instance.GetType().Assembly.GetType("SodApi.Sod+Game")?.GetProperty("IsWorldReady") : null;
bool ready = false;
var input = new System.Collections.Concurrent.ConcurrentQueue<string>();
if (frames < 0) new Thread(() => { for (string? line; (line = Console.In.ReadLine()) != null;) input.Enqueue(line); }) { IsBackground = true }.Start();
var held = new List<UnityEngine.KeyCode>();
Interactable? aim = null;
int steps = 0, walking = 0, holding = 0;
UnityEngine.Transform? watch = null;
string? seek = null;
var windows = new HashSet<UnityEngine.Canvas>();
var clock = System.Diagnostics.Stopwatch.StartNew();

// The main menu is up for ten frames over three seconds, as a player reads it (the plugins' start-up work paced by the real
// clock, e.g. NewLife's places, happens there), then a new game loads the city, one load state per frame.
const int MenuFrames = 10;
StandInGame.Boot();
for (int frame = 0; !stop && (frames < 0 || frame < frames); frame++)
{
    if (frame == MenuFrames) { StandInGame.LoadCity(); coop?.SetWorldLive(true); }
    // After "hold" the keys stay down for its frames, and the next commands wait till they are let go.
    if (holding > 0) holding--;
    if (holding == 0) { foreach (var k in held) UnityEngine.StandIn.Release(k); held.Clear(); }
    // After "click" the pointer is there for a frame, then the button is held for one.
    if (click) { UnityEngine.StandIn.Press(UnityEngine.KeyCode.Mouse0); held.Add(UnityEngine.KeyCode.Mouse0); click = false; }
    // After "go" the next commands wait half a second, while the place comes into view.
    if (walking > 0) walking--;
    while (walking == 0 && holding == 0 && !click && input.TryDequeue(out var line)) Command(line.Trim());
    // Walking up to what "look" names: a step away from it on one side after another, a frame each, facing it, until the
    // game shows it as looked at.
    if (aim != null && InteractionController.Instance.currentLookingAtInteractable?.interactable == aim) { Console.WriteLine("[Look] " + aim.GetName()); aim = null; }
    else if (aim != null && steps++ < 24)
    {
        var side = UnityEngine.Quaternion.Euler(0f, steps * 45f, 0f) * UnityEngine.Vector3.forward;
        if (aim.node != null) Player.Instance.Teleport(aim.node);
        Player.Instance.transform.position = aim.controller.transform.position + side * 1.2f;
        Player.Instance.transform.rotation = UnityEngine.Quaternion.LookRotation(-side);
    }
    else if (aim != null) { log.LogWarning("No way to look at " + aim.GetName()); aim = null; }
    if (seek != null && UnityEngine.Object.FindObjectsOfType<UnityEngine.Transform>().Where(t => t.gameObject.name == seek && t.gameObject.activeInHierarchy)
        .OrderBy(t => UnityEngine.Vector3.Distance(t.position, Player.Instance.transform.position)).FirstOrDefault() is { } thing)
    { watch = thing; Console.WriteLine("[Look] " + seek); seek = null; }
    else if (seek != null && steps++ > 120) { log.LogWarning("No way to look at " + seek); seek = null; }
    if (watch != null)
    {
        Player.Instance.transform.position = watch.position - UnityEngine.Vector3.forward * 1.2f;
        Player.Instance.transform.rotation = UnityEngine.Quaternion.LookRotation(UnityEngine.Vector3.forward);
        var eye = UnityEngine.Camera.main.transform;
        eye.localRotation = UnityEngine.Quaternion.Euler(UnityEngine.Mathf.Atan2(eye.position.y - watch.position.y - 0.1f, 1.2f) * UnityEngine.Mathf.Rad2Deg, 0f, 0f);
    }
    StandInGame.Frame(1f / 60f);
    // A mod's window (a canvas of its own over the screen) shows once as it opens, with its texts.
    var open = UnityEngine.Object.FindObjectsOfType<UnityEngine.Canvas>().Where(c => c.transform.parent == null && c.renderMode == UnityEngine.RenderMode.ScreenSpaceOverlay).ToList();
    foreach (var c in open)
        if (!windows.Contains(c) && c.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).Where(t => t.Length > 0).ToList() is { Count: > 0 } texts)
        {
            windows.Add(c);
            Console.WriteLine("[Window] " + string.Join(" | ", texts));
        }
    windows.IntersectWith(open);
    if (frame < MenuFrames) Thread.Sleep(300);
    if (!ready && worldReady?.GetValue(null) is true) { ready = true; log.LogInfo($"World ready at frame {frame}: {CityData.Instance.cityName}"); }
    coop?.Poll();
    if (frames < 0 && (frame + 1) * 1000L / 60 - clock.ElapsedMilliseconds is var wait && wait > 0) Thread.Sleep((int)wait);
}
log.LogInfo($"Stopped after {UnityEngine.Time.frameCount} frames at game time {SessionData.Instance.gameTime:0.00} h");

coop?.Close();
UnityEngine.StandIn.Quit();
foreach (var info in chainloader.Plugins.Values)
    if (info.Instance is BasePlugin plugin)
        plugin.Unload();
log.LogInfo("Plugins unloaded");
return 0;

void Command(string line)
{
    var (verb, arg) = line.IndexOf(' ') is var at && at > 0 ? (line[..at], line[(at + 1)..]) : (line, "");
    if (verb == "quit") stop = true;
    else if (verb == "answer") { if (PopupMessageController.Instance.active) PopupMessageController.Instance.OnButtonPress(int.Parse(arg)); }
    else if (verb == "press" || verb == "hold")
    {
        foreach (var k in arg.Split(' ')[0].Split('+'))
        {
            var key = k switch { "Ctrl" => UnityEngine.KeyCode.LeftControl, "Alt" => UnityEngine.KeyCode.LeftAlt, "Shift" => UnityEngine.KeyCode.LeftShift, _ => Enum.Parse<UnityEngine.KeyCode>(k) };
            UnityEngine.StandIn.Press(key);
            held.Add(key);
        }
        if (verb == "hold") holding = (int)(float.Parse(arg.Split(' ')[1], System.Globalization.CultureInfo.InvariantCulture) * 60);
    }
    else if (verb == "click")
    {
        // The button's centre, looked for on the computer in use (its screen fills the view), then in the windows, topmost
        // first; on the computer mapped from its screen to the player's screen.
        var text = UnityEngine.Object.FindObjectsOfType<UnityEngine.Canvas>().Where(c => c.transform.parent == null && c.renderMode == UnityEngine.RenderMode.ScreenSpaceOverlay || c.GetComponentInParent<ComputerController>()?.playerControlled == true)
            .OrderByDescending(c => c.transform.parent != null ? int.MaxValue : c.sortingOrder).SelectMany(c => c.GetComponentsInChildren<TMPro.TMP_Text>()).FirstOrDefault(t => t.text.StartsWith(arg));
        if (text == null) { log.LogWarning("No button called " + arg); return; }
        var corners = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Vector3>(4);
        text.transform.parent.GetComponent<UnityEngine.RectTransform>().GetWorldCorners(corners);
        var point = (corners[0] + corners[2]) / 2f;
        if (text.GetComponentInParent<ComputerController>() is { } pc)
        {
            var screen = pc.osCanvas.GetComponent<UnityEngine.RectTransform>().rect;
            var on = pc.osCanvas.transform.InverseTransformPoint(point);
            point = new UnityEngine.Vector3((on.x - screen.xMin) / screen.width * UnityEngine.Screen.width, (on.y - screen.yMin) / screen.height * UnityEngine.Screen.height, 0f);
        }
        UnityEngine.Input.mousePosition = point;
        click = true;
    }
    else if (verb == "go")
    {
        NewNode? to = null;
        foreach (NewAddress a in CityData.Instance.addressDirectory) if (a.name == arg) to = a.GetDestinationNode();
        // A street: out on it, midway along.
        foreach (StreetController s in CityData.Instance.streetDirectory) if (s.name == arg) to = s.nodes[s.nodes.Count / 2];
        if (to != null) { Player.Instance.Teleport(to); walking = 30; watch = null; } else log.LogWarning("No place called " + arg);
    }
    else if (verb == "look")
    {
        aim = UnityEngine.Object.FindObjectsOfType<InteractableController>().Where(c => c.interactable != null && c.interactable.GetName() == arg)
            .OrderBy(c => UnityEngine.Vector3.Distance(c.transform.position, Player.Instance.transform.position)).FirstOrDefault()?.interactable;
        steps = 0;
        // A thing that is no interactable (e.g. a mod's animal), looked for over two seconds: the player steps up to it
        // and faces it; as it may walk about, the eyes follow it each frame till the next look.
        seek = aim != null || arg.Length == 0 ? null : arg;
        watch = null;
        if (arg.Length == 0) Player.Instance.transform.rotation = UnityEngine.Quaternion.LookRotation(-Player.Instance.transform.forward);
    }
    else log.LogWarning("Unknown command: " + line);
}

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

static class Screen
{
    public static void Popup(string mainTextPreWrittenOverride) => Console.WriteLine("[Popup] " + mainTextPreWrittenOverride);
    public static void Note(string newMessage) => Console.WriteLine("[Note] " + newMessage);
}

sealed class ConsoleListener : ILogListener
{
    public LogLevel LogLevelFilter => LogLevel.All;
    public void LogEvent(object sender, LogEventArgs e) => Console.WriteLine(e.ToString());
    public void Dispose() { }
}
