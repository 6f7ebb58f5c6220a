/*
 * Adds mod-declared computer apps to the game's computers and runs the screens they show. Declare
 * checks and queues each app, then starts two tick callbacks. Pump waits for a Toolbox and for
 * computer presets, installs the game hooks once, and builds or reuses a CruncherAppPreset for
 * each app, which it appends to every computer's additionalApps. The hooks then work on the game's
 * side: AfterUpdateIcons filters desktop icons, AfterAppLoaded builds a ComputerScreen and calls
 * OnOpen, and AfterSetApp closes screens that no longer belong. Frame feeds input to open screens,
 * and UsePoll tracks the computer the player controls and raises the usage events. The app list,
 * preset map, screen list and computer cache are shared under one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SodApi;

#pragma warning disable IL2CPP

// Computer apps: mod programs added to the computers' app list through CruncherAppPreset.
internal static partial class ComputerEngine
{
    internal const float TopInset = 0f;
    internal const float BottomInset = 0.2f;
    /// <summary>
    /// Table under which Declare registers each app's display name, keyed by the app's PresetName.
    /// </summary>
    private const string TextTable = "computer";

    /// <summary>
    /// Guards _apps, _byPreset, _screens and _computers. Mod callbacks such as OnOpen and OnClose
    /// are invoked after the lock is released.
    /// </summary>
    private static readonly object _lock = new object();
    /// <summary>
    /// Keeps declaration order, which SystemFor relies on when two apps replace the same system
    /// screen and the earlier one wins.
    /// </summary>
    private static readonly List<ModComputerApp> _apps = new();
    /// <summary>
    /// Maps the native pointer of each app's game preset to its app. Register fills it and AppOf
    /// reads it, so any wrapper around the same native preset resolves to the same app.
    /// </summary>
    private static readonly Dictionary<nint, ModComputerApp> _byPreset = new();
    /// <summary>
    /// Screens currently open. An entry is taken out before Finish runs for it, so a closing screen
    /// is never visited again by Frame.
    /// </summary>
    private static readonly List<ComputerScreen> _screens = new();
    /// <summary>
    /// Cache of ComputerInfo per controller pointer. Info replaces dead entries, and OnWorldGone
    /// clears the cache.
    /// </summary>
    private static readonly Dictionary<nint, ComputerInfo> _computers = new();
    /// <summary>
    /// Set once the two tick callbacks have been added, so a later Declare does not add them again.
    /// </summary>
    private static bool _pumpAdded;
    /// <summary>
    /// Set on the first attempt, so the hooks are tried only once even when some of them fail.
    /// </summary>
    private static bool _hooksTried;
    /// <summary>
    /// Raised by Declare and by a Toolbox change. Pump clears it only once computer presets exist.
    /// </summary>
    private static bool _pending;
    /// <summary>
    /// Pointer of the last Toolbox seen. A different pointer means a new Toolbox, and every app
    /// whose RegisteredIn differs is registered again.
    /// </summary>
    private static nint _box;
    /// <summary>
    /// First TextMeshPro font found on a desktop icon or a computer canvas. It is reused for every
    /// screen built afterwards.
    /// </summary>
    private static TMP_FontAsset _font;
    /// <summary>
    /// Computer the player controls, as of the last UsePoll.
    /// </summary>
    private static ComputerInfo _using;
    /// <summary>
    /// User seen on _using at the last UsePoll. A change in it is what raises LoggedIn or
    /// LoggedOut.
    /// </summary>
    private static CitizenRef _lastUser;
    /// <summary>
    /// Frame number of the last relabel. Frame relabels once at least 30 frames have passed since
    /// it.
    /// </summary>
    private static int _relabelFrame;

    /// <summary>
    /// Returns a copy, so Pump can iterate the apps without holding the lock while Declare adds
    /// more.
    /// </summary>
    internal static IReadOnlyList<ModComputerApp> All { get { lock (_lock) { return _apps.ToArray(); } } }

    /// <summary>
    /// Yields null as soon as the computer is no longer alive, even before UsePoll has cleared
    /// _using.
    /// </summary>
    internal static ComputerInfo Using => _using != null && _using.IsAlive ? _using : null;
    /// <summary>
    /// Validation comes first: an id of "my.app_2" passes, while "my app" throws because of the
    /// space. A second declaration with the same mod and id returns the live first one, and
    /// configure is not run again. Otherwise the builder fills a new app, OnOpen is required, and
    /// the app is sealed. Its name then goes to the text table and the app is queued for the next
    /// Pump.
    /// </summary>
    internal static ModComputerApp Declare(ModContext mod, string id, LocalizedText name,
        Action<ComputerAppBuilder> configure)
    {
        // A missing mod falls back to ModRegistry.Unknown, so logging and the duplicate check
        // still have a context.
        mod ??= ModRegistry.Unknown;
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("A computer app needs an id.", nameof(id));
        foreach (var ch in id)
            if (!char.IsLetterOrDigit(ch) && ch != '-' && ch != '_' && ch != '.')
                throw new ArgumentException(
                    $"Computer app id '{id}': use letters, digits, '-', '_' and '.' only.", nameof(id));
        if (name == null) throw new ArgumentNullException(nameof(name));

        lock (_lock)
        {
            // A disposed app with the same id does not count, so the id can be declared again
            // after disposal.
            var existing = _apps.FirstOrDefault(a => a.Mod == mod && a.Id == id && !a.Disposed);
            if (existing != null) { mod.Log.Warning($"Computer app '{id}' is declared twice; the first declaration is kept."); return existing; }
        }

        var app = new ModComputerApp(mod, id, name);
        // Sealed is set only after configure has run and the OnOpen check has passed.
        configure?.Invoke(new ComputerAppBuilder(app));
        // The throw comes before the name is registered and before the app is listed, so a
        // rejected app leaves nothing behind.
        if (app.OpenCallback == null)
            throw new InvalidOperationException($"Computer app '{id}' has no OnOpen: give it a screen to build.");
        app.Sealed = true;
        TextRegistry.Add(mod, TextTable, app.PresetName, name);
        lock (_lock) { _apps.Add(app); _pending = true; }   // built and injected by the next Pump
        EnsurePump();
        return app;
    }

    internal static ModComputerApp AppOf(CruncherAppPreset preset)
    {
        if (preset == null) return null;
        lock (_lock) return _byPreset.TryGetValue(preset.Pointer, out var app) ? app : null;
    }

    internal static IReadOnlyList<ComputerScreen> ScreensOf(ModComputerApp app)
    {
        lock (_lock) return _screens.Where(s => ReferenceEquals(s.App, app) && s.IsOpen).ToArray();
    }

    internal static ComputerInfo Info(ComputerController c)
    {
        if (c == null) return null;
        lock (_lock)
        {
            if (!_computers.TryGetValue(c.Pointer, out var info) || !info.IsAlive)
                _computers[c.Pointer] = info = new ComputerInfo(c);
            return info;
        }
    }

    private static void EnsurePump()
    {
        lock (_lock)
        {
            if (_pumpAdded) return;
            _pumpAdded = true;
        }
        Ticks.AddKit("Computers", Pump, 44);
        Ticks.AddKit("ComputerScreens", Frame, 64);
    }

    // ----- injection ----------------------------------------------------------------------------

    // Adds the declared apps to every computer preset once the game's computers are in the
    // Toolbox; a new Toolbox gets them again.
    private static void Pump()
    {
        // Only the main thread continues, since everything below reads and changes Unity and game
        // objects.
        if (!MainThreadQueue.IsMain) return;
        var tb = Toolbox.Instance;
        if (tb == null) return;
        // The new pointer no longer matches any app's RegisteredIn, so every live app is
        // registered into the new Toolbox.
        if (tb.Pointer != _box) { _box = tb.Pointer; _pending = true; }
        if (!_pending) return;
        var computers = new List<InteractablePreset>();
        // A preset counts as a computer when it has a desktop app.
        foreach (var p in PresetIndex.Interactables())
            if (p != null && p.desktopApp != null) computers.Add(p);
        // No computer preset yet: the game has not loaded its presets, so the next tick tries again.
        if (computers.Count == 0) return;
        _pending = false;
        // The hooks go in at the first pump that finds computers, when the hooked game types are
        // already in use.
        EnsureHooks();
        var template = Template(computers);
        var added = 0;
        foreach (var app in All)
        {
            if (app.Disposed || app.RegisteredIn == tb.Pointer) continue;
            // RegisteredIn is set before Register runs, so an app that throws is logged and not
            // retried until the next Toolbox.
            app.RegisteredIn = tb.Pointer;
            try { Register(app, computers, template); added++; }
            catch (Exception ex) { app.Mod.Log.Error($"Computer app '{app.Id}' could not be added to the computers: {Guard.Unwrap(ex).Message}"); }
        }
        if (added > 0) Kit.Log?.LogInfo($"Computers: {added} app(s) added to the game's computers.");
    }

    // Every frame for each open screen: a screen whose computer is gone closes; the rest get the
    // pointer (on the computer the player uses), typing, their labels twice a second, and OnFrame.
    private static void Frame()
    {
        if (!MainThreadQueue.IsMain) return;
        ComputerScreen[] open;
        lock (_lock) { if (_screens.Count == 0) return; open = _screens.ToArray(); }
        // For example, with the last relabel at frame 100, frame 129 skips it and frame 130
        // relabels every open screen.
        var relabel = KitRunner.Frame - _relabelFrame >= 30;
        if (relabel) _relabelFrame = KitRunner.Frame;
        foreach (var s in open)
        {
            if (!s.IsOpen) continue;
            var c = s.Computer.Native;
            // A screen whose controller is gone leaves the list and is finished, so its OnClose
            // runs.
            if (c == null) { lock (_lock) _screens.Remove(s); Finish(s); continue; }
            try
            {
                Vector3? at = null;
                // Only the screen on the computer the player is using gets a position. On every
                // other screen `at` stays null.
                if (s.IsPlayerUsing && c.cursorRect != null) at = c.cursorRect.position + new Vector3(0, 0.0075f, 0);
                var down = UnityEngine.Input.GetMouseButtonDown(0);
                s.Pointer(at, down, down, UnityEngine.Input.GetMouseButton(0), UnityEngine.Input.mouseScrollDelta.y);
                s.Poll();
                if (relabel) s.Relabel();
            }
            catch (Exception ex) { s.Mod.Log.Once("pc-frame:" + s.App.Id, $"Computer app '{s.App.Id}': {Guard.Unwrap(ex).Message}", LogLevel.Warning); }
            s.Frame();
        }
    }

    /// <summary>
    /// Prefers a non-mod additional app named "VMail" on any computer, then the first non-mod
    /// additional app, and then the first computer's desktop app. Pump passes only non-empty lists,
    /// so computers[0] exists.
    /// </summary>
    private static CruncherAppPreset Template(List<InteractablePreset> computers)
    {
        CruncherAppPreset fallback = null;
        foreach (var c in computers)
        {
            if (c.additionalApps == null) continue;
            foreach (var cand in c.additionalApps)
            {
                // A mod preset has copied its visuals from a template itself, so it is never used
                // as one.
                if (cand == null || AppOf(cand) != null) continue;   // never borrow a mod app
                if (cand.name == "VMail") return cand;
                fallback ??= cand;
            }
        }
        return fallback ?? computers[0].desktopApp;
    }
    /// <summary>
    /// Reuses the app's preset while its native object is alive and otherwise makes a new one.
    /// Visuals and sounds are copied from the template, the fixed settings and the icon are set,
    /// and the preset is mapped to the app. It is then appended to every computer's additionalApps
    /// unless an entry with the same pointer is already there, so registering again into the same
    /// lists adds no duplicate.
    /// </summary>
    private static void Register(ModComputerApp app, List<InteractablePreset> computers,
        CruncherAppPreset template)
    {
        var preset = app.GamePreset;
        // A zero pointer means the native preset was freed, for example after its scene unloaded.
        if (preset == null || preset.Pointer == IntPtr.Zero)           // gone: make it again
        {
            preset = ScriptableObject.CreateInstance<CruncherAppPreset>();
            preset.name = app.PresetName;
            // These flags keep the created preset from being unloaded or destroyed on later scene
            // loads.
            preset.hideFlags = HideFlags.DontUnloadUnusedAsset;
            UnityEngine.Object.DontDestroyOnLoad(preset);
        }
        preset.loadBackground = template.loadBackground;
        preset.loadedBackground = template.loadedBackground;
        preset.cursorSprite = template.cursorSprite;
        preset.useCursor = true;
        preset.useTimer = false;
        preset.loadTime = app.LoadSeconds;
        preset.loadDemand = 0.4f;
        preset.alwaysLoad = false;
        preset.screenLightColourOnLoad = template.screenLightColourOnLoad;
        preset.screenLightColourOnFinishLoad = template.screenLightColourOnFinishLoad;
        preset.onStartSound = template.onStartSound;
        preset.onExitSound = template.onExitSound;
        preset.onFinishedLoadingSound = template.onFinishedLoadingSound;
        preset.alwaysInstalled = true;
        preset.appContent ??= new Il2CppSystem.Collections.Generic.List<GameObject>();
        preset.desktopIcon = Icon(app, computers, template);
        app.GamePreset = preset;
        // The mapping is stored before the preset is added to any computer, so the hooks recognise
        // it as soon as the game uses it.
        lock (_lock) _byPreset[preset.Pointer] = app;

        foreach (var c in computers)
        {
            // A computer without a list gets an empty one, so the mod preset can still be added.
            c.additionalApps ??= new Il2CppSystem.Collections.Generic.List<CruncherAppPreset>();
            var alreadyIn = false;
            foreach (var existing in c.additionalApps)
                if (existing != null && existing.Pointer == preset.Pointer) { alreadyIn = true; break; }
            if (!alreadyIn) c.additionalApps.Add(preset);
        }
    }

    /// <summary>
    /// Uses IconTexture if set. Otherwise it loads IconFile, resolved against the plugin folder
    /// when the path is relative. Any failure or missing file falls back to the game app named by
    /// IconFromApp, and then to the template's icon.
    /// </summary>
    private static Sprite Icon(ModComputerApp app, List<InteractablePreset> computers,
        CruncherAppPreset template)
    {
        try
        {
            var texture = app.IconTexture;
            if (texture == null && !string.IsNullOrEmpty(app.IconFile))
            {
                var path = app.IconFile;
                if (!Path.IsPathRooted(path) && !string.IsNullOrEmpty(app.Mod.PluginDir))
                    path = Path.Combine(app.Mod.PluginDir, path);
                if (File.Exists(path))
                {
                    // The 2x2 size is only a starting point, because LoadImage resizes the texture
                    // to the decoded image. If decoding fails, the texture is dropped and the icon
                    // is borrowed.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
                    { texture = null; }
                    else { texture.filterMode = FilterMode.Point; texture.hideFlags = HideFlags.DontUnloadUnusedAsset; }
                }
                else app.Mod.Log.Once("pc-icon:" + app.Id, $"Computer app '{app.Id}': icon file '{path}' not found; using a game icon.", LogLevel.Warning);
            }
            if (texture != null)
                return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100);
        }
        catch (Exception ex)
        { app.Mod.Log.Once("pc-icon:" + app.Id, "Computer app '" + app.Id + "': the icon could not be loaded: " + Guard.Unwrap(ex).Message, LogLevel.Warning); }

        // Also reached after a caught exception, so a broken icon file still yields a game icon.
        var borrowed = FindGameApp(computers, app.IconFromApp) ?? template;
        return borrowed.desktopIcon;
    }

    /// <summary>
    /// Returns the first preset whose name matches, ignoring case, across the computers in order.
    /// An empty name returns null at once.
    /// </summary>
    private static CruncherAppPreset FindGameApp(List<InteractablePreset> computers, string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (var c in computers)
        {
            if (c.additionalApps == null) continue;
            foreach (var a in c.additionalApps)
                if (a != null && string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase)) return a;
        }
        return null;
    }

    // ----- opening and closing -------------------------------------------------------------------

    private static void EnsureHooks()
    {
        // The flag is set before hooking, so failed hooks are not attempted again. Hook only logs
        // what failed.
        if (_hooksTried) return;
        _hooksTried = true;
        Hook(typeof(DesktopApp), nameof(DesktopApp.UpdateIcons), AfterUpdateIcons);
        Hook(typeof(ComputerController), nameof(ComputerController.OnAppLoaded), AfterAppLoaded);
        // The parameter name "newApp" picks the SetComputerApp overload to patch.
        Hook(typeof(ComputerController), nameof(ComputerController.SetComputerApp), AfterSetApp, "newApp");
    }
    /// <summary>
    /// Resolves the method by name, and by parameter names when given, then registers the callback
    /// through SharedHooks under "Computers." plus the method name. A hook that is not installed,
    /// or a lookup that throws, is only logged.
    /// </summary>
    private static void Hook(Type type, string method, Action<HookArgs> callback, params string[] parameters)
    {
        try
        {
            var h = SharedHooks.Add(Sod.Reflect.Method(type, method, parameters), Kit.Self,
                "Computers." + method, callback, false);
            if (!h.IsInstalled) Kit.Log?.LogWarning($"Computers: {type.Name}.{method} could not be hooked ({h.Outcome} {h.Detail}); mod apps lose that part.");
        }
        catch (Exception ex) { Kit.Log?.LogWarning($"Computers: hooking {type.Name}.{method} failed: {Guard.Unwrap(ex).Message}"); }
    }

    /// <summary>
    /// A null or disposed app is never allowed. Otherwise the app's place rules and account rules
    /// decide, and callers before the desktop pass ignoreAccounts.
    /// </summary>
    internal static bool Allowed(ModComputerApp app, ComputerInfo c, bool ignoreAccounts = false)
    {
        if (app == null || app.Disposed) return false;
        return Rules(app.Mod, $"Computer app '{app.Id}'", app.Places, app.Accounts, c, ignoreAccounts);
    }

    /// <summary>
    /// Refuses a null or dead computer, and refuses while the mod's session is off. Each place
    /// predicate must run through the mod's Site and return true; a call that Site reports as
    /// failed counts as a refusal. Account rules apply only when some exist and are not ignored,
    /// and they first need a valid user. For example, an app with one Where rule and no ForAccounts
    /// is allowed on a live computer with nobody signed in.
    /// </summary>
    internal static bool Rules(ModContext mod, string what,
        List<Func<ComputerInfo, bool>> places, List<Func<CitizenRef, ComputerInfo, bool>> accounts,
        ComputerInfo c, bool ignoreAccounts = false)
    {
        if (c == null || !c.IsAlive || mod.IsSessionOff) return false;
        foreach (var p in places)
        {
            var ok = false;
            if (!mod.Site($"{what}: Where").Invoke(() => ok = p(c)) || !ok) return false;
        }
        if (accounts.Count > 0 && !ignoreAccounts)
        {
            var user = c.User;
            if (!user.IsValid) return false;
            foreach (var p in accounts)
            {
                var ok = false;
                if (!mod.Site($"{what}: ForAccounts").Invoke(() => ok = p(user, c)) || !ok) return false;
            }
        }
        return true;
    }

    // ----- desktop icons ------------------------------------------------------------------------

    private static void AfterUpdateIcons(HookArgs a)
    {
        // Runs after the game spawns desktop icons. It borrows a font from the first icon that has
        // one, and removes the icons of mod apps that are marked NoIcon or not allowed on this
        // computer.
        if (!a.IsMainThread) return;
        var desktop = a.InstanceAs<DesktopApp>();
        if (desktop == null || desktop.spawnedIcons == null) return;
        var info = Info(desktop.controller);
        var icons = desktop.spawnedIcons;
        var removed = false;
        // The loop walks backwards, so RemoveAt does not shift icons that are still to be checked.
        for (var i = icons.Count - 1; i >= 0; i--)
        {
            var icon = icons[i];
            if (icon == null) continue;
            if (_font == null && icon.iconText != null && icon.iconText.font != null) _font = icon.iconText.font;
            var app = AppOf(icon.preset);
            if (app != null && (app.NoIcon || !Allowed(app, info)))
            {
                UnityEngine.Object.Destroy(icon.gameObject);
                icons.RemoveAt(i);
                removed = true;
            }
        }
        if (!removed) return;

        // Lay the remaining icons out again, row by row, so no gaps are left
        var pos = new Vector2(0.034f, -0.034f);
        // Each icon moves right by its width plus the gap. Once x passes 0.966 minus the width, it
        // starts a new row lower down. With icons 0.1 wide, they sit at x 0.034, 0.168 and so on
        // up to 0.838. After that x becomes 0.972, which is over 0.866, so the next row starts at
        // y -0.168, giving seven icons per row.
        for (var i = 0; i < icons.Count; i++)
        {
            var icon = icons[i];
            if (icon == null || icon.rect == null) continue;
            icon.rect.anchoredPosition = pos;
            pos.x += icon.rect.sizeDelta.x + 0.034f;
            if (pos.x > 0.966f - icon.rect.sizeDelta.x)
            {
                pos.y -= 0.034f + icon.rect.sizeDelta.y;
                pos.x = 0.034f;
            }
        }
    }

    /// <summary>
    /// Runs once the game has loaded an app. A mod app gets an App screen. The game's boot, login
    /// or desktop gets a screen only when an allowed mod app replaces that kind. Any other game app
    /// is left alone.
    /// </summary>
    private static void AfterAppLoaded(HookArgs a)
    {
        if (!a.IsMainThread) return;
        var c = a.InstanceAs<ComputerController>();
        if (c == null || c.currentApp == null) return;
        var info = Info(c);
        var kind = ComputerScreenKind.App;
        var app = AppOf(c.currentApp);
        if (app == null)
        {
            kind = KindOf(c);
            if (kind == ComputerScreenKind.App) return;
            app = SystemFor(info, kind);
            if (app == null) return;
        }

        // Screens already on this computer are finished first, so each computer shows at most one
        // mod screen at a time.
        CloseScreensOn(c);
        var screen = new ComputerScreen(app, info, kind, c.currentApp);
        try
        {
            if (kind != ComputerScreenKind.App)   // a replaced system screen hides the game's own content
                foreach (var go in c.spawnedContent)
                    if (go != null) go.SetActive(false);
            screen.Build(c, _font ?? FindFont(c));
            c.spawnedContent.Add(screen.RootObject);
            // Moving the cursor to the last sibling draws it above the newly added screen.
            if (c.cursorRect != null) c.cursorRect.SetAsLastSibling();
        }
        catch (Exception ex)
        {
            // A screen that fails to build is shut without being listed, and OnOpen is not called
            // for it.
            app.Mod.Log.Warning($"Computer app '{app.Id}': its screen could not be created: {Guard.Unwrap(ex).Message}");
            screen.Shut();
            return;
        }
        lock (_lock) _screens.Add(screen);
        // OnOpen runs only after the screen is built and listed, and outside the lock.
        app.Mod.Site($"Computer app '{app.Id}': OnOpen").Invoke(() => app.OpenCallback(screen));

        // The event fires only for the computer the player is using, and it carries the mod app.
        if (_using != null && _using.Equals(info) && Sod.Computers.AppOpenedEvent.HasSubscribers)
            Sod.Computers.AppOpenedEvent.Raise(
                new ComputerEventArgs { Computer = info, User = info.User, App = c.currentApp.name, ModApp = app }
                    .Stamp(Origin.Local, PlayerRef.Local, true));
    }
    /// <summary>
    /// Compares the current preset's pointer with the computer preset's boot, login and desktop
    /// apps. A missing link in that chain is swallowed, so the app counts as an ordinary App and is
    /// not replaced.
    /// </summary>
    private static ComputerScreenKind KindOf(ComputerController c)
    {
        try
        {
            var p = c.ic.interactable.preset;
            var app = c.currentApp;
            if (p.bootApp != null && p.bootApp.Pointer == app.Pointer) return ComputerScreenKind.Boot;
            if (p.logInApp != null && p.logInApp.Pointer == app.Pointer) return ComputerScreenKind.Login;
            if (p.desktopApp != null && p.desktopApp.Pointer == app.Pointer) return ComputerScreenKind.Desktop;
        }
        catch { }
        return ComputerScreenKind.App;
    }
    /// <summary>
    /// Candidates come in declaration order. The first allowed one is chosen, and a second allowed
    /// one only triggers a warning before the search stops.
    /// </summary>
    private static ModComputerApp SystemFor(ComputerInfo info, ComputerScreenKind kind)
    {
        ModComputerApp[] candidates;
        lock (_lock)
            candidates = _apps.Where(x => !x.Disposed && x.ReplacedKinds.Contains(kind)).ToArray();
        ModComputerApp chosen = null;
        foreach (var x in candidates)
        {
            // Before the desktop there is no signed in citizen yet, so account rules are set aside
            if (!Allowed(x, info, ignoreAccounts: kind != ComputerScreenKind.Desktop)) continue;
            if (chosen == null) chosen = x;
            else { Kit.Log?.LogWarning($"Computers: '{chosen.Key}' and '{x.Key}' both replace the {kind} screen of {info}; '{chosen.Key}' (declared first) is used."); break; }
        }
        return chosen;
    }

    // The apps behind a desktop's icons, so a mod that replaces the desktop can still list them.
    internal static IReadOnlyList<ComputerAppEntry> DesktopApps(ComputerScreen s)
    {
        // An empty list is returned for a screen that is not an open desktop. An exception part
        // way through returns the entries gathered so far.
        var list = new List<ComputerAppEntry>();
        if (s.Kind != ComputerScreenKind.Desktop || !s.IsOpen) return list;
        try
        {
            var c = s.Computer.Native;
            if (c == null) return list;

            foreach (var go in c.spawnedContent)
            {
                var desktop = go != null ? go.GetComponent<DesktopApp>() : null;
                if (desktop == null || desktop.spawnedIcons == null) continue;
                foreach (var icon in desktop.spawnedIcons)
                {
                    if (icon == null || icon.preset == null) continue;
                    var app = AppOf(icon.preset);
                    if (app != null && app.ReplacedKinds.Count > 0 && app.NoIcon) continue;   // hidden by the mod, not the player
                    string label = null;
                    // Reading the label is guarded on its own, so one broken text falls back to
                    // the preset name instead of ending the walk.
                    try { label = icon.iconText != null ? icon.iconText.text : null; } catch { }
                    list.Add(new ComputerAppEntry(s.Computer, icon.preset.name, label ?? icon.preset.name, icon.preset.desktopIcon, app));
                }
            }
        }
        catch { }
        return list;
    }

    // ----- usage events -------------------------------------------------------------------------

    private static TMP_FontAsset FindFont(ComputerController c)
    {
        try   // a computer does not publish its font, so borrow one from its own canvas
        {
            foreach (var text in c.osCanvas.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (text != null && text.font != null) return _font = text.font;
        }
        catch { }
        // Reached when no canvas text has a font, or the lookup throws.
        return UiFonts.Current;
    }

    /// <summary>
    /// Runs when the game switches a computer's app. Once the new app has loaded, screens hosted by
    /// it are kept. Before that, keep is null and every mod screen on the computer closes.
    /// </summary>
    private static void AfterSetApp(HookArgs a)
    {
        if (!a.IsMainThread) return;
        var c = a.InstanceAs<ComputerController>();
        if (c == null) return;

        // Switching apps closes the mod screens that do not belong to the current app
        CloseScreensOn(c, c.appLoaded ? c.currentApp : null);

        // Only game apps on the player's computer are reported here. Mod apps are reported from
        // AfterAppLoaded, with ModApp set.
        if (_using != null && _using.Native != null && _using.Native.Pointer == c.Pointer
            && AppOf(c.currentApp) == null && c.currentApp != null
            && Sod.Computers.AppOpenedEvent.HasSubscribers)
            Sod.Computers.AppOpenedEvent.Raise(
                new ComputerEventArgs { Computer = Info(c), User = Info(c).User, App = c.currentApp.name }
                    .Stamp(Origin.Local, PlayerRef.Local, true));
    }

    /// <summary>
    /// Finds the computer the player controls. Any failure along the way counts as none, and so
    /// does a computer that is not player-controlled.
    /// </summary>
    internal static void UsePoll()
    {
        ComputerController current = null;
        try
        {
            var interactable = Player.Instance != null ? Player.Instance.computerInteractable : null;
            current = interactable != null && interactable.controller != null ? interactable.controller.computer : null;
            if (current != null && !current.playerControlled) current = null;
        }
        catch { current = null; }

        var info = current != null ? Info(current) : null;

        // On a change of computer, the old computer's screens lose text focus, StoppedUsing fires
        // for it, and then StartedUsing fires for the new one. The return keeps the same call from
        // also reporting a login.
        if (!Equals(info, _using))
        {
            var stopped = _using;
            _using = info;

            if (stopped != null)
            {
                lock (_lock) foreach (var sc in _screens) if (sc.Computer.Equals(stopped)) sc.BlurFields();
                if (Sod.Computers.StoppedUsingEvent.HasSubscribers)
                    Sod.Computers.StoppedUsingEvent.Raise(
                        new ComputerEventArgs { Computer = stopped, User = stopped.User, App = stopped.App }
                            .Stamp(Origin.Local, PlayerRef.Local, true));
            }
            _lastUser = info?.User ?? default;
            if (info != null && Sod.Computers.StartedUsingEvent.HasSubscribers)
                Sod.Computers.StartedUsingEvent.Raise(
                    new ComputerEventArgs { Computer = info, User = _lastUser, App = info.App }.Stamp(Origin.Local, PlayerRef.Local, true));
            return;
        }
        // On the same computer, only a change of user matters. For example, StartedUsing carries
        // an invalid user at the login screen, and a later poll that sees a valid user raises
        // LoggedIn.
        if (info == null) return;

        var user = info.User;
        if (user == _lastUser) return;
        _lastUser = user;
        var bus = user.IsValid ? Sod.Computers.LoggedInEvent : Sod.Computers.LoggedOutEvent;
        if (bus.HasSubscribers)
            bus.Raise(new ComputerEventArgs { Computer = info, User = user, App = info.App }.Stamp(Origin.Local, PlayerRef.Local, true));
    }

    /// <summary>
    /// Picks the screens on controller c, except those hosted by keep. A screen without a host is
    /// always closed. They are removed under the lock, and Finish runs after it is released.
    /// </summary>
    private static void CloseScreensOn(ComputerController c, CruncherAppPreset keep = null)
    {
        List<ComputerScreen> removed;
        lock (_lock)
        {
            removed = _screens.Where(s => s.Computer.Native == c && (keep == null || s.Host == null || s.Host.Pointer != keep.Pointer)).ToList();
            foreach (var s in removed) _screens.Remove(s);
        }
        foreach (var s in removed) Finish(s);
    }

    private static void Finish(ComputerScreen s)
    {
        // CloseNotified lets OnClose run at most once, even when Frame, CloseScreensOn and
        // OnWorldGone all reach the same screen.
        if (s.CloseNotified) return;
        s.CloseNotified = true;
        if (s.App.CloseCallback != null)
            s.App.Mod.Site($"Computer app '{s.App.Id}': OnClose").Invoke(() => s.App.CloseCallback(s));
        // Shut comes after OnClose, so the app can still reach what it built while tearing it
        // down.
        s.Shut();
    }

    // Starts an app on a computer by name: a mod app, one of its additional apps, or its desktop or login
    internal static bool Open(ComputerInfo computer, string appName)
    {
        var c = computer?.Native;
        if (c == null || string.IsNullOrEmpty(appName)) return false;
        CruncherAppPreset preset = null;
        try
        {
            // Mod apps are matched first: the lower-cased name against PresetName, or the name
            // exactly against Key, then against Id ignoring case. After that come the computer's
            // additional apps by name, and last its desktop and login apps.
            lock (_lock) preset = _apps.FirstOrDefault(a => a.GamePreset != null && (a.PresetName == appName.ToLowerInvariant() || a.Key == appName))?.GamePreset
                ?? _apps.FirstOrDefault(a => a.GamePreset != null && string.Equals(a.Id, appName, StringComparison.OrdinalIgnoreCase))?.GamePreset;
            if (preset == null && c.ic.interactable.preset.additionalApps != null)
                foreach (var a in c.ic.interactable.preset.additionalApps)
                    if (a != null && string.Equals(a.name, appName, StringComparison.OrdinalIgnoreCase)) { preset = a; break; }
            if (preset == null)
            {
                var p = c.ic.interactable.preset;
                foreach (var system in new[] { p.desktopApp, p.logInApp })
                    if (system != null && string.Equals(system.name, appName, StringComparison.OrdinalIgnoreCase))
                    { preset = system; }
            }
            if (preset == null) return false;
            // Any exception here, including a computer without an interactable preset, makes Open
            // return false.
            c.SetComputerApp(preset, false);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Wraps each loaded InteractableController that has a computer. Info caches the wrappers, so
    /// repeated calls return the same ComputerInfo objects. If the search throws, the list gathered
    /// so far is returned.
    /// </summary>
    internal static ComputerInfo[] LoadedComputers()
    {
        var list = new List<ComputerInfo>();
        try
        {
            foreach (var cic in UnityEngine.Object.FindObjectsOfType<InteractableController>())
                if (cic != null && cic.computer != null) list.Add(Info(cic.computer));
        }
        catch { }
        return list.ToArray();
    }

    /// <summary>
    /// The screen list and the computer cache are taken and cleared under the lock, and _using is
    /// dropped. Each screen is then finished outside the lock.
    /// </summary>
    internal static void OnWorldGone()
    {
        List<ComputerScreen> screens;
        lock (_lock)
        {
            screens = _screens.ToList();
            _screens.Clear();
            _computers.Clear();
        }
        _using = null;
        foreach (var s in screens) Finish(s);   // apps must be able to tear down what they built
    }
}
#pragma warning restore IL2CPP
