// Stand-in for the loader's logging (BepInEx.Logging): log sources write each event through the static
// listener collection Logger.Listeners, which holds a console listener by default.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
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
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void Dispose() => Logger.Sources.Remove(this);
    }

    public class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// This writes every event, whatever its level, to the process's standard output. BepInEx's
        /// console listener writes to its own console and skips levels outside its configured
        /// filter.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
        public void Dispose() { }
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
        public static ICollection<ILogSource> Sources { get; } = new List<ILogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            source.LogEvent += InternalLogEvent;
            Sources.Add(source);
            return source;
        }

        static void InternalLogEvent(object sender, LogEventArgs e)
        {
            foreach (ILogListener l in new List<ILogListener>(Listeners)) l.LogEvent(sender, e);
        }
    }
}
