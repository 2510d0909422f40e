// Stand-in for BepInEx (the plug-in loader): logging. Sources write events; every listener in
// Logger.Listeners gets each one. The console listener prints "[Level:Source] text" lines to
// standard output and the disk listener appends them to BepInEx/LogOutput.log.
using System;
using System.Collections.Generic;
using System.IO;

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
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; protected set; }
        public LogLevel Level { get; protected set; }
        public ILogSource Source { get; protected set; }

        /// <summary>
        /// BepInEx pads the level and the source name to fixed widths in this text; this stub does
        /// not.
        /// </summary>
        public override string ToString() => "[" + Level + ":" + Source.SourceName + "] " + Data;
    }

    /// <summary>A named source that plug-ins write through.</summary>
    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            // Every call reaches the listeners directly, so a source made with new, or one already
            // disposed, still logs here; in BepInEx only sources held in Logger.Sources reach the
            // listeners, and removing a source from that collection stops its output.
            Logger.Dispatch(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void Dispose() { Logger.Sources.Remove(this); }
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new List<ILogSource>();

        private static readonly object Gate = new object();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            lock (Gate) Sources.Add(source);
            return source;
        }

        internal static void Dispatch(object sender, LogEventArgs args)
        {
            ILogListener[] listeners;
            lock (Gate)
            {
                listeners = new ILogListener[Listeners.Count];
                Listeners.CopyTo(listeners, 0);
            }
            foreach (ILogListener l in listeners)
            {
                try { l.LogEvent(sender, args); }
                catch (Exception e) { System.Console.Error.WriteLine("Log listener " + l.GetType().Name + " failed: " + e.Message); }
            }
        }
    }

    /// <summary>Writes every line to standard output.</summary>
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => System.Console.Out.WriteLine(eventArgs.ToString());
        public void Dispose() { }
    }

    /// <summary>Writes every line to a log file (started afresh when the listener is made).</summary>
    public class DiskLogListener : ILogListener
    {
        private readonly object _gate = new object();
        private StreamWriter _writer;

        public DiskLogListener(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            _writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (_gate) _writer?.WriteLine(eventArgs.ToString());
        }

        public void Dispose()
        {
            lock (_gate) { _writer?.Dispose(); _writer = null; }
        }
    }
}
