namespace DalnoRel.Server
{
    using System.Threading;

    /// <summary>
    /// Latches exactly one "first connect" across the plugin's lifetime.
    /// Every connect-loop iteration calls <see cref="TryMarkFirst"/>; only the
    /// first call returns true, so one startup-only action fires once.
    /// The flag is per plugin process, not persisted across Rhino restarts.
    /// </summary>
    internal sealed class FirstConnectFlag
    {
        private int _marked;

        /// <returns>True exactly once, on the first call.</returns>
        public bool TryMarkFirst() =>
            Interlocked.Exchange(ref _marked, 1) == 0;
    }
}
