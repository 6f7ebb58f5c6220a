using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SodApi;

public static partial class Sod
{
    /// <summary>Player-facing UI: notifications, headers, captions, popups and toasts.
    /// Every call attributes to the calling mod.</summary>
    public static class Hud
    {
        /// <summary>A notification in the given style.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Notify(LocalizedText text, NotifyStyle style = NotifyStyle.Info, Audience to = default) =>
            HudService.Send(Caller(Assembly.GetCallingAssembly()), HudService.Kind.Notify, text, style, null, null, 0f, to);

        /// <summary>Convenience: a notification with plain text.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Notify(string text, NotifyStyle style = NotifyStyle.Info, Audience to = default) =>
            HudService.Send(Caller(Assembly.GetCallingAssembly()), HudService.Kind.Notify, (LocalizedText)text, style, null, null, 0f, to);

        /// <summary>A notification with an icon; <paramref name="color"/> optionally tints it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Notify(LocalizedText text, HudIcon icon, Color? color = null, Audience to = default) =>
            HudService.Send(Caller(Assembly.GetCallingAssembly()), HudService.Kind.Notify, text, NotifyStyle.Info, icon, color, 0f, to);

        /// <summary>A header line.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Header(LocalizedText text, Audience to = default) =>
            HudService.Send(Caller(Assembly.GetCallingAssembly()), HudService.Kind.Header, text, NotifyStyle.Info, null, null, 0f, to);

        /// <summary>Big location caption shown for <paramref name="seconds"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShowLocationText(LocalizedText text, float seconds = 4f, Audience to = default) =>
            HudService.Send(Caller(Assembly.GetCallingAssembly()), HudService.Kind.Location, text, NotifyStyle.Info, null, null, seconds, to);

        /// <summary>A spoken caption for the local player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Say(LocalizedText text, float seconds = 0f) =>
            HudService.Send(Caller(Assembly.GetCallingAssembly()), HudService.Kind.Say, text, NotifyStyle.Info, null, null, seconds, Audience.Local);

        /// <summary>A popup with named buttons; <paramref name="onResult"/> receives the
        /// 0-based index of the chosen button.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static PopupHandle Popup(LocalizedText title, LocalizedText text, LocalizedText[] buttons,
            Action<int>? onResult = null) =>
            PopupService.Open(Caller(Assembly.GetCallingAssembly()), title, text, buttons, onResult, false, null, null);

        /// <summary>Convenience: plain-text buttons.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static PopupHandle Popup(LocalizedText title, LocalizedText text, string[] buttons,
            Action<int>? onResult = null) =>
            PopupService.Open(Caller(Assembly.GetCallingAssembly()), title, text, PopupService.ToLocalized(buttons), onResult, false, null, null);

        /// <summary>One-button message ("OK").</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static PopupHandle Message(LocalizedText title, LocalizedText text, Action? onClosed = null,
            LocalizedText? ok = null) =>
            PopupService.Open(Caller(Assembly.GetCallingAssembly()), title, text, new LocalizedText[] { ok ?? PopupService.Ok },
                onClosed == null ? null : new Action<int>(_ => onClosed()), false, null, null);

        /// <summary>Yes/No — <paramref name="onResult"/> receives the answer.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static PopupHandle Confirm(LocalizedText title, LocalizedText text, Action<bool> onResult,
            LocalizedText? yes = null, LocalizedText? no = null) =>
            PopupService.Open(Caller(Assembly.GetCallingAssembly()), title, text, new LocalizedText[] { no ?? PopupService.No, yes ?? PopupService.Yes },
                onResult == null ? null : new Action<int>(i => onResult(i == 1)), false, null, null);

        /// <summary>A line entry: button 0 = Cancel (<paramref name="onCancel"/>), button 1 =
        /// Confirm (<paramref name="onSubmit"/> with the typed line).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static PopupHandle Prompt(LocalizedText title, LocalizedText text, Action<string> onSubmit,
            string initial = "", Action? onCancel = null) =>
            PopupService.Open(Caller(Assembly.GetCallingAssembly()), title, text, new LocalizedText[] { PopupService.Cancel, PopupService.Confirm},
                null, true, initial, (onSubmit, onCancel));

        /// <summary>Brief transient notification, resolved in the current language. Off the
        /// main thread it is posted to it. Null text is dropped.</summary>
        public static void Toast(LocalizedText? text, NotifyStyle style = NotifyStyle.Info, float seconds = 0f)
        {
            // Null is dropped before the thread check, so nothing gets queued for it.
            if (text == null) return;
            // Off the main thread the call is queued under Kit.Self, not the calling mod. It
            // re-enters Toast on the main thread with the same text, style and seconds, and the
            // null check passes again.
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => Toast(text, style, seconds)); return; }

            // The language is read when the toast is shown on the main thread, not when Toast was
            // called. If Resolve throws, null is passed on in place of the exception.
            string? resolved;
            try { resolved = text?.Resolve(TextRegistry.Language); } catch { resolved = null; }
            KitToast.Show(resolved, style, 1f, seconds);
        }

        /// <summary>True while a popup is open (main thread only).</summary>
        public static bool IsPopupOpen => MainThreadQueue.IsMain && UiGame.PopupActive;

        /// <summary>
        /// The assembly must come from GetCallingAssembly in the public NoInlining method. Calling
        /// it inside this helper would return this library's own assembly and attribute every
        /// notice and popup to it.
        /// </summary>
        private static ModContext Caller(Assembly asm) => ModRegistry.ForAssembly(asm);
    }
}
