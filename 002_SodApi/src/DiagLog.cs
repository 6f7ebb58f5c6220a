/*
 * Collects log lines from two producers, a BepInEx listener (DiagListener into OnBepInEx) and
 * Unity's logMessageReceived callback (OnUnityLog), and funnels both through Append. Append strips
 * rich-text tags, truncates, folds consecutive duplicates and stores formatted lines in a
 * fixed-size ring and the session file under one lock. Start must run first: it sizes the ring,
 * opens the session and lock files, then registers the listener and the hook. Stop runs on process
 * exit or application quit, writes a closing line and deletes the lock file so the next Start does
 * not report a crash. A timer flushes the file every two seconds, error lines sooner, and Recent
 * reads the ring back oldest first.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SodApi;

// The expanded logging path: BepInEx log lines and Unity's own log
// callback feed one ring buffer, one session file and - opt-in - the
// Sod.Diagnostics.UnityLogEvent stream. Every producer is wrapped so a
// logging fault can never take the game down or re-enter itself.
internal static class DiagLog
{
    // Raised through Unity's log callback once the hook is installed; when it
    // comes back, the hook is known to be live.
    internal const string SelfTest = "SOD API unity-log self-test";

    /// <summary>
    /// The cap is checked against the approximate count kept in WriteFile, not the real file
    /// length.
    /// </summary>
    private const long FileCap = 64L * 1024 * 1024;
    private const int MaxLineChars = 16000;

    private static readonly object _lock = new object();
    /// <summary>
    /// Circular buffer: _next is the slot the next line goes into, _count the filled slots (up to
    /// the ring length), _total every line ever stored. Start replaces the initial size.
    /// </summary>
    private static string[] _ring = new string[20000];
    private static int _next;
    private static int _count;
    private static long _total;

    /// <summary>
    /// Duplicate-folding state: the last stored line's parts, and how many identical lines have
    /// been absorbed since it.
    /// </summary>
    private static string? _lastData;
    private static string? _lastSource;
    private static LogLevel _lastLevel;
    private static int _repeat;

    private static StreamWriter? _file;
    private static long _fileBytes;
    private static bool _fileCapped;
    private static System.Threading.Timer? _flushTimer;
    /// <summary>
    /// _dirty marks lines written since the last flush; _lastErrorFlush holds the Stopwatch
    /// timestamp of the last error-driven flush.
    /// </summary>
    private static bool _dirty;
    private static long _lastErrorFlush;

    private static DiagListener? _listener;
    private static Application.LogCallback? _unityCb;
    private static Il2CppSystem.Action? _quitCb;
    private static bool _bepUnitySource;

    /// <summary>
    /// Per-thread re-entry guards: a log raised while the same thread is already handling one is
    /// dropped instead of recursing.
    /// </summary>
    [ThreadStatic] private static bool _inUnity;
    [ThreadStatic] private static bool _inListener;

    internal static volatile bool UnityHookInstalled;

    // True once the first line has come back through the hook.
    internal static volatile bool UnityHookLive;

    /// <summary>
    /// Twelve hex characters taken from a new GUID; the first four also go into the session file
    /// name.
    /// </summary>
    internal static string SessionId = "";
    internal static string? SessionPath;
    internal static string? PreviousSessionPath;
    internal static bool PreviousCrashed;
    internal static string? LogsDir;
    private static string? _lockPath;
    private static bool _stopped;

    // No rich-text formatting tags survive into what is logged.
    private static readonly Regex RichTags = new Regex(
        "</?(color|b|i|u|s|size|material|quad|sprite|mark|alpha|font|voffset|noparse|nobr|sup|sub|link|style|align|cspace|indent|line-height|margin|pos|rotate|width)(=[^>]*)?>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read without taking the lock.
    /// </summary>
    internal static long TotalLines => Interlocked.Read(ref _total);

    internal static void Start()
    {
        // Clamped to 1000..200000, e.g. a configured 500 becomes 1000 and an unset value gives
        // 20000.
        int size = Math.Max(1000, Math.Min(200000, DiagConfig.BufferLines?.Value ?? 20000));
        lock (_lock) _ring = new string[size];
        SessionId = Guid.NewGuid().ToString("N").Substring(0, 12);
        // Each step has its own try so one failure does not stop the rest; the file opens before
        // capture starts so early lines reach it.
        try { OpenSessionFile(); }
        catch (Exception e) { Kit.Log?.LogWarning($"[Diagnostics] session log file unavailable: {e.Message}"); }

        try
        {
            // Dev builds take every level; other builds leave out Debug.
            _listener = new DiagListener(KitConfig.IsDev
                ? LogLevel.All
                : LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info);
            // When BepInEx already forwards Unity output as a "Unity" source, OnUnityLog skips
            // non-error Unity lines to avoid duplicates. This is checked once, here.
            _bepUnitySource = BepInEx.Logging.Logger.Sources.Any(s => s != null && s.SourceName == "Unity");
            BepInEx.Logging.Logger.Listeners.Add(_listener);
        }
        catch (Exception e) { Kit.Log?.LogWarning($"[Diagnostics] BepInEx log capture failed: {e.Message}"); }

        try { HookUnity(); }
        catch (Exception e) { Kit.Log?.LogWarning($"[Diagnostics] Unity log hook failed (no stack traces for game errors): {Guard.Unwrap(e).Message}"); }

        // Both exit paths may call Stop; its _stopped flag makes the second call return at once.
        try { AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop(); } catch { }

        // The managed Action must be converted to an Il2CppSystem.Action before it can be added to
        // the quitting event.
        try { _quitCb = (Il2CppSystem.Action)new Action(Stop); Application.quitting += _quitCb; } catch { }
    }

    // A lock file names the session in flight; one left behind means the
    // previous session never reached Stop.
    private static void OpenSessionFile()
    {
        // Falls back to a SodApi folder under the BepInEx root when Kit.DataDir is null.
        LogsDir = Path.Combine(Kit.DataDir ?? Path.Combine(Paths.BepInExRootPath, "SodApi"), "logs");
        Directory.CreateDirectory(LogsDir);
        _lockPath = Path.Combine(LogsDir, "session.lock");

        // Names embed yyyyMMdd_HHmmss, so ordinal descending order puts the newest first.
        var prior = new DirectoryInfo(LogsDir).GetFiles("session_*.log")
                                              .OrderByDescending(f => f.Name, StringComparer.Ordinal).ToList();
        if (File.Exists(_lockPath))
        {
            PreviousCrashed = true;
            try
            {
                // The lock file holds only the session file name, resolved against LogsDir.
                string named = Path.Combine(LogsDir, File.ReadAllText(_lockPath).Trim());
                if (File.Exists(named)) PreviousSessionPath = named;
            }
            catch { }
        }
        // Without a usable lock file, the newest existing session becomes the previous one.
        if (PreviousSessionPath is null && prior.Count > 0) PreviousSessionPath = prior[0].FullName;

        // Keeps cap-1 old files plus the new one. With cap 5, the four newest survive and the rest
        // are deleted, except PreviousSessionPath, which is spared even if older.
        var cap = Math.Max(1, DiagConfig.KeepSessionLogs?.Value ?? 5);
        foreach (var f in prior.Skip(Math.Max(0, cap - 1)))
        {
            if (string.Equals(f.FullName, PreviousSessionPath, StringComparison.OrdinalIgnoreCase)) continue;
            try { f.Delete(); } catch { }
        }

        string fileName = $"session_{DateTime.Now:yyyyMMdd_HHmmss}_{SessionId.Substring(0, 4)}.log";
        SessionPath = Path.Combine(LogsDir, fileName);
        // The share flags let other processes read, write or delete the file while it is open.
        // Flushing is left to the timer, error lines and Stop.
        _file = new StreamWriter(new FileStream(SessionPath, FileMode.Create, FileAccess.Write,
                                                FileShare.Read | FileShare.Write | FileShare.Delete), new UTF8Encoding(false));
        _file.AutoFlush = false;
        // Written only after the session file exists.
        File.WriteAllText(_lockPath, fileName);   // progress marker: this one is open
        WriteFile($"# SOD API {Kit.BuildId} session {SessionId} started {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}");
        // Calls Flush on a thread-pool thread every 2000 ms, starting after 2000 ms.
        _flushTimer = new System.Threading.Timer(_ => Flush(), null, 2000, 2000);
    }

    private static void HookUnity()
    {
        _unityCb = (Application.LogCallback)new Action<string, string, LogType>(OnUnityLog);
        Application.logMessageReceived += _unityCb;
        UnityHookInstalled = true;
        // Self-test: this line comes back through the callback once the hook is live.
        Application.CallLogCallback(SelfTest, "", LogType.Assert, true);
    }

    /// <summary>
    /// Once _stopped is set, later Appends still fill the ring, but WriteFile does nothing because
    /// _file is null.
    /// </summary>
    internal static void Stop()
    {
        lock (_lock)
        {
            if (_stopped) return;
            _stopped = true;
            try { _flushTimer?.Dispose(); } catch { }
            try
            {
                FlushRepeatLocked();
                WriteFile("# session " + SessionId + " ended cleanly " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
                _file?.Flush();
                _file?.Dispose();
            }
            catch { }
            _file = null;
        }
        try { if (_lockPath is not null) File.Delete(_lockPath); } catch { }
    }

    internal static void Flush()
    {
        lock (_lock)
        {
            // Nothing is flushed when no line was written since the last flush; the lock is needed
            // because the timer calls this from another thread.
            if (!_dirty || _file is null) return;
            _dirty = false;
            try { _file.Flush(); }
            catch { /* flush thread must not throw out of its callback */ }
        }
    }

    /// <summary>
    /// Goes through Append, so two identical markers in a row fold into a repeat count.
    /// </summary>
    internal static void Marker(string text) => Append(LogLevel.Info, "SodApi.Diag", "--- " + text + " ---");

    // BepInEx listener entry point.
    internal static void OnBepInEx(LogEventArgs e)
    {
        if (_inListener || e is null) return;
        _inListener = true;
        try
        {
            string source = e.Source?.SourceName ?? "?";
            string data;
            // ToString on arbitrary log data can throw.
            try { data = e.Data?.ToString() ?? ""; }
            catch { data = "<unprintable log data>"; }
            LogLevel level = e.Level;
            bool error = (level & (LogLevel.Fatal | LogLevel.Error)) != 0;
            // Once the Unity stream is live it already carries every game error; skip
            // BepInEx's "Unity" copy of those (non-errors still pass through).
            if (error && UnityHookLive && source == "Unity") return;
            Append(level, source, data);
            if (error) DiagErrors.FromLog(source, data);
        }
        catch { /* never let a log hook throw into the logging pipeline */ }
        finally { _inListener = false; }
    }

    // Unity's log callback.
    private static void OnUnityLog(string condition, string stackTrace, LogType type)
    {
        if (_inUnity) return;
        _inUnity = true;
        try
        {
            // The first callback of any kind sets UnityHookLive, self-test or not; from then on
            // OnBepInEx drops BepInEx's Unity-sourced error copies.
            if (!UnityHookLive)
            {
                UnityHookLive = true;
                // Our own startup self-test came back through the hook: mark it once,
                // and do not log it as if the game had reported it.
                if (type == LogType.Assert && condition == SelfTest) return;
            }
            if (type == LogType.Error || type == LogType.Exception)
            {
                // The line carries its own newline-prefixed stack - one record,
                // one ring slot, one session-file line.
                Append(LogLevel.Error, "Unity", ComposeUnity(condition, stackTrace));
                DiagErrors.FromUnity(condition, stackTrace, type);
            }
            else if (!_bepUnitySource)
            {
                // Warning maps to Warning, Assert to Debug, anything else to Message.
                Append(type == LogType.Warning ? LogLevel.Warning : type == LogType.Assert ? LogLevel.Debug : LogLevel.Message,
                       "Unity", condition ?? "");
            }

            // Built only when someone subscribes; off the main thread the raise is queued onto the
            // main thread with the captured args.
            if (Sod.Diagnostics.UnityLogEvent.HasSubscribers)
            {
                var args = new UnityLogArgs { Condition = condition ?? "", StackTrace = stackTrace ?? "", Type = type }
                    .Stamp(Origin.Local, PlayerRef.Local, true);
                if (MainThreadQueue.IsMain) Sod.Diagnostics.UnityLogEvent.Raise(args);
                else MainThreadQueue.Post(Kit.Self, () => Sod.Diagnostics.UnityLogEvent.Raise(args));
            }
        }
        catch { /* callback from a thread we do not control - hard floor */ }
        finally { _inUnity = false; }
    }

    /// <summary>
    /// Each non-blank stack line is trimmed and put on its own line indented four spaces; after 16
    /// such lines "    ..." is added and the rest dropped. The 2000-character figure only sizes the
    /// builder's initial capacity.
    /// </summary>
    private static string ComposeUnity(string condition, string? stack)
    {
        if (string.IsNullOrEmpty(stack)) return condition ?? "";
        var sb = new StringBuilder(condition ?? "", (condition?.Length ?? 0) + Math.Min(stack.Length, 2000) + 16);
        int n = 0;
        foreach (var raw in stack.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Trim().Length == 0) continue;
            sb.Append("\n    ").Append(line.Trim());
            if (++n >= 16) { sb.Append("\n    ..."); break; }
        }
        return sb.ToString();
    }

    internal static void Append(LogLevel level, string source, string data)
    {
        data ??= "";
        // The regex runs only when a '<' is present; if it throws, the text is kept unchanged.
        if (data.IndexOf('<') >= 0)
        {
            try { data = RichTags.Replace(data, ""); } catch { }
        }
        // A 16500-character line keeps its first 16000 characters followed by " ...(500 more
        // chars)".
        if (data.Length > MaxLineChars)
            data = data.Substring(0, MaxLineChars) + $" ...({data.Length - MaxLineChars} more chars)";

        lock (_lock)
        {
            // Only the previous line is compared, by level, source and cleaned text; timestamp and
            // frame are not part of it. A different line first emits the pending repeat summary.
            if (level == _lastLevel && string.Equals(source, _lastSource, StringComparison.Ordinal)
                && string.Equals(data, _lastData, StringComparison.Ordinal))
            {
                _repeat++;
                return;
            }
            FlushRepeatLocked();
            _lastLevel = level;
            _lastSource = source;
            _lastData = data;
            _repeat = 0;
            StoreLocked(Format(level, source, data), level);
        }
    }

    private static void FlushRepeatLocked()
    {
        // Stored at Info, so it never triggers an error flush; the frame shown is the current one,
        // not that of the repeats.
        if (_repeat > 0)
            StoreLocked($"{Now()} f{KitRunner.Frame,-7} (previous line repeated {_repeat} more time{(_repeat == 1 ? "" : "s")})", LogLevel.Info);
        _repeat = 0;
    }

    /// <summary>
    /// Caller must hold _lock.
    /// </summary>
    private static void StoreLocked(string line, LogLevel level)
    {
        _ring[_next] = line;
        // With a 1000-slot ring and _next at 999, the line goes to slot 999 and _next wraps to 0,
        // where the oldest line is overwritten next.
        _next = (_next + 1) % _ring.Length;
        if (_count < _ring.Length) _count++;
        _total++;
        WriteFile(line);

        if (_file is null || (level & (LogLevel.Fatal | LogLevel.Error)) == 0) return;
        // Fatal lines flush at once; error lines at most every 50 ms.
        long now = Stopwatch.GetTimestamp();
        // Stopwatch.Frequency / 20 ticks is 50 ms; Fatal skips this throttle.
        if ((level & LogLevel.Fatal) == 0 && now - _lastErrorFlush < Stopwatch.Frequency / 20) return;
        _lastErrorFlush = now;
        try { _file.Flush(); _dirty = false; } catch { }
    }

    private static void WriteFile(string line)
    {
        if (_file is null || _fileCapped) return;
        try
        {
            _file.WriteLine(line);
            // Counts characters plus two for the line end, not encoded bytes, so multi-byte text
            // is undercounted.
            _fileBytes += line.Length + 2;
            _dirty = true;
            // One notice is written and flushed; after that only the ring receives lines.
            if (_fileBytes > FileCap)
            {
                _fileCapped = true;
                _file.WriteLine("# session log reached its size cap; further lines are only kept in memory");
                _file.Flush();
            }
        }
        catch { }
    }

    private static string Now() => DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);

    /// <summary>
    /// Frame left-aligned in 7 columns, level left-aligned in 7, source right-aligned in 10.
    /// </summary>
    private static string Format(LogLevel level, string source, string data)
        => $"{Now()} f{KitRunner.Frame,-7} [{LevelName(level),-7}:{source,10}] {data}";

    /// <summary>
    /// Checked from most severe down, so a combined flag value is named by its highest bit; no
    /// known bit gives "Debug".
    /// </summary>
    private static string LevelName(LogLevel l)
        => (l & LogLevel.Fatal) != 0 ? "Fatal" : (l & LogLevel.Error) != 0 ? "Error" : (l & LogLevel.Warning) != 0 ? "Warning"
         : (l & LogLevel.Message) != 0 ? "Message" : (l & LogLevel.Info) != 0 ? "Info" : "Debug";

    internal static string Recent(int lines)
    {
        lock (_lock)
        {
            int n = Math.Max(0, Math.Min(lines, _count));
            var sb = new StringBuilder(n * 96);
            // With a 1000-slot ring, _next at 5 and n 10, start is 995 and slots 995..999 then
            // 0..4 are read, oldest first.
            int start = (_next - n + _ring.Length) % _ring.Length;
            for (int i = 0; i < n; i++) sb.Append(_ring[(start + i) % _ring.Length]).Append('\n');
            // Repeats not yet stored as a summary line show up as a trailing note.
            if (_repeat > 0) sb.Append($"(last line repeating: {_repeat} more)\n");
            return sb.ToString();
        }
    }

    internal static int Count
    {
        get { lock (_lock) return _count; }
    }
}

/// <summary>
/// Passes every event to DiagLog.OnBepInEx with the level filter fixed at construction; exceptions
/// are swallowed and Dispose does nothing.
/// </summary>
internal sealed class DiagListener(LogLevel filter) : ILogListener
{
    public LogLevel LogLevelFilter { get; } = filter;
    public void LogEvent(object sender, LogEventArgs eventArgs) { try { DiagLog.OnBepInEx(eventArgs); } catch { } }
    public void Dispose() { }
}
