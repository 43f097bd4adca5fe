using System.Collections.Generic;

namespace DalnoRel.UI
{
    /// <summary>
    /// The chat's pending image attachments: at most <see cref="MaxImages"/>, drained once to
    /// form an outgoing message. Pure data so the 3-image cap and drain-and-clear contract are
    /// testable without Rhino or Eto.
    /// </summary>
    internal sealed class PendingImageList
    {
        internal const int MaxImages = 3;

        readonly List<string> _images = new List<string>();

        public int Count => _images.Count;

        /// <summary>
        /// Uses &gt;= so the list can never hold more than MaxImages entries.
        /// </summary>
        public bool IsFull => _images.Count >= MaxImages;

        /// <summary>Adds a base64 image; returns false (and stores nothing) when full.</summary>
        public bool TryAdd(string base64)
        {
            if (IsFull)
                return false;
            _images.Add(base64);
            return true;
        }

        /// <summary>Returns the pending images and clears the list, preserving send semantics.</summary>
        public List<string> Drain()
        {
            // A copy is returned so clearing the internal list does not empty what the caller
            // received.
            var drained = new List<string>(_images);
            _images.Clear();
            return drained;
        }

        public void Clear() => _images.Clear();

        /// <summary>Removes the chip at <paramref name="index"/>; out-of-range indices are ignored.</summary>
        public void RemoveAt(int index)
        {
            // An index the UI sends may be stale after a drain, so out-of-range values are a no-op
            // rather than an exception.
            if (index >= 0 && index < _images.Count)
                _images.RemoveAt(index);
        }
    }
}
