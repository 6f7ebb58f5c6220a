using System;
using System.Collections.Generic;
using UnityEngine;

namespace SodApi;

/// <summary>
/// <para>
/// A clipped viewport with a content strip that <see cref="UiList"/> has already stacked, slid up by
/// a <see cref="Scroll"/> offset.
/// </para>
/// <para>
/// Scrolling by dragging the content and letting <c>ScrollRect</c> compute the clamp was rejected:
/// a bad inertia number looks like a drag that keeps going. So the wheel moves <see cref="Scroll"/> and
/// the clamp is here, in one assignment that cannot overshoot.
/// </para>
/// </summary>
public sealed class UiScrollList : UiWidget
{
    internal readonly RectTransform Viewport;
    internal readonly UiList        Content;

    float _scroll;

    /// <summary>Points per wheel notch.</summary>
    public float WheelStep { get; set; } = 60f;

    internal UiScrollList(GameObject go, ModContext owner, RectTransform viewport, UiList content)
        : base(go, owner, 0, 0)
    {
        // A scroll list fills its parent.
        Anchor   = UiAnchor.Fill;
        Viewport = viewport;
        Content  = content;
        // The content strip's own size is what its rows drive, so a row that wraps or changes height
        // re-places the strip with no call back into here.
        content.Relaid = Place;
    }

    public int Count => Content.Count;

    public IReadOnlyList<UiWidget> Rows => Content.Rows;

    public float Spacing { get => Content.Spacing; set { Content.Spacing = value; Content.Relayout(); } }

    /// <summary>
    /// Content offset from the top, positive scrolls down.
    /// </summary>
    public float Scroll
    {
        get => _scroll;
        set { _scroll = value; Place(); }
    }

    /// <summary>How far the content reaches below the viewport's top, in its own space.</summary>
    public float ContentHeight => Content.ContentHeight;

    public T Add<T>(T widget, float height = 28f) where T : UiWidget
    {
        var w = Content.Add(widget, height);
        // Rows are clipped to the viewport, so scrolled-out rows do not draw over neighbouring UI.
        if (w != null) w.Clip = Viewport;
        return w;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public UiLabel AddLabel(LocalizedText text, float height = 26f, float fontSize = 17f)
    {
        // NoInlining keeps GetCallingAssembly pointing at the caller's assembly, so the row
        // belongs to the mod that added it and not to the list's owner.
        var asm = System.Reflection.Assembly.GetCallingAssembly();
        return Add(WidgetFactory.Label(ModRegistry.ForAssembly(asm), Content.Rect, text, fontSize, UiAnchor.Left), height);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public UiButton AddButton(LocalizedText label, Action onClick, float height = 34f)
    {
        var asm = System.Reflection.Assembly.GetCallingAssembly();
        return Add(WidgetFactory.Button(ModRegistry.ForAssembly(asm), Content.Rect, label, onClick), height);
    }

    public void Remove(UiWidget widget) => Content.Remove(widget);

    public void Clear()
    {
        Content.Clear();
        // Clearing also returns to the top.
        _scroll = 0f;
        Place();
    }

    /// <summary>Scroll to the newest content. The log's usual need.</summary>
    public void ScrollToEnd() => Scroll = float.MaxValue;

    /// <summary>
    /// Positive notches scroll toward the top: one notch at the default step moves 200 to 140.
    /// </summary>
    internal void Wheel(float notches) => Scroll = _scroll - notches * WheelStep;

    internal void Place()
    {
        try
        {
            var view = Viewport.IsAlive() ? Viewport.rect.height : 0f;
            // The furthest scroll is the content height minus the view height: content 500 in a
            // 300 view gives 200. Content shorter than the view cannot scroll.
            var max = Math.Max(0f, Content.ContentHeight - view);
            if (_scroll > max) _scroll = max;
            // NaN fails both comparisons, so it needs its own test here to reset to 0.
            if (_scroll < 0 || float.IsNaN(_scroll)) _scroll = 0;

            var c = Content.Rect;
            c.anchorMin = new Vector2(0, 1);
            c.anchorMax = new Vector2(1, 1);
            c.pivot     = new Vector2(0.5f, 1f);
            c.sizeDelta = new Vector2(0, Content.ContentHeight);
            // With a top pivot, a positive offset moves the strip up, which is what scrolling down
            // means.
            c.anchoredPosition = new Vector2(0, _scroll);
        }
        catch { }
    }
}
