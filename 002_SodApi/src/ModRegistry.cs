using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace SodApi;

/// <summary>
/// One row per distinct mod/plugin instance.
/// Reverse-lookup by assembly.
/// Id/Name/Version are public.
/// </summary>
internal static class ModRegistry
{
    /// <summary>
    /// Keyed by assembly. An entry made without a plugin instance (from ForAssembly) can later be
    /// replaced by a plugin-backed registration of the same assembly.
    /// </summary>
    private static readonly Dictionary<Assembly, ModContext> _byAssembly = new();

    /// <summary>
    /// Ids compare case-insensitively, so ids differing only in case share one slot and the later
    /// registration wins the lookup.
    /// </summary>
    private static readonly Dictionary<string, ModContext> _byId =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Kept in registration order. All hands out a copy so callers can enumerate without holding
    /// the lock.
    /// </summary>
    private static readonly List<ModContext> _ordered = new();
    private static readonly object _lock = new();

    private static ModContext? _unknown;

    /// <summary>
    /// Fires each time a mod is added to the registry.
    /// </summary>
    internal static event Action<ModContext>? Registered;

    /// <summary>Fallback context for mods that never register.</summary>
    internal static ModContext Unknown => _unknown ??= new ModContext(
        id: "unknown",
        name: "Unknown mod",
        version: "0",
        plugin: null,
        assembly: null,
        log: new ModLog(Logger.CreateLogSource("SOD API:unknown")),
        config: null);

    /// <summary>Snapshot of all registered mods in order of registration.</summary>
    internal static IReadOnlyList<ModContext> All
    {
        get
        {
            lock (_lock)
                return _ordered.ToArray();
        }
    }

    // Registration
    /// <summary>Registers SodApi itself (builds Config from BasePlugin.Config).</summary>
    internal static ModContext RegisterSelf(SodApiPlugin plugin) => Register(plugin);

    /// <summary>
    /// Main overload: takes the plugin instance.
    /// Idempotent by assembly - second call returns the same instance.
    /// </summary>
    internal static ModContext Register(BasePlugin plugin)
    {
        if (plugin == null)
            throw new ArgumentNullException(nameof(plugin));

        var asm = plugin.GetType().Assembly;
        // Only a plugin-backed entry is final. An entry without a plugin falls through and gets
        // replaced by this registration.
        lock (_lock)
            if (_byAssembly.TryGetValue(asm, out var existing) && existing.Plugin != null)
                return existing;

        // Resolved outside the lock.
        var meta = MetadataHelper.GetMetadata(plugin);
        // Id falls back from the BepInPlugin GUID to the assembly simple name. Version ends at "0"
        // when neither metadata nor assembly carries one.
        var id = meta?.GUID ?? asm.GetName().Name;
        var name = meta?.Name ?? id;
        var version = meta?.Version?.ToString() ?? asm.GetName().Version?.ToString() ?? "0";

        return Add(new ModContext(id, name, version, plugin, asm,
            new ModLog(plugin.Log), plugin.Config));
    }

    /// <summary>
    /// Resolves the context for any assembly. Generic mods resolved from the call stack
    /// will land here.
    /// </summary>
    internal static ModContext ForAssembly(Assembly? asm)
    {
        if (asm == null)
            return Unknown;

        PluginInfo? info;
        lock (_lock)
        {
            if (_byAssembly.TryGetValue(asm, out var existing))
                return existing;
        }

        // Searched outside the lock, so two threads may resolve the same assembly at once. Add
        // decides which entry stays.
        info = FindPluginInfo(asm);

        // A plugin we didn't see load: register it with its own log and config.
        // Logger only for mods without a BasePlugin.
        if (info?.Instance is BasePlugin plugin)
            return Register(plugin);

        var id = info?.Metadata?.GUID ?? asm.GetName().Name;
        var name = info?.Metadata?.Name ?? asm.GetName().Name;
        var version = info?.Metadata?.Version?.ToString()
                      ?? asm.GetName().Version?.ToString()
                      ?? "0";

        return Add(new ModContext(id!, name!, version, null, asm,
            new ModLog(Logger.CreateLogSource(name!)), null));
    }


    // Queries
    internal static ModContext? Find(string id)
    {
        if (id == null)
            return null;

        lock (_lock)
            return _byId.TryGetValue(id, out var mod) ? mod : null;
    }

    private static ModContext Add(ModContext ctx)
    {
        ModContext winner;
        lock (_lock)
        {
            // Re-checked under the lock. If a plugin-backed entry arrived meanwhile, it is
            // returned and ctx is dropped without CheckApi or Registered running.
            if (ctx.Assembly != null && _byAssembly.TryGetValue(ctx.Assembly, out var existing)
                && existing.Plugin != null)
                return existing;

            if (ctx.Assembly != null)
            {
                _byAssembly[ctx.Assembly] = ctx;
            }

            _byId[ctx.Id] = ctx;

            // Drop entries by assembly, in case of "upgrade" replacement
            _ordered.RemoveAll(m => ReferenceEquals(m.Assembly, ctx.Assembly) && m.Assembly != null);
            _ordered.Add(ctx);
            winner = ctx;
        }

        // CheckApi and listeners run outside the lock, so slow work here does not block other
        // threads' lookups.
        CheckApi(ctx);

        // A throwing listener is only logged. The mod stays registered and is still returned.
        try
        {
            Registered?.Invoke(ctx);
        }
        catch (Exception ex)
        {
            Kit.Log?.LogWarning($"Mod registration listener failed: {Guard.Unwrap(ex).Message}");
        }

        return winner;
    }

    /// <summary>
    /// Disables a mod built against a newer SOD API.
    /// </summary>
    private static void CheckApi(ModContext ctx)
    {
        if (ctx.IsSodApi)
            return;

        // A MinApi that is missing or does not parse leaves the mod enabled. Example: "0.9" parses
        // as (0,9), which is above (0,8), so the mod is disabled. "0.8" and "0.7.3" pass.
        if (!ApiLevel.TryParse(ctx.Info.MinApi, out var required)
            || !ApiLevel.TryParse("0.8", out var provided))
            return;

        if (required.CompareTo(provided) <= 0)
            return;

        ctx.IsDisabled = true;
        ctx.DisabledReason = $"needs SOD API {ctx.Info.MinApi}, installed SOD API 0.8.0 " +
                             $"provides 0.8. Update SOD API.";
        ctx.Log.Error($"{ctx.Name} was not started: it {ctx.DisabledReason}");
    }

    internal static PluginInfo? FindPluginInfo(Assembly asm)
    {
        // Any failure while reading loader state returns null, and callers fall back to assembly
        // metadata.
        try
        {
            var all = IL2CPPChainloader.Instance?.Plugins;
            if (all == null)
                return null;

            // First pass matches on the loaded instance's assembly. Second pass matches on file
            // path, ignoring case, which also covers entries without an instance.
            foreach (var info in all.Values)
                if (info?.Instance != null && info.Instance.GetType().Assembly == asm)
                    return info;

            var loc = asm.Location;
            if (!string.IsNullOrEmpty(loc))
                return all.Values.FirstOrDefault(p =>
                    string.Equals(p?.Location, loc, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
        }

        return null;
    }
}

/// <summary>
/// API level as major.minor, compared numerically.
/// </summary>
internal readonly struct ApiLevel : IComparable<ApiLevel>
{
    public readonly int Major;
    public readonly int Minor;

    public ApiLevel(int major, int minor)
    {
        Major = major;
        Minor = minor;
    }

    public static bool TryParse(string? s, out ApiLevel v)
    {
        v = default;
        if (string.IsNullOrWhiteSpace(s))
            return false;

        // Only the first two segments count: "1.2.3" reads as 1.2 and "2" as 2.0. A non-numeric
        // segment such as "1.x" fails.
        var p = s.Trim().Split('.');
        if (!int.TryParse(p[0], out var major))
            return false;

        int minor = 0;
        if (p.Length > 1 && !int.TryParse(p[1], out minor))
            return false;

        v = new ApiLevel(major, minor);
        return true;
    }

    /// <summary>
    /// Compared as numbers, not text, so 0.10 ranks above 0.9.
    /// </summary>
    public int CompareTo(ApiLevel o) => Major != o.Major ? Major.CompareTo(o.Major) : Minor.CompareTo(o.Minor);
}
