namespace DalnoRel.Server.Ops
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// A reader's hold on one <see cref="DefinitionMeshLruCore{TValue}"/> slot. Each outstanding
    /// reader holds one lease, which keeps the slot's payload alive past cache eviction.
    /// </summary>
    /// <remarks>
    /// The contract:
    /// (1) <see cref="Value"/> throws <see cref="ObjectDisposedException"/> after disposal.
    /// (2) <see cref="Dispose"/> may be called any number of times and releases exactly once.
    /// (3) The payload is disposed exactly once, after the slot has been evicted and no reader
    /// lease remains.
    ///
    /// Threading: the reader count and the evicted/disposed flags are mutated under a per-slot
    /// lock, so lease disposal is safe on any thread.
    /// </remarks>
    internal sealed class DefinitionMeshLease<TValue> : IDisposable
        where TValue : class
    {
        private readonly TValue _value;
        /// <summary>
        /// Set to null by the first Dispose; that null is the disposed marker that Value checks, so
        /// only one call ever gets the release delegate.
        /// </summary>
        private Action _release;

        internal DefinitionMeshLease(TValue value, Action release)
        {
            this._value = value;
            this._release = release;
        }

        /// <summary>
        /// The shared payload. Throws <see cref="ObjectDisposedException"/> after disposal.
        /// </summary>
        internal TValue Value
        {
            get
            {
                // Volatile.Read: a null _release means the lease was disposed.
                if (Volatile.Read(ref this._release) is null)
                {
                    throw new ObjectDisposedException(nameof(DefinitionMeshLease<TValue>));
                }
                return this._value;
            }
        }

        /// <summary>
        /// Exactly-once release of this reader's reference. The payload is disposed only when the
        /// last reader releases after the slot has been evicted. Safe to call any number of times
        /// and safe under racing threads.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref this._release, null)?.Invoke();
    }

    /// <summary>
    /// LRU for one payload kind: bounded total vertex budget, reader-aware eviction, and
    /// accounting observed through <see cref="TakeCounters"/>.
    /// </summary>
    /// <remarks>
    /// A slot counts once on <see cref="TotalVertices"/> under its key, and a definition has at
    /// most one live-revision slot - storing a revision evicts every stale slot for that
    /// definition first. An entry whose vertex total exceeds the per-entry cap is never retained
    /// (<see cref="IsOversized"/> / <see cref="Resolve"/>).
    ///
    /// Outcome counters (hits, misses, evictions) are observable only through
    /// <see cref="TakeCounters"/>.
    /// </remarks>
    internal sealed class DefinitionMeshLruCore<TValue>
        where TValue : class
    {
        /// <summary>
        /// Both limits are in vertices, not entries: the budget bounds the sum over resident slots,
        /// the cap bounds any single slot.
        /// </summary>
        private readonly int _vertexBudget;
        private readonly int _maxEntryVertices;
        private readonly LinkedList<Slot> _lruList = new();
        private readonly Dictionary<DefinitionMeshCacheKey, LinkedListNode<Slot>> _map = new();

        private int _totalVertices;
        private int _hitCount;
        private int _missCount;
        private int _evictionCount;

        internal DefinitionMeshLruCore(int vertexBudget, int maxEntryVertices)
        {
            if (vertexBudget <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(vertexBudget),
                    vertexBudget,
                    "vertex budget must be positive");
            }
            if (maxEntryVertices <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maxEntryVertices),
                    maxEntryVertices,
                    "per-entry vertex cap must be positive");
            }
            // A cap above the budget would let one stored entry overrun the budget even after
            // every other slot is evicted.
            if (maxEntryVertices > vertexBudget)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maxEntryVertices),
                    maxEntryVertices,
                    "per-entry vertex cap must not exceed the vertex budget");
            }

            this._vertexBudget = vertexBudget;
            this._maxEntryVertices = maxEntryVertices;
        }

        /// <summary>
        /// Resident vertices in live slots (empties count 0). Stale and displaced live slots leave
        /// the total the moment they are evicted.
        /// </summary>
        internal int TotalVertices => this._totalVertices;

        /// <summary>
        /// Live slots. Eviction removes the map entry together with the list node.
        /// </summary>
        internal int Count => this._map.Count;

        /// <summary>
        /// The per-entry cap: <c>vertexCount &gt; maxEntryVertices</c> means the entry is never stored.
        /// </summary>
        internal bool IsOversized(int vertexCount) => vertexCount > this._maxEntryVertices;

        /// <summary>
        /// Probe: on <see cref="DefinitionMeshLookup.Hit"/> the lease comes back; on
        /// <see cref="DefinitionMeshLookup.KnownEmpty"/> and <see cref="DefinitionMeshLookup.Miss"/>
        /// <paramref name="lease"/> stays <see langword="null"/>. Hits move the slot to the front.
        /// </summary>
        internal DefinitionMeshLookup TryAcquire(
            DefinitionMeshCacheKey key,
            out DefinitionMeshLease<TValue>? lease)
        {
            lease = null;
            // Misses count only absent keys; a known-empty slot counts as a hit.
            if (!this._map.TryGetValue(key, out LinkedListNode<Slot>? node))
            {
                this._missCount++;
                return DefinitionMeshLookup.Miss;
            }

            // Move to front so the eviction scan, which walks from the tail, reaches recently
            // probed slots last.
            this._lruList.Remove(node);
            this._lruList.AddFirst(node);
            this._hitCount++;

            // A null payload marks a slot stored through StoreEmpty, so no lease is handed out for
            // it.
            TValue? payload = node.Value.Payload;
            if (payload is null)
            {
                return DefinitionMeshLookup.KnownEmpty;
            }

            lease = node.Value.Acquire(payload);
            return DefinitionMeshLookup.Hit;
        }

        /// <summary>
        /// Store a built payload and hand back its lease. Oversized candidates, keys that are
        /// already cached, and negative vertex counts are rejected with an exception.
        /// </summary>
        internal DefinitionMeshLease<TValue> StoreAndAcquire(
            DefinitionMeshCacheKey key,
            TValue value,
            int vertexCount)
        {
            // A negative count would lower TotalVertices on insert and raise it on eviction,
            // breaking the budget arithmetic.
            if (vertexCount < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(vertexCount),
                    vertexCount,
                    "vertex count must be non-negative");
            }

            // Checked here as well as in Resolve so a direct caller cannot slip an oversized entry
            // past the budget.
            if (this.IsOversized(vertexCount))
            {
                throw new InvalidOperationException(
                    $"{nameof(DefinitionMeshLruCore<TValue>)}.{nameof(StoreAndAcquire)}: entry with " +
                    $"{vertexCount} vertices exceeds the per-entry cap " +
                    $"({this._maxEntryVertices}) — oversized entries are never stored; " +
                    "check IsOversized first (DR-21)");
            }

            return this.Insert(key, value, vertexCount).Acquire(value);
        }

        /// <summary>
        /// Store an empty workload: costs nothing against the budget, later probes answer
        /// <see cref="DefinitionMeshLookup.KnownEmpty"/>.
        /// </summary>
        internal void StoreEmpty(DefinitionMeshCacheKey key) => this.Insert(key, null, 0);

        /// <summary>
        /// Lease over a build whose result is not stored (oversized one-shot). The cache's own
        /// reference is renounced on the spot, so the payload is disposed when the lease is
        /// disposed; this cache keeps nothing of the build.
        /// </summary>
        internal static DefinitionMeshLease<TValue> AcquireUnretained(TValue value)
        {
            // The default key and zero count are harmless because this slot never enters the map
            // or the list.
            var slot = new Slot(key: default, payload: value, vertexCount: 0);
            DefinitionMeshLease<TValue> lease = slot.Acquire(value);
            // Evicting right after acquiring leaves the lease as the only hold, so disposing that
            // lease disposes the payload.
            slot.Evict();
            return lease;
        }

        /// <summary>
        /// The full composite pipeline (TryAcquire -> StoreEmpty / oversized / StoreAndAcquire)
        /// as one method: <c>null</c> build -&gt; stored empty, <c>&gt; cap</c> -&gt; oversized
        /// one-shot, otherwise stored. The returned lease belongs to the caller (dispose promptly).
        /// </summary>
        internal DefinitionMeshResolution<TValue> Resolve(
            DefinitionMeshCacheKey key,
            Func<(TValue Value, int VertexCount)?> build)
        {
            DefinitionMeshLookup lookup = this.TryAcquire(key, out DefinitionMeshLease<TValue>? lease);
            if (lookup == DefinitionMeshLookup.Hit)
            {
                return new DefinitionMeshResolution<TValue>(DefinitionMeshOutcome.Hit, lease!);
            }

            if (lookup == DefinitionMeshLookup.KnownEmpty)
            {
                return new DefinitionMeshResolution<TValue>(DefinitionMeshOutcome.KnownEmpty, null);
            }

            (TValue Value, int VertexCount)? built = build();
            if (built is null)
            {
                this.StoreEmpty(key);
                return new DefinitionMeshResolution<TValue>(DefinitionMeshOutcome.StoredEmpty, null);
            }

            (TValue value, int vertexCount) = built.Value;
            // An oversized build is leased but not inserted, so the next Resolve for this key
            // misses and builds again.
            if (this.IsOversized(vertexCount))
            {
                return new DefinitionMeshResolution<TValue>(
                    DefinitionMeshOutcome.Oversized,
                    AcquireUnretained(value));
            }

            return new DefinitionMeshResolution<TValue>(
                DefinitionMeshOutcome.Stored,
                this.StoreAndAcquire(key, value, vertexCount));
        }

        /// <summary>
        /// Counters since the last snapshot, then reset.
        /// </summary>
        internal (int Hits, int Misses, int Evictions) TakeCounters()
        {
            (int, int, int) snapshot = (this._hitCount, this._missCount, this._evictionCount);
            this._hitCount = 0;
            this._missCount = 0;
            this._evictionCount = 0;
            return snapshot;
        }

        /// <summary>
        /// Whole-set eviction: evicts every slot - an outstanding reader keeps its payload alive
        /// past the eviction - and resets total and counters to their empty baseline.
        /// </summary>
        internal void Clear()
        {
            // Each slot is evicted before the list is cleared so leased payloads move to
            // last-reader disposal instead of being dropped without disposal.
            foreach (Slot slot in this._lruList)
            {
                slot.Evict();
            }

            this._lruList.Clear();
            this._map.Clear();
            this._totalVertices = 0;
            this._hitCount = 0;
            this._missCount = 0;
            this._evictionCount = 0;
        }

        /// <summary>
        /// Single store path: first evict stale same-definition slots (revision supersession,
        /// counted as evictions), then evict LRU slots until the new entry fits; accounting then
        /// counts the payload exactly once. Duplicate-key stores throw.
        /// </summary>
        private Slot Insert(DefinitionMeshCacheKey key, TValue? payload, int vertexCount)
        {
            if (this._map.ContainsKey(key))
            {
                throw new InvalidOperationException(
                    $"{nameof(DefinitionMeshLruCore<TValue>)}: key (definition {key.DefinitionIndex}, " +
                    $"revision {key.Revision}) is already cached — TryAcquire before storing");
            }

            // Stale revisions go first so their vertices are freed before the LRU loop decides how
            // many live slots to evict.
            this.EvictStaleRevisions(key.DefinitionIndex, key.Revision);

            // The scan runs from the tail (least recent) toward the head, and stops once the entry
            // fits or the list runs out.
            LinkedListNode<Slot>? candidate = this._lruList.Last;
            while (this._totalVertices + vertexCount > this._vertexBudget && candidate is not null)
            {
                // Capture Previous before evicting, because removing the node detaches it from the
                // list.
                LinkedListNode<Slot>? previous = candidate.Previous;
                // Zero-vertex slots free nothing, so they are skipped and kept. Example: budget
                // 100, total 90, new entry 30: tail slots are evicted until the total is 70 or
                // less.
                if (candidate.Value.VertexCount > 0)
                {
                    this.Evict(candidate);
                }

                candidate = previous;
            }

            // The new slot enters at the front, and its count joins the total only after the
            // evictions, so it is counted exactly once.
            var slot = new Slot(key, payload, vertexCount);
            this._map.Add(key, this._lruList.AddFirst(slot));
            this._totalVertices += vertexCount;
            return slot;
        }

        private void EvictStaleRevisions(int definitionIndex, int currentRevision)
        {
            LinkedListNode<Slot>? node = this._lruList.First;
            while (node is not null)
            {
                // Take Next before a possible eviction, as above.
                LinkedListNode<Slot>? next = node.Next;
                if (node.Value.Key.DefinitionIndex == definitionIndex &&
                    node.Value.Key.Revision != currentRevision)
                {
                    this.Evict(node);
                }
                node = next;
            }
        }

        // Reader-aware: the slot's flag is set before the dispose decision, so a reader releasing
        // afterwards disposes; an empty slot (no payload) has nothing to dispose either way.
        private void Evict(LinkedListNode<Slot> node)
        {
            // Accounting and map removal happen before the slot-level Evict, so the cache state is
            // consistent even if disposing the payload throws.
            this._totalVertices -= node.Value.VertexCount;
            this._map.Remove(node.Value.Key);
            this._lruList.Remove(node);
            this._evictionCount++;
            node.Value.Evict();
        }

        /// <summary>
        /// One cached entry and the cache's hold on it. The payload dispose moves to the LAST
        /// reader release when readers are outstanding at eviction; with none, eviction
        /// disposes immediately.
        /// </summary>
        private sealed class Slot
        {
            private readonly object _gate = new();
            private int _readers;
            private bool _evicted;
            private bool _disposed;

            internal Slot(DefinitionMeshCacheKey key, TValue? payload, int vertexCount)
            {
                this.Key = key;
                this.Payload = payload;
                this.VertexCount = vertexCount;
            }

            internal DefinitionMeshCacheKey Key { get; }

            internal TValue? Payload { get; }

            internal int VertexCount { get; }

            /// <summary>
            /// Every lease raises the reader count under the gate; its Release delegate is the only
            /// path that lowers it.
            /// </summary>
            internal DefinitionMeshLease<TValue> Acquire(TValue payload)
            {
                lock (this._gate) { this._readers++; }
                return new DefinitionMeshLease<TValue>(payload, this.Release);
            }

            internal void Evict()
            {
                bool mayDispose;
                lock (this._gate)
                {
                    this._evicted = true; // flag first, decision second (reader-aware)
                    mayDispose = this.ClaimDispose();
                }

                if (mayDispose)
                {
                    this.DisposePayload();
                }
            }

            private void Release()
            {
                bool mayDispose;
                lock (this._gate)
                {
                    this._readers--;
                    mayDispose = this.ClaimDispose();
                }

                if (mayDispose)
                {
                    this.DisposePayload();
                }
            }

            private bool ClaimDispose()
            {
                // Disposal needs eviction plus zero readers, and _disposed makes sure only one
                // caller (Evict or the last Release) wins the claim.
                if (!(this._evicted && this._readers <= 0) || this._disposed)
                {
                    return false;
                }

                this._disposed = true;
                return true;
            }

            /// <summary>
            /// Runs outside the lock so a slow or reentrant Dispose does not hold the gate.
            /// </summary>
            private void DisposePayload()
            {
                if (this.Payload is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
        }
    }
}
