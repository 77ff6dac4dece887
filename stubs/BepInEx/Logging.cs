// Replacement of the BepInEx mod loader's library: logging (log sources and the line sink).
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info }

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
        /// <summary>Raised with every line written to the console.</summary>
        public static event Action<string> LogWritten;

        internal static readonly ManualLogSource Internal = new ManualLogSource("BepInEx");

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(string line)
        {
            Console.WriteLine(line);
            LogWritten?.Invoke(line);
        }
    }
}
