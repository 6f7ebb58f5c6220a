using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using SodApi.Net.Abstractions;

namespace SodApi;

/// <summary>Host-authoritative co-op settings.
/// Host -> client: every shared setting travels as its serialized TOML value. A client asks for the full set
/// after joining, and the host sends single values whenever one changes. Values for settings that are not
/// registered yet on the client are buffered and applied when the setting binds. Leaving the client role
/// drops all host values.</summary>
internal static class SettingsSync
{
    internal const string Channel = "sodapi.settings";
    internal const string RequestChannel = "sodapi.settings.request";

    static bool _init;
    /// <summary>
    /// Latest host value per (mod id, sync key) for settings not registered yet. A newer message
    /// overwrites it, and it is cleared when the client role ends.
    /// </summary>
    static readonly Dictionary<(string mod, string syncKey), string> _pending = new Dictionary<(string, string), string>();
    /// <summary>
    /// Time of the last full reply per peer id, in Ticks.Now units.
    /// </summary>
    static readonly Dictionary<ushort, double> _lastReply = new Dictionary<ushort, double>();

    internal static void Init()
    {
        if (_init) return;
        _init = true;
        KitChannels.On(Channel, OnReceive, Kit.Self);
        // Clients ask for the host's values after joining.
        KitChannels.On(RequestChannel, OnRequest, Kit.Self);
        KitChannels.Snapshot(Channel, _ => Encode(AllHostSynced(), full: true), Kit.Self);
        Sod.Session.Changed.Subscribe(Kit.Self, OnSessionChanged);
    }

    /// <summary>Host side: sends a shared setting's new value to the other players.</summary>
    internal static void Broadcast(Setting s)
    {
        // Only a multiplayer host sends, and only shared settings that belong to a mod.
        if (!Sod.Session.IsMultiplayer || !Sod.Session.IsHost || s.Mod == null || s.EffectiveSync != Sync.Shared) return;
        if (!MainThreadQueue.IsMain)                    // send from the main thread
        {
            MainThreadQueue.Post(Kit.Self ?? ModRegistry.Unknown, () => Broadcast(s));
            return;
        }
        string ser = s.Serialize();
        if (ser == null) return;
        var one = new List<string[]> { new[] { s.Mod.Id, s.SyncKey, ser } };
        // Marked not full, so clients apply it as Remote rather than Restore.
        KitChannels.Send(Channel, Encode(one, full: false), Target.Others);
    }

    static void OnRequest(PlayerRef from, byte[] payload)
    {
        if (!Sod.Session.IsHost || !from.IsValid || from.IsLocal) return;
        double now = Ticks.Now;
        // A peer that asks again within 2.0 Ticks.Now units gets no second snapshot.
        if (_lastReply.TryGetValue(from.Id, out double last) && now - last < 2.0) return;   // at most one reply per peer in that window
        _lastReply[from.Id] = now;
        KitChannels.Send(Channel, Encode(AllHostSynced(), full: true), Target.Player, from.Id);
    }

    /// <summary>Bind-time: do we have a host value waiting for this setting? (client + shared only).</summary>
    internal static bool TakePending(Setting s, out string value)
    {
        value = null;
        // Only clients use buffered values. A host or solo player never takes them.
        if (s.Mod == null || !Sod.Session.IsClient || s.EffectiveSync != Sync.Shared) return false;
        var k = (s.Mod.Id, s.SyncKey);
        if (!_pending.TryGetValue(k, out value)) return false;
        // Each buffered value is consumed once.
        _pending.Remove(k);
        return true;
    }

    static List<string[]> AllHostSynced()
    {
        var r = new List<string[]>();
        foreach (ModContext m in ModRegistry.All)
            if (m.TryGetFacet(out ModSettings ms))
                foreach (Setting s in ms.All)
                    if (s.EffectiveSync == Sync.Shared && s.IsBound)
                    {
                        string ser = s.Serialize();
                        if (ser != null) r.Add(new[] { m.Id, s.SyncKey, ser });
                    }
        return r;
    }

    static byte[] Encode(List<string[]> items, bool full)
    {
        string json = JsonSerializer.Serialize(new Wire { Full = full, Items = items });
        return Encoding.UTF8.GetBytes(json);
    }

    sealed class Wire
    {
        public bool Full { get; set; }
        public List<string[]> Items { get; set; } = new List<string[]>();   // [mod, syncKey, toml]
    }

    static void OnReceive(PlayerRef from, byte[] payload)
    {
        // Only a non-authority peer accepts values, and only from the host.
        if (Sod.Session.IsAuthority || !from.IsHost || payload == null) return;
        Wire w;
        try { w = JsonSerializer.Deserialize<Wire>(Encoding.UTF8.GetString(payload)); }
        catch (Exception e) { Kit.Log?.LogWarning($"Bad settings message from the host: {e.Message}"); return; }
        if (w?.Items == null) return;

        // Full snapshots apply as Restore, single updates as Remote.
        Origin origin = w.Full ? Origin.Restore : Origin.Remote;
        int applied = 0;
        foreach (string[] it in w.Items)
        {
            if (it == null || it.Length < 3) continue;
            Setting s = Find(it[0], it[1]);
            // Buffered and skipped items are not counted, so the logged "waiting" figure also
            // includes malformed and non-shared items.
            if (s == null) { _pending[(it[0], it[1])] = it[2]; continue; }      // the mod may not have registered yet
            // A setting that is local on this client keeps its own value.
            if (s.EffectiveSync != Sync.Shared) continue;
            s.ApplyHost(it[2], origin);
            applied++;
        }
        if (w.Full) Kit.Log?.LogInfo($"Host settings received: {applied} applied, {w.Items.Count - applied} waiting for their mods.");
        SettingsHub.RefreshLocks();
    }

    static Setting Find(string modId, string syncKey)
    {
        ModContext m = ModRegistry.Find(modId);
        if (m == null || !m.TryGetFacet(out ModSettings ms)) return null;
        foreach (Setting s in ms.All) if (s.SyncKey == syncKey) return s;
        return null;
    }

    /// <summary>Becoming a client asks the host for its values; any other role drops pending and host values.</summary>
    static void OnSessionChanged(SessionChangedArgs e)
    {
        if (e.Role == SessionRole.Client)   // ask the host for its snapshot
            KitChannels.Send(RequestChannel, new byte[] { 1 }, Target.Host);
        // Any other role drops all host state, and ClearHost returns each setting to its
        // LocalValue.
        if (e.Role != SessionRole.Client)
        {
            _pending.Clear();
            _lastReply.Clear();
            foreach (ModContext m in ModRegistry.All)
                if (m.TryGetFacet(out ModSettings ms))
                    foreach (Setting s in ms.All) s.ClearHost();
        }
        SettingsHub.RefreshLocks();
    }
}
