/*
 * Appends timestamped startup messages to a log file in the temp folder, serialising writers with
 * a lock and swallowing any exception so a failed write never reaches the caller.
 */
using System;
using System.IO;

namespace MouseSuite.Agent;

internal static class StartupTrace
{
    private static readonly object Sync = new();

    public static void Write(string message)
    {
        try
        {
            string tracePath = Path.Combine(Path.GetTempPath(), "MouseSuite.Agent.startup.trace.log");
            // Local time with its UTC offset, to milliseconds.
            string line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}{Environment.NewLine}";
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(tracePath)!);
                File.AppendAllText(tracePath, line);
            }
        }
        catch
        {
        }
    }
}
