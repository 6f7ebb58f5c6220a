using System;
using BepInEx.Logging;
using UnityEngine;

namespace SodApi
{
    /// <summary>
    /// Main-thread text entry (last layer of <see cref="Hud"/>): routes typing into a managed string and
    /// releases on Submit/Cancel or unload.
    /// </summary>
    public sealed class TextEntry : IDisposable
    {
        internal readonly ModContext Owner;
        internal IDisposable Capture;
        internal Action<string> Submitted;
        internal Action Cancelled;
        string _text;

        /// <summary>
        /// An entry is active from construction until the service ends it.
        /// </summary>
        public bool IsActive { get; internal set; } = true;

        internal TextEntry(ModContext owner, string initial, int maxLength)
        {
            Owner = owner ?? Kit.Self;
            // A maxLength of zero or less falls back to 256. This must be set before Clip below,
            // which reads it.
            MaxLength = maxLength <= 0 ? 256 : maxLength;
            _text = Clip(initial ?? "");
        }

        /// <summary>
        /// Starts a managed text entry: shows <paramref name="initial"/> in an editable field, routes typing
        /// to it, releases on Submit/Cancel or unload, and calls back. <paramref name="blockGameInput"/> also
        /// stops the game's hotkeys from reacting to the typed characters.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static TextEntry Begin(string initial = "", Action<string> onSubmit = null, Action onCancel = null,
            int maxLength = 256, bool blockGameInput = true)
            => TextEntryService.Begin(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), initial, onSubmit, onCancel, maxLength, blockGameInput);

        /// <summary>The entry accepting typing right now, or null.</summary>
        public static TextEntry Current => TextEntryService.Current;

        public string Text
        {
            get => _text;
            // Null becomes empty and the value is clipped. Setting Text does not raise OnChanged.
            set { _text = Clip(value ?? ""); }
        }
        /// <summary>
        /// Lowering MaxLength does not shorten the current text until Text is set again.
        /// </summary>
        public int MaxLength { get; set; }
        public Action<string> OnChanged { get; set; }

        public void Submit() => TextEntryService.End(this, submit: true, silent: false);
        public void Cancel() => TextEntryService.End(this, submit: false, silent: false);
        /// <summary>
        /// Dispose releases silently. Neither onSubmit nor onCancel runs.
        /// </summary>
        public void Dispose() => TextEntryService.End(this, submit: false, silent: true);   // silent release, no callbacks

        internal string Clip(string s) => s.Length > MaxLength ? s.Substring(0, MaxLength) : s;

        internal void Changed()
        {
            // The delegate is read once, so a concurrent reset of OnChanged cannot null it between
            // the check and the call.
            var cb = OnChanged;
            if (cb != null) Owner.Site("TextEntry changed").Invoke(cb, _text);
        }
    }
}
