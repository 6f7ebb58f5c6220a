using Il2CppInterop.Runtime;
using UnityEngine;

namespace SodApi;

/// <summary>The computers kit – everything that lets a mod put its own software on a computer.</summary>
internal sealed class ComputersKitModule : IKitModule
{
    /// <summary>
    /// Position among the kit modules.
    /// </summary>
    public int Order => 47;

    public void Init()
    {
        // Printing is set up before the Files app, whose plain view offers a Print button.
        ComputerPrinting.Init();                        // save, patches, hooks
        ComputerFiles.Init();                           // the built-in "Files" app

        Ticks.AddKit("ComputerUse", ComputerEngine.UsePoll, 45);

        // An app's state belongs to one world: unloading or loading a world forgets it.
        static void Clear(GameEventArgs _) => ComputerEngine.OnWorldGone();
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, Clear);
        // Cleared on both events, so state cannot carry from one world into the next.
        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, Clear);
    }
}
