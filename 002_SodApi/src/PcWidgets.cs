/*
 * Wraps the Unity UI objects built by PcFactory in widget classes that hold their components and
 * state and repaint when properties change. Most access to the underlying objects first checks
 * IsAlive and swallows exceptions, so calls on a destroyed widget do nothing. User callbacks for
 * clicks, text submits and text changes run through Screen.RunUser with a short label naming their
 * source. A focused text field reads its TextEntry each frame through Poll. Lists show their rows
 * a page at a time and rebuild every child widget on each redraw.
 */
namespace SodApi;

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

/// <summary>Visible and alive are different questions; all queries answer the right one.</summary>
public abstract partial class PcWidget
{
    /// <summary>
    /// The owning screen supplies Px sizing, BlurFields and RunUser.
    /// </summary>
    internal readonly ComputerScreen Screen;
    /// <summary>The raw object, for power users.</summary>
    public GameObject GameObject { get; }
    public RectTransform Rect { get; }

    internal PcWidget(ComputerScreen screen, GameObject go)
    {
        Screen = screen;
        GameObject = go;
        Rect = go.GetComponent<RectTransform>();
    }

    /// <summary>Whether the widget's object still exists (not destroyed, screen not torn down).</summary>
    public bool IsAlive => Il2CppExtensions.IsAlive(GameObject);

    public bool Visible
    {
        // activeSelf ignores parents. IsShown below uses activeInHierarchy to account for them.
        get { try { return IsAlive && GameObject.activeSelf; } catch { return false; } }
        set { try { if (IsAlive) GameObject.SetActive(value); } catch { } }
    }

    /// <summary>True if this widget and every ancestor are active.</summary>
    internal bool IsShown
    {
        get { try { return IsAlive && GameObject.activeInHierarchy; } catch { return false; } }
    }

    /// <summary>Places this widget; returns itself for chaining.</summary>
    public PcWidget Place(float x, float y, float width, float height)
    { PcLayout.Place(Rect, x, y, width, height); return this; }

    public void Destroy()
    {
        try { if (IsAlive) Object.Destroy(GameObject); } catch { }
    }

    /// <summary>
    /// A hidden widget never matches. The world point is moved into the rect's local space, and its
    /// z is dropped before the comparison.
    /// </summary>
    internal bool Contains(Vector3 world)
    {
        if (!IsShown) return false;
        var local = Rect.InverseTransformPoint(world);
        return Rect.rect.Contains(new Vector2(local.x, local.y));
    }
}

public sealed class PcWindow : PcPanel
{
    internal PcWindow(ComputerScreen screen, GameObject go, Image image) : base(screen, go, image) { }

    /// <summary>The area below the title bar; content goes here.</summary>
    public PcPanel Content { get; internal set; } = null!;
    public PcLabel Title { get; internal set; } = null!;
}

public sealed class PcLabel : PcWidget
{
    internal readonly TextMeshProUGUI Tmp;
    internal float SizePx;
    private LocalizedText _text;

    internal PcLabel(ComputerScreen screen, GameObject go, TextMeshProUGUI tmp,
        LocalizedText text, float sizePx) : base(screen, go)
    {
        Tmp = tmp;
        SizePx = sizePx;
        // Assigning through the property runs Refresh, so the text appears at once.
        Text = text;
    }

    public LocalizedText Text
    {
        get => _text;
        // Each assignment resolves the text again. Refresh can also be called on its own to
        // resolve the same LocalizedText again.
        set { _text = value; Refresh(); }
    }

    public Color Color { get => Tmp.color; set => Tmp.color = value; }

    public float FontSize
    {
        get => SizePx;
        // The unconverted value is stored and converted by Px again, so FontSize reads back
        // exactly what was set.
        set { SizePx = value; Tmp.fontSize = Screen.Px(value); }
    }

    /// <summary>The underlying TextMeshProUGUI, for power users.</summary>
    public TextMeshProUGUI Native => Tmp;

    public void Refresh()
    {
        // A null text shows as an empty string.
        try { if (IsAlive) Tmp.text = _text?.Resolve() ?? ""; } catch { }
    }
}

public sealed class PcButton : PcWidget
{
    internal readonly Image Back;
    internal readonly PcLabel Caption;
    private bool _hover, _enabled = true;
    private Color _normal = PcColors.Button;
    private Color _hoverColor = PcColors.ButtonHover;

    internal PcButton(ComputerScreen screen, GameObject go, Image back, PcLabel caption,
        Action? onClick) : base(screen, go)
    {
        Back = back;
        Caption = caption;
        OnClick = onClick;
        // Paints once at construction, so the background has a colour before any hover.
        Repaint();
    }

    public System.Action? OnClick { get; set; }

    public LocalizedText Label { get => Caption.Text; set => Caption.Text = value; }

    public bool Enabled { get => _enabled; set { _enabled = value; Repaint(); } }

    public Color NormalColor { get => _normal; set { _normal = value; Repaint(); } }

    public Color HoverColor { get => _hoverColor; set { _hoverColor = value; Repaint(); } }

    /// <summary>True while the cursor is over.</summary>
    public bool IsHovered => _hover;

    internal void SetHover(bool h)
    {
        // Repaints only on a change, so calling this every frame adds no work.
        if (_hover == h) return;
        _hover = h;
        Repaint();
    }

    private void Repaint()
    {
        try
        {
            if (!IsAlive) return;
            // Disabled wins over hover. A disabled button keeps the disabled colour even with the
            // cursor over it.
            Back.color = !_enabled ? PcColors.Disabled : _hover ? _hoverColor : _normal;
            Caption.Color = _enabled ? PcColors.Text : PcColors.TextDim;
        }
        catch { }
    }

    /// <summary>Triggers the click.</summary>
    public void Click()
    {
        // Disabled buttons and buttons without an action ignore clicks, programmatic ones
        // included.
        if (!_enabled || OnClick is null) return;
        Screen.RunUser("button", OnClick);
    }
}

public sealed class PcImage : PcWidget
{
    internal readonly Image Img;

    internal PcImage(ComputerScreen screen, GameObject go, Image img) : base(screen, go) => Img = img;

    public Sprite Sprite { get => Img.sprite; set => Img.sprite = value; }
    public Color Color { get => Img.color; set => Img.color = value; }
}

public sealed class PcTextField : PcWidget
{
    internal readonly Image Back;
    internal readonly PcLabel Shown;
    private string _value;
    private TextEntry? _entry;

    internal PcTextField(ComputerScreen screen, GameObject go, Image back, PcLabel shown,
        string value, LocalizedText? placeholder, Action<string>? onSubmit) : base(screen, go)
    {
        Back = back;
        Shown = shown;
        // A null value becomes an empty string, both here and in the Value setter.
        _value = value ?? "";
        Placeholder = placeholder;
        OnSubmit = onSubmit;
        Redraw();
    }

    public string Value
    {
        get => _value;
        set { _value = value ?? ""; Redraw(); }
    }

    public LocalizedText? Placeholder { get; set; }

    /// <summary>Called with the final text when typing is submitted.</summary>
    public Action<string>? OnSubmit { get; set; }
    /// <summary>Called while typing, after each change.</summary>
    public Action<string>? OnChanged { get; set; }

    /// <summary>Maximum accepted length.</summary>
    public int MaxLength { get; set; } = 120;

    public bool IsFocused => _entry is not null;

    /// <summary>Starts typing here.</summary>
    public void Focus()
    {
        // Focusing a field that is already focused does nothing.
        if (_entry is not null) return;
        // The screen is asked to blur fields before this one starts its own TextEntry.
        Screen.BlurFields(this);
        // On submit, _entry is cleared before OnSubmit runs, so the field reads as unfocused
        // inside the handler. On cancel, _value stays as Poll last set it, so text typed before
        // cancelling is kept.
        _entry = TextEntry.Begin(_value, s =>
        {
            _entry = null;
            _value = s ?? "";
            Redraw();
            if (OnSubmit is not null) Screen.RunUser("text field", () => OnSubmit(_value));
        }, () =>
        {
            _entry = null;
            Redraw();
        }, MaxLength, true);
        Redraw();
    }

    public void Blur()
    {
        var entry = _entry;
        if (entry is null) return;
        // Keeps the typed text, or the current value if the entry's text is null. _entry is
        // cleared before disposing, so Redraw shows the unfocused look.
        _value = entry.Text ?? _value;
        _entry = null;
        try { entry.Dispose(); } catch { }
        Redraw();
    }

    /// <summary>Picks up the typed text; called every frame.</summary>
    internal void Poll()
    {
        if (_entry is null) return;
        var text = _entry.Text ?? "";
        // Unchanged text still redraws, which keeps the cursor blinking.
        if (text == _value) { Redraw(); return; }
        _value = text;
        Redraw();
        if (OnChanged is not null) Screen.RunUser("text field", () => OnChanged(_value));
    }

    private void Redraw()
    {
        try
        {
            if (!IsAlive) return;
            var empty = string.IsNullOrEmpty(_value);
            // The cursor shows in the first half of each second of unscaled time: at 3.2 s it is
            // drawn and at 3.7 s it is not. It blinks only because Poll redraws every frame.
            var cursor = _entry is not null && Time.unscaledTime % 1f < .5f ? "_" : "";
            // The placeholder appears only when the value is empty and the field is unfocused. A
            // focused empty field shows just the cursor.
            Shown.Text = new(empty && _entry is null ? Placeholder?.Resolve() ?? "" : _value + cursor);
            Shown.Color = empty && _entry is null ? PcColors.TextDim : PcColors.Text;
            Back.color = _entry is not null ? PcColors.FieldFocused : PcColors.Field;
        }
        catch { }
    }
}

public sealed class PcList : PcWidget
{
    private readonly PcPanel _area;
    private readonly List<(LocalizedText Text, Action? Click)> _rows = new();
    private int _page;

    internal PcList(ComputerScreen screen, GameObject go, PcPanel area, float rowHeight, float size)
        : base(screen, go)
    {
        _area = area;
        // Row height is a fraction of the list's height, clamped to .04..1, so at most 25 rows fit
        // in one view.
        _rowHeight = Mathf.Clamp(rowHeight, .04f, 1);
        _size = size;
    }

    public int Count => _rows.Count;

    /// <summary>Adds a row; a row with a click action is drawn as a button.</summary>
    public void Add(LocalizedText text, Action? onClick = null)
    { _rows.Add((text, onClick)); Redraw(); }

    public void Click(int index)
    {
        if (index < 0 || index >= _rows.Count || _rows[index].Click is null) return;
        Screen.RunUser("list row", _rows[index].Click!);
    }

    public void Clear() { _rows.Clear(); _page = 0; Redraw(); }

    private readonly float _rowHeight;

    private readonly float _size;

    /// <summary>
    /// Rows per page when paging, with one row kept for the pager. A row height of .25 gives (1 −
    /// .25) / .25 = 3 rows.
    /// </summary>
    private int PerPage => Math.Max(1, (int)Math.Floor((1 - _rowHeight) / _rowHeight));

    internal void Wheel(int notches)
    {
        // A list that fits in one view has nothing to scroll.
        if (_rows.Count * _rowHeight <= 1) return;
        var pages = Math.Max(1, (int)Math.Ceiling((double)_rows.Count / PerPage));
        // Notches are subtracted from the page index, so a positive count moves back. The result
        // is clamped to the existing pages.
        var page = Mathf.Clamp(_page - notches, 0, pages - 1);
        if (page == _page) return;
        _page = page;
        Redraw();
    }

    internal void Redraw()
    {
        if (!IsAlive) return;
        // Rebuilds from scratch: every row widget is removed and created again.
        _area.Clear();
        // Lists that fit show no pager: pages only appear when rows overflow.
        var per = _rows.Count * _rowHeight <= 1 ? _rows.Count : PerPage;
        // With 10 rows at height .25, per is 3 and pages is 4. An empty list still counts as one
        // page.
        var pages = Math.Max(1, (int)Math.Ceiling((double)_rows.Count / Math.Max(1, per)));
        // Clamps the page again so it stays in range after the row count changes.
        _page = Mathf.Clamp(_page, 0, pages - 1);
        for (var i = 0; i < per && _page * per + i < _rows.Count; i++)
        {
            var (text, click) = _rows[_page * per + i];
            var top = i * _rowHeight;
            // Clickable rows become buttons at 90% of the row height, leaving a gap. Other rows
            // become inset labels.
            if (click is not null)
                _area.Button(text, click, 0, top, 1, _rowHeight * .9f, _size)
                    .Caption.Tmp.alignment = TextAlignmentOptions.MidlineLeft;
            else
                _area.Label(text, .02f, top, .96f, _rowHeight, _size,
                    TextAlignmentOptions.MidlineLeft);
        }
        if (pages > 1)
        {
            // Page buttons and the page count share the bottom row.
            var y = 1 - _rowHeight;
            // The pager buttons change _page directly and redraw. The clamp in Redraw keeps the
            // page valid, and Enabled blocks clicks at either end.
            var prev = _area.Button((LocalizedText)"<", () => { _page--; Redraw(); }, 0, y, .15f,
                _rowHeight * .9f, _size);
            prev.Enabled = _page > 0;
            _area.Label((LocalizedText)$"{_page + 1}/{pages}", .2f, y, .6f, _rowHeight, _size,
                TextAlignmentOptions.Center);
            var next = _area.Button((LocalizedText)">", () => { _page++; Redraw(); }, .85f, y, .15f,
                _rowHeight * .9f, _size);
            next.Enabled = _page < pages - 1;
        }
    }
}
