/*
 * Defines computer-screen widgets built on PcWidget: a checkbox, a slider, a dropdown with a popup
 * list, a progress bar, and PcPanel, which creates each of them through PcFactory and positions it
 * with PcLayout.Placed. Setting Value or SelectedIndex from code only repaints; OnChanged fires
 * only from user input (Toggle, DragTo, a dropdown pick) and is handed to Screen.RunUser with a
 * short tag. The checkbox and slider repaints swallow exceptions from the Unity objects rather
 * than throwing into the caller. A dropdown's open popup is recorded both on itself and in
 * Screen.OpenDropdown, and Close clears both.
 */
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SodApi;

public sealed class PcCheckbox : PcWidget
{
    private bool _value;

    internal readonly PcButton Hit;

    internal readonly Image Box;

    internal readonly Image Mark;

    public PcLabel Caption
    {
        get;
    }

    public LocalizedText Label
    {
        get => Caption.Text;
        set => Caption.Text = value;
    }

    public bool Value
    {
        get => _value;
        // Assigning repaints the mark but does not call OnChanged; only Toggle does.
        set
        {
            _value = value;
            Repaint();
        }
    }

    public System.Action<bool> OnChanged
    {
        get;
        set;
    }

    public bool Enabled
    {
        get => Hit.Enabled;
        set => Hit.Enabled = value;
    }

    internal PcCheckbox(ComputerScreen screen, GameObject go, PcButton hit, Image box, Image mark, PcLabel caption) : base(screen, go)
    {
        Hit = hit;
        Box = box;
        Mark = mark;
        Caption = caption;
    }

    public void Toggle()
    {
        // Ignored while the hit button is disabled; otherwise the value flips, repaints, and the
        // callback is copied into a local before being passed to Screen.RunUser.
        if (!Hit.Enabled) { return; }
        _value = !_value;
        Repaint();
        var cb = OnChanged;
        if (cb != null) { Screen.RunUser("checkbox", () => cb!.Invoke(_value)); }
    }

    internal void Repaint()
    {
        try
        {
            // The mark is shown exactly when the value is true; the box is reset to the field
            // colour on every paint.
            if (Mark != null) { Mark!.enabled = _value; }
            if (Box != null) { Box!.color = PcColors.Field; }
        }
        catch
        {
        }
    }
}

public sealed class PcSlider : PcWidget
{
    private float _min;

    /// <summary>
    /// The range starts as 0 to 1, and a step of 0 means the value is not snapped to a grid.
    /// </summary>
    private float _max = 1f;

    private float _value;

    private float _step;

    public bool Enabled
    {
        get;
        set;
    } = true;

    internal readonly RectTransform Area;

    internal readonly Image Fill;

    internal readonly Image Knob;

    internal readonly PcLabel Number;

    /// <summary>
    /// When set, the knob is painted in the accent colour, overriding the enabled and disabled
    /// colours.
    /// </summary>
    internal bool Hot;

    private string _format;

    public float Min
    {
        get => _min;
        set
        {
            _min = value;
            // Reassigning Value re-snaps and clamps the current value into the new range, so
            // narrowing the range can move it.
            Value = _value;
        }
    }

    public float Max
    {
        get => _max;
        set
        {
            _max = value;
            Value = _value;
        }
    }

    public float Step
    {
        get => _step;
        set
        {
            // Negative steps are treated as 0, which turns snapping off.
            _step = System.Math.Max(0f, value);
            Value = _value;
        }
    }

    public string Format
    {
        get => _format;
        set
        {
            _format = value;
            // Relayout runs first because having a format decides whether the number label is
            // shown and the track narrowed.
            Relayout();
            Repaint();
        }
    }

    public float Value
    {
        get => _value;
        set
        {
            // Every assignment is snapped and clamped; with range 0 to 10 and step 3, 10 becomes 9
            // and 11 rounds to 12 and is clamped to 10.
            _value = Snap(value);
            Repaint();
        }
    }

    public System.Action<float> OnChanged
    {
        get;
        set;
    }

    internal PcSlider(ComputerScreen screen, GameObject go, RectTransform area, Image fill, Image knob, PcLabel number) : base(screen, go)
    {
        Area = area;
        Fill = fill;
        Knob = knob;
        Number = number;
    }

    private float Snap(float v)
    {
        // The bounds are ordered so a range with Min above Max still clamps correctly.
        var lo = System.Math.Min(_min, _max);
        var hi = System.Math.Max(_min, _max);
        // NaN becomes the lower bound instead of spreading through the arithmetic.
        if (float.IsNaN(v)) { v = lo; }
        // Steps are counted from the lower bound and rounded with Math.Round's default rounding,
        // which takes midpoints to even: with lower bound 0 and step 3, 1.5 is half a step and
        // snaps to 0, while 4.5 is 1.5 steps and snaps to 6. Rounding can overshoot the top, so
        // the clamp comes after it.
        if (_step > 0f) { v = lo + (float)System.Math.Round((double)((v - lo) / _step)) * _step; }
        if (v < lo) { return lo; }
        if (v > hi) { return hi; }
        return v;
    }

    /// <summary>
    /// Position of the value within the range as 0 to 1; a range narrower than 1e-6 gives 0 to
    /// avoid dividing by zero. With Min above Max the fraction still reaches 1 at Max.
    /// </summary>
    private float Fraction => System.Math.Abs(_max - _min) < 1E-06f ? 0f : ((_value - _min) / (_max - _min));

    /// <summary>
    /// Turns a world-space pointer position into a value: the point is brought into the track's
    /// local space and its horizontal offset taken as a fraction of the track width. Example: a
    /// track 200 wide with xMin -100, pointer at local x 0 and range 0 to 10 give fraction 0.5 and
    /// value 5.
    /// </summary>
    internal void DragTo(Vector3 world)
    {
        if (!Enabled) { return; }
        try
        {
            var local = Area.InverseTransformPoint(world);
            var r = Area.rect;
            var f = r.width <= 0f ? 0f : Mathf.Clamp01((local.x - r.xMin) / r.width);
            var v = Snap(_min + f * (_max - _min));
            // Drags that snap to the current value change nothing and fire no callback, so
            // OnChanged sees only real changes.
            if (System.Math.Abs(v - _value) < 1E-06f) { return; }
            _value = v;
            Repaint();
            var cb = OnChanged;
            // The callback receives the snapped v computed by this drag.
            if (cb != null) { Screen.RunUser("slider", () => cb!.Invoke(v)); }
        }
        catch
        {
        }
    }

    internal void Relayout()
    {
        try
        {
            var reserve = !string.IsNullOrEmpty(_format);
            // With a format the track width drops from 0.94 to 0.72 so the number label has room;
            // without one the label is hidden.
            PcLayout.Place(Area, 0.03f, 0f, reserve ? 0.72f : 0.94f, 1f);
            Number.Visible = reserve;
        }
        catch
        {
        }
    }

    internal void Repaint()
    {
        try
        {
            var f = Mathf.Clamp01(Fraction);
            // The fill stretches from its left anchor to the fraction, and the knob sits at the
            // same fraction, spanning 10 to 90 percent of the height.
            if (Fill != null) { Fill!.rectTransform.anchorMax = new Vector2(f, 1f); }
            if (Knob != null)
            {
                var k = Knob!.rectTransform;
                k.anchorMin = new Vector2(f, 0.1f);
                k.anchorMax = new Vector2(f, 0.9f);
                Knob!.color = Hot ? PcColors.Accent : (Enabled ? PcColors.Text : PcColors.TextDim);
            }
            if (!string.IsNullOrEmpty(_format))
            {
                string text;
                try
                {
                    // A format ending in % shows the fraction as a percentage: with format 0% and
                    // fraction 0.25 the number is formatted with 0 and the label reads 25%. Other
                    // formats apply to the raw value; both use invariant culture.
                    text = _format!.EndsWith("%")
                        ? ((Fraction * 100f).ToString(_format!.TrimEnd('%'), System.Globalization.CultureInfo.InvariantCulture) + "%")
                        : _value.ToString(_format, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    // An invalid format string throws, so the label falls back to the value's
                    // default invariant text.
                    text = _value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                Number.Text = new LocalizedText(text);
            }
        }
        catch
        {
        }
    }
}

public sealed class PcDropdown : PcWidget
{
    private readonly System.Collections.Generic.List<LocalizedText> _options = new System.Collections.Generic.List<LocalizedText>();

    /// <summary>
    /// -1 means no selection and holds only while there are no options; SetOptions, Add and
    /// SelectedIndex each keep that rule.
    /// </summary>
    private int _index = -1;

    internal readonly PcButton Head;

    internal PcPanel Popup;

    public System.Collections.Generic.IReadOnlyList<LocalizedText> Options => _options;

    public void SetOptions(System.Collections.Generic.IEnumerable<LocalizedText> options)
    {
        _options.Clear();
        // Null entries are dropped; the old index is kept when still in range, pulled back to the
        // last option otherwise, and set to 0 when there was none. An open popup is closed because
        // its rows were built from the old list.
        if (options != null) { foreach (var o in options) { if (o != null) { _options.Add(o); } } }
        if (_index >= _options.Count) { _index = _options.Count - 1; }
        if (_index < 0 && _options.Count > 0) { _index = 0; }
        Close();
        Repaint();
    }

    public void Add(LocalizedText option)
    {
        if (option == null) { return; }
        _options.Add(option);
        if (_index < 0) { _index = 0; }
        Repaint();
    }

    public int SelectedIndex
    {
        get => _index;
        set
        {
            // Out-of-range values are clamped, so -5 selects the first option; with no options the
            // index stays -1. OnChanged is not called.
            _index = _options.Count == 0 ? -1 : Mathf.Clamp(value, 0, _options.Count - 1);
            Repaint();
        }
    }

    public string Selected => _index >= 0 && _index < _options.Count ? _options[_index].Resolve() : "";

    public System.Action<int> OnChanged
    {
        get;
        set;
    }

    /// <summary>
    /// A Popup that reports itself no longer alive counts as closed.
    /// </summary>
    public bool IsOpen => Popup != null && Popup.IsAlive;

    internal PcDropdown(ComputerScreen screen, GameObject go, PcButton head) : base(screen, go)
    {
        Head = head;
    }

    internal void Repaint()
    {
        var label = _index >= 0 && _index < _options.Count ? _options[_index].Resolve() : "";
        // The trailing v marks the head button as a drop-down.
        Head.Label = new LocalizedText(label + "  v");
    }

    public void Open()
    {
        // Opening an open, dead or empty dropdown does nothing; other open dropdowns on the screen
        // are closed first.
        if (IsOpen || !IsAlive || _options.Count == 0) { return; }
        Screen.CloseDropdowns();
        try
        {
            var canvas = Screen.Root.Rect;
            var r = Rect.rect;
            // The head's bottom-left and bottom-right corners are brought into canvas space and
            // turned into fractions of the canvas size, so the popup lines up under the head; yTop
            // is flipped to count down from the top.
            var p0 = canvas.InverseTransformPoint(Rect.TransformPoint(new Vector3(r.xMin, r.yMin, 0f)));
            var p1 = canvas.InverseTransformPoint(Rect.TransformPoint(new Vector3(r.xMax, r.yMin, 0f)));
            var cr = canvas.rect;
            var x = (p0.x - cr.xMin) / cr.width;
            var w = (p1.x - p0.x) / cr.width;
            var yTop = 1f - (p0.y - cr.yMin) / cr.height;
            var row = System.Math.Max(0.05f, r.height / cr.height);
            // Rows take the head's height (at least 5 percent of the canvas), as many as fit below
            // the head. If fewer than three, or fewer than all when there are under three options,
            // would fit, it instead shows as many as fit in 90 percent of the canvas and ends at
            // the bottom edge. Example: row 0.05 and yTop 0.88 leave room for 2 rows; with 5
            // options that is too few, so all 5 are shown with yTop 0.75.
            var rows = System.Math.Min(_options.Count, System.Math.Max(1, (int)((1f - yTop) / row)));
            if (rows < System.Math.Min(_options.Count, 3))
            {
                rows = System.Math.Min(_options.Count, (int)(0.9f / row));
                yTop = System.Math.Max(0f, 1f - rows * row);
            }
            var panel = Screen.Root.Panel(x, yTop, w, rows * row, PcColors.Panel);
            // Made the last sibling so Unity UI draws it over the other widgets.
            panel.Rect.SetAsLastSibling();
            var list = panel.List(0f, 0f, 1f, 1f, 1f / rows, Head.Caption.FontSize);
            for (var i = 0; i < _options.Count; i++)
            {
                // The loop variable is copied so each row's callback picks its own index rather
                // than the final value of i.
                var idx = i;
                list.Add(_options[i], () => Pick(idx));
            }
            Popup = panel;
            Screen.OpenDropdown = this;
            Screen.ApplyCursor();
        }
        catch (System.Exception ex)
        {
            // Failures are logged once under the key pc-dropdown as a warning; Popup stays unset,
            // so IsOpen remains false.
            Screen.Mod.Log.Once("pc-dropdown", "Computer dropdown: the list could not open: " + Guard.Unwrap(ex).Message, BepInEx.Logging.LogLevel.Warning);
        }
    }

    public void Close()
    {
        // Popup is cleared before destroying, and the screen's record is cleared only if it points
        // at this dropdown, so closing one never unregisters another.
        var p = Popup;
        Popup = null;
        if (ReferenceEquals(Screen.OpenDropdown, this)) { Screen.OpenDropdown = null; }
        if (p == null) { return; }
        p!.Destroy();
    }

    private void Pick(int i)
    {
        Close();
        // Picking the current option only closes the list; OnChanged fires only on a real change.
        if (i == _index) { return; }
        _index = i;
        Repaint();
        var cb = OnChanged;
        if (cb != null) { Screen.RunUser("dropdown", () => cb!.Invoke(i)); }
    }
}

public class PcPanel : PcWidget
{
    private readonly Image _image;

    /// <summary>
    /// Each builder creates its widget through PcFactory under this panel's Rect and hands it to
    /// PcLayout.Placed with the given x, y, width and height.
    /// </summary>
    public PcCheckbox Checkbox(LocalizedText label, bool value, System.Action<bool> onChanged, float x, float y, float width, float height, float size = 8f)
    {
        return PcLayout.Placed<PcCheckbox>(PcFactory.Checkbox(Screen, Rect, label, value, onChanged, size), x, y, width, height);
    }

    public PcSlider Slider(float min, float max, float value, System.Action<float> onChanged, float x, float y, float width, float height)
    {
        return PcLayout.Placed<PcSlider>(PcFactory.Slider(Screen, Rect, min, max, value, onChanged), x, y, width, height);
    }

    public PcDropdown Dropdown(System.Collections.Generic.IEnumerable<LocalizedText> options, int selected, System.Action<int> onChanged, float x, float y, float width, float height, float size = 8f)
    {
        return PcLayout.Placed<PcDropdown>(PcFactory.Dropdown(Screen, Rect, options, selected, onChanged, size), x, y, width, height);
    }

    public PcProgressBar ProgressBar(float value, float x, float y, float width, float height, Color? fill = null)
    {
        return PcLayout.Placed<PcProgressBar>(PcFactory.Bar(Screen, Rect, value, fill ?? PcColors.Accent), x, y, width, height);
    }

    public Color Color
    {
        // Without an image the colour reads as clear and writes are ignored.
        get => _image == null ? Color.clear : _image.color;
        set
        {
            if (_image != null) { _image!.color = value; }
        }
    }

    internal PcPanel(ComputerScreen screen, GameObject go, Image image) : base(screen, go)
    {
        _image = image;
    }

    public PcPanel Panel(float x, float y, float width, float height, Color? color = null)
    {
        return PcLayout.Placed<PcPanel>(PcFactory.Panel(Screen, Rect, color ?? PcColors.Panel), x, y, width, height);
    }

    public PcLabel Label(LocalizedText text, float x, float y, float width, float height, float size = 9f, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
    {
        return PcLayout.Placed<PcLabel>(PcFactory.Label(Screen, Rect, text, size, align, wrap: false), x, y, width, height);
    }

    /// <summary>
    /// Unlike Label, this wraps and anchors top-left, for multi-line text.
    /// </summary>
    public PcLabel Text(LocalizedText text, float x, float y, float width, float height, float size = 8f)
    {
        return PcLayout.Placed<PcLabel>(PcFactory.Label(Screen, Rect, text, size, TextAlignmentOptions.TopLeft, wrap: true), x, y, width, height);
    }

    public PcButton Button(LocalizedText label, System.Action onClick, float x, float y, float width, float height, float size = 8f)
    {
        return PcLayout.Placed<PcButton>(PcFactory.Button(Screen, Rect, label, onClick, size), x, y, width, height);
    }

    public PcTextField TextField(string value, LocalizedText placeholder, System.Action<string> onSubmit, float x, float y, float width, float height, float size = 8f)
    {
        return PcLayout.Placed<PcTextField>(PcFactory.Field(Screen, Rect, value, placeholder, onSubmit, size), x, y, width, height);
    }

    public PcList List(float x, float y, float width, float height, float rowHeight = 0.1f, float size = 8f)
    {
        return PcLayout.Placed<PcList>(PcFactory.List(Screen, Rect, rowHeight, size), x, y, width, height);
    }

    public PcButton IconButton(Sprite icon, LocalizedText label, System.Action onClick, float x, float y, float width, float height, float size = 7f)
    {
        // The background is transparent with a faint white hover; the caption takes the bottom 28
        // percent, and the icon is added as a child image above it, inset by 10 percent on each
        // side.
        var button = PcLayout.Placed<PcButton>(PcFactory.Button(Screen, Rect, label, onClick, size), x, y, width, height);
        button.NormalColor = Color.clear;
        button.HoverColor = new Color(1f, 1f, 1f, 0.15f);
        PcLayout.Place(button.Caption.Rect, 0f, 0.72f, 1f, 0.28f);
        PcLayout.Place(PcFactory.Image(Screen, button.Rect, icon, Color.white).Rect, 0.1f, 0.04f, 0.8f, 0.66f);
        return button;
    }

    public PcImage Image(Sprite sprite, float x, float y, float width, float height, Color? tint = null)
    {
        return PcLayout.Placed<PcImage>(PcFactory.Image(Screen, Rect, sprite, tint ?? Color.white), x, y, width, height);
    }

    public void Clear()
    {
        try
        {
            // Children are destroyed from the last index down, leaving the panel itself;
            // exceptions are swallowed.
            for (var i = ((Transform)Rect).childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(((Component)((Transform)Rect).GetChild(i)).gameObject);
            }
        }
        catch
        {
        }
    }
}

public sealed class PcProgressBar : PcWidget
{
    private float _value;

    internal readonly Image Back;

    internal readonly Image FillImg;

    public float Value
    {
        get => _value;
        set
        {
            // NaN becomes 0 and other values are clamped to 0..1, which is also used as the fill's
            // right anchor.
            _value = float.IsNaN(value) ? 0f : Mathf.Clamp01(value);
            try
            {
                if (FillImg != null) { FillImg!.rectTransform.anchorMax = new Vector2(_value, 1f); }
            }
            catch
            {
            }
        }
    }

    public Color FillColor
    {
        get => FillImg.color;
        set => FillImg.color = value;
    }

    internal PcProgressBar(ComputerScreen screen, GameObject go, Image back, Image fill) : base(screen, go)
    {
        Back = back;
        FillImg = fill;
    }
}
