using System;
using System.IO;

namespace DalnoRel.Server;

/// <summary>
/// Drops one-line ISO timestamps in %TEMP%\DalnoRel\shutdown-trace.log
/// at key points in the plugin-unload path. Intended to TTD-record an
/// unload scenario and see exactly where the plugin's managed code is
/// and what thread it was running on.
/// </summary>
internal static class ShutdownTrace
{
    /// <summary>
    /// One lock per process serialises appends from concurrent threads so trace lines never
    /// interleave within a file write.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly string TracePath = Path.Combine(
        Path.GetTempPath(), "DalnoRel", "shutdown-trace.log");

    internal static void Mark(string stage)
    {
        try
        {
            var dir = Path.GetDirectoryName(TracePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // UTC round-trip format plus process and thread ids let lines from overlapping host
            // sessions be told apart.
            var line = $"{DateTime.UtcNow:O} pid={Environment.ProcessId} tid={Environment.CurrentManagedThreadId} {stage}";
            // Directory creation sits outside the lock because it is idempotent; only the append
            // needs ordering.
            lock (Sync)
            {
                File.AppendAllText(TracePath, line + Environment.NewLine);
            }
        }
        catch
        {
            // never let tracing itself destabilize the host
        }
    }

    internal static string GetPath() => TracePath;
}
