using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization.Metadata;

namespace SodApi;

/// <summary>
/// A shared set – completed quests, revealed rooms, owned items, sabotage
/// history.
/// </summary>
/// <remarks>
/// <code>
/// var completed = net.Set&lt;string&gt;("completedQuests");
/// completed.Add(questId);
/// </code>
/// </remarks>
public sealed class NetSet<T> : NetState, IReadOnlyCollection<T>
{
    // Change encoding: [op, json of the item] – op: 1 add, 2 remove, 3 clear.
    private const byte OpAdd = 1, OpRemove = 2, OpClear = 3;

    private readonly HashSet<T> _items = new();
    private Func<PlayerRef, NetChange, T, bool>? _validate;
    private readonly SodEvent<NetSetChangedArgs<T>> _changed;

    internal NetSet(ModNet owner, string name, bool persist) : base(owner, name, "NetSet", persist)
    {
        _changed = new SodEvent<NetSetChangedArgs<T>>($"Net.{owner.Mod.Id}/{name}.Changed");
    }

    internal override string Schema => $"set {Name} {NetJson.Shape(typeof(T))}";

    /// <summary>Element count.</summary>
    public int Count => _items.Count;

    /// <summary>True when <paramref name="item"/> is in the set (the replicated one on a client).</summary>
    public bool Contains(T item) => _items.Contains(item);

    public SodEvent<NetSetChangedArgs<T>> Changed
    {
        get => _changed;
        set { }
    }

    /// <summary>
    /// Host only: a check of a client's requested change. The change is encoded as
    /// in <see cref="NetSetChangedArgs{T}.Change"/> (added / removed / cleared).
    /// </summary>
    public NetSet<T> Validate(Func<PlayerRef, NetChange, T, bool> check)
    {
        _validate = check;
        return this;
    }

    /// <summary>Adds <paramref name="item"/>; clients send a request, the host applies and broadcasts.</summary>
    public bool Add(T item) => Write(OpAdd, item);

    /// <summary>
    /// Removes <paramref name="item"/>; clients send a request, the host applies
    /// and broadcasts.
    /// </summary>
    public bool Remove(T item) => Write(OpRemove, item);

    /// <summary>Empties the set on the host (no-op when empty).</summary>
    public bool Clear() => Write(OpClear, default!);

    /// <summary>A copy of the replicated entries.</summary>
    public T[] ToArray() => _items.ToArray();

    /// <summary>Enumerates a snapshot copy of the replicated entries (the live set may change while enumerating otherwise).</summary>
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items.ToArray()).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    private bool Write(byte op, T item)
    {
        if (!BeginWrite())
        {
            return false;
        }
        // Writes from other threads are queued, and true then only means queued.
        if (!MainThreadQueue.IsMain)
        {
            MainThreadQueue.Post(Mod, () => WriteNow(op, item));
            return true;
        }
        return WriteNow(op, item);
    }

    private bool WriteNow(byte op, T item)
    {
        if (IsAuthority)
        {
            return Apply(op, item, PlayerRef.Local, Origin.Local, broadcast: true);
        }
        // A change that would not change anything is dropped locally.
        if (!WouldChange(op, item))
        {
            return false;
        }
        // The client checks against its replica. The host checks again against its own set.
        return Serialize(new KeyValuePair<byte, T>(op, item), out var json) && Request(json);
    }

    /// <summary>
    /// A clear of an empty set, an add of a present item and a removal of an absent one are not
    /// changes.
    /// </summary>
    private bool WouldChange(byte op, T item) => op switch
    {
        OpRemove => _items.Contains(item),
        OpAdd => !_items.Contains(item),
        _ => _items.Count > 0,
    };

    private bool Apply(byte op, T item, PlayerRef by, Origin origin, bool broadcast)
    {
        if (!WouldChange(op, item))
        {
            return false;
        }
        byte[]? json = null;
        // The op is encoded before the set is touched, so a failed encoding leaves the set and its
        // listeners untouched.
        if (broadcast && !Serialize(new KeyValuePair<byte, T>(op, item), out json))
        {
            return false;
        }
        NetChange change;
        switch (op)
        {
            case OpAdd: _items.Add(item); change = NetChange.Added; break;
            case OpRemove: _items.Remove(item); change = NetChange.Removed; break;
            // The placeholder item of a clear is not passed to listeners.
            default: _items.Clear(); change = NetChange.Cleared; item = default!; break;
        }
        if (broadcast)
        {
            Broadcast(json!, by);
        }
        Raise(_changed, new NetSetChangedArgs<T> { Change = change, Item = item }, origin, by);
        return true;
    }

    /// <summary>
    /// Only codes 1 to 3 reach here, because HandleRequest drops the others first.
    /// </summary>
    private static NetChange ChangeOf(byte op) => op switch
    {
        OpAdd => NetChange.Added,
        OpRemove => NetChange.Removed,
        _ => NetChange.Cleared,
    };

    internal override byte[]? CaptureContent() => Content(_items.ToArray());

    internal override void ApplySnapshot(ReadOnlySpan<byte> json, Origin origin, PlayerRef by)
    {
        // An undecodable snapshot leaves the current entries in place.
        if (!Decode<T[]>(json, out var arr))
        {
            return;
        }
        // The event fires unless the set was empty both before and after. Duplicates in the array
        // collapse.
        var had = _items.Count > 0;
        _items.Clear();
        // A JSON null decodes to an empty set.
        if (arr is not null)
        {
            foreach (var e in arr)
            {
                _items.Add(e);
            }
        }
        if (had || _items.Count > 0)
        {
            Raise(_changed, new NetSetChangedArgs<T> { Change = NetChange.Reset }, origin, by);
        }
    }

    internal override void ApplyOp(ReadOnlySpan<byte> json, PlayerRef by)
    {
        if (Decode<KeyValuePair<byte, T>>(json, out var op))
        {
            // Ops are accepted only from the owner, so they skip Validate. A change that changes
            // nothing raises nothing.
            Apply(op.Key, op.Value, by, Origin.Remote, broadcast: false);
        }
    }

    internal override void HandleRequest(ReadOnlySpan<byte> json, PlayerRef from)
    {
        // The op code is range-checked before the validator runs. For a clear, the validator sees
        // a default item.
        if (!Decode<KeyValuePair<byte, T>>(json, out var op) || op.Key is < OpAdd or > OpClear)
        {
            Drop("bad set request");
            return;
        }
        if (_validate is not null && !RunValidator(() => _validate(from, ChangeOf(op.Key), op.Value)))
        {
            Drop($"rejected by Validate (from {from})");
            return;
        }
        Apply(op.Key, op.Value, from, Origin.Local, broadcast: true);
    }

    internal override void ResetToInitial(bool raise)
    {
        var had = _items.Count > 0;
        _items.Clear();
        // A set starts empty, so the event fires only if something was removed.
        if (raise && had)
        {
            Raise(_changed, new NetSetChangedArgs<T> { Change = NetChange.Reset }, Origin.Restore, PlayerRef.None);
        }
    }

    /// <summary>Diagnostics: the <see cref="NetEndpoint.Name"/> and the entry count.</summary>
    public override string ToString() => $"{Name} ({_items.Count} items)";
}
