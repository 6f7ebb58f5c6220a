using System.Text.Json;
using System.Text.Json.Serialization;

namespace SodApi;

/// <summary>
/// A timer that has just come due. <see cref="Cancel"/> stops the timer from firing again.
/// </summary>
public sealed class TimerArgs : SodEventArgs
{
    /// <summary>
    /// Cancel on args that have no Owner does nothing.
    /// </summary>
    internal ModTimers Owner;
    internal TimerArgs() { }

    /// <summary>The timer's key, unique per mod, which is what a save or another mod refers to.</summary>
    public string Key { get; internal set; }

    /// <summary>When it was set to fire.</summary>
    public GameDate Due { get; internal set; }

    /// <summary>The game time at the moment it fired, which is later than <see cref="Due"/> after a long pause.</summary>
    public GameDate Now { get; internal set; }

    /// <summary>How late it is, in game terms.</summary>
    public GameSpan Late => Now - Due;

    /// <summary>For a repeating timer, how many further intervals had passed when it fired, on top of <see cref="Due"/>. Always 0 for a one-shot timer.</summary>
    public int Missed { get; internal set; }

    public bool IsRepeating { get; internal set; }

    /// <summary>True when the timer fired during a catch-up pass or later than its due minute.</summary>
    public bool IsCatchUp { get; internal set; }

    /// <summary>Stop this timer from firing again.</summary>
    public void Cancel() => Owner?.Cancel(Key);
}

/// <summary>
/// A keyed, persisted timer that fires when the game reaches a due time. Timers are saved with
/// the world and kept in step across a multiplayer session. A timer declared before a world is
/// live is remembered and armed when the world goes live.
/// </summary>
public sealed class ModTimers : IDisposable
{
    private readonly ModContext _mod;
    private readonly TimerSave _save;
    private readonly Dictionary<string, TimerSlot> _slots = new(StringComparer.Ordinal);
    private readonly object _lock = new();
    private bool _stale;
    private bool _disposed;

    internal ModTimers(ModContext mod)
    {
        // A null mod falls back to ModRegistry.Unknown, so _mod is never null.
        _mod = mod ?? ModRegistry.Unknown;
        _save = new TimerSave(this);
        SaveHub.Register(_save);
        TimerHub.Add(this);
        TimeTracker.Ensure();
    }

    internal ModContext Mod => _mod;

    /// <summary>Fire in this long, from now. A non-positive <paramref name="delay"/> is due on the next time check.</summary>
    public void After(string key, GameSpan delay, Action<TimerArgs> handler, Run run = Run.Authority)
        => Schedule(key, TimerKind.After, Math.Max(0L, delay.TotalMinutes), handler, run);

    /// <summary>Fire at this exact game date and time.</summary>
    public void At(string key, GameDate when, Action<TimerArgs> handler, Run run = Run.Authority)
        => Schedule(key, TimerKind.At, when.AbsoluteMinute, handler, run);

    /// <summary>
    /// Fire every <paramref name="interval"/> game minutes, for as long as the game stays on.
    /// Re-scheduling under the same key with the same interval keeps the pending schedule;
    /// a different interval re-arms it from now.
    /// </summary>
    public void Every(string key, GameSpan interval, Action<TimerArgs> handler, Run run = Run.Authority)
    {
        // This also keeps the Interval division in Fire from ever seeing zero.
        if (interval.TotalMinutes < 1)
            throw new ArgumentOutOfRangeException(nameof(interval),
                "A repeating timer needs an interval of at least one game minute.");
        Schedule(key, TimerKind.Every, interval.TotalMinutes, handler, run);
    }

    /// <summary>
    /// Bind this mod's handler to a timer key without scheduling anything, so a timer restored
    /// from a save or received by sync can fire. <paramref name="run"/> applies only when the key
    /// has no pending and no declared schedule.
    /// </summary>
    public void Handle(string key, Action<TimerArgs> handler, Run run = Run.Authority)
    {
        CheckKey(key);
        if (handler is null) throw new ArgumentNullException(nameof(handler));
        lock (_lock)
        {
            TimerSlot s = SlotOf(key);
            Bind(s, handler);
            // A restored or synced pending timer keeps its own Run, and so does a declared timer.
            // Only a bare binding takes the Run given here.
            if (s.State != TimerState.Pending && s.Declared == TimerKind.None)
                s.Run = run;
            // Clearing Waiting releases a fire that was parked for lack of a handler, so the next
            // Check delivers it.
            s.Waiting = false;
        }
        TimerHub.MarkDirty();
    }

    /// <summary>Stop a timer from firing. Returns true if there was a pending one under this key.</summary>
    public bool Cancel(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        if (!MainThreadQueue.IsMain)
        {
            // Off the main thread the answer is only Exists at this moment. The real cancel runs
            // later and may find a different state or be refused.
            bool soon = Exists(key);
            MainThreadQueue.Post(_mod, () => Cancel(key));
            return soon;
        }
        bool isPending;
        bool isLive = TimeTracker.TryLiveNow(out long now);
        // A refused shared write changes nothing and reports false.
        if (isLive && !SharedWrites.Allow(_mod, "Timers.Cancel " + key)) return false;
        lock (_lock)
        {
            if (!_slots.TryGetValue(key, out TimerSlot s)) return false;
            // With no live world the declaration is dropped as well, so nothing is armed when a
            // world goes live. A stale slot does not count as pending.
            if (!isLive)
            {
                isPending = !_stale && s.State == TimerState.Pending;
                s.Declared = TimerKind.None;
                s.State = TimerState.None;
                s.Waiting = false;
            }
            else
            {
                EnsureFresh();
                isPending = s.State == TimerState.Pending;
                // A declared timer becomes Done rather than None, so OnWorldLive does not re-arm
                // it and CaptureStates saves it as completed.
                s.State = s.Declared != TimerKind.None ? TimerState.Done : TimerState.None;
                s.Waiting = false;
            }
        }
        TimerHub.MarkDirty();
        // A cancel is sent only when a live pending timer was actually stopped.
        if (isLive && isPending) TimerSync.SendCancel(_mod, key);
        return isPending;
    }

    /// <summary>True when a pending timer is set under this key.</summary>
    public bool Exists(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        lock (_lock)
            return !_stale && _slots.TryGetValue(key, out TimerSlot s) && s.State == TimerState.Pending;
    }

    /// <summary>The game time of the next fire under this key, null if there is none.</summary>
    public GameDate? NextDue(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        lock (_lock)
        {
            if (_stale || !_slots.TryGetValue(key, out TimerSlot s) || s.State != TimerState.Pending)
                return null;
            return GameDate.FromAbsoluteMinute(s.Due);
        }
    }

    /// <summary>How long until the next fire under this key, null if there is none.</summary>
    public GameSpan? Remaining(string key)
    {
        GameDate? due = NextDue(key);
        if (due == null) return null;
        // An overdue timer, for example after a pause, reports zero rather than a negative span.
        GameSpan left = due.Value - Sod.Time.Now;
        return left.IsNegative ? GameSpan.Zero : left;
    }

    /// <summary>
    /// Every pending key, ascending by Ordinal comparison, making the result predictable across
    /// runtimes and cultures. Completed, declared-but-unscheduled, and
    /// <see cref="ModTimers.Handle"/>-only slots are omitted. Returns an empty list after a
    /// world has unloaded.
    /// </summary>
    public IReadOnlyList<string> Keys
    {
        get
        {
            var list = new List<string>();
            lock (_lock)
            {
                if (_stale)
                    return list;
                foreach (TimerSlot s in _slots.Values)
                    if (s.State == TimerState.Pending) list.Add(s.Key);
            }
            list.Sort(StringComparer.Ordinal);
            return list;
        }
    }

    public void Dispose()
    {
        // Dispose runs once. Retiring each guard site keeps already collected fires from reaching
        // a handler.
        if (_disposed) return;
        _disposed = true;
        TimerHub.Remove(this);
        SaveHub.Unregister(_save);
        lock (_lock)
            foreach (TimerSlot s in _slots.Values)
            {
                s.Site?.Retire();
                s.Site = null;
            }
    }

    private static void CheckKey(string key)
    {
        // Only scheduling rejects whitespace keys. Cancel, Exists and NextDue just miss on them.
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("A timer needs a non-empty key.", nameof(key));
    }

    /// <summary>Must be called holding _lock.</summary>
    private TimerSlot SlotOf(string key)
    {
        if (!_slots.TryGetValue(key, out TimerSlot s))
            _slots[key] = s = new TimerSlot { Key = key };
        return s;
    }

    /// <summary>
    /// Binds the handler to its own guard site, so disposing this timers set retires that site
    /// and its handler is never called again. <paramref name="s"/> is always held under _lock.
    /// </summary>
    private void Bind(TimerSlot s, Action<TimerArgs> handler)
    {
        s.Handler = handler;
        // An existing guard site is kept when the handler is replaced.
        s.Site ??= new GuardSite(_mod, "Timer " + s.Key);
    }

    /// <summary>
    /// After a world unloads the old schedule is stale, so the first change afterwards clears
    /// it. Handlers stay bound. Must be called holding _lock.
    /// </summary>
    private void EnsureFresh()
    {
        // Only state is cleared. Declared and DeclaredValue stay, so OnWorldLive can arm them
        // again.
        if (!_stale) return;
        _stale = false;
        foreach (TimerSlot s in _slots.Values)
            ClearState(s);
    }

    private static void ClearState(TimerSlot s)
    {
        s.State = TimerState.None;
        s.Waiting = false;
    }

    /// <summary>Must be called holding _lock.</summary>
    private static void Arm(TimerSlot s, TimerKind kind, long value, long now, ushort by)
    {
        s.State = TimerState.Pending;
        s.Repeating = kind == TimerKind.Every;
        // With now 1000, After at 90 gives Due 1090. At takes the absolute minute, floored at 0. A
        // By of 0 is stored as 1.
        s.Interval = s.Repeating ? Math.Max(1L, value) : 0L;
        s.Due = kind == TimerKind.At ? Math.Max(0L, value) : TimeCalendar.SafeAdd(now, value);
        s.By = by == 0 ? (ushort)1 : by;
        s.Waiting = false;
    }

    private void Schedule(string key, TimerKind kind, long value, Action<TimerArgs> handler, Run run)
    {
        CheckKey(key);
        if (handler is null) throw new ArgumentNullException(nameof(handler));
        // After Dispose a schedule is dropped without an error, although the arguments are still
        // checked.
        if (_disposed) return;
        if (!MainThreadQueue.IsMain)
        {
            MainThreadQueue.Post(_mod, () => Schedule(key, kind, value, handler, run));
            return;
        }
        bool live = TimeTracker.TryLiveNow(out long now);
        TimerDto dto;
        lock (_lock)
        {
            TimerSlot s = SlotOf(key);
            Bind(s, handler);
            s.Waiting = false;
            if (!live)
            {
                // No world to fire into yet. The shape is remembered and armed when a world
                // goes live.
                s.Run = run;
                s.Declared = kind;
                s.DeclaredValue = value;
            }
        }
        TimerHub.MarkDirty();
        // The permission check applies only with a live world. Before that, the declaration
        // recorded above stands on its own.
        if (!live || !SharedWrites.Allow(_mod, "Timers." + kind + " " + key)) return;
        lock (_lock)
        {
            EnsureFresh();
            TimerSlot s = SlotOf(key);
            s.Run = run;
            // Renewing a repeating timer at the interval it already has keeps the pending
            // schedule where it stands.
            if (!(kind == TimerKind.Every && s.State == TimerState.Pending && s.Repeating && s.Interval == value))
                Arm(s, kind, value, now, SessionState.LocalId);
            // What other machines must converge on, captured while the lock is held.
            dto = s.ToDto();
        }
        TimerHub.MarkDirty();
        TimerSync.SendSet(_mod, dto);
    }

    // ---------------------------------------------------------------- engine entry points

    /// <summary>Called by the engine when a world goes live: every declared timer with no state is armed against the world's clock, and a pending repeating timer takes the interval its mod now declares.</summary>
    internal void OnWorldLive(long now)
    {
        lock (_lock)
        {
            EnsureFresh();
            foreach (TimerSlot s in _slots.Values)
            {
                if (s.Declared == TimerKind.None) continue;
                if (s.State == TimerState.None)
                {
                    // Timers armed at world start are owned by player 1.
                    Arm(s, s.Declared, s.DeclaredValue, now, 1);
                }
                else if (s.State == TimerState.Pending && s.Declared == TimerKind.Every
                         && s.Repeating && s.Interval != s.DeclaredValue)
                {
                    // A save left the interval it had, not the one the mod declares now.
                    s.Interval = Math.Max(1L, s.DeclaredValue);
                    // A shorter declared interval pulls the next fire in, and a longer one keeps
                    // the saved Due. With Due 5000, now 4000 and interval 60, Due becomes
                    // min(5000, 4060) = 4060.
                    s.Due = Math.Min(s.Due, TimeCalendar.SafeAdd(now, s.Interval));
                }
            }
        }
    }

    /// <summary>Called by the engine when a world unloads: the live schedule goes, while handlers stay bound.</summary>
    internal void OnWorldUnloaded()
    {
        lock (_lock)
        {
            // The schedule is only marked stale here. EnsureFresh or ApplyStates clears it, and
            // until then queries and saves see nothing.
            _stale = true;
            foreach (TimerSlot s in _slots.Values) s.Waiting = false;
        }
    }

    /// <summary>The earliest due time a pass of CollectDue could ever matter for. Nothing is mutated.</summary>
    internal long NextCandidate()
    {
        long candidate = long.MaxValue;
        // An inactive mod adds nothing to the earliest due time, so its timers neither wake Check
        // nor fire.
        if (!_mod.IsActive) return candidate;
        lock (_lock)
        {
            if (_stale) return candidate;
            foreach (TimerSlot s in _slots.Values)
                if (s.State == TimerState.Pending && !s.Waiting && s.Due < candidate)
                    candidate = s.Due;
        }
        return candidate;
    }

    /// <summary>Adds its pending timers that are due at <paramref name="m"/>.</summary>
    internal void CollectDue(long m, List<(ModTimers, TimerSlot)> into)
    {
        if (!_mod.IsActive) return;
        lock (_lock)
        {
            if (_stale) return;
            foreach (TimerSlot s in _slots.Values)
                if (s.State == TimerState.Pending && !s.Waiting && s.Due <= m)
                    into.Add((this, s));
        }
    }

    internal void Fire(TimerSlot s, long m, bool catchUp)
    {
        TimerArgs args;
        Action<TimerArgs> handler;
        GuardSite site;
        Run run;
        lock (_lock)
        {
            // The state is checked again under the lock, since an earlier fire in the same Check,
            // another thread or a cancel may have changed the slot after it was collected.
            if (_stale || s.State != TimerState.Pending || s.Waiting || s.Due > m) return;
            ushort owner = s.By == 0 ? (ushort)1 : s.By;
            // Missed counts whole intervals past Due. With Due 100, Interval 30 and m 170 it is 70
            // / 30 = 2, and the next Due is 100 + 3 * 30 = 190. Interval is at least 1, so the
            // division never faults.
            int missed = s.Repeating ? (int)Math.Min(int.MaxValue, (m - s.Due) / s.Interval) : 0;
            args = new TimerArgs
            {
                Owner = this,
                Key = s.Key,
                Due = GameDate.FromAbsoluteMinute(s.Due),
                Now = GameDate.FromAbsoluteMinute(m),
                Missed = missed,
                IsRepeating = s.Repeating,
                IsCatchUp = catchUp || m > s.Due
            };
            args.Stamp(Sod.Session.IsClient ? Origin.Remote : Origin.Local,
                       new PlayerRef(owner), Sod.Session.IsAuthority);
            run = s.Run;
            bool willRun = TimeTracker.Passes(run, args);
            if (willRun && s.Handler is null)
            {
                // No handler is bound yet. Park it instead of advancing it, so a handler bound
                // later still gets this fire.
                s.Waiting = true;
                return;
            }
            // The schedule advances before the handler runs, and the handler is invoked outside
            // the lock, so it can cancel or reschedule this key and other threads are not held
            // while it runs.
            if (s.Repeating) s.Due = TimeCalendar.SafeAdd(s.Due, (missed + 1L) * s.Interval);
            else s.State = s.Declared != TimerKind.None ? TimerState.Done : TimerState.None;
            // A timer that does not run on this machine still advances or completes, so every
            // machine keeps the same schedule.
            if (!willRun) return;
            handler = s.Handler;
            site = s.Site;
        }
        TimeTracker.Invoke(site, handler, run, args);
    }

    // ---------------------------------------------------------------- saving

    /// <summary>The pending and completed declared timers in save form; empty after a world has unloaded.</summary>
    internal List<TimerDto> CaptureStates()
    {
        var states = new List<TimerDto>();
        lock (_lock)
        {
            if (_stale) return states;
            foreach (TimerSlot s in _slots.Values)
            {
                if (s.State == TimerState.Pending) states.Add(s.ToDto());
                else if (s.State == TimerState.Done && s.Declared != TimerKind.None)
                    states.Add(new TimerDto { K = s.Key, X = true });
            }
        }
        return states;
    }

    internal void ApplyStates(List<TimerDto> states)
    {
        lock (_lock)
        {
            // Every slot is cleared first, so keys missing from the save end with no state.
            // Declarations and handlers are kept.
            _stale = false;
            foreach (TimerSlot s in _slots.Values)
                ClearState(s);
            if (states is not null)
                foreach (TimerDto d in states)
                {
                    if (d is null || string.IsNullOrEmpty(d.K)) continue;
                    Apply(SlotOf(d.K), d);
                }
        }
        TimerHub.MarkDirty();
    }

    /// <summary>A save with no timer data turns the mod's timers off and leaves their handlers bound.</summary>
    internal void ResetStates() => ApplyStates(null);

    // ---------------------------------------------------------------- the mirror, run by TimerSync

    /// <summary>A schedule made on another machine, as it is carried here.</summary>
    internal void ApplyRemoteSet(TimerDto d)
    {
        if (d is null || string.IsNullOrEmpty(d.K)) return;
        lock (_lock)
        {
            EnsureFresh();
            // From a remote machine, new keys stop at 4096 slots. Keys that already exist are
            // still updated.
            if (!_slots.ContainsKey(d.K) && _slots.Count >= 4096) return;
            Apply(SlotOf(d.K), d);
        }
        TimerHub.MarkDirty();
    }

    internal void ApplyRemoteCancel(string key)
    {
        if (string.IsNullOrEmpty(key)) return;
        lock (_lock)
        {
            EnsureFresh();
            if (!_slots.TryGetValue(key, out TimerSlot s)) return;
            s.State = s.Declared != TimerKind.None ? TimerState.Done : TimerState.None;
            s.Waiting = false;
        }
        TimerHub.MarkDirty();
    }

    private static void Apply(TimerSlot s, TimerDto d)
    {
        s.Waiting = false;
        if (d.X)
        {
            s.State = TimerState.Done;
            return;
        }
        s.State = TimerState.Pending;
        s.Repeating = d.R;
        // An interval read from a save or the wire is clamped to at least 1 for the division in
        // Fire.
        s.Interval = d.R ? Math.Max(1L, d.I) : 0L;
        s.Due = Math.Max(0L, d.D);
        // A Run value above Run.Any from a save or the wire falls back to Run.Local.
        s.Run = d.U <= (int)Run.Any ? (Run)d.U : Run.Local;
        s.By = d.B == 0 ? (ushort)1 : d.B;
    }
}

/// <summary>One timer. Read and written only while holding its <see cref="ModTimers"/> lock.</summary>
internal sealed class TimerSlot
{
    public string Key;
    public Action<TimerArgs> Handler;
    public GuardSite Site;
    public TimerKind Declared;
    public long DeclaredValue;
    public TimerState State;
    public bool Repeating;
    public long Due;
    public long Interval;
    public bool Waiting;
    public TimerDto ToDto()
        => new() { K = Key, R = Repeating, D = Due, I = Interval, U = (byte)Run, B = By };

    /// <summary>
    /// This default matches the Run default of the scheduling methods.
    /// </summary>
    public Run Run = Run.Authority;
    public ushort By = 1;
}

/// <summary>One timer in save form and on the sync channel. The short member names are the wire format.</summary>
internal sealed class TimerDto
{
    /// <summary>
    /// Renaming these members changes the save and sync format. A completed timer carries only K
    /// and X.
    /// </summary>
    public string K { get; set; }
    public bool R { get; set; }
    public long D { get; set; }
    public long I { get; set; }
    public byte U { get; set; }
    public ushort B { get; set; }
    public bool X { get; set; }
}

/// <summary>One place the timers from every mod live, for the engine to check. The registry is copied on write, so it is read without the registry lock.</summary>
internal static class TimerHub
{
    /// <summary>
    /// This array is replaced on every change and never modified in place.
    /// </summary>
    private static ModTimers[] _all = Array.Empty<ModTimers>();
    private static readonly object _lock = new();
    private static long _nextDue = long.MaxValue;
    /// <summary>Set on any change, so the next Check recomputes _nextDue.</summary>
    private static volatile bool _dirty = true;
    private static readonly List<(ModTimers, TimerSlot)> _due = new();

    /// <summary>A snapshot of every timers set, read without the registry lock.</summary>
    internal static ModTimers[] All => _all;

    internal static void Add(ModTimers t)
    {
        lock (_lock)
        {
            // Adding the same set twice is ignored.
            if (Array.IndexOf(_all, t) >= 0) return;
            var copy = new ModTimers[_all.Length + 1];
            Array.Copy(_all, copy, _all.Length);
            copy[_all.Length] = t;
            _all = copy;
        }
        _dirty = true;
    }

    internal static void Remove(ModTimers t)
    {
        lock (_lock)
        {
            int i = Array.IndexOf(_all, t);
            if (i < 0) return;
            var copy = new ModTimers[_all.Length - 1];
            Array.Copy(_all, 0, copy, 0, i);
            Array.Copy(_all, i + 1, copy, i, _all.Length - i - 1);
            _all = copy;
        }
        _dirty = true;
    }

    internal static void MarkDirty() => _dirty = true;

    internal static void OnWorldLive(long now)
    {
        // A snapshot taken and iterated without the registry lock, like Check.
        foreach (ModTimers t in _all)
            t.OnWorldLive(now);
        _dirty = true;
    }

    internal static void OnWorldUnloaded()
    {
        foreach (ModTimers t in _all)
            t.OnWorldUnloaded();
        _dirty = true;
    }

    /// <summary>Fires every timer due at minute <paramref name="m"/>, by due time and then by key. A timers lock is taken only per timers set, never nested.</summary>
    internal static void Check(long m, bool catchUp)
    {
        // The flag is cleared before recomputing, so a MarkDirty raised meanwhile still forces
        // another recompute.
        if (_dirty)
        {
            _dirty = false;
            long recomputed = long.MaxValue;
            foreach (ModTimers t in _all)
                recomputed = Math.Min(recomputed, t.NextCandidate());
            _nextDue = recomputed;
        }
        // When nothing is due this minute, no timers lock is taken.
        if (m < _nextDue) return;
        _due.Clear();
        foreach (ModTimers t in _all)
            t.CollectDue(m, _due);
        // Keys that tie across mods at the same minute have no set order, as List.Sort is not
        // stable.
        if (_due.Count > 1)
            _due.Sort((x, y) => x.Item2.Due == y.Item2.Due
                ? string.CompareOrdinal(x.Item2.Key, y.Item2.Key)
                : x.Item2.Due.CompareTo(y.Item2.Due));
        (ModTimers, TimerSlot)[] due = _due.ToArray();
        _due.Clear();
        // Firing iterates a copy, so a nested Check that reuses the shared list cannot disturb
        // this loop.
        foreach ((ModTimers t, TimerSlot s) in due)
            t.Fire(s, m, catchUp);
        // Firing may have moved due times, so the next check recomputes the earliest one.
        _dirty = true;
    }
}

/// <summary>
/// The save side of one mod's timers. A restore with no timer data resets what was armed.
/// </summary>
internal sealed class TimerSave : ISaveParticipant
{
    private readonly ModTimers _timers;

    internal TimerSave(ModTimers timers) => _timers = timers;

    public string Key => "timers/" + _timers.Mod.Id;
    public ModContext Owner => _timers.Mod;
    /// <summary>Timers belong to a world.</summary>
    public bool WorldScoped => true;

    public string Capture()
    {
        List<TimerDto> states = _timers.CaptureStates();
        // A mod with no timer state writes nothing. Restoring nothing resets its timers.
        return states.Count == 0
            ? null
            : JsonSerializer.Serialize(new TimerFile { V = 1, T = states });
    }

    public void Restore(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) { _timers.ResetStates(); return; }
        TimerFile file;
        try
        {
            file = JsonSerializer.Deserialize<TimerFile>(json);
        }
        catch (Exception ex)
        {
            // Unreadable timers are reset rather than half-applied.
            _timers.Mod.Log.Warning("Saved timers could not be read and were reset: "
                                    + Guard.Unwrap(ex).Message);
            _timers.ResetStates();
            return;
        }
        // A file that reads as JSON null also resets.
        _timers.ApplyStates(file?.T);
    }

    public void Reset() => _timers.ResetStates();
}

internal sealed class TimerFile
{
    /// <summary>
    /// V is written but not checked when reading.
    /// </summary>
    public int V { get; set; } = 1;
    public List<TimerDto> T { get; set; }
}
