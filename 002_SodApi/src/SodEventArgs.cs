using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx.Logging;
using SodApi.Net;

namespace SodApi;

/// <summary>Common event metadata: where the change came from and whether it is now authoritative.</summary>
public class SodEventArgs : ISodEventArgs
{
    /// <summary>True on the live data owner (offline, hosting, or a load nobody touched yet). False on a client.</summary>
    public bool IsAuthoritative { get; internal set; } = true;

    internal SodEventArgs()
    {
    }

    public Origin Origin { get; internal set; }
    public PlayerRef By { get; internal set; }

    public bool IsLocal => Origin == Origin.Local;
    public bool IsRemote => Origin == Origin.Remote;
    public bool IsRestore => Origin == Origin.Restore;

    public override string ToString() => $"{GetType().Name}({Origin}, by {By}, auth={IsAuthoritative})";
}

internal static class SodEventArgsStamp
{
    /// <summary>
    /// A null isAuthoritative takes Sod.Session.IsAuthority at call time. It returns the args
    /// themselves, typed as T.
    /// </summary>
    internal static T Stamp<T>(this T e, Origin origin, PlayerRef by, bool? isAuthoritative = null) where T : SodEventArgs
    {
        e.Origin = origin;
        e.By = by;
        e.IsAuthoritative = isAuthoritative ?? Sod.Session.IsAuthority;
        return e;
    }
}

public sealed class Subscription : IDisposable, IModOwned
{
    private Action? _remove;

    internal Subscription(Action remove) => _remove = remove;

    public bool IsActive => _remove != null;

    /// <summary>
    /// Idempotent. A second call finds _remove null, and Ended finds no owner.
    /// </summary>
    public void Dispose()
    {
        var r = _remove;
        _remove = null;
        r?.Invoke();
        Ended();
    }

    void IModOwned.OwnedBy(ModContext mod) => _owner = mod;
    private ModContext? _owner;

    internal void Ended()
    {
        // Marks the subscription inactive without calling the removal action, then detaches from
        // the owning mod at most once.
        _remove = null;
        var o = _owner;
        _owner = null;
        o?.Disown(this);
    }
}
