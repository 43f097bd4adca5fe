using System;

namespace DalnoRel.Server
{
    /// <summary>
    /// What the next polling step should do after a 429.
    /// </summary>
    public sealed record RateLimitDecision(RateLimitAction Action, TimeSpan Delay, bool InvalidateToken)
    {
        public static RateLimitDecision Wait(TimeSpan delay, bool invalidateToken) => new(RateLimitAction.Wait, delay, invalidateToken);

        public static RateLimitDecision GiveUp(bool invalidateToken) => new(RateLimitAction.GiveUp, TimeSpan.Zero, invalidateToken);
    }

    /// <summary>
    /// The 429 retry decision as pure data: the delay to wait, whether to give up, and whether the
    /// 429 invalidates the cached token — all from the consecutive count, the response's retry
    /// hint, and an injected jitter source. Keeping this UI-free and stateless lets the retry
    /// behavior be asserted against a seeded RNG, with no Eto, Rhino, timer, or client in the loop.
    /// </summary>
    /// <remarks>
    /// That the 5th consecutive 429 still waits out its Retry-After before giving up — rather than
    /// stopping the instant the limit is reached — is deliberate: the final poll already spent a
    /// real <c>device_code</c>, so the user gets one last chance to complete sign-in inside that
    /// window instead of being told it timed out a tick early.
    /// </remarks>
    public static class RateLimitRetryPolicy
    {
        /// <summary>
        /// Automatic 429 waits stop after this many consecutive polls in one retry sequence.
        /// </summary>
        public const int MaxConsecutiveRateLimited = 5;

        /// <summary>
        /// Longest wait the plugin accepts from a 429. Anything above two minutes is not a window
        /// reset worth upholding and stops the attempt.
        /// </summary>
        public static readonly TimeSpan RetryAfterCeiling = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Decides the next step for the <paramref name="consecutiveCount"/>th consecutive 429.
        /// <paramref name="retryAfterMs"/> is core's wait hint; the decision honors it rather than
        /// the count-derived backoff ladder. <paramref name="rng"/> supplies the ± jitter.
        /// </summary>
        public static RateLimitDecision Decide(int consecutiveCount, long? retryAfterMs, Random rng)
        {
            // Only the first 429 of a sequence asks for the cached token to be dropped; later ones
            // keep it.
            var invalidateToken = consecutiveCount == 1;

            // A hint above the retry ceiling is no reset we will wait out.
            if (consecutiveCount > MaxConsecutiveRateLimited || retryAfterMs is { } hintMs && hintMs > RetryAfterCeiling.TotalMilliseconds)
            {
                // Even when giving up, the first-count token flag is still passed on.
                return RateLimitDecision.GiveUp(invalidateToken);
            }

            // Counts 1 to 5 with an acceptable hint all wait, so the fifth 429 still gets its wait
            // before the sixth gives up.
            return RateLimitDecision.Wait(ResolveDelay(consecutiveCount, retryAfterMs, rng), invalidateToken);
        }

        /// <summary>
        /// A present 429 Retry-After (zero included — the caller has already spent a real
        /// device_code, so stacking a synthetic backoff on top would double-wait) jittered; a
        /// missing or negative hint falls back to the ladder.
        /// </summary>
        private static TimeSpan ResolveDelay(int consecutiveCount, long? retryAfterMs, Random rng)
        {
            // A zero hint is honoured and jittered to zero, so the retry fires at once.
            if (retryAfterMs is { } ms && ms >= 0)
                return ReconnectPolicy.ApplyJitter(TimeSpan.FromMilliseconds(ms), rng);

            // Count 1 maps to attempt 0, a base 1s delay; count 3 maps to 4s before jitter.
            var attempt = Math.Max(0, consecutiveCount - 1);
            return ReconnectPolicy.ApplyJitter(ReconnectPolicy.NextDelay(attempt), rng);
        }

        /// <summary>
        /// The text the poll timer shows during a rate-limit wait, from the same whole-second
        /// remaining time that drives the countdown; <c>0</c> means retrying now. Pure data for a
        /// UI-free test.
        /// </summary>
        public static string CountdownMessage(int secondsRemaining) =>
            secondsRemaining <= 0
                ? "Too many sign-in attempts — retrying…"
                : $"Too many sign-in attempts — retrying in {secondsRemaining}s";
    }
}
