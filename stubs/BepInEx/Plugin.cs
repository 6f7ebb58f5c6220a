// Stand-in for BepInEx's plugin metadata: BepInPlugin, BepInDependency, PluginInfo, MetadataHelper.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version string that is not a semantic version, such as one of four numbers, gives
            // null in this stub, unlike BepInEx, which falls back to reading it as a
            // System.Version and keeps its major, minor and build parts.
            this.Version = SemanticVersioning.Version.TryParse(Version, out var v) ? v : null;
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public SemanticVersioning.Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
    }

    /// <summary>A plugin the chainloader knows of; whoever fills the chainloader's list sets these.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string TypeName { get; set; }
        public string Location { get; set; }
        public object Instance { get; set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType)
            => (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin), false);

        public static BepInPlugin GetMetadata(object plugin) => GetMetadata(plugin.GetType());
    }
}
