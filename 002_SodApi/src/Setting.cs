using System;
using BepInEx.Configuration;

namespace SodApi {
    /// <summary>Non-generic view of a declared setting.</summary>
    public abstract class Setting {
        internal readonly SettingKind Kind;
        internal ModSettings Owner;
        internal string EntryKey;
        public abstract bool IsBound { get; }
        /// <summary>True while a value received from the host applies on this client.</summary>
        public abstract bool HasHostValue { get; }
        public abstract Type ValueType { get; }
        public abstract object BoxedValue { get; set; }
        public abstract object BoxedDefault { get; }
        public abstract ConfigEntryBase EntryBase { get; }
        /// <summary>The current value as text.</summary>
        public abstract string Display { get; }
        /// <summary>Back to the default value.</summary>
        public abstract void Reset();

        internal abstract void Bind(ModSettings owner, ConfigFile cfg, string section, string entryKey, string declaredKey);
        internal abstract string Serialize();              // normalized BepInEx string
        internal abstract void ApplyHost(string serialized, Origin origin);  // apply a host value
        internal abstract void ClearHost();                // back to the local value
        internal abstract RowModel CreateRow();
        internal abstract void Unhook();

        /// <summary>Whether the settings hub renders this setting's row right now.</summary>
        public bool Visible { get; set; } = true;

        /// <summary>
        /// A null label becomes an empty caption; the tooltip may stay null.
        /// </summary>
        private protected Setting(LocalizedText label, LocalizedText tooltip, Sync sync, SettingKind kind) {
            Label = label ?? ""; Tooltip = tooltip; Sync = sync; Kind = kind;
        }
        /// <summary>The owning mod.</summary>
        public ModContext Mod { get; private protected set; }
        public string Key { get; private protected set; }
        /// <summary>The BepInEx section this setting's entry lives under.</summary>
        public string Section { get; private protected set; }

        /// <summary>The row's caption.</summary>
        public LocalizedText Label { get; }
        public LocalizedText Tooltip { get; }
        public Sync Sync { get; }

        /// <summary>True on a co-op client for a setting whose value follows the host.</summary>
        public bool IsLockedByHost => EffectiveSync == Sync.Host && Sod.Session.IsClient;

        /// <summary>The sync actually used: local unless the setting follows the host and the mod's
        /// co-op mode is set.</summary>
        internal Sync EffectiveSync => Sync != Sync.Host || Mod != null && Mod.Coop == default
            ? Sync.Local : Sync.Host;

        /// <summary>
        /// Clean turns newlines in section and entry names into "_", so the "\n" separator never
        /// occurs inside either part and each key is unambiguous.
        /// </summary>
        internal string SyncKey => Section + "\n" + EntryKey;

        public override string ToString() => Key + " = " + Display;
    }
}
