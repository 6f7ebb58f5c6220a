using System;
using SodApi.Net.Abstractions;

namespace SodApi;

/// <summary>City snapshot cache and cross-client lighting/weather state.</summary>
internal sealed class WorldKitModule : IKitModule
{
    public int Order { get { return 20; } }

    public void Init()
    {
        // Every cached answer is dropped when the world unloads and when it becomes ready.
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => OnWorldGone());
        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ => OnWorldReady());

        // Co-op state channels. Payloads are tiny fixed binary layouts.
        KitChannels.On(LightSync.Channel, LightSync.OnReceive);
        KitChannels.Snapshot(LightSync.Channel, LightSync.Capture);
        KitChannels.On(WeatherSync.Channel, WeatherSync.OnReceive);
        KitChannels.Snapshot(WeatherSync.Channel, WeatherSync.Capture);
    }

    private static void OnWorldGone()
    {
        // Pending light and weather arrivals are dropped with the world, so they never apply to
        // the next one.
        WorldCache.Reset();
        WeatherSync.Reset();
        LightSync.Reset();
    }

    private static void OnWorldReady()
    {
        // The cache is cleared before pending state is applied, so any cache read during the apply
        // repopulates from the new world.
        WorldCache.Reset();
        WeatherSync.ApplyPending();
        LightSync.ApplyPending();
    }
}

/// <summary>
/// Room-light replication: each room's light state is sent to the clients and kept for the snapshot a
/// joiner receives.
/// </summary>
internal static class LightSync
{
    internal const string Channel = "sodapi.world.lights";
    private const int MaxRooms = 65536;

    private static readonly object _lock = new object();
    private static readonly System.Collections.Generic.Dictionary<int, bool> _state = new System.Collections.Generic.Dictionary<int, bool>();  // known room states since world start
    private static readonly System.Collections.Generic.Dictionary<int, (PlayerRef From, bool On)> _pending = new System.Collections.Generic.Dictionary<int, (PlayerRef, bool)>();  // arrivals before WorldReady

    internal static void Reset()
    {
        lock (_lock)
        {
            _state.Clear();
            _pending.Clear();
        }
    }

    /// <summary>Remember a room's light state and, in multiplayer, send it to the clients.</summary>
    internal static void Send(int roomId, bool on)
    {
        Remember(roomId, on);
        if (!Sod.Session.IsMultiplayer) return;
        KitChannels.Send(Channel, Encode(new[] { new System.Collections.Generic.KeyValuePair<int, bool>(roomId, on) }), Target.Others, 0, reliable: true);
    }

    internal static byte[] Capture(PlayerRef who)
    {
        // Null when no room state is known yet.
        lock (_lock) return _state.Count == 0 ? null : Encode(_state);
    }

    internal static void OnReceive(PlayerRef from, byte[] data)
    {
        if (from.IsLocal || data == null) return;
        // A host's snapshot carries its entire room history; a peer message never should.
        int limit = from.IsHost ? data.Length : Math.Min(data.Length, 80);
        // Each entry is 5 bytes and a trailing partial entry is ignored, so 12 bytes yield two
        // rooms.
        for (int at = 0; at + 5 <= limit; at += 5)
        {
            int roomId = BitConverter.ToInt32(data, at);
            bool on = data[at + 4] != 0;
            // Before the world is ready, only the latest state per room is kept. Once 65536 rooms
            // are pending, new rooms are dropped, but rooms already pending still update.
            if (!GameState.WorldReady) { lock (_lock) { if (_pending.Count < MaxRooms || _pending.ContainsKey(roomId)) _pending[roomId] = (from, on); } continue; }
            bool applied = false;
            try { applied = WorldOps.ApplyLights(roomId, on, true); }
            catch (Exception ex) { applied = true; WorldGuard.Fail(ex, false, "co-op room lights"); }
            if (applied)
                Remember(roomId, on);
        }
    }

    internal static void ApplyPending()
    {
        System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, (PlayerRef, bool)>> pending;
        lock (_lock)
        {
            if (_pending.Count == 0) return;
            // The pending entries are copied and cleared under the lock, then delivered outside it
            // with each entry's original sender.
            pending = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, (PlayerRef, bool)>>(_pending);
            _pending.Clear();
        }
        foreach (System.Collections.Generic.KeyValuePair<int, (PlayerRef, bool)> one in pending)
            KitChannels.Deliver(Channel, one.Value.Item1, Encode(new[] { new System.Collections.Generic.KeyValuePair<int, bool>(one.Key, one.Value.Item2) }));
    }

    private static void Remember(int roomId, bool on)
    {
        lock (_lock) _state[roomId] = on;
    }

    private static byte[] Encode(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, bool>> entries)
    {
        System.Collections.Generic.List<byte> data = new System.Collections.Generic.List<byte>();
        foreach (System.Collections.Generic.KeyValuePair<int, bool> entry in entries)
        {
            data.AddRange(BitConverter.GetBytes(entry.Key));
            data.Add((byte)(entry.Value ? 1 : 0));
        }
        return data.ToArray();
    }
}

/// <summary>
/// Weather replication: the host sends its target weather together with the transition speed, and
/// clients apply it.
/// </summary>
internal static class WeatherSync
{
    internal const string Channel = "sodapi.world.weather";

    private static byte[] _last;
    private static byte[] _pending;

    internal static void Reset()
    {
        _last = null;
        _pending = null;
    }

    /// <summary>Host side: keep the last state for joiners' snapshots and, in multiplayer, send it to the clients.</summary>
    internal static void Send(WeatherState w, bool instant, float speed)
    {
        // The snapshot copy is always encoded as instant, so a joiner gets the weather at once.
        // Live sends keep the caller's flag.
        _last = Encode(w, true, speed);
        if (Sod.Session.IsMultiplayer)
            KitChannels.Send(Channel, Encode(w, instant, speed), Target.Others, 0, reliable: true);
    }

    internal static byte[] Capture(PlayerRef who)
    {
        // Null until the first Send. On the main thread the live weather is reread with the stored
        // speed. Otherwise, or if that read throws, the stored bytes go out.
        if (_last == null || !MainThreadQueue.IsMain) return _last;
        try { return Encode(WorldOps.ReadWeather(true), true, BitConverter.ToSingle(_last, 20)); }
        catch { return _last; }
    }

    internal static void OnReceive(PlayerRef from, byte[] data)
    {
        if (!from.IsHost || Sod.Session.IsAuthority || data == null || data.Length < 25) return;  // only the host owns weather
        // Only the newest pending weather is kept; earlier arrivals are overwritten.
        if (!GameState.WorldReady) { _pending = data; return; }
        Apply(data);
    }

    internal static void ApplyPending()
    {
        byte[] pending = _pending;
        _pending = null;
        if (pending != null) Apply(pending);
    }

    private static void Apply(byte[] data)
    {
        WeatherState w = new WeatherState(BitConverter.ToSingle(data, 0), BitConverter.ToSingle(data, 4), BitConverter.ToSingle(data, 8), BitConverter.ToSingle(data, 12), BitConverter.ToSingle(data, 16));
        float speed = BitConverter.ToSingle(data, 20);
        bool instant = data[24] != 0;
        try { WorldOps.ApplyWeather(w, instant, speed); }
        catch (Exception ex) { WorldGuard.Fail(ex, false, "co-op weather"); }
    }

    private static byte[] Encode(WeatherState w, bool instant, float speed)
    {
        // Five floats of 4 bytes, speed at 20 and the flag at 24 make 25 bytes, the minimum
        // OnReceive accepts.
        byte[] d = new byte[25];  // rain, wind, snow, lightning, fog, speed, instant
        BitConverter.TryWriteBytes(d.AsSpan(0, 4), w.Rain);
        BitConverter.TryWriteBytes(d.AsSpan(4, 4), w.Wind);
        BitConverter.TryWriteBytes(d.AsSpan(8, 4), w.Snow);
        BitConverter.TryWriteBytes(d.AsSpan(12, 4), w.Lightning);
        BitConverter.TryWriteBytes(d.AsSpan(16, 4), w.Fog);
        BitConverter.TryWriteBytes(d.AsSpan(20, 4), speed);
        d[24] = (byte)(instant ? 1 : 0);
        return d;
    }
}
