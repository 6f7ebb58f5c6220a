using System;
using System.Linq;
using System.Collections.Generic;

namespace SodApi;

// All endpoints, by channel (a received frame names only the channel - the registry is how it
// finds its endpoint). A state endpoint is attached when it is added.
internal static class NetRegistry
{
    private static readonly Dictionary<uint, NetEndpoint> _byChannel = new Dictionary<uint, NetEndpoint>();
    private static readonly object _lock = new object();

    // One endpoint per channel: a different endpoint on a taken channel is refused loudly,
    // never silently clobbered.
    internal static void Add(NetEndpoint ep)
    {
        lock (_lock)
        {
            // Adding the same instance again is allowed and leaves the map unchanged.
            if (_byChannel.TryGetValue(ep.Channel, out NetEndpoint existing) && !ReferenceEquals(existing, ep))
            {
                throw new InvalidOperationException(
                    $"{ep.Mod.Name}: network name '{ep.Name}' collides with '{existing.Name}' of {existing.Mod.Name} (same channel hash). Rename one of them.");
            }

            _byChannel[ep.Channel] = ep;
        }

        // Attach runs outside the lock, so it never holds _lock.
        if (ep is NetState state)
        {
            state.Attach();
        }
    }

    internal static void Remove(NetEndpoint ep)
    {
        lock (_lock)
        {
            // Removed only if the channel still maps to this instance, so a stale endpoint cannot
            // evict a newer one.
            if (_byChannel.TryGetValue(ep.Channel, out NetEndpoint existing) && ReferenceEquals(existing, ep))
            {
                _byChannel.Remove(ep.Channel);
            }
        }
    }

    internal static bool TryGet(uint channel, out NetEndpoint? ep)
    {
        lock (_lock)
        {
            return _byChannel.TryGetValue(channel, out ep);
        }
    }

    internal static NetState[] States()
    {
        lock (_lock)
        {
            // Returns a snapshot, so callers iterate without holding the lock.
            return _byChannel.Values.OfType<NetState>().ToArray();
        }
    }
}
