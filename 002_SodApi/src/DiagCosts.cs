using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace SodApi;

/// <summary>
/// Per-mod cost accounting. On every frame, each mod's last-frame cost is added to lifetime,
/// display-window and log-window sums, and the frame time, FPS and hitch count are updated.
/// DevMode adds a periodic log line; the overlay reads the totals and the top line.
/// </summary>
internal static class DiagCosts
{
    // One counter per mod, updated on the main thread (frame sums, log window, UI sampling).
    private static readonly Dictionary<ModContext, Acc> _acc = new();
    /// <summary>
    /// This lock guards _acc and every Acc in it. Tick, CostLine, Of and TopLine all take it.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// A snapshot of the registry that only Tick replaces, on the main thread.
    /// </summary>
    private static ModContext[] _mods = Array.Empty<ModContext>();
    // Any thread: set when a mod registers, picked up on the next main-thread Tick.
    private static volatile bool _modsDirty = true;

    internal static double FrameMs, Fps, WorstRecentMs, AvgRecentMs, SessionWorstMs;
    internal static long   Frames;
    internal static int    Hitches;

    private sealed class Acc
    {
        internal ModContext Mod;
        internal double SumMs;             // lifetime
        internal long   Frames;            // lifetime frames
        internal double WorstMs;           // peak frame
        internal DateTime WorstAt;
        internal GamePhase WorstPhase;
        internal double WindowSum;         // display window (about one second)
        internal int    WindowFrames;
        internal double RecentMs;          // shown average (last completed window)
        internal double LogWindowSum;      // DevMode log windows, independent of the display window
        internal int    LogWindowFrames;
        internal double LogWindowWorst;
    }

    /// <summary>Call once after all init stages; subscribes to mod registration.</summary>
    internal static void Start()
    {
        // The handler only raises the flag. It never reads the registry, so a registration on
        // another thread leaves _mods alone.
        ModRegistry.Registered += _ => _modsDirty = true;
    }

    /// <summary>
    /// Called once per frame: measures the frame since the last call and turns the per-frame
    /// mod costs into numbers, the hitch count and the overlay's FPS line.
    /// </summary>
    internal static void Tick()
    {
        long now = Stopwatch.GetTimestamp();
        // The first call has no earlier stamp, so it measures no frame and only starts the
        // windows.
        if (_lastStamp != 0)
        {
            double frameMs = (now - _lastStamp) * 1000.0 / Stopwatch.Frequency;
            FrameMs = frameMs;
            Frames++;
            // The session worst and the hitch count start only once the world is ready, so loading
            // stalls are not counted. A hitch is any frame over 100 ms.
            if (GameState.WorldReady)
            {
                if (frameMs > SessionWorstMs) SessionWorstMs = frameMs;
                if (frameMs > 100) Hitches++;
            }
            _windowFrames++;
            _windowSum    += frameMs;
            if (frameMs > _windowWorst) _windowWorst = frameMs;
        }
        _lastStamp = now;
        if (_windowStart == 0) _windowStart = now;
        if (_logWindowStart == 0) _logWindowStart = now;
        // The flag is cleared before the copy, so a registration that lands during the copy raises
        // it again and is picked up on the next Tick.
        if (_modsDirty) { _modsDirty = false; _mods = ModRegistry.All.ToArray(); }

        // The display window is one second, which is Stopwatch.Frequency ticks.
        bool displayTick = now - _windowStart >= Stopwatch.Frequency;
        // The phase is read before taking the lock so the lock is not held during that read.
        var phase = GameState.Phase; // read once before the lock
        lock (_lock)
        {
            foreach (var m in _mods)
            {
                // Accumulators are created when a mod is first seen and are never removed.
                if (!_acc.TryGetValue(m, out var a)) _acc[m] = a = new Acc { Mod = m };
                double f = m.LastFrameMs;
                a.SumMs += f; a.Frames++;
                a.WindowSum += f; a.WindowFrames++;
                a.LogWindowSum += f; a.LogWindowFrames++;
                if (f > a.LogWindowWorst) a.LogWindowWorst = f;
                if (f > a.WorstMs) { a.WorstMs = f; a.WorstAt = DateTime.Now; a.WorstPhase = phase; }
                if (displayTick)
                {
                    // This is the average over the window that just closed. For example, 0.6 ms
                    // summed over 60 frames gives 0.01 ms.
                    a.RecentMs  = a.WindowFrames > 0 ? a.WindowSum / a.WindowFrames : 0;
                    a.WindowSum = 0; a.WindowFrames = 0;
                }
            }
        }
        if (displayTick)
        {
            // FPS counts the frames measured in the window. For example, 72 frames in 1.2 s gives
            // 60.
            double secs   = (double)(now - _windowStart) / Stopwatch.Frequency;
            Fps           = secs > 0 ? _windowFrames / secs : 0;
            WorstRecentMs = _windowWorst;
            AvgRecentMs   = _windowFrames > 0 ? _windowSum / _windowFrames : 0;
            _windowStart = now; _windowFrames = 0; _windowWorst = 0; _windowSum = 0;
        }

        // DevMode cost log: one line every N seconds naming the most expensive mods
        int costSecs = DiagConfig.CostLogSeconds?.Value ?? 0;
        // The int is multiplied by the long frequency, so the product is a long. For example, 60 s
        // at 10 MHz is 600,000,000 ticks.
        if (costSecs > 0 && KitConfig.IsDev && now - _logWindowStart >= costSecs * Stopwatch.Frequency)
        {
            // The log window restarts only when a line is due. The first window starts at the
            // first Tick.
            _logWindowStart = now;
            string line = CostLine(costSecs);
            if (line != null) Kit.Log?.LogInfo(line);
        }
    }

    private static long _lastStamp, _windowStart, _logWindowStart;
    private static int  _windowFrames;
    private static double _windowWorst, _windowSum;

    private static string CostLine(int seconds)
    {
        // Mods with frames since the last line, worst average first.
        // Only mods that actually ran in the window are named (no "banner 0.000" filler).
        List<(string Name, double Avg, double Worst)> rows;
        lock (_lock)
        {
            // Up to six mods are listed, sorted by average over the window. A mod whose window sum
            // is zero is left out.
            rows = _acc.Values.Where(a => a.LogWindowFrames > 0 && a.LogWindowSum > 0)
                .Select(a => (a.Mod.Name, Avg: a.LogWindowSum / a.LogWindowFrames, a.LogWindowWorst))
                .OrderByDescending(r => r.Avg).Take(6).ToList();
            // Every mod's log window is reset inside the same lock, including mods not named, so
            // the next line covers only later frames.
            foreach (var a in _acc.Values) { a.LogWindowSum = 0; a.LogWindowFrames = 0; a.LogWindowWorst = 0; }
        }
        // When null is returned, the caller logs nothing.
        if (rows.Count == 0) return null;

        var sb = new System.Text.StringBuilder();
        // The invariant culture keeps '.' as the decimal point in logs on every system locale.
        sb.Append($"[Cost] last {seconds}s (frame avg {AvgRecentMs.ToString("0.0", CultureInfo.InvariantCulture)} ms): ");
        for (int i = 0; i < rows.Count; i++)
        {
            if (i > 0) sb.Append("; ");
            sb.Append(rows[i].Name).Append(' ')
              .Append(rows[i].Avg.ToString("0.000", CultureInfo.InvariantCulture)).Append(" ms/frame, worst ")
              .Append(rows[i].Worst.ToString("0.00", CultureInfo.InvariantCulture)).Append(" ms");
        }
        return sb.ToString();
    }

    /// <summary>Mod total for the overlay.</summary>
    internal static ModCost Of(ModContext m)
    {
        // A null mod gives zero figures and an empty site list instead of throwing.
        if (m == null) return new() { Mod = null, Sites = Array.Empty<SiteCost>() };
        // A mod that Tick has not reached yet has no Acc, so its frame figures fall back to zero
        // and its phase to Boot.
        Acc a; lock (_lock) _acc.TryGetValue(m, out a);
        // Ticks become ms as ticks * 1000 / Frequency. For example, 20,000,000 ticks at 10 MHz is
        // 2000 ms.
        long calls = 0, sysTicks = 0; int fails = 0;
        var sites = new List<SiteCost>();
        foreach (var s in m.Sites)
        {
            calls   += s.Calls; sysTicks += s.Ticks; fails += s.Failures;
            sites.Add(new() { Name = s.Name, Calls = s.Calls,
                              TotalMs = s.Ticks * 1000.0 / Stopwatch.Frequency,
                              Failures = s.Failures, Disabled = s.Disabled });
        }
        // Sites are listed with the largest total time first.
        sites.Sort((x, y) => y.TotalMs.CompareTo(x.TotalMs));
        return new()
        {
            Mod              = m,
            LastFrameMs      = m.LastFrameMs,
            AverageMs        = a != null && a.Frames > 0 ? a.SumMs / a.Frames : 0,
            RecentMs         = a != null ? a.RecentMs : 0,
            WorstFrameMs     = a != null ? a.WorstMs : 0,
            WorstAt          = a != null ? a.WorstAt : default,
            WorstPhase       = a != null ? a.WorstPhase : GamePhase.Boot,
            TotalMs          = m.CostTicks * 1000.0 / Stopwatch.Frequency,
            AllThreadsMs     = sysTicks * 1000.0 / Stopwatch.Frequency,
            Calls            = calls,
            Failures         = fails,
            Sites            = sites,
        };
    }

    /// <summary>All mods, most expensive first (overlay's mod panel).</summary>
    internal static List<ModCost> All()
    {
        var list = ModRegistry.All.Select(Of).ToList();
        // The order uses the lifetime TotalMs, not the recent window.
        list.Sort((x, y) => y.TotalMs.CompareTo(x.TotalMs));
        return list;
    }

    /// <summary>Compact one-liner for the overlay: top mods by recent frame cost.</summary>
    internal static string TopLine(int n)
    {
        List<(string Name, double Ms)> top;
        lock (_lock)
        {
            // Mods under half a microsecond would print as "0.00", so they are left out.
            top = _acc.Values.Where(a => a.RecentMs > 0.0005)
                .OrderByDescending(a => a.RecentMs).Take(n)
                .Select(a => (a.Mod.Name, a.RecentMs)).ToList();
        }
        // "idle" also comes back when n is zero or less, because Take then yields nothing.
        if (top.Count == 0) return "mods: idle";
        return "mods: " + string.Join(", ", top.Select(r => r.Name + " " + r.Ms.ToString("0.00", CultureInfo.InvariantCulture) + "ms"));
    }
}
