/*
 * Holds one typed setting and keeps three values in step: the declared default, the value in
 * effect, and a local value used until a BepInEx config entry is bound. Writes go through Set,
 * which normalizes the value and then either stores it locally or assigns the config entry. The
 * entry's SettingChanged handler then calls Update, which raises the typed Changed event, the
 * owner's event and the hub notice on the main thread. In co-op, ApplyHost replaces the effective
 * value with a host-sent TOML string, and ClearHost returns to the local choice. Bind reads the
 * range and option metadata for the config description, so WithRange and WithOptions shape that
 * description only when called before Bind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace SodApi;

/// <summary>One typed settings entry. <c>Value</c> is authoritative per peer (on a client in co-op it shows
/// the host's value while <see cref="IsLockedByHost"/>).</summary>
public sealed class Setting<T> : Setting
{
    /// <summary>
    /// _effective is what Value returns. _unbound is what LocalValue returns while no entry is
    /// bound.
    /// </summary>
    T _default, _effective, _unbound;
    /// <summary>
    /// Set by ApplyHost and cleared by ClearHost. OnEntryChanged checks it to ignore entry writes
    /// while a client holds host values.
    /// </summary>
    bool _hasHost;
    ConfigEntry<T> _entry;
    readonly SodEvent<SettingChangedArgs<T>> _changed;
    /// <summary>
    /// Kept so that Unhook can remove the same delegate instance it added.
    /// </summary>
    EventHandler _entryHandler;

    /// <summary>
    /// Range bounds are stored as doubles whatever T is. They only apply once WithRange has set
    /// HasRange.
    /// </summary>
    internal double Min_, Max_, Step_;
    internal bool HasRange;
    internal string Format_;
    internal string[] Options_;
    internal LocalizedText[] OptionLabels_;

    internal Setting(T def, LocalizedText label, LocalizedText tooltip, Sync sync, SettingKind kind)
        : base(label, tooltip, sync, kind)
    {
        // All three start at def. WithOptions, WithRange and Bind may replace them later.
        _default = def; _effective = def; _unbound = def;
        _changed = new SodEvent<SettingChangedArgs<T>>("Setting '" + (label?.English ?? "?") + "'.Changed");
    }

    // --------------- value ---------------
    public T Value { get => _effective; set => Set(value); }

    /// <summary>The value this player chose locally (differs from <see cref="Value"/> in co-op for host-scoped settings).</summary>
    public T LocalValue
    {
        get
        {
            // After Bind, the entry's value is normalized again, because a hand-edited file can
            // hold a value that is off the range or outside the options.
            if (_entry == null) return _unbound;
            return Normalize(_entry.Value);
        }
    }

    public T Default => _default;
    /// <summary>The selected option key for a choice setting.</summary>
    public string ChoiceKey => _effective?.ToString() ?? "";

    public string ChoiceDisplay => Kind == SettingKind.Choice ? ChoiceLabel(_effective) : Display;

    public ConfigEntry<T> Entry => _entry;
    public SodEvent<SettingChangedArgs<T>> Changed { get => _changed; set { } }

    // --------------- presentation metadata ---------------
    public T Min => HasRange ? FromDouble(Min_) : default;
    public T Max => HasRange ? FromDouble(Max_) : default;
    public T Step => HasRange ? FromDouble(Step_) : default;
    public IReadOnlyList<T> Options
    {
        get
        {
            var r = new List<T>();
            if (Kind != SettingKind.Choice) return r;
            // An enum choice lists every defined enum value. A non-enum choice lists the declared
            // option strings.
            if (typeof(T).IsEnum)
            {
                foreach (object v in Enum.GetValues(typeof(T))) r.Add((T)v);
            }
            else if (Options_ != null)
            {
                foreach (string o in Options_) r.Add((T)(object)o);
            }
            return r;
        }
    }

    // --------------- IBoxedSetting ---------------
    public override bool IsBound => _entry != null;
    public override bool HasHostValue => _hasHost;
    public override Type ValueType => typeof(T);
    public override object BoxedValue
    {
        get => _effective;
        set
        {
            // When conversion fails, a warning is logged once per key and the current value stays.
            if (TryCoerce(value, out T t)) { Value = t; return; }
            string got = value == null ? "null" : $"'{value}' ({value.GetType().Name})";
            (Mod ?? ModRegistry.Unknown).Log.Once("boxed:" + Key, $"Setting '{Key}': {got} cannot be converted to {typeof(T).Name}; the value is ignored.", LogLevel.Warning);
        }
    }
    public override object BoxedDefault => _default;
    public override ConfigEntryBase EntryBase => _entry;
    public override string Display => Show(_effective);

    public override void Reset() => Set(_default);

    /// <summary>
    /// A null setting converts to default(T) instead of throwing.
    /// </summary>
    public static implicit operator T(Setting<T> setting) => setting != null ? setting._effective : default;

    // --------------- events / lifecycle ---------------
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Setting<T> OnChanged(Action<T> handler, Run run = Run.Everywhere)
    {
        if (handler == null) return this;
        // Before the setting is bound to a mod, the subscription is attributed to the caller's
        // assembly. NoInlining keeps GetCallingAssembly pointing at the real caller.
        ModContext self = Mod ?? ModRegistry.ForAssembly(Assembly.GetCallingAssembly());
        // Subscribers receive only the new value, not the full change args.
        _changed.Subscribe(self, e => handler(e.Value), run);
        return this;
    }

    // --------------- write path ---------------
    void Set(T value)
    {
        // Normalizing first means every stored value is already on the range grid or among the
        // options.
        T v = Normalize(value);
        if (_entry == null)
        {
            // Unbound: keep the value locally.
            _unbound = v;
            // No entry event will follow here, so the change is raised directly as local and
            // authoritative.
            Update(v, Origin.Local, PlayerRef.Local, true);
            return;
        }

        // On a client under host lock, the write is dropped and a warning is logged once per key.
        if (IsLockedByHost)
        {
            (Mod ?? ModRegistry.Unknown).Log.Once("host-locked:" + Key, $"Setting '{Key}' is set by the host in this co-op session; changing it on a client is ignored (first attempt: '{Show(v)}').", LogLevel.Warning);
            return;
        }
        // Shared settings need write permission for this mod; the typed Changed event fires via the entry handler.
        if (EffectiveSync == Sync.Shared && !SharedWrites.Allow(Mod, "setting " + Key)) return;
        if (EqualityComparer<T>.Default.Equals(_entry.Value, v)) return;    // already correct -> no write handler / no echo
        // _effective is not changed here. The entry's SettingChanged handler, OnEntryChanged,
        // calls Update, so listeners see the change through that single path.
        _entry.Value = v;
    }

    void OnEntryChanged(object sender, EventArgs e)
    {
        if (_entry == null) return;     // unbound/removed since - the subscription is being torn down
        T v = Normalize(_entry.Value);
        if (EffectiveSync == Sync.Shared && Sod.Session.IsClient && _hasHost) return;   // ignore saves/foreign writes while hosted
        // A change counts as authoritative for local-scoped settings, or when this peer is the
        // session authority.
        bool authoritative = EffectiveSync == Sync.Local || Sod.Session.IsAuthority;
        Update(v, Origin.Local, PlayerRef.Local, authoritative);
        if (EffectiveSync == Sync.Shared && Sod.Session.IsHost) SettingsSync.Broadcast(this);   // late external (BepInEx.Config) edits reach clients too
    }

    void Update(T v, Origin origin, PlayerRef by, bool auth)
    {
        // Writing an equal value raises nothing, so repeated identical writes fire Changed at most
        // once.
        if (EqualityComparer<T>.Default.Equals(v, _effective)) return;
        // prev is captured before posting, so a queued Raise reports its own pair even if
        // _effective changes again before it runs.
        T prev = _effective;
        _effective = v;
        if (MainThreadQueue.IsMain) Raise(v, prev, origin, by, auth);
        else MainThreadQueue.Post(Kit.Self ?? ModRegistry.Unknown, () => Raise(v, prev, origin, by, auth));   // late ApplyHost from a background worker
    }

    void Raise(T v, T prev, Origin origin, PlayerRef by, bool auth)
    {
        // Listeners are notified in a fixed order: the typed event first, then the owner's event,
        // then the hub.
        var e = new SettingChangedArgs<T> { Setting = this, Value = v, Previous = prev }.Stamp(origin, by, auth);
        _changed.Raise(e);
        Owner?.RaiseChanged(this, v, prev, origin, by, auth);
        SettingsHub.OnSettingChanged(this);
    }

    // --------------- SettingsModule wiring ---------------
    internal override void Bind(ModSettings owner, ConfigFile cfg, string section, string entryKey, string declaredKey)
    {
        Owner = owner; Mod = owner.Mod; Section = section; EntryKey = entryKey; Key = declaredKey;
        // The description and the acceptable-value constraint are built from the metadata present
        // at this moment. The returned entry carries any value already saved in the file.
        _entry = cfg.Bind<T>(section, entryKey, _default, new ConfigDescription(Describe(), Acceptable(), System.Array.Empty<object>()));
        // The value from the file is normalized here, and the effective value takes it without
        // raising Changed.
        _effective = Normalize(_entry.Value);
        _unbound = _effective;
        _entryHandler = OnEntryChanged;
        _entry.SettingChanged += _entryHandler;
        // A host value that arrived before this setting registered is applied now with
        // Origin.Restore, after the handler is attached.
        if (SettingsSync.TakePending(this, out string pending)) ApplyHost(pending, Origin.Restore);
    }

    internal override void Unhook()
    {
        // Only the subscription is removed. _entry stays assigned.
        if (_entry != null && _entryHandler != null) _entry.SettingChanged -= _entryHandler;
        _entryHandler = null;
    }

    internal override string Serialize()
    {
        // Returns null when conversion fails; callers building sync messages skip null.
        try { return TomlTypeConverter.ConvertToString(_effective, typeof(T)); }
        catch { return null; }
    }

    internal override void ApplyHost(string serialized, Origin origin)
    {
        T v;
        // An unparsable host string returns early, leaving both the value and _hasHost unchanged.
        try { v = Normalize((T)TomlTypeConverter.ConvertToValue(serialized, typeof(T))); } catch { return; }
        _hasHost = true;
        // Host values are marked as coming from the host and as non-authoritative.
        Update(v, origin, PlayerRef.Host, false);
    }

    internal override void ClearHost()
    {
        // Only acts after ApplyHost. Update then raises Changed only if the local choice differs
        // from the host value.
        if (!_hasHost) return;
        _hasHost = false;
        Update(LocalValue, Origin.Local, PlayerRef.Local, true);   // back to our own preference
    }

    internal Setting<T> WithOptions(string[] options, LocalizedText[] labels)
    {
        Options_ = options; OptionLabels_ = labels;
        // Maps the default onto the declared spelling. For example, a default of "high" with
        // options {"Low","High"} becomes "High".
        _default = Normalize(_default);
        _effective = _default; _unbound = _effective;
        return this;
    }

    internal Setting<T> WithRange(double min, double max, double step, string format)
    {
        Min_ = min; Max_ = max; Step_ = step; Format_ = format; HasRange = true;
        // Brings the default onto the range and its grid, as WithOptions does for options.
        _default = Normalize(_default);
        _effective = _default; _unbound = _effective;
        return this;
    }

    // --------------- internals ---------------
    /// <summary>A value as the settings page and the log show it.</summary>
    string Show(T v) => Kind switch
    {
        SettingKind.Toggle when v is bool b => (b ? KitText.On : KitText.Off).Resolve(),
        SettingKind.Number => FormatNumber(v, Format_),
        SettingKind.Choice => ChoiceLabel(v),
        _ => v?.ToString() ?? "",
    };

    double Snap(double d)
    {
        // Worked example with Min 0, Max 10, Step 3: 5 gives 5/3≈1.67, which rounds to 2, so 6.
        // 1.5 gives 0.5, which rounds away from zero to 1, so 3. 9.8 gives 3.27, which rounds to
        // 3, so 9; but Max is only 0.2 away, so the result is 10.
        if (d <= Min_) return Min_;
        if (d >= Max_) return Max_;
        double s = Min_ + Math.Round((d - Min_) / Step_, MidpointRounding.AwayFromZero) * Step_;
        if (s > Max_ || (Max_ - d) < Math.Abs(s - d)) s = Max_;     // avoid overshooting past Max when step does not divide the range
        return s;
    }

    static bool IsFlags => typeof(T).IsEnum && typeof(T).IsDefined(typeof(FlagsAttribute), false);

    internal T Normalize(T v)
    {
        try
        {
            switch (Kind)
            {
                case SettingKind.Number:
                    if (!HasRange) return v;
                    // The int is snapped as a double and then rounded back, because the grid can
                    // be fractional.
                    if (typeof(T) == typeof(int)) return (T)(object)(int)Math.Round(Snap((int)(object)v));
                    if (typeof(T) == typeof(float))
                    {
                        float f = (float)(object)v;
                        // NaN fails every comparison in Snap and would come back as NaN, so both
                        // NaN and infinity fall back to the default.
                        if (float.IsNaN(f) || float.IsInfinity(f)) return _default;
                        return (T)(object)(float)Snap(f);
                    }
                    // Number types other than int and float pass through unsnapped.
                    return v;
                case SettingKind.Choice:
                    if (typeof(T) == typeof(string))
                    {
                        string s = (string)(object)v;
                        if (Options_ == null || Options_.Length == 0) return v;     // no declared options - keep as-is
                        if (s != null)
                            foreach (string o in Options_)
                                if (string.Equals(o, s, StringComparison.OrdinalIgnoreCase)) return (T)(object)o;   // store the canonical case
                        // Null or unmatched text falls back to the default, so a stale option in
                        // the file resets.
                        return _default;
                    }
                    if (typeof(T).IsEnum)   // values from co-op / a hand-edited cfg: validate, fall back to default
                    {
                        if (v == null) return _default;
                        // A flags enum accepts any combination, since combined values are not
                        // individually defined.
                        if (typeof(T).IsDefined(typeof(FlagsAttribute), false) || Enum.IsDefined(typeof(T), v)) return v;
                        return _default;
                    }
                    return v;
                case SettingKind.Text:
                    // Text settings never hold a null string.
                    if (typeof(T) == typeof(string) && v == null) return (T)(object)"";
                    return v;
                default:
                    return v;
            }
        }
        catch { return _default; }   // an unconvertible hand-edited/host value degrades to the default
    }

    // The value must already be T, or convert to T (enum name/number, TOML text, or a convertible scalar).
    static bool TryCoerce(object value, out T result)
    {
        result = default;
        // Conversion is tried in this order: already T, then null, then enum by name or number,
        // then strings through the TOML converter, then other scalars through ChangeType. For
        // example, " hard " matches an enum member Hard case-insensitively.
        if (value is T typed) { result = typed; return true; }
        Type t = typeof(T);
        // Null succeeds only for reference types and yields null. It is rejected for all value
        // types.
        if (value == null) return !t.IsValueType;       // only reference types
        try
        {
            object v;
            if (t.IsEnum) v = value is string es ? Enum.Parse(t, es.Trim(), true) : Enum.ToObject(t, value);
            else if (value is string s) v = TomlTypeConverter.ConvertToValue(s.Trim(), t);
            else v = Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
            // A converted object that is still not a T is rejected.
            if (v is T ok) { result = ok; return true; }
        }
        catch { }
        return false;
    }

    static T FromDouble(double d) =>
        typeof(T) == typeof(int) ? (T)(object)(int)Math.Round(d)
        : typeof(T) == typeof(float) ? (T)(object)(float)d
        : default;

    // --------------- formatting ---------------
    // Specs containing "{0" are composite formats; other specs go to IFormattable; empty specs use plain formatting.
    internal static string FormatNumber(object v, string format)
    {
        // Uses invariant culture. For example, 2.5f with "0.0" gives "2.5", and 50 with "{0}%"
        // gives "50%".
        if (v == null) return "";
        if (string.IsNullOrEmpty(format))
            return v is IFormattable f0 ? f0.ToString(null, CultureInfo.InvariantCulture) : v.ToString();
        if (format.IndexOf("{0", StringComparison.Ordinal) >= 0)
            return string.Format(CultureInfo.InvariantCulture, format, v);
        return v is IFormattable f ? f.ToString(format, CultureInfo.InvariantCulture) : v.ToString();
    }

    internal string[] ChoiceKeys()
    {
        // Enum keys are the enum names. String choices use the declared options, or an empty array
        // when none were declared.
        if (typeof(T).IsEnum) return Enum.GetNames(typeof(T));
        return Options_ ?? System.Array.Empty<string>();
    }

    internal string ChoiceLabel(T v)
    {
        string[] k = ChoiceKeys();
        string key = v?.ToString();
        for (int i = 0; i < k.Length; i++)
            if (string.Equals(k[i], key, StringComparison.OrdinalIgnoreCase)) return ChoiceLabelAt(i);
        // With no matching key, for example a flags combination, the raw text is shown.
        return key ?? "";
    }

    /// <summary>Localized display for one option by index.
    /// Declared labels win; enum options get the generic Kit pretty-print.</summary>
    internal string ChoiceLabelAt(int i)
    {
        string[] k = ChoiceKeys();
        if (i < 0 || i >= k.Length) return "";
        // Labels line up with keys by index. A missing or null label falls back to the key.
        if (OptionLabels_ != null && i < OptionLabels_.Length && OptionLabels_[i] != null) return OptionLabels_[i].Resolve();
        return typeof(T).IsEnum ? KitText.Pretty(k[i]) : k[i];
    }

    string Describe()
    {
        // For example, label "Speed" with tooltip "How fast" gives "Speed. How fast", plus the
        // co-op note for shared settings.
        string d = Label?.English ?? "";
        string tip = Tooltip?.English;
        if (!string.IsNullOrEmpty(tip)) d = string.IsNullOrEmpty(d) ? tip : d + ". " + tip;
        if (EffectiveSync == Sync.Shared) d += (d.Length > 0 ? " " : "") + "(In co-op the host's value applies to everyone.)";
        return d;
    }

    AcceptableValueBase Acceptable()
    {
        if (Kind == SettingKind.Number && HasRange)
        {
            // Fractional bounds are pulled inward for int. For example, 0.5..9.5 becomes 1..9.
            if (typeof(T) == typeof(int)) return new AcceptableValueRange<int>((int)Math.Ceiling(Min_), (int)Math.Floor(Max_));
            if (typeof(T) == typeof(float)) return new AcceptableValueRange<float>((float)Min_, (float)Max_);
        }
        // Only string choices get a value list. Enums and unranged numbers return null, meaning no
        // constraint.
        if (Kind == SettingKind.Choice && typeof(T) == typeof(string) && Options_ != null && Options_.Length > 0)
            return new AcceptableValueList<string>(Options_);
        return null;
    }

    internal override RowModel CreateRow()
    {
        // Locked is a delegate, so the row reads the current lock state on each call.
        var row = new RowModel
        {
            Label = Label, Tooltip = Tooltip, Owner = Mod, Setting = this,
            Locked = () => IsLockedByHost,
        };

        switch (Kind)
        {
            case SettingKind.Toggle:
                row.Kind = RowKind.Toggle;
                row.GetBool = () => (bool)(object)_effective;
                row.SetBool = b => Set((T)(object)b);
                break;

            case SettingKind.Number when HasRange:
                row.Kind = RowKind.Slider;
                // With Min 0, Max 10, Step 3, 10/3≈3.33 rounds up to 4 steps, giving indices 0..4.
                // The 1e-6 stops a quotient a hair above a whole number from adding an extra step.
                row.Steps = Math.Max(1, (int)Math.Ceiling((Max_ - Min_) / Step_ - 1e-6));
                // A value at or above Max maps to the last index. So 10 selects index 4 instead of
                // rounding 10/3 to 3.
                row.GetIndex = () => { double d = Convert.ToDouble(_effective, CultureInfo.InvariantCulture); return d >= Max_ ? row.Steps : Math.Max(0, Math.Min(row.Steps, (int)Math.Round((d - Min_) / Step_, MidpointRounding.AwayFromZero))); };
                // Index 4 gives Min+12, which is clamped to 10. The write goes through Set, so
                // lock, sync and normalize rules still apply.
                row.SetIndex = i => Set(FromDouble(Math.Min(Max_, Min_ + i * Step_)));
                row.FormatIndex = i => FormatNumber(FromDouble(Math.Min(Max_, Min_ + i * Step_)), Format_);
                break;

            // Flags enums are not handled here and fall through to a text row.
            case SettingKind.Choice when !IsFlags:
                row.Kind = RowKind.Choice;
                row.Keys = ChoiceKeys();
                row.LabelAt = ChoiceLabelAt;
                row.GetIndex = () =>
                {
                    string[] ks = ChoiceKeys();
                    string cur = _effective?.ToString();
                    for (int i = 0; i < ks.Length; i++)
                        if (string.Equals(ks[i], cur, StringComparison.OrdinalIgnoreCase)) return i;
                    // A current value matching no key shows as the first option.
                    return 0;
                };
                row.SetIndex = i =>
                {
                    string[] ks = ChoiceKeys();
                    if (i < 0 || i >= ks.Length) return;
                    // The enum name comes from ChoiceKeys, so the case-sensitive parse matches.
                    T v = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), ks[i]) : (T)(object)ks[i];
                    Set(v);
                };
                break;

            default:
                row.Kind = RowKind.Text;
                row.GetText = () => _effective?.ToString() ?? "";
                row.SetText = s =>
                {
                    if (typeof(T) == typeof(string)) Set((T)(object)(s ?? ""));
                    else try { Set((T)TomlTypeConverter.ConvertToValue(s, typeof(T))); } catch { }
                };
                // The default is shown as plain ToString text.
                row.DefaultText = _default?.ToString() ?? "";
                break;
        }
        return row;
    }
}
