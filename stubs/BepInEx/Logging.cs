// Replacement of the BepInEx mod loader's library: logging (log sources and the line sink).
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { None, Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>Writes the line "[Level:Source] message".</summary>
        public void Log(LogLevel level, object data) => Logger.Write($"[{level}:{SourceName}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        /// <summary>Where every log line goes; the console by default, redirected by the host or tests.</summary>
        public static Action<string> Sink = Console.WriteLine;

        /// <summary>Raised with every line written, after the sink.</summary>
        public static event Action<string> LogWritten;

        internal static readonly ManualLogSource Internal = new ManualLogSource("BepInEx");

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(string line)
        {
            Sink?.Invoke(line);
            LogWritten?.Invoke(line);
        }
    }
}
