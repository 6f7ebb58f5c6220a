using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization.Metadata;

namespace SodApi;

/// <summary>
/// A shared dictionary – sabotages, zone states, per-recipe progress, owners.
/// A value that fails to encode is rejected and logged, never stored.
/// </summary>
/// <remarks>
/// <code>
/// var sabotages = net.Map&lt;string, float&gt;("sabotages");
/// sabotages.Set("water", 1f);
/// float remaining = sabotages["water"];
/// sabotages.Changed += a =&gt; { if (a.Change == NetChange.Removed) Repaired(a.Key); };
/// </code>
/// The whole map is one JSON document for snapshots and saves; per-entry
/// writes stay small.
/// </remarks>
public sealed class NetMap<TKey, TValue> : NetState, IReadOnlyCollection<KeyValuePair<TKey, TValue>>
    where TKey : notnull
{
    // Change encoding: [op, [key, value]] – op: 1 set, 2 remove, 3 clear.
    private const byte OpSet = 1, OpRemove = 2, OpClear = 3;

    private readonly Dictionary<TKey, TValue> _map = new();
    private readonly Dictionary<TKey, byte[]> _json = new();   // encoded value per key: unchanged sets are detected by encoding
    private Func<PlayerRef, NetChange, TKey, TValue, bool>? _validate;
    private readonly SodEvent<NetMapChangedArgs<TKey, TValue>> _changed;

    internal NetMap(ModNet owner, string name, bool persist) : base(owner, name, "NetMap", persist)
    {
        _changed = new SodEvent<NetMapChangedArgs<TKey, TValue>>($"Net.{owner.Mod.Id}/{name}.Changed");
    }

    internal override string Schema => $"map {Name} {NetJson.Shape(typeof(TKey))} {NetJson.Shape(typeof(TValue))}";

    /// <summary>Read or set an entry (host: applied at once; client: a request). Reading a missing key yields <c>default</c>.</summary>
    public TValue this[TKey key]
    {
        get => GetValueOrDefault(key);
        set => Set(key, value);
    }

    /// <summary>Entry count.</summary>
    public int Count => _map.Count;

    /// <summary>Snapshot copy of the replicated keys.</summary>
    public IReadOnlyCollection<TKey> Keys => _map.Keys.ToArray();

    /// <summary>Snapshot copy of the replicated values.</summary>
    public IReadOnlyCollection<TValue> Values => _map.Values.ToArray();

    /// <summary>
    /// Raised once per changed applied entry with the key, the new value and
    /// the previous value; a clear carries <see cref="NetChange.Cleared"/> and a
    /// default key.
    /// </summary>
    public SodEvent<NetMapChangedArgs<TKey, TValue>> Changed
    {
        get => _changed;
        // The setter lets Changed += handler compile. The assigned value is ignored, so the event
        // object is never replaced.
        set { }
    }

    /// <summary>
    /// Host only: a check of a client's requested change. The change is encoded as
    /// in <see cref="NetMapChangedArgs{TKey,TValue}.Change"/>.
    /// </summary>
    public NetMap<TKey, TValue> Validate(Func<PlayerRef, NetChange, TKey, TValue, bool> check)
    {
        _validate = check;
        return this;
    }

    /// <summary>Key presence (the replicated map on a client); never throws for null keys.</summary>
    public bool ContainsKey(TKey key) => key is not null && _map.ContainsKey(key);

    /// <summary>Value lookup (the replicated map on a client).</summary>
    public bool TryGetValue(TKey key, out TValue? value)
    {
        if (key is null)   // null keys are a miss, not a crash
        {
            value = default;
            return false;
        }
        return _map.TryGetValue(key, out value);
    }

    /// <summary>Replicated value or <paramref name="fallback"/>; also for <c>null</c> keys, never throws.</summary>
    public TValue GetValueOrDefault(TKey key, TValue? fallback = default)
        => key is not null && _map.TryGetValue(key, out var v) ? v : fallback!;

    /// <summary>Stores an entry; the host broadcasts the change, clients send a request.</summary>
    public bool Set(TKey key, TValue value) => Write(OpSet, key, value);

    /// <summary>Removes an entry; no-op when absent. A client asks the host.</summary>
    public bool Remove(TKey key) => Write(OpRemove, key, default!);

    /// <summary>Empties the map on the host (no-op when empty).</summary>
    public bool Clear() => Write(OpClear, default!, default!);

    /// <summary>Enumerates a snapshot copy of the replicated entries.</summary>
    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => ((IEnumerable<KeyValuePair<TKey, TValue>>)_map.ToArray()).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    private bool Write(byte op, TKey key, TValue value)
    {
        // Null keys are refused before anything else. A clear ignores its key.
        if (op != OpClear && key is null)
        {
            Mod.Log.Once($"net-nullkey:{Name}",
                $"NetMap '{Name}': null keys are not allowed; write ignored.", BepInEx.Logging.LogLevel.Warning);
            return false;
        }
        if (!BeginWrite())
        {
            return false;
        }
        if (!MainThreadQueue.IsMain)
        {
            MainThreadQueue.Post(Mod, () => WriteNow(op, key, value));
            return true;
        }
        return WriteNow(op, key, value);
    }

    private bool WriteNow(byte op, TKey key, TValue value)
    {
        // The encoded value doubles as the comparison and cache entry.
        byte[]? vjson = null;
        // The value is encoded once and serves as size check, comparison and cached entry.
        if (op == OpSet && !Serialize(value, out vjson))
        {
            return false;
        }
        if (IsAuthority)
        {
            return Apply(op, key, value, vjson, PlayerRef.Local, Origin.Local, broadcast: true);
        }
        if (!WouldChange(op, key, vjson))
        {
            return false;   // unchanged values and absent removals are not even requested
        }
        return Serialize(new KeyValuePair<byte, KeyValuePair<TKey, TValue>>(op, new KeyValuePair<TKey, TValue>(key, value)), out var json) && Request(json);
    }

    /// <summary>
    /// A set changes the map when the key is new or its encoding differs. A remove needs the key
    /// present, and a clear needs a non-empty map.
    /// </summary>
    private bool WouldChange(byte op, TKey key, byte[]? vjson) => op switch
    {
        OpSet => !_json.TryGetValue(key, out var old) || !Same(old, vjson),
        OpRemove => _map.ContainsKey(key),
        _ => _map.Count > 0,
    };

    private bool Apply(byte op, TKey key, TValue value, byte[]? vjson, PlayerRef by, Origin origin, bool broadcast)
    {
        // Decoded ops can carry a null key, so the check is repeated here.
        if (op != OpClear && key is null)
        {
            return false;
        }
        // Broadcasts and requests arrive without an encoding. It is made here, under the same size
        // limit as a local write.
        if (op == OpSet && vjson is null && !Serialize(value, out vjson))
        {
            return false;
        }
        if (!WouldChange(op, key, vjson))
        {
            return false;
        }
        byte[]? json = null;
        // The op is encoded before the map is touched, so a failure leaves the map, the cache and
        // the listeners unchanged.
        if (broadcast && !Serialize(new KeyValuePair<byte, KeyValuePair<TKey, TValue>>(op, new KeyValuePair<TKey, TValue>(key, value)), out json))
        {
            return false;
        }
        TValue? old = default;
        NetChange change;
        switch (op)
        {
            case OpSet:
                // Old stays default for a new key.
                _map.TryGetValue(key, out old);
                _map[key] = value;
                // Map and cache are updated together, so every key in one is also in the other.
                _json[key] = vjson!;
                change = NetChange.Set;
                break;
            case OpRemove:
                _map.TryGetValue(key, out old);
                _map.Remove(key);
                _json.Remove(key);
                value = default!;
                change = NetChange.Removed;
                break;
            default:
                _map.Clear();
                _json.Clear();
                // A clear reports a default key, value and old value.
                key = default!;
                value = default!;
                change = NetChange.Cleared;
                break;
        }
        if (broadcast)
        {
            Broadcast(json!, by);
        }
        Raise(_changed, new NetMapChangedArgs<TKey, TValue> { Change = change, Key = key, Value = value, Old = old }, origin, by);
        return true;
    }

    /// <summary>
    /// Only codes 1 to 3 reach here.
    /// </summary>
    private static NetChange ChangeOf(byte op) => op switch
    {
        OpRemove => NetChange.Removed,
        OpSet => NetChange.Set,
        _ => NetChange.Cleared,
    };

    internal override byte[]? CaptureContent() => Content(_map.ToList());   // a list of pairs works regardless of key type

    internal override void ApplySnapshot(ReadOnlySpan<byte> json, Origin origin, PlayerRef by)
    {
        // An undecodable snapshot leaves the current entries in place.
        if (!Decode<List<KeyValuePair<TKey, TValue>>>(json, out var pairs))
        {
            return;
        }
        var had = _map.Count > 0;
        _map.Clear();
        _json.Clear();
        if (pairs is not null)
        {
            foreach (var kv in pairs)
            {
                // Entries with a null key or a value that cannot be encoded are skipped. A later
                // duplicate key overwrites an earlier one.
                if (kv.Key is not null && NetJson.TrySerialize(kv.Value, out var vj, out _))
                {
                    _map[kv.Key] = kv.Value;
                    _json[kv.Key] = vj;
                }
            }
        }
        // A map that is empty both before and after raises nothing.
        if (had || _map.Count > 0)
        {
            Raise(_changed, new NetMapChangedArgs<TKey, TValue> { Change = NetChange.Reset }, origin, by);
        }
    }

    internal override void ApplyOp(ReadOnlySpan<byte> json, PlayerRef by)
    {
        if (Decode<KeyValuePair<byte, KeyValuePair<TKey, TValue>>>(json, out var op))
        {
            // A null encoding makes Apply encode the value locally for the cache.
            Apply(op.Key, op.Value.Key, op.Value.Value, null, by, Origin.Remote, broadcast: false);
        }
    }

    internal override void HandleRequest(ReadOnlySpan<byte> json, PlayerRef from)
    {
        // The op code must be 1 to 3 before the validator runs. A remove passes a default value,
        // and a clear passes a default key and value.
        if (!Decode<KeyValuePair<byte, KeyValuePair<TKey, TValue>>>(json, out var op) || op.Key is < OpSet or > OpClear)
        {
            Drop("bad map request");
            return;
        }
        var key = op.Value.Key;
        var value = op.Value.Value;
        if (_validate is not null && !RunValidator(() => _validate(from, ChangeOf(op.Key), key, value)))
        {
            Drop($"rejected by Validate (from {from})");
            return;
        }
        // The client's bytes are not kept. Apply re-encodes the value and the op on the host.
        Apply(op.Key, key, value, null, from, Origin.Local, broadcast: true);
    }

    internal override void ResetToInitial(bool raise)
    {
        var had = _map.Count > 0;
        _map.Clear();
        _json.Clear();
        // A map starts empty, so the event fires only if entries were removed.
        if (raise && had)
        {
            Raise(_changed, new NetMapChangedArgs<TKey, TValue> { Change = NetChange.Reset }, Origin.Restore, PlayerRef.None);
        }
    }

    /// <summary>Diagnostics: the <see cref="NetEndpoint.Name"/> and the entry count.</summary>
    public override string ToString() => $"{Name} ({_map.Count} entries)";
}
