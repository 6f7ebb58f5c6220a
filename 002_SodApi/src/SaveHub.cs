using System;
using System.Collections.Generic;

namespace SodApi;

// Save participants by key; a later registration under the same key replaces the earlier one.
internal static class SaveHub
{
    internal static event Action<ISaveParticipant>? Added;

    private static readonly Dictionary<string, ISaveParticipant> _all = new(StringComparer.Ordinal);
    private static readonly object _lock = new();

    internal static void Register(ISaveParticipant p)
    {
        lock (_lock) _all[p.Key] = p;
        // Fired outside the lock, and also when a key is replaced. A throwing listener is ignored.
        try { Added?.Invoke(p); } catch { }
    }

    // Removes the key only while it still belongs to this participant.
    internal static void Unregister(ISaveParticipant p)
    {
        lock (_lock)
        {
            // The reference check keeps a replaced participant from removing its replacement when
            // it unregisters.
            if (_all.TryGetValue(p.Key, out var current) && ReferenceEquals(current, p)) _all.Remove(p.Key);
        }
    }

    internal static IReadOnlyList<ISaveParticipant> All
    { get { lock (_lock) return new List<ISaveParticipant>(_all.Values); } }
}
