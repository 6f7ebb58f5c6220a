using System;
using System.Collections.Generic;

namespace SodApi.Net.Abstractions
{
    /// <summary>
    /// Per-frame metadata. It is readonly because FrameHandler receives it by 'in' reference.
    /// </summary>
    public readonly struct FrameInfo
    {
        public readonly ushort Sender;
        public readonly Delivery Delivery;
        public FrameInfo(ushort sender, Delivery delivery)
        {
            Sender = sender;
            Delivery = delivery;
        }
    }

    /// <summary>
    /// Surface SodApi.Net exposes to every mod. Transport-agnostic: mods never learn which transport
    /// sits underneath.
    /// </summary>
    public interface INetProvider
    {
        int ContractVersion { get; }
        string Name { get; }                 // e.g. "TcpDevelopment", "Steam"
        NetRole Role { get; }                // Offline when no session
        ushort LocalPlayerId { get; }
        bool IsConnected { get; }
        bool IsWorldLive { get; }
        IReadOnlyList<ushort> Players { get; }

        // ---- Player lifecycle ----

        string GetPlayerName(ushort player);

        /// <summary>
        /// The active provider's platform avatar handle for a player, opaque to modules.
        /// </summary>
        object GetPlayerAvatar(ushort player);

        // ---- Send ----

        /// <summary>
        /// Queue a message to one or more peers.
        /// </summary>
        bool Send(ReadOnlySpan<byte> payload, Target to, ushort player, Delivery delivery, FrameFlags flags);

        // ---- Inbound ----

        event FrameHandler FrameReceived;

        // ---- Lifecycle ----

        /// <summary>
        /// Fires when local session role is determined.
        /// </summary>
        event Action<NetRole> SessionStarted;

        event Action SessionEnded;

        event Action<ushort /* player id */> PlayerJoined;

        event Action<ushort /* player id */> PlayerWorldReady;

        event Action<ushort /* player id */> PlayerLeft;

        // ---- Remote-action guard ----
        //
        // Mods wrap their apply section in 'using (net.BeginApplyRemote(sender))' so that game events raised
        // while applying a remote action are not broadcast again.

        bool IsApplyingRemote { get; }
        ushort ApplyingSender { get; }          // Sender of the remote action being applied
        /// <summary>
        /// Used in a using block, so the guard ends even when the apply section throws.
        /// </summary>
        IDisposable BeginApplyRemote(ushort sender);
    }

    public enum Target : byte { Host = 0, Others = 1, All = 2, Player = 3 }
    public enum Delivery : byte { ReliableOrdered = 0, ReliableUnordered = 1, Sequenced = 2, Unreliable = 3 }

    /// <summary>
    /// Bit flags that can be combined with |, so each new member needs its own unused power of two.
    /// </summary>
    [Flags]
    public enum FrameFlags : byte
    {
        None = 0,
        Session = 1 << 0,
        Perishable = 1 << 1,
    }

    /// <summary>
    /// The payload is a ReadOnlySpan, which cannot be kept past the call, so a handler that needs
    /// the bytes later must copy them.
    /// </summary>
    public delegate void FrameHandler(in FrameInfo info, ReadOnlySpan<byte> payload);

    /// <summary>
    /// Offline is 0, so a default NetRole reads as having no session.
    /// </summary>
    public enum NetRole : byte { Offline = 0, Host = 1, Client = 2 }
}
