namespace SodApi;

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Mouse input for the kit's widgets: the mouse is polled and the tracked
/// buttons, fields and sliders are hit-tested, the topmost hit winning.
/// <para>
/// Widgets are registered at creation and dead ones are pruned every 60 frames.
/// The test respects <c>activeInHierarchy</c>, the viewport of a scroll list, and
/// the open dropdown.
/// </para>
/// </summary>
internal static class WidgetInput {
  /// <summary>
  /// These lists keep dead widgets until the next Prune, so every use goes through Hit or IsAlive.
  /// </summary>
  private static readonly System.Collections.Generic.List<UiButton> _buttons = new();
  private static readonly System.Collections.Generic.List<UiTextField> _fields = new();
  private static readonly System.Collections.Generic.List<UiLabel> _labels = new();
  private static readonly System.Collections.Generic.List<UiSlider> _sliders = new();
  private static readonly System.Collections.Generic.List<UiScrollList> _scrolls = new();

  private static UiSlider _drag;
  // Hover tracking on the slider (also held while dragging).
  private static UiSlider _hotSlider;
  internal static UiDropdown OpenDropdown;
  internal const string ViewportName = "SodScrollViewport";

  private static UiButton _hot;
  private static UiButton _pressed;
  private static int _nextPrune;
  private static int _nextLabels;
  private static int _blink;
  private static bool _relabel;
  internal static UiTextField Focused;

  /// <summary>True while a tracked widget is under the cursor.</summary>
  internal static bool PointerOverWidget;

  internal static void Init() =>
    // A language switch refreshes every label on the next poll.
    TextRegistry.LanguageSwitched += () => _relabel = true;

  internal static void Track(UiButton b) => _buttons.Add(b);
  internal static void Track(UiTextField f) => _fields.Add(f);
  internal static void Track(UiLabel l) => _labels.Add(l);
  internal static void Track(UiSlider s) => _sliders.Add(s);
  internal static void Track(UiScrollList s) => _scrolls.Add(s);

  /// <summary>
  /// Closes the open dropdown's popup list.
  /// </summary>
  internal static void CloseDropdowns() {
    var d = OpenDropdown;
    OpenDropdown = null;
    d?.Close();
  }

  internal static void Poll() {
    var now = KitRunner.Frame;
    // Prune runs at most once every 60 frames, and also on the first poll.
    if (now >= _nextPrune) {
      _nextPrune = now + 60;
      Prune();
    }

    // Labels refresh after a language switch, on their own AutoRefresh timer,
    // and get a font sweep every 60 frames.
    if (_labels.Count > 0) {
      Labels(now);
    }

    // Nothing to hit-test.
    if (_buttons.Count == 0 && _fields.Count == 0 && _sliders.Count == 0 && _scrolls.Count == 0) {
      PointerOverWidget = false;
      return;
    }

    // The focused field's cursor blinks at 2 Hz.
    if (Focused is { } focused) {
      // This is the parity of twice the tick value, so it flips at 2 Hz if Ticks.Now counts
      // seconds. Blink is only called when the parity changes.
      var blink = (int)(Ticks.Now * 2) & 1;
      if (blink != _blink) {
        _blink = blink;
        focused.Blink(blink == 0);
      }
    }

    // While the game holds the cursor, nothing is hot, pressed or dragged.
    if (!UiGame.CursorFree) {
      // Hover, press and drag state is dropped here so that nothing stays highlighted or fires
      // when the cursor is freed again.
      if (_hot is not null) {
        _hot.SetState(0);
        _hot = null;
      }

      if (_hotSlider is not null) {
        _hotSlider.Hot = false;
        _hotSlider.Repaint();
        _hotSlider = null;
      }

      _pressed = null;
      _drag = null;
      PointerOverWidget = false;
      return;
    }

    // Legacy Input.mousePosition, read directly.
    var mp = UnityEngine.Input.mousePosition;
    var pt = new Vector2(mp.x, mp.y);
    var down = UnityEngine.Input.GetMouseButtonDown(0);
    var held = UnityEngine.Input.GetMouseButton(0);
    var up = UnityEngine.Input.GetMouseButtonUp(0);

    // The topmost widget wins: among those under the cursor, the one drawn last.
    UiWidget top = null;
    // One order value is shared by buttons, fields and sliders, so the topmost widget is chosen
    // across all three kinds. Ties pass Hit, so on equal order a slider beats a field, a field
    // beats a button, and a later-tracked widget beats an earlier one.
    var order = int.MinValue;
    for (var i = 0; i < _buttons.Count; i++) {
      var b = _buttons[i];
      if (b.Interactable && Hit(b, pt, ref order)) {
        top = b;
      }
    }

    for (var i = 0; i < _fields.Count; i++) {
      var f = _fields[i];
      // Fields have no Interactable check.
      if (Hit(f, pt, ref order)) {
        top = f;
      }
    }

    for (var i = 0; i < _sliders.Count; i++) {
      var s = _sliders[i];
      if (s.Interactable && Hit(s, pt, ref order)) {
        top = s;
      }
    }

    PointerOverWidget = top is not null;

    // A slider in drag stays hot until you let go, even off its own rect.
    var hotSlider = (_drag ?? top) as UiSlider;
    if (_hotSlider != hotSlider) {
      if (_hotSlider is not null) {
        _hotSlider.Hot = false;
        _hotSlider.Repaint();
      }

      _hotSlider = hotSlider;
      if (hotSlider is not null) {
        hotSlider.Hot = true;
        hotSlider.Repaint();
      }
    }

    // A knob in drag keeps following the mouse off its own rect.
    if (_drag is not null) {
      // The drag ends on the first poll where the button is no longer held, wherever the cursor
      // is.
      if (held) {
        _drag.DragTo(pt);
      } else {
        _drag = null;
      }
    }

    // The wheel over a scroll list moves it.
    var wheel = 0f;
    // A failed wheel read counts as no scroll.
    try {
      wheel = UnityEngine.Input.mouseScrollDelta.y;
    } catch {
    }

    if (wheel != 0 && _scrolls.Count > 0) {
      UiScrollList over = null;
      // Scroll lists compete only among themselves, with their own order value. Only the topmost
      // one under the cursor scrolls.
      var bestOrder = int.MinValue;
      for (var i = 0; i < _scrolls.Count; i++) {
        if (Hit(_scrolls[i], pt, ref bestOrder)) {
          over = _scrolls[i];
        }
      }

      over?.Wheel(wheel);
    }

    var button = top as UiButton;
    if (_hot != button) {
      // The button the cursor left goes back to state 0.
      _hot?.SetState(0);
      _hot = button;
    }

    if (button is not null) {
      // State 2 (pressed) shows only while the press began on this button. Otherwise the state is
      // 1 (hover).
      button.SetState(held && _pressed == button ? 2 : 1);
    }

    if (down) {
      // Clicking outside an open dropdown closes it; the click still passes
      // through, so the panel stays usable.
      var dd = OpenDropdown;
      if (dd is not null && !InsidePopup(dd, top)) {
        // A click on the dropdown's own head is left to the head's click handler rather than
        // closed here.
        if (button is null || button != dd.Head) {
          CloseDropdowns();
        }
      }

      // This is null when the press lands off any button, which cancels any earlier press.
      _pressed = button;
      if (top is UiSlider slider) {
        _drag = slider;
        slider.DragTo(pt);
      }

      // A click in a field focuses it; a click anywhere else blurs it.
      if (top is UiTextField field) {
        if (Focused is not null && Focused != field) {
          Focused.Blur();
        }

        field.Focus();
      } else {
        Focused?.Blur();
      }
    }

    if (up && _pressed is not null) {
      var click = _pressed;
      _pressed = null;
      // A click fires only when the release is over the same button the press began on.
      if (click == button) {
        click.Click();
      }
    }
  }

  /// <summary>
  /// Whether the widget under the cursor belongs to the dropdown's popup list.
  /// </summary>
  private static bool InsidePopup(UiDropdown d, UiWidget w) {
    try {
      var popup = d.Popup;
      if (popup is null || !popup.IsAlive || w is null) {
        return false;
      }

      // Walks up the parents and compares native pointers, because the wrappers may differ for the
      // same object.
      for (Transform t = w.Rect; t != null; t = t.parent) {
        if (t.Pointer == popup.Rect.Pointer) {
          return true;
        }
      }
    } catch {
    }

    return false;
  }

  private static RectTransform ClipOf(UiWidget w) {
    // The clip is resolved once per widget, and a null result is cached too. Reparenting the
    // widget into a scroll list later is not picked up.
    if (w.ClipResolved) {
      return w.Clip;
    }

    w.ClipResolved = true;
    try {
      var t = w.Rect.parent;
      // Only the 16 nearest ancestors are searched for the viewport.
      for (var depth = 0; t != null && depth < 16; depth++, t = t.parent) {
        if (t.name == ViewportName) {
          w.Clip = t.Cast<RectTransform>();
          break;
        }
      }
    } catch {
    }

    return w.Clip;
  }

  /// <summary>
  /// True when <paramref name="pt"/> (screen pixels) falls on the widget's visible part;
  /// <paramref name="bestOrder"/> tracks the topmost one by sorting order.
  /// Inside a scroll list, what scrolled out of the viewport is not clickable.
  /// </summary>
  private static bool Hit(UiWidget w, Vector2 pt, ref int bestOrder) {
    try {
      var g = w.GameObject;
      if (!Il2CppExtensions.IsAlive(g) || !g.activeInHierarchy) {
        return false;
      }

      if (!UnityEngine.RectTransformUtility.RectangleContainsScreenPoint(w.Rect, pt, null)) {
        return false;
      }

      var clip = ClipOf(w);
      if (clip != null && Il2CppExtensions.IsAlive(clip) && !UnityEngine.RectTransformUtility.RectangleContainsScreenPoint(clip, pt, null)) {
        return false;
      }

      var so = w.SortOrder;
      // Equal order passes, so a widget tested later beats an earlier one on a tie.
      if (so < bestOrder) {
        return false;
      }

      bestOrder = so;
      return true;
    } catch {
      return false;
    }
  }

  private static void Labels(int frame) {
    var all = _relabel;
    _relabel = false;
    var sweep = frame >= _nextLabels;
    // When there is no language switch, no sweep and no auto-refresh label, the label loop is
    // skipped.
    if (!all && !sweep && _autoCount == 0) {
      return;
    }

    if (sweep) {
      _nextLabels = frame + 60;
    }

    // On the sweep, labels still marked AutoFont get the current font, once.
    var current = sweep ? UiFonts.Current : null;
    var now = Ticks.Now;
    for (var i = 0; i < _labels.Count; i++) {
      var l = _labels[i];
      if (all) {
        l.Refresh();
      } else if (l.AutoRefresh > 0 && now >= l.NextRefresh) {
        // Each label refreshes on its own interval.
        l.NextRefresh = now + l.AutoRefresh;
        l.Refresh();
      }

      if (current != null && l.AutoFont) {
        // AutoFont is cleared even when the TMP text is dead, so each label is tried only once.
        l.AutoFont = false;
        try {
          if (Il2CppExtensions.IsAlive(l.Tmp)) {
            l.Tmp.font = current;
          }
        } catch {
        }
      }
    }
  }

  // Labels with an AutoRefresh interval; recounted at each prune.
  private static int _autoCount;

  /// <summary>
  /// Between prunes this count only grows. Prune recounts it from the live labels.
  /// </summary>
  internal static void NoteAuto() => _autoCount++;

  private static void Prune() {
    var auto = 0;
    for (var i = _labels.Count - 1; i >= 0; i--) {
      if (!_labels[i].IsAlive) {
        _labels.RemoveAt(i);
      } else if (_labels[i].AutoRefresh > 0) {
        auto++;
      }
    }

    _autoCount = auto;

    for (var i = _buttons.Count - 1; i >= 0; i--) {
      if (!_buttons[i].IsAlive) {
        _buttons.RemoveAt(i);
      }
    }

    for (var i = _fields.Count - 1; i >= 0; i--) {
      if (!_fields[i].IsAlive) {
        // A dead field must not keep the focus.
        if (Focused == _fields[i]) {
          _fields[i].Blur();
        }

        _fields.RemoveAt(i);
      }
    }

    if (_hot is not null && !_hot.IsAlive) {
      _hot = null;
    }

    for (var i = _sliders.Count - 1; i >= 0; i--) {
      if (!_sliders[i].IsAlive) {
        _sliders.RemoveAt(i);
      }
    }

    for (var i = _scrolls.Count - 1; i >= 0; i--) {
      if (!_scrolls[i].IsAlive) {
        _scrolls.RemoveAt(i);
      }
    }

    if (_drag is not null && !_drag.IsAlive) {
      _drag = null;
    }

    // A dropdown that died or closed is no longer the open one.
    if (OpenDropdown is not null && (!OpenDropdown.IsAlive || !OpenDropdown.IsOpen)) {
      OpenDropdown = null;
    }
  }
}
