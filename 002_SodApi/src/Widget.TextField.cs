namespace SodApi;

using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A single-line text input.
/// <para>
/// Clicking the field focuses it: keyboard input then goes to the field through
/// a <see cref="TextEntry"/>. A click anywhere else blurs it.
/// </para>
/// </summary>
public sealed class UiTextField : UiWidget {
  private LocalizedText _placeholder;
  private TextEntry _entry;
  internal readonly Image Bg;
  internal readonly UiLabel Label;
  internal Image Frame;

  /// <summary>
  /// The value is never null; the constructor and setter turn null into "".
  /// </summary>
  private string _value = "";

  internal UiTextField(GameObject go, ModContext owner, Image bg, UiLabel label, string value, LocalizedText placeholder)
    : base(go, owner, 260, 34) {
    Bg = bg;
    Label = label;
    _value = value ?? "";
    _placeholder = placeholder;
    Redraw(false);
  }

  /// <summary>The current text. Setting it does NOT fire OnChanged: that is
  /// for seeding a field before the player ever saw it.</summary>
  public string Value {
    get => _value;
    set {
      _value = value ?? "";
      // The text is only pushed to an entry that is still active; otherwise the next Focus seeds
      // it from _value.
      if (_entry is not null && _entry.IsActive) {
        _entry.Text = _value;
      }

      Redraw(IsFocused);
    }
  }

  /// <summary>The hint line an empty, unfocused field shows.</summary>
  public LocalizedText Placeholder {
    set {
      _placeholder = value;
      Redraw(IsFocused);
    }
    get => _placeholder;
  }

  /// <summary>
  /// Most characters the field takes (default 200). Applied the next time
  /// focus lands.
  /// </summary>
  public int MaxLength { get; set; } = 200;

  /// <summary>
  /// Called on Enter, through <see cref="ModContext.Site"/>. The field blurs
  /// first.
  /// </summary>
  public Action<string>? OnSubmit { get; set; }

  /// <summary>Called after every edit, through <see cref="ModContext.Site"/>.</summary>
  public Action<string>? OnChanged { get; set; }

  /// <summary>True while the keyboard is on this field.</summary>
  public bool IsFocused => _entry is not null && _entry.IsActive;

  /// <summary>
  /// Gives the field the keyboard - what a click on it does; a mod may also
  /// focus a field programmatically.
  /// </summary>
  public void Focus() {
    if (IsFocused || !IsAlive) {
      return;
    }

    // MaxLength is read only here, which is why a change takes effect on the next focus.
    _entry = TextEntryService.Begin(Owner, _value, OnEntrySubmit, OnEntryCancel, MaxLength, true);
    _entry.OnChanged = OnEntryChanged;
    WidgetInput.Focused = this;
    Redraw(true);
  }

  /// <summary>Removes the keyboard from the field; the text stays as it reads now.</summary>
  public void Blur() {
    var active = _entry;
    // _entry is cleared before Dispose, so IsFocused is already false during disposal and in the
    // Redraw below.
    _entry = null;
    if (WidgetInput.Focused == this) {
      WidgetInput.Focused = null;
    }

    active?.Dispose();

    Redraw(false);
  }

  /// <inheritdoc/>
  public override void Destroy() {
    Blur();
    base.Destroy();
  }

  /// <summary>
  /// This is the edit callback of the active entry. _value follows every keystroke.
  /// </summary>
  private void OnEntryChanged(string s) {
    _value = s;
    // Only the display, not a full Refresh.
    Redraw(true);
    if (OnChanged is not null) {
      Owner.Site("TextField changed").Invoke(OnChanged, s);
    }
  }

  private void OnEntrySubmit(string s) {
    _value = s;
    // Focus state is cleared and the field redrawn before OnSubmit runs, so the handler sees an
    // unfocused field and may focus it again.
    _entry = null;
    if (WidgetInput.Focused == this) {
      WidgetInput.Focused = null;
    }

    Redraw(false);
    if (OnSubmit is not null) {
      Owner.Site("TextField submit").Invoke(OnSubmit, s);
    }
  }

  private void OnEntryCancel() {
    _entry = null;
    if (WidgetInput.Focused == this) {
      WidgetInput.Focused = null;
    }

    Redraw(false);
  }

  // Toggles the cursor while focused; driven by the input poll at 2 Hz.
  internal void Blink(bool on) {
    if (IsFocused) {
      // A space takes the place of the bar in the off phase.
      Label.SetRaw(Escape(_value) + (on ? "<color=#FFA4B7>|</color>" : " "));
    }
  }

  private void Redraw(bool focused) {
    try {
      if (Il2CppExtensions.IsAlive(Bg)) {
        Bg.color = focused ? UiColors.PanelLight : UiColors.Field;
      }
    } catch {
    }

    try {
      if (Il2CppExtensions.IsAlive(Frame)) {
        Frame.color = focused ? UiSkin.Pink : new UnityEngine.Color(1f, 1f, 1f, 0.5f);
      }
    } catch {
    }

    // Rich text is on, so the value is escaped to keep it from styling itself.
    if (focused) {
      Label.SetRaw(Escape(_value) + "<color=#FFA4B7>|</color>");
    } else if (_value.Length == 0 && _placeholder is not null) {
      // The placeholder is resolved in the current language each time the field is redrawn.
      Label.SetRaw($"<color=#9A8C9E>{Escape(_placeholder.Resolve(TextRegistry.Language))}</color>");
    } else {
      Label.SetRaw(Escape(_value));
    }
  }

  /// <summary>
  /// Each "&lt;" is wrapped in noparse. For example, "a&lt;b" becomes
  /// "a&lt;noparse&gt;&lt;&lt;/noparse&gt;b".
  /// </summary>
  private static string Escape(string s) =>
    string.IsNullOrEmpty(s) ? "" : s.Replace("<", "<noparse><</noparse>");
}
