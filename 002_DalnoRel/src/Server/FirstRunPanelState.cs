namespace DalnoRel.Server
{
    using System;

    /// <summary>
    /// Once-per-installation first-run panel-open latch. Lives apart from the plugin class
    /// so its shown/flag/verify logic can be tested without a Rhino runtime — the same
    /// reason <see cref="FirstRunPanelPolicy"/> is pure-logic-only.
    /// </summary>
    /// <remarks>
    /// Exactly one successful open per flag. The known-shown marker is recorded by the
    /// caller, and verification polls within a window. While the flag is unset, a failed
    /// or unverified open releases the pending claim for a later valid signal; after the
    /// flag is committed, no later signal can open again. A fault writing the flag is
    /// surfaced at most once.
    /// </remarks>
    internal sealed class FirstRunPanelState
    {
        /// <summary>
        /// Verification window. On timeout the open counts as not shown but NO flag is
        /// set, so a later valid signal retries.
        /// </summary>
        public const long VerifyWindowMs = 3000;

        private readonly Func<bool> _isFlagSet;
        private readonly Action _setFlagAndFlush;
        private readonly Action _clearPendingTrigger;
        private readonly Action<Exception> _onFlagWriteFailed;
        private readonly Func<long> _nowMs;

        private bool _shown;
        private long _verifyStartMs;
        private bool _writeFailureReported;

        public FirstRunPanelState(
            Func<bool> isFlagSet,
            Action setFlagAndFlush,
            Action clearPendingTrigger,
            Action<Exception> onFlagWriteFailed,
            Func<long> nowMs)
        {
            _isFlagSet = isFlagSet;
            _setFlagAndFlush = setFlagAndFlush;
            _clearPendingTrigger = clearPendingTrigger;
            _onFlagWriteFailed = onFlagWriteFailed;
            _nowMs = nowMs;
        }

        /// <summary>True once the first-run flag is committed.</summary>
        public bool IsFlagSet => _isFlagSet();

        /// <summary>Sets the known-shown marker and the flag if not already set. Returns
        /// true only on the call that set it, so a caller can perform one-time
        /// side effects that must fire only for a genuine first-run verified show.</summary>
        public bool RecordShown()
        {
            // _shown is set even when the flag write fails, so Verify still reports Shown for this
            // open.
            _shown = true;
            return TrySetFlag();
        }

        /// <summary>Records a verified show by committing the flag without marking the
        /// current open as known-shown.</summary>
        public bool MarkShown() => TrySetFlag();

        /// <summary>Arms a fresh show attempt for the current verification window.</summary>
        public void BeginOpen() => _shown = false;

        /// <summary>Records when this delivery's verification polling started.</summary>
        public void BeginVerify() => _verifyStartMs = _nowMs();

        /// <summary>Checks whether the show has been recorded or the flag committed.
        /// Pending within the window, NotShown on timeout (releasing the pending claim
        /// lets a later signal retry).</summary>
        public FirstRunVerifyOutcome Verify()
        {
            // A flag committed by another path also counts as shown, so Verify does not time out
            // after MarkShown.
            if (_shown || _isFlagSet())
            {
                return FirstRunVerifyOutcome.Shown;
            }

            // BeginVerify must run first; otherwise _verifyStartMs is 0 and with a large clock the
            // window reads as expired at once. E.g. started at 10000, Pending until 12999,
            // NotShown from 13000.
            if (_nowMs() - _verifyStartMs < VerifyWindowMs)
            {
                return FirstRunVerifyOutcome.Pending;
            }

            // Only the timeout path releases the claim; the flag stays unset, so a later signal
            // retries.
            _clearPendingTrigger();
            return FirstRunVerifyOutcome.NotShown;
        }

        /// <summary>The show command faulted before any window to verify — release the
        /// pending claim so a later signal retries.</summary>
        public void OpenFailed() => _clearPendingTrigger();

        /// <summary>Commits permanent one-shot state: at most once, ever. A false return
        /// with <see cref="IsFlagSet"/> still false means the native write faulted (surfaced
        /// only the first time), so a later open may retry.</summary>
        private bool TrySetFlag()
        {
            // When the flag is already set, a false return here is not a write failure.
            if (_isFlagSet())
            {
                return false;
            }

            try
            {
                _setFlagAndFlush();
                return true;
            }
            catch (Exception ex)
            {
                // Reported once per instance; later failures return false silently, leaving the
                // flag unset so a later open retries.
                if (!_writeFailureReported)
                {
                    _writeFailureReported = true;
                    _onFlagWriteFailed(ex);
                }

                return false;
            }
        }
    }
}
