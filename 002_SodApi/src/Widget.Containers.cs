namespace SodApi;

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A vertical container: rows are stacked top to bottom at their own heights, with
/// spacing and padding.
/// <para>
/// Rows are any widget: <c>list.AddLabel(...); list.AddButton(...); list.Add(widget);</c>.
/// </para>
/// </summary>
public sealed class UiList : UiWidget {
  /// <summary>
  /// Each row keeps the height it was added with; Relayout stacks rows by these heights, not by
  /// their current rects.
  /// </summary>
  private readonly List<(UiWidget Widget, float Height)> _rows = new();

  /// <summary>Gap between rows, in canvas pixels.</summary>
  public float Spacing { get; set; } = 4f;

  /// <summary>Inset from the container's edges, in canvas pixels.</summary>
  public float Padding { get; set; } = 6f;

  /// <summary>
  /// When the list is not anchored to fill its parent, fit its height to its
  /// content (<see cref="ContentHeight"/>) every time it rearranges. On by default.
  /// Off: the height stays as set.
  /// </summary>
  public bool FitHeight { get; set; } = true;

  internal float ContentHeight;
  internal Action Relaid;

  internal UiList(GameObject go, ModContext owner) : base(go, owner, 0, 0) {
    // Fill is the default, so FitHeight does nothing until the anchor is changed.
    Anchor = UiAnchor.Fill;
  }

  /// <summary>How many rows there are.</summary>
  public int Count => _rows.Count;

  /// <summary>Every row, in order.</summary>
  public IReadOnlyList<UiWidget> Rows => _rows.ConvertAll(r => r.Widget);

  /// <summary>
  /// Appends <paramref name="widget"/> as a row. Returns it, so rows chain:
  /// <c>list.Add(new UiLabel(...)).Color = ...</c>.
  /// </summary>
  public T Add<T>(T widget, float height = 28f) where T : UiWidget {
    // A null widget is not added and causes no relayout.
    if (widget is null) {
      return null;
    }

    // If reparenting fails, the row is still recorded and laid out.
    try {
      widget.Rect.SetParent(Rect, false);
    } catch {
    }

    _rows.Add((widget, height));
    Relayout();
    return widget;
  }

  /// <summary>
  /// Plain text row, owned by the calling mod.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)] // caller-assembly attribution
  public UiLabel AddLabel(LocalizedText text, float height = 26f, float fontSize = 17f) =>
    Add(WidgetFactory.Label(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), Rect, text, fontSize, UiAnchor.Left, false), height);

  /// <summary>Button row that runs <paramref name="onClick"/> when clicked, owned by the calling mod.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)] // caller-assembly attribution
  public UiButton AddButton(LocalizedText label, Action onClick, float height = 34f) =>
    Add(WidgetFactory.Button(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), Rect, label, onClick), height);

  /// <summary>Removes a row and destroys it.</summary>
  public void Remove(UiWidget widget) {
    // Walks backwards so RemoveAt does not skip entries. Every entry of the same widget is
    // removed, and Destroy runs once per entry.
    for (var i = _rows.Count - 1; i >= 0; i--) {
      if (_rows[i].Widget == widget) {
        _rows.RemoveAt(i);
        widget.Destroy();
      }
    }

    Relayout();
  }

  /// <summary>Destroys every row.</summary>
  public void Clear() {
    foreach (var row in _rows) {
      row.Widget.Destroy();
    }

    _rows.Clear();
    Relayout();
  }

  /// <summary>
  /// Re-stacks the visible rows and recomputes the content height. Call after a
  /// row's visibility changes; <see cref="Add{T}"/> does it for you.
  /// </summary>
  public void Relayout() {
    // Worked example with Padding 6, Spacing 4 and rows of 28 and 34: the rows sit at -6 and -38,
    // y ends at -76, and the content is 76 - 4 + 6 = 78.
    var y = -Padding;
    for (var i = 0; i < _rows.Count; i++) {
      var (widget, height) = _rows[i];
      // Dead or hidden rows take no space, so a visibility change needs a Relayout.
      if (!widget.IsAlive || !widget.Visible) {
        continue;
      }

      var rect = widget.Rect;
      try {
        rect.anchorMin = new Vector2(0, 1);
        rect.anchorMax = new Vector2(1, 1);
        rect.pivot = new Vector2(0.5f, 1);
        rect.anchoredPosition = new Vector2(0, y);
        // The anchors stretch across the parent, so a width of -2*Padding insets the row by
        // Padding on each side. The centre pivot keeps the inset even.
        rect.sizeDelta = new Vector2(-2 * Padding, height);
      } catch {
      }

      y -= height + Spacing;
    }

    // With no visible rows this gives 2*Padding - Spacing, which is 8 with the defaults. Max(0)
    // stops a Spacing above 2*Padding from making it negative.
    ContentHeight = Math.Max(0, -y - Spacing + Padding);
    // Listeners are called before the height fit below runs.
    Relaid?.Invoke();

    // The list in a panel / another list: size it to the content, so the
    // parent's flow continues after it at the right distance.
    if (FitHeight && Anchor != UiAnchor.Fill) {
      H = Math.Max(0, -y - Spacing + Padding);
      ApplyLayout();
    }
  }
}
