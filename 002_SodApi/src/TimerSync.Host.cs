using System.Text.Json;
using SodApi.Net.Abstractions;

namespace SodApi;

/// <summary>
/// The authority's half of <see cref="TimerSync"/>: it checks and rate-limits a client's
/// change, applies it, and on the host relays it to every player.
/// </summary>
internal static partial class TimerSync
{
    // Per sender, at most 40 relayed changes in each 5-second window.
    private static readonly Dictionary<ushort, (double Start, int Count)> _rate = new();

    private static void AuthorityRelay(PlayerRef from, Message msg)
    {
        if (msg.H || from.IsLocal || msg.Op == OpFull || msg.T is null || msg.T.K is null
            || msg.T.K.Length > 128)
        {
            return;
        }
        {
            double realNow = Ticks.Now;
            if (_rate.TryGetValue(from.Id, out var burst) && realNow - burst.Start < 5)
            {
                if (burst.Count >= 40) return;
                _rate[from.Id] = (burst.Start, burst.Count + 1);
            }
            else
            {
                _rate[from.Id] = (realNow, 1);
            }
        }

        ModTimers t = Find(msg.M);
        if (t is null) return;  // never invents a mod here

        if (msg.Op == OpSet)
        {
            // The sender is stamped here rather than taken from the message.
            msg.T.B = from.Id;
            t.ApplyRemoteSet(msg.T);
        }
        else if (msg.Op == OpCancel)
        {
            t.ApplyRemoteCancel(msg.T.K);
        }
        else
        {
            return;
        }

        if (Sod.Session.IsHost)
        {
            msg.H = true;
            KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(msg),
                             Target.All, 0, reliable: true);
        }
    }
}
