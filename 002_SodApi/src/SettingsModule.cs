using System;
using BepInEx.Configuration;

namespace SodApi;

/// <summary>Starts the settings hub, hotkey input and co-op settings sync.</summary>
internal sealed class SettingsModule : IKitModule
{
    public int Order => 20;

    public void Init()
    {
        ConfigFile hub = Kit.Self?.Config;      // the hub's own options live on the kit's config file
        if (hub == null) hub = Kit.Plugin?.Config;
        HubConfig.Bind(hub);
        SettingsSync.Init();

        Ticks.AddKit("Settings.Input", () => { HotkeyService.Poll(); InputSuppress.Tick(); }, 30);
        Ticks.AddKit("Settings.Hub", SettingsHub.Tick, 40);

        Sod.Game.MainMenuReady.Subscribe(Kit.Self, _ => SettingsHub.MarkDirty());

        // Cancels any key capture in progress and restores suppressed input, so no keys stay
        // blocked after shutdown.
        Kit.OnShutdown(() =>
        {
            KeyCapture.Cancel();
            InputSuppress.RestoreAll();
        });
    }
}
