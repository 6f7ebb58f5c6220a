using System;
using BepInEx;

namespace SodApi;

/// <summary>One plugin that was loaded.</summary>
public sealed class PluginEntry
{
    internal PluginEntry()
    {
    }

    /// <summary>
    /// Filled in after construction. The constructor is internal, so only this library creates
    /// entries.
    /// </summary>
    public string Guid { get; internal set; }
    public string Name { get; internal set; }
    public string Version { get; internal set; }
    public string Location { get; internal set; }

    /// <summary>The SodApi view of the plugin, or null when it does not use SodApi (vanilla BepInEx).</summary>
    public ModContext? Context { get; internal set; }

    public bool UsesSodApi => Context != null;

    public override string ToString()
        => $"{Name} {Version} ({Guid})";
}
