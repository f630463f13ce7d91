/*
 * Defines the bar-cache plumbing for the backtest engine. Cache keys are value-equal records
 * (strings compare by content), so equal inputs find the same cached bar list. The cache pairs a
 * key-to-bars map with a recency list, a node index and a concurrent table of pending loads. A
 * separate record captures the execution-model inputs.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext {
    // ─────────────────────────────────────────────  Bar cache  ─────────────────────────────────────────────
    private sealed record BacktestBarCacheKey(
        Symbol                     Symbol,
        DateTime                   StartDate,
        DateTime                   EndDate,
        Timeframe                  DataResolution,
        Timeframe                  SourceResolution,
        Timeframe                  LoadedSourceResolution,
        BarPeriodAlignment         BarAlignment,
        AlgorithmDispatchMode      AlgorithmDispatchMode,
        string                     ConsolidationSignature,
        bool                       EnableExtendedHours,
        string                     MarketScheduleIdentity);

    /// <summary>
    /// Holds cached bar lists and their recency order.
    /// </summary>
    private sealed class BacktestBarCache {
        /// <summary>
        /// Entries, Lru and Nodes are non-concurrent collections, unlike InFlight.
        /// </summary>
        public object                          SyncRoot { get; } = new();
        public Dictionary<BacktestBarCacheKey, List<Bar>> Entries { get; } = new();
        /// <summary>
        /// Recency order of cached keys.
        /// </summary>
        public LinkedList<BacktestBarCacheKey> Lru { get; } = new();
        /// <summary>
        /// Maps each key to its Lru node, so moving or removing a key is O(1) without scanning the
        /// list.
        /// </summary>
        public Dictionary<BacktestBarCacheKey, LinkedListNode<BacktestBarCacheKey>> Nodes { get; } = new();
        /// <summary>
        /// Pending loads per key, in a concurrent map usable without SyncRoot.
        /// </summary>
        public ConcurrentDictionary<BacktestBarCacheKey, DeduplicatedAsyncOperation<List<Bar>>> InFlight { get; } = new();
        /// <summary>
        /// Settable running total of cached bars, stored rather than summed from Entries on each
        /// read.
        /// </summary>
        public long RetainedBarCount { get; set; }
    }

    // ─────────────────────────────────────────────  Immutable execution model identity  ─────────────────────────────────────────────
    private sealed record BacktestExecutionModelIdentity(
        Symbol                 Symbol,
        DateTime               StartDate,
        DateTime               EndDate,
        Timeframe              SourceResolution,
        AlgorithmDispatchMode  AlgorithmDispatchMode,
        ExecutionSpreadModel   SpreadModel,
        decimal                Spread,
        decimal                MinimumPriceVariation,
        string                 PriceIncrementRuleSignature,
        bool                   RoundPricesToTick);
}
