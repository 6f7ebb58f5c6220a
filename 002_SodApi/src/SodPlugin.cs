using Il2CppInterop.Runtime.Injection;

namespace SodApi;

/// <summary>Marks a mod assembly or plugin class with the framework API version it needs
/// and how it takes part in co-op sessions.</summary>
[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class, AllowMultiple = false)]
public sealed class SodModAttribute : Attribute
{
    /// <summary>Minimum framework API version the mod needs.</summary>
    public string? MinApi { get; set; } = "0.1";

    /// <summary>How the mod participates in co-op sessions.</summary>
    public CoopPolicy Coop { get; set; } = CoopPolicy.Compatible;

    /// <summary>
    /// This one shared instance holds the default MinApi and Coop values. Setting its properties
    /// would change them for every reader of Default.
    /// </summary>
    internal static readonly SodModAttribute Default = new();
}

/// <summary>A mod's BepInEx plugin: derives from <see cref="BepInEx.Unity.IL2CPP.BasePlugin"/>,
/// registers the mod with the framework on load and releases everything it owns on unload.</summary>
public abstract class SodPlugin : BepInEx.Unity.IL2CPP.BasePlugin
{
    /// <summary>This mod's context, set when the plugin loads.</summary>
    public ModContext Mod { get; private set; }

    /// <summary>
    /// Load is sealed so registration always happens before any mod code runs; mods put their
    /// start-up code in OnLoad.
    /// </summary>
    public sealed override void Load()
    {
        Mod = Sod.Register(this);
        // Instance is assigned even for a disabled mod, because this runs before the disabled
        // check.
        AssignInstance();
        if (Mod.IsDisabled) return;    // disabled mod: nothing is loaded
        Mod.Try(nameof(OnLoad), OnLoad);
    }

    /// <summary>The mod's load entry point; exceptions are caught and reported through
    /// <c>Mod.Try</c>. Not called for a disabled mod.</summary>
    protected abstract void OnLoad();

    /// <summary>Called when BepInEx unloads the plugin: runs <see cref="OnUnload"/>, then
    /// releases the mod's context.</summary>
    public override bool Unload()
    {
        // Mod is null when Load never ran. OnUnload runs before Dispose, so the mod can still use
        // its subscriptions and ticks while it cleans up.
        Mod?.Try(nameof(OnUnload), OnUnload);
        Mod?.Dispose();   // every subscription/tick/hook this kit registered is released
        return base.Unload();
    }

    /// <summary>Override to release anything Dispose doesn't cover (owned subscriptions,
    /// ticks and hooks are released automatically). Called at unload.</summary>
    protected virtual void OnUnload() { }
    /// <summary>Generic sibling's Instance slot; the plain base has none.</summary>
    private protected virtual void AssignInstance() { }
}

/// <summary>
/// The generic base — a kit's plugin class is
/// <c>public sealed class MyKit : SodPlugin&lt;MyKit&gt;</c> and its <c>Instance</c>
/// is that kit's own running instance.
/// </summary>
public abstract class SodPlugin<TSelf> : SodPlugin
    where TSelf : SodPlugin<TSelf>
{
    /// <summary>This mod's running instance.</summary>
    public static TSelf Instance { get; private set; }
    /// <summary>
    /// The static Instance exists separately for each closed SodPlugin&lt;TSelf&gt;, so every kit
    /// keeps its own.
    /// </summary>
    private protected override void AssignInstance() => Instance = (TSelf)this;
}

/// <summary>A registered tick (see <see cref="ModTicks"/>) — dispose it to cancel. Owned by
/// its mod.</summary>
public sealed class TickHandle : IDisposable, IModOwned
{
    internal readonly Action Action;
    internal readonly GuardSite Site;
    internal readonly bool Late;
    internal readonly double Interval;   // 0 for ticks without an interval
    internal double Due;
    // A tick never runs on the frame it was registered.
    internal readonly int MinFrame;
    internal readonly bool Repeat;
    internal bool Removed;
    public bool Enabled { get; set; } = true;
    private ModContext _owner;

    internal TickHandle(GuardSite site, Action action, bool late, double interval, double due, bool repeat)
    {
        Site = site; Action = action; Late = late; Interval = interval; Due = due; Repeat = repeat;
        // This enforces the rule above: a tick registered in frame 10 gets MinFrame 11, and Run
        // skips it until frame 11. Off the game thread, CurrentFrame is the frame the last update
        // recorded.
        MinFrame = Ticks.CurrentFrame + 1;
    }
    /// <summary>Diagnostic label supplied when the tick was registered.</summary>
    public string Name => Site.Name;
    /// <summary>True until disposed; disposed tickers are removed from the dispatch list.</summary>
    public bool IsActive => !Removed;
    public void Dispose()
    {
        // Removed is set first, so repeated Dispose calls are no-ops and Run skips the handle even
        // if it is still in a snapshot.
        if (Removed) return;
        Removed = true;
        Ticks.Remove(this);
        Site.Retire();
        var mod = _owner; _owner = null;    // off the owner's list once
        mod?.Disown(this);
    }
    void IModOwned.OwnedBy(ModContext mod) => _owner = mod;
}

public sealed class ModTicks
{
    private readonly ModContext _mod;
    internal ModTicks(ModContext mod) => _mod = mod;

    /// <summary>Run a delegate every frame (Unity Update), guarded. Dispose the handle to stop.</summary>
    public TickHandle Update(string name, Action action) => Add(name, action, false, 0, 0, true);
    /// <summary>Run a delegate every LateUpdate, guarded.</summary>
    public TickHandle LateUpdate(string name, Action action) => Add(name, action, true, 0, 0, true);
    /// <summary>Run a delegate at a steady real-time interval (seconds), guarded.</summary>
    public TickHandle Every(double seconds, string name, Action action) => Add(name, action, false, Math.Max(0, seconds), seconds, true);
    /// <summary>Run a delegate once, after a delay (seconds) from now.</summary>
    public TickHandle After(double seconds, Action action, string name = nameof(After)) => Add(name, action, false, 0, Math.Max(0, seconds), false);
    /// <summary>Run a delegate once, on the next frame.</summary>
    public TickHandle NextFrame(Action action, string name = nameof(NextFrame)) => Add(name, action, false, 0, 0, false);

    /// <summary>
    /// Every with seconds &lt;= 0 gets interval 0, which Run treats as every frame.
    /// </summary>
    private TickHandle Add(string name, Action action, bool late, double interval, double delay, bool repeat)
    {
        if (action == null) throw new ArgumentNullException(nameof(action));
        // Repeating ticks get a lasting site and one-shots get a one-shot site. A null name
        // becomes "?".
        var site = repeat ? _mod.Site("Tick:" + (name ?? "?")) : _mod.OneShotSite("Tick:" + (name ?? "?"));
        // Update, LateUpdate and NextFrame pass delay 0, so only MinFrame holds them back.
        var h = new TickHandle(site, action, late, interval, Ticks.Now + delay, repeat);
        // Framework ticks are not owned, so no mod's unload removes them.
        if (!_mod.IsSodApi) _mod.Own(h);
        Ticks.Add(h);
        return h;
    }
}

/// <summary>The framework's Update fan-out: framework kit work and the mods' ticks.</summary>
internal static class Ticks
{
    private static long _lastFrameStamp;
    private static int _frame;
    // Framework kit work, sorted by order; copied under _lock and invoked outside it.
    private static readonly List<(int Order, string Name, Action Work, GuardSite Site)> _kit = new();
    /// <summary>
    /// Real elapsed seconds from Kit.Clock, not game time.
    /// </summary>
    internal static double Now => Kit.Clock.Elapsed.TotalSeconds;
    // Off the game thread, the frame recorded by the last update.
    internal static int CurrentFrame => MainThreadQueue.IsMain ? UnityFrame() : _frame;
    /// <summary>
    /// If reading Unity's frame count throws, the last recorded frame is used.
    /// </summary>
    private static int UnityFrame() { try { return UnityEngine.Time.frameCount; } catch { return _frame; } }
    /// <summary>
    /// The list is re-sorted on every add. List.Sort is not stable, so kit work with equal order
    /// may not keep insertion order.
    /// </summary>
    internal static void AddKit(string name, Action action, int order = 0)
    { lock (_lock) { _kit.Add((order, name, action, new(Kit.Self ?? ModRegistry.Unknown, "Kit:" + name))); _kit.Sort((a, b) => a.Order.CompareTo(b.Order)); } }

    private static TickHandle[] _update = Array.Empty<TickHandle>();
    private static TickHandle[] _late = Array.Empty<TickHandle>();
    private static readonly object _lock = new();

    internal static void Add(TickHandle h) { lock (_lock) { if (h.Late) _late = Append(_late, h); else _update = Append(_update, h); } }
    internal static void Remove(TickHandle h) { lock (_lock) { if (h.Late) _late = Without(_late, h); else _update = Without(_update, h); } }

    /// <summary>Called from the framework Update hook: records the frame, drains the
    /// main-thread queue, runs kit work, then the update ticks.</summary>
    internal static void RunUpdate()
    {
        // This must come first, so ticks in this frame compare MinFrame against this frame's
        // number.
        _frame = UnityFrame();   // read on the game thread
        // Accounting runs before any work this frame, so LastFrameMs covers the previous frame's
        // work.
        FrameAccounting();
        MainThreadQueue.Drain();   // worker→main ferry
        (int Order, string Name, Action Work, GuardSite Site)[] kit;
        // The array is copied under the lock and invoked outside it, so kit work added during the
        // loop starts next frame.
        lock (_lock) kit = _kit.ToArray();
        foreach (var k in kit) k.Site.Invoke(k.Work);
        // _update is read once; ticks registered by these handlers join next frame.
        Run(_update);
    }
    /// <summary>Called from the framework LateUpdate hook.</summary>
    internal static void RunLateUpdate() => Run(_late);

    private static void Run(TickHandle[] list)
    {
        if (list.Length == 0) return;
        double now = Now;
        int frame = _frame;   // this tick's own reading — consistent across its handlers
        foreach (var h in list)
        {
            // A tick runs only when it is live, enabled, due by the clock and past its first
            // frame.
            if (h.Removed || !h.Enabled || h.Due > now || h.MinFrame > frame) continue;
            if (h.Repeat)
            {
                if (h.Interval > 0)
                {
                    // Example: with interval 0.5, due 10.0 and now 10.1, the next due is 10.5.
                    // After a hitch to now 12.0, 10.5 <= 12.0, so due becomes 12.5 and there is
                    // one call, not three.
                    h.Due += h.Interval;
                    if (h.Due <= now) h.Due = now + h.Interval;   // don't spin to catch up after a hitch
                }
            }
            else h.Dispose();
            // A one-shot is disposed before its action runs, so a throwing action cannot make it
            // run again, and it has already left its owner's list.
            h.Site.Invoke(h.Action);
        }
    }

    /// <summary>
    /// Per-mod frame attribution: converts each mod's accumulated stopwatch ticks of the last
    /// frame to milliseconds and resets them.
    /// </summary>
    private static void FrameAccounting()
    {
        long stamp = System.Diagnostics.Stopwatch.GetTimestamp();
        // The first call only records the stamp, so ticks gathered before it fold into the first
        // reported frame.
        if (_lastFrameStamp != 0)
            foreach (var mod in ModRegistry.All)
            {
                // Example: with Frequency 10,000,000 and 25,000 ticks, this gives 2.5 ms.
                mod.LastFrameMs = mod.FrameTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                mod.FrameTicks = 0;
            }
        _lastFrameStamp = stamp;
    }

    private static TickHandle[] Append(TickHandle[] a, TickHandle h) { var b = new TickHandle[a.Length + 1]; Array.Copy(a, b, a.Length); b[a.Length] = h; return b; }
    private static TickHandle[] Without(TickHandle[] a, TickHandle h)
    {
        // A handle that is not in the array returns the same array unchanged.
        int i = Array.IndexOf(a, h); if (i < 0) return a;
        var b = new TickHandle[a.Length - 1]; Array.Copy(a, 0, b, 0, i); Array.Copy(a, i + 1, b, i, a.Length - i - 1); return b;
    }
}
