/*
 * Registers the UI tick with Ticks, initialises the HUD, widget input, menu buttons and notices
 * services, and routes world unload, main menu ready and shutdown to UiRuntime.
 */
using System;
using HarmonyLib;

namespace SodApi;

internal sealed class UiModule : IKitModule
{
    public int Order => 40;

    public void Init()
    {
        Ticks.AddKit("UI", UiRuntime.Tick, 50);

        HudService.Init();
        WidgetInput.Init();
        MenuButtons.Init();
        KitNotices.Init();

        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, (GameEventArgs _) => UiRuntime.OnWorldUnloaded());
        Sod.Game.MainMenuReadyEvent.Subscribe(Kit.Self, (GameEventArgs _) => UiRuntime.OnMainMenuReady());
        Kit.OnShutdown(UiRuntime.Shutdown);
    }
}
