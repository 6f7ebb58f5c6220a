/*
 * Routes player operations two ways: facade calls go through Call or Get to the co-op provider,
 * which is read fresh on each use and is null unless the network provider is connected and
 * implements ICoopPlayers, while host commands go through Command, which either runs them locally
 * or serializes a Cmd as JSON and sends it to the target player. Init registers the receiving
 * side, which accepts only host payloads and queues Run on the main thread. Run dispatches on Op
 * and needs the world to be ready. Freeze state and the announcement deadline are static and reset
 * when the world unloads.
 */
using System;
using System.Text.Json;
using BepInEx.Logging;
using SodApi.Net.Abstractions;
using UnityEngine;

namespace SodApi;

// Every PlayerInfo remote write: the co-op mod's player facade, and the host's player commands
// carried to the player's machine over "sodapi.players". When the co-op mod is not there every
// facade call below fails soft.
internal static class PlayerControl
{
    /// <summary>
    /// Raised through MainThreadQueue whenever the connected provider reports a board-group change.
    /// </summary>
    internal static readonly SodEvent<GameEventArgs> BoardGroupsEvent = new("Session.BoardGroupsChanged");

    const string Channel = "sodapi.players";

    /// <summary>
    /// The provider that last got the BoardGroupsChanged handler, compared by reference so a new
    /// provider instance is hooked and the same one is never hooked twice.
    /// </summary>
    static ICoopPlayers _hooked;
    /// <summary>
    /// The freeze state last applied on this machine, so a repeated freeze command with the same
    /// value is skipped.
    /// </summary>
    static bool _frozen;

    // The co-op mod's player facade while it is connected, else null. The board-group event is
    // hooked once per provider.
    internal static ICoopPlayers Provider
    {
        get
        {
            try
            {
                var net = NetProviders.Current;
                var raw = net is { IsConnected: true } ? net as ICoopPlayers : null;
                if (raw != null && !ReferenceEquals(raw, _hooked))
                {
                    _hooked = raw;
                    raw.BoardGroupsChanged += () => MainThreadQueue.Post(Kit.Self, () => BoardGroupsEvent.Raise(new GameEventArgs()));
                }
                return raw;
            }
            catch { return null; }
        }
    }

    // Color to the facade's uint (00000000 = clear).
    internal static uint Rgba(Color? c)
    {
        if (c == null) return 0;
        var col32 = (Color32)c.Value;
        // Packs R, G, B, A from high byte to low; opaque red (255, 0, 0, 255) becomes FF0000FF.
        var rgba = ((uint)col32.r << 24) | ((uint)col32.g << 16) | ((uint)col32.b << 8) | col32.a;
        // Fully transparent black packs to 0, which would read as clear, so it is sent as 1
        // instead.
        return rgba == 0 ? 1u : rgba;   // 00000000 is reserved for clear
    }

    // ---- Call routing ---------------------------------------------------

    internal static bool Call(Func<ICoopPlayers, bool> f) =>
        Call(0, (p, _) => f(p));

    /// <summary>
    /// False both when no provider is connected and when the call throws.
    /// </summary>
    internal static bool Call(ushort id, Func<ICoopPlayers, ushort, bool> f)
    {
        var provider = Provider;
        if (provider == null) return false;
        try
        {
            return f(provider, id);
        }
        catch (Exception ex)
        {
            // Keyed by exception type name, so each kind of failure is logged only once.
            Kit.Self.Log.Once("coopplayers:" + ex.GetType().Name, "The co-op mod's player call failed: " + Guard.Unwrap(ex).Message, LogLevel.Warning);
            return false;
        }
    }

    // Typed read with its own fallback.
    internal static T Get<T>(ushort id, Func<ICoopPlayers, ushort, T> f, T fallback)
    {
        // Unlike Call, a failing read is not logged; it just yields the fallback.
        var provider = Provider;
        if (provider == null) return fallback;
        try
        {
            return f(provider, id);
        }
        catch { return fallback; }
    }

    // ---- Wire ------------------------------------------------------------

    internal sealed class Cmd
    {
        /// <summary>
        /// The wire record; fields are shared across ops: P and R hold position and euler angles
        /// for "tp", B the freeze state or money message flag, N the crows, S the item preset or
        /// announce text, F the announce seconds.
        /// </summary>
        public string Op { get; set; } = "";
        public float[] P { get; set; }
        public float[] R { get; set; }
        public bool B { get; set; }
        public int N { get; set; }
        public float F { get; set; }
        public string S { get; set; }
    }

    internal static void Init()
    {
        KitChannels.On(Channel, OnReceive, Kit.Self);
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => { _frozen = false; _sayUntil = 0; });
    }

    // Apply (host, local target or solo) or send to the target's machine.
    internal static bool Command(ModContext mod, PlayerRef to, Cmd c)
    {
        mod ??= ModRegistry.Unknown;
        // An invalid ref is still accepted in solo when its Id is 0, which stands for the lone
        // local player.
        if (!to.IsValid && !(SessionState.Role == SessionRole.Solo && to.Id == 0)) return false;
        if (!Sod.Session.IsAuthority)
        {
            mod.Log.Once("playercmd-host:" + c.Op, "Player commands (" + c.Op + ") are for the host; the call was ignored.", LogLevel.Warning);
            return false;
        }
        // The local target and every solo call run here, queued to the main thread rather than run
        // inline.
        if (to.IsLocal || SessionState.Role == SessionRole.Solo)
        {
            MainThreadQueue.Post(mod, () => Run(c));
            return true;
        }
        try
        {
            // True means the bytes were handed to the channel, not that the target applied them.
            KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(c), Target.Player, to.Id, true);
            return true;
        }
        catch { return false; }
    }

    // Commands are accepted from the host only.
    static void OnReceive(PlayerRef from, byte[] data)
    {
        // Oversized payloads (over 4096 bytes) and anything not from the host are dropped without
        // a log.
        if (data == null || data.Length > 4096 || !from.IsHost) return;
        Cmd c;
        try { c = JsonSerializer.Deserialize<Cmd>(data); }
        catch { return; }
        if (c == null) return;
        MainThreadQueue.Post(Kit.Self, () => Run(c));
    }

    static void Run(Cmd c)
    {
        // Commands that arrive before the world is ready are discarded, not retried.
        if (!GameState.WorldReady) return;
        try
        {
            switch (c.Op)
            {
                case "tp":
                    if (c.P == null) return;
                    PlayerImpl.SetPosition(BuildRecord.V3(c.P),
                        c.R != null ? Quaternion.Euler(BuildRecord.V3(c.R)) : (Quaternion?)null);
                    break;
                case "freeze":
                    if (Player.Instance == null || _frozen == c.B) break;
                    _frozen = c.B;
                    // Movement is enabled when not frozen, so the flag is inverted.
                    Player.Instance.EnablePlayerMovement(!c.B, true);
                    break;
                case "money":
                    PlayerImpl.AddMoney(c.N, c.B);
                    break;
                case "item":
                    GiveItem(c.S);
                    break;
                case "say":
                    // Display time is clamped to 0.5–30 seconds: 0 becomes 0.5 and 60 becomes 30.
                    Say(c.S ?? "", Mathf.Clamp(c.F, 0.5f, 30f));
                    break;
            }
        }
        catch (Exception ex)
        {
            Kit.Self.Log.Warning("Player command '" + c.Op + "' failed: " + Guard.Unwrap(ex).Message);
        }
    }

    // Into the local player's hands through the game's own pickup path.
    static void GiveItem(string preset)
    {
        var p = PresetIndex.Interactable(preset);
        if (p == null) { Kit.Self.Log.Warning("GiveItem: there is no item preset named '" + preset + "'."); return; }
        // Created half a unit above the player, then picked up at once.
        var at = PlayerImpl.Position() + Vector3.up * 0.5f;
        var it = WorldOps.CreateWorld(p, Player.Instance, at, Vector3.zero);
        if (it == null) return;
        try
        {
            var pick = FirstPersonItemController.Instance;
            if (pick != null) pick.PickUpItem(it, false, false, true, true, true);
        }
        catch { }
    }

    // The announcement overlay: one line, anchored above center, cleared after its time.
    static OverlayCanvas _sayUi;
    static UiLabel _say;
    static double _sayUntil;

    static void Say(string text, float seconds)
    {
        // The overlay, label and 0.1-second clearing tick are built on the first announcement and
        // reused for later ones.
        if (_sayUi == null)
        {
            _sayUi = Overlay.Create("sodapi-announce", OverlayLayer.Modal);
            _say = UiLayout.Place(Widgets.Label(_sayUi, "", 18, UiAnchor.Left),
                UiAnchor.Center, 0, -160, 1400, 120);
            _say.FontSize = 54;
            _say.Align = UiAnchor.Center;
            Kit.Self.Ticks.Every(0.1, "announce", () =>
            {
                // Resetting _sayUntil to 0 marks nothing pending, so each message is cleared only
                // once.
                if (_say != null && _sayUntil > 0 && Ticks.Now > _sayUntil) { _sayUntil = 0; _say.Text = ""; }
            });
        }
        _say.Text = text;
        // A new message replaces the current one and restarts its timer.
        _sayUntil = Ticks.Now + seconds;
    }
}

internal sealed class PlayerControlKitModule : IKitModule
{
    public int Order => 56;
    public void Init() => PlayerControl.Init();
}
