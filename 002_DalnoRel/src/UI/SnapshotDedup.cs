namespace DalnoRel.UI
{
    /// <summary>
    /// Coordinates per-turn snapshot capture vs the end-of-run final snapshot (one record per
    /// logical snapshot, turn index a dedup key), plus defensive holding of snapshot requests that
    /// arrive while the frontend is flushing accumulated snapshots.
    /// </summary>
    public sealed class SnapshotDedup
    {
        const int NoneRequested = -1;

        int _lastRequestedSnapshotTurnIndex = NoneRequested;
        bool _flushing;
        SnapshotRequest? _held;

        /// <summary>Records that a per-turn snapshot request fired for this turn.</summary>
        public void RecordRequested(int turnIndex)
        {
            _lastRequestedSnapshotTurnIndex = turnIndex;
        }

        /// <summary>Clears dedup state at the start of a model run.</summary>
        public void ResetForNewRun()
        {
            _lastRequestedSnapshotTurnIndex = NoneRequested;
        }

        /// <summary>
        /// True when completion should emit a final turn-state request: at least one turn ran and
        /// no per-turn snapshot was already requested for the last turn. Always consumes the
        /// per-run dedup state so the next user message starts fresh.
        /// </summary>
        public bool ShouldCaptureAtRunComplete(int runTurns)
        {
            var lastRequested = _lastRequestedSnapshotTurnIndex;
            // The state is reset before the early return, so even a zero-turn run clears it.
            ResetForNewRun();
            if (runTurns <= 0)
                return false;
            // Turns are zero-based: with 3 turns the last index is 2, and a per-turn request for
            // turn 2 suppresses the final capture.
            return lastRequested != runTurns - 1;
        }

        /// <summary>Marks the frontend as flushing snapshots.</summary>
        public void BeginFlush()
        {
            _flushing = true;
            // A request held from an earlier flush is dropped when a new flush starts.
            _held = null;
        }

        /// <summary>
        /// Holds a snapshot request instead of capturing while flushing is active; returns true
        /// when the request was held (the caller must not capture it).
        /// </summary>
        public bool HoldDuringFlush(int turnIndex, SnapshotTrigger trigger)
        {
            if (!_flushing)
                return false;

            // Only the latest request is kept; earlier ones held during the same flush are
            // replaced.
            _held = new SnapshotRequest(turnIndex, trigger);
            return true;
        }

        /// <summary>
        /// Ends the flush window and returns any held request for the caller to resume normally,
        /// or null when nothing was held.
        /// </summary>
        public SnapshotRequest? EndFlush()
        {
            _flushing = false;
            var deferred = _held;
            _held = null;
            return deferred;
        }
    }
}
