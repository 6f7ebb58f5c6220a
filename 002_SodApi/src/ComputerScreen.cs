using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SodApi;

/// What one open computer app works on: its own window on it. Everything runs on the game's thread: the operating
/// system's clicks, the handler's OnFrame, and anything the handler schedules through Mod.Ticks.
public sealed class ComputerScreen
{
    /// <summary>
    /// _drag is the slider held by a press; _hotSlider is the one shown as hot, which may be the
    /// same.
    /// </summary>
    PcSlider _drag, _hotSlider;
    internal PcDropdown OpenDropdown;
    // The button the pointer is over now, so it can be told when it leaves.
    PcButton _hover;
    static MethodInfo _playWorld;
    Sprite _cursor;
    internal readonly CruncherAppPreset Host;
    internal TMP_FontAsset Font;
    internal GameObject RootObject;
    internal bool CloseNotified;

    readonly List<PcButton> _buttons = new();
    readonly List<PcTextField> _fields = new();
    readonly List<PcLabel> _labels = new();
    readonly List<PcSlider> _sliders = new();
    readonly List<PcList> _lists = new();
    readonly Dictionary<string, object> _state = new();
    /// <summary>
    /// Pixels per design unit, set in Build; until then a unit is one pixel.
    /// </summary>
    float _px = 1f;
    internal readonly List<PcView> Views = new();
    internal ComputerScreen(ModComputerApp app, ComputerInfo computer, ComputerScreenKind kind, CruncherAppPreset host)
    { App = app; Computer = computer; Kind = kind; Host = host; }

    /// Which screen this is.
    public ComputerScreenKind Kind { get; }

    /// Called on the game's thread before every frame. Remove it (or the app) to stop.
    public Action OnFrame { get; set; }

    /// <summary>The apps installed on this computer, as the operating system would list them.</summary>
    public IReadOnlyList<ComputerAppEntry> DesktopApps => ComputerEngine.DesktopApps(this);

    /// <summary>What replaces the pointer on this screen: any sprite an app can hold, a face, a photograph. Set null to restore the game's own.</summary>
    public Sprite CursorSprite { get => _cursor; set { _cursor = value; ApplyCursor(); } }

    /// <summary>Where the pointer is, as a place on the screen (x and y between 0 and 1, from the top left). Empty while the player
    /// is not using the computer.</summary>
    public Vector2? CursorPosition
    {
        get
        {
            try
            {
                var c = Computer.Native;
                if (c == null || !c.playerControlled || c.cursorRect == null || Root == null) return null;
                var p = Root.Rect.InverseTransformPoint(c.cursorRect.position + new Vector3(0, 0.0075f, 0));
                var r = Root.Rect.rect;
                // Y is flipped so the top is 0: a point at the rect's left edge and top edge gives
                // (0, 0).
                return new Vector2((p.x - r.xMin) / r.width, 1f - (p.y - r.yMin) / r.height);
            }
            catch { return null; }
        }
    }

    internal void ApplyCursor()
    {
        try
        {
            var c = Computer.Native;
            if (c == null || c.cursorImage == null) return;
            // The app's own sprite wins; without one the game's current app supplies it.
            if (_cursor != null) c.cursorImage.sprite = _cursor;
            else if (c.appLoaded && c.currentApp != null) c.cursorImage.sprite = c.currentApp.cursorSprite;
            // The pointer must stay above whatever the app draws, or it vanishes behind it.
            c.cursorRect.SetAsLastSibling();
        }
        catch { }
    }
    public ModComputerApp App { get; }
    public ModContext Mod => App.Mod;
    public ComputerInfo Computer { get; }
    /// The citizen using the computer.
    public CitizenRef User => Computer.User;
    public PcPanel Root { get; private set; }
    public bool IsOpen { get; private set; }
    public bool IsPlayerUsing => Computer.IsUsedByLocalPlayer;

    /// <summary>A bag for a handler's own state across frames, kept until the app closes.</summary>
    public IDictionary<string, object> State => _state;

    public PcWindow Window(LocalizedText title, bool closeButton = true)
        => Window(title, 0.02f, 0.02f, 0.96f, 0.96f, closeButton);
    public PcWindow Window(LocalizedText title, float x, float y, float width, float height, bool closeButton = true)
        => PcLayout.Placed(PcFactory.Window(this, Root.Rect, title, closeButton), x, y, width, height);

    /// Goes back to the desktop (or the login, when nobody is logged in).
    public void Close()
    {
        // Only an app's own screen closes; a screen standing in for one of the game's is left
        // alone.
        if (Kind != ComputerScreenKind.App) return;
        try
        {
            var c = Computer.Native;
            if (c == null) return;
            // Where this returns depends on whether someone is logged in.
            var ia = (InteractablePreset)c.ic.interactable.preset;
            c.SetComputerApp(c.loggedInAs != null ? ia.desktopApp : ia.logInApp);
        }
        catch (Exception ex) { Mod.Log.Once("pc-close:" + App.Id, "Computer app '" + App.Id + "': going back to the desktop failed: " + Guard.Unwrap(ex).Message, LogLevel.Warning); }
    }

    /// Opens another computer app by name (the game knows the desktop ones; a mod may have added more).
    public bool OpenApp(string appName) => ComputerEngine.Open(Computer, appName);

    /// Shows the game's own loading state on the computer for a while.
    public void Busy(float seconds)
    { try { Computer.Native?.SetTimedLoading(Mathf.Max(0.05f, seconds), 0.5f); } catch { } }

    /// Operating-system sounds, which are the game's events in its bank and so need nothing of the mod's own.
    public void Sound(string which)
    {
        try
        {
            var c = Computer.Native; if (c == null) return;
            var a = AudioControls.Instance;
            var e = which switch { "error" => a.computerInvalidPasscode, "print" => a.computerPrint, "login" => a.computerValidPasscode, _ => a.computerCursorClick };
            if (e == null) return;
            // Looked up on first use and kept; a failed lookup leaves it null and is tried again
            // on the next sound.
            _playWorld ??= Sod.Reflect.Method(typeof(AudioController), "PlayWorldOneShot",
                "eventPreset", "who", "location", "worldPosition");
            if (_playWorld != null)
                Sod.Reflect.Invoke(AudioController.Instance, _playWorld,
                    new Dictionary<string, object> { ["eventPreset"] = e, ["who"] = Player.Instance, ["location"] = c.ic.interactable.node, ["worldPosition"] = c.ic.interactable.wPos });
        }
        catch { }
    }

    /// <summary>Prints a page to the computer's tray, where anyone can take it and read it; <paramref name="done"/> hears whether
    /// it was printed.</summary>
    public void Print(LocalizedText title, LocalizedText text, System.Action<bool> done = null)
        => ComputerPrinting.Print(this, title, text, done);

    internal float Px(float px) => px * _px;

    internal void Build(ComputerController c, TMP_FontAsset font)
    {
        Font = font;
        var host = c.osCanvas.GetComponent<RectTransform>();
        var root = PcFactory.Panel(this, host, PcColors.Background);
        PcLayout.Place(root.Rect, 0, 0, 1, 0.8f);
        // Drawn above the operating system's own content.
        root.Rect.SetAsLastSibling();
        Root = root; RootObject = root.GameObject;
        var h = Mathf.Abs(host.rect.height);   // one pixel unit is a 256th of the screen's height
        // A 512-high canvas gives _px 2, so Px(10) is 20. A zero height falls back to a 256th of a
        // unit.
        _px = h > 0 ? h / 256f : 1f / 256f;
        IsOpen = true;
    }

    /// <summary>Takes the screen down: dropdowns close, nothing is tracked any more and its objects are destroyed.</summary>
    internal void Shut()
    {
        if (IsOpen) CloseDropdowns();
        IsOpen = false;
        _hover = null; _drag = _hotSlider = null;
        _buttons.Clear(); _fields.Clear(); _labels.Clear(); _sliders.Clear(); _lists.Clear();
        Views.Clear();
        if (RootObject.IsAlive()) UnityEngine.Object.Destroy(RootObject);
        RootObject = null;
    }

    internal void Track(PcButton b) => _buttons.Add(b);
    internal void Track(PcTextField f) => _fields.Add(f);
    internal void Track(PcLabel l) => _labels.Add(l);
    internal void Track(PcSlider s) => _sliders.Add(s);
    internal void Track(PcList l) => _lists.Add(l);

    internal void CloseDropdowns()
    {
        var d = OpenDropdown;
        // Cleared before Close, so a call back into here while it closes finds nothing open.
        OpenDropdown = null;
        d?.Close();
    }

    // Whether a widget is inside a panel's subtree: a click on a dropdown's own controls must not close it.
    static bool Inside(PcWidget w, PcPanel popup)
    {
        try
        {
            if (w == null || popup == null || !popup.IsAlive) return false;
            // Compared by native pointer, since two wrappers can stand for one object.
            for (Transform t = w.Rect; t != null; t = t.parent)
                if (t.Pointer == popup.Rect.Pointer) return true;
        }
        catch { }
        return false;
    }

    internal void BlurFields(PcTextField except = null)
    {
        foreach (var f in _fields)
            if (f != except && f.IsFocused) f.Blur();
    }
    internal void RunUser(string what, Action a) => Mod.Site($"Computer app '{App.Id}': {what}").Invoke(a);

    // The computer's pointer, in world space: hover, clicks, drags on sliders and the wheel over lists.
    internal void Pointer(Vector3? world, bool click, bool down = false, bool held = false, float wheel = 0)
    {
        PcButton hot = null;
        PcTextField field = null;
        PcSlider slider = null;
        if (world is Vector3 at)
        {
            // Loops run from the end so RemoveAt skips nothing, and the most recently tracked
            // widget under the pointer wins.
            for (int i = _sliders.Count - 1; i >= 0; i--)
            {
                var s = _sliders[i];
                if (!s.IsAlive) { _sliders.RemoveAt(i); continue; }
                if (slider == null && s.Enabled && s.Contains(at)) slider = s;
            }
            // The wheel scrolls the list under the pointer and nothing else.
            if (wheel != 0) for (int i = _lists.Count - 1; i >= 0; i--)
            {
                var l = _lists[i];
                if (!l.IsAlive) { _lists.RemoveAt(i); continue; }
                if (l.Contains(at)) { l.Wheel(wheel > 0 ? 1 : -1); break; }
            }
            // A button under the pointer takes precedence: it stops a slider being grabbed or
            // pressed and text fields being looked at.
            for (int i = _buttons.Count - 1; i >= 0; i--)
            {
                var b = _buttons[i];
                if (!b.IsAlive) { _buttons.RemoveAt(i); continue; }
                if (hot == null && b.Contains(at)) hot = b;
            }
            if (hot == null)
                for (int i = _fields.Count - 1; i >= 0; i--)
                {
                    var f = _fields[i];
                    if (!f.IsAlive) { _fields.RemoveAt(i); continue; }
                    if (f.Contains(at)) { field = f; break; }
                }
        }
        // Buttons hear of hover only when it changes, not every frame.
        if (!ReferenceEquals(_hover, hot))
        {
            if (_hover is { IsAlive: true }) _hover.SetHover(false);
            _hover = hot;
            if (hot != null) hot.SetHover(true);
        }
        // A drag started on a slider must keep reaching it even when the pointer strays off onto something else.
        var grabbed = _drag ?? (hot == null ? slider : null);
        if (!ReferenceEquals(_hotSlider, grabbed))
        {
            if (_hotSlider is { IsAlive: true } hs) { hs.Hot = false; hs.Repaint(); }
            _hotSlider = grabbed;
            if (grabbed != null) { grabbed.Hot = true; grabbed.Repaint(); }
        }
        // A drag starts only on a press over a slider with no button over it.
        if (down && hot == null && slider != null)
        {
            _drag = slider;
            if (world is Vector3 p) slider.DragTo(p);
        }
        if (_drag != null)
        {
            // While held with the pointer off the screen, the drag is kept but does not move; it
            // ends only on release.
            if ((held || down) && world is Vector3 dp && _drag.IsAlive) _drag.DragTo(dp);
            else if (!held) _drag = null;
        }
        // Hover and drag are updated on every call; the rest runs only on a click.
        if (!click) return;
        // An open dropdown closes on a click anywhere but on its own controls.
        var d = OpenDropdown;
        if (d != null && !Inside(hot, d.Popup) && !ReferenceEquals(hot, d.Head)) CloseDropdowns();
        // A disabled button takes the click without acting, and since fields were not checked
        // under it, the fields are blurred.
        if (hot != null && hot.Enabled) { hot.Click(); return; }
        if (field != null) { field.Focus(); return; }
        BlurFields(null);
    }

    internal void Poll()
    {
        for (int i = _fields.Count - 1; i >= 0; i--)
        {
            if (!_fields[i].IsAlive) { _fields.RemoveAt(i); continue; }
            _fields[i].Poll();
        }
    }

    internal void Relabel()
    {
        for (int i = _labels.Count - 1; i >= 0; i--)
        {
            if (!_labels[i].IsAlive) { _labels.RemoveAt(i); continue; }
            _labels[i].Refresh();
        }
    }

    /// <summary>
    /// Goes through RunUser like the print callback, so the handler runs inside the mod's site.
    /// </summary>
    internal void Frame() { if (OnFrame != null) RunUser("OnFrame", OnFrame); }

    /// Shows a design on this screen and returns its view.
    public PcView Show(UiDesign design)
    {
        if (design == null) throw new ArgumentNullException(nameof(design));
        if (design.Target != UiDesignTarget.Computer)
            // Not refused: a design can still be shown here, at computer-pixel sizes. But it is more often a mix-up,
            // so it is said once rather than passed over.
            Mod.Log.Once("design-target:" + design.Name, $"UI design '{design.Name}' is an overlay design; showing it on a computer anyway (sizes are computer pixels there).", LogLevel.Warning);
        // The view is tracked only after Open returns, so one whose Open throws is not kept.
        var view = new PcView(design, this);
        view.Open();
        Views.Add(view);
        return view;
    }
}
