/*
 * Lets mods change fields of the game's preset objects, with each value kept as invariant text
 * under a "type/preset/field" key. Set and Scale check the request against the live preset through
 * reflection, then Write stores it. Local values go into a per-mod map on this machine, and
 * session values go into a saved slot that only the session authority may update. Apply runs on
 * the main thread and merges both stores, writes the winners into the presets, and restores the
 * recorded game value for keys no longer wanted. It runs again when the slot changes, the world
 * becomes ready or mods change.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSoftMaskForUGUI = Il2CppSystem.Collections.Generic.Dictionary<Il2CppSystem.Type, Il2CppSystem.Collections.Generic.Dictionary<string, UnityEngine.ScriptableObject>>;
using Il2CppSoftMaskBucket = Il2CppSystem.Collections.Generic.Dictionary<string, UnityEngine.ScriptableObject>;

namespace SodApi;

// Tuning of the game's own preset objects by setting their fields: a preset type, a preset picked by
// name from the game's resource cache, and a field of a simple type.
//
// Values are keyed by the preset type name ("InteractablePreset", ...), the preset and the field, and
// are held per mod, either on this machine only or for the session.
internal static class PresetEdits
{
    private const string Channel = "sodapi.presets";
    /// <summary>
    /// This machine's values, keyed by mod id and then by preset key. They are never put in the
    /// slot, so they reach Apply only through the local merge.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, Dto>> _local = new();
    /// <summary>
    /// The game's own value for each key, as formatted text, recorded just before Apply first
    /// overwrites it. Entries are never removed, so a revert or Scale always starts from the first
    /// value seen.
    /// </summary>
    private static readonly Dictionary<string, string> _defaults = new();
    /// <summary>
    /// Keys that Apply has written into a preset. A key that leaves this set without a replacement
    /// is restored from _defaults.
    /// </summary>
    private static readonly HashSet<string> _applied = new();
    /// <summary>
    /// Caches misses as null as well, so a bad type name costs one reflection lookup.
    /// </summary>
    private static readonly Dictionary<string, Type> _types = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Prop also accepts any enum besides these types.
    /// </summary>
    private static readonly Type[] Allowed =
    {
        typeof(float), typeof(int), typeof(bool), typeof(string),
        typeof(Vector2), typeof(Vector3), typeof(Color),
    };

    /// <summary>
    /// V is the value as text, as Format writes it. Q is a rising sequence number, and Apply uses
    /// it to let the newest session value win a key.
    /// </summary>
    public sealed class Dto
    {
        public string V { get; set; }
        public long Q { get; set; }
    }

    internal static SaveSlot<Dictionary<string, Dictionary<string, Dto>>> _slot;
    private static long _seq;
    private static bool _pending;

    internal static void Init()
    {
        // The slot starts as an empty map. Its Changed event drives Apply, so Send never needs to
        // call Apply itself.
        _slot = Kit.Self.Save.Slot("presets", () => new Dictionary<string, Dictionary<string, Dto>>());
        _slot.Changed.Subscribe(Kit.Self, _ => Apply(), Run.Direct);
        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ => Apply(), Run.Direct);
        // A mod turning off puts the game's numbers back; turning on applies them.
        Sod.Session.ModsChangedEvent.Subscribe(Kit.Self, _ => Apply(), Run.Direct);
        // Listened to only to log, on the host, that other players sent values. Nothing received
        // here is applied.
        KitChannels.On($"{Channel}", OnReceive, Kit.Self);
        // Values written before a preset exists (the game still loading) are applied as soon as it does.
        Kit.Self.Ticks.Every(2d, "presets: wait for the game", () => { if (_pending) Apply(); });
    }

    /// <summary>
    /// Null parts become empty and every part is trimmed, so (" InteractablePreset ", "Door",
    /// "weight") gives "InteractablePreset/Door/weight". Apply splits on '/', so a name that
    /// contains '/' yields a key it skips.
    /// </summary>
    internal static string Key(string type, string preset, string field) =>
        $"{(type ?? "").Trim()}/{(preset ?? "").Trim()}/{(field ?? "").Trim()}";

    // ------------------------------------------------------------------ catalogue

    private static Il2CppSoftMaskForUGUI Cache()
    {
        // Any failure reaching the cache counts as no cache, so callers only need to check for
        // null.
        try { return Toolbox.Instance?.resourcesCache; } catch { return null; }
    }

    internal static IReadOnlyList<string> TypeNames()
    {
        // InteractablePreset is listed even when the cache is missing or has no such row.
        var set = new SortedSet<string>(StringComparer.Ordinal) { "InteractablePreset" };
        var cache = Cache();
        if (cache != null)
            foreach (var kv in cache)
            {
                // Each entry is guarded on its own, so one bad type does not end the listing.
                try { if (kv.Key != null) set.Add(kv.Key.Name); } catch { }
            }
        return set.ToList();
    }

    // The by-name dictionary of the cache row whose type has the given name, or none.
    private static Il2CppSoftMaskBucket DictOf(string type)
    {
        var cache = Cache();
        if (cache == null) return null;
        foreach (var kv in cache)
        {
            try
            {
                // Type names match without regard to case, and the first matching row wins.
                if (kv.Key != null && string.Equals(kv.Key.Name, type, StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
            }
            catch { }
        }
        return null;
    }

    internal static IReadOnlyList<string> NamesOf(string type)
    {
        // InteractablePreset names come from Sod.Presets rather than from the cache row.
        if (string.Equals(type, "InteractablePreset", StringComparison.OrdinalIgnoreCase))
            return Sod.Presets.Names<InteractablePreset>();
        var d = DictOf(type);
        var list = new List<string>();
        if (d != null)
            foreach (var kv in d) if (kv.Key != null) list.Add(kv.Key);
        return list;
    }

    // The IL2CPP preset type a catalogue row names, or none.
    private static Type ManagedType(string type)
    {
        if (string.IsNullOrEmpty(type)) return null;
        if (_types.TryGetValue(type, out var m)) return m;
        // A preset type is looked up in the game assembly and must be an interop type.
        m = typeof(InteractablePreset).Assembly.GetType(type, false, true);
        if (m != null && !typeof(Il2CppObjectBase).IsAssignableFrom(m)) m = null;
        _types[type] = m;
        return m;
    }

    // The live preset object a name picks out, re-wrapped as its own managed type (the catalogue hands
    // back ScriptableObject), or none.
    private static object Find(string type, string preset, out Type managed)
    {
        managed = ManagedType(type);
        if (managed == null || string.IsNullOrEmpty(preset)) return null;
        ScriptableObject so = null;
        if (managed == typeof(InteractablePreset))
            so = PresetIndex.Interactable(preset);
        else
        {
            var d = DictOf(type);
            if (d == null) return null;
            // An exact name is tried first, and then a case-insensitive scan. A null entry under
            // the exact name also falls through to the scan.
            if (!d.TryGetValue(preset, out so) || so == null)
                foreach (var kv in d)
                    if (kv.Key != null && string.Equals(kv.Key, preset, StringComparison.OrdinalIgnoreCase)) { so = kv.Value; break; }
        }
        if (so is null) return null;
        // The cache hands back a ScriptableObject, so a new wrapper of the managed type is built
        // over the same native pointer. That lets reflection see the type's own properties.
        try { return Activator.CreateInstance(managed, so.Pointer); } catch { return null; }
    }

    // The property a field name picks out, on the type or anything it extends this far.
    private static PropertyInfo Prop(Type managed, string field)
    {
        if (managed == null || string.IsNullOrEmpty(field)) return null;
        // Only a readable, writable, non-indexed public property qualifies, and it may be
        // inherited. Its type must be in Allowed or be an enum.
        var p = managed.GetProperty(field, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (p == null || !p.CanRead || !p.CanWrite || p.GetIndexParameters().Length != 0) return null;
        var t = p.PropertyType;
        if (!Allowed.Contains(t) && !t.IsEnum) return null;
        return p;
    }

    internal static IReadOnlyList<PresetField> FieldsOf(string type)
    {
        var managed = ManagedType(type);
        var list = new List<PresetField>();
        if (managed == null) return list;
        // Walks from the type up to, but not including, ScriptableObject. Each name is checked
        // through Prop on the most derived type, and a name is listed once.
        for (var cur = managed; cur != null && cur != typeof(ScriptableObject) && cur != typeof(object); cur = cur.BaseType)
            foreach (var p in cur.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (Prop(managed, p.Name) == null) continue;
                if (!list.Any(f => f.Name == p.Name)) list.Add(new PresetField(p.Name, p.PropertyType));
            }
        return list;
    }

    // ------------------------------------------------------------------ values

    internal static object Read(string type, string preset, string field)
    {
        // Returns null off the main thread, and also when the type, preset or field cannot be
        // resolved.
        if (!MainThreadQueue.IsMain) return null;
        var so = Find(type, preset, out var m);
        var p = Prop(m, field);
        if (so == null || p == null) return null;
        try { return p.GetValue(so); } catch { return null; }
    }

    private static string Format(object v)
    {
        // Floats use the round-trip format, so Parse gets the same number back. Vectors and
        // colours become comma-joined parts, so Vector3(1, 2.5, 3) gives "1,2.5,3".
        return v switch
        {
            null => null,
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            Vector2 v2 => Format(v2.x) + "," + Format(v2.y),
            Vector3 v3 => Format(v3.x) + "," + Format(v3.y) + "," + Format(v3.z),
            Color c => Format(c.r) + "," + Format(c.g) + "," + Format(c.b) + "," + Format(c.a),
            IEnumerable seq when v is not string =>
                string.Join(",", seq.Cast<object>().Select(Format)),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };
    }

    // A value text parsed to a type, or none when the text does not fit the type.
    private static bool Parse(string s, Type t, out object value)
    {
        value = null;
        try
        {
            // A null string is stored as "". Every other type fails on null.
            if (t == typeof(string)) { value = s ?? ""; return true; }
            if (s == null) return false;
            if (t == typeof(float)) { value = float.Parse(s, CultureInfo.InvariantCulture); return !float.IsNaN((float)value) && !float.IsInfinity((float)value); }
            // The text is read as a double and rounded, so "3.7" gives 4. Math.Round rounds halves
            // to even, so "2.5" gives 2.
            if (t == typeof(int)) { value = (int)Math.Round(double.Parse(s, CultureInfo.InvariantCulture)); return true; }
            // Only "true", "false", "1" and "0" are accepted. For any other text the value is
            // false and the result is false.
            if (t == typeof(bool)) { value = s == "true" || s == "1"; return s == "true" || s == "false" || s == "1" || s == "0"; }
            if (t.IsEnum) { value = int.TryParse(s, out var i) ? Enum.ToObject(t, i) : Enum.Parse(t, s, true); return true; }
            var parts = s.Split(',').Select(x => float.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
            if (parts.Any(x => float.IsNaN(x) || float.IsInfinity(x))) return false;
            if (t == typeof(Vector2) && parts.Length == 2) { value = new Vector2(parts[0], parts[1]); return true; }
            if (t == typeof(Vector3) && parts.Length == 3) { value = new Vector3(parts[0], parts[1], parts[2]); return true; }
            // A colour may have three parts, and then its alpha is 1. Any other count falls
            // through to false.
            if (t == typeof(Color) && (parts.Length == 3 || parts.Length == 4)) { value = new Color(parts[0], parts[1], parts[2], parts.Length == 4 ? parts[3] : 1f); return true; }
        }
        catch { }
        return false;
    }

    internal static bool Set(ModContext mod, string type, string preset, string field, object value, TuningScope scope)
    {
        if (mod == null || mod.IsSessionOff) return false;
        if (!MainThreadQueue.IsMain)
        {
            var v = value;
            // Off the main thread, the call is queued and reports true before any check has run.
            MainThreadQueue.Post(mod, () => Set(mod, type, preset, field, v, scope));
            return true;
        }
        var so = Find(type, preset, out var m);
        var p = Prop(m, field);
        if (m == null) { mod.Log.Once($"preset-type:{type}", $"Presets: the game has no preset type '{type}'.", LogLevel.Warning); return false; }
        if (p == null) { mod.Log.Once($"preset-field:{type}{field}", $"Presets: '{type}' has no field '{field}' that can be changed (float, int, bool, string, enum, Vector2, Vector3, Color).", LogLevel.Warning); return false; }
        // A missing preset is rejected only once the world is ready. Before that the value is
        // stored, and Apply keeps retrying it.
        if (so == null && GameState.WorldReady) { mod.Log.Once($"preset-name:{type}{preset}", $"Presets: there is no {type} named '{preset}'.", LogLevel.Warning); return false; }
        // Enums are stored by name, and other values are formatted and then parsed back. This
        // check rejects, for example, "abc" for a float field.
        var text = value is Enum e ? e.ToString() : Format(value);
        if (!Parse(text, p.PropertyType, out _)) { mod.Log.Once($"preset-value:{type}{field}", $"Presets: '{text}' is not a valid {p.PropertyType.Name} for {type}.{field}.", LogLevel.Warning); return false; }
        // The sequence is at least the current UTC tick and always above its last value, so the
        // next call outranks earlier writes in Apply.
        _seq = Math.Max(_seq + 1, DateTime.UtcNow.Ticks);
        // The key uses p.Name, so a field given as "WEIGHT" is stored under its declared spelling.
        return Write(mod, Key(type, preset, p.Name), new Dto { V = text, Q = _seq }, scope);
    }

    // Scales a field whose value is a number or a vector by a factor, starting from the game's own
    // value where it has been recorded, otherwise from the live one. Returns true when something was
    // written.
    internal static bool Scale(ModContext mod, string type, string preset, string field, float factor, TuningScope scope)
    {
        if (!MainThreadQueue.IsMain) return false;
        var current = Read(type, preset, field);
        if (current == null) return false;
        // Scaling starts from the recorded game value, so a value of 10 raised to 20 and then
        // scaled by 2 gives 20, not 40. A type that Parse rejects, or one without a case below,
        // returns false.
        var baseText = _defaults.TryGetValue(KeyOf(type, preset, field, current), out var def) ? def : Format(current);
        Find(type, preset, out var m);
        var p = Prop(m, field);
        if (p == null || !Parse(baseText, p.PropertyType, out var pristine)) return false;
        object scaled = pristine switch
        {
            float f => f * factor,
            int i => (int)Math.Round((double)(i * factor)),
            Vector2 v2 => v2 * factor,
            Vector3 v3 => v3 * factor,
            _ => null,
        };
        return scaled != null && Set(mod, type, preset, field, scaled, scope);
    }

    private static string KeyOf(string type, string preset, string field, object a) => Key(type, preset, field);

    internal static bool Write(ModContext mod, string key, Dto dto, TuningScope scope)
    {
        if (mod == null) return false;
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(mod, () => Write(mod, key, dto, scope)); return true; }
        if (scope == TuningScope.Local)
        {
            if (!_local.TryGetValue(mod.Id, out var one)) _local[mod.Id] = one = new Dictionary<string, Dto>();
            // A null dto removes the key. Local writes apply at once, with no authority check.
            if (dto == null) one.Remove(key); else one[key] = dto;
            Apply();
            return true;
        }
        // The mod's map is copied, so the slot's current value is left untouched until Send
        // replaces it.
        var cur = _slot.Value.TryGetValue(mod.Id, out var s) ? new Dictionary<string, Dto>(s) : new Dictionary<string, Dto>();
        if (dto == null)
        {
            if (!cur.Remove(key)) return true;
        }
        else
        {
            // Writing the same text again, or removing a key that is not there, reports success
            // without updating the slot. In the first case the stored Q stays as it was.
            if (cur.TryGetValue(key, out var old) && old.V == dto.V) return true;
            cur[key] = dto;
        }
        return Send(mod.Id, cur);
    }

    internal static void ResetAll(ModContext mod)
    {
        if (mod == null) return;
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(mod, () => ResetAll(mod)); return; }
        if (_local.Remove(mod.Id)) Apply();
        // An empty map makes Send drop the mod's entry from the slot.
        if (_slot.Value.ContainsKey(mod.Id)) Send(mod.Id, new Dictionary<string, Dto>());
    }

    private static bool Send(string modId, Dictionary<string, Dto> values)
    {
        if (!Sod.Session.IsAuthority)
        {
            (ModRegistry.Find(modId) ?? Kit.Self).Log.Once("preset-client", "Presets: session values belong to the host; the change on this co-op client was ignored. Use TuningScope.Local for this machine.", LogLevel.Warning);
            return false;
        }
        _slot.Update(map =>
        {
            // An empty or null map removes the mod's entry instead of storing an empty one.
            if (values == null || values.Count == 0) map.Remove(modId); else map[modId] = values;
            return map;
        });
        return true;
    }

    private static void OnReceive(PlayerRef from, byte[] data)
    {
        // Messages are logged only on the host, once per sending player.
        if (from.IsLocal || !Sod.Session.IsHost) return;
        Kit.Self.Log.Once($"preset-client:{from.Id}", $"Presets: player {from} sent preset values; only the host sets them, so they were ignored.", LogLevel.Warning);
    }

    // ------------------------------------------------------------------ apply

    internal static void Apply()
    {
        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, Apply); return; }
        // Session values are gathered first, the newest winning; this machine's own values then go
        // over them. Only mods that are on count.
        var want = new Dictionary<string, Dto>();
        void Merge(Dictionary<string, Dictionary<string, Dto>> src, bool local)
        {
            if (src == null) return;
            foreach (var mm in src)
            {
                var m = ModRegistry.Find(mm.Key);
                if (m == null || m.IsSessionOff || m.IsDisabled) continue;
                // For a local value the key is always overwritten. For a session value it is set
                // when the key is new, or when its Q is at least the stored one, so a tie goes to
                // the mod read later.
                foreach (var v in mm.Value) if (!want.TryGetValue(v.Key, out var o) | local || v.Value.Q >= o.Q) want[v.Key] = v.Value;
            }
        }
        Merge(_slot?.Value, false);
        Merge(_local, true);
        var waiting = false;
        foreach (var kv in want)
        {
            var parts = kv.Key.Split('/');
            // A key that does not split into exactly three parts is skipped.
            if (parts.Length != 3) continue;
            var so = Find(parts[0], parts[1], out var m);
            var p = Prop(m, parts[2]);
            // A preset or field that cannot be found yet marks the pass as waiting, and its value
            // stays wanted.
            if (so == null || p == null) { waiting = true; continue; }
            // The game value is recorded only before the first write to a key. Text that no longer
            // parses is skipped silently, and the key is not marked as applied.
            try { if (!_defaults.ContainsKey(kv.Key)) _defaults[kv.Key] = Format(p.GetValue(so)); if (Parse(kv.Value.V, p.PropertyType, out var parsed)) { p.SetValue(so, parsed); _applied.Add(kv.Key); } }
            catch (Exception e) { Kit.Self.Log.Once($"preset-set:{kv.Key}", $"Presets: {kv.Key} could not be set: {Guard.Unwrap(e).Message}", LogLevel.Warning); }
        }
        // A key that is no longer wanted is dropped from _applied even when its preset cannot be
        // found. In that case the value is not restored.
        foreach (var key in _applied.ToList())
            if (!want.ContainsKey(key))
            {
                _applied.Remove(key);
                var parts = key.Split('/');
                var so = Find(parts[0], parts[1], out var m);
                var p = Prop(m, parts[2]);
                if (so != null && p != null && _defaults.TryGetValue(key, out var d))
                    try { if (Parse(d, p.PropertyType, out var parsed)) p.SetValue(so, parsed); } catch { }
            }
        // Raising _seq to the highest Q seen keeps later Set calls ahead of values stored in
        // earlier sessions.
        foreach (var v in want.Values) if (v.Q > _seq) _seq = v.Q;
        // The two-second ticker retries only while something is missing and the world is not ready
        // yet. After that, WorldReadyEvent and the other events call Apply.
        _pending = waiting && !GameState.WorldReady;
    }
}

internal sealed class PresetEditsKitModule : IKitModule
{
    public int Order => 53;
    /// <summary>
    /// PresetEdits.Init assigns _slot, and Set, Write and ResetAll read _slot.Value, so Init has to
    /// have run before them.
    /// </summary>
    public void Init() => PresetEdits.Init();
}

/// <summary>
/// One changeable field of a game preset.
/// </summary>
public sealed class TuningField
{
    internal readonly PropertyInfo Prop;
    internal TuningField(string owner, string name, Type type, PropertyInfo prop)
    { Owner = owner; Name = name; Type = type; Prop = prop; }

    /// <summary>The preset's record, e.g. InteractablePreset.</summary>
    public string Owner { get; }
    /// <summary>The field's own name as the game declares it.</summary>
    public string Name { get; }
    /// <summary>The owner and the field name, joined by a dot.</summary>
    public string FullName => $"{Owner}.{Name}";
    /// <summary>float, int, bool, string, an enum, Vector2, Vector3 or Color.</summary>
    public Type Type { get; }
    public object Default => TuningEngine.DefaultOf(this);
    public object Current => TuningEngine.Read(this);
    /// <summary>The sources whose value is the one in effect.</summary>
    public IReadOnlyList<string> ChangedBy => TuningEngine.ChangedBy(this);
    /// <summary>
    /// Current is read again on each call, through TuningEngine.Read.
    /// </summary>
    public override string ToString() => $"{FullName} ({Type.Name}) = {Current}";
}
