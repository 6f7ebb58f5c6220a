/*
 * Keeps a per-player table of the Sync Disks that remote lobby members run, and turns each
 * incoming table into Installed, Uninstalled and Upgraded events. Outgoing tables are JSON built
 * by Encode. SendOwn and OnPlayerReady send only the local player's disks, while the snapshot
 * callback Capture bundles the local table with every known remote one except the recipient's.
 * OnReceive filters and clamps the rows, then Apply swaps in the new table and diffs it against
 * the old one. Init must run first to register the channel and session hooks; a leaving player's
 * table is dropped, and switching to single play empties everything.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using SodApi.Net.Abstractions;

namespace SodApi;

/// <summary>
/// Replicates who's running which Sync Disk (and how far upgraded) across the lobby. On
/// a late join the host's snapshot and a later natural sync can arrive together; the refresh test is a
/// no-op for a table that already matches, so a disk that was there all along raises nothing.
/// </summary>
internal static class SyncDiskSync
{
    internal const string Channel = "sodapi.syncdisks.state";
    /// <summary>
    /// Keyed by player id. Apply replaces a player's inner dictionary wholesale and never edits it
    /// in place.
    /// </summary>
    private static readonly Dictionary<ushort, Dictionary<string, SyncDiskTracker.Entry>> _table = new();

    internal static void Init()
    {
        NetService.AllowClientRelay(Channel);
        KitChannels.On(Channel, OnReceive, Kit.Self);
        KitChannels.Snapshot(Channel, Capture, Kit.Self);
        Sod.Session.PlayerReadyEvent.Subscribe(Kit.Self, OnPlayerReady);
        Sod.Session.PlayerLeftEvent.Subscribe(Kit.Self, e => { _table.Remove(e.Player.Id); });
        // Switching to the single-player role forgets every remote table.
        Sod.Session.ChangedEvent.Subscribe(Kit.Self, e => { if (e.Role == SessionRole.Single) _table.Clear(); });
    }

    internal static void Clear() => _table.Clear();

    /// <summary>
    /// Returns false, with option and level both 0, when either the player or the disk name is
    /// unknown.
    /// </summary>
    internal static bool Entry(ushort player, string name, out int option, out int level)
    {
        option = level = 0;
        if (!_table.TryGetValue(player, out var own) || !own.TryGetValue(name, out var row)) return false;
        option = row.Option;
        level = row.Level;
        return true;
    }

    /// <summary>
    /// An unknown player gets a new empty dictionary, so callers never see null, and nothing
    /// written to it is kept.
    /// </summary>
    internal static IReadOnlyDictionary<string, SyncDiskTracker.Entry> Table(ushort player) =>
        _table.TryGetValue(player, out var t) ? t : new Dictionary<string, SyncDiskTracker.Entry>();

    /// <summary>Pushes the local player's own disks to the lobby.</summary>
    internal static void SendOwn(Dictionary<string, SyncDiskTracker.Entry> local)
    {
        // Outside multiplayer nothing is sent.
        if (!Sod.Session.IsMultiplayer) return;
        var json = Encode(false, new[] { (SessionState.LocalId, local) });
        try { KitChannels.Send(Channel, json, Target.Others); } catch { }
    }

    private static void OnPlayerReady(PlayerSessionArgs e)
    {
        if (!Sod.Session.IsMultiplayer) return;
        var who = e.Player;
        // Each peer sends its own table to the newcomer alone; when the newcomer is this machine, it goes to everyone.
        MainThreadQueue.Post(Kit.Self, () =>
        {
            SyncDiskTracker.EnsureActive();
            var json = Encode(false, new[] { (SessionState.LocalId, SyncDiskTracker.LocalSnapshot()) });
            try { if (who.IsLocal) KitChannels.Send(Channel, json, Target.Others); else KitChannels.Send(Channel, json, Target.Player, who.Id); } catch { }
        });
    }

    /// <summary>
    /// Builds the late-join snapshot for one recipient, with the local table first.
    /// </summary>
    private static byte[] Capture(PlayerRef to)
    {
        var all = new List<(ushort id, Dictionary<string, SyncDiskTracker.Entry> table)> { (SessionState.LocalId, SyncDiskTracker.LocalSnapshot()) };
        foreach (var kv in _table)
        {
            // The recipient's own row is left out, and ours is already first in the list.
            if (kv.Key != to.Id && kv.Key != SessionState.LocalId) all.Add((kv.Key, kv.Value));
        }
        // The snapshot flag makes receivers tag every resulting change as Restore.
        return Encode(true, all);
    }

    private static byte[] Encode(bool snapshot, IEnumerable<(ushort id, Dictionary<string, SyncDiskTracker.Entry> table)> rows)
    {
        var msg = new Msg { S = snapshot, P = new List<PlayerDisks>() };
        foreach (var (pid, table) in rows)
        {
            var pd = new PlayerDisks { Id = pid, D = new List<DiskRow>() };
            foreach (var kv in table) pd.D.Add(new DiskRow { N = kv.Key, O = kv.Value.Option, L = kv.Value.Level });
            msg.P.Add(pd);
        }
        return JsonSerializer.SerializeToUtf8Bytes(msg);
    }

    private static void OnReceive(PlayerRef from, byte[] data)
    {
        // Ignores our own echoes and empty payloads; JSON that fails to parse is logged and
        // dropped.
        if (from.IsLocal || data == null || data.Length == 0) return;
        Msg msg;
        try { msg = JsonSerializer.Deserialize<Msg>(data); }
        catch (Exception ex) { Kit.Log?.LogWarning($"SyncDisks: unreadable disk list from {from}: {Guard.Unwrap(ex).Message}"); return; }
        if (msg?.P == null) return;

        SyncDiskTracker.EnsureActive();
        foreach (var pd in msg.P)
        {
            // Id 0 and our own id are skipped, so a relayed copy of our own table never lands in
            // the table.
            if (pd == null || pd.Id == 0 || pd.Id == SessionState.LocalId) continue;
            // A client speaks only for itself and within a size limit; the host may relay anyone's table.
            if (!from.IsHost) { if (pd.Id != from.Id) continue; if ((pd.D?.Count ?? 0) > 64) continue; }
            var now = new Dictionary<string, SyncDiskTracker.Entry>(StringComparer.Ordinal);
            if (pd.D != null) foreach (var d in pd.D)
                {
                    // A row is kept only if its name is 1 to 128 characters and its option is 1 to
                    // 3. Level is clamped, so L = 7 becomes 3 and -2 becomes 0; for a repeated
                    // name, the later row wins.
                    if (d != null && !string.IsNullOrEmpty(d.N) && d.N.Length <= 128 && d.O is >= 1 and <= 3)
                        now[d.N] = new SyncDiskTracker.Entry { Option = d.O, Level = Math.Clamp(d.L, 0, 3) };
                }
            Apply(new PlayerRef(pd.Id), now, msg.S);
        }
    }

    private static void Apply(PlayerRef who, Dictionary<string, SyncDiskTracker.Entry> now, bool snapshot)
    {
        // When there was no earlier table, p becomes empty, so every incoming disk is reported as
        // Installed.
        var fresh = !_table.TryGetValue(who.Id, out var p);
        if (p == null) p = new Dictionary<string, SyncDiskTracker.Entry>(StringComparer.Ordinal);
        _table[who.Id] = now;

        // A player's first table, or any snapshot, is reported as Restore; later updates are
        // reported as Remote.
        var origin = fresh || snapshot ? Origin.Restore : Origin.Remote;
        // A disk that disappears or changes option is uninstalled at its old level. For example,
        // option 1 at level 2 becoming option 2 raises Uninstalled, then Installed with previous
        // level 0.
        foreach (var old in p)
        {
            if (!now.TryGetValue(old.Key, out var cur) || cur.Option != old.Value.Option)
                SyncDiskTracker.Raise(SyncDiskChange.Uninstalled, old.Key, old.Value, old.Value.Level, origin, who);
        }
        foreach (var cur in now)
        {
            // An unchanged option with a lower or equal level raises nothing, so a table that
            // matches the old one produces no events.
            if (!p.TryGetValue(cur.Key, out var old) || old.Option != cur.Value.Option)
                SyncDiskTracker.Raise(SyncDiskChange.Installed, cur.Key, cur.Value, 0, origin, who);
            else if (cur.Value.Level > old.Level)
                SyncDiskTracker.Raise(SyncDiskChange.Upgraded, cur.Key, cur.Value, old.Level, origin, who);
        }
    }

    /// <summary>
    /// Wire shape: S is the snapshot flag and P is the list of per-player tables.
    /// </summary>
    internal sealed class Msg
    {
        public bool S { get; set; }
        public List<PlayerDisks> P { get; set; }
    }

    /// <summary>
    /// Id is the player the rows belong to; D holds that player's disk rows.
    /// </summary>
    internal sealed class PlayerDisks
    {
        public ushort Id { get; set; }
        public List<DiskRow> D { get; set; }
    }

    /// <summary>
    /// N is the disk name, O the chosen option and L the upgrade level, as written by Encode and
    /// read by OnReceive.
    /// </summary>
    internal sealed class DiskRow
    {
        public string N { get; set; }
        public int O { get; set; }
        public int L { get; set; }
    }
}
