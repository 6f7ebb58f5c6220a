using System;
using BepInEx.Logging;

namespace SodApi;

// =============================================================================
//  CitizensKitModule - wires the citizen surface into the kit's base.
//
//  Once per frame it polls the orders and the citizens' senses, and it tidies
//  up when the world unloads, the session changes or a player leaves.
//
//  HOST AUTHORITY. A client never runs orders: it asks (OrderEngine.Issue)
//  and the host answers. The host runs orders for its own part and for clients'
//  through the same engine, and tells clients what happened.
// =============================================================================
internal sealed class CitizensKitModule : IKitModule
{
    /// <summary>
    /// The same 55 is given to Ticks.AddKit below.
    /// </summary>
    public int Order => 55;

    public void Init()
    {
        CitizenSync.Init();
        Ticks.AddKit("Citizens", Poll, 55);

        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, static _ =>
        {
            // Orders are tidied before senses and sync are reset.
            OrderEngine.OnWorldGone();
            CitizenSenses.Reset();
            CitizenSync.Reset();
        });

        Sod.Session.ChangedEvent.Subscribe(Kit.Self, static e =>
        {
            OrderEngine.OnSessionChanged(e.Role);
            SpotHook.OnSessionChanged(e.Role);
            // Senses reset for every role but Client.
            if (e.Role != SessionRole.Client) CitizenSenses.Reset();
        });

        Sod.Session.PlayerLeftEvent.Subscribe(Kit.Self, static e =>
        {
            // Only the host runs other players' orders, so only it has any to end.
            if (Sod.Session.IsHost) OrderEngine.OnPlayerLeft(e.Player);
        });
    }

    private static void Poll()
    {
        // One clock for orders, sightings and hearings, taken once.
        double now = Ticks.Now;
        OrderEngine.Poll();
        CitizenSenses.Poll(now);
    }
}
