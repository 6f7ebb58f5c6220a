using System;
using System.Collections.Generic;
using BepInEx.Logging;
using SodApi.Net.Abstractions;

namespace SodApi;

/// <summary>
/// Named numbers per player, kept in one save slot and shared in co-op. One object, its own slot, its
/// own host channel; the reputation engine and the stats engine each declare one for the numbers they
/// keep.
///
/// On the host it is applied and saved per player; a client sends its changes to the host.
/// </summary>
internal sealed class PlayerValues
{
    /// <summary>What travels to the host: key, value, and whether it is added.</summary>
    private sealed class Msg
    {
        /// <summary>
        /// Short property names keep the packet small. OnReceive drops anything over 1024 bytes.
        /// </summary>
        public string K { get; set; } = "";
        public float V { get; set; }
        public bool A { get; set; }
    }

    /// <summary>The save slot's name, also the prefix of its log lines.</summary>
    private readonly string _name;

    /// <summary>The channel changes travel on.</summary>
    private readonly string _channel;
    /// <summary>
    /// Keyed by sender id, this holds when that sender's 5 s window opened and how many messages
    /// arrived in it.
    /// </summary>
    private readonly Dictionary<ushort, (double Window, int N)> _rate = new();
    private SaveSlot<Dictionary<string, Dictionary<string, float>>>? _slot;

    /// <summary>Keys to bounds; null for a key nothing has declared (a client's writes to it are ignored).</summary>
    internal Func<string, (float Min, float Max)?>? Range;

    /// <summary>A key's value where nothing is set — for the changes a client sends.</summary>
    internal Func<string, float>? Default;

    /// <summary>Tells the owning mod a value moved: key, player, old value, new value.</summary>
    internal Action<string, PlayerRef, float, float>? Changed;

    /// <summary>A lighter notice that the save slot changed, so readers can re-read without waiting
    /// for the next write.</summary>
    internal Action? Updated;

    /// <summary>Runs on the host before a change lands, so what time already owes the old value is
    /// credited first (the stats' drift).</summary>
    internal Action? Before;

    internal PlayerValues(string name, string channel)
    {
        _name = name;
        _channel = channel;
    }

    /// <summary>The save slot and the host's channel. Once, with the mod's pass.</summary>
    internal void Init()
    {
        // There is one dictionary per save, mapping player key to value key to value.
        _slot = Kit.Self.Save.Slot(_name, () => new Dictionary<string, Dictionary<string, float>>(),
            1, null, SaveScope.PerSave);

        _slot.Changed.Subscribe(Kit.Self, _ =>
        {
            try { Updated?.Invoke(); }
            catch { }
        }, Run.Main);

        KitChannels.On(_channel, OnReceive, Kit.Self);
        NetService.AllowClientRelay(_channel);
    }

    /// <summary>Whether the player has ever been given this value.</summary>
    internal bool Has(PlayerRef p, string key)
        => _slot?.Value is { } v && v.TryGetValue(WorkEngine.KeyOf(p), out var b) && b.ContainsKey(key);

    internal float Get(PlayerRef p, string key, float fallback)
        => _slot?.Value is { } v && v.TryGetValue(WorkEngine.KeyOf(p), out var b) && b.TryGetValue(key, out var x) ? x : fallback;

    /// <summary>Set (or add to) a player's value. On the host it applies and saves; on a client it
    /// is sent to the host. Returns false when it did not happen — not in a loaded world, a value that
    /// is not finite, a remote player, or a failed send.</summary>
    internal bool Change(ModContext caller, PlayerRef p, string key, float value, bool add, float fallback)
    {
        if (!MainThreadQueue.IsMain)
        {
            // Off the main thread the change is queued and true is returned at once, before any of
            // the checks below. A true here only means it was queued.
            MainThreadQueue.Post(caller ?? Kit.Self, () => Change(caller, p, key, value, add, fallback));

            return true;
        }   // slot reads, change callbacks and the send are all world-side
        // NaN and infinities are refused before they reach the save.
        if (!GameState.WorldReady || _slot == null || float.IsNaN(value) || float.IsInfinity(value)) return false;

        if (Sod.Session.IsAuthority)
        {
            Apply(p, key, value, add, fallback);
            return true;
        }
        // A client may change only its own player. A true from the send means the change was sent,
        // not that it was applied.
        if (!p.IsLocal)
        {
            caller?.Log.Once(_name + "-other", _name + ": a co-op client can only change its own player.", LogLevel.Warning);
            return false;
        }

        try { return KitChannels.Send(_channel, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new Msg { K = key, V = value, A = add })); }
        catch { return false; }
    }

    private void Apply(PlayerRef p, string key, float value, bool add, float fallback)
    {
        Before?.Invoke();
        // fallback is what an unset value reads as, so the first Add starts from the start value.
        float cur = Get(p, key, fallback);
        float next = add ? cur + value : value;
        if (Range?.Invoke(key) is { } min) next = Math.Clamp(next, min.Min, min.Max);
        // This check runs after the clamp. With no declared range, an add that overflows, such as
        // float.MaxValue + float.MaxValue, becomes infinity and is dropped.
        if (!float.IsFinite(next)) return;
        // A value equal within 0.0001 counts as unchanged only once it is stored. A first write of
        // the start value is still saved and still reported to Changed.
        if (Math.Abs(next - cur) < 0.0001f && Has(p, key)) return;   // nothing changed

        string pk = WorkEngine.KeyOf(p);
        _slot!.Update(map =>
        {
            // Inner maps created here ignore case, so keys that differ only in case share one
            // value.
            if (!map.TryGetValue(pk, out var b)) map[pk] = b = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            b[key] = next;
            return map;
        });

        // This runs after the slot update. Failures are logged once per store and do not undo the
        // write.
        try { Changed?.Invoke(key, p, cur, next); }
        catch (Exception ex) { Kit.Self.Log.Once(_name + "-cb", _name + ": " + Guard.Unwrap(ex).Message, LogLevel.Warning); }
    }

    private void OnReceive(PlayerRef from, byte[]? data)
    {
        if (data == null || data.Length > 1024 || from.IsLocal) return;   // a reply (ours, echoed back)
        if (!Sod.Session.IsHost) return;   // stray packets on a client world (e.g. from its own previous host)

        if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(Kit.Self, () => OnReceive(from, data)); return; }   // slot reads + a user callback

        double now = Ticks.Now;                     // 60 per 5 s per player — above player speed, well below spam
        // Packets are counted before parsing, so malformed ones use up the allowance too. For
        // example, the 61st packet within 5 s of a window's first packet is dropped.
        if (_rate.TryGetValue(from.Id, out var w) && now - w.Window < 5) { if (w.N >= 60) return; _rate[from.Id] = (w.Window, w.N + 1); }
        else _rate[from.Id] = (now, 1);

        Msg? m;
        try { m = System.Text.Json.JsonSerializer.Deserialize<Msg>(data); }
        catch { return; }
        // Empty keys and keys over 128 characters are refused, as are values that are not finite.
        if (m == null || string.IsNullOrEmpty(m.K) || m.K.Length > 128 || float.IsNaN(m.V) || float.IsInfinity(m.V)) return;
        if (Range?.Invoke(m.K) == null) return;   // a key nothing declared

        // The player is the sender and is never read from the message, so a client can change only
        // its own values. The host's default stands in for the client's fallback, which is not
        // sent.
        Apply(from, m.K, m.V, m.A, Default?.Invoke(m.K) ?? 0);
    }
}
