namespace SodApi;

/// <summary>Arguments of a <see cref="NetVar{T}"/> change.</summary>
public sealed class NetVarChangedArgs<T> : SodEventArgs
{
    /// <summary>
    /// Only the SDK creates args. Handlers only read them.
    /// </summary>
    internal NetVarChangedArgs() { }

    /// <summary>
    /// How the value changed: <see cref="NetChange.Set"/> per applied change,
    /// <see cref="NetChange.Reset"/> for a snapshot or a reset.
    /// </summary>
    public NetChange Change { get; internal set; }

    /// <summary>Value before the change.</summary>
    public T? Old { get; internal set; }

    /// <summary>Value after the change (the replicated one on a client).</summary>
    public T? Value { get; internal set; }
}

/// <summary>Arguments of a <see cref="NetCounter"/> change.</summary>
public sealed class NetCounterChangedArgs : SodEventArgs
{
    /// <summary>
    /// Delta example: Old 10 and Value 7 give -3. After a reset, Delta is the whole jump back to
    /// the start.
    /// </summary>
    internal NetCounterChangedArgs() { }

    /// <summary><see cref="NetChange.Set"/> per applied change, <see cref="NetChange.Reset"/> for a snapshot or a reset.</summary>
    public NetChange Change { get; internal set; }

    /// <summary>Value before the change.</summary>
    public long Old { get; internal set; }

    /// <summary>Value after the change (the replicated one on a client).</summary>
    public long Value { get; internal set; }

    /// <summary>The change in units: <see cref="Value"/> minus <see cref="Old"/>.</summary>
    public long Delta => Value - Old;
}

/// <summary>Arguments of a <see cref="NetSet{T}"/> change.</summary>
public sealed class NetSetChangedArgs<T> : SodEventArgs
{
    /// <summary>
    /// Item is default for Cleared and Reset. A snapshot replaces the whole set and names no item.
    /// </summary>
    internal NetSetChangedArgs() { }

    /// <summary>
    /// <see cref="NetChange.Added"/>/<see cref="NetChange.Removed"/> with
    /// <see cref="Item"/>, <see cref="NetChange.Cleared"/> for a whole-set clear,
    /// <see cref="NetChange.Reset"/> for a snapshot or a reset; snapshots of an
    /// empty set with nothing before them do not raise the event.
    /// </summary>
    public NetChange Change { get; internal set; }

    /// <summary>The entry of an <see cref="NetChange.Added"/>/<see cref="NetChange.Removed"/> change; <c>default</c> otherwise.</summary>
    public T? Item { get; internal set; }
}
