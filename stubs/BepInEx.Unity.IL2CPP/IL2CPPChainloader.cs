// Stand-in for BepInEx.Unity.IL2CPP.IL2CPPChainloader: loads BasePlugin plugins and hosts their Unity components.
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP
{
    public class IL2CPPChainloader : BaseChainloader<BasePlugin>
    {
        private static GameObject _manager;

        public static IL2CPPChainloader Instance { get; set; }

        /// <summary>Preloads the game's interop assemblies (the game and those it references) before the plugins, as BepInEx does.</summary>
        public override void Execute()
        {
            foreach (AssemblyName name in Assembly.Load("Assembly-CSharp").GetReferencedAssemblies()) Assembly.Load(name);
            base.Execute();
        }

        public override BasePlugin LoadPlugin(PluginInfo pluginInfo, Assembly pluginAssembly)
        {
            var type = pluginAssembly.GetType(pluginInfo.TypeName, true);
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            plugin.Load();
            return plugin;
        }

        /// <summary>Adds a component to the one kept-alive manager object, registering its type first.</summary>
        public static T AddUnityComponent<T>() where T : Component
        {
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(T))) ClassInjector.RegisterTypeInIl2Cpp<T>();
            return _manager.AddComponent<T>();
        }
    }
}
