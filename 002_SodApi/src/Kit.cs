/*
 * Holds the process-wide state the API sets up when its plugin loads: the plugin, its log, a
 * Harmony instance, a data folder under the BepInEx root and the API's own registry entry. Boot
 * runs from the plugin's Load and works in order: it captures the main thread, creates the folder,
 * binds config, registers itself, prewarms, adds the runner component, then creates and starts
 * every concrete IKitModule in this assembly. A runner or module that fails is logged and skipped,
 * so the rest still start. Shutdown runs the registered actions and ignores any exception they
 * throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SodApi;

/// <summary>
/// Startup state of the API behind <see cref="Sod"/>, booted by <see cref="SodApiPlugin"/>.
/// </summary>
internal static class Kit
{
    internal static SodApiPlugin? Plugin;
    internal static ManualLogSource? Log;
    internal static Harmony? Harmony;
    internal static string? DataDir;
    internal static ModContext? Self;

    /// <summary>
    /// Cache for BuildId, filled on first read.
    /// </summary>
    private static string? _buildId;

    /// <summary>The API level mods and peers compare; see <see cref="ApiLevel"/>.</summary>
    internal const string ApiVersion = "0.8";
    internal const string FrameworkAuthor = "Kestrel Vane";
    /// <summary>The level SOD API's own warnings are logged at.</summary>
    internal const LogLevel Warn = LogLevel.Warning;

    /// <summary>This build of SOD API, as peers exchange it.</summary>
    internal static string Version => BuildId;

    internal static string BuildId
    {
        get
        {
            if (_buildId != null)
                return _buildId;
            try
            {
                // Reads the assembly's informational version. If the attribute is missing or
                // reading it throws, the value is "0.8.0". The result is cached, so the attribute
                // is read only once.
                _buildId = typeof(Kit).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                           ?? "0.8.0";
            }
            catch
            {
                _buildId = "0.8.0";
            }

            return _buildId;
        }
    }

    internal static void Boot(SodApiPlugin plugin)
    {
        Plugin = plugin;
        Log = plugin.Log;

        MainThreadQueue.Capture();

        DataDir = Path.Combine(Paths.BepInExRootPath, "SodApi");
        // A failure to create the folder is ignored, and DataDir stays set even if the folder does
        // not exist.
        try
        {
            Directory.CreateDirectory(DataDir);
        }
        catch
        {
        }

        Harmony = new Harmony("sodapi.core");

        KitConfig.Bind(plugin.Config);
        Self = ModRegistry.RegisterSelf(plugin);

        NativeBodies.Prewarm();
        try
        {
            plugin.AddComponent<KitRunner>();
        }
        catch (Exception ex)
        {
            Log.LogError($"Runner could not start, SodApi ticks are off: {ex}");
        }

        // Modules start one at a time in DiscoverModules order. An exception from Init is
        // unwrapped and logged, and the next module still starts.
        foreach (var module in DiscoverModules())
            try
            {
                module.Init();
                Log.LogDebug($"Module {module.GetType().Name} started.");
            }
            catch (Exception ex)
            {
                Log.LogError($"Module {module.GetType().Name} failed to start: {Guard.Unwrap(ex)}");
            }

        Log.LogInfo($"SOD API {BuildId} by Kestrel Vane ready (API 0.8).");
    }

    /// <summary>Actions run on shutdown.</summary>
    private static readonly List<Action> _shutdown = new();

    /// <summary>Registers an action to run on shutdown.</summary>
    internal static void OnShutdown(Action a)
    {
        lock (_shutdown)
            _shutdown.Add(a);
    }

    internal static void Shutdown()
    {
        Action[] run;
        // Actions are copied under the lock and run outside it. An action added while the loop
        // runs is not run in this pass.
        lock (_shutdown)
            run = _shutdown.ToArray();
        foreach (var a in run)
            try
            {
                a();
            }
            catch
            {
            }
    }

    private static IEnumerable<IKitModule> DiscoverModules()
    {
        Type[] types;
        try
        {
            types = SafeReflection.Types(typeof(Kit).Assembly);
        }
        catch (ReflectionTypeLoadException ex)
        {
            // When some types fail to load, the types that did load are kept and the rest are
            // skipped.
            types = ex.Types.Where(t => t != null).ToArray()!;
        }

        var found = new List<IKitModule>();
        foreach (var type in types)
        {
            if (type.IsAbstract || type.IsInterface || !typeof(IKitModule).IsAssignableFrom(type))
                continue;
            try
            {
                // Passing true lets the call use a non-public parameterless constructor. A type
                // that cannot be created is logged and left out.
                found.Add((IKitModule)Activator.CreateInstance(type, true)!);
            }
            catch (Exception ex)
            {
                Log!.LogError($"Module {type.Name} could not be created: {Guard.Unwrap(ex).Message}");
            }
        }

        // Modules are sorted by Order, and ties are broken by ordinal type name. For example, Beta
        // (Order -1) runs first, then Alpha (0), then Gamma (0).
        return found.OrderBy(m => m.Order).ThenBy(m => m.GetType().Name, StringComparer.Ordinal);
    }

    // Time

    /// <summary>Shared clock base.</summary>
    internal static readonly Stopwatch Clock = Stopwatch.StartNew();
}
