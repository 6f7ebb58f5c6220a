using System;

namespace SodApi;

/// <summary>
/// A single typed, shared value (a flag, an id, a name, a floor).
/// </summary>
/// <remarks>
/// <code>
/// var difficulty = net.Var("difficulty", 0);
/// difficulty.Validate((who, v) => v is >= 0 and &lt; 3);
/// difficulty.Changed += a => UpdateUi(a.Value);
/// difficulty.Value = 2;        // request on a client, applied + broadcast on the host
/// </code>
/// <para>
/// JSON-encodable values only; values that cannot be serialized are rejected
/// with a log entry.
/// </para>
/// </remarks>
public sealed class NetVar<T> : NetState
{
    private readonly T _initial;
    private readonly byte[] _initialJson;
    private T _value;
    private byte[] _json;     // serialized form of _value, the wire and snapshot representation
    private Func<PlayerRef, T, bool>? _validate;
    private readonly SodEvent<NetVarChangedArgs<T>> _changed;

    internal NetVar(ModNet owner, string name, T initial, bool persist) : base(owner, name, "NetVar", persist)
    {
        // The declared start value is serialized once: reset restores exactly this.
        if (!NetJson.TrySerialize(initial, out _initialJson, out var error))
        {
            // Declaration errors throw, unlike later writes, which only log. Without a valid start
            // encoding, reset would have nothing to restore.
            throw new ArgumentException($"{owner.Mod.Name}: the initial value of NetVar '{name}' cannot be serialized: {error}");
        }
        if (_initialJson.Length > MaxOpBytes)
        {
            throw new ArgumentException($"{owner.Mod.Name}: the initial value of NetVar '{name}' is {_initialJson.Length} bytes of JSON; the limit is {MaxOpBytes}.");
        }
        _value = _initial = initial;
        // Starting from the initial encoding makes a first write of the start value count as
        // unchanged.
        _json = _initialJson;
        _changed = new SodEvent<NetVarChangedArgs<T>>($"Net.{owner.Mod.Id}/{name}.Changed");
    }

    internal override string Schema => $"var {Name} {NetJson.Shape(typeof(T))}";

    /// <summary>Current value (the replicated one on a client).</summary>
    public T Value
    {
        get => _value;
        set => Set(value);
    }

    /// <summary>The declared start value; reset returns to it.</summary>
    public T Initial => _initial;

    /// <summary>
    /// Raised once per changed applied value, with the old and new value; the
    /// <see cref="NetVarChangedArgs{T}.Change"/> marks a reset snapshot.
    /// </summary>
    public SodEvent<NetVarChangedArgs<T>> Changed
    {
        get => _changed;
        // The setter lets Changed += handler compile. The assigned value is ignored, so the event
        // object is never replaced.
        set { }
    }

    /// <summary>
    /// Host only: a check of a client's requested value. Clients only see their
    /// own write once the host confirmed it; rejected requests are dropped.
    /// </summary>
    public NetVar<T> Validate(Func<PlayerRef, T, bool> check)
    {
        _validate = check;
        return this;
    }

    /// <summary>Sets the value on the host, or sends a request on a client; false when nothing was written or requested.</summary>
    public bool Set(T value)
    {
        if (!BeginWrite())
        {
            return false;
        }
        if (!MainThreadQueue.IsMain)     // writes from other threads are marshalled
        {
            MainThreadQueue.Post(Mod, () => SetNow(value));
            // True here only means the write was queued. It may still turn out unchanged or be
            // rejected.
            return true;
        }
        return SetNow(value);
    }

    private bool SetNow(T value)
    {
        if (!this.Serialize(value, out var json))
        {
            return false;
        }
        if (IsAuthority)
        {
            return Apply(value, json, PlayerRef.Local, Origin.Local, NetChange.Set, broadcast: true);
        }
        // A client compares with its replica and sends nothing when the encoding is equal.
        return Same(json, _json) ? false : Request(json);
    }

    private bool Apply(T value, byte[] json, PlayerRef by, Origin origin, NetChange change, bool broadcast)
    {
        // Equality is on the JSON bytes, so two distinct instances that encode alike count as
        // unchanged.
        if (Same(json, _json))
        {
            return false;   // same encoded value: no event, no rebroadcast
        }
        var old = _value;
        _value = value;
        _json = json;
        // The broadcast goes out before handlers run, so a throwing handler cannot hold it back.
        if (broadcast)
        {
            Broadcast(json, by);
        }
        Raise(_changed, new NetVarChangedArgs<T> { Change = change, Old = old, Value = value }, origin, by);
        return true;
    }

    internal override byte[] CaptureContent() => _json;

    internal override void ApplySnapshot(ReadOnlySpan<byte> json, Origin origin, PlayerRef by)
    {
        if (Decode<T>(json, out var value))
        {
            // A span cannot be stored, so the snapshot bytes are copied and kept as the new
            // encoding.
            Apply(value, json.ToArray(), by, origin, NetChange.Reset, broadcast: false);
        }
    }

    internal override void ApplyOp(ReadOnlySpan<byte> json, PlayerRef by)
    {
        if (Decode<T>(json, out var value))
        {
            Apply(value, json.ToArray(), by, Origin.Remote, NetChange.Set, broadcast: false);
        }
    }

    internal override void HandleRequest(ReadOnlySpan<byte> json, PlayerRef from)
    {
        if (!Decode<T>(json, out var value))
        {
            return;
        }
        if (!RunCheck(_validate, from, value))
        {
            Drop($"rejected by Validate (from {from})");
            return;
        }
        // The stored bytes are the host's own encoding, not the client's, and the size limit is
        // checked again.
        if (!this.Serialize(value, out var stored))
        {
            return;   // the re-encoding on the host side must succeed too
        }
        Apply(value, stored, from, Origin.Local, NetChange.Set, broadcast: true);
    }

    internal override void ResetToInitial(bool raise)
    {
        // Decoding the start encoding yields a fresh instance, so a start object changed since
        // construction does not come back. _initial is only the fallback.
        T restored = NetJson.TryDeserialize<T>(_initialJson, out var v, out _) ? v! : _initial;
        if (raise)
        {
            Apply(restored, _initialJson, PlayerRef.None, Origin.Restore, NetChange.Reset, broadcast: false);
        }
        else
        {
            _value = restored;
            _json = _initialJson;
        }
    }

    /// <summary>
    /// Read access to the replicated value; <c>default</c> for a null variable.
    /// </summary>
    public static implicit operator T(NetVar<T>? v) => v is null ? default! : v._value;

    /// <summary>Diagnostics: the <see cref="NetEndpoint.Name"/> and the current value.</summary>
    public override string ToString() => $"{Name} = {_value}";
}
