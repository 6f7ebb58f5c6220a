using UnityEngine;

namespace SodApi;

/// One app installed on a computer, as the operating system lists it.
public sealed class ComputerAppEntry
{
    internal ComputerAppEntry(ComputerInfo computer, string asset, string name, Sprite icon, ModComputerApp mod)
    { Computer = computer; AssetName = asset; Name = name; Icon = icon; ModApp = mod; }

    public ComputerInfo Computer { get; }
    /// The app's asset name, which opens it.
    public string AssetName { get; }
    /// The name shown on the desktop.
    public string Name { get; }
    public Sprite Icon { get; }
    /// The mod's app behind this entry, or null for the game's own.
    public ModComputerApp ModApp { get; }

    /// <summary>
    /// The same as opening AssetName on this entry's computer.
    /// </summary>
    public bool Open() => ComputerEngine.Open(Computer, AssetName);

    /// <summary>
    /// For example "notes (Notes)", asset name first.
    /// </summary>
    public override string ToString() => AssetName + " (" + Name + ")";
}
