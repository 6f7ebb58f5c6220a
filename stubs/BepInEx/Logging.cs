// Stand-in for BepInEx.Logging: log levels, sources, listeners and the static Logger that joins them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        LogLevel LogLevelFilter { get; }
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose() => Logger.Sources.Remove(this);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new SourceCollection();

        // BepInEx's own messages (config and chainloader) go through this source.
        internal static readonly ManualLogSource InternalLogSource = CreateLogSource("BepInEx");

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        // Every event of every source goes to each listener whose filter takes its level.
        private static void InternalLogEvent(object sender, LogEventArgs e)
        {
            ILogListener[] listeners;
            lock (Listeners) listeners = Listeners.ToArray();
            foreach (var listener in listeners)
                if ((e.Level & listener.LogLevelFilter) != LogLevel.None) listener.LogEvent(sender, e);
        }

        private sealed class SourceCollection : Collection<ILogSource>
        {
            protected override void InsertItem(int index, ILogSource item)
            {
                item.LogEvent += InternalLogEvent;
                base.InsertItem(index, item);
            }

            protected override void RemoveItem(int index)
            {
                this[index].LogEvent -= InternalLogEvent;
                base.RemoveItem(index);
            }
        }
    }

    /// <summary>Writes every log event it takes to a file under the BepInEx folder.</summary>
    public class DiskLogListener : ILogListener
    {
        /// <summary>
        /// The StreamWriter here throws if the file cannot be opened, for example when another
        /// process holds it. BepInEx instead retries with numbered file names and, if those fail
        /// too, logs an error and goes on without a log file.
        /// </summary>
        public DiskLogListener(string localPath, LogLevel displayedLogLevel = LogLevel.All, bool appendLog = false)
        {
            LogLevelFilter = displayedLogLevel;
            LogWriter = TextWriter.Synchronized(new StreamWriter(Path.Combine(Paths.BepInExRootPath ?? "", localPath), appendLog, Encoding.UTF8));
        }

        public LogLevel LogLevelFilter { get; }
        public TextWriter LogWriter { get; private set; }

        public void LogEvent(object sender, LogEventArgs eventArgs) => LogWriter?.WriteLine(eventArgs.ToString());

        public void Dispose()
        {
            LogWriter?.Dispose();
            LogWriter = null;
        }
    }
}
