using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace SodApi
{
    /// <summary>
    /// One rebindable hotkey: a handle returned by ModHotkeys.Register.
    ///
    /// `Pressed` fires from the shared hotkey poller on the main thread, once,
    /// when the combination has just the RIGHT modifier state (a plain C fires on
    /// "C" alone, not Ctrl+C).
    /// </summary>
    public sealed class Hotkey
    {
        internal KeySpec Parsed;
        internal bool DownCached;
        /// <summary>
        /// -1 never equals Time.frameCount, so the first probe after construction or after Apply
        /// always evaluates instead of reading DownCached.
        /// </summary>
        internal int EvalFrame = -1;
        internal Subscription Callback;
        internal System.Collections.Generic.List<string> ConflictList = new System.Collections.Generic.List<string>();
        private readonly SodEvent<HotkeyPressedArgs> _pressed;
        private EventHandler _entryHandler;

        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        internal Hotkey(ModContext mod, string id, string defaultSpec, LocalizedText label)
        {
            Mod = mod;
            Id = id;
            Label = label ?? (LocalizedText)id;
            // Only the normalized text of a parsable default is kept; an unparsable default is
            // stored as an empty string, not as the raw text.
            DefaultSpec = KeySpec.TryParse(defaultSpec, out var ds) ? ds.Text : "";
            _pressed = new SodEvent<HotkeyPressedArgs>(mod.Name + ": Hotkey '" + id + "'.Pressed", null, null);
        }

        public ModContext Mod { get; }
        public string Id { get; }
        public LocalizedText Label { get; }
        public string DefaultSpec { get; }
        public string Spec => Parsed.Text;
        public ConfigEntry<string> Entry { get; private set; }
        public bool IsBound => !Parsed.IsNone;
        public HotkeyAllow Allow { get; set; }
        /// <summary>True on the main thread when this combination fired this frame.</summary>
        public bool IsDown => HotkeyService.IsDown(this);
        /// <summary>True on the main thread while this combination's key is held.</summary>
        public bool IsHeld => HotkeyService.IsHeld(this);
        public SodEvent<HotkeyPressedArgs> Pressed
        {
            get => _pressed;
            set { /* read-only event handle; assignment is a no-op */ }
        }
        public IReadOnlyList<string> Conflicts => ConflictList;

        /// <summary>
        /// Sets the combination, e.g. Rebind("Ctrl+Shift+F5"). The text is
        /// validated; an invalid string is rejected (returns false) and the
        /// bound hotkey keeps its current value and its config entry.
        /// </summary>
        public bool Rebind(string spec)
        {
            // Invalid text returns before Entry or Parsed is touched, so nothing changes.
            if (!KeySpec.TryParse(spec, out var parsed)) return false;
            if (Entry != null)
            {
                // Writing the entry fires its SettingChanged handler, which applies the value.
                if (Entry.Value != parsed.Text) Entry.Value = parsed.Text;
                else Apply(parsed);   // already holds this text (settings sync would not raise the event)
            }
            else Apply(parsed);
            return true;
        }

        public void Reset() => Rebind(DefaultSpec);

        public override string ToString() => $"{Mod.Name}: {Id} = {(IsBound ? Spec : "none")}";

        internal void Bind(ConfigFile cfg)
        {
            if (cfg == null)
            {
                // No config file: the default is applied and never persisted; Entry stays null, so
                // Rebind applies directly.
                Apply(Parse(DefaultSpec));
                return;
            }
            Entry = cfg.Bind("Hotkeys", ModSettings.Clean(Id), DefaultSpec,
                (Label?.English ?? Id) + ". Format: Ctrl+Shift+F5, Alt+1, Num5; empty = no key.");
            // Kept in a field so Unhook can detach this exact delegate.
            _entryHandler = (s, e) => Apply(Parse(Entry.Value));
            Entry.SettingChanged += _entryHandler;
            // The handler covers only later changes; the value the entry holds now is applied
            // here.
            Apply(Parse(Entry.Value));
        }

        internal void Unhook()
        {
            if (Entry != null && _entryHandler != null) Entry.SettingChanged -= _entryHandler;
            _entryHandler = null;
        }

        private KeySpec Parse(string text)
        {
            if (KeySpec.TryParse(text, out var s)) return s;
            // Only the applied spec falls back; the invalid text stays in the config entry.
            Mod.Log.Warning($"Hotkey '{Id}': '{text}' is not a valid key combination; using the default '{DefaultSpec}'.");
            return KeySpec.TryParse(DefaultSpec, out var d) ? d : KeySpec.None;
        }

        private void Apply(KeySpec s)
        {
            Parsed = s;
            // Forces re-evaluation, so a rebind within a frame does not return the cached result
            // for the old key.
            EvalFrame = -1;
            HotkeyService.MarkDirty();
            // Runs during Bind too, before ModHotkeys has stored or registered this hotkey.
            SettingsHub.OnHotkeyChanged(this);
        }

        internal RowModel CreateRow()
        {
            return new RowModel
            {
                Kind = RowKind.Hotkey, Label = Label, Owner = Mod, Hotkey = this,
                GetText = () => Spec,
                SetText = s => Rebind(s),
                DefaultText = DefaultSpec,
                Suffix = () => ConflictList.Count > 0 ? " (!)" : "",
                ExtraTip = () => ConflictList.Count > 0 ? KitText.ConflictWith.Resolve() + " " + string.Join(", ", ConflictList) : null,
            };
        }

        internal void Fire()
        {
            var e = new HotkeyPressedArgs { Hotkey = this }.Stamp(Origin.Local, PlayerRef.Local, true);
            _pressed.Raise(e);
        }

        // Exposed for the poller (no handler => no per-frame cost).
        internal bool HasSubscribers => _pressed.HasSubscribers;
    }
}
