using System;
using System.Collections.Generic;

namespace SodApi;

// Subscriber table plus the logic that decides where each send goes.
internal static class KitChannels
{
    // (channel, payload, to, player, reliable) -> sent?
    internal delegate bool SendFn(string channel, byte[] payload, Net.Abstractions.Target to, ushort player, bool reliable);
    /// <summary>
    /// While null, every send takes the local path below.
    /// </summary>
    internal static SendFn? Transport;

    // Each handler keeps its owning mod, so a throw is caught and logged against that mod.
    private static readonly Dictionary<string, List<(ModContext owner, Action<PlayerRef, byte[]> handler)>> _handlers = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, (ModContext owner, Func<PlayerRef, byte[]> capture)> _snapshots = new(StringComparer.Ordinal);
    private static readonly object _lock = new();

    internal static void On(string channel, Action<PlayerRef, byte[]> handler, ModContext? owner = null)
    {
        lock (_lock)
        {
            if (!_handlers.TryGetValue(channel, out var list)) _handlers[channel] = list = new();
            // No de-duplication: a handler registered twice is called twice per message.
            list.Add((owner ?? Kit.Self, handler));
        }
    }

    internal static void Snapshot(string channel, Func<PlayerRef, byte[]> capture, ModContext? owner = null)
    {
        // One capture per channel; a later registration replaces the earlier one and its owner.
        lock (_lock) _snapshots[channel] = (owner ?? Kit.Self, capture);
    }

    internal static IEnumerable<KeyValuePair<string, (ModContext owner, Func<PlayerRef, byte[]> capture)>> Snapshots
    { get { lock (_lock) return new List<KeyValuePair<string, (ModContext, Func<PlayerRef, byte[]>)>>(_snapshots); } }

    // With a transport in a multiplayer session, the transport sends. Otherwise a send addressed to everyone, the
    // host, or the local player id is delivered locally.
    internal static bool Send(string channel, byte[] payload, Net.Abstractions.Target to = Net.Abstractions.Target.Host, ushort player = 0, bool reliable = true)
    {
        var t = Transport;
        // The transport's own result is returned as is.
        if (t != null && Sod.Session.IsMultiplayer) return t(channel, payload, to, player, reliable);

        // Any other target (another player id, for example) delivers nothing locally and returns
        // false.
        bool local = to == Net.Abstractions.Target.All || to == Net.Abstractions.Target.Host
                  || (to == Net.Abstractions.Target.Player && player == SessionState.LocalId);
        if (local) Deliver(channel, PlayerRef.Local, payload);
        return local;
    }

    internal static void Deliver(string channel, PlayerRef from, byte[] payload)
    {
        (ModContext owner, Action<PlayerRef, byte[]> handler)[] snap;
        lock (_lock)
        {
            if (!_handlers.TryGetValue(channel, out var list)) return;
            // Handlers run from a copy made outside the lock. A handler can register another one
            // without changing the list being walked, and it does not block other threads.
            snap = list.ToArray();
        }
        // Messages from other players in a multiplayer session go through one-shot sites.
        bool paced = !from.IsLocal && Sod.Session.IsMultiplayer;
        // Sites are named per channel, so a failing handler disables only that mod's site for that
        // channel.
        foreach (var h in snap) (paced ? h.owner.OneShotSite("Channel " + channel) : h.owner.Site("Channel " + channel)).Invoke(h.handler, from, payload);
    }
}
