using System;
using Rhino;

namespace DalnoRel.Server
{
    /// <summary>
    /// The single lock every plugin Settings touch takes. Settings are plain Collections.Generic
    /// containers with no internal locking, and Rhino can run the plugin's UI pane on additional
    /// threads — so concurrent reads are unsafe, not just concurrent writes: a reader can observe
    /// a half-rebalanced tree and throw or return a stale value from a live dictionary view.
    /// Reads and writes alike go through this gate; the client's loopback HTTP threads and the UI
    /// pane both qualify.
    /// </summary>
    internal static class PluginSettingsGate
    {
        internal static readonly object Lock = new();

        internal static T Read<T>(Func<PersistentSettings, T> read, T fallback)
        {
            var plugin = DalnoRelPlugin.Instance;
            if (plugin is null)
                return fallback;

            // The lock is taken around the whole read, so the delegate must finish with Settings
            // inside it and not return a live view.
            lock (Lock)
                return read(plugin.Settings);
        }

        internal static void Write(Action<PersistentSettings> write)
        {
            var plugin = DalnoRelPlugin.Instance;
            // With no plugin instance the write is dropped silently and nothing is saved.
            if (plugin is null)
                return;

            lock (Lock)
            {
                write(plugin.Settings);
                // Saving inside the lock means no other write can slip in between the change and
                // its flush to disk.
                plugin.SaveSettings();
            }
        }
    }
}
