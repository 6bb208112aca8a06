using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Server76.Logic.ESM.Raw
{
    /// <summary>
    /// Bounded cache of opened + parsed ESM plugins.
    ///
    /// Plugins stay resident up to a byte budget. Past it, entries are evicted
    /// from the tail of the load list, so the oldest loads go first and the
    /// newest is always kept. Footprint per plugin is estimated by
    /// ResidentBytes: mapped length share plus ~72 B per parsed node.
    ///
    /// Eviction only drops the cache's references; readers are not disposed
    /// here. EsmRecord instances that still reference an evicted reader or
    /// tree keep it alive through the GC. Evicted paths are recorded so that
    /// callers holding derived indexes can drop them via DrainEvicted.
    ///
    /// Thread safety: lookups of cached paths are lock-free; loading, parsing,
    /// eviction and byte accounting run under one lock, so each path is
    /// parsed at most once.
    /// </summary>
    public sealed class EsmCache
    {
        /// <summary>
        /// Paths compare case-insensitively, so two spellings that differ only in case share one
        /// entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, Entry> _map =
            new ConcurrentDictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private readonly object _loadLock = new object();   // serialises parse + evict
        private readonly LinkedList<string> _lru = new LinkedList<string>();   // head = newest load
        private readonly long _budget;
        private long _currentBytes;
        // Paths evicted since last drain — so callers holding derived indexes
        // (record caches, etc.) can drop those too and keep RAM bounded.
        private readonly List<string> _evicted = new List<string>();

        /// <summary>
        /// Requests below the floor are raised, so asking for 16 MB gives a budget of 67,108,864
        /// bytes.
        /// </summary>
        public EsmCache(long budgetBytes)
        {
            // floor of 64 MB — below that every query would thrash reloads.
            _budget = Math.Max(budgetBytes, 64L * 1024 * 1024);
        }

        public long CurrentBytes { get { lock (_loadLock) return _currentBytes; } }
        public int Count => _map.Count;
        public long BudgetBytes => _budget;

        public bool Contains(string path) => _map.ContainsKey(path);

        /// <summary>Return cached (reader,roots) or load + parse this ESM.
        /// Concurrent-safe; at most one parse per path.</summary>
        public (EsmReader Reader, List<EsmNode> Roots) GetOrLoad(string path)
        {
            // Hits skip the lock and never move the path in _lru, so eviction order follows load
            // order, not use.
            if (_map.TryGetValue(path, out var e)) return (e.Reader, e.Roots);

            lock (_loadLock)
            {
                // Re-check under lock: another thread may have just finished.
                if (_map.TryGetValue(path, out e)) return (e.Reader, e.Roots);

                // If the reader or BuildTree throws, nothing has been registered yet, so the map,
                // the list and the byte count stay consistent.
                var rdr = new EsmReader(path);
                var roots = rdr.BuildTree();
                var entry = new Entry
                {
                    Path  = path,
                    Reader = rdr,
                    Roots  = roots,
                    Bytes  = ResidentBytes(rdr, roots),
                };

                // Register and count the new entry before evicting; eviction always spares the
                // head, which is this path.
                _map[path] = entry;
                _lru.AddFirst(path);
                _currentBytes += entry.Bytes;
                EvictWhileOver();
                return (rdr, roots);
            }
        }

        /// <summary>Lazily-built ID lookup for this ESM's roots. Built on first
        /// call, then cached with the Entry. Thread-safe.</summary>
        public EsmIndex GetIndex(string path)
        {
            // The index lives on the Entry, so evicting the path also drops its index.
            if (_map.TryGetValue(path, out var e)) return e.GetIndex();
            var loaded = GetOrLoad(path);   // ensure loaded + in LRU/budget accounting
            return _map.TryGetValue(path, out e) ? e.GetIndex() : new EsmIndex(loaded.Roots);
        }

        /// <summary>Drain the list of paths evicted since last call — used by
        /// callers that hold per-ESM derived indexes (e.g. record caches) so
        /// they can drop matching entries and keep RAM bounded by one budget,
        /// not per-tool-caches + budget.</summary>
        public IReadOnlyList<string> DrainEvicted()
        {
            lock (_loadLock)
            {
                // Returns a copy, so later evictions don't change a list a caller already holds.
                if (_evicted.Count == 0) return Array.Empty<string>();
                var r = _evicted.ToArray();
                _evicted.Clear();
                return r;
            }
        }

        /// <summary>Explicit flush — drop every cached entry and reset the
        /// byte accounting and the evicted list.</summary>
        public void Clear()
        {
            // Paths dropped here are not added to _evicted, so DrainEvicted won't report them;
            // derived caches need their own flush.
            lock (_loadLock)
            {
                _lru.Clear();
                _map.Clear();
                _evicted.Clear();
                _currentBytes = 0;
            }
        }

        private void EvictWhileOver()
        {
            var newlyEvicted = new List<string>();
            // Count > 1 keeps the newest entry even when it alone exceeds the budget, so
            // _currentBytes can stay above _budget.
            while (_currentBytes > _budget && _lru.Count > 1)
            {
                var victim = _lru.Last!.Value;      // oldest end
                _lru.RemoveLast();
                if (_map.TryRemove(victim, out var e))
                {
                    _currentBytes -= e.Bytes;
                    newlyEvicted.Add(victim);
                }
            }
            if (newlyEvicted.Count > 0) _evicted.AddRange(newlyEvicted);
        }

        // Rough resident-set estimate: a mapped reader counts 1/8 of its
        // length, an unmapped one its full length, plus ~72 B per parsed node.
        private static long ResidentBytes(EsmReader rdr, List<EsmNode> roots)
            => (rdr.IsMapped ? rdr.ByteLength / 8L : rdr.ByteLength) + CountNodes(roots) * 72L;

        /// <summary>
        /// Counts every node at every depth. Example: a mapped 80,000,000-byte reader with 100,000
        /// nodes is estimated at 10,000,000 + 7,200,000 = 17,200,000 bytes.
        /// </summary>
        private static int CountNodes(List<EsmNode> nodes)
        {
            int n = 0;
            foreach (var r in nodes) { n++; if (r.Children.Count > 0) n += CountNodes(r.Children); }
            return n;
        }

        private sealed class Entry
        {
            public string      Path;
            public EsmReader   Reader;
            public List<EsmNode> Roots;
            public long        Bytes;
            private EsmIndex _index;
            public EsmIndex GetIndex()
            {
                // The fast path reads the field once; the lock makes concurrent first callers
                // share a single EsmIndex.
                var i = _index;
                if (i != null) return i;
                lock (_indexLock)
                    return _index ?? (_index = new EsmIndex(Roots));
            }
            private readonly object _indexLock = new object();
        }
    }
}
