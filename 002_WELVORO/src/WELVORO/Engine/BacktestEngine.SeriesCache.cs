using System.Collections.Concurrent;
using System.Collections.Generic;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    // Per-instance completion cache state: stored results, their recency list with
    // its node index, and the in-flight request per key.
    private sealed class sx
    {
        private readonly object _syncRoot = new();
        private readonly Dictionary<sw, A.c> _series = new();
        private readonly LinkedList<sw> _lru = new();
        /// <summary>
        /// Maps each key to its node in Lru, so a key can be moved or removed without scanning the
        /// list.
        /// </summary>
        private readonly Dictionary<sw, LinkedListNode<sw>> _nodes = new();
        /// <summary>
        /// A concurrent map, so it can be used without taking SyncRoot.
        /// </summary>
        private readonly ConcurrentDictionary<sw, M<A.c>> _inFlight = new();

        public object SyncRoot => _syncRoot;

        public Dictionary<sw, A.c> Series => _series;

        public LinkedList<sw> Lru => _lru;

        public Dictionary<sw, LinkedListNode<sw>> Nodes => _nodes;

        public ConcurrentDictionary<sw, M<A.c>> InFlight => _inFlight;
    }
}
