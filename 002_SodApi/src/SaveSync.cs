/*
 * Carries save state between the co-op host and its clients over three named channels. The host
 * sends one slot's JSON on each change and the name of each named save, and the world channel's
 * snapshot is built from the host's current save name and its captured world slots. Receivers drop
 * any message that did not come from the host, or that arrives while they are the authority, and
 * hand the decoded content to SaveService. Init must run before any of this, since it registers
 * the handlers and the snapshot provider.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using SodApi.Net;
using SodApi.Net.Abstractions;

namespace SodApi;

/// <summary>
/// Save traffic over the co-op channels: the host sends world slot changes, a world
/// snapshot and the name of each of its saves to the clients; clients accept these
/// only from the host.
/// </summary>
internal static class SaveSync
{
    internal const string WorldChannel = "sodapi.save.world";
    internal const string SlotChannel = "sodapi.save.slot";
    internal const string SavedChannel = "sodapi.save.saved";

    sealed class SlotMsg { public string K { get; set; } public string D { get; set; } }
    sealed class WorldMsg { public string Host { get; set; } public Dictionary<string, string> Entries { get; set; } }
    sealed class SavedMsg { public string Name { get; set; } }

    internal static void Init()
    {
        KitChannels.On(SlotChannel, OnSlot);
        KitChannels.On(WorldChannel, OnWorld);
        KitChannels.On(SavedChannel, OnSaved);
        KitChannels.Snapshot(WorldChannel, CaptureWorld);
    }

    internal static void BroadcastSlot(string key, string json)
    {
        if (!Sod.Session.IsHost) return;
        // Uses the default serializer options, not SaveJson's, so the wire property names stay K
        // and D exactly as declared.
        KitChannels.Send(SlotChannel, JsonSerializer.SerializeToUtf8Bytes(new SlotMsg { K = key, D = json }),
            Target.All, player: 0, reliable: true);
    }

    internal static void SendHostSaved(string name)
    {
        if (!Sod.Session.IsHost || string.IsNullOrEmpty(name)) return; // autosave etc.
        KitChannels.Send(SavedChannel, JsonSerializer.SerializeToUtf8Bytes(new SavedMsg { Name = name }),
            Target.All, player: 0, reliable: true);
    }

    static byte[] CaptureWorld(PlayerRef to) =>
        JsonSerializer.SerializeToUtf8Bytes(new WorldMsg { Host = SaveService.CurrentName, Entries = SaveService.CaptureWorldSlots() });

    /// <summary>
    /// True only on a non-authority peer for a host sender, so the host itself never applies these
    /// messages.
    /// </summary>
    static bool FromHost(PlayerRef from) => !Sod.Session.IsAuthority && from.IsHost;

    static void OnSlot(PlayerRef from, byte[] data)
    {
        if (!FromHost(from) || data == null) return;
        var m = JsonSerializer.Deserialize<SlotMsg>(data);
        // A message missing its key or its data is dropped silently, with no reset of the slot.
        if (m?.K == null || m.D == null) return;
        SaveService.ApplyRemote(m.K, m.D, snapshot: false);
    }

    static void OnWorld(PlayerRef from, byte[] data)
    {
        if (!FromHost(from) || data == null) return;
        var m = JsonSerializer.Deserialize<WorldMsg>(data);
        if (m == null) return;
        // A snapshot without entries still reaches OnHostSnapshot, with an empty map, so the
        // host's save name is still delivered.
        SaveService.OnHostSnapshot(m.Host, m.Entries ?? new Dictionary<string, string>());
    }

    static void OnSaved(PlayerRef from, byte[] data)
    {
        if (!FromHost(from) || data == null) return;
        var m = JsonSerializer.Deserialize<SavedMsg>(data);
        // An undecodable or null message passes a null name on rather than returning early.
        SaveService.OnHostSaved(m?.Name);
    }
}
