/*
 * Bundles one engine's series-cache collections in one object and exposes each of them directly,
 * so callers handle locking and recency updates themselves.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    // Per-instance completion cache state: stored results, their recency list with
    // its node index, and the in-flight request per key.
    private sealed class SeriesCache
    {
        private readonly object _syncRoot = new();
        private readonly Dictionary<SeriesCacheKey, A.c> _series = new();
        private readonly LinkedList<SeriesCacheKey> _lru = new();
        /// <summary>
        /// Lets a key's recency node be found and unlinked without scanning _lru.
        /// </summary>
        private readonly Dictionary<SeriesCacheKey, LinkedListNode<SeriesCacheKey>> _nodes = new();
        /// <summary>
        /// This is a concurrent dictionary, so it can be used without SyncRoot, unlike the plain
        /// dictionaries and the linked list.
        /// </summary>
        private readonly ConcurrentDictionary<SeriesCacheKey, InFlightLoad<A.c>> _inFlight = new();

        public object SyncRoot => _syncRoot;

        public Dictionary<SeriesCacheKey, A.c> Series => _series;

        public LinkedList<SeriesCacheKey> Lru => _lru;

        public Dictionary<SeriesCacheKey, LinkedListNode<SeriesCacheKey>> Nodes => _nodes;

        public ConcurrentDictionary<SeriesCacheKey, InFlightLoad<A.c>> InFlight => _inFlight;
    }
}
