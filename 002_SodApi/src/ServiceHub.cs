namespace SodApi;

using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;

/// The per-mod face of <see cref="ServiceHub"/>.
public sealed class ModServices
{
    private readonly ModContext _mod;
    internal ModServices(ModContext mod) => _mod = mod;

    /// Makes a service available under its static type. Providing again replaces it.
    public void Provide<T>(T service) where T : class => ServiceHub.Provide(_mod, typeof(T), service);

    /// <returns>The provided service of this type, or null.</returns>
    public T? Get<T>() where T : class => ServiceHub.Get(typeof(T)) as T;

    /// Runs <paramref name="use"/> with the service when it is (or becomes) available —
    /// immediately if it already is.
    public void WhenAvailable<T>(Action<T> use) where T : class
    {
        if (use == null) return;
        ServiceHub.Watch(_mod, typeof(T), o => use((T)o));
    }

    /// Exposes a function under a name, for other mods to call.
    /// The arguments are the ones the delegate declares.
    public void Expose(string name, Delegate function) => ServiceHub.Expose(_mod, name, function);

    /// Sends a signal under a name, with a value.
    public void Signal(string name, object? data = null) => ServiceHub.Signal(_mod, name, data);

    /// Hears a signal from a mod — or from any of them, when <paramref name="modId"/> is null.
    public IDisposable On(string? modId, string name, Action<object?> handler) => ServiceHub.On(_mod, modId, name, handler);
}

internal static class ServiceHub
{
    private sealed class Provider
    {
        public ModContext? Mod;
        public object? Value;
    }
    private sealed class Watcher
    {
        public ModContext? Mod;
        public Action<object>? Use;
    }

    private static readonly object _lock = new();
    private static readonly Dictionary<Type, Provider> _providers = new();
    private static readonly Dictionary<Type, List<Watcher>> _watchers = new();

    internal static void Provide(ModContext mod, Type t, object service)
    {
        if (service == null) throw new ArgumentNullException(nameof(service));

        Watcher[] hit;
        lock (_lock)
        {
            // Replacing your own service is silent; a warning is logged only when another mod's
            // service is taken over, and only once per type.
            if (_providers.TryGetValue(t, out var have) && !ReferenceEquals(have.Mod, mod))
                mod.Log.Once("svc-replace:" + t.FullName,
                    $"Services: {t.Name} from {have.Mod!.Name} is replaced by {mod.Name}.", LogLevel.Warning);
            _providers[t] = new Provider { Mod = mod, Value = service };

            hit = _watchers.TryGetValue(t, out var ws) ? ws.ToArray() : Array.Empty<Watcher>();
        }
        // Watchers run outside the lock, on a snapshot, so mod code never runs while the lock is
        // held, and a watcher added meanwhile cannot break the loop. Every Provide notifies,
        // including a replacement.
        foreach (var w in hit) w.Mod!.Site("Service " + t.Name).Invoke(w.Use!, service);
    }

    /// The provided service of a type, from any mod — or null.
    internal static object? Get(Type t)
    {
        lock (_lock)
            return _providers.TryGetValue(t, out var p) && Live(p.Mod) ? p.Value : null;
    }

    /// <summary>
    /// Runs when a service of this type is provided; immediately when one already is.
    /// </summary>
    internal static void Watch(ModContext mod, Type t, Action<object> use)
    {
        object? now;
        lock (_lock)
        {
            if (!_watchers.TryGetValue(t, out var list)) _watchers[t] = list = new List<Watcher>();
            list.Add(new Watcher { Mod = mod, Use = use });
            // The watcher is registered before the current value is read, so it stays on the list
            // and runs again on every later Provide.
            now = _providers.TryGetValue(t, out var p) && Live(p.Mod) ? p.Value : null;
        }
        if (now != null) mod.Site("Service " + t.Name).Invoke(use, now);
    }

    private static bool Live(ModContext? m) => m != null && !m.IsDisabled;

    // --- calls by name ----------------------------------------------------------------

    private sealed class Function
    {
        public ModContext? Mod;
        public string Name = "";
        public Delegate? Fn;
        public ParameterInfo[] Params = Array.Empty<ParameterInfo>();
    }

    private static readonly Dictionary<string, Function> _functions =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys are trimmed on both sides and compared ignoring case, so (" Foo ", "Bar ") gives
    /// "Foo/Bar", which matches "foo/bar". A null mod id gives "/Bar", the key for listeners that
    /// hear any mod.
    /// </summary>
    private static string Key(string? modId, string name) => (modId ?? "").Trim() + "/" + (name ?? "").Trim();

    /// Exposes a function under a name, within the mod. Exposing again replaces it.
    internal static void Expose(ModContext mod, string name, Delegate fn)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A function needs a name.", nameof(name));
        if (fn == null) throw new ArgumentNullException(nameof(fn));

        lock (_lock)
            _functions[Key(mod.Id, name)] = new Function
            {
                Mod = mod,
                Name = name.Trim(),
                Fn = fn,
                Params = fn.Method.GetParameters()
            };
    }

    /// The exposed function under a name in one mod, or null.
    internal static object? Find(string? modId, string name)
    {
        lock (_lock)
            return _functions.TryGetValue(Key(modId, name), out var f) && Live(f.Mod) ? f : null;
    }

    /// The exposed names of one mod — or of every mod, when <paramref name="modId"/> is null.
    internal static List<string> Names(string? modId)
    {
        lock (_lock)
        {
            var all = new List<string>();
            foreach (var kv in _functions)
            {
                if (!Live(kv.Value.Mod)) continue;
                // With no mod id the full key is listed, such as "mod/fn". With one, only the
                // trimmed name is listed.
                if (modId == null) all.Add(kv.Key);
                else if (string.Equals(kv.Value.Mod!.Id, modId, StringComparison.OrdinalIgnoreCase))
                    all.Add(kv.Value.Name);
            }
            all.Sort(StringComparer.OrdinalIgnoreCase);
            return all;
        }
    }

    /// <summary>
    /// Calls an exposed function. Arguments are converted to the parameter types, and missing
    /// trailing arguments take their declared defaults.
    /// </summary>
    /// <returns>False when there is no such function or its arguments do not fit it.</returns>
    internal static bool Call(string? modId, string name, object?[]? args, Type wanted, out object? result)
    {
        result = null;

        var f = Find(modId, name) as Function;
        if (f == null) return false;

        args ??= Array.Empty<object>();
        var ps = f.Params;

        // Extra arguments are refused rather than dropped. Each warning is logged once per
        // function name.
        if (args.Length > ps.Length)
        {
            f.Mod!.Log.Once("svc-args:" + f.Name,
                $"Services: '{f.Name}' called with {args.Length} arguments, it takes {ps.Length}.", LogLevel.Warning);
            return false;
        }

        var real = new object?[ps.Length];
        for (var i = 0; i < ps.Length; i++)
        {
            if (i >= args.Length)
            {
                if (!ps[i].HasDefaultValue)
                {
                    f.Mod!.Log.Once("svc-args:" + f.Name,
                        $"Services: '{f.Name}' is missing argument '{ps[i].Name}'.", LogLevel.Warning);
                    return false;
                }
                // Missing trailing arguments use their declared defaults. For fn(int a, int b = 5)
                // called with ["3"], a becomes 3 by conversion and b becomes 5.
                real[i] = ps[i].DefaultValue;
                continue;
            }
            if (!Convert(args[i], ps[i].ParameterType, out real[i]))
            {
                f.Mod!.Log.Once("svc-type:" + f.Name,
                    $"Services: '{f.Name}': argument '{ps[i].Name}' can't be {ps[i].ParameterType.Name}.", LogLevel.Warning);
                return false;
            }
        }

        object? ret = null;
        // Whatever TryInvoke reports is passed through; a throwing function comes back as false.
        var ok = f.Mod!.Site("Service " + f.Name).TryInvoke(() => f.Fn!.DynamicInvoke(real), out ret);
        result = ret;
        return ok;
    }

    /// Converts a value the way a call has to — an enum from its name or number, a primitive by conversion.
    internal static bool Convert(object? value, Type t, out object? result)
    {
        result = null;
        if (value == null)
        {
            result = t.IsValueType ? Activator.CreateInstance(t) : null;
            // Null fits a reference type or a Nullable<T>. For a plain value type, result holds
            // the default but the call is refused.
            return !t.IsValueType || Nullable.GetUnderlyingType(t) != null;
        }

        if (t.IsInstanceOfType(value)) { result = value; return true; }

        var nt = Nullable.GetUnderlyingType(t) ?? t;
        try
        {
            if (nt.IsEnum)
            {
                // Enum names match ignoring case. A number goes through Enum.ToObject; a value
                // that is neither string nor integral throws and ends in false.
                result = value is string s ? Enum.Parse(nt, s, ignoreCase: true) : Enum.ToObject(nt, value);
                return true;
            }
            if (value is IConvertible && (nt.IsPrimitive || nt == typeof(string) || nt == typeof(decimal)))
            {
                // Invariant culture, so "1.5" converts to 1.5 on every locale. Format and overflow
                // failures, such as 300 into a byte, are caught and give false.
                result = System.Convert.ChangeType(value, nt, System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
        }
        catch { }
        return false;
    }

    // --- signals ---------------------------------------------------------------------

    /// One handler of a signal under a name; disposing it stops listening.
    private sealed class Listener : IDisposable
    {
        public ModContext? Mod;
        public string Key = "";
        public Action<object?>? Handler;
        public void Dispose()
        {
            // Removing an already removed listener does nothing, so disposing twice is harmless.
            lock (_lock)
                if (_listeners.TryGetValue(Key, out var l)) l.Remove(this);
        }
    }

    private static readonly Dictionary<string, List<Listener>> _listeners =
        new(StringComparer.OrdinalIgnoreCase);

    internal static void Signal(ModContext mod, string name, object? data)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A signal needs a name.", nameof(name));

        Listener[] hit;
        lock (_lock)
        {
            var found = new List<Listener>();
            var own = Key(mod.Id, name);
            var any = Key(null, name);
            if (_listeners.TryGetValue(own, out var l)) found.AddRange(l);
            // When the sender's id is empty, its own key equals the any-mod key, so that list is
            // added only once and no handler runs twice.
            if (!string.Equals(own, any, StringComparison.OrdinalIgnoreCase) && _listeners.TryGetValue(any, out var la))
                found.AddRange(la);
            hit = found.ToArray();
        }

        foreach (var l in hit)
            if (Live(l.Mod)) l.Mod!.Site("Signal " + name).Invoke(l.Handler!, data);
    }

    /// <summary>
    /// Hears a signal under a name, from one mod, or from any of them when
    /// <paramref name="modId"/> is null. More than one may hear it.
    /// </summary>
    /// <returns>A handle that stops listening.</returns>
    internal static IDisposable On(ModContext mod, string? modId, string name, Action<object?> handler)
    {
        if (handler == null) throw new ArgumentNullException(nameof(handler));

        var l = new Listener { Mod = mod, Key = Key(modId, name), Handler = handler };
        lock (_lock)
        {
            if (!_listeners.TryGetValue(l.Key, out var list)) _listeners[l.Key] = list = new List<Listener>();
            list.Add(l);
        }
        return l;
    }
}
