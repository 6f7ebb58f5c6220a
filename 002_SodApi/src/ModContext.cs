/*
 * Holds one mod's identity, plugin, config and log, and lazily creates its Harmony instance,
 * patcher, tick helper and data directory. Feature objects ("facets") are made on first access and
 * cached one per type. Named guard sites are cached and handed out, and when a site retires its
 * counts are folded into a per-name "(finished)" total. Disposables registered with Own, including
 * disposable facets, are disposed in reverse order by Dispose, which then unpatches. A single
 * _lock guards every dictionary and list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace SodApi;

public sealed class ModContext : IDisposable
{
    /// <summary>
    /// Keyed by the requested type T, so each facet type has at most one instance per mod.
    /// </summary>
    private readonly Dictionary<Type, object> _facets = new Dictionary<Type, object>();
    /// <summary>
    /// Ordinary shared sites, one per name.
    /// </summary>
    private readonly Dictionary<string, GuardSite> _sites = new Dictionary<string, GuardSite>(StringComparer.Ordinal);
    /// <summary>
    /// Sites handed out by OneShotSite, created with NoTrip set.
    /// </summary>
    private readonly Dictionary<string, GuardSite> _oneShotSites = new Dictionary<string, GuardSite>(StringComparer.Ordinal);
    /// <summary>
    /// Accumulated totals for retired sites, one per site name.
    /// </summary>
    private readonly Dictionary<string, GuardSite> _finished = new Dictionary<string, GuardSite>(StringComparer.Ordinal);
    /// <summary>
    /// Sites added by TrackSite; Sites returns a copy of this list.
    /// </summary>
    private readonly List<GuardSite> _allSites = new List<GuardSite>();
    private readonly List<IDisposable> _owned = new List<IDisposable>();
    private readonly object _lock = new object();
    private HarmonyLib.Harmony _harmony;
    private string _dataDir;
    private ModPatcher _patch;
    private ModTicks _ticks;
    /// <summary>
    /// Accumulates alongside CostTicks through AddCost.
    /// </summary>
    internal long FrameTicks;

    internal ModContext(string id, string name, string version, BasePlugin plugin, Assembly assembly, ModLog log, ConfigFile config)
    {
        Id = id;
        Name = name;
        Version = version;
        Plugin = plugin;
        Assembly = assembly;
        Log = log;
        Config = config;
        // The attribute is looked up on the assembly first, then on the plugin type, and
        // SodModAttribute.Default is used when neither has one.
        Info = (assembly != null ? assembly.GetCustomAttribute<SodModAttribute>() : null)
            ?? (plugin != null ? plugin.GetType().GetCustomAttribute<SodModAttribute>() : null)
            ?? SodModAttribute.Default;
    }

    public string Id { get; }
    public string Name { get; }
    public string Version { get; }
    public BasePlugin Plugin { get; }
    public Assembly Assembly { get; }
    public SodModAttribute Info { get; }
    public CoopPolicy Coop => Info.Coop;
    public ModLog Log { get; }
    public ConfigFile Config { get; }
    public bool IsSodApi => ReferenceEquals(this, Kit.Self);
    public bool IsDisabled { get; internal set; }
    public string DisabledReason { get; internal set; }
    public bool IsSessionOff { get; internal set; }
    public bool IsActive => !IsDisabled && !IsSessionOff;

    public string PluginDir
    {
        get
        {
            try
            {
                var location = Assembly?.Location;
                // An empty Location, which an assembly loaded from bytes reports, or any
                // exception, falls back to the BepInEx plugin path.
                return string.IsNullOrEmpty(location) ? Paths.PluginPath : Path.GetDirectoryName(location);
            }
            catch
            {
                return Paths.PluginPath;
            }
        }
    }

    public string DataDir
    {
        get
        {
            if (_dataDir != null) return _dataDir;
            // The result is the base directory (Kit.DataDir, or BepInEx root/SodApi), then "data",
            // then the sanitized id; id "a/b" gives "…/data/a_b". Errors from creating the
            // directory are swallowed, and the path is cached after the first read either way.
            var dir = Path.Combine(Kit.DataDir ?? Path.Combine(Paths.BepInExRootPath, "SodApi"), "data", SafeFileName(Id));
            try { Directory.CreateDirectory(dir); } catch { }
            return _dataDir = dir;
        }
    }

    /// <summary>
    /// Created on first access, and the mod id is used as the Harmony id.
    /// </summary>
    public HarmonyLib.Harmony Harmony => _harmony ??= new HarmonyLib.Harmony(Id);
    public ModPatcher Patch => _patch ??= new ModPatcher(this);
    public ModTicks Ticks => _ticks ??= new ModTicks(this);

    public long CostTicks { get; private set; }
    public double LastFrameMs { get; internal set; }

    internal void AddCost(long ticks)
    {
        CostTicks += ticks;
        FrameTicks += ticks;
    }

    internal IReadOnlyList<GuardSite> Sites
    {
        get
        {
            // Returns a copy, so callers can iterate it without holding the lock.
            lock (_lock) return _allSites.ToArray();
        }
    }

    internal void TrackSite(GuardSite s)
    {
        lock (_lock) _allSites.Add(s);
    }

    internal GuardSite Site(string name) => CachedSite(_sites, name, false);

    internal GuardSite OneShotSite(string name) => CachedSite(_oneShotSites, name, true);

    /// <summary>
    /// A null name becomes "?". The first request for a name creates a shared site, and later
    /// requests return that same instance. Names beginning with "Save " (ordinal, case-sensitive)
    /// are marked Essential.
    /// </summary>
    private GuardSite CachedSite(Dictionary<string, GuardSite> cache, string name, bool noTrip)
    {
        name ??= "?";
        lock (_lock)
        {
            if (cache.TryGetValue(name, out var cached)) return cached;
            var site = new GuardSite(this, name)
            {
                Shared = true,
                NoTrip = noTrip,
                Essential = name.StartsWith("Save ", StringComparison.Ordinal)
            };
            cache[name] = site;
            return site;
        }
    }

    internal bool RetireSite(GuardSite s)
    {
        GuardSite total;
        lock (_lock)
        {
            // The Retired flag makes a second retire of the same site return false.
            if (s.Retired) return false;
            s.Retired = true;
            int index = _allSites.LastIndexOf(s);
            if (index >= 0) _allSites.RemoveAt(index);
            // A site with no calls and no failures is dropped without creating a totals entry.
            if (s.Calls == 0 && s.Failures == 0) return true;
            if (!_finished.TryGetValue(s.Name, out total))
            {
                total = new GuardSite(this, s.Name + " (finished)") { Shared = true, NoTrip = true };
                _finished[s.Name] = total;
            }
        }
        // The additions happen outside the lock and use Interlocked. Two retired sites named "X"
        // with 3 and 4 calls leave "X (finished)" at 7 calls. LastError keeps the most recent
        // non-null error.
        Interlocked.Add(ref total.Calls, s.Calls);
        Interlocked.Add(ref total.Failures, s.Failures);
        Interlocked.Add(ref total.Ticks, s.Ticks);
        if (s.LastError != null) total.LastError = s.LastError;
        return true;
    }

    /// <summary>
    /// The factory runs outside the lock, so two threads may both create an instance. The second
    /// check returns the one stored first, and only that stored one is registered for disposal.
    /// </summary>
    internal T Facet<T>(Func<ModContext, T> factory) where T : class
    {
        lock (_lock)
        {
            if (_facets.TryGetValue(typeof(T), out var existing)) return (T)existing;
        }
        var created = factory(this);
        lock (_lock)
        {
            if (_facets.TryGetValue(typeof(T), out var other)) return (T)other;
            _facets[typeof(T)] = created;
            if (created is IDisposable disposable) _owned.Add(disposable);
        }
        return created;
    }

    /// <summary>
    /// Only reads the cache; it never creates a facet.
    /// </summary>
    internal bool TryGetFacet<T>(out T facet) where T : class
    {
        lock (_lock)
        {
            if (_facets.TryGetValue(typeof(T), out var existing))
            {
                facet = (T)existing;
                return true;
            }
        }
        facet = null;
        return false;
    }

    /// <summary>
    /// Null is returned unchanged. The object itself is returned so that a call can wrap
    /// construction, as in Own(new X()). IModOwned objects are told their owner after they are
    /// registered.
    /// </summary>
    public T Own<T>(T d) where T : IDisposable
    {
        if (d == null) return d;
        lock (_lock) _owned.Add(d);
        if (d is IModOwned owned) owned.OwnedBy(this);
        return d;
    }

    /// <summary>
    /// Removes only the last occurrence and does not dispose it, so an object owned twice needs two
    /// Disown calls.
    /// </summary>
    public void Disown(IDisposable d)
    {
        if (d == null) return;
        lock (_lock)
        {
            int index = _owned.LastIndexOf(d);
            if (index >= 0) _owned.RemoveAt(index);
        }
    }

    /// <summary>
    /// Calls that pass the same name share one cached site and its counts; a null name uses "Try".
    /// </summary>
    public bool Try(string what, Action action) => Site(what ?? "Try").Invoke(action);

    public void Dispose()
    {
        IDisposable[] owned;
        lock (_lock)
        {
            // Taking a snapshot and clearing it under the lock lets Dispose run outside the lock,
            // where it could otherwise deadlock with Own or Disown.
            owned = _owned.ToArray();
            _owned.Clear();
        }
        // Disposing in reverse order tears down the most recently owned objects first. A throwing
        // item is logged, and the loop goes on to the next one.
        for (int i = owned.Length - 1; i >= 0; i--)
        {
            try
            {
                owned[i].Dispose();
            }
            catch (Exception e)
            {
                Log.Warning("Dispose failed: " + Guard.Unwrap(e).Message);
            }
        }
        // Runs only if the patcher was ever created; any error is ignored.
        try { _patch?.UnpatchAll(); } catch { }
    }

    public override string ToString() => $"{Name} ({Id} {Version})";

    internal static string SafeFileName(string s)
    {
        // A null or empty name becomes "_".
        if (string.IsNullOrEmpty(s)) return "_";
        var invalid = Path.GetInvalidFileNameChars();
        var chars = s.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            // Each invalid character becomes '_', so the length is kept.
            if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
        }
        return new string(chars);
    }

    /// <summary>
    /// Each property creates its facet on first access and returns the same instance afterwards.
    /// </summary>
    public ModAchievements Achievements => Facet(m => new ModAchievements(m));
    public ModArt Art => Facet(m => new ModArt(m));
    public ModAudio Audio => Facet(m => new ModAudio(m));
    public ModBooks Books => Facet(m => new ModBooks(m));
    public ModBuild Build => Facet(m => new ModBuild(m));
    public ModCitizens Citizens => Facet(m => new ModCitizens(m));
    public ModCommands Commands => Facet(m => new ModCommands(m));
    public ModCrafting Crafting => Facet(m => new ModCrafting(m));
    public ModDiagnostics Diagnostics => Facet(m => new ModDiagnostics(m));
    public ModForensics Forensics => Facet(m => new ModForensics(m));
    public ModInformants Informants => Facet(m => new ModInformants(m));
    public ModMap Map => Facet(m => new ModMap(m));
    public ModModes Modes => Facet(m => new ModModes(m));
    public ModNet Net => Facet(m => new ModNet(m));
    public ModNews News => Facet(m => new ModNews(m));
    public ModObjectives Objectives => Facet(m => new ModObjectives(m));
    public ModPhone Phone => Facet(m => new ModPhone(m));
    public ModProperty Property => Facet(m => new ModProperty(m));
    public ModQuests Quests => Facet(m => new ModQuests(m));
    /// <summary>
    /// The facet cached here is keyed by ModRandom, and the property returns that facet's Rng.
    /// </summary>
    public Rng Random => Facet(m => new ModRandom(m)).Rng;
    public ModSave Save => Facet(m => new ModSave(m));
    public ModServices Services => Facet(m => new ModServices(m));
    public ModHotkeys Hotkeys => Facet(m => new ModHotkeys(m));
    public ModSettings Settings => Facet(m => new ModSettings(m));
    public ModReputation Reputation => Facet(m => new ModReputation(m));
    public ModStats Stats => Facet(m => new ModStats(m));
    public ModTimers Timers => Facet(m => new ModTimers(m));
    public ModTv Tv => Facet(m => new ModTv(m));
    public ModText Text => Facet(m => new ModText(m));
    public ModUi Ui => Facet(m => new ModUi(m));
    public ModWork Work => Facet(m => new ModWork(m));
}
