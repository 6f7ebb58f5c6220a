using System;
using UnityEngine;

namespace SodApi;

public static partial class Sod
{
    /// <summary>Input: the shared gate mod hotkeys should ask, plus key and Rewired action
    /// queries.</summary>
    public static class Input
    {
        /// <summary>True while a text field has keyboard focus.</summary>
        public static bool IsTyping => InputGate.Typing;

        /// <summary>True while a game menu window is up.</summary>
        public static bool IsMenuOpen => InputGate.Menu;

        /// <summary>True while a popup/messagebox is open.</summary>
        public static bool IsPopupOpen => InputGate.Popup;

        /// <summary>True while a dialogue box is open.</summary>
        public static bool IsDialogOpen => InputGate.Dialog;

        /// <summary>True during a cutscene.</summary>
        public static bool IsCutscene => InputGate.Cutscene;

        /// <summary>True while inside a computer, looking at its screen.</summary>
        public static bool IsAtComputer => InputGate.AtComputer;

        /// <summary>True while the game's controls menu is capturing a key for a rebind.</summary>
        public static bool IsRemapping => InputGate.Remapping;

        /// <summary>True while the cursor is not locked and is visible.</summary>
        public static bool IsCursorFree
        {
            get
            {
                // Both conditions are required, so an unlocked but hidden cursor is not free. Any
                // exception from Unity's cursor API reads as not free.
                try { return Cursor.lockState != CursorLockMode.Locked && Cursor.visible; }
                catch { return false; }
            }
        }

        /// <summary>True while the game reads its input from the gamepad
        /// (<c>InputController.mouseInputMode</c> false).</summary>
        public static bool IsGamepad
        {
            // If there is no InputController yet, or reading it throws, this returns false, so
            // mouse mode is assumed.
            get { try { var ic = InputController.Instance; return ic != null && !ic.mouseInputMode; } catch { return false; } }
        }

        // --------------------------------------------------------------- hotkeys

        /// <summary>True once when the combination was pressed and its modifiers match.</summary>
        public static bool KeyDown(string spec) =>
            KeySpec.TryParse(spec, out KeySpec combo) && !combo.IsNone && UnityEngine.Input.GetKeyDown(combo.Key) && Modifiers.Match(in combo);

        /// <summary>True while the combination is held; modifier rules as in
        /// <see cref="KeyDown"/>.</summary>
        public static bool KeyHeld(string spec) =>
            KeySpec.TryParse(spec, out KeySpec combo) && !combo.IsNone && UnityEngine.Input.GetKey(combo.Key) && Modifiers.Match(in combo);

        /// <summary>True once when the combination's key was released.</summary>
        public static bool KeyUp(string spec) =>
            KeySpec.TryParse(spec, out KeySpec combo) && !combo.IsNone && UnityEngine.Input.GetKeyUp(combo.Key);

        // Thin wrappers over UnityEngine.Input.
        public static bool GetKeyDown(KeyCode key) => UnityEngine.Input.GetKeyDown(key);
        public static bool GetKey(KeyCode key) => UnityEngine.Input.GetKey(key);
        public static bool GetKeyUp(KeyCode key) => UnityEngine.Input.GetKeyUp(key);

        /// <summary>A combination spec normalized to its canonical spelling, or null if it
        /// is not recognized.</summary>
        public static string? NormalizeSpec(string spec) => KeySpec.TryParse(spec, out KeySpec k) ? k.Text : null;

        // --------------------------------------------------------------- rewired actions

        /// <summary>True once when the action was pressed.</summary>
        public static bool ActionDown(string action)
        {
            // A missing InputController, a missing Rewired player or any exception during the
            // lookup all read as not pressed, so polling an action never throws.
            try { var p = InputController.Instance?.player; return p != null && p.GetButtonDown(action); }
            catch { return false; }
        }

        /// <summary>True while the action is held.</summary>
        public static bool ActionHeld(string action)
        {
            // Null and exception handling is the same as in ActionDown.
            try { var p = InputController.Instance?.player; return p != null && p.GetButton(action); }
            catch { return false; }
        }

        // --------------------------------------------------------------- suppression

        /// <summary>Suppress a Rewired action until the returned handle disposes. Owner
        /// defaults to the calling mod.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static IDisposable Suppress(string rewiredAction, object? owner = null) =>
            InputSuppress.Add(rewiredAction, owner ?? ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()));

        /// <summary>True while any mod is suppressing the named Rewired action.</summary>
        public static bool IsSuppressed(string rewiredAction) => InputSuppress.IsActive(rewiredAction);
    }
}
