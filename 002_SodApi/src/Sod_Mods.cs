using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Injection;
using BepInEx.Unity.IL2CPP;
using SodApi.Net;

namespace SodApi;

/// <summary>
/// Mod coordination.
/// </summary>
public static partial class Sod
{
    public static class Mods
    {
        public static IReadOnlyList<ModContext> Registered => ModRegistry.All;

        public static ModContext Current
        {
            // NoInlining on the getter keeps GetCallingAssembly pointed at the mod that reads
            // Current.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly());
        }

        public static ModContext? Get(string guid) => ModRegistry.Find(guid);

        /// <summary>
        /// Whether a plugin with this GUID is loaded, optionally at
        /// <paramref name="minVersion"/> or later. <b>Note</b>: this is "present",
        /// NOT "registered with the SDK".
        /// </summary>
        public static bool IsLoaded(string guid, string? minVersion = null)
        {
            try
            {
                var plugins = IL2CPPChainloader.Instance?.Plugins;
                // False while the chainloader or its plugin table is not available yet.
                if (plugins is null || !plugins.TryGetValue(guid, out var info) || info is null) return false;
                if (minVersion is null) return true;
                var have = info.Metadata?.Version;
                // A plugin with no version fails any minimum-version check.
                if (have is null) return false;
                // An equal version counts as loaded. A minVersion that fails to parse throws here
                // and is caught, which returns false.
                return have.CompareTo(SemanticVersioning.Version.Parse(minVersion, true)) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Every loaded plugin, as data, each paired with its
        /// registered <see cref="ModContext"/> when it has one (null for a
        /// plugin that never registered).
        /// </summary>
        public static IReadOnlyList<PluginEntry> All
        {
            get
            {
                var list = new List<PluginEntry>();
                // Any failure during enumeration returns the entries collected so far instead of
                // throwing.
                try
                {
                    var plugins = IL2CPPChainloader.Instance?.Plugins;
                    if (plugins is not null)
                        foreach (var info in plugins.Values)
                        {
                            // Plugins without metadata have no GUID, so they are left out.
                            if (info?.Metadata is null) continue;
                            list.Add(new PluginEntry
                            {
                                Guid = info.Metadata.GUID,
                                Name = info.Metadata.Name,
                                Version = info.Metadata.Version?.ToString(),
                                Location = info.Location,
                                Context = ModRegistry.Find(info.Metadata.GUID),
                            });
                        }
                }
                catch
                {
                }
                return list;
            }
        }
    }
}
