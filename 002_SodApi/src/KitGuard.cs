using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace SodApi;

// Runs a mod's callbacks. A throw surfaces as a log line and stops there, never at the game's main loop.
// One 'GuardSite' per registered callback, so 'session off', 'mod disabled' and 'site disabled' are three
// separate reasons.
internal sealed class GuardSite
{
    /// <summary>
    /// Consecutive failures before a site disables itself. Any success resets the run, so 9
    /// failures, a success, then 9 more never trips.
    /// </summary>
    internal const int TripAfter = 10;
    public readonly ModContext Mod;
    public readonly string Name;
    public int Calls, Failures, Consecutive;
    // Stopwatch ticks accumulated in this site. Interlocked, because sites may be called off-thread.
    public long Ticks;
    public bool Disabled;
    public Exception? LastError;

    // Sites that count failures and log the first of each distinct error, but never trip.
    internal bool NoTrip;

    /// <summary>
    /// A Shared site is never retired by Retire.
    /// </summary>
    internal bool Shared, Retired;
    // Keeps running while the mod's session is off.
    internal bool Essential;
    private HashSet<string>? _logged;

    /// <summary>
    /// Checked before every call. Essential lifts only the session-off reason; a disabled mod or a
    /// disabled site still blocks it.
    /// </summary>
    private bool Blocked => Disabled || Mod.IsDisabled || (Mod.IsSessionOff && !Essential);

    public GuardSite(ModContext mod, string name)
    {
        Mod = mod ?? ModRegistry.Unknown;
        Name = name ?? "?";
        Mod.TrackSite(this);
    }

    internal void Retire()
    {
        // The Retired event is raised only when Mod.RetireSite returns true.
        if (Shared || !Mod.RetireSite(this)) return;
        Guard.RaiseRetired(this);
    }

    // True the first time a given exception shape comes through this site (at most 16 shapes are remembered).
    // String, not identity: every throw is a fresh instance.
    internal bool FirstOfItsKind(Exception ex)
    {
        // The key is the type, message and top stack frame. Two throws from the same place with
        // the same text count as one shape.
        string key = ex.GetType().FullName + "|" + ex.Message + "|" + Guard.FirstLine(ex.StackTrace);
        lock (this)
        {
            _logged ??= new HashSet<string>(StringComparer.Ordinal);
            // Once 16 keys are stored, Count < 16 fails before Add runs. Every later shape, even a
            // new one, reports false and the set stops growing.
            return _logged.Count < 16 && _logged.Add(key);
        }
    }

    public bool Invoke(Action a)
    {
        if (Blocked) return false;
        long t0 = Stopwatch.GetTimestamp();
        // Only a success resets Consecutive; Failures keeps its total.
        try { a(); Consecutive = 0; return true; }
        catch (Exception ex) { Guard.Fail(this, ex); return false; }
        finally { Account(t0); }
    }

    public bool Invoke<T>(Action<T> a, T arg)
    {
        if (Blocked) return false;
        long t0 = Stopwatch.GetTimestamp();
        try { a(arg); Consecutive = 0; return true; }
        catch (Exception ex) { Guard.Fail(this, ex); return false; }
        finally { Account(t0); }
    }

    public bool Invoke<T1, T2>(Action<T1, T2> a, T1 arg1, T2 arg2)
    {
        if (Blocked) return false;
        long t0 = Stopwatch.GetTimestamp();
        try { a(arg1, arg2); Consecutive = 0; return true; }
        catch (Exception ex) { Guard.Fail(this, ex); return false; }
        finally { Account(t0); }
    }

    // A delegate that hands something back. 'result' is default when this returns false (disabled, or it threw).
    public bool TryInvoke<TR>(Func<TR> f, out TR? result)
    {
        result = default;
        if (Blocked) return false;
        long t0 = Stopwatch.GetTimestamp();
        try { result = f(); Consecutive = 0; return true; }
        catch (Exception ex) { Guard.Fail(this, ex); return false; }
        finally { Account(t0); }
    }

    /// <summary>
    /// Runs from finally, so calls that threw are counted and timed too.
    /// </summary>
    private void Account(long t0)
    {
        long dt = Stopwatch.GetTimestamp() - t0;
        Interlocked.Increment(ref Calls);
        Interlocked.Add(ref Ticks, dt);
        // The mod is charged only for calls on the main thread; off-thread cost still shows in 'Ticks'.
        if (MainThreadQueue.IsMain) Mod.AddCost(dt);
    }

    /// <summary>
    /// Failures is kept, so the full-trace log for the first failure (Failures == 1) does not
    /// repeat after a reset.
    /// </summary>
    public void Reset() { Disabled = false; Consecutive = 0; }
    public override string ToString() => Mod.Name + ": " + Name;
}

internal static class Guard
{
    internal static event Action<GuardSite, Exception>? Failed;
    internal static event Action<GuardSite>? Tripped;
    internal static event Action<GuardSite>? Retired;

    internal static void RaiseRetired(GuardSite site)
    {
        try { Retired?.Invoke(site); }
        catch { /* a listener never breaks the sweep */ }
    }

    internal static void Fail(GuardSite site, Exception raw)
    {
        // Unwrap returns null only for null input, so the fallback keeps the raw exception.
        Exception ex = Unwrap(raw) ?? raw;
        Interlocked.Increment(ref site.Failures);
        Interlocked.Increment(ref site.Consecutive);
        site.LastError = ex;

        // A NoTrip site logs each new shape with its trace; other sites log the trace only on
        // their first failure. Either kind then logs a summary line at every 50th failure (50,
        // 100, ...).
        if (site.NoTrip ? site.FirstOfItsKind(ex) : site.Failures == 1)
            site.Mod.Log.Error($"'{site.Name}' threw {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
        else if (site.Failures % 50 == 0)
            site.Mod.Log.Error($"'{site.Name}' has now failed {site.Failures} times; last: {ex.GetType().Name}: {ex.Message}");

        try { Failed?.Invoke(site, ex); } catch { /* the monitor never breaks the guard */ }

        // The !Disabled check makes a trip log and raise Tripped once, even if calls already
        // running fail after it.
        if (!site.NoTrip && site.Consecutive >= GuardSite.TripAfter && !site.Disabled)
        {
            site.Disabled = true;
            site.Mod.Log.Error($"'{site.Name}' disabled after {GuardSite.TripAfter} failures in a row. Other parts of the mod keep running.");
            try { Tripped?.Invoke(site); } catch { }
        }
    }

    // Runs 'a' through the mod's site of that name.
    internal static bool Run(ModContext mod, string what, Action a) => (mod ?? ModRegistry.Unknown).Site(what).Invoke(a);

    // Walks the wrappers around the real exception: TargetInvocationException, TypeInitializationException and a
    // single-inner aggregate. Anything with several inner exceptions is left as is.
    internal static Exception? Unwrap(this Exception? ex)
    {
        while (ex != null)
        {
            if (ex is TargetInvocationException { InnerException: not null } tie) { ex = tie.InnerException; continue; }
            if (ex is TypeInitializationException { InnerException: not null } tyi) { ex = tyi.InnerException; continue; }
            // An aggregate with two or more inner exceptions stops the walk here.
            if (ex is AggregateException { InnerExceptions.Count: 1 } ag) { ex = ag.InnerExceptions[0]; continue; }
            break;
        }
        return ex;
    }

    internal static string FirstLine(string? s)
    {
        // A null or empty stack trace gives "", so the shape key then ends in "|".
        if (string.IsNullOrEmpty(s)) return "";
        int i = s.IndexOf('\n');
        return (i < 0 ? s : s.Substring(0, i)).Trim();
    }

    // True for the real exception, and for a wrapper or rethrow that carries only its text.
    internal static bool IsNre(Exception? ex)
    {
        ex = Unwrap(ex);
        if (ex is NullReferenceException) return true;
        string? m = ex?.Message;
        // An ordinal text search catches wrappers or rethrows whose message embeds the type name.
        return m != null && m.IndexOf("NullReferenceException", StringComparison.Ordinal) >= 0;
    }
}
