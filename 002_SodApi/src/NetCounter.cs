using System;

namespace SodApi;

/// <summary>
/// A shared integer – a ranking, a counter, progress.
/// </summary>
/// <remarks>
/// <code>
/// var picked = net.Counter("histologyPicked");
/// picked.Add();                       // client: request, host: adds and broadcasts
/// // Host only:
/// picked.Validate((who, delta) => (picked.Value + delta) &lt;= 1_000_000);
/// </code>
/// Arithmetic on the host runs on the main thread; two requests never observe
/// the same old value.
/// </remarks>
public sealed class NetCounter : NetState
{
    private readonly long _initial;
    private long _value;
    private Func<PlayerRef, long, bool>? _validate;
    private readonly SodEvent<NetCounterChangedArgs> _changed;

    internal NetCounter(ModNet owner, string name, long initial, bool persist) : base(owner, name, "NetCounter", persist)
    {
        _value = _initial = initial;
        _changed = new SodEvent<NetCounterChangedArgs>($"Net.{owner.Mod.Id}/{name}.Changed");
    }

    internal override string Schema => $"counter {Name}";

    /// <summary>Current value.</summary>
    public long Value => _value;

    /// <summary>The declared start value; reset returns to it.</summary>
    public long Initial => _initial;

    public SodEvent<NetCounterChangedArgs> Changed
    {
        get => _changed;
        // The setter lets Changed += handler compile. The assigned value is ignored, so the event
        // object is never replaced.
        set { }
    }

    /// <summary>
    /// Host only: a check of a client's change; the argument is the resulting
    /// delta, also for an absolute <see cref="Set"/>.
    /// </summary>
    public NetCounter Validate(Func<PlayerRef, long, bool> checkDelta)
    {
        _validate = checkDelta;
        return this;
    }

    /// <summary>Adds <paramref name="delta"/> on the host (client: a request).</summary>
    public bool Add(long delta = 1)
    {
        // A zero delta is never sent or applied.
        if (delta == 0 || !BeginWrite())
        {
            return false;
        }
        if (!MainThreadQueue.IsMain)
        {
            MainThreadQueue.Post(Mod, () => Change(absolute: false, delta));
            return true;
        }
        return Change(absolute: false, delta);
    }

    /// <summary>Sets an absolute value on the host (client: a request); an unchanged value is a no-op.</summary>
    public bool Set(long value)
    {
        if (!BeginWrite())
        {
            return false;
        }
        if (!MainThreadQueue.IsMain)
        {
            MainThreadQueue.Post(Mod, () => Change(absolute: true, value));
            return true;
        }
        return Change(absolute: true, value);
    }

    private bool Change(bool absolute, long amount)
    {
        if (IsAuthority)
        {
            // On the host, Add becomes the absolute value _value + delta before the equality
            // check.
            return Apply(absolute ? amount : _value + amount, PlayerRef.Local, Origin.Local, NetChange.Set, broadcast: true);
        }
        // Relative requests are always sent. Only an absolute value equal to the replica is
        // skipped.
        if (absolute && amount == _value)
        {
            return false;
        }
        // Request shape: Set(15) sends [1, 15], and Add(3) sends [0, 3].
        return Serialize(new[] { absolute ? 1L : 0L, amount }, out var json) && Request(json);
    }

    private bool Apply(long value, PlayerRef by, Origin origin, NetChange change, bool broadcast)
    {
        if (value == _value)
        {
            return false;
        }
        var old = _value;
        _value = value;
        // The absolute result is broadcast, not the delta, so receivers land on the host's value.
        if (broadcast && Serialize(value, out var json))
        {
            Broadcast(json, by);
        }
        Raise(_changed, new NetCounterChangedArgs { Change = change, Old = old, Value = value }, origin, by);
        return true;
    }

    internal override byte[]? CaptureContent() => Content(_value);

    internal override void ApplySnapshot(ReadOnlySpan<byte> json, Origin origin, PlayerRef by)
    {
        if (Decode<long>(json, out var value))
        {
            Apply(value, by, origin, NetChange.Reset, broadcast: false);
        }
    }

    internal override void ApplyOp(ReadOnlySpan<byte> json, PlayerRef by)
    {
        if (Decode<long>(json, out var value))
        {
            Apply(value, by, Origin.Remote, NetChange.Set, broadcast: false);
        }
    }

    internal override void HandleRequest(ReadOnlySpan<byte> json, PlayerRef from)
    {
        // Change request = [absolute?1:0, amount]
        if (!Decode<long[]>(json, out var req) || req is null || req.Length != 2)
        {
            Drop("bad counter request");
            return;
        }
        // An absolute request becomes a delta against the host's value at handling time. With the
        // host at 12, [1, 15] gives delta 3. Any flag other than 1 is treated as relative.
        var delta = req[0] == 1 ? req[1] - _value : req[1];
        if (!RunCheck(_validate, from, delta))
        {
            Drop($"rejected by Validate (from {from})");
            return;
        }
        Apply(_value + delta, from, Origin.Local, NetChange.Set, broadcast: true);
    }

    internal override void ResetToInitial(bool raise)
    {
        if (raise)
        {
            // Reset raises only when the value actually moves.
            Apply(_initial, PlayerRef.None, Origin.Restore, NetChange.Reset, broadcast: false);
        }
        else
        {
            _value = _initial;
        }
    }

    /// <summary>
    /// Read access to the replicated value; 0 for a null counter.
    /// </summary>
    public static implicit operator long(NetCounter? c) => c is null ? 0 : c._value;

    /// <summary>Diagnostics: the <see cref="NetEndpoint.Name"/> and the current value.</summary>
    public override string ToString() => $"{Name} = {_value}";
}
