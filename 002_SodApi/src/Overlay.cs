/*
 * Gives each mod named screen-space UI canvases whose sorting, scale and visibility are managed
 * centrally. Overlay works out the calling mod and forwards to OverlayService, which keeps every
 * live OverlayCanvas in one list, hands out sorting orders per layer and creates the Unity objects
 * through OverlayCanvas.Build. OverlayService.Poll, called repeatedly, rescales canvases when the
 * screen height changes, rebuilds canvases whose GameObject was destroyed, and reapplies
 * visibility when the game switches between the main menu and the world. It creates an EventSystem
 * only when click blocking needs one and none exists, and it drops its own once another one is
 * active.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SodApi;

public static class Overlay
{
    public const float ReferenceHeight = 1080f;

    /// <summary>
    /// NoInlining keeps this method a real stack frame, so GetCallingAssembly returns the mod's
    /// assembly, which selects the owning mod.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static OverlayCanvas Create(string name, OverlayLayer layer = OverlayLayer.Hud) =>
        OverlayService.Create(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly())!, name, layer, null);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static OverlayCanvas Create(string name, Action<OverlayCanvas> build, OverlayLayer layer = OverlayLayer.Hud) =>
        OverlayService.Create(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly())!, name, layer, build);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static OverlayCanvas? Find(string name) =>
        OverlayService.Find(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly())!, name);

    /// <summary>
    /// The factor currently applied to every overlay: screen height divided by 1080, clamped.
    /// </summary>
    public static float UiScale => OverlayService.Scale;

    public static bool IsPointerOverWidget => WidgetInput.PointerOverWidget;
}

/// <summary>
/// Wraps one canvas, which is shown only when Visible is true and the menu state matches Show.
/// _applied records the active state last pushed to the GameObject.
/// </summary>
public sealed class OverlayCanvas : IDisposable
{
    private GameObject? _go;
    private Canvas? _canvas;
    private CanvasScaler? _scaler;
    private RectTransform? _root;
    private bool _raycaster;
    private bool _destroyed;
    private bool _visible = true;
    private OverlayVisibility _show;
    private bool _applied = true;

    /// <summary>
    /// Kept so that a rebuilt canvas can be populated again.
    /// </summary>
    internal readonly Action<OverlayCanvas>? Builder;
    internal int Order;

    internal OverlayCanvas(ModContext owner, string name, OverlayLayer layer, Action<OverlayCanvas>? build)
    {
        Owner = owner;
        Name = name;
        Layer = layer;
        Builder = build;
    }

    public string Name { get; }
    public ModContext Owner { get; }
    public OverlayLayer Layer { get; }

    public RectTransform? Root => _root;
    public GameObject? GameObject => _go;
    public Canvas? Canvas => _canvas;
    public int SortingOrder => Order;
    public bool IsAlive => !_destroyed && _go.IsAlive();

    public bool Visible
    {
        get => _visible;
        set
        {
            _visible = value;
            OverlayService.ApplyVisibility(this);
        }
    }

    public OverlayVisibility Show
    {
        get => _show;
        set
        {
            _show = value;
            OverlayService.ApplyVisibility(this);
        }
    }

    /// <summary>
    /// With a live GameObject the raycaster changes at once; otherwise Build adds it later.
    /// </summary>
    public bool BlocksClicks
    {
        get => _raycaster;
        set
        {
            if (_raycaster == value)
            {
                return;
            }
            _raycaster = value;
            if (_go.IsAlive())
            {
                ApplyRaycaster();
            }
        }
    }

    /// <summary>
    /// Takes a fresh order from the layer's counter. The order stays inside that layer's range, so
    /// it never rises above a higher layer's canvases.
    /// </summary>
    public void BringToFront()
    {
        Order = OverlayService.NextOrder(Layer);
        try
        {
            if (_canvas.IsAlive())
            {
                _canvas!.sortingOrder = Order;
            }
        }
        catch { }
    }

    /// <summary>
    /// The references are cleared and the entry is removed from the service first, so later Poll
    /// and Find calls ignore it. The GameObject is deactivated before Destroy because Unity
    /// destroys objects only at the end of the frame.
    /// </summary>
    public void Destroy()
    {
        if (_destroyed)
        {
            return;
        }
        _destroyed = true;
        OverlayService.Forget(this);
        GameObject? go = _go;
        _go = null;
        _canvas = null;
        _root = null;
        if (go.IsAlive())
        {
            try
            {
                go!.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }
            catch { }
        }
    }

    public void Dispose() => Destroy();

    public override string ToString() => $"Overlay {Owner?.Name}/{Name} ({Layer}, order {Order})";

    /// <summary>
    /// Lets an overlay be passed where a RectTransform parent is expected; a null overlay becomes
    /// null.
    /// </summary>
    public static implicit operator RectTransform?(OverlayCanvas? c) => c?.Root;

    internal bool IsDestroyed => _destroyed;
    internal bool EffectiveVisible => _applied;

    /// <summary>
    /// Called on creation and on each rebuild. _applied is set to true because a new GameObject
    /// starts active; otherwise a hidden overlay's stale false would make SetActive(false) return
    /// early and leave the rebuilt canvas showing.
    /// </summary>
    internal void Build()
    {
        _go = new GameObject("SodApi_" + ModContext.SafeFileName(Owner.Id) + "_" + ModContext.SafeFileName(Name));
        UnityEngine.Object.DontDestroyOnLoad(_go);
        _go.layer = 5;

        _canvas = _go.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _canvas.sortingOrder = Order;
        _scaler = _go.AddComponent<CanvasScaler>();
        _scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        // ConstantPixelSize with the shared factor means sizes are given in pixels of a 1080-line
        // reference screen.
        _scaler.scaleFactor = OverlayService.Scale;

        _root = _go.GetComponent<RectTransform>();

        if (_raycaster)
        {
            ApplyRaycaster();
        }
        _applied = true;
        OverlayService.ApplyVisibility(this);
    }

    internal void ApplyScale(float s)
    {
        try
        {
            if (_scaler.IsAlive())
            {
                _scaler!.scaleFactor = s;
            }
        }
        catch { }
    }

    /// <summary>
    /// Skips redundant Unity calls. The state is recorded even when the GameObject is gone.
    /// </summary>
    internal void SetActive(bool on)
    {
        if (_applied == on)
        {
            return;
        }
        _applied = on;
        try
        {
            if (_go.IsAlive())
            {
                _go!.SetActive(on);
            }
        }
        catch { }
    }

    /// <summary>
    /// Adding a raycaster also makes sure an EventSystem exists, since UI raycasts need one.
    /// Failures are logged once per mod.
    /// </summary>
    private void ApplyRaycaster()
    {
        try
        {
            GraphicRaycaster? existing = _go!.GetComponent<GraphicRaycaster>();
            if (_raycaster && existing == null)
            {
                _go.AddComponent<GraphicRaycaster>();
                OverlayService.EnsureEventSystem();
            }
            else if (!_raycaster && existing != null)
            {
                UnityEngine.Object.Destroy(existing);
            }
        }
        catch (Exception ex)
        {
            Owner.Log.Once("overlay-raycaster", "Overlay '" + Name + "': click blocking unavailable: " + Guard.Unwrap(ex).Message, LogLevel.Warning);
        }
    }
}

internal static class OverlayService
{
    private static readonly List<OverlayCanvas> _all = new();
    /// <summary>
    /// Per-layer counters. _base gives each slot's first sorting order, and _span gives how many
    /// orders it uses before wrapping.
    /// </summary>
    private static readonly int[] _next = new int[5];
    private static readonly int[] _base = { -1000, 30000, 31000, 32000, 32500 };
    private static readonly int[] _span = { 900, 900, 900, 450, 200 };

    /// <summary>
    /// -1 means unknown. It forces the first scale update and makes ApplyVisibility query the menu
    /// state directly.
    /// </summary>
    private static int _lastHeight = -1;
    private static float _scale = 1f;
    private static int _menuState = -1;
    private static int _nextCheck;
    internal static float Scale => _scale;

    /// <summary>
    /// Layer values above 4 share the last slot. The counter wraps modulo the span: the third
    /// canvas in slot 1 gets 30000 + 2 = 30002, and the 901st goes back to 30000.
    /// </summary>
    internal static int NextOrder(OverlayLayer layer)
    {
        int l = Math.Min((int)layer, 4);
        int order = _base[l] + (_next[l] % _span[l]);
        _next[l]++;
        return order;
    }

    /// <summary>
    /// An overlay with the same trimmed name for the same mod is returned as it is, and the build
    /// callback and layer are not applied again. The scale is refreshed before Build so that the
    /// new canvas starts with the current factor.
    /// </summary>
    internal static OverlayCanvas Create(ModContext mod, string name, OverlayLayer layer, Action<OverlayCanvas>? build)
    {
        if (!MainThreadQueue.IsMain)
        {
            throw new InvalidOperationException("Overlay.Create must be called on the main thread (use Sod.MainThread.Run).");
        }

        name = string.IsNullOrWhiteSpace(name) ? "Overlay" : name.Trim();
        mod ??= Kit.Self!;

        OverlayCanvas? existing = Find(mod, name);
        if (existing != null)
        {
            return existing;
        }

        UpdateScale(force: true);

        var canvas = new OverlayCanvas(mod, name, layer, build);
        canvas.Order = NextOrder(layer);
        canvas.Build();
        _all.Add(canvas);

        // mod.Own(canvas) is skipped for SodApi's own overlays.
        if (!mod.IsSodApi)
        {
            mod.Own(canvas);
        }

        if (build != null)
        {
            mod.Site("Overlay " + name).Invoke(build, canvas);
        }
        return canvas;
    }

    /// <summary>
    /// Matches by owner reference and by exact, case-sensitive name.
    /// </summary>
    internal static OverlayCanvas? Find(ModContext mod, string name)
    {
        if (name == null)
        {
            return null;
        }
        name = name.Trim();
        for (int i = 0; i < _all.Count; i++)
        {
            OverlayCanvas c = _all[i];
            if (!c.IsDestroyed && ReferenceEquals(c.Owner, mod) && string.Equals(c.Name, name, StringComparison.Ordinal))
            {
                return c;
            }
        }
        return null;
    }

    internal static void Forget(OverlayCanvas c) => _all.Remove(c);

    /// <summary>
    /// Walks up to the child's root canvas and compares native pointers, because two wrapper
    /// objects can refer to the same Unity object. Any failure, including a null child, is ignored.
    /// </summary>
    internal static void EnableBlockingFor(RectTransform? child)
    {
        try
        {
            Canvas? canvas = child!.GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return;
            }
            Canvas top = canvas.rootCanvas ?? canvas;
            nint ptr = top.gameObject.Pointer;
            for (int i = 0; i < _all.Count; i++)
            {
                OverlayCanvas c = _all[i];
                if (!c.IsDestroyed && c.GameObject.IsAlive() && c.GameObject!.Pointer == ptr)
                {
                    c.BlocksClicks = true;
                    return;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Scale and the EventSystem check run on every call; the menu check and list upkeep run only
    /// every 20 frames. The loop goes backwards so that RemoveAt does not skip entries.
    /// </summary>
    internal static void Poll()
    {
        if (_all.Count == 0 && _ownEventSystem == null)
        {
            return;
        }

        UpdateScale(force: false);
        DropRedundantEventSystem();

        int frame = KitRunner.Frame;
        if (frame < _nextCheck)
        {
            return;
        }
        _nextCheck = frame + 20;

        int state = MenuState();
        bool changed = state != _menuState;
        _menuState = state;

        for (int i = _all.Count - 1; i >= 0; i--)
        {
            OverlayCanvas c = _all[i];
            if (c.IsDestroyed)
            {
                _all.RemoveAt(i);
            }
            else if (!c.GameObject.IsAlive())
            {
                Rebuild(c);
            }
            else if (changed && c.Show != OverlayVisibility.Always)
            {
                ApplyVisibility(c);
            }
        }
    }

    /// <summary>
    /// On failure the overlay is destroyed, so it is not retried at every check.
    /// </summary>
    private static void Rebuild(OverlayCanvas c)
    {
        try
        {
            c.Build();
            if (c.Builder != null)
            {
                c.Owner.Site("Overlay " + c.Name).Invoke(c.Builder, c);
            }
            c.Owner.Log.Debug("Overlay '" + c.Name + "' was destroyed by Unity and has been rebuilt.");
        }
        catch (Exception ex)
        {
            c.Owner.Log.Once("overlay-rebuild:" + c.Name, "Overlay '" + c.Name + "' could not be rebuilt: " + Guard.Unwrap(ex).Message, LogLevel.Warning);
            c.Destroy();
        }
    }

    /// <summary>
    /// Visible false always hides the canvas, and Always shows it. InMenus shows only in state 1
    /// (main menu), any other value shows only in state 2 (in world), and state 0 hides both.
    /// </summary>
    internal static void ApplyVisibility(OverlayCanvas c)
    {
        bool show = c.Visible;
        if (show && c.Show != OverlayVisibility.Always)
        {
            int state = _menuState >= 0 ? _menuState : MenuState();
            bool mainMenu = state == 1;
            bool inWorld = state == 2;
            show = c.Show == OverlayVisibility.InMenus ? mainMenu : inWorld;
        }
        c.SetActive(show);
    }

    /// <summary>
    /// Returns 1 while the main menu is active, 2 in the world, and 0 otherwise or on any error.
    /// </summary>
    private static int MenuState()
    {
        try
        {
            MainMenuController mm = MainMenuController.Instance;
            if (mm != null && mm.mainMenuActive)
            {
                return 1;
            }
            return UiGame.InWorld ? 2 : 0;
        }
        catch
        {
            return 0;
        }
    }

    private static void UpdateScale(bool force)
    {
        int h;
        try
        {
            h = Screen.height;
        }
        catch
        {
            return;
        }

        if (!force && h == _lastHeight)
        {
            return;
        }
        _lastHeight = h;
        // For example, a height of 2160 gives 2.0, 720 gives about 0.67, and 400 is clamped to
        // 0.5.
        _scale = h <= 0 ? 1f : Math.Clamp(h / 1080f, 0.5f, 4f);

        for (int i = 0; i < _all.Count; i++)
        {
            _all[i].ApplyScale(_scale);
        }
    }

    private static GameObject? _ownEventSystem;
    private static double _nextEsCheck;

    /// <summary>
    /// Nothing is created while this service's own EventSystem, the current one, or any other
    /// instance exists. The first redundancy check waits 2.0 on the Ticks.Now clock.
    /// </summary>
    internal static void EnsureEventSystem()
    {
        try
        {
            if (_ownEventSystem.IsAlive())
            {
                return;
            }
            if (EventSystem.current != null)
            {
                return;
            }
            Il2CppReferenceArray<UnityEngine.Object>? all = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<EventSystem>());
            if (all != null && all.Length > 0)
            {
                return;
            }

            _ownEventSystem = new GameObject("SodApi_EventSystem");
            UnityEngine.Object.DontDestroyOnLoad(_ownEventSystem);
            _ownEventSystem.AddComponent<EventSystem>();
            _ownEventSystem.AddComponent<StandaloneInputModule>();
            _nextEsCheck = Ticks.Now + 2.0;
        }
        catch (Exception ex)
        {
            Kit.Log?.LogWarning("UI: EventSystem could not be created: " + Guard.Unwrap(ex).Message);
        }
    }

    /// <summary>
    /// Runs at most once per 2.0 of Ticks.Now. If any other active EventSystem is found, this
    /// service's own is destroyed, and EnsureEventSystem may create a new one later if none
    /// remains.
    /// </summary>
    private static void DropRedundantEventSystem()
    {
        if (_ownEventSystem == null || Ticks.Now < _nextEsCheck)
        {
            return;
        }
        _nextEsCheck = Ticks.Now + 2.0;
        try
        {
            if (!_ownEventSystem.IsAlive())
            {
                _ownEventSystem = null;
                return;
            }
            Il2CppReferenceArray<UnityEngine.Object>? all = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<EventSystem>());
            if (all == null)
            {
                return;
            }
            nint ptr = _ownEventSystem!.Pointer;
            for (int i = 0; i < all.Length; i++)
            {
                EventSystem? es = all[i]?.TryCast<EventSystem>();
                if (es == null || es.gameObject.Pointer == ptr)
                {
                    continue;
                }
                if (es.isActiveAndEnabled)
                {
                    GameObject mine = _ownEventSystem;
                    _ownEventSystem = null;
                    UnityEngine.Object.Destroy(mine);
                    return;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Iterates over a copy because Destroy removes entries from _all.
    /// </summary>
    internal static void Shutdown()
    {
        foreach (OverlayCanvas c in _all.ToArray())
        {
            c.Destroy();
        }
    }
}
