using System;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace SodApi;

// The clock's single driver. It follows the game minute counter every frame and fires a notification for
// each minute the game passes. A change of the clock that the frame's own passing time does not account
// for is a jump; the minutes a forward jump skipped are delivered as catch-up (IsCatchUp), and a gap longer
// than a day is delivered in bulk (Elapsed > 1) with one tick per boundary crossed.
//
// It listens on SessionData.Update (the game's own per-frame clock driver), with a per-frame poll from
// Ticks.AddKit as the fallback when that hook cannot be installed.
internal static class TimeTracker
{
    // how far in game hours the clock may move beyond the frame's own passing time before it counts as a jump
    private const double JumpToleranceHours = 0.02;

    // the most game minutes delivered one by one in a frame; the rest follows in the next frames
    private const int MaxStepsPerFrame = 240;

    // most minutes a catch-up delivers minute by minute; a longer gap is delivered in bulk
    private const long MaxBacklog = 24 * 60;

    // a backwards gap this long is a fresh game from an old save rather than a jump - otherwise every load
    // of a cycled save would read as time running backwards
    private const long BigBackwardMinutes = 24 * 60;

    private static readonly object _lock = new();
    private static bool _installed, _pollMode;
    private static int _errors;

    private static SessionData? _sd;
    private static bool _hasBaseline, _sawNotLive;
    private static long _lastMin;     // the game minute as the game states it this frame
    private static long _cursor;      // the last game minute notifications were delivered for
    private static long _catchUpThrough; // minutes up to this one are delivered as catch-up
    private static bool _timersOwed;
    private static double _lastTd;
    private static bool _lastPlay;
    private static float _lastMult = 1f;
    private static GameSpeed _lastSpeed = GameSpeed.Normal;
    private static long _nowCache;    // last good game minute, for Now
    private static EveryEntry[] _every = System.Array.Empty<EveryEntry>();
    private static long _devHour = -1;
    private static float[]? _multipliers;

    // the five speed steps in index order
    private static readonly GameSpeed[] SpeedOrder =
    {
        GameSpeed.Normal, GameSpeed.Fast, GameSpeed.VeryFast, GameSpeed.Slow, GameSpeed.Simulation,
    };

    // a game clock is driving us and a frame has been processed in it - local readers may trust the cache.
    internal static bool IsDriving => _hasBaseline;

    /// <summary>
    /// Installs the driver once: the flag is set under the lock before the attempt, so later calls
    /// return even when the hook failed and polling took over.
    /// </summary>
    internal static void Ensure()
    {
        lock (_lock)
        {
            if (_installed)
            {
                return;
            }
            _installed = true;
        }

        try
        {
            var update = Sod.Reflect.Method(typeof(SessionData), "Update");
            var post = typeof(TimeTracker).GetMethod(nameof(UpdatePostfix), BindingFlags.NonPublic | BindingFlags.Static);
            var r = Kit.Self.Patch.Method(update, postfix: new HarmonyMethod(post));
            if (r.Ok)
            {
                Kit.Log?.LogInfo("Time: clock driver installed (SessionData.Update postfix).");
                return;
            }
            Kit.Log?.LogWarning($"Time: {r}; falling back to per-frame polling.");
        }
        catch (Exception ex)
        {
            Kit.Log?.LogWarning($"Time: SessionData.Update hook failed ({Guard.Unwrap(ex).Message}); falling back to per-frame polling.");
        }

        _pollMode = true;
        Ticks.AddKit("Time.Clock", Poll, order: 10);
    }

    // runs on the game's own thread right after SessionData.Update has done this frame's clock maintenance
    private static void UpdatePostfix(SessionData __instance)
    {
        // Exceptions stay here so a failing handler cannot break the game's own Update.
        try { OnFrame(__instance); }
        catch (Exception ex) { ReportError(ex); }
    }

    // the fallback driver, run every frame when the SessionData.Update hook could not be installed
    private static void Poll()
    {
        // With a baseline held, OnFrame itself drops it when the world goes away.
        if (!GameState.WorldReady && !_hasBaseline)
        {
            // no world yet: the next baseline is a fresh start
            _sawNotLive = true;
            return;
        }
        try { OnFrame(SessionData.Instance); }
        catch (Exception ex) { ReportError(ex); }
    }

    private static void ReportError(Exception ex)
    {
        // Only the first three failures are logged; later ones are only counted.
        if (++_errors <= 3)
        {
            Kit.Log?.LogError($"Time: clock driver failed: {Guard.Unwrap(ex)}");
        }
    }

    // true while the game is running a save: the session has started and the city constructor is neither
    // enabled, still loading nor pre-simulating.
    internal static bool IsLive(SessionData? sd)
    {
        if (sd == null || !sd.startedGame)
        {
            return false;
        }
        var cc = CityConstructor.Instance;
        if (cc != null && (cc.enabled || !cc.isLoaded || cc.loadingOperationActive || cc.preSimActive))
        {
            return false;
        }
        return true;
    }

    private static void OnFrame(SessionData? sd)
    {
        // Leaving a live world drops the baseline; the next live frame takes a fresh one and
        // delivers nothing for the time in between.
        if (!GameState.WorldReady || sd == null || !IsLive(sd))
        {
            if (_hasBaseline)
            {
                Drop();
            }
            _sawNotLive = true;
            return;
        }
        _sd = sd;

        float gt = sd.gameTime;
        double td = sd.gameTimeDouble;
        bool play = sd.play;
        long now = TimeCalendar.AbsMinuteOf(gt);
        // The cache is written before the baseline check so off-thread readers see the minute even
        // on the baseline frame.
        Volatile.Write(ref _nowCache, now);

        if (!_hasBaseline)
        {
            // The baseline frame only records the clock; no minutes are delivered for it.
            Baseline(sd, td, play, now);
            return;
        }

        // pause and speed changes are raised before this frame's minutes
        if (play != _lastPlay)
        {
            _lastPlay = play;
            RaisePause(play, now);
        }
        PollSpeed(sd);

        // A jump is a change of the clock that this frame's own passing time does not account for. In poll
        // mode the frame's movement is allowed twice over as slack.
        double moving = sd.gameTimePassedThisFrame;
        double hold = td - _lastTd;
        _lastTd = td;
        // In hook mode the tolerance is 0.02 h, about 1.2 game minutes; in poll mode a frame
        // passing 0.05 h widens it to 0.12 h.
        double tol = JumpToleranceHours + (_pollMode ? 2 * Math.Abs(moving) : 0);
        // Both tests must fail for a jump: a move within the tolerance is never one, and a move
        // near the frame's own passing time is ordinary running. With tol 0.02 h, moving 0.5 h in
        // a frame passing 0.5 h is no jump; 3 h in a frame passing 0.01 h is.
        if (Math.Abs(hold) > tol && Math.Abs(hold - moving) > tol)
        {
            Jump(now);
        }
        // Jump reads _lastMin as the minute it jumped from, so this update must come after it.
        _lastMin = now;

        // Advance runs after Jump so the catch-up bound a forward jump sets already covers this
        // frame's minutes.
        Advance(now);

        if (KitConfig.IsDev)
        {
            DevCheck(sd, now);
        }
    }

    private static void Baseline(SessionData sd, double td, bool play, long now)
    {
        TimeCalendar.Refresh();
        ReadMultipliers();
        TimeText.Invalidate();
        _hasBaseline = true;
        _lastTd = td;
        _lastMin = now;
        // Cursor and catch-up bound start at the current minute, so nothing before the baseline is
        // delivered.
        _cursor = now;
        _catchUpThrough = now;
        _timersOwed = false;
        _lastPlay = play;
        _lastMult = SafeMultiplier(sd);
        _lastSpeed = EffectiveSpeed(sd, _lastMult);
        // A world start only when a not-live frame or an unload was seen since the last baseline.
        bool fresh = _sawNotLive;
        _sawNotLive = false;
        TimerHub.OnWorldLive(now);
        // a fresh world announces where the clock starts as a world-start jump
        if (fresh && Sod.Time.TimeJumpedEvent.HasSubscribers)
        {
            var d = GameDate.FromAbsoluteMinute(now);
            var args = new TimeJumpArgs { From = d, To = d, Delta = GameSpan.Zero, IsWorldStart = true };
            Sod.Time.TimeJumpedEvent.Raise(args.Stamp(Origin.Restore, PlayerRef.Host, Sod.Session.IsAuthority));
        }
    }

    private static void Drop()
    {
        _hasBaseline = false;
        _sd = null;
    }

    internal static void OnWorldUnloaded()
    {
        Drop();
        _sawNotLive = true;
        // Resetting the hour lets the dev check run in the next world's first hour.
        _devHour = -1;
        TimerHub.OnWorldUnloaded();
    }

    private static void Jump(long now)
    {
        long from = _lastMin;
        bool backwards = now < from;
        if (Sod.Time.TimeJumpedEvent.HasSubscribers)
        {
            var args = new TimeJumpArgs
            {
                From = GameDate.FromAbsoluteMinute(from),
                To = GameDate.FromAbsoluteMinute(now),
                Delta = GameSpan.FromMinutes(now - from),
                IsBackwards = backwards,
            };
            Sod.Time.TimeJumpedEvent.Raise(StampClock(args));
        }

        // the minutes a forward jump skipped are delivered as catch-up; a long backward one restarts the count
        if (backwards)
        {
            // Only a backward gap of more than a day from the cursor restarts the count: cursor
            // 3000, now 1000 gives 2000 and restarts.
            if (_cursor - now > BigBackwardMinutes)
            {
                _cursor = now;                 // a fresh game, not a jump
                _catchUpThrough = now;
            }
        }
        else if (now > _catchUpThrough)
        {
            _catchUpThrough = now;
        }
    }

    // delivers the minutes between the last one notified and the game's, oldest first
    private static void Advance(long now)
    {
        // After a short backward jump the cursor stays ahead, so minutes already announced are not
        // announced again until the clock passes it.
        if (now <= _cursor)
        {
            return;
        }
        // A gap of more than MaxBacklog minutes goes to bulk delivery and skips the per-frame cap.
        if (now - _cursor > MaxBacklog)
        {
            // too long a gap to deliver minute by minute: one bulk tick per boundary crossed
            long from = _cursor;
            _cursor = now;
            // Coalesce checks the timers itself at the end of the gap, so nothing stays owed.
            _timersOwed = false;
            if (now > _catchUpThrough)
            {
                _catchUpThrough = now;
            }
            Coalesce(from, now);
            return;
        }

        // At most MaxStepsPerFrame minutes this frame: a 600-minute gap is delivered as 240, 240
        // and 120 over three frames.
        long until = Math.Min(now, _cursor + MaxStepsPerFrame);
        // A handler may drop the baseline mid-loop; delivery then stops at once.
        while (_hasBaseline && _cursor < until)
        {
            long m = ++_cursor;
            bool catchUp = m <= _catchUpThrough;
            // The first live minute after catch-up first settles the timers the catch-up passed,
            // once, at the minute before; Step then checks this minute normally.
            if (!catchUp && _timersOwed)
            {
                _timersOwed = false;
                TimerHub.Check(m - 1, catchUp: true); // settle the timers the catch-up passed
            }
            Step(m, catchUp);
            if (catchUp)
            {
                // Catch-up minutes skip the timer check in Step, so one combined check is owed for
                // when catch-up ends.
                _timersOwed = true;
            }
        }
        // The minutes left for later frames are marked catch-up, so a backlog split by the frame
        // cap is not announced as live time.
        if (_cursor < now && now > _catchUpThrough)
        {
            // the minutes left for the next frames count as catch-up
            _catchUpThrough = now;
        }
        // Catch-up fully delivered with no live minute after it: settle the owed timers at the
        // last delivered minute.
        if (_timersOwed && _cursor >= _catchUpThrough)
        {
            _timersOwed = false;
            TimerHub.Check(_cursor, catchUp: true);
        }
    }

    // one game minute arriving: the boundaries it completes, the recurring handlers on this offset, then
    // the timers it reaches
    private static void Step(long m, bool catchUp)
    {
        var ev = Sod.Time.MinuteChangedEvent;
        if (ev.HasSubscribers) RaiseTick(ev, m - 1, m, elapsed: 1, catchUp);

        // Hour and day boundaries are read off the absolute minute; the day check runs only on
        // whole hours.
        if (m % 60 == 0)
        {
            ev = Sod.Time.HourChangedEvent;
            if (ev.HasSubscribers) RaiseTick(ev, m - 60, m, elapsed: 1, catchUp);

            if (m % TimeCalendar.MinutesPerDay == 0)
            {
                DayBoundary(m, catchUp);
            }
        }

        // _every is replaced rather than changed, so a handler adding or removing an entry does
        // not disturb this loop.
        foreach (var x in _every)
        {
            // An entry fires when the minute minus its offset is a whole multiple of its interval,
            // reporting one interval back as Previous.
            if (TimeCalendar.Mod(m - x.Offset, x.Interval) == 0)
            {
                DeliverEvery(x, m - x.Interval, m, elapsed: 1, catchUp);
            }
        }

        // Catch-up minutes leave the timers to the owed check in Advance.
        if (!catchUp)
        {
            TimerHub.Check(m, catchUp: false);
        }
    }

    private static void DayBoundary(long m, bool catchUp)
    {
        long day = m / TimeCalendar.MinutesPerDay;

        var ev = Sod.Time.DayChangedEvent;
        if (ev.HasSubscribers) RaiseTick(ev, m - TimeCalendar.MinutesPerDay, m, elapsed: 1, catchUp);

        ev = Sod.Time.WeekChangedEvent;
        // A week tick fires on each day boundary that starts a Monday and covers the seven days
        // before.
        if (ev.HasSubscribers && TimeCalendar.WeekdayOf(day) == GameWeekday.Monday)
        {
            RaiseTick(ev, m - 7 * TimeCalendar.MinutesPerDay, m, elapsed: 1, catchUp);
        }

        // Skips the calendar split when nobody listens for months or years.
        if (!Sod.Time.MonthChangedEvent.HasSubscribers && !Sod.Time.YearChangedEvent.HasSubscribers) return;
        TimeCalendar.Split(day, out _, out int month, out int date, out _);
        // Months turn only on the first day of a month; a year also needs month 1.
        if (date != 1) return;
        var d = GameDate.FromAbsoluteMinute(m);
        if (Sod.Time.MonthChangedEvent.HasSubscribers)
        {
            RaiseTick(Sod.Time.MonthChangedEvent, d.AddMonths(-1), d, 1, catchUp);
        }
        if (Sod.Time.YearChangedEvent.HasSubscribers && month == 1)
        {
            RaiseTick(Sod.Time.YearChangedEvent, d.AddYears(-1), d, 1, catchUp);
        }
    }

    // a fast-forward delivered in bulk: one tick covering the whole gap for each boundary it crossed
    private static void Coalesce(long c, long t)
    {
        var ev = Sod.Time.MinuteChangedEvent;
        if (ev.HasSubscribers) RaiseTick(ev, c, t, Count(t - c), catchUp: true);

        // Integer division counts the hour boundaries crossed: c=125, t=250 gives hc=2, ht=4, so
        // one tick from 120 to 240 with Elapsed 2.
        long hc = c / 60, ht = t / 60;
        if (ht > hc)
        {
            ev = Sod.Time.HourChangedEvent;
            if (ev.HasSubscribers) RaiseTick(ev, hc * 60, ht * 60, Count(ht - hc), catchUp: true);
        }

        long dc = c / TimeCalendar.MinutesPerDay, dt = t / TimeCalendar.MinutesPerDay;
        if (dt > dc)
        {
            ev = Sod.Time.DayChangedEvent;
            if (ev.HasSubscribers) RaiseTick(ev, dc * TimeCalendar.MinutesPerDay, dt * TimeCalendar.MinutesPerDay, Count(dt - dc), true);

            ev = Sod.Time.WeekChangedEvent;
            if (ev.HasSubscribers)
            {
                // Days are shifted by DayZero before dividing by seven. Shifted days 10 and 24
                // give wd = 3 - 1 = 2, and each end moves back 3 days to its week start.
                long wc = TimeCalendar.DayZero;
                long wd = TimeCalendar.FloorDiv(wc + dt, 7) - TimeCalendar.FloorDiv(wc + dc, 7);
                if (wd > 0)
                {
                    long lastC = dc - TimeCalendar.Mod(wc + dc, 7), lastT = dt - TimeCalendar.Mod(wc + dt, 7);
                    RaiseTick(ev, lastC * TimeCalendar.MinutesPerDay, lastT * TimeCalendar.MinutesPerDay, Count(wd), true);
                }
            }

            bool mon = Sod.Time.MonthChangedEvent.HasSubscribers, yr = Sod.Time.YearChangedEvent.HasSubscribers;
            if (mon || yr)
            {
                TimeCalendar.Split(dc, out int yc, out int mc, out _, out _);
                TimeCalendar.Split(dt, out int yt, out int mt, out _, out _);
                // Months are counted on a year*12+month scale: month 11 of year 3 to month 2 of
                // year 4 gives 50 - 47 = 3.
                long months = (yt * 12L + mt) - (yc * 12L + mc);
                if (mon && months > 0)
                {
                    RaiseTick(Sod.Time.MonthChangedEvent, new GameDate(yc, mc, 1), new GameDate(yt, mt, 1), Count(months), true);
                }
                if (yr && yt > yc)
                {
                    RaiseTick(Sod.Time.YearChangedEvent, new GameDate(yc, 1, 1), new GameDate(yt, 1, 1), yt - yc, true);
                }
            }
        }

        foreach (var x in _every)
        {
            // i and j are the period indices at each end: interval 30, offset 10, c=100, t=250
            // give i=3, j=8, one tick from 100 to 250 with Elapsed 5.
            long i = TimeCalendar.FloorDiv(c - x.Offset, x.Interval), j = TimeCalendar.FloorDiv(t - x.Offset, x.Interval);
            if (j > i)
            {
                DeliverEvery(x, i * x.Interval + x.Offset, j * x.Interval + x.Offset, Count(j - i), catchUp: true);
            }
        }

        // Timers get one catch-up check at the end of the gap, not one per minute.
        TimerHub.Check(t, catchUp: true);
    }

    /// <summary>
    /// Elapsed is an int; larger counts are clamped to int.MaxValue.
    /// </summary>
    private static int Count(long n) => n > int.MaxValue ? int.MaxValue : (int)n;

    private static void RaiseTick(SodEvent<TimeTickArgs> e, long prev, long cur, int elapsed, bool catchUp)
    {
        RaiseTick(e, GameDate.FromAbsoluteMinute(prev), GameDate.FromAbsoluteMinute(cur), elapsed, catchUp);
    }

    private static void RaiseTick(SodEvent<TimeTickArgs> e, GameDate prev, GameDate cur, int elapsed, bool catchUp)
    {
        var args = new TimeTickArgs { Previous = prev, Current = cur, Elapsed = elapsed, IsCatchUp = catchUp };
        e.Raise(StampClock(args));
    }

    // the clock is host-side, so events raised here are local to the host and arrive at a guest as remote
    // notifications.
    internal static T StampClock<T>(T a) where T : SodEventArgs =>
        Sod.Session.IsClient ? a.Stamp(Origin.Remote, PlayerRef.Host, isAuthoritative: false)
                             : a.Stamp(Origin.Local, PlayerRef.Host, isAuthoritative: true);

    // whether a handler with this run setting receives the args: Authority needs authoritative args, Owner
    // needs the local player's args (or authoritative ones when no player is named), anything else always runs
    internal static bool Passes(Run run, ISodEventArgs a) => run switch
    {
        Run.Authority => a.IsAuthoritative,
        Run.Owner => !a.By.IsValid ? a.IsAuthoritative : a.By.IsLocal,
        _ => true,
    };

    // runs a handler through its guard site when its run setting passes; an Authority handler receiving
    // args of another origin is bracketed as a mirror
    internal static void Invoke<T>(GuardSite site, Action<T>? handler, Run run, T args)
        where T : SodEventArgs
    {
        if (site is null || handler is null || !Passes(run, args)) return;
        bool mirror = run == Run.Authority && args.Origin != Origin.Local;
        if (mirror) ExecScope.EnterMirror(site.Name);
        try { site.Invoke(handler, args); }
        finally { if (mirror) ExecScope.ExitMirror(); }
    }

    private static void DeliverEvery(EveryEntry x, long prev, long cur, int elapsed, bool catchUp)
    {
        var args = new TimeTickArgs
        {
            Previous = GameDate.FromAbsoluteMinute(prev),
            Current = GameDate.FromAbsoluteMinute(cur),
            Elapsed = elapsed,
            IsCatchUp = catchUp,
        };
        Invoke(x.Site, x.Handler, x.Run, StampClock(args));
    }

    internal static Subscription AddEvery(ModContext mod, GameSpan interval, GameSpan offset, Action<TimeTickArgs> handler, Run run)
    {
        if (handler is null) throw new ArgumentNullException(nameof(handler));
        // Step delivers at most once a minute, so shorter intervals are refused.
        if (interval.TotalMinutes < 1) throw new ArgumentOutOfRangeException(nameof(interval), "Sod.Time.Every needs an interval of at least one game minute.");
        // a missing mod falls back to the Unknown context
        mod ??= ModRegistry.Unknown;
        var entry = new EveryEntry
        {
            Interval = interval.TotalMinutes,
            Offset = TimeCalendar.Mod(offset.TotalMinutes, interval.TotalMinutes),
            Handler = handler,
            Run = run,
            Site = new GuardSite(mod, "Time.Every(" + interval + ")"),
        };
        lock (_lock)
        {
            // Copy-on-write under the lock: the array is never changed in place, so delivery loops
            // iterate a stable snapshot.
            var n = new EveryEntry[_every.Length + 1];
            System.Array.Copy(_every, n, _every.Length);
            n[_every.Length] = entry;
            _every = n;
        }
        // the clock must be driven for the handler to fire; the subscription belongs to the mod that made it
        Ensure();
        var sub = new Subscription(() => RemoveEvery(entry));
        // The mod owns the subscription; subscriptions made by SodApi itself are not handed to it.
        if (!mod.IsSodApi)
        {
            mod.Own(sub);
        }
        return sub;
    }

    private static void RemoveEvery(EveryEntry x)
    {
        lock (_lock)
        {
            int i = System.Array.IndexOf(_every, x);
            // IndexOf matches by reference; a second removal finds nothing and returns before
            // Retire runs again.
            if (i < 0) return;
            var n = new EveryEntry[_every.Length - 1];
            System.Array.Copy(_every, 0, n, 0, i);
            System.Array.Copy(_every, i + 1, n, i, _every.Length - i - 1);
            _every = n;
        }
        x.Site.Retire();
    }

    // --- pause + speed notifications ------------------------------------------------------------------

    private static void RaisePause(bool play, long now)
    {
        var ev = play ? Sod.Time.ResumedEvent : Sod.Time.PausedEvent;
        if (!ev.HasSubscribers) return;
        var args = new PauseArgs { IsPaused = !play, At = GameDate.FromAbsoluteMinute(now) };
        ev.Raise(StampClock(args));
    }

    private static void PollSpeed(SessionData sd)
    {
        float mult = SafeMultiplier(sd);
        var speed = EffectiveSpeed(sd, mult);
        // A change is reported when the step differs or the multiplier moves by more than 0.001.
        if (speed == _lastSpeed && Math.Abs(mult - _lastMult) <= 0.001f)
        {
            return;
        }
        var args = new SpeedChangedArgs
        {
            Previous = _lastSpeed, Current = speed,
            PreviousMultiplier = _lastMult, Multiplier = mult,
        };
        // Stored values update even with no subscribers, so a later subscriber sees only later
        // changes.
        _lastSpeed = speed;
        _lastMult = mult;
        if (Sod.Time.SpeedChangedEvent.HasSubscribers)
        {
            Sod.Time.SpeedChangedEvent.Raise(StampClock(args));
        }
    }

    private static float SafeMultiplier(SessionData sd)
    {
        try { return sd.currentTimeMultiplier; }
        catch { return 1f; }
    }

    private static void ReadMultipliers()
    {
        try
        {
            var l = GameplayControls.Instance?.timeMultipliers;
            // A missing or empty table keeps the previous one.
            if (l == null || l.Count == 0)
            {
                return;
            }
            var a = new float[l.Count];
            for (int i = 0; i < a.Length; i++) a[i] = l[i];
            _multipliers = a;
        }
        catch { }
    }

    private static bool Matches(GameSpeed s, float mult)
    {
        var m = _multipliers;
        // The table is indexed by the speed's enum value.
        int i = (int)s;
        return m != null && i < m.Length && Math.Abs(m[i] - mult) < 0.001f;
    }

    private static GameSpeed EffectiveSpeed(SessionData sd, float mult)
    {
        GameSpeed s;
        try { s = (GameSpeed)(byte)(int)sd.currentTimeSpeed; }
        catch { return GameSpeed.Normal; }
        if (_multipliers == null)
        {
            ReadMultipliers();
        }
        // The game's stated step wins when its multiplier matches; otherwise the first step in
        // SpeedOrder with a matching multiplier is reported.
        if (_multipliers == null || Matches(s, mult))
        {
            return s;
        }
        foreach (var q in SpeedOrder)
        {
            if (Matches(q, mult))
            {
                return q;
            }
        }
        return s;   // unknown multiplier: report the step as the game states it
    }

    // checks, once a game hour and away from midnight, that the calendar SodApi computes still matches the
    // game's own date fields
    private static void DevCheck(SessionData sd, long now)
    {
        long hour = now / 60;
        if (hour == _devHour)
        {
            return;
        }
        _devHour = hour;
        int mod = (int)(now % TimeCalendar.MinutesPerDay);
        // Skips the first two and last two minutes of a day, to stay away from midnight.
        if (mod is < 2 or > TimeCalendar.MinutesPerDay - 3)
        {
            return;
        }
        try
        {
            var d = GameDate.FromAbsoluteMinute(now);
            // The game's month and date fields are zero-based, hence the -1.
            bool ok = sd.publicYear == d.Year
                && sd.monthInt == d.Month - 1
                && sd.dateInt == d.Day - 1
                && sd.dayInt == (int)d.Weekday;
            if (!ok)
            {
                Kit.Self.Log.Once("time-calendar-mismatch", $"Time: calendar mismatch at {d:s}: game fields year {sd.publicYear} month {sd.monthInt + 1} date {sd.dateInt + 1} weekday {sd.dayInt}, SodApi {d.Year}/{d.Month}/{d.Day}/{(int)d.Weekday}.");
            }
        }
        catch { }
    }

    // --- readers ---------------------------------------------------------------------------------------

    private static SessionData? Sd()
    {
        // While a baseline holds, the instance captured this frame is used.
        if (_hasBaseline && _sd != null)
        {
            return _sd;
        }
        try { return SessionData.Instance; }
        catch { return null; }
    }

    // the clock right now on the game's own thread, or nothing when there is no live clock to read.
    internal static bool TryLiveNow(out long now)
    {
        now = 0;
        if (!GameState.WorldReady || !MainThreadQueue.IsMain) return false;
        try
        {
            var sd = Sd();
            if (!IsLive(sd)) return false;
            now = TimeCalendar.AbsMinuteOf(sd!.gameTime);
            return true;
        }
        catch { return false; }
    }

    internal static GameDate ReadNow()
    {
        if (MainThreadQueue.IsMain)
        {
            try
            {
                var sd = Sd();
                if (sd != null)
                {
                    long now = TimeCalendar.AbsMinuteOf(sd.gameTime);
                    Volatile.Write(ref _nowCache, now);
                    return GameDate.FromAbsoluteMinute(now);
                }
            }
            catch { }
        }
        // Off the main thread, or when the read fails, the last cached minute is used; before any
        // write that is minute 0.
        return GameDate.FromAbsoluteMinute(Volatile.Read(ref _nowCache));
    }

    internal static float ReadTimeOfDay()
    {
        // Off the main thread the hour comes from the cached minute: minute 90 of the day gives
        // 1.5.
        if (!MainThreadQueue.IsMain) return ReadNow().MinuteOfDay / 60f;
        try
        {
            var sd = Sd();
            return sd != null ? Math.Clamp(sd.decimalClock, 0f, 24f) : 0f;
        }
        catch { return 0f; }
    }

    internal static bool ReadPaused()
    {
        // Without a world the clock counts as paused; off the main thread the last seen play flag
        // is used.
        if (!GameState.WorldReady || !MainThreadQueue.IsMain) return !GameState.WorldReady || !_lastPlay;
        try
        {
            var sd = Sd();
            return sd == null || !sd.play;
        }
        catch { return true; }
    }

    // true while the game clock is advancing - `play`, a multiplier above zero, and Unity's own time scale
    // all at once.
    internal static bool ReadClockRunning()
    {
        if (!GameState.WorldReady) return false;
        // Unity's time scale cannot be read off the main thread, so only the last seen play flag
        // and multiplier count.
        if (!MainThreadQueue.IsMain) return _hasBaseline && _lastPlay && _lastMult > 0f;
        try
        {
            var sd = Sd();
            return sd != null && sd.play && sd.currentTimeMultiplier > 0f && UnityEngine.Time.timeScale > 0f;
        }
        catch { return false; }
    }

    internal static bool ReadSpendingTime()
    {
        if (!GameState.WorldReady || !MainThreadQueue.IsMain) return false;
        try
        {
            var p = Player.Instance;
            return p != null && p.spendingTimeMode;
        }
        catch { return false; }
    }

    internal static GameSpeed ReadSpeed()
    {
        if (!MainThreadQueue.IsMain) return _lastSpeed;
        try
        {
            var sd = Sd();
            return sd == null ? GameSpeed.Normal : EffectiveSpeed(sd, sd.currentTimeMultiplier);
        }
        catch { return GameSpeed.Normal; }
    }

    internal static float ReadMultiplier()
    {
        if (!MainThreadQueue.IsMain) return _lastMult;
        try
        {
            var sd = Sd();
            return sd == null ? 1f : sd.currentTimeMultiplier;
        }
        catch { return 1f; }
    }

    internal static double ReadRealSecondsPerMinute()
    {
        if (ReadPaused()) return double.PositiveInfinity;
        // the multiplier the game applies to real time, and Unity's own time scale.
        // Off the main thread only the multiplier can be read: timeScale is a Unity read.
        float mult = ReadMultiplier(), scale = 1f;
        if (MainThreadQueue.IsMain)
        {
            try { scale = UnityEngine.Time.timeScale; } catch { }
        }
        double rate = (double)mult * scale;
        // At rate 1 a game minute takes 6.666666666666667 real seconds; rate 2 gives about 3.33. A
        // zero or negative rate reports infinity.
        return rate > 0 ? 6.666666666666667 / rate : double.PositiveInfinity;
    }

    // --- writers ---------------------------------------------------------------------------------------

    // each clock write checks for itself that it may drive the clock: main thread, host, a running world
    // and shared-write permission.
    internal static bool SetSpeed(ModContext? mod, GameSpeed speed)
    {
        // a null mod resolves to the Unknown context
        mod ??= ModRegistry.Unknown;
        if (!CanDriveClock(mod, "Sod.Time.SetSpeed")) return false;
        try
        {
            var sd = Sd();
            if (sd == null)
            {
                return false;
            }
            sd.SetTimeSpeed((SessionData.TimeSpeed)speed);
            return true;
        }
        catch (Exception ex)
        {
            mod.Log.Warning($"Sod.Time.SetSpeed failed: {Guard.Unwrap(ex).Message}");
            return false;
        }
    }

    internal static bool JumpTo(ModContext? mod, GameDate when)
    {
        mod ??= ModRegistry.Unknown;
        if (!CanDriveClock(mod, "Sod.Time.JumpTo")) return false;
        try
        {
            var sd = Sd();
            if (sd == null || !IsLive(sd))
            {
                return false;
            }
            var m = Sod.Reflect.Method(typeof(SessionData), "SetGameTime", "newGameTime");
            if (m == null)
            {
                // a game build that renames or re-signs SetGameTime must show why nothing moved
                mod.Log.Once("time-setgametime-missing", "Sod.Time.JumpTo: SessionData.SetGameTime(newGameTime, …) not found on this game build.");
                return false;
            }
            // The step is saved so it can be restored if setting the time changes it.
            var speed = sd.currentTimeSpeed;
            Sod.Reflect.Invoke(sd, m, (object)new { newGameTime = when.ToGameTime(), newLeapCycle = TimeCalendar.LeapCycleOf(when.Year) });
            if (sd.currentTimeSpeed != speed)
            {
                sd.SetTimeSpeed(speed);
            }
            CoopWorld.Time();
            return true;
        }
        catch (Exception ex)
        {
            mod.Log.Warning($"Sod.Time.JumpTo failed: {Guard.Unwrap(ex).Message}");
            return false;
        }
    }

    private static bool CanDriveClock(ModContext mod, string what)
    {
        if (!MainThreadQueue.IsMain)
        {
            mod.Log.Once("offthread:" + what, $"{what} must be called on the main thread.");
            return false;
        }
        // the clock is host-side: in co-op a guest may not drive it
        if (Sod.Session.IsClient)
        {
            mod.Log.Once("client-clock:" + what, $"{what} was ignored: in co-op the clock belongs to the host.");
            return false;
        }
        // a write reaches the clock only in a running world
        if (!GameState.WorldReady)
        {
            return false;
        }
        return SharedWrites.Allow(mod, what);
    }

    /// <summary>
    /// One Every registration: Interval is at least one minute and Offset is reduced modulo it.
    /// </summary>
    private sealed class EveryEntry
    {
        public long Interval;
        public long Offset;
        public Action<TimeTickArgs> Handler = null!;
        public Run Run;
        public GuardSite Site = null!;
    }
}
