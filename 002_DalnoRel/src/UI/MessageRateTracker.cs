using System.Collections.Concurrent;
using Rhino;
using Rhino.UI;

namespace DalnoRel.UI
{
    /// <summary>
    /// Counts messages in fixed time windows so a sustained burst can be found after the fact.
    /// Hot path is a pair of integer updates; the threshold warning fires once per window, not
    /// per message.
    /// </summary>
    public sealed class MessageRateTracker
    {
        readonly int _threshold;
        readonly long _windowMs;
        long _windowStartMs;
        int _count;
        bool _warnedThisWindow;

        public MessageRateTracker(int threshold, long windowMs)
        {
            _threshold = threshold;
            _windowMs = windowMs;
        }

        public int CurrentWindowCount => _count;

        /// <summary>True exactly once per window, when the count first exceeds the threshold.</summary>
        public bool Record(long nowMs)
        {
            // Windows are fixed, not sliding; the first call after a gap opens a new window at
            // that time.
            if (nowMs - _windowStartMs >= _windowMs)
            {
                _windowStartMs = nowMs;
                _count = 0;
                _warnedThisWindow = false;
            }

            _count++;
            // With threshold 10, the 11th message in a window returns true and later ones return
            // false until the window rolls over.
            if (_count > _threshold && !_warnedThisWindow)
            {
                _warnedThisWindow = true;
                return true;
            }

            return false;
        }
    }
}
