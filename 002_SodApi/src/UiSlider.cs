using System;
using UnityEngine;
using UnityEngine.UI;

namespace SodApi;

/// <summary>
/// <para>
/// A horizontal slider without <c>UnityEngine.UI.Slider</c>. That built-in needs its
/// <c>handleRect</c>, <c>fillRect</c>, track graphics and value wired through an inspector-style
/// setter chain, and its drag is driven by internally routed <c>IBeginDragHandler</c> events whose
/// per-instance cast generation <see cref="BehaviourHost"/> exists to paper over. Building those
/// pieces ourselves and reading the pointer directly is fewer failure modes than configuring theirs.
/// </para>
/// </summary>
public sealed class UiSlider : UiWidget
{
    float _min;
    float _max = 1f;
    float _value;
    float _step;
    string _format;

    internal readonly Image      Track;
    internal readonly Image      Fill;
    internal readonly Image      Knob;
    internal readonly RectTransform Area;
    internal readonly UiLabel    ValueLabel;
    internal bool Hot;

    public bool Interactable { get; set; } = true;

    internal UiSlider(GameObject go, ModContext owner, RectTransform area,
                      Image track, Image fill, Image knob, UiLabel valueLabel)
        : base(go, owner, 260, 28)
    {
        Area       = area;
        Track      = track;
        Fill       = fill;
        Knob       = knob;
        ValueLabel = valueLabel;
    }

    /// <summary>
    /// Changing either bound re-snaps the current value into the new range without raising
    /// OnChanged.
    /// </summary>
    public float Min { get => _min; set { _min = value; Value = _value; } }
    public float Max { get => _max; set { _max = value; Value = _value; } }

    /// <summary>Snap to a multiple of this. <c>0</c> is continuous.</summary>
    public float Step { get => _step; set { _step = Math.Max(0f, value); Value = _value; } }

    /// <summary>
    /// A <c>"F0"</c>-style format, or a string ending in <c>%</c> to show the fraction as a
    /// percentage (<c>"F0%"</c> on a <c>0..1</c> slider reads <c>37%</c>). Empty hides the readout.
    /// </summary>
    public string Format
    {
        get => _format;
        set { _format = value; Relayout(); Repaint(); }
    }

    public float Value
    {
        get => _value;
        set
        {
            var v = Snap(value);
            _value = v;
            Repaint();
        }
    }

    public Action<float> OnChanged { get; set; }

    float Snap(float v)
    {
        var lo = Math.Min(_min, _max);
        var hi = Math.Max(_min, _max);
        if (float.IsNaN(v)) v = lo;
        // Snapping counts from the low end whichever way round Min and Max are, and NaN becomes
        // the low end. With 0..1 and step 0.25, 0.37 gives 0.37/0.25 = 1.48, which rounds to 1, so
        // the value is 0.25.
        if (_step > 0f) v = lo + (float)Math.Round((v - lo) / _step) * _step;
        return v < lo ? lo : v > hi ? hi : v;
    }

    /// <summary>
    /// A range of zero width reads as 0 instead of dividing by zero.
    /// </summary>
    internal float Fraction => Math.Abs(_max - _min) < 1e-6f ? 0f : (_value - _min) / (_max - _min);

    /// <summary>Set the value from a screen position while dragging.</summary>
    internal void DragTo(Vector2 screen)
    {
        if (!Interactable) return;
        try
        {
            // A null camera is what RectTransformUtility takes for a screen-space overlay canvas.
            // A point it cannot map is ignored.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(Area, screen, null, out var local)) return;
            var r = Area.rect;
            // The pointer is clamped to the track, so dragging past either end pins the value
            // there. An area of zero width maps to the left end.
            var f = r.width <= 0 ? 0f : Mathf.Clamp01((local.x - r.xMin) / r.width);
            var v = Snap(_min + f * (_max - _min));

            // Moving within one snapped step changes nothing, so the callback fires only when the
            // value actually moves.
            if (Math.Abs(v - _value) < 1e-6f) return;
            _value = v;
            Repaint();

            var cb = OnChanged;
            if (cb != null) Owner.Site("Slider changed").Invoke(cb, v);
        }
        catch { }
    }

    internal void Relayout()
    {
        try
        {
            if (!Area.IsAlive()) return;
            var hasLabel = !string.IsNullOrEmpty(_format);
            Area.anchorMin = new Vector2(0, 0);
            Area.anchorMax = new Vector2(1, 1);
            Area.offsetMin = new Vector2(8, 0);
            // Seventy points on the right are kept free for the readout, and only when there is a
            // format.
            Area.offsetMax = new Vector2(hasLabel ? -70 : -8, 0);
            ValueLabel.Visible = hasLabel;
        }
        catch { }
    }

    internal void Repaint()
    {
        try
        {
            var f = Mathf.Clamp01(Fraction);

            if (Fill.IsAlive()) Fill.rectTransform.anchorMax = new Vector2(f, 1f);
            if (Knob.IsAlive())
            {
                var kt = Knob.rectTransform;
                kt.anchorMin = new Vector2(f, 0.5f);
                kt.anchorMax = new Vector2(f, 0.5f);
                Knob.color = Hot ? UiSkin.Pink : (Interactable ? Color.white : new Color(1f, 1f, 1f, 0.35f));
            }

            if (!string.IsNullOrEmpty(_format))
            {
                string s;
                try
                {
                    // A trailing "%" switches to the fraction times 100 with the rest as the
                    // format: "F0%" at 0.37 gives "37%". A format that throws falls back to the
                    // plain number.
                    s = _format.EndsWith("%")
                        ? (Fraction * 100f).ToString(_format.TrimEnd('%'), System.Globalization.CultureInfo.InvariantCulture) + "%"
                        : _value.ToString(_format, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch { s = _value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
                ValueLabel.SetRaw(s);
            }
        }
        catch { }
    }
}
