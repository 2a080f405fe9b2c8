// Stand-in for BepInEx's logging: sources that print "[Level  :Source] message" to the console and keep every
// line in Logger.Lines for a run to read.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        public static readonly List<string> Lines = new List<string>();

        // A copy taken under the lock, for readers on other threads.
        public static string[] Snapshot()
        {
            lock (Lines) return Lines.ToArray();
        }

        internal static void Write(LogLevel level, string source, object data)
        {
            var line = $"[{level,-7}:{source}] {data}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
