using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace SodApi
{
    /// <summary>
    /// The game's own text-entry popup doubles as the text editor for text rows.
    ///  - A custom <c>newMsgString</c> is passed, which gives the "Cancel"/"Confirm" button labels.
    ///  - The row's current value prefills the input field, which also enables the text box.
    ///  - On Confirm, the field's text is handed to the row's <c>SetText</c> on the main thread
    ///    and the row is refreshed.
    ///  - The popup title is set to the row's label after opening.
    /// </summary>
    internal static class TextPrompt
    {
        /// <summary>
        /// The row whose popup is open. While set, the next accepted button press on the popup
        /// belongs to this row.
        /// </summary>
        private static RowView _row;
        private static int _openFrame;
        private static bool _hooked;
        private static bool _hookOk;

        internal static void Open(RowView rv)
        {
            var popup = PopupMessageController.Instance;
            // A popup already on screen wins; clicking this row should not steal its slot.
            if (popup == null || popup.active)
            {
                return;
            }
            // The hook is needed to catch Confirm. Without it no popup is opened, because an edit
            // could never be applied.
            if (!EnsureHook())
            {
                return;
            }
            var m = rv.Model;
            var title = m.Label?.Resolve() ?? "";
            var initial = "";
            // A throwing getter leaves the field empty rather than blocking the popup.
            try { initial = m.GetText?.Invoke() ?? ""; }
            catch { }
            try
            {
                Sod.Reflect.Invoke(popup, "PopupMessage", new Dictionary<string, object>
                {
                    ["newMsgString"] = "sodapi_edit",
                    ["enableLeftButton"] = true,
                    ["enableRightButton"] = true,
                    ["LButton"] = "Cancel",
                    ["RButton"] = "Confirm",
                    ["anyButtonClosesMsg"] = true,
                    ["enableInputField"] = true,
                    ["inputFieldDefault"] = initial,
                    ["mainTextPreWrittenOverride"] = string.IsNullOrEmpty(m.Tooltip?.Resolve()) ? title : m.Tooltip.Resolve(),
                    ["newAllowEmptyInputField"] = true
                });
            }
            catch (Exception e)
            {
                Kit.Log?.LogWarning($"Text popup could not be opened: {Guard.Unwrap(e).Message}");
                return;
            }
            // If the call did not show the popup, no claim is stored, so a later popup opened by
            // someone else is not taken for this row.
            if (!popup.active)
            {
                return;
            }
            try
            {
                if (popup.titleText != null)
                {
                    popup.titleText.text = title;
                }
            }
            catch { }
            _row = rv;
            // Tick waits from this frame on. Opened on frame 100, the first check is on frame 103.
            _openFrame = Time.frameCount;
        }

        /// <summary>A few frames after opening, drop the claim once something else closed the popup.</summary>
        internal static void Tick()
        {
            if (_row == null || Time.frameCount <= _openFrame + 2)
            {
                return;
            }
            try
            {
                var popup = PopupMessageController.Instance;
                if (popup == null || !popup.active)
                {
                    _row = null;
                }
            }
            catch { _row = null; }
        }

        internal static void Clear()
        {
            _row = null;
        }

        private static bool EnsureHook()
        {
            if (_hooked)
            {
                return _hookOk;
            }
            // Set before installing, so a failed install is reported once and not retried on every
            // click.
            _hooked = true;
            var h = SharedHooks.Add(
                Sod.Reflect.Method(typeof(PopupMessageController), "OnButtonPress", "buttonVal"),
                Kit.Self, "Settings: text popup", OnButtonPress, true);
            _hookOk = h.IsInstalled;
            if (!_hookOk)
            {
                Kit.Log?.LogWarning($"Text settings cannot be edited in game: popup hook unavailable ({h.Outcome} {h.Detail}).");
            }
            return _hookOk;
        }

        private static void OnButtonPress(HookArgs a)
        {
            var rv = _row;
            if (rv == null)
            {
                return;
            }
            var popup = a.InstanceAs<PopupMessageController>();
            // Ignore presses while the popup is not fully shown.
            if (popup == null || !popup.active || popup.appearProgress < 1f)
            {
                return;
            }
            // Cleared before the button check, so Cancel releases the row too.
            _row = null; // claim the press; repeated calls do nothing
            // Only 1, the right-hand Confirm button, applies the text.
            if (a.Get("buttonVal", -1) != 1)
            {
                return;
            }
            string text = null;
            try { text = popup.inputField != null ? popup.inputField.text : null; }
            catch { }
            // Null means the field could not be read. An empty string is still applied, since
            // empty input is allowed.
            if (text == null)
            {
                return;
            }
            // Uses the captured row, because _row is already cleared at this point.
            MainThreadQueue.Post(Kit.Self ?? ModRegistry.Unknown, () =>
            {
                try { rv.Model.SetText?.Invoke(text); }
                catch (Exception e) { Kit.Log?.LogWarning($"Setting text failed: {Guard.Unwrap(e).Message}"); }
                SettingsHub.Refresh(rv);
            });
        }
    }
}
