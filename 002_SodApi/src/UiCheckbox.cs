using System;
using UnityEngine;
using UnityEngine.UI;

namespace SodApi;

/// <summary>
/// <para>
/// A checkbox is a little square and a label, and asking callers to assemble that from a button and
/// a tinted image would leave every one of them choosing a different checked colour and a different
/// click area.
/// </para>
/// <para>
/// The click target is the whole row, not the square, because the square is 18 pixels and a setting
/// that is hard to hit gets left on its default, which is the failure this widget exists to avoid.
/// </para>
/// </summary>
public sealed class UiCheckbox : UiWidget
{
    /// <summary>
    /// Only Toggle raises OnChanged. Setting Value from code repaints but stays silent, so loading
    /// a saved setting does not echo back into the handler.
    /// </summary>
    bool _value;

    internal readonly UiButton Hit;
    internal readonly Image    Box;
    internal readonly Image    Mark;

    internal UiCheckbox(GameObject go, ModContext owner, UiButton hit, Image box, Image mark, UiLabel label)
        : base(go, owner, 220, 30)
    {
        Hit  = hit;
        Box  = box;
        Mark = mark;
        Text = label;
    }

    public UiLabel Text { get; }

    public LocalizedText Label { get => Text.Text; set => Text.Text = value; }

    public bool Value
    {
        get => _value;
        set { _value = value; Repaint(); }
    }

    public Action<bool> OnChanged { get; set; }

    public bool Interactable
    {
        get => Hit.Interactable;
        set { Hit.Interactable = value; Repaint(); }
    }

    /// <summary>The whole job, also driven by <see cref="WidgetInput"/>.</summary>
    public void Toggle()
    {
        // A disabled checkbox ignores clicks here, so WidgetInput can call Toggle without checking
        // first.
        if (!Hit.Interactable) return;
        _value = !_value;
        Repaint();
        // The delegate is read once, so it cannot change between the null check and the call.
        var cb = OnChanged;
        if (cb != null) Owner.Site("Checkbox changed").Invoke(cb, _value);
    }

    internal void Repaint()
    {
        try
        {
            if (Mark.IsAlive()) Mark.enabled = _value;
            // Hover takes priority over the disabled dimming. Otherwise the box is white at 0.75
            // alpha, or 0.3 when disabled.
            if (Box.IsAlive())  Box.color = Hit.IsHovered ? UiSkin.Pink
                                          : new Color(1f, 1f, 1f, Hit.Interactable ? 0.75f : 0.3f);
        }
        catch { }
    }
}
