using System.Text;
using System.Text.Json;
using SodApi.Net.Abstractions;

namespace SodApi;

/// <summary>
/// The dialog state of the session: which once-only options were used, and which options are
/// unlocked for which citizens.
///
/// In multiplayer the host holds the state. A player who joins gets the host's snapshot, every
/// change afterwards is sent on, and a player's own changes go to the host, which screens them
/// and passes what is left on to all players.
/// </summary>
internal static class DialogState
{
    internal const string Channel = "sodapi.dialogs.state";
    /// <summary>
    /// A cap on used and unlocked entries together, enforced in Valid.
    /// </summary>
    private const int MaxEntries = 50000;
    private const int MaxKeyLength = 300;

    private static readonly object _lock = new();
    /// <summary>
    /// The value is the day the option was used. PerWorld entries are stored under citizen 0.
    /// </summary>
    private static readonly Dictionary<(string Key, int Citizen), int> _used = new();
    private static readonly HashSet<(string Key, int Citizen)> _unlocked = new();

    internal static void Init()
    {
        KitChannels.On(Channel, OnReceive);
        KitChannels.Snapshot(Channel, CaptureSnapshot);
        // The world is gone: its state goes with it.
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => Clear());
    }

    /// <summary>The world is gone: no state carries into the next one.</summary>
    internal static void Clear()
    {
        lock (_lock) { _used.Clear(); _unlocked.Clear(); }
    }

    /// <param name="citizen">0 PerWorld, otherwise who.</param>
    internal static bool IsUsed(string key, int citizen, DialogOnce scope, int today)
    {
        if (scope == DialogOnce.PerConversation) return DialogRuntime.UsedInTalk(key, citizen);
        int c = scope == DialogOnce.PerWorld ? 0 : citizen;
        lock (_lock)
        {
            if (!_used.TryGetValue((key, c), out int day)) return false;
            // PerCitizenPerDay counts only on the day it was marked: marked on day 5, asked on day
            // 6, it is false. Other scopes stay used.
            return scope != DialogOnce.PerCitizenPerDay || day == today;
        }
    }

    internal static bool IsUnlocked(string key, int citizen)
    {
        lock (_lock) return _unlocked.Contains((key, citizen));
    }

    internal static void MarkUsed(string key, int citizen, DialogOnce scope, int today)
    {
        // PerConversation marks stay on this machine and go with the conversation.
        if (scope == DialogOnce.PerConversation) { DialogRuntime.MarkUsedInTalk(key, citizen); return; }
        int c = scope == DialogOnce.PerWorld ? 0 : citizen;
        var wire = new DialogWire { U = new List<DialogWireEntry> { new() { K = key, C = c, D = today } } };
        // The change is applied locally first, then sent: from the host to all clients, from a
        // client to the host.
        Apply(wire, replace: false);
        Propagate(wire);
    }

    internal static void SetUnlocked(string key, int citizen, bool unlocked)
    {
        var e = new List<DialogWireEntry> { new() { K = key, C = citizen } };
        var wire = unlocked ? new DialogWire { L = e } : new DialogWire { R = e };
        Apply(wire, replace: false);
        Propagate(wire);
    }

    private static void Propagate(DialogWire w)
    {
        if (!Sod.Session.IsMultiplayer) return;
        byte[] bytes = Encode(w);
        if (bytes == null) return;
        KitChannels.Send(Channel, bytes,
            Sod.Session.IsAuthority ? Target.Others : Target.Host,
            reliable: true);
    }

    private static void OnReceive(PlayerRef from, byte[] data)
    {
        // Packets this player sent are ignored, so a change is never applied twice.
        if (from.IsLocal) return;
        DialogWire w = Decode(data);
        if (w == null) return;

        if (Sod.Session.IsAuthority)
        {
            // Every packet is read on the game's main thread: the day and the lookups below are
            // the game's state, and so is what follows from them.
            if (!MainThreadQueue.IsMain)
            {
                // Re-entered on the main thread with the same packet.
                MainThreadQueue.Post(Kit.Self, () => OnReceive(from, data));
                return;
            }
            w.S = false;  // an outsider's replacement request is never theirs to make
            // Only what survives screening is applied and passed on to all clients.
            if (!FromClient(w)) return;  // screening judges one packet at a time
            Apply(w, replace: false);
            byte[] rebroadcast = Encode(w);
            if (rebroadcast != null) KitChannels.Send(Channel, rebroadcast, Target.Others, reliable: true);
            return;
        }
        // Clients accept state only from the host. A snapshot (S set) replaces everything they
        // hold.
        if (!from.IsHost) return;
        Apply(w, replace: w.S);
    }

    private static void Apply(DialogWire w, bool replace)
    {
        lock (_lock)
        {
            // A replace clears both sets before the packet is applied.
            if (replace) { _used.Clear(); _unlocked.Clear(); }
            if (w.U != null)
                foreach (var e in w.U) if (Valid(e)) _used[(e.K, e.C)] = e.D;
            if (w.L != null)
                foreach (var e in w.L) if (Valid(e)) _unlocked.Add((e.K, e.C));
            if (w.R != null)
                foreach (var e in w.R) if (Valid(e)) _unlocked.Remove((e.K, e.C));
        }
    }

    /// <summary>A player's packet to the host, trimmed to entries for registered dialogs and for
    /// citizens this world contains (0 meaning the whole world). False when the packet is empty,
    /// too large, or nothing is left.</summary>
    private static bool FromClient(DialogWire w)
    {
        int count = (w.U?.Count ?? 0) + (w.L?.Count ?? 0) + (w.R?.Count ?? 0);
        // A client packet must hold 1 to 16 entries across all three lists.
        if (count == 0 || count > 16) return false;

        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (ModDialog d in DialogRegistry.Snapshot) keys.Add(d.Key);
        bool Mine(DialogWireEntry e) => e != null && e.K != null && keys.Contains(e.K)
            && e.C >= 0 && (e.C == 0 || Lookup.HumanById(e.C) != null);
        w.U?.RemoveAll(e => !Mine(e));
        w.L?.RemoveAll(e => !Mine(e));
        w.R?.RemoveAll(e => !Mine(e));
        return (w.U?.Count ?? 0) + (w.L?.Count ?? 0) + (w.R?.Count ?? 0) > 0;
    }

    private static bool _full;

    /// <summary>An entry with a usable key, while there is room left.</summary>
    private static bool Valid(DialogWireEntry e)
    {
        if (e == null || string.IsNullOrEmpty(e.K) || e.K.Length > MaxKeyLength) return false;
        // Called under _lock. Once the total reaches MaxEntries, every further entry is refused,
        // and the warning below is logged only once, since _full is never reset.
        if (_used.Count + _unlocked.Count < MaxEntries) return true;
        if (!_full) { _full = true; Kit.Self?.Log.Warning($"Dialogs: more than {MaxEntries} saved dialog entries; further ones are ignored."); }
        return false;
    }

    private static byte[] CaptureSnapshot(PlayerRef who)
    {
        // S marks this as the snapshot, so the joining player replaces its state with it.
        var w = new DialogWire { S = true, U = new List<DialogWireEntry>(), L = new List<DialogWireEntry>() };
        lock (_lock)
        {
            foreach (var kv in _used) w.U.Add(new DialogWireEntry { K = kv.Key.Key, C = kv.Key.Citizen, D = kv.Value });
            foreach (var kv in _unlocked) w.L.Add(new DialogWireEntry { K = kv.Key, C = kv.Citizen });
        }
        return Encode(w);
    }

    // ----- per-mod save ------------------------------------------------------

    /// <summary>This one mod's entries, under the bare keys its tools use; null when it has none.</summary>
    internal static DialogStateFile CaptureMod(string modId)
    {
        // Stored keys are "modId/key"; the prefix is stripped for the file, so "mymod/greet" is
        // saved as "greet".
        string prefix = modId + "/";
        var f = new DialogStateFile { U = new List<DialogWireEntry>(), L = new List<DialogWireEntry>() };
        lock (_lock)
        {
            foreach (var kv in _used)
                if (kv.Key.Key.StartsWith(prefix, StringComparison.Ordinal))
                    f.U.Add(new DialogWireEntry { K = kv.Key.Key[prefix.Length..], C = kv.Key.Citizen, D = kv.Value });
            foreach (var kv in _unlocked)
                if (kv.Item1.StartsWith(prefix, StringComparison.Ordinal))
                    f.L.Add(new DialogWireEntry { K = kv.Item1[prefix.Length..], C = kv.Item2 });
        }
        return f.U.Count == 0 && f.L.Count == 0 ? null : f;
    }

    /// <summary>Replaces this mod's entries with one load's contents.</summary>
    internal static void RestoreMod(string modId, DialogStateFile f)
    {
        string prefix = modId + "/";
        lock (_lock)
        {
            // Keys are collected first, because a dictionary cannot be changed while it is
            // enumerated.
            var gone = new List<(string, int)>();
            foreach (var key in _used.Keys)
                if (key.Item1.StartsWith(prefix, StringComparison.Ordinal)) gone.Add(key);
            foreach (var key in gone) _used.Remove(key);
            _unlocked.RemoveWhere(k => k.Item1.StartsWith(prefix, StringComparison.Ordinal));

            // A null file leaves this mod with no entries at all.
            if (f == null) return;
            if (f.U != null)
                foreach (var e in f.U)
                    if (e != null && !string.IsNullOrEmpty(e.K)) _used[(prefix + e.K, e.C)] = e.D;
            if (f.L != null)
                foreach (var e in f.L)
                    if (e != null && !string.IsNullOrEmpty(e.K)) _unlocked.Add((prefix + e.K, e.C));
        }
    }

    // ----- wire helpers ------------------------------------------------------

    private static byte[] Encode(DialogWire w)
    {
        try { return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(w)); }
        catch (Exception x)
        {
            Kit.Self?.Log.Once("dialogs-encode",
                "Dialogs: could not encode a state change: " + Guard.Unwrap(x).Message, Kit.Warn);
            return null;
        }
    }

    private static DialogWire Decode(byte[] data)
    {
        // Empty packets, and packets over 4 MiB, are dropped before parsing.
        if (data == null || data.Length == 0 || data.Length > 4 * 1024 * 1024) return null;
        try { return JsonSerializer.Deserialize<DialogWire>(Encoding.UTF8.GetString(data)); }
        catch (Exception x)
        {
            Kit.Self?.Log.Once("dialogs-decode",
                "Dialogs: a malformed state change was ignored: " + Guard.Unwrap(x).Message, Kit.Warn);
            return null;
        }
    }
}

/// <summary>One state packet. <c>S</c> is set on the snapshot and means: replace what the receiver
/// holds rather than add to it. <c>U</c> lists used options, <c>L</c> unlocks and <c>R</c> unlocks
/// taken back.</summary>
internal sealed class DialogWire
{
    public bool S { get; set; }
    public List<DialogWireEntry> U { get; set; }
    public List<DialogWireEntry> L { get; set; }
    public List<DialogWireEntry> R { get; set; }
}

internal sealed class DialogWireEntry
{
    public string K { get; set; }
    public int C { get; set; }
    public int D { get; set; }
}

/// <summary>This mod's slice of the dialog state, under its bare keys.</summary>
internal sealed class DialogStateFile
{
    /// <summary>
    /// The format version written into each saved file.
    /// </summary>
    public int V { get; set; } = 1;
    public List<DialogWireEntry> U { get; set; }
    public List<DialogWireEntry> L { get; set; }
}
