using BepInEx.Logging;

namespace SodApi;

// One per mod: repeat throttling, exception unwrap, once-per-key.
public sealed class ModLog
{
    private readonly ManualLogSource _src;
    private readonly object _lock = new();
    internal ModLog(ManualLogSource src) => _src = src;

    public ManualLogSource Source => _src;

    public void Info(string message) => Write(LogLevel.Info, message);
    public void Message(string message) => Write(LogLevel.Message, message);
    public void Warning(string message) => Write(LogLevel.Warning, message);
    public void Error(string message) => Write(LogLevel.Error, message);
    public void Debug(string message) => Write(LogLevel.Debug, message);

    // Logs a message only the first time its key is seen. Safe to call from any thread; the key set is per instance.
    public void Once(string key, string message, LogLevel level = LogLevel.Warning)
    {
        if (message == null) return;
        // A null key is stored as "", so all null-keyed messages share one slot. A null message
        // returns first and uses up no key.
        lock (_lock) if (!_once.Add(key ?? "")) return;
        // Written outside the lock.
        _src.Log(level, message);
    }

    public void Exception(System.Exception ex, string context = null)
    {
        ex = Guard.Unwrap(ex)!;
        Write(LogLevel.Error, (context != null ? context + ": " : "") + ex);
    }

    // The same message within a second of its first logging is counted, not written; the count is shown next time.
    private void Write(LogLevel level, string message)
    {
        if (message == null) return;
        double now = Kit.Clock.Elapsed.TotalSeconds;
        int repeats = 0;
        lock (_lock)
        {
            if (_recent.TryGetValue(message, out var last))
            {
                // The window runs from the first write, not from the latest repeat. Written at
                // 0.0, repeated at 0.4 and 0.9: both are counted, and a repeat at 1.2 is written
                // as "(repeated x3)".
                if (now - last.at < 1.0) { _recent[message] = (last.at, last.repeats + 1); return; }
                // The count is shown only when the message comes back; if it never does, the count
                // is not shown.
                repeats = last.repeats;
            }
            _recent[message] = (now, 0);
            // Past 256 entries, those older than 5 seconds are dropped. If every entry is recent,
            // the table stays above 256.
            if (_recent.Count > 256) Trim(now);
        }
        // Written outside the lock.
        _src.Log(level, repeats > 0 ? $"{message} (repeated x{repeats + 1})" : message);
    }

    private void Trim(double now)
    {
        var drop = new System.Collections.Generic.List<string>();
        foreach (var kv in _recent) if (now - kv.Value.at > 5.0) drop.Add(kv.Key);
        foreach (var k in drop) _recent.Remove(k);
    }

    private readonly System.Collections.Generic.Dictionary<string, (double at, int repeats)> _recent = new();
    private readonly System.Collections.Generic.HashSet<string> _once = new();
}
