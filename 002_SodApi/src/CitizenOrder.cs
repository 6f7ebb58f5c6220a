using UnityEngine;

namespace SodApi;

/// <summary>
/// One instruction given to a citizen. Every accepted order comes back as one of these;
/// it reports the order's state and runs the registered callbacks when the order
/// arrives or ends.
/// </summary>
public sealed class CitizenOrder
{
    internal OrderExec Exec;
    internal bool Forwarded;
    internal ushort RemotePlayer;
    internal int RemoteId;
    internal double PendingSince;
    internal bool Silent;
    /// <summary>
    /// These lists stay null until something registers. FireArrived and FireEnded detach them.
    /// </summary>
    private List<Action<CitizenOrder>> _onArrived, _onDone, _onFailed, _onCancelled, _onEnded;
    private bool _arrivedFired, _endFired;

    internal CitizenOrder(int id, ModContext mod, CitizenRef citizen, CitizenOrderKind kind,
        CitizenOrderOptions options, CitizenRef target)
    {
        Id = id;
        // Mod is never null, because Cancel, Post and the log calls all read it.
        Mod = mod ?? ModRegistry.Unknown;
        Citizen = citizen;
        Kind = kind;
        // Options is never null either, so a null argument means default options.
        Options = options ?? new CitizenOrderOptions();
        Target = target;
        State = CitizenOrderState.Running;
        try
        {
            // Game time is read only on the main thread with a loaded world. Otherwise, or if the
            // read throws, StartedAt stays default.
            StartedAt = MainThreadQueue.IsMain && GameState.WorldReady && SessionData.Instance != null
                ? GameDate.FromGameTime(SessionData.Instance.gameTime)
                : default;
        }
        catch { StartedAt = default; }
    }

    /// <summary>Identifies the order; locally it is just a handle.</summary>
    public int Id { get; }
    /// <summary>The issuer, carried through the order's whole life.</summary>
    public ModContext Mod { get; }
    public CitizenRef Citizen { get; }
    public CitizenOrderKind Kind { get; }
    /// <summary>The person an order is about -- whom to follow, or who set it off.</summary>
    public CitizenRef Target { get; }
    public CitizenOrderOptions Options { get; }
    /// <summary>The point a <see cref="CitizenOrderKind.GoTo"/> resolves to.</summary>
    public Vector3 Destination { get; internal set; }
    /// <summary>Extra text about how the order ended.</summary>
    public string Detail { get; internal set; } = "";

    // --- Current state. Read it, do not write it: the only producer is the state machine. ---

    /// <summary>Where the order stands.</summary>
    public CitizenOrderState State { get; internal set; }
    public CitizenOrderEnd EndReason { get; internal set; }
    /// <summary>Whether the order has yet to finish. Also True while the citizen is set
    /// aside for another goal -- that is <see cref="IsSuspended"/>, not a different state.</summary>
    public bool IsActive => State == CitizenOrderState.Pending || State == CitizenOrderState.Running;
    /// <summary>Whether the order has finished, for any reason.</summary>
    public bool IsFinished => !IsActive;
    /// <summary>Whether it finished because the action chain completed.</summary>
    public bool IsDone => State == CitizenOrderState.Done;
    /// <summary>Whether the order has arrived: a destination order has reached its place,
    /// a follow order has made contact, a time bound has run.</summary>
    public bool HasArrived { get; internal set; }
    /// <summary>Whether the citizen has been set aside for another goal. The order is still
    /// alive; it resumes when the goal ends.</summary>
    public bool IsSuspended { get; internal set; }
    /// <summary>Whether this order was sent to / is being run on another peer's objects.</summary>
    public bool IsForwarded => Forwarded;

    /// <summary>When the order was issued.</summary>
    public GameDate StartedAt { get; internal set; }

    /// <summary>Stops the citizen doing this. Returns false once the order is over, or
    /// when called off the main thread.</summary>
    public bool Cancel()
    {
        // A finished order returns false before the thread check, so no warning is logged for it.
        if (!IsActive) return false;
        if (!MainThreadQueue.IsMain)
        {
            Mod.Log.Once("order-cancel-offmain",
                "CitizenOrder.Cancel was called off the main thread; the call was ignored.",
                BepInEx.Logging.LogLevel.Warning);
            return false;
        }
        return OrderEngine.Cancel(this, CitizenOrderEnd.Cancelled, $"cancelled by {Mod.Name}");
    }

    /// <summary>Runs when the order arrives. Callbacks are posted, so a callback may
    /// safely end the order or issue another one. Already arrived: it is posted
    /// straight away.</summary>
    public CitizenOrder OnArrived(Action<CitizenOrder> callback)
    {
        if (callback == null) return this;
        // A callback is posted at once only after FireArrived has run. If HasArrived is set but
        // arrival has not yet fired, the callback is queued.
        if (HasArrived && _arrivedFired) Post(callback);     // a second registration is still honoured
        else (_onArrived ??= new()).Add(callback);
        return this;
    }
    /// <summary>Runs when the order finishes as done.</summary>
    public CitizenOrder OnDone(Action<CitizenOrder> callback) => AddEnd(ref _onDone, callback, CitizenOrderState.Done);
    /// <summary>Runs when the order finishes as failed.</summary>
    public CitizenOrder OnFailed(Action<CitizenOrder> callback) => AddEnd(ref _onFailed, callback, CitizenOrderState.Failed);
    public CitizenOrder OnCancelled(Action<CitizenOrder> callback) => AddEnd(ref _onCancelled, callback, CitizenOrderState.Cancelled);
    /// <summary>Runs when the order ends whatever happens.</summary>
    public CitizenOrder OnEnded(Action<CitizenOrder> callback) => AddEnd(ref _onEnded, callback, null);

    /// <summary>
    /// A null `when` means any end state.
    /// </summary>
    private CitizenOrder AddEnd(ref List<Action<CitizenOrder>> list, Action<CitizenOrder> callback, CitizenOrderState? when)
    {
        if (callback == null) return this;
        if (_endFired)
        {
            // After the end has fired, a late callback runs only if it matches the final State. A
            // mismatched one is dropped, not stored.
            if (when == null || when.Value == State) Post(callback);
            return this;
        }
        (list ??= new()).Add(callback);
        return this;
    }

    internal void FireArrived()
    {
        // Arrival fires at most once. Later calls do nothing.
        if (_arrivedFired) return;
        _arrivedFired = true;
        var list = _onArrived;
        _onArrived = null;
        // A silent order still counts as arrived but posts nothing.
        if (list == null || Silent) return;
        foreach (var cb in list) Post(cb);
    }

    internal void FireEnded()
    {
        if (_endFired) return;
        _endFired = true;
        // Any state other than Done or Failed uses the cancelled list.
        var specific = State == CitizenOrderState.Done ? _onDone
                      : State == CitizenOrderState.Failed ? _onFailed : _onCancelled;
        var any = _onEnded;
        // Every list is cleared, including arrival, so queued arrival callbacks never run once the
        // order has ended.
        _onArrived = _onDone = _onFailed = _onCancelled = _onEnded = null;
        if (Silent) return;
        // State-specific callbacks are posted before OnEnded ones, and the queue keeps that order.
        if (specific != null) foreach (var cb in specific) Post(cb);
        if (any != null) foreach (var cb in any) Post(cb);
    }

    // Every callback is a mod's delegate. It runs as a one-shot site of the issuing mod,
    // so a throw is a report and not a kill.
    private void Post(Action<CitizenOrder> cb)
    {
        var mod = Mod;
        // The post is made under Kit.Self when it is set and under the issuing mod otherwise. The
        // callback itself always runs in the issuing mod's site.
        MainThreadQueue.Post(Kit.Self ?? mod, () =>
            mod.OneShotSite("Citizen order callback").Invoke(cb, this));
    }

    public override string ToString()
    {
        string s = $"{Kind} #{Id} {Citizen}: {State}";
        // For example: "Wait #4 {citizen}: Cancelled (Cancelled: cancelled by MyMod)". The part
        // after the colon appears only when Detail is non-empty.
        if (EndReason != CitizenOrderEnd.None) s += $" ({EndReason}{(string.IsNullOrEmpty(Detail) ? "" : ": " + Detail)})";
        return s;
    }
}
