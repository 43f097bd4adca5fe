/*
 * Caps a concurrent string queue at a fixed capacity: producers reserve a slot by raising a shared
 * count before enqueuing, and a line offered at capacity is counted as dropped instead. DrainTo
 * empties the queue into a sink and reports lines written plus drops since the previous drain.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace DalnoRel.Server;

/// <summary>
/// Bounded queue backing Log's drain thread. Lines offered while the
/// queue is full are dropped and counted.
/// </summary>
internal sealed class LogDrainQueue
{
    private readonly ConcurrentQueue<string> _queue = new();
    private readonly int _capacity;
    private int _count;
    private int _dropped;

    internal LogDrainQueue(int capacity)
    {
        if (capacity <= 0) throw new System.ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
    }

    internal int Capacity => _capacity;
    internal int Count => Volatile.Read(ref _count);

    internal bool TryEnqueue(string line)
    {
        while (true)
        {
            var observed = Volatile.Read(ref _count);
            if (observed >= _capacity)
            {
                Interlocked.Increment(ref _dropped);
                return false;
            }
            // Reserves the slot only if no other producer changed the count since it was read;
            // otherwise loop and recheck, so the count never passes capacity.
            if (Interlocked.CompareExchange(ref _count, observed + 1, observed) == observed)
            {
                _queue.Enqueue(line);
                return true;
            }
        }
    }

    internal DrainResult DrainTo(System.Action<string> sink)
    {
        // Drops are read and zeroed first, so any drop during this drain shows up in the next
        // result.
        var dropped = Interlocked.Exchange(ref _dropped, 0);
        var drained = 0;
        while (_queue.TryDequeue(out var line))
        {
            Interlocked.Decrement(ref _count);
            sink(line);
            drained++;
        }
        return new DrainResult(drained, dropped);
    }

    internal readonly struct DrainResult
    {
        public readonly int Drained;
        public readonly int Dropped;
        internal DrainResult(int drained, int dropped)
        {
            Drained = drained;
            Dropped = dropped;
        }
    }
}
