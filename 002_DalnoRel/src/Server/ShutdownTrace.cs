using System.IO;

namespace DalnoRel.Server;

/// <summary>
/// Shutdown diagnostics: appends a timestamped stage trail (process and thread ids) to a log
/// file in the temp folder, so the real interleaving of shutdown stages can be identified.
/// </summary>
internal static class ShutdownTrace
{
    private static readonly object Sync = new();
    /// <summary>
    /// The temp-folder path is fixed once per process, so every stage from any thread lands in the
    /// same file.
    /// </summary>
    private static readonly string TracePath = Path.Combine(
        Path.GetTempPath(), "DalnoRel", "shutdown-trace.log");

    internal static string GetPath() => TracePath;

    internal static void Mark(string stage)
    {
        try
        {
            var dir = Path.GetDirectoryName(TracePath);
            // The folder is created on each call because the temp folder may be cleared while the
            // app runs.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var line = $"{DateTime.UtcNow:O} pid={Environment.ProcessId} tid={Environment.CurrentManagedThreadId} {stage}";
            // The lock keeps lines from concurrent threads in one process whole; any IO exception
            // is swallowed below.
            lock (Sync) { File.AppendAllText(TracePath, line + Environment.NewLine); }
        }
        catch
        {
            // Diagnostics only; logging failures never alter behavior.
        }
    }
}
