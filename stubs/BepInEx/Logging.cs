/*
 * Stand-in for the mod loader's logging (namespace BepInEx.Logging), for building and testing the
 * plug-in: a named log source whose lines go to standard output and to every listener in
 * Logger.Listeners.
 */
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16, Debug = 32 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data; Level = level; Source = source;
        }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogSource { string SourceName { get; } }

    public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            // Each line also goes to standard output here; a BepInEx source only raises its
            // LogEvent, and output comes from listeners such as the console one.
            Console.WriteLine(e.ToString());
            foreach (ILogListener l in new List<ILogListener>(Logger.Listeners)) l.LogEvent(this, e);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
