// Stand-in for BepInEx.Bootstrap.BaseChainloader: the list of known plugins, loaded in dependency order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public abstract class BaseChainloader<TPlugin>
    {
        private static ManualLogSource Log => Logger.InternalLogSource;

        /// <summary>Known plugins by GUID; whoever starts BepInEx fills it before Execute.</summary>
        public Dictionary<string, PluginInfo> Plugins { get; } = new Dictionary<string, PluginInfo>();
        public List<string> DependencyErrors { get; } = new List<string>();

        public event Action<PluginInfo> PluginLoad;
        public event Action Finished;

        public abstract TPlugin LoadPlugin(PluginInfo pluginInfo, Assembly pluginAssembly);

        /// <summary>Loads every listed plugin not loaded yet, each after the plugins it depends on, then raises Finished.</summary>
        public virtual void Execute()
        {
            var visited = new HashSet<string>();
            foreach (var guid in Plugins.Keys.ToList()) Load(guid, visited);
            Finished?.Invoke();
        }

        private void Load(string guid, HashSet<string> visited)
        {
            if (!visited.Add(guid) || !Plugins.TryGetValue(guid, out var info) || info.Instance != null) return;
            try
            {
                var assembly = Assembly.LoadFrom(info.Location);
                var type = assembly.GetType(info.TypeName, true);
                foreach (BepInDependency dependency in type.GetCustomAttributes(typeof(BepInDependency), true))
                {
                    Load(dependency.DependencyGUID, visited);
                    bool loaded = Plugins.TryGetValue(dependency.DependencyGUID, out var dep) && dep.Instance != null;
                    // A hard dependency counts as met once its plugin has an instance. This stub
                    // never checks the version that the dependency asks for, while BepInEx also
                    // refuses a dependency whose version falls outside it.
                    if (!loaded && (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    {
                        DependencyErrors.Add($"Could not load [{info}] because it has missing dependencies: {dependency.DependencyGUID}");
                        Log.LogError(DependencyErrors[DependencyErrors.Count - 1]);
                        return;
                    }
                }
                Log.LogInfo($"Loading [{info}]");
                info.Instance = LoadPlugin(info, assembly);
                PluginLoad?.Invoke(info);
            }
            catch (Exception e)
            {
                Log.LogError($"Error loading [{info}]: {e}");
            }
        }
    }
}
