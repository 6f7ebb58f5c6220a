/*
 * Wires up the time features: when a world unloads it resets the time tracker, and the timers
 * channel sends both its messages and its snapshots through TimerSync.
 */
using HarmonyLib;
using UnityEngine;

namespace SodApi;

internal sealed class TimeKitModule : IKitModule
{
    public int Order => 20;

    public void Init()
    {
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => TimeTracker.OnWorldUnloaded());
        KitChannels.On("sodapi.time.timers", TimerSync.OnMessage);
        KitChannels.Snapshot("sodapi.time.timers", TimerSync.CaptureFull);
        // The calendar self-test runs only in dev mode, and only a pass is logged.
        if (KitConfig.IsDev && GameDate.SelfTest())
        {
            Kit.Log?.LogInfo("Time: GameDate self-test passed.");
        }
    }
}
