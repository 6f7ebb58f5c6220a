/*
 * Timer changes are wrapped in a Message, serialized to UTF-8 JSON and sent on one channel: from
 * the host to all players, from anyone else to the host. Incoming payloads are deserialized and
 * passed to AuthorityRelay on the authority, or to ClientApply elsewhere, which accepts only host
 * messages. A full capture packs each mod's timer states under its mod id, and applying one skips
 * mods that this machine cannot find or has disabled.
 */
using System.Text.Json;
using SodApi.Net.Abstractions;

namespace SodApi;

/// <summary>
/// Keeps timer schedules in step across a multiplayer session. Changes are sent as they are
/// made; the authority checks a client's change, applies it and relays it to every player, and
/// the host's whole set can be captured with <see cref="CaptureFull"/>.
///
/// The channel carries only mod ids, timer keys and game-minute numbers.
/// </summary>
internal static partial class TimerSync
{
    internal const string Channel = "sodapi.time.timers";

    /// <summary>
    /// These op values are part of the wire format, so the sending and receiving sides must agree
    /// on them.
    /// </summary>
    private const int OpSet = 0;
    private const int OpCancel = 1;
    private const int OpFull = 2;

    // ---------------------------------------------------------------- sending

    internal static void SendSet(ModContext mod, TimerDto dto)
        => Send(new Message { Op = OpSet, M = mod.Id, T = dto });

    /// <summary>
    /// A cancel carries only the timer key, inside a TimerDto whose other fields stay unset.
    /// </summary>
    internal static void SendCancel(ModContext mod, string key)
        => Send(new Message { Op = OpCancel, M = mod.Id, T = new TimerDto { K = key } });

    private static void Send(Message msg)
    {
        // Single-player sessions and messages without a mod id send nothing.
        if (!Sod.Session.IsMultiplayer || msg.M is null) return;
        try
        {
            // H records whether the sender was the host, and ClientApply rejects any message
            // without it.
            msg.H = Sod.Session.IsHost;
            KitChannels.Send(Channel, JsonSerializer.SerializeToUtf8Bytes(msg),
                Sod.Session.IsHost ? Target.All : Target.Host, 0, reliable: true);
        }
        catch (Exception ex)
        {
            // Send failures are logged and swallowed, so the caller never sees an exception from
            // the send.
            Kit.Log?.LogWarning("Time: timer sync send failed: " + Guard.Unwrap(ex).Message);
        }
    }

    // ---------------------------------------------------------------- capture

    internal static byte[] CaptureFull(PlayerRef player)
    {
        var msg = new Message { Op = OpFull, H = true, Full = new List<ModEntry>() };
        foreach (ModTimers t in TimerHub.All)
            msg.Full.Add(new ModEntry { M = t.Mod.Id, T = t.CaptureStates() });
        return JsonSerializer.SerializeToUtf8Bytes(msg);
    }

    // ---------------------------------------------------------------- applying

    internal static void OnMessage(PlayerRef from, byte[] payload)
    {
        if (payload is null || payload.Length == 0) return;
        Message msg;
        // Malformed JSON is dropped silently, like an empty payload.
        try { msg = JsonSerializer.Deserialize<Message>(payload); }
        catch { return; }
        if (msg is null) return;

        if (Sod.Session.IsAuthority) AuthorityRelay(from, msg);
        else ClientApply(from, msg);
    }

    private static void ClientApply(PlayerRef from, Message msg)
    {
        // Both the H flag and the actual sender must be the host, so a message from any other
        // player is ignored even if it sets H.
        if (!msg.H || !from.IsHost) return;
        if (msg.Op == OpFull)
        {
            if (msg.Full is null) return;
            // Null entries and mods that Find cannot resolve are skipped, and the rest of the
            // capture is still applied.
            foreach (ModEntry e in msg.Full) Find(e?.M)?.ApplyStates(e.T);
            return;
        }
        ModTimers t = Find(msg.M);
        if (t is null || msg.T is null) return;
        if (msg.Op == OpSet) t.ApplyRemoteSet(msg.T);
        else if (msg.Op == OpCancel) t.ApplyRemoteCancel(msg.T.K);
    }

    private static ModTimers Find(string modId)
    {
        if (string.IsNullOrEmpty(modId)) return null;
        ModContext mod = ModRegistry.Find(modId);
        if (mod is null || mod.IsDisabled) return null;  // this machine is not running that mod
        return mod.TryGetFacet(out ModTimers t) ? t : null;
    }

    // ---------------------------------------------------------------- wire schema

    internal sealed class Message
    {
        public int Op { get; set; }
        public bool H { get; set; }
        public string M { get; set; }
        public TimerDto T { get; set; }
        /// <summary>
        /// Filled only for OpFull, where it holds one entry per mod.
        /// </summary>
        public List<ModEntry> Full { get; set; }
    }

    internal sealed class ModEntry
    {
        public string M { get; set; }
        public List<TimerDto> T { get; set; }
    }
}
