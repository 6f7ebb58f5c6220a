using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SodApi {
    /// <summary>
    /// The declarative settings surface for one mod. Declare typed <see cref="Setting{T}"/>s in the mod's
    /// Init - each one appears in the in-game settings hub, persists to BepInEx config and may follow
    /// the co-op host's value. No settings UI is hand-built: the hub renders the declared list and
    /// redraws whenever the list changes.
    /// </summary>
    public sealed class ModSettings : IDisposable {
        readonly SodEvent<SettingChangedArgs> _changed;
        ConfigFile _ownCfg;
        internal int Version;                       // bumps on any schema change; the hub redraws on it
        internal LocalizedText TitleText, DescriptionText;
        /// <summary>
        /// Keys compare case-insensitively, so "Enabled" and "enabled" are the same setting: a
        /// second declaration returns the first one or throws.
        /// </summary>
        readonly Dictionary<string, Setting> _byKey = new Dictionary<string, Setting>(StringComparer.OrdinalIgnoreCase);
        readonly List<Setting> _all = new List<Setting>();
        readonly Dictionary<Type, SettingsPage> _pages = new Dictionary<Type, SettingsPage>();
        string _section = "General";                // default section for declarations
        internal readonly List<Item> Items = new List<Item>();  // ordered layout, rows + header + status

        internal ModSettings(ModContext mod) {
            Mod = mod;
            // The event name carries the mod name, so events from different mods stay distinct.
            _changed = new SodEvent<SettingChangedArgs>(mod.Name + ": Settings.Changed", null, null);
        }

        public ModContext Mod { get; }
        /// <summary>Hide or show this mod's whole settings section.</summary>
        public bool Visible { get; set; } = true;
        /// <summary>The mod's own BepInEx config file when it owns one; otherwise a dedicated
        /// <c>&lt;Id&gt;.cfg</c> in the BepInEx config folder.</summary>
        public ConfigFile File => Mod.Config ?? _ownCfg ?? (_ownCfg = new ConfigFile(
            Path.Combine(Paths.ConfigPath, ModContext.SafeFileName(Mod.Id) + ".cfg"), saveOnInit: true));
        /// <summary>
        /// Returns a copy, so callers cannot change the registry, and they may enumerate it while
        /// more settings are being declared.
        /// </summary>
        public IReadOnlyList<Setting> All => _all.ToArray();
        /// <summary>Fires on any change of one of this mod's settings.</summary>
        public SodEvent<SettingChangedArgs> Changed { get => _changed; set { } }

        /// <summary>Sets the header at the top of this mod's section and, when given, its description:
        /// <code>
        /// Settings.Title("My Mod", LocalizedText.Of("Cleaning out of the box", "Reines Haus per Knopfdruck"));
        /// </code></summary>
        public ModSettings Title(LocalizedText title, LocalizedText description = null) {
            // A null description keeps the previous one rather than clearing it.
            TitleText = title; if (description != null) DescriptionText = description; Touch(); return this;
        }
        /// <summary>Sets just the description line:
        /// <code>
        /// Settings.Description(LocalizedText.Of("Anyone may clean, never at the same time as you."));
        /// </code></summary>
        public ModSettings Description(LocalizedText text) { DescriptionText = text; Touch(); return this; }
        /// <summary>Bind following declarations to this BepInEx config section (default: "General"):
        /// <code>
        /// Settings.Section("Cleaning");     // everything below lands under [Cleaning]
        /// Settings.Toggle("Enabled", false, "Enabled");
        /// </code></summary>
        public ModSettings Section(string cfgSection) { if (!string.IsNullOrWhiteSpace(cfgSection)) _section = Clean(cfgSection); return this; }
        /// <summary>A header row above the next declaration.</summary>
        public ModSettings Header(LocalizedText text) { var t = text ?? ""; Items.Add(new Item { Row = () => new RowModel { Kind = RowKind.Header, Label = t, Owner = Mod } }); Touch(); return this; }
        /// <summary>A command button; <paramref name="onClick"/> runs guarded by the mod's error handling:
        /// <code>
        /// Settings.Button("Start", () => Cleaning.Start("hub"));
        /// Settings.Button("Cancel", () => Cleaning.Cancel(), LocalizedText.Of("Cancel cleaning"));
        /// </code>
        /// </summary>
        public ModSettings Button(LocalizedText label, Action onClick, LocalizedText tooltip = null) {
            // The label is captured once, so the row caption and the error-site name in the click
            // handler use the same text.
            var l = label ?? "";
            // Row is a factory that builds a fresh RowModel each time it is called, not a cached
            // row.
            Items.Add(new Item { Content = true, Row = () => new RowModel { Kind = RowKind.Button, Label = l,
                Tooltip = tooltip, Owner = Mod,
                Click = () => { if (onClick != null) Mod.Try("Settings button '" + l.English + "'", onClick); }
            } });
            Touch(); return this;
        }
        /// <summary>A live status line (delegate-backed):
        /// <code>
        /// Settings.Status(() =&gt; Cleaning.Status);
        /// </code></summary>
        public ModSettings Status(LocalizedText text) => Status(() => text?.Resolve(TextRegistry.Language) ?? "");
        public ModSettings Status(Func<string> text) {
            // Safe is applied once here, so every refresh of the status line goes through the same
            // guarded wrapper.
            Items.Add(new Item { Content = true, Row = () => new RowModel { Kind = RowKind.Status, Owner = Mod, Text = Safe(text) } });
            Touch(); return this;
        }
        /// <summary>A status line shown as "label: value"; the value refreshes like any status line.</summary>
        public ModSettings Status(LocalizedText label, Func<string> value) {
            var l = label ?? ""; var v = Safe(value);
            // The label is resolved on every call, so a language change shows on the next refresh.
            Items.Add(new Item { Content = true, Row = () => new RowModel { Kind = RowKind.Status, Owner = Mod, Text = () => l.Resolve() + ": " + v() } });
            Touch(); return this;
        }

        // ---------------------------------------------------------------------- declarations

        /// <summary>
        /// A toggle row. The key is the BepInEx entry key; "Section.Key" uses that section
        /// instead of the current one:
        /// <code>
        /// Settings.Toggle("Enabled", false, "Enabled");
        /// </code></summary>
        public Setting<bool> Toggle(string key, bool def, LocalizedText label, LocalizedText tooltip = null, Sync sync = Sync.Host) =>
            Declare(key, SettingFactory.Toggle(def, label, tooltip, sync));

        /// <summary>A stepped integer row:
        /// <code>
        /// Settings.Int("Volume", 100, LocalizedText.Of("Volume", "Lautstärke"), 0, 100, 10);
        /// </code></summary>
        public Setting<int> Int(string key, int def, LocalizedText label,
            int min, int max, int step = 1, LocalizedText tooltip = null, Sync sync = Sync.Host, string format = null) =>
            Declare(key, SettingFactory.Int(def, label, min, max, step, tooltip, sync, format));

        /// <summary>A stepped float row; format is a .NET numeric format:
        /// <code>
        /// Settings.Float("Pitch", 1f, LocalizedText.Of("Pitch", "Tonhöhe"), 0.8f, 1.2f, 0.05f, "0.##");
        /// </code></summary>
        public Setting<float> Float(string key, float def, LocalizedText label,
            float min, float max, float step = 0f, string format = "0.##", LocalizedText tooltip = null, Sync sync = Sync.Host) =>
            Declare(key, SettingFactory.Float(def, label, min, max, step, format, tooltip, sync));

        /// <summary>
        /// An enum choice row; <paramref name="labels"/> optionally gives captions per enum value.
        /// </summary>
        public Setting<TEnum> Choice<TEnum>(string key, TEnum def, LocalizedText label,
            LocalizedText tooltip = null, Sync sync = Sync.Host, IReadOnlyDictionary<TEnum, LocalizedText> labels = null)
            where TEnum : struct, Enum => Declare(key, SettingFactory.Choice(def, label, tooltip, sync, labels));

        /// <summary>
        /// A free-text choice: null entries and case-insensitive duplicates are removed, an empty list
        /// falls back to the default as the only option, and a default that is not among the options
        /// is replaced by the first option.
        /// </summary>
        public Setting<string> Choice(string key, string def, string[] options, LocalizedText label,
            LocalizedText tooltip = null, Sync sync = Sync.Host, LocalizedText[] optionLabels = null)
            => Declare(key, SettingFactory.Choice(def, options, label, tooltip, sync, optionLabels, Mod));

        /// <summary>A free-text (single-line) value.</summary>
        public Setting<string> Text(string key, string def, LocalizedText label, LocalizedText tooltip = null, Sync sync = Sync.Host)
            => Declare(key, SettingFactory.Text(def, label, tooltip, sync));

        /// <summary>
        /// Declares a whole <see cref="SettingsPage"/>: its Setting and PageHeader fields bind in declaration
        /// order (base classes first) under the page's Section, or the current section when it has none.
        /// A field whose key is already taken is prefixed with the page type's name. Calling Page&lt;T&gt;
        /// again for the same type returns the first instance unchanged.
        /// </summary>
        public TPage Page<TPage>(LocalizedText title = null) where TPage : SettingsPage {
            // A repeat call ignores the new title and binds nothing again.
            if (_pages.TryGetValue(typeof(TPage), out var existing)) return (TPage)existing;
            // nonPublic allows private or protected parameterless constructors; a page type
            // without any parameterless constructor makes this throw.
            var page = (TPage)Activator.CreateInstance(typeof(TPage), nonPublic: true);
            // The page is registered before its fields bind.
            _pages[typeof(TPage)] = page;
            if (title != null) {
                // The title becomes the mod title only while none is set and nothing has been
                // declared yet; otherwise it becomes a header row at this position.
                if (TitleText == null && Items.Count == 0) TitleText = title; else Header(title);
            }
            string sec = page.SectionName != null ? Clean(page.SectionName) : _section;
            foreach (var f in PageFields(typeof(TPage))) {
                // A field whose value cannot be read is skipped instead of failing the whole page.
                object v; try { v = f.GetValue(page); } catch { continue; }
                var key = FieldKey(f);
                if (v is PageHeader h) { Header(h.Text); continue; }
                if (v is Setting s) {
                    // A Setting instance that is already bound, for example one shared with
                    // another page, keeps its first binding and gets no second row.
                    if (s.IsBound) continue;
                    string secOverride = sec;
                    // On a clash, field "Enabled" on page MyPage becomes key "MyPage.Enabled", and
                    // its entry "Enabled" goes under section [MyPage].
                    if (_byKey.ContainsKey(key)) { secOverride = Clean(typeof(TPage).Name); key = secOverride + "." + key; }
                    DeclareBoxed(s, key, secOverride);
                }
            }
            // Settings is assigned before OnBound, so OnBound can use page.Settings.
            page.Settings = this;
            // An exception thrown from OnBound goes to the mod's error handling and does not abort
            // the bind.
            Mod.Try(typeof(TPage).Name + ".OnBound", () => page.CallOnBound(this));
            Touch();
            return page;
        }

        // ---------------------------------------------------------------------- lookup

        /// <summary>A declared setting by key, or null.</summary>
        public Setting Find(string key) =>
            key != null && _byKey.TryGetValue(key, out var s) ? s : null;
        /// <summary>
        /// Returns null both for an unknown key and for a key declared with a different value type.
        /// </summary>
        public Setting<T> Get<T>(string key) => Find(key) as Setting<T>;

        // ---------------------------------------------------------------------- maintenance

        /// <summary>Restore every declared setting to its default; settings locked by the host keep
        /// their value.</summary>
        public void ResetAll() { foreach (var s in _all.Where(s => !s.IsLockedByHost)) s.Reset(); }

        /// <summary>Opens this mod's settings page; false when not on the main thread or the hub declines.</summary>
        public bool Open() => MainThreadQueue.IsMain && SettingsHub.Open(Mod);  // click action on the main thread only

        Setting<T> Declare<T>(string key, Setting<T> s) {
            // Keys are trimmed, so " Enabled " and "Enabled" name the same setting.
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Setting key must not be empty.", nameof(key));
            key = key.Trim();
            // Redeclaring a key with the same type returns the first setting; the new default,
            // label and range are ignored.
            if (_byKey.TryGetValue(key, out var existing))
                return existing is Setting<T> e ? e
                    : throw new ArgumentException($"Setting '{key}' is already declared as {existing.ValueType.Name}.", nameof(key));
            DeclareBoxed(s, key, null);
            return s;
        }

        void DeclareBoxed(Setting s, string key, string sectionOverride) {
            // "Section.Key" in the key sets the BepInEx section unless a section is forced
            string sec, ek;
            // Only the first dot splits the key: "A.B.C" gives section A and entry "B.C". A
            // leading or trailing dot, as in ".Key" or "Key.", does not split.
            int dot = key.IndexOf('.');
            if (sectionOverride == null && dot > 0 && dot < key.Length - 1) {
                sec = Clean(key.Substring(0, dot));
                ek = Clean(key.Substring(dot + 1));
            } else {
                sec = sectionOverride ?? _section;
                // With a forced section, any "Prefix." is dropped from the entry key:
                // "MyPage.Enabled" becomes entry "Enabled" under the forced section.
                ek = Clean(dot > 0 && sectionOverride != null ? key.Substring(dot + 1) : key);
            }
            // Bind runs before registration, so a Bind that throws leaves no key, list entry or
            // row behind.
            s.Bind(this, File, sec, ek, key);
            _byKey[key] = s; _all.Add(s);
            // Visibility is checked each time the row is built, so toggling Visible needs no
            // redeclaration.
            Items.Add(new Item { Setting = s, Row = () => s.Visible ? s.CreateRow() : null });
            Touch();
            // A newly declared setting is broadcast at once.
            SettingsSync.Broadcast(s);
        }

        internal void RaiseChanged(Setting s, object value, object prev, Origin origin, PlayerRef by, bool auth) {
            // Without subscribers nothing is raised and no args object is allocated.
            if (!_changed.HasSubscribers) return;   // skip the args allocation nobody sees
            _changed.Raise(new SettingChangedArgs { Setting = s, Value = value, Previous = prev }.Stamp(origin, by, auth));
        }

        /// <summary>
        /// A setting counts only while visible, and headers have Content false, so a section
        /// holding only headers or hidden settings has no rows.
        /// </summary>
        internal bool HasRows => Visible && Items.Any(i => i.Setting != null ? i.Setting.Visible : i.Content);
        /// <summary>
        /// Every layout change bumps Version and notifies the hub so it redraws.
        /// </summary>
        void Touch() { Version++; SettingsHub.OnSchemaChanged(); }

        /// <summary>
        /// A null delegate shows an empty line.
        /// </summary>
        Func<string> Safe(Func<string> f) {
            if (f == null) return () => "";
            var site = Mod.Site("Settings status");
            // An exception or a null result also gives an empty line; the error site is created
            // once per wrapper, not once per refresh.
            return () => site.TryInvoke(f, out var v) ? v ?? "" : "";
        }

        /// <summary>
        /// Settings are unhooked but stay registered.
        /// </summary>
        public void Dispose() { foreach (var s in _all) s.Unhook(); }

        internal static string Clean(string s) {
            // Null or empty becomes "_". Whitespace-only input trims to an empty string, which is
            // why Section rejects it first.
            if (string.IsNullOrEmpty(s)) return "_";
            var c = s.Trim().ToCharArray();
            // Characters that carry meaning in a config file line (=, newline, tab, backslash,
            // quotes and brackets) become "_": "My=Key" becomes "My_Key".
            for (int i = 0; i < c.Length; i++) if ("=\n\t\\\"'[]".IndexOf(c[i]) >= 0) c[i] = '_';
            return new string(c);
        }

        // ---- page help ------------------------------------------------------

        internal sealed class Item {
            public Func<RowModel> Row;        // one setting, one command button, one header, or one status
            public Setting Setting;           // null for header, button and status rows
            public bool Content;              // for rows without a setting: counts as content (headers do not)
        }
        // ---- page field collector -------------------------------------------

        static IEnumerable<FieldInfo> PageFields(Type t) {
            var chain = new List<Type>();
            // Inserting at the front puts base classes first. The walk stops at SettingsPage, so
            // its own members never become rows.
            for (var b = t; b != null && b != typeof(SettingsPage) && b != typeof(object); b = b.BaseType) chain.Insert(0, b);
            foreach (var level in chain)               // base classes declared FIRST
                foreach (var f in level.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                                      .OrderBy(f => f.MetadataToken)) yield return f;
        }   // pages are plain C# classes; field order = row order

        /// <summary>Maps an auto-property's <c>&lt;Name&gt;k__BackingField</c> to the property name;
        /// other fields keep their own name.</summary>
        static string FieldKey(FieldInfo f) {
            var n = f.Name;
            // "<Volume>k__BackingField" maps to "Volume"; a name starting "<>" has e == 1 and
            // keeps its full name.
            if (n.Length > 0 && n[0] == '<') { int e = n.IndexOf('>'); if (e > 1) return n.Substring(1, e - 1); }
            return n;
        }
    }

    /// <summary>
    /// Inherit a typed settings page, declare typed Setting&lt;T&gt; fields, then Settings.Page&lt;YourPage&gt;()
    /// binds them. Override Section for its own BepInEx section; use Header(...) in a field initializer
    /// for header rows.
    /// </summary>
    public abstract class SettingsPage {
        /// <summary>The ModSettings this page is bound to.</summary>
        public ModSettings Settings { get; internal set; }
        /// <summary>The BepInEx section of the page's entries; null uses the current section.</summary>
        protected virtual string Section => null;
        /// <summary>Called after a successful Page&lt;T&gt; bind.</summary>
        protected virtual void OnBound(ModSettings settings) { }
        internal string SectionName => Section;
        internal void CallOnBound(ModSettings s) => OnBound(s);

        protected static Setting<bool> Bool(bool def, LocalizedText label, LocalizedText tooltip = null, Sync sync = Sync.Host)
            => SettingFactory.Toggle(def, label, tooltip, sync);
        protected static Setting<int> Int(int def, LocalizedText label, int min, int max, int step = 1,
            LocalizedText tooltip = null, Sync sync = Sync.Host, string format = null)
            => SettingFactory.Int(def, label, min, max, step, tooltip, sync, format);
        protected static Setting<float> Float(float def, LocalizedText label, float min, float max, float step = 0f, string format = "0.##",
            LocalizedText tooltip = null, Sync sync = Sync.Host)
            => SettingFactory.Float(def, label, min, max, step, format, tooltip, sync);
        protected static Setting<TEnum> Choice<TEnum>(TEnum def, LocalizedText label, LocalizedText tooltip = null,
            Sync sync = Sync.Host, IReadOnlyDictionary<TEnum, LocalizedText> labels = null)
            where TEnum : struct, Enum => SettingFactory.Choice(def, label, tooltip, sync, labels);
        protected static Setting<string> Choice(string def, string[] options, LocalizedText label,
            LocalizedText tooltip = null, Sync sync = Sync.Host, LocalizedText[] optionLabels = null)
                     => SettingFactory.Choice(def, options, label, tooltip, sync, optionLabels, null);
        protected static Setting<string> Text(string def, LocalizedText label, LocalizedText tooltip = null, Sync sync = Sync.Host)
            => SettingFactory.Text(def, label, tooltip, sync);

        /// <summary>A header row in this page (rendered where the field is declared).</summary>
        protected static PageHeader Header(LocalizedText text) => new PageHeader(text);
    }
    /// <summary>A settings-page header row.</summary>
    public sealed class PageHeader {
        /// <summary>
        /// A null text becomes an empty header.
        /// </summary>
        internal PageHeader(LocalizedText text) { Text = text ?? ""; }
        public LocalizedText Text { get; }
    }

    /// <summary>Creates the typed settings used by declarations and pages.</summary>
    internal static class SettingFactory {
        internal static Setting<bool> Toggle(bool def, LocalizedText label, LocalizedText tooltip, Sync sync)
            => new Setting<bool>(def, label, tooltip, sync, SettingKind.Toggle);

        internal static Setting<int> Int(int def, LocalizedText label, int min, int max, int step,
            LocalizedText tooltip, Sync sync, string format)
            => new Setting<int>(def, label, tooltip, sync, SettingKind.Number).WithRange(min, max, step, format);

        internal static Setting<float> Float(float def, LocalizedText label, float min, float max, float step, string format,
            LocalizedText tooltip, Sync sync)
            => new Setting<float>(def, label, tooltip, sync, SettingKind.Number).WithRange(min, max, step, format);

        internal static Setting<TEnum> Choice<TEnum>(TEnum def, LocalizedText label, LocalizedText tooltip,
            Sync sync, IReadOnlyDictionary<TEnum, LocalizedText> labels) where TEnum : struct, Enum {
            LocalizedText[] ordered = null;
            if (labels != null && labels.Count > 0) {
                // The labels array follows Enum.GetValues order; values without a label stay null.
                var vals = (TEnum[])Enum.GetValues(typeof(TEnum));
                ordered = new LocalizedText[vals.Length];
                for (int i = 0; i < vals.Length; i++) labels.TryGetValue(vals[i], out ordered[i]);
            }
            // Enum settings pass no option strings, only captions.
            return new Setting<TEnum>(def, label, tooltip, sync, SettingKind.Choice).WithOptions(null, ordered);
        }

        internal static Setting<string> Choice(string def, string[] options, LocalizedText label,
            LocalizedText tooltip, Sync sync, LocalizedText[] optionLabels, ModContext mod) {
            // Example: options {"Low", null, "low", "High"} reduce to {"Low", "High"}, keeping the
            // first spelling of each duplicate.
            var opts = options == null ? Array.Empty<string>()
                       : options.Where(o => o != null).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // An empty list leaves the default as the only option; a null default becomes "".
            if (opts.Length == 0) opts = new[] { def ?? "" };
            // Example: default "high" matches "High", and the option's spelling becomes the stored
            // default.
            var match = def == null ? null : opts.FirstOrDefault(o => string.Equals(o, def, StringComparison.OrdinalIgnoreCase));
            if (match == null) {
                (mod ?? ModRegistry.Unknown).Log.Warning($"Choice '{label?.English}': default '{def}' is not one of the options; using '{opts[0]}'.");
                match = opts[0];
            }
            def = match;
            return new Setting<string>(def, label, tooltip, sync, SettingKind.Choice).WithOptions(opts, optionLabels);
        }

        internal static Setting<string> Text(string def, LocalizedText label, LocalizedText tooltip, Sync sync)
            => new Setting<string>(def ?? "", label, tooltip, sync, SettingKind.Text);
    }

    /// <summary>A typed setting value changed.</summary>
    public sealed class SettingChangedArgs<T> : SodEventArgs {
        internal SettingChangedArgs() { }
        public Setting<T> Setting { get; internal set; }
        public T Value { get; internal set; }
        /// <summary>The value before this change.</summary>
        public T Previous { get; internal set; }
    }
    /// <summary>
    /// A setting changed, boxed: any key on the Settings.Changed bus regardless of type.
    /// </summary>
    public sealed class SettingChangedArgs : SodEventArgs {
        internal SettingChangedArgs() { }
        public Setting Setting { get; internal set; }
        public string Key => Setting?.Key;
        public object Value { get; internal set; }
        /// <summary>The value before this change.</summary>
        public object Previous { get; internal set; }
    }
}
