/*
 * Installs and removes the game hooks behind dialog support, under one lock. The dialog-chosen
 * event and custom options both need a hook before DialogController.ExecuteDialog, so that hook is
 * reference-counted and shared. The event adds a hook after ExecuteDialog, and custom options add
 * two hooks around InteractionController.RefreshDialogOptions. Each acquire rolls back what it
 * installed when any piece fails.
 */
using System;
using System.Reflection;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using static SodApi.Sod;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SodApi
{
    internal static class DialogHooks
    {
        /// <summary>
        /// _execBefore is shared and counted by _execUsers; _execAfter belongs to the event alone.
        /// </summary>
        private static HookHandle _execBefore;
        private static HookHandle _execAfter;
        private static int _execUsers;

        /// <summary>
        /// Throws InvalidOperationException carrying the hook outcome when either hook fails, after
        /// releasing the shared reference it took.
        /// </summary>
        internal static void AcquireEvent()
        {
            lock (_lock)
            {
                if (!AddExec(out string why))
                {
                    ReleaseExec();
                    throw new InvalidOperationException(why);
                }
                _execAfter = SharedHooks.Add(
                    Reflect.Method(typeof(DialogController), "ExecuteDialog", new[] { "dialog", "saysTo" }),
                    Kit.Self, "Dialogs.Chosen", DialogRuntime.ExecAfter, false);
                if (!_execAfter.IsInstalled)
                {
                    string detail = $"DialogController.ExecuteDialog: {_execAfter.Outcome} {_execAfter.Detail}";
                    _execAfter = null;
                    ReleaseExec();
                    throw new InvalidOperationException(detail);
                }
            }
        }

        internal static void ReleaseEvent()
        {
            lock (_lock)
            {
                // Acts only after a successful AcquireEvent, so the shared count drops once per
                // successful acquire.
                if (_execAfter == null) return;
                _execAfter.Dispose();
                _execAfter = null;
                ReleaseExec();
            }
        }

        // ---------- shared DialogController.ExecuteDialog reference ----------

        private static bool AddExec(out string detail)
        {
            detail = null;
            // The count rises even on failure, so every call must be paired with ReleaseExec. For
            // example, the first user moves it from 0 to 1 and installs the hook; a second moves
            // it from 1 to 2 and reuses that hook, failing if the first install failed.
            if (_execUsers++ > 0)
            {
                if (_execBefore != null && _execBefore.IsInstalled) return true;
                detail = "DialogController.ExecuteDialog could not be hooked";
                return false;
            }
            _execBefore = SharedHooks.Add(
                Reflect.Method(typeof(DialogController), "ExecuteDialog", new[] { "dialog", "saysTo" }),
                Kit.Self, "Dialogs.Choose", DialogRuntime.ExecBefore, true);
            if (_execBefore.IsInstalled) return true;
            detail = $"DialogController.ExecuteDialog: {_execBefore.Outcome} {_execBefore.Detail}";
            return false;
        }

        private static void ReleaseExec()
        {
            // Keeps the count from going below zero; the hook is disposed only when the count
            // falls from 1 to 0.
            if (_execUsers == 0) return;
            if (--_execUsers > 0) return;
            _execBefore?.Dispose();
            _execBefore = null;
        }

        internal static string CustomReason { get; private set; }
        /// <summary>
        /// Reports available until an AcquireCustom fails, and CustomReason then holds the first
        /// failing step.
        /// </summary>
        internal static bool CustomAvailable { get; private set; } = true;

        internal static void AcquireCustom()
        {
            lock (_lock)
            {
                // _custom stays set even after a failed install, so repeated calls return early
                // until ReleaseCustom clears it.
                if (_custom) return;
                _custom = true;
                MethodInfo refresh = Reflect.Method(typeof(InteractionController), "RefreshDialogOptions");
                _refreshBefore = SharedHooks.Add(refresh, Kit.Self, "Dialogs.Inject",
                    DialogRuntime.RefreshBefore, true);
                _refreshAfter = SharedHooks.Add(refresh, Kit.Self, "Dialogs.Clean",
                    DialogRuntime.RefreshAfter, false);
                _customExec = AddExec(out string execWhy);
                // Reports the first failure in install order: the pre-refresh hook, then the
                // post-refresh hook, then the shared ExecuteDialog hook.
                string failure = !_refreshBefore.IsInstalled
                    ? $"InteractionController.RefreshDialogOptions: {_refreshBefore.Outcome} {_refreshBefore.Detail}"
                    : !_refreshAfter.IsInstalled
                    ? $"InteractionController.RefreshDialogOptions: {_refreshAfter.Outcome} {_refreshAfter.Detail}"
                    : !_customExec ? execWhy : null;
                if (failure == null)
                {
                    CustomAvailable = true;
                    CustomReason = null;
                    return;
                }
                CustomAvailable = false;
                CustomReason = failure;
                Kit.Log?.LogWarning(
                    $"Dialogs: custom conversation options are unavailable on this game build ({failure}).");
                DropCustom();
            }
        }

        internal static void ReleaseCustom()
        {
            lock (_lock)
            {
                if (!_custom) return;
                _custom = false;
                DropCustom();
                CustomAvailable = true;
                CustomReason = null;
            }
        }

        private static void DropCustom()
        {
            _refreshBefore?.Dispose();
            _refreshAfter?.Dispose();
            _refreshAfter = null;
            _refreshBefore = null;
            // Releases the shared hook only when AddExec succeeded for custom options.
            if (_customExec) ReleaseExec();
            _customExec = false;
        }

        private static HookHandle _refreshBefore;
        private static HookHandle _refreshAfter;
        private static bool _custom;
        private static bool _customExec;
        /// <summary>
        /// Guards all hook state, since the event and custom paths share _execUsers.
        /// </summary>
        private static readonly object _lock = new object();
    }
}
