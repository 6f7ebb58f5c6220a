/*
 * Turns the entries of a BepInEx ConfigFile into settings rows, so plugins without their own pages
 * still get one. Rows reads every entry once and drops those tagged not browsable. It groups the
 * rest by section in order of first appearance and hands each entry to Row, which picks a row kind
 * from the setting type and its acceptable-value description. Each row's getters and setters are
 * closures over the live ConfigEntryBase, so they read and write the config directly. Writes go
 * through Write, which logs failures instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SodApi;

/// <summary>
/// Builds a settings page out of a plugin's config file,
/// for BepInEx plugins that do not use SOD API.
/// </summary>
internal sealed class AutoPageSource : PageSource
{
    readonly BepInEx.PluginInfo _info;
    readonly BepInEx.Configuration.ConfigFile _cfg;

    public AutoPageSource(BepInEx.PluginInfo info, BepInEx.Configuration.ConfigFile cfg)
    {
        _info = info;
        _cfg = cfg;
        Guid = info.Metadata.GUID;
        PluginName = info.Metadata.Name;
        Key = "auto:" + Guid;
    }

    public override string Name => _info.Metadata.Name;
    public override LocalizedText Title => _info.Metadata.Name;
    /// <summary>
    /// Reports the number of bound entries, so the value changes whenever an entry is bound to the
    /// file.
    /// </summary>
    public override int Version => _cfg.Count;
    public override bool UsesSodApi => false;
    public override string Tip => $"{_info.Metadata.Name} {_info.Metadata.Version} ({Guid})";

    /// <summary>
    /// Returns false for a null file, an empty one, or when reading Count throws.
    /// </summary>
    internal static bool HasEntries(BepInEx.Configuration.ConfigFile cfg)
    {
        try { return cfg != null && cfg.Count > 0; }
        catch { return false; }
    }

    /// <summary>
    /// Copies the keys with ToArray before the loop, so the loop does not enumerate the file's live
    /// key collection. An exception while looking up an entry, or while building its row, drops
    /// only that entry.
    /// </summary>
    public override List<RowModel> Rows()
    {
        var rows = new List<RowModel>();
        var entries = new List<(BepInEx.Configuration.ConfigDefinition Def, BepInEx.Configuration.ConfigEntryBase Entry)>();
        foreach (var def in _cfg.Keys.ToArray())
        {
            try
            {
                var e = _cfg[def];
                if (e != null && !Hidden(e)) entries.Add((def, e));
            }
            catch { }
        }
        // Distinct keeps sections in the order they first appear among the visible entries.
        var sections = entries.Select(x => x.Def.Section).Distinct().ToList();
        foreach (var sec in sections)
        {
            // A header is skipped only when every visible entry sits in one section named General,
            // in any case. With two sections, such as General and Audio, both get headers.
            if (sections.Count > 1 || !string.Equals(sec, "General", StringComparison.OrdinalIgnoreCase))
                rows.Add(new RowModel { Kind = RowKind.Header, Label = KitText.Pretty(sec) });
            foreach (var (def, e) in entries.Where(x => x.Def.Section == sec))
            {
                RowModel r = null;
                try { r = Row(def, e); }
                catch { }
                if (r != null) rows.Add(r);
            }
        }
        return rows;
    }

    /// <summary>
    /// Tries kinds in a fixed order and returns the first that fits. The order is bool toggle,
    /// ranged number slider, non-empty value list choice, KeyCode hotkey, non-flags enum choice,
    /// hotkey-like string, then text. The tooltip is null when the description is blank, and a
    /// ReadOnly tag carries into every kind.
    /// </summary>
    RowModel Row(BepInEx.Configuration.ConfigDefinition def, BepInEx.Configuration.ConfigEntryBase e)
    {
        var t = e.SettingType;
        var accept = e.Description?.AcceptableValues;
        var desc = e.Description?.Description;
        var r = new RowModel
        {
            Label = KitText.Pretty(def.Key),
            Tooltip = (LocalizedText)(string.IsNullOrWhiteSpace(desc) ? null : desc),
            ReadOnly = ReadOnlyTag(e),
        };

        if (t == typeof(bool))
        {
            r.Kind = RowKind.Toggle;
            // A boxed value that is not a bool reads as off.
            r.GetBool = () => e.BoxedValue is bool b && b;
            r.SetBool = v => Write(e, v);
            return r;
        }
        // MinValue and MaxValue are read by reflection because the range's type argument varies; a
        // missing property or a failed conversion reads as 0.
        if (IsNumber(t) && accept != null && IsGeneric(accept, typeof(BepInEx.Configuration.AcceptableValueRange<>)))
        {
            var min = ToDouble(accept.GetType().GetProperty("MinValue")?.GetValue(accept));
            var max = ToDouble(accept.GetType().GetProperty("MaxValue")?.GetValue(accept));
            // An empty or inverted range falls through the later checks and ends as a text row.
            if (max > min)
            {
                var integral = IsIntegral(t);
                // Integers step by a thousandth of the span, rounded and at least 1; other numbers
                // step by a hundredth. An int range of 0..100 gives step 1 and 100 steps, 0..5000
                // gives step 5 and 1000 steps, and a float range of 0..1 gives step 0.01 and 100
                // steps.
                var step = integral ? Math.Max(1, Math.Round((max - min) / 1000)) : (max - min) / 100;
                r.Kind = RowKind.Slider;
                r.Steps = Math.Max(1, (int)Math.Round((max - min) / step));
                // Maps the current value to the nearest step, clamped to 0..Steps; a float of 0.37
                // in 0..1 gives index 37.
                r.GetIndex = () => Math.Max(0, Math.Min(r.Steps, (int)Math.Round((ToDouble(e.BoxedValue) - min) / step)));
                // Caps the result at max, because Steps is rounded and min + Steps * step can
                // overshoot.
                r.SetIndex = i => Write(e, FromDouble(Math.Min(max, min + i * step), t));
                r.FormatIndex = i => Setting<int>.FormatNumber(FromDouble(Math.Min(max, min + i * step), t),
                    integral ? null : "0.##");
                return r;
            }
        }
        // Choice keys are the TOML strings of the allowed values, so the current value is matched
        // by its serialized form; a value not in the list shows as index 0.
        if (accept != null && IsGeneric(accept, typeof(BepInEx.Configuration.AcceptableValueList<>)))
        {
            if (accept.GetType().GetProperty("AcceptableValues")?.GetValue(accept) is Array vals && vals.Length > 0)
            {
                var objs = vals.Cast<object>().ToArray();
                var keys = objs.Select(o => Serialize(o, t)).ToArray();
                r.Kind = RowKind.Choice;
                r.Keys = keys;
                r.LabelAt = i => i >= 0 && i < keys.Length ? keys[i] : "";
                r.GetIndex = () => Math.Max(0, Array.IndexOf(keys, Serialize(e.BoxedValue, t)));
                // Writes the original object rather than its string, so the entry receives a value
                // of its own type.
                r.SetIndex = i => { if (i >= 0 && i < objs.Length) Write(e, objs[i]); };
                return r;
            }
        }
        if (t == typeof(UnityEngine.KeyCode))
        {
            r.Kind = RowKind.Hotkey;
            r.SingleKey = true;
            // A zero key code shows as empty text, both for the value and for the default.
            r.GetText = () => e.BoxedValue is UnityEngine.KeyCode kc && kc != 0 ? KeySpec.KeyName(kc) : "";
            // Text that does not parse leaves the value unchanged.
            r.SetText = s => { if (KeySpec.TryParse(s, out var ks)) Write(e, ks.Key); };
            r.DefaultText = e.DefaultValue is UnityEngine.KeyCode d && d != 0 ? KeySpec.KeyName(d) : "";
            return r;
        }
        // Flags enums skip this branch and fall through to the text row.
        if (t.IsEnum && !t.IsDefined(typeof(FlagsAttribute), false))
        {
            var names = Enum.GetNames(t);
            r.Kind = RowKind.Choice;
            r.Keys = names;
            r.LabelAt = i => i >= 0 && i < names.Length ? KitText.Pretty(names[i]) : "";
            // Matches by name, so a value with no defined name shows as the first name.
            r.GetIndex = () => Math.Max(0, Array.IndexOf(names, e.BoxedValue?.ToString()));
            r.SetIndex = i => { if (i >= 0 && i < names.Length) Write(e, Enum.Parse(t, names[i])); };
            return r;
        }
        // The value must already parse as a key spec when the page is built; otherwise the string
        // becomes a plain text row.
        if (t == typeof(string) && HotkeyService.LooksLikeHotkey(def) && KeySpec.TryParse(e.BoxedValue as string, out _))
        {
            r.Kind = RowKind.Hotkey;
            // Shows the parsed spec's text, falling back to the raw string if it no longer parses.
            r.GetText = () => KeySpec.TryParse(e.BoxedValue as string, out var ks) ? ks.Text : e.BoxedValue as string ?? "";
            r.SetText = s => Write(e, s ?? "");
            r.DefaultText = e.DefaultValue as string ?? "";
            return r;
        }
        r.Kind = RowKind.Text;
        if (t == typeof(string))
        {
            r.GetText = () => e.BoxedValue as string ?? "";
            r.SetText = s => Write(e, s ?? "");
            r.DefaultText = e.DefaultValue as string ?? "";
            return r;
        }
        // Other types display their TOML form, falling back to ToString if serializing throws.
        r.GetText = () => { try { return e.GetSerializedValue(); } catch { return e.BoxedValue?.ToString() ?? ""; } };
        r.DefaultText = Serialize(e.DefaultValue, t);
        // Text is written back through the entry's own parser only for numbers or for types the
        // TOML converter handles; any other type is read-only.
        if (IsNumber(t) || BepInEx.Configuration.TomlTypeConverter.CanConvert(t))
            r.SetText = s => { try { e.SetSerializedValue(s ?? ""); } catch (System.Exception ex) { Log(ex); } };
        else r.ReadOnly = true;
        return r;
    }

    void Write(BepInEx.Configuration.ConfigEntryBase e, object v)
    {
        try { e.BoxedValue = v; }
        catch (System.Exception ex) { Log(ex); }
    }
    void Log(System.Exception ex)
    {
        Kit.Log?.LogWarning($"Setting a value of {Name} failed: {Guard.Unwrap(ex).Message}");
    }

    /// <summary>
    /// An entry is hidden when any tag has a Browsable member equal to false; ReadOnlyTag works the
    /// same way, looking for a ReadOnly member equal to true.
    /// </summary>
    static bool Hidden(BepInEx.Configuration.ConfigEntryBase e) =>
        (e.Description?.Tags)?.Any(t => t != null && TagBool(t, "Browsable") == false) == true;
    static bool ReadOnlyTag(BepInEx.Configuration.ConfigEntryBase e) =>
        (e.Description?.Tags)?.Any(t => t != null && TagBool(t, "ReadOnly") == true) == true;
    /// <summary>
    /// Reads a public field of the given name by reflection, then a property. A missing member, a
    /// non-bool value or an exception gives null.
    /// </summary>
    static bool? TagBool(object tag, string name)
    {
        try
        {
            var ty = tag.GetType();
            object v = ty.GetField(name)?.GetValue(tag) ?? ty.GetProperty(name)?.GetValue(tag);
            return v as bool?;
        }
        catch { return null; }
    }
    static bool IsGeneric(object o, Type open) => o.GetType().IsGenericType && o.GetType().GetGenericTypeDefinition() == open;
    static bool IsIntegral(Type t) => t == typeof(int) || t == typeof(long) || t == typeof(short) ||
        t == typeof(byte) || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(sbyte);
    static bool IsNumber(Type t) => IsIntegral(t) || t == typeof(float) || t == typeof(double) || t == typeof(decimal);
    /// <summary>
    /// Null or inconvertible values give 0.
    /// </summary>
    static double ToDouble(object o)
    {
        try { return o == null ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        catch { return 0; }
    }
    static object FromDouble(double d, Type t)
    {
        // Integral targets are rounded before ChangeType converts the double.
        if (IsIntegral(t)) d = Math.Round(d);
        return Convert.ChangeType(d, t, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Null gives empty text; values the TOML converter cannot handle fall back to ToString.
    /// </summary>
    static string Serialize(object o, Type t)
    {
        if (o == null) return "";
        try { return BepInEx.Configuration.TomlTypeConverter.ConvertToString(o, t); }
        catch { return o.ToString(); }
    }
}
