using System;

namespace DalnoRel.Server
{
    /// <summary>
    /// The reconnect schedule as pure data: the capped exponential backoff, ± jitter, the backoff
    /// reset rule, and the auto-reconnect decision. Keeping this UI-free and client-free lets the
    /// jitter/backoff contract be asserted directly (with an injected, seeded RNG).
    /// </summary>
    public static class ReconnectPolicy
    {
        /// <summary>First retry delay; the capped delay doubles from here each attempt.</summary>
        public static readonly TimeSpan BaseDelay = TimeSpan.FromSeconds(1);

        /// <summary>Ceiling the doubling backoff can never exceed.</summary>
        public static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(30);

        /// <summary>
        /// A connection is only treated as stable — restarting backoff at 1s on its next drop —
        /// after it has reached the active state and stayed up for this long. Connecting back up but
        /// immediately being dropped again (flaky network) never clears this, so attempts keep
        /// climbing toward the 30s cap instead of hammering at 1s.
        /// </summary>
        public static readonly TimeSpan StableSessionFloor = TimeSpan.FromSeconds(20);

        /// <summary>±fraction of a delay randomized away, to de-herd many clients after an outage.</summary>
        public const double JitterFraction = 0.2;

        /// <summary>
        /// Whether a drop restarts backoff: only a session that reached the active state and stayed
        /// up for at least <see cref="StableSessionFloor"/>.
        /// </summary>
        public static bool ShouldResetBackoff(bool reachedActive, TimeSpan sessionUptime) =>
            reachedActive && sessionUptime >= StableSessionFloor;

        /// <summary>
        /// Whether a finished connection attempt should schedule a reconnect: every kind except
        /// the ones listed here.
        /// </summary>
        public static bool ShouldAutoReconnect(ConnectionStateKind kind) =>
            kind is not (ConnectionStateKind.Rejected
                 or ConnectionStateKind.BusyElsewhere
                 or ConnectionStateKind.Displaced
                 or ConnectionStateKind.PendingActivation);

        /// <summary>
        /// Delay before the next reconnect attempt. <paramref name="attempt"/> counts attempts
        /// since the last stable connection (0 = first retry); the delay is doubled from
        /// <see cref="BaseDelay"/> and capped at <see cref="MaxDelay"/>.
        /// </summary>
        public static TimeSpan NextDelay(int attempt)
        {
            // Negative attempts are clamped so the first delay is never below BaseDelay.
            if (attempt < 0) attempt = 0;

            // Past ~30 doublings the value is far beyond the cap; skip the pow and go straight
            // to the cap (also keeps the exponent from overflowing when the caller's counter
            // only resets on a healthy connection, which a flaky link may never produce).
            if (attempt >= 30) return MaxDelay;

            // Attempt 0 gives 1s, attempt 4 gives 16s, attempt 5 would give 32s and is capped to
            // 30s.
            var seconds = BaseDelay.TotalSeconds * Math.Pow(2, attempt);
            return TimeSpan.FromSeconds(Math.Min(seconds, MaxDelay.TotalSeconds));
        }

        /// <summary>
        /// Applies ±<see cref="JitterFraction"/> of jitter so concurrent survivors spread their
        /// retries out instead of stampeding in lockstep. The <paramref name="rng"/> is injected —
        /// tests pass a seeded one.
        /// </summary>
        public static TimeSpan ApplyJitter(TimeSpan baseDelay, Random rng)
        {
            // NextDouble is in [0,1), so the factor is in [-0.2, 0.2); a 10s delay becomes
            // anywhere from 8s to just under 12s.
            var factor = ((rng.NextDouble() * 2.0) - 1.0) * JitterFraction;
            // The result is never negative because the factor never reaches -1; a zero base always
            // stays zero.
            return TimeSpan.FromSeconds(baseDelay.TotalSeconds * (1.0 + factor));
        }

        /// <summary>
        /// The text the manual-reconnect button shows while a reconnect is scheduled, from the
        /// same whole-second remaining time that drives the countdown; <c>0</c> means "retrying
        /// now". Pure data so the wording is asserted without ticking an Eto button.
        /// </summary>
        public static string CountdownMessage(int secondsRemaining) =>
            secondsRemaining <= 0
                ? "Reconnecting…"
                : $"Reconnecting… retrying in {secondsRemaining}s — click to reconnect now";
    }
}
