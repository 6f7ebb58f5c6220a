/*
 * Runs keyboard text entry for one active entry at a time. Begin ends any live entry as a cancel,
 * optionally takes an input capture, and records the start frame. Poll, called each frame, edits a
 * copy of the text with the typed characters and finishes on Enter or Escape. End is the single
 * exit path: it releases the capture, disowns the entry, and runs the submit or cancel callback
 * unless silent.
 */
using System;
using System.Text;
using UnityEngine;

namespace SodApi;

/// <summary>
/// Keyboard text entry for at most one <see cref="TextEntry"/> at a time. Typed characters are read
/// each frame; Enter submits, Escape cancels, Backspace deletes.
/// </summary>
internal static class TextEntryService
{
    static TextEntry _current;
    /// <summary>
    /// Set the first time Input.inputString throws; every later read uses the key scan, so the
    /// warning is logged only once.
    /// </summary>
    static bool _inputStringBroken;
    /// <summary>
    /// Poll ignores the frame Begin ran in, so the key press that opened the entry is not typed
    /// into it.
    /// </summary>
    static int _startedFrame;

    /// <summary>
    /// Yields null instead of a stale entry whose IsActive was already cleared.
    /// </summary>
    internal static TextEntry Current => _current == null || !_current.IsActive ? null : _current;

    internal static TextEntry Begin(ModContext mod, string initial, Action<string> onSubmit, Action onCancel,
                                    int maxLength, bool block)
    {
        var previous = _current;
        // Not silent, so the replaced entry's cancel callback runs before the new entry is stored.
        if (previous != null && previous.IsActive) End(previous, false, false);

        var entry = new TextEntry(mod, initial, maxLength) { Submitted = onSubmit, Cancelled = onCancel };
        if (block) entry.Capture = CaptureService.Acquire(mod, "typing", true, true, false, true, false);
        // The SodApi context never owns its entries; End skips Disown under the same test.
        if (!entry.Owner.IsSodApi) entry.Owner.Own(entry);

        _current = entry;
        _startedFrame = KitRunner.Frame;
        return entry;
    }

    internal static void End(TextEntry entry, bool submit, bool silent)
    {
        // IsActive is cleared before any callback runs, so a callback that ends the same entry
        // again returns here.
        if (entry == null || !entry.IsActive) return;
        entry.IsActive = false;
        if (ReferenceEquals(_current, entry)) _current = null;

        // Hold the game's keys for one more frame so the Enter or Escape that ended typing
        // does not also reach the game.
        if (!silent && entry.Capture != null && MainThreadQueue.IsMain)
        {
            GameInputGate.Acquire();
            Kit.Self.Ticks.NextFrame(GameInputGate.Release, "TextEntry keys");
        }

        try { entry.Capture?.Dispose(); } catch { }
        entry.Capture = null;
        if (!entry.Owner.IsSodApi) entry.Owner.Disown(entry);

        if (silent) return;

        if (submit)
        {
            var submitted = entry.Submitted;
            if (submitted != null) entry.Owner.Site("TextEntry submit").Invoke(submitted, entry.Text);
        }
        else
        {
            var cancelled = entry.Cancelled;
            if (cancelled != null) entry.Owner.Site("TextEntry cancel").Invoke(cancelled);
        }
    }

    internal static void Poll()
    {
        var entry = _current;
        if (entry == null) return;
        if (!entry.IsActive) { _current = null; return; }
        // An entry whose owner is no longer active is ended silently, with no cancel callback.
        if (!entry.Owner.IsActive) { End(entry, false, true); return; }
        if (KitRunner.Frame == _startedFrame) return;

        if (Input.GetKeyDown(KeyCode.Escape)) { End(entry, false, false); return; }

        var typed = ReadTyped();
        if (string.IsNullOrEmpty(typed)) return;

        var text = new StringBuilder(entry.Text);
        var changed = false;
        // Example: text "ab" and typed "\bc\n" gives "a", then "ac", then Changed fires and the
        // entry submits "ac".
        foreach (var ch in typed)
        {
            if (ch == '\b')
            {
                if (text.Length > 0) { text.Length--; changed = true; }
            }
            else if (ch == '\n' || ch == '\r')
            {
                // Pending edits are stored before End so the submit callback receives them.
                if (changed) { entry.Text = text.ToString(); entry.Changed(); }
                End(entry, true, false);
                return;
            }
            else if (!char.IsControl(ch) && text.Length < entry.MaxLength)
            {
                text.Append(ch);
                changed = true;
            }
        }

        if (!changed) return;
        entry.Text = text.ToString();
        entry.Changed();
    }

    static string ReadTyped()
    {
        if (!_inputStringBroken)
        {
            try { return Input.inputString; }
            catch (Exception x)
            {
                _inputStringBroken = true;
                Kit.Log?.LogWarning($"TextEntry: Input.inputString unavailable ({x.Unwrap().Message}); falling back to Latin keys only.");
            }
        }
        return ReadKeysFallback();
    }

    static string ReadKeysFallback()
    {
        StringBuilder sb = null;
        var shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        // Assumes the letter KeyCodes are consecutive; Shift picks the case, so KeyCode.C yields
        // 'c' or 'C'.
        for (var k = (int)KeyCode.A; k <= (int)KeyCode.Z; k++)
            if (Input.GetKeyDown((KeyCode)k))
                (sb ??= new StringBuilder()).Append((char)((shift ? 'A' : 'a') + (k - (int)KeyCode.A)));

        for (var k = (int)KeyCode.Alpha0; k <= (int)KeyCode.Alpha9; k++)
            if (Input.GetKeyDown((KeyCode)k))
                (sb ??= new StringBuilder()).Append((char)('0' + (k - (int)KeyCode.Alpha0)));

        for (var k = (int)KeyCode.Keypad0; k <= (int)KeyCode.Keypad9; k++)
            if (Input.GetKeyDown((KeyCode)k))
                (sb ??= new StringBuilder()).Append((char)('0' + (k - (int)KeyCode.Keypad0)));

        if (Input.GetKeyDown(KeyCode.Space))     (sb ??= new StringBuilder()).Append(' ');
        if (Input.GetKeyDown(KeyCode.Minus))     (sb ??= new StringBuilder()).Append(shift ? '_' : '-');
        if (Input.GetKeyDown(KeyCode.Period))    (sb ??= new StringBuilder()).Append('.');
        if (Input.GetKeyDown(KeyCode.Comma))     (sb ??= new StringBuilder()).Append(',');
        // Emitted as '\b' and '\n' so Poll handles fallback keys the same way as inputString
        // characters.
        if (Input.GetKeyDown(KeyCode.Backspace)) (sb ??= new StringBuilder()).Append('\b');
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            (sb ??= new StringBuilder()).Append('\n');

        // Returns null when no key was pressed; Poll treats this as empty.
        return sb?.ToString();
    }

    internal static void OnWorldUnloaded()
    {
        var entry = _current;
        // On world unload the entry ends as a cancel, so its cancel callback runs.
        if (entry != null) End(entry, false, false);
    }

    internal static void Shutdown()
    {
        var entry = _current;
        // Shutdown ends the entry silently, with no callback.
        if (entry != null) End(entry, false, true);
    }
}
