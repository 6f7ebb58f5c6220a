using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace SodApi;

/// <summary>
/// SOD API core: lifecycle, discovery and logging for other IL2CPP mods.
/// </summary>
[BepInPlugin("sodapi.core", "SOD API", "0.8.0")]
public sealed class SodApiPlugin : BasePlugin
{
    public override void Load() => Kit.Boot(this);

    /// <summary>
    /// Shutdown actions run before the base unload.
    /// </summary>
    public override bool Unload()
    {
        Kit.Shutdown();
        return base.Unload();
    }
}
