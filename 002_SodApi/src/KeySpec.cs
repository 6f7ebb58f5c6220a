using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace SodApi;

internal readonly struct KeySpec
{
    public static readonly KeySpec None = default;

    // Parsed strings are immutable values, and callers re-read the spec every
    // event, so a settings string ("Ctrl+Shift+I") is parsed once.
    private static readonly Dictionary<string, KeySpec> _cache = new(StringComparer.OrdinalIgnoreCase);

    public readonly KeyCode Key;
    public readonly bool Ctrl, Shift, Alt;

    public KeySpec(KeyCode key, bool ctrl, bool shift, bool alt) { Key = key; Ctrl = ctrl; Shift = shift; Alt = alt; }

    public bool IsNone => Key == KeyCode.None;

    static readonly Dictionary<string, KeyCode> _alias = new(StringComparer.OrdinalIgnoreCase)
    {
        ["esc"] = KeyCode.Escape, ["enter"] = KeyCode.Return, ["del"] = KeyCode.Delete, ["ins"] = KeyCode.Insert,
        ["pgup"] = KeyCode.PageUp, ["pgdn"] = KeyCode.PageDown, ["pgdown"] = KeyCode.PageDown,
        ["spacebar"] = KeyCode.Space, ["up"] = KeyCode.UpArrow, ["down"] = KeyCode.DownArrow,
        ["left"] = KeyCode.LeftArrow, ["right"] = KeyCode.RightArrow,
        ["`"] = KeyCode.BackQuote, ["~"] = KeyCode.BackQuote, ["tilde"] = KeyCode.BackQuote, ["grave"] = KeyCode.BackQuote,
        ["-"] = KeyCode.Minus, ["="] = KeyCode.Equals, ["["] = KeyCode.LeftBracket, ["]"] = KeyCode.RightBracket,
        [";"] = KeyCode.Semicolon, ["'"] = KeyCode.Quote, [","] = KeyCode.Comma, ["."] = KeyCode.Period,
        ["/"] = KeyCode.Slash, ["\\"] = KeyCode.Backslash,
        ["plus"] = KeyCode.KeypadPlus, ["numplus"] = KeyCode.KeypadPlus, ["numminus"] = KeyCode.KeypadMinus,
        ["numenter"] = KeyCode.KeypadEnter, ["prtsc"] = KeyCode.Print, ["printscreen"] = KeyCode.Print,
    };

    /// <summary>Parses "Ctrl+Shift+I", "F8", "None". False when a token is unrecognised.</summary>
    public static bool TryParse(string text, out KeySpec spec)
    {
        spec = None;
        // Null or blank means unbound: it succeeds with None rather than failing.
        if (string.IsNullOrWhiteSpace(text)) return true;
        text = text.Trim();
        // The cache key is the trimmed text, so " F8 " and "F8" share an entry. Blank input and
        // "None" return before the cache and are never stored.
        lock (_cache) if (_cache.TryGetValue(text, out spec)) return true;
        if (string.Equals(text, "None", StringComparison.OrdinalIgnoreCase)) return true;

        bool ctrl = false, shift = false, alt = false;
        KeyCode key = KeyCode.None;
        int mods = 0;
        foreach (string part in text.Split('+'))
        {
            string p = part.Trim();
            // Empty parts fail: "Ctrl+" and "Ctrl++" are rejected, which is why the plus key is
            // spelled "plus".
            if (p.Length == 0) return false;
            switch (p.ToLowerInvariant())
            {
                case "ctrl" or "control" or "strg": ctrl = true; mods++; continue;
                case "shift": shift = true; mods++; continue;
                case "alt" or "option": alt = true; mods++; continue;
            }
            // A second non-modifier token fails, so "A+B" is rejected rather than taking the last
            // key.
            if (key != KeyCode.None) return false;
            if (!TryKey(p, out key)) return false;
        }
        if (key == KeyCode.None)
        {
            // Modifiers with no key are valid only alone. "Ctrl+Shift" fails, and so does
            // "Ctrl+Ctrl", because mods counts 2.
            if (mods != 1) return false;
            // "Shift" alone becomes Key LeftShift with no modifier flags, so Text prints
            // "LeftShift". ModsMatch treats pressing the key itself as satisfying its own
            // modifier.
            key = ctrl ? KeyCode.LeftControl : shift ? KeyCode.LeftShift : KeyCode.LeftAlt;
            ctrl = shift = alt = false;
        }
        spec = new KeySpec(key, ctrl, shift, alt);
        lock (_cache)
        {
            // Clearing everything only costs re-parsing. Entries are never stale, because the same
            // text always parses to the same spec.
            if (_cache.Count > 512) _cache.Clear();   // user-typed strings; cap it
            _cache[text] = spec;
        }
        return true;
    }

    static bool TryKey(string p, out KeyCode key)
    {
        key = KeyCode.None;
        if (_alias.TryGetValue(p, out key)) return true;
        // This relies on Alpha0..Alpha9 being consecutive: "7" gives Alpha0 + 7, which is Alpha7.
        if (p.Length == 1 && p[0] is >= '0' and <= '9') { key = (KeyCode)((int)KeyCode.Alpha0 + (p[0] - '0')); return true; }
        if (p.Length == 1 && char.IsLetter(p[0]) && p[0] < 128)
        {
            // Likewise A..Z: "q" gives A + 16, which is Q.
            key = (KeyCode)((int)KeyCode.A + (char.ToLowerInvariant(p[0]) - 'a')); return true;
        }
        string low = p.ToLowerInvariant();
        // "num" also matches "numpad". "numpad5" and "num5" both reach the digit check, while
        // tokens like "numlock" fall through to the enum parse below.
        if (low.StartsWith("num") || low.StartsWith("numpad"))
            if (low.Length > 3)
            {
                var rest = low.StartsWith("numpad") ? low[6..] : low[3..];
                if (rest.Length == 1 && rest[0] is >= '0' and <= '9') { key = (KeyCode)((int)KeyCode.Keypad0 + (rest[0] - '0')); return true; }
            }
        // Letters are ASCII only: char.IsLetter also covers Greek, Cyrillic and other
        // scripts, and KeyCode has no name for those.
        if (!char.IsLetter(p[0])) return false;
        foreach (char c in p) if (!char.IsLetterOrDigit(c) || c > 127) return false;
        // "none" as a key token fails here, so it is only accepted as the whole string.
        return Enum.TryParse(p, ignoreCase: true, out key) && key != KeyCode.None;
    }

    /// <summary>
    /// Modifiers always print in the order Ctrl, Shift, Alt. TryParse accepts them in any order.
    /// </summary>
    public string Text
    {
        get
        {
            // None prints as an empty string, which TryParse reads back as None.
            if (IsNone) return "";
            var sb = new StringBuilder();
            if (Ctrl) sb.Append("Ctrl+");
            if (Shift) sb.Append("Shift+");
            if (Alt) sb.Append("Alt+");
            sb.Append(KeyName(Key));
            return sb.ToString();
        }
    }

    public override string ToString() => Text;

    // Bare enum names print as Alpha1 or Keypad1; users need plain words.
    internal static string KeyName(KeyCode k)
    {
        // These names are forms TryKey reads back, so Text round-trips through TryParse. For
        // example, Keypad5 prints "Num5" and parses back to Keypad5.
        if (k is >= KeyCode.Alpha0 and <= KeyCode.Alpha9) return ((char)('0' + (k - KeyCode.Alpha0))).ToString();
        if (k is >= KeyCode.Keypad0 and <= KeyCode.Keypad9) return "Num" + (k - KeyCode.Keypad0);
        if (k is >= KeyCode.A and <= KeyCode.Z) return ((char)('A' + (k - KeyCode.A))).ToString();
        return k switch
        {
            KeyCode.Return => "Enter", KeyCode.Escape => "Esc",
            KeyCode.KeypadPlus => "NumPlus", KeyCode.KeypadMinus => "NumMinus", KeyCode.KeypadEnter => "NumEnter",
            _ => k.ToString()
        };
    }

    internal static bool IsModifier(KeyCode k) => k is KeyCode.LeftControl or KeyCode.RightControl or KeyCode.LeftShift
        or KeyCode.RightShift or KeyCode.LeftAlt or KeyCode.RightAlt or KeyCode.LeftCommand or KeyCode.RightCommand
        or KeyCode.LeftWindows or KeyCode.RightWindows or KeyCode.AltGr;

    /// <summary>
    /// True when this key is an ordinary text key - a printable character, backspace,
    /// space or return.
    /// </summary>
    internal bool IsTypingKey => Key is (>= KeyCode.A and <= KeyCode.Z) or (>= KeyCode.Alpha0 and <= KeyCode.Alpha9)
        or KeyCode.Space or KeyCode.Backspace or KeyCode.Return
        or (>= KeyCode.Exclaim and <= KeyCode.BackQuote);

    internal bool ModsMatch(bool ctrl, bool shift, bool alt)
    {
        // Pressing the key itself counts - binding "Shift" alone must fire on shift,
        // and "Ctrl" alone on ctrl.
        bool selfCtrl = Key is KeyCode.LeftControl or KeyCode.RightControl;
        bool selfShift = Key is KeyCode.LeftShift or KeyCode.RightShift;
        bool selfAlt = Key is KeyCode.LeftAlt or KeyCode.RightAlt or KeyCode.AltGr;
        return (selfCtrl || ctrl == Ctrl) && (selfShift || shift == Shift) && (selfAlt || alt == Alt);
    }

    public bool SameAs(KeySpec o) => Key == o.Key && Ctrl == o.Ctrl && Shift == o.Shift && Alt == o.Alt;
}

/// <summary>
/// Held modifiers. Input.GetKey is an IL2CPP interop call, so callers on the
/// key-event path ask several times a frame; the answer only changes between
/// frames. Game thread only.
/// </summary>
internal static class Modifiers
{
    static int _frame = -1;
    static bool _ctrl, _shift, _alt;

    static void Read()
    {
        int f = Time.frameCount;
        // _frame starts at -1, so the first call always reads. After that the keys are read at
        // most once per frame.
        if (f == _frame) return;
        _frame = f;
        _ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        _shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        // AltGr counts as Alt here, matching ModsMatch, where AltGr satisfies its own alt.
        _alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr);
    }

    internal static bool Ctrl { get { Read(); return _ctrl; } }
    internal static bool Shift { get { Read(); return _shift; } }
    internal static bool Alt { get { Read(); return _alt; } }

    internal static bool Match(in KeySpec s)
    {
        Read();
        return s.ModsMatch(_ctrl, _shift, _alt);
    }
}

/// <summary>
/// "Is the user busy with something else" - the single answer behind every
/// input-suppressing thing this API does. Polled, so it covers the open states
/// (text input, popup, main menu, dialogue, cutscene, computer, control remap)
/// without patching every panel.
///
/// Read on the game thread; each property is cheap but called from hot input
/// paths, so the answers are cached per frame.
/// </summary>
internal static class InputGate
{
    static int _frame = -1;
    static bool _typing, _menu, _popup, _dialog, _cutscene, _computer, _remap;

    static void Refresh()
    {
        int f = Time.frameCount;
        if (f == _frame) return;
        _frame = f;
        _remap = Read(() => Rewired.Demos.SimpleControlRemappingSOD.Instance?.listeningForRemap == true);
        // _remap is read first because a listening remap screen also counts as typing.
        _typing = _remap || KeyCapture.Active || ExternalTyping() || FocusedInputField()
                  || Read(() => InterfaceController.Instance?.playerTextInputActive == true)
                  || Read(() => VirtualKeyboardController.Instance?.isActive == true);
        _menu = Read(() => MainMenuController.Instance?.mainMenuActive == true);
        _popup = Read(() =>
        {
            var pm = PopupMessageController.Instance;
            return pm != null && (pm.active || pm.tutorialActive);
        });
        _dialog = Read(() => InteractionController.Instance?.dialogMode == true);
        _cutscene = Read(() => CutSceneController.Instance?.cutSceneActive == true);
        _computer = Read(() => Player.Instance != null && Player.Instance.computerInteractable != null);
    }

    // A capture service in this assembly may declare itself typing through a static
    // Typing property; it is looked up once by reflection.
    static Func<bool> _external; // null until resolved, and null when no such property exists
    static bool _externalResolved;

    static bool ExternalTyping()
    {
        if (!_externalResolved)
        {
            // This is set before the lookup so that a throwing lookup is not retried every frame.
            _externalResolved = true; // resolve once; a missing type stays missing
            try
            {
                var t = typeof(InputGate).Assembly.GetType("SodApi.CaptureService");
                var m = t?.GetProperty("Typing", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetGetMethod(true);
                if (m != null && m.ReturnType == typeof(bool))
                    _external = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), m);
            }
            catch { }
        }
        // An exception from the external getter counts as not typing.
        try { return _external != null && _external(); } catch { return false; }
    }

    /// <summary>True while a TMP input field holds the EventSystem's focus.</summary>
    static bool FocusedInputField()
    {
        try
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            var go = es != null ? es.currentSelectedGameObject : null;
            return go != null && go.GetComponent<TMPro.TMP_InputField>() != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Each probe is isolated, so a singleton that throws reads as false without stopping the other
    /// checks.
    /// </summary>
    static bool Read(Func<bool> f) { try { return f(); } catch { return false; } }

    /// <summary>The player is typing somewhere (text box, focused input field, virtual keyboard).
    /// Hotkeys and action suppression mean nothing then.</summary>
    internal static bool Typing { get { Refresh(); return _typing; } }
    /// <summary>The main menu is active.</summary>
    internal static bool Menu { get { Refresh(); return _menu; } }
    /// <summary>A popup message (incl. tutorial) is on screen.</summary>
    internal static bool Popup { get { Refresh(); return _popup; } }
    /// <summary>An NPC dialogue is open.</summary>
    internal static bool Dialog { get { Refresh(); return _dialog; } }
    /// <summary>A cutscene owns the screen.</summary>
    internal static bool Cutscene { get { Refresh(); return _cutscene; } }
    /// <summary>The player is at a computer.</summary>
    internal static bool AtComputer { get { Refresh(); return _computer; } }
    /// <summary>Rewired's control-remap screen is listening for a key. That key must go to
    /// the remapper. Suppression releases while this is true and reasserts when it ends.</summary>
    internal static bool Remapping { get { Refresh(); return _remap; } }
}

/// <summary>
/// Make the game ignore our actions while we are using them.
///
/// An action is a Rewired action name. It is silenced at Rewired by disabling its
/// bindings while the action is held, so the game never sees the event. Held for
/// as long as a handle on it stays open, confined to its bindings - every other
/// key keeps working.
/// </summary>
internal static class InputSuppress
{
    sealed class Handle : IDisposable
    {
        public string Action; public object Owner;
        bool _disposed;
        /// <summary>
        /// Dispose can run more than once. Only the first call removes the handle, so a double
        /// dispose cannot drop another holder's entry.
        /// </summary>
        public void Dispose() { if (_disposed) return; _disposed = true; Remove(this); }
    }

    // Refcounted by action name: one holder closing must not un-gate another.
    static readonly Dictionary<string, List<Handle>> _active = new(StringComparer.Ordinal);

    // Bindings this class disabled, per action, so they can be turned back on.
    static readonly Dictionary<string, List<Rewired.ActionElementMap>> _disabled = new(StringComparer.Ordinal);

    /// <summary>
    /// Stop the game acting on <paramref name="action"/> until the returned handle is
    /// disposed. <paramref name="action"/> is a Rewired action NAME.
    /// </summary>
    internal static IDisposable Add(string action, object owner)
    {
        if (string.IsNullOrWhiteSpace(action))
            throw new ArgumentException("Action name must not be empty.", nameof(action));
        // The name is trimmed, so "Jump " and "Jump" share one holder list. IsActive trims the
        // same way.
        var h = new Handle { Action = action.Trim(), Owner = owner };
        if (!_active.TryGetValue(h.Action, out var list)) _active[h.Action] = list = new List<Handle>();
        list.Add(h);
        // Resetting _next makes the next Tick apply immediately instead of waiting out the
        // half-second interval.
        _next = 0;                                   // re-check now, not on the next tick
        // Hand the handle to the owning context so it can be released with the mod;
        // the API's own context is skipped.
        if (owner is ModContext ctx && !ctx.IsSodApi) ctx.Own(h);
        return h;
    }

    /// <summary>True while at least one holder has <paramref name="action"/> suppressed.</summary>
    internal static bool IsActive(string action)
        => action != null && _active.TryGetValue(action.Trim(), out var l) && l.Count > 0;

    static void Remove(Handle h)
    {
        // The holder table is only touched on the game thread; a dispose from elsewhere is posted.
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self ?? ModRegistry.Unknown, () => Remove(h)); return; }
        if (!_active.TryGetValue(h.Action, out var list)) return;
        list.Remove(h);
        if (list.Count > 0) return;
        _active.Remove(h.Action);
        Restore(h.Action);
    }

    // The action set barely changes at runtime, so the bindings are walked only when
    // a holder is added or every half second (which also picks up bindings added later).
    static double _next;
    static bool _loggedFail;

    internal static void Tick()
    {
        // With nothing held and nothing left to restore, Tick skips the clock read.
        if (_active.Count == 0 && _disabled.Count == 0) return;
        double now = Ticks.Now;
        if (now < _next) return;
        _next = now + 0.5; // live re-check for bindings/controllers added later
        // The player may be rebinding a key that belongs to a held action; release
        // fully while the remap screen listens, and reassert afterwards.
        if (InputGate.Remapping) { RestoreAll(); return; }
        foreach (var kv in _active) Apply(kv.Key);
    }

    static void Apply(string action)
    {
        try
        {
            // The Rewired player only exists once ReInput is initialised.
            if (!Rewired.ReInput.isReady) return;
            var rewired = InputController.Instance?.player;
            if (rewired == null) return;
            var maps = new Il2CppSystem.Collections.Generic.List<Rewired.ControllerMap>();
            rewired.controllers.maps.GetAllMaps(maps);
            // The undo list is created even when no binding matches, so Restore and RestoreAll
            // still see the action.
            if (!_disabled.TryGetValue(action, out var undo)) _disabled[action] = undo = new();
            for (int i = 0; i < maps.Count; i++)
            {
                var m = maps[i]; if (m == null) continue;
                var bindings = m.GetElementMapsWithAction(action);
                if (bindings != null)
                    for (int b = 0; b < bindings.Length; b++)
                    {
                        var e = bindings[b];
                        // Only bindings that are enabled now are taken and recorded. Re-applying
                        // every tick never adds duplicates to undo, and a binding something else
                        // had already turned off is never switched back on by Restore.
                        if (e != null && e.enabled) { e.enabled = false; undo.Add(e); }
                    }
            }
        }
        catch (Exception ex)
        {
            // Only the first failure is logged, across all actions.
            if (_loggedFail) return;
            _loggedFail = true;
            Kit.Log?.LogWarning($"Input.Suppress('{action}') failed: {Guard.Unwrap(ex).Message}");
        }
    }

    /// Turns back on the bindings this class disabled for <paramref name="action"/>.
    static void Restore(string action)
    {
        if (!_disabled.TryGetValue(action, out var undo)) return;
        // The entry is removed before re-enabling. A binding that throws is skipped so the rest
        // are still turned back on.
        _disabled.Remove(action);
        foreach (var e in undo)
            try { if (e != null) e.enabled = true; } catch { }
    }

    /// <summary>Back on for every disabled action.</summary>
    internal static void RestoreAll()
    {
        // Keys are copied first because Restore removes entries from _disabled while this loop
        // runs.
        foreach (string a in new List<string>(_disabled.Keys)) Restore(a);
    }
}
