using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityStandardAssets.Characters.FirstPerson;

namespace SodApi
{
    /// <summary>
    /// Input and focus management (last layer of <see cref="Hud"/>). Many mods drive the same cursor and
    /// FPS controller, so each claims releasable holds and everything is re-applied from the set on change.
    /// Keys flow through the game's own text-input gate.
    /// </summary>
    public static class InputCapture
    {
        /// <summary>
        /// Claims input until the token is disposed; tokens stack and every one is released automatically when
        /// the owning mod unloads. Pass true per concern your screen actually needs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static IDisposable Acquire(string reason, bool movement = true, bool look = true, bool cursor = true, bool gameKeys = false)
            => CaptureService.Acquire(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), reason, movement, look, cursor, gameKeys, true);

        public static bool IsCaptured => CaptureService.Count > 0;
        /// <summary>Whether a held token blocks the game's key input (text entry methods manage their own).</summary>
        public static bool IsTyping => CaptureService.Typing;
        public static IReadOnlyList<string> Holders => CaptureService.Describe();
    }

    internal static partial class CaptureService
    {
        /// <summary>
        /// Dispose is idempotent because of Released. Removing the holder re-applies state before
        /// the mod stops owning it.
        /// </summary>
        internal sealed class Holder : IDisposable
        {
            public ModContext Mod;
            public string Reason;
            public bool Movement, Look, Cursor, Keys;
            public bool Released;
            public void Dispose()
            {
                if (Released) return;
                Released = true;
                CaptureService.Remove(this);
                Mod?.Disown(this);
            }
        }

        static readonly List<Holder> _holders = new();
        static readonly object _lock = new();

        /// <summary>
        /// These record what is currently applied to the game, separately from the holder list.
        /// Poll keeps running until they are undone.
        /// </summary>
        static bool _mv, _lk, _cur, _keys;
        static bool _savedCursorVisible, _savedCursorLocked;
        static bool _moveWasPlain, _lookWasPlain, _curWasPlain;
        static nint _player;

        internal static int Count { get { lock (_lock) return _holders.Count; } }
        internal static bool Typing => _keys;

        internal static IReadOnlyList<string> Describe()
        {
            lock (_lock)
            {
                var list = new List<string>(_holders.Count);
                foreach (var h in _holders) list.Add($"{h.Mod?.Name}: {h.Reason}");
                return list;
            }
        }

        internal static Holder Acquire(ModContext mod, string reason, bool movement, bool look, bool cursor, bool keys, bool own)
        {
            var h = new Holder { Mod = mod ?? Kit.Self, Reason = string.IsNullOrEmpty(reason) ? "?" : reason,
                Movement = movement, Look = look, Cursor = cursor, Keys = keys };
            lock (_lock) _holders.Add(h);
            // SOD API's own holders are never owned by a mod, so they survive when other mods
            // unload.
            if (own && !h.Mod.IsSodApi) h.Mod.Own(h);              // SOD API's own service holds survive other mods' unloads
            // Off the main thread, the change is applied by the next Poll instead.
            if (MainThreadQueue.IsMain) Apply();
            return h;
        }

        static void Remove(Holder h)
        {
            lock (_lock) _holders.Remove(h);
            if (MainThreadQueue.IsMain) Apply();
        }

        /// <summary>Main thread, every frame; re-applies while anything is held or still engaged.</summary>
        internal static void Poll()
        {
            // After the last holder goes, Poll keeps running while any flag is still set, so the
            // undo still happens.
            if (!_mv && !_lk && !_cur && !_keys && Count == 0) return;
            Apply();
        }

        internal static void OnWorldUnloaded()
        {
            _player = IntPtr.Zero;
            // World-scoped claims resume independently in the next world.
            _mv = _lk = false;
            TextEntryService.OnWorldUnloaded();
            Holder[] orphaned;
            lock (_lock) { orphaned = _holders.ToArray(); _holders.Clear(); }
            foreach (var h in orphaned)
            {
                // Holders are marked Released here without going through Remove, so a later
                // Dispose from the mod does nothing.
                if (h.Released) continue;
                h.Released = true;
                h.Mod?.Disown(h);
                h.Mod?.Log.Once("capture-left:" + h.Reason, $"InputCapture '{h.Reason}' was still held when the world unloaded; SOD API released it.", LogLevel.Warning);
            }
            // The cursor flag is cleared without restoring the snapshot, because the next world
            // sets its own cursor.
            _cur = false;
            try { ApplyKeys(false); }
            catch (Exception e) { Kit.Self.Log.Once("capture-keys", "InputCapture: key blocking failed: " + Guard.Unwrap(e).Message, LogLevel.Warning); }
        }

        /// <summary>
        /// Re-applies the union of every holder's claims. Movement and look are switched off on
        /// the player's controller (their state is snapshotted when first engaged, trusted only if
        /// the game's UI was idle then) and given back when the last claim goes.
        /// </summary>
        static void Apply()
        {
            bool mv = false, lk = false, cur = false, keys = false;
            lock (_lock)
                foreach (var h in _holders) { mv |= h.Movement; lk |= h.Look; cur |= h.Cursor; keys |= h.Keys; }
            bool inWorld = GameState.WorldReady;
            bool busy = GameUiBusy();
            var p = inWorld ? Player.Instance : null;
            // Another player body: nothing is applied to it yet.
            var ptr = p != null ? p.Pointer : IntPtr.Zero;
            if (ptr != _player) { _player = ptr; _mv = _lk = false; }
            var fps = p != null ? SafeFps(p) : null;
            if (fps != null)
            {
                if (mv && !_mv) { _savedMove = fps.enableMovement; _moveWasPlain = !busy; _mv = true; }
                if (mv) { if (fps.enableMovement) fps.enableMovement = false; }
                else if (_mv) { _mv = false; if (!busy) fps.enableMovement = !_moveWasPlain || _savedMove; }
                if (lk && !_lk) { _savedLook = fps.enableLook; _lookWasPlain = !busy; _lk = true; }
                if (lk) { if (fps.enableLook) fps.enableLook = false; }
                else if (_lk) { _lk = false; if (!busy) fps.enableLook = !_lookWasPlain || _savedLook; }
            }
            ApplyCursor(cur, inWorld, busy);
            ApplyKeys(keys);
        }

        static void ApplyCursor(bool want, bool inWorld, bool uiBusy)
        {
            var ic = InputController.Instance;
            if (want)
            {
                if (!_cur)
                {
                    // The snapshot is taken only when the cursor is first engaged. _curWasPlain
                    // records whether the game UI was idle at that moment.
                    _savedCursorVisible = ic != null ? ic.cursorVisible : Cursor.visible;
                    _savedCursorLocked = Cursor.lockState == CursorLockMode.Locked;
                    _curWasPlain = !uiBusy;
                    _cur = true;
                }
                bool want_vis = true, want_lock = false;
                // The setters are called only when the state differs, so the per-frame Apply does
                // not poke the game every frame.
                if (Cursor.visible != want_vis || Cursor.lockState != (want_lock ? CursorLockMode.Locked : CursorLockMode.None)
                    || (ic != null && ic.cursorVisible != want_vis))
                {
                    // The game's cursor lock is set only in a world.
                    if (ic != null) { ic.SetCursorVisible(want_vis); if (inWorld) ic.SetCursorLock(want_lock); }
                    Cursor.visible = want_vis;
                    Cursor.lockState = want_lock ? CursorLockMode.Locked : CursorLockMode.None;
                }
            }
            else if (_cur)
            {
                _cur = false;
                // Restore only when the cursor is still ours: own UI open, desktop mode, or non-world. Otherwise the
                // game is already driving it and an old snapshot would fight.
                if (uiBusy || !inWorld || ic == null) return;
                // A snapshot taken while game UI was open is not trusted. In that case the cursor
                // goes back to hidden and locked, the in-world default.
                bool vis = _curWasPlain ? _savedCursorVisible : false;
                bool locked = _curWasPlain ? _savedCursorLocked : true;
                ic.SetCursorLock(locked);
                ic.SetCursorVisible(vis);
            }
        }

        static void ApplyKeys(bool want)
        {
            // With nothing engaged and nothing wanted, this returns early, so Release below always
            // pairs with an earlier Acquire.
            if (!want && !_keys) return;
            var ic = InterfaceController.Instance;
            if (want)
            {
                // Engage the game's input gate independently of SetPlayerTextInput.
                if (!_keys) { _keys = true; GameInputGate.Acquire(); }
                // The app-state flag still goes through the game's setter when it is off, so the game's own
                // bookkeeping stays in step.
                if (ic != null && !ic.playerTextInputActive) ic.SetPlayerTextInput(true);
            }
            else
            {
                _keys = false;
                GameInputGate.Release();
                if (ic != null && ic.playerTextInputActive && !UiGame.PopupActive)
                    ic.SetPlayerTextInput(false);       // leave it on when a real popup wants the gate
            }
        }

        static bool GameUiBusy()
        {
            try
            {
                // Any exception while probing counts as "not busy".
                if (UiGame.MenuActive || UiGame.PopupActive) return true;
                var ic = InterfaceController.Instance;
                if (ic != null && ic.desktopMode) return true;
                var dlg = InteractionController.Instance;
                if (dlg != null && dlg.dialogMode) return true;     // NPC dialog
            }
            catch { }
            return false;
        }

        static FirstPersonController SafeFps(Player p) { try { return p.fps; } catch { return null; } }

        /// <summary>
        /// Holders are cleared before Apply, so every claim is undone. Errors are ignored because
        /// the process is exiting.
        /// </summary>
        internal static void Shutdown()    // host process exiting; our tokens die with the process
        {
            lock (_lock) _holders.Clear();
            try { Apply(); }
            catch { }
        }

        /// <summary>
        /// Movement and look default to enabled when there is no snapshot.
        /// </summary>
        static bool _savedMove = true, _savedLook = true;
    }
}
