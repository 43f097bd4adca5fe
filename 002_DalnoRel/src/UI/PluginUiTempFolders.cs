using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace DalnoRel.UI
{
    /// <summary>
    /// Startup sweep that removes DOMStorage temp folders orphaned by a crashed Rhino process.
    /// Folders are named <c>pluginui-{pid:D}-{guid:N}</c> so liveness is provable from the name
    /// alone; prefixed folders whose name carries no parseable pid are always swept.
    /// </summary>
    static class PluginUiTempFolders
    {
        internal const string Prefix = "pluginui-";

        internal static string FolderName(int processId, Guid id)
            => $"{Prefix}{processId.ToString(CultureInfo.InvariantCulture)}-{id:N}";

        internal static bool TryParseProcessId(string folderName, out int processId)
        {
            processId = 0;
            if (!folderName.StartsWith(Prefix, StringComparison.Ordinal))
                return false;

            var suffix = folderName.AsSpan(Prefix.Length);
            var separator = suffix.IndexOf('-');
            // A separator at position 0 means an empty pid, which is treated as unparseable.
            if (separator <= 0)
                return false;

            // Strict "N" form: all 32 hex digits, no braces or dash groups. NumberStyles.None
            // rejects signs and whitespace in the pid.
            return Guid.TryParseExact(suffix[(separator + 1)..], "N", out _)
                   && int.TryParse(suffix[..separator], NumberStyles.None,
                       CultureInfo.InvariantCulture, out processId);
        }

        /// <summary>
        /// Prefixed folders whose owner is no longer running, or whose name carries no parseable pid.
        /// </summary>
        internal static bool IsStale(string folderName, int currentProcessId,
            Func<int, bool> isProcessRunning)
        {
            if (!folderName.StartsWith(Prefix, StringComparison.Ordinal))
                return false;
            // A prefixed folder with an unparseable name cannot be matched to any process, so it
            // is swept.
            if (!TryParseProcessId(folderName, out var pid))
                return true;

            // The current process is excluded explicitly so the running session's own folder is
            // never deleted.
            return pid != currentProcessId && !isProcessRunning(pid);
        }

        /// <summary>Removes sweepable folders under <paramref name="root"/>; returns (removed, failed).</summary>
        internal static (int Removed, int Failed) Sweep(string root, int currentProcessId,
            Func<int, bool> isProcessRunning)
        {
            if (!Directory.Exists(root))
                return (0, 0);

            var removed = 0;
            var failed = 0;
            foreach (var dir in Directory.EnumerateDirectories(root, Prefix + "*"))
            {
                if (!IsStale(Path.GetFileName(dir), currentProcessId, isProcessRunning))
                    continue;
                try
                {
                    // The delete is recursive; a folder still locked by a live process fails here
                    // and is counted, not thrown.
                    Directory.Delete(dir, true);
                    removed++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    failed++;
                }
            }

            return (removed, failed);
        }

        internal static bool IsProcessRunning(int processId)
        {
            try
            {
                using var _ = Process.GetProcessById(processId);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
