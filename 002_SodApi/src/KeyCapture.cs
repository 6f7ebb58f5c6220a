using System;
using System.Collections.Generic;
using UnityEngine;

namespace SodApi
{
    /// <summary>
    /// Click-and-press key capture for the value row of a hotkey. While
    /// capturing, Tick polls `Input.GetKeyDown` for every candidate KeyCode
    /// and turns "key + current modifier state" into a KeySpec; game input is
    /// paused through GameInputGate meanwhile.
    ///
    /// Cancel on: left or right click, Escape, the row going away or
    /// inactive, or after 10 seconds. Clear with Backspace or Delete.
    /// </summary>
    internal static class KeyCapture
    {
        private static RowView _row;
        private static int _startFrame;
        private static double _startTime;

        private static KeyCode[] _candidates;

        /// <summary>True while capture holds the game input gate.</summary>
        private static bool _pausedInput;

        internal static bool Active => _row != null;

        internal static bool IsCapturing(RowView rv) => rv != null && _row == rv;

        internal static void Start(RowView rv)
        {
            // The previous capture is cancelled first, so its gate is released before this one
            // acquires it and Acquire/Release stay paired.
            Cancel();
            _row = rv;
            _startFrame = Time.frameCount;
            _startTime = Ticks.Now;
            GameInputGate.Acquire();
            _pausedInput = true;
            SettingsHub.Refresh(rv);
        }

        internal static void Tick()
        {
            var rv = _row;
            if (rv == null) return;
            // Skip the opening frame: the click that started capture may still be seen.
            if (Time.frameCount <= _startFrame + 1) return;
            // The row being destroyed or hidden, or more than 10 seconds passing, ends the capture
            // without a change.
            if (!rv.Go.IsAlive() || !rv.Go.activeInHierarchy || Ticks.Now - _startTime > 10)
            {
                Cancel();
                return;
            }
            if (!Input.anyKeyDown) return;
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
            { Cancel(); return; }
            if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Delete)) { Commit(""); return; }
            foreach (var k in Candidates())
            {
                if (!Input.GetKeyDown(k)) continue;
                // Rows with SingleKey drop the modifier state and store the bare key.
                Commit((rv.Model.SingleKey
                    ? new KeySpec(k, false, false, false)
                    : new KeySpec(k, Modifiers.Ctrl, Modifiers.Shift, Modifiers.Alt)).Text);
                return;
            }
        }

        private static void Commit(string spec)
        {
            var rv = _row;
            // Ended before SetText runs, so the gate is released and Active is false even if the
            // rebind throws.
            End();
            if (rv == null) return;
            try { rv.Model.SetText?.Invoke(spec); }
            catch (Exception ex) { Kit.Log?.LogWarning($"Hotkey rebind failed: {Guard.Unwrap(ex).Message}"); }
            SettingsHub.Refresh(rv);
        }

        internal static void Cancel()
        {
            var rv = _row;
            End();
            if (rv != null) SettingsHub.Refresh(rv);
        }

        private static void End()
        {
            _row = null;
            // Release only what Start acquired; End can run any number of times.
            if (!_pausedInput) return;
            _pausedInput = false;
            GameInputGate.Release();
        }

        private static KeyCode[] Candidates()
        {
            if (_candidates != null) return _candidates;
            var list = new List<KeyCode>();
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                int i = (int)k;
                if (i <= 8 || i >= 320) continue;                                    // keyboard keys only
                if (k == KeyCode.Escape) continue;                                   // cancel marker
                if (k == KeyCode.Delete) continue;                                   // clear marker
                if (KeySpec.IsModifier(k)) continue;                                 // modifiers only via Ctrl/Shift/Alt
                // Enum.GetValues can list one value under several names; this keeps each code
                // once.
                if (!list.Contains(k)) list.Add(k);
            }
            // Built on first use and reused for every later capture.
            return _candidates = list.ToArray();
        }
    }

}
