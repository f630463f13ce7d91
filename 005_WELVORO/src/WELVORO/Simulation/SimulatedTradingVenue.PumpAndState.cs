/*
 * Advances the simulated venue by one step on each call to Pump. Each step reads the current time
 * and skips the call when time has not moved forward or nothing is pending. Under syncRoot it
 * gathers execution events and fills depth, market-by-order and trade-print snapshot lists. It
 * then raises all of them outside the lock and may save state. lastHeartbeatUtc carries the last
 * handled time between calls, so each interval from the previous heartbeat to now is processed at
 * most once. The nested types hold per-symbol subscription, book and order-queue bookkeeping that
 * other parts of the partial class read and update.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using WELVORO.Core.MarketData;
using App.Memory;
using OpenAPI.Net;

namespace WELVORO.Simulation
{
    public sealed partial class SimulatedTradingVenue : IDisposable
    {
        private static readonly TimeSpan pollInterval = TimeSpan.FromMilliseconds(50L);

        internal void Pump()
        {
            DateTime now = GetCurrentTime();

            // On the first call there is no heartbeat yet, so previous falls back to now. That
            // makes the interval empty, and the range-based event queries below are skipped.
            bool firstStep = !lastHeartbeatUtc.HasValue;
            DateTime previous = lastHeartbeatUtc.GetValueOrDefault(now);
            // A repeated or backward clock reading is ignored entirely, so the same interval is
            // never processed twice.
            if (!firstStep && now <= previous)
                return;
            // The heartbeat moves forward before the pending-work check. An interval that passes
            // while nothing is pending is therefore consumed and never replayed later.
            lastHeartbeatUtc = new DateTime?(now);

            if (!HasPendingWork())
                return;

            // The incremented value of nextPositionId is used as tick only for the save throttle
            // at the end of the step.
            long tick = Interlocked.Increment(ref nextPositionId);

            ApplySessionDay(now);
            // These lists are filled under the lock and drained after it is released, so consumers
            // never see a half-built set.
            List<DepthSnapshot> depthSnapshots = new List<DepthSnapshot>();
            List<MarketByOrderSnapshot> mboSnapshots = new List<MarketByOrderSnapshot>();
            List<TradePrintBatch> printBatches = new List<TradePrintBatch>();

            List<ProtoOAExecutionEvent> queued;
            // ---- produce (cheap; under lock) ----
            lock (syncRoot)
            {
                // The list returned here is extended in place below and later enumerated outside
                // the lock.
                queued = GetExecutionEvents(now);

                // This is false only on the first step, where previous equals now.
                if (now > previous)
                {
                    queued.AddRange(GetEventsBetween(previous, now));
                }

                // Snapshots are stamped with now as Unix milliseconds, taken through
                // DateTimeOffset.
                BuildSnapshots(new DateTimeOffset(now).ToUnixTimeMilliseconds(), depthSnapshots, mboSnapshots, printBatches);
            }

            if (now > previous)
                QueueSpotEvents(previous, now);

            // ---- raise outside the lock ----
            foreach (ProtoOAExecutionEvent e in queued)
                executionEvent?.Invoke(this, e);
            // Handlers run without syncRoot held, so subscriber code cannot block other threads
            // waiting on the lock for the length of its callback.
            RaiseSnapshotEvents(depthSnapshots, mboSnapshots, printBatches);

            // State is saved whenever execution events were raised, or once tick has moved at
            // least throttleMs past activeSpotLoop. For example, tick 120 with activeSpotLoop 100
            // and throttleMs 20 saves, while tick 119 does not.
            if (queued.Count > 0 || tick - Volatile.Read(ref activeSpotLoop) >= throttleMs)
                SaveState();
        }

        /// <summary>
        /// Every symbol that IsOrderFlowSymbol rejects counts as excluded. IsExcludedFromFlow below
        /// applies the same test.
        /// </summary>
        private bool IsExcludedSymbol(long symbolId)
        {
            return !IsOrderFlowSymbol(symbolId);
        }

        /// <summary>
        /// Returns null when symbolId is unknown, even though the return type is non-nullable, so
        /// callers must check the result. LookupSymbol below behaves the same way.
        /// </summary>
        private SimulatedSymbol FindSymbol(long symbolId)
        {
            return symbolStates.TryGetValue(symbolId, out SimulatedSymbol? s) ? s : null!;
        }

        private SimulatedSymbol LookupSymbol(long symbolId)
        {
            return symbolStates.TryGetValue(symbolId, out SimulatedSymbol? s) ? s : null!;
        }

        private bool IsExcludedFromFlow(long symbolId)
        {
            return !IsOrderFlowSymbol(symbolId);
        }

        /// <summary>
        /// Records when a subscription began and the most recent Quote2 seen for it. Latest stays
        /// null until it is first set.
        /// </summary>
        private sealed class SymbolSubscription
        {
            private readonly DateTime startUtc;

            private Quote2? latest;

            public SymbolSubscription(DateTime startUtc)
            {
                this.startUtc = startUtc;
            }

            public DateTime StartUtc
            {
                get
                {
                    return startUtc;
                }
            }

            public Quote2? Latest
            {
                get
                {
                    return latest;
                }
                set
                {
                    latest = value;
                }
            }
        }

        /// <summary>
        /// Pairs one chosen execution event with the full list of executions it belongs to.
        /// </summary>
        private sealed record ExecutionGroup(ProtoOAExecutionEvent FinalExecution, IReadOnlyList<ProtoOAExecutionEvent> Executions);

        /// <summary>
        /// Holds per-symbol simulation state: the replay cursor, reference counts and level and
        /// order counts for depth, market-by-order and trade-print feeds, change flags, sequence
        /// numbers and publish times, pending trade prints, and queue tracking per order.
        /// </summary>
        private sealed class AccountState
        {
            private readonly long symbolId;

            private readonly SimulatedSymbol symbol;

            private readonly SimulationOrderFlowEngine engine;

            private SimulationReplay cursor;

            /// <summary>
            /// The ref-count fields hold plain ints with no locking of their own. Any
            /// synchronisation comes from the callers.
            /// </summary>
            private int depthRefCount;

            private int depthLevelCount;

            private int mboRefCount;

            private int mboLevelCount;

            private int mboOrderCount;

            private int printRefCount;

            private DepthSnapshot lastDepth;

            private long depthSequence;

            private long lastDepthPublishMs;

            private bool depthDirty;

            private readonly OrderBookSimulator mbo;

            private bool mboDirty;

            private bool mboSeeded;

            private long lastMboPublishMs;

            private long mboSequence;

            private readonly List<TradePrint> pendingPrints;

            private readonly Dictionary<long, OrderQueueState> queues;

            /// <summary>
            /// Null until a date is recorded. Its meaning comes from the code that sets it.
            /// </summary>
            private DateOnly? prefetchedAfter;

            private long lastStepEndMs;

            public AccountState(long symbolId, SimulatedSymbol symbol, SimulationOrderFlowEngine engine)
            {
                this.symbolId = symbolId;
                this.symbol = symbol;
                this.engine = engine;
                // Starts at half of long.MinValue, a time far in the past. Unlike long.MinValue,
                // subtracting it from a realistic millisecond timestamp stays within long range.
                lastDepthPublishMs = -4611686018427387904L;
                // The constructor argument is derived from symbolId. The product wraps in
                // unchecked arithmetic, and because the multiplier is odd, distinct ids always
                // give distinct values and the same id always gives the same value.
                mbo = new OrderBookSimulator((ulong)(symbolId * -7046029254386353131L));
                lastMboPublishMs = -4611686018427387904L;
                pendingPrints = new List<TradePrint>();
                queues = new Dictionary<long, OrderQueueState>();
            }

            public long SymbolId
            {
                get
                {
                    return symbolId;
                }
            }

            public SimulatedSymbol Symbol
            {
                get
                {
                    return symbol;
                }
            }

            public SimulationOrderFlowEngine Engine
            {
                get
                {
                    return engine;
                }
            }

            public SimulationReplay Cursor
            {
                get
                {
                    return cursor;
                }
                set
                {
                    cursor = value;
                }
            }

            public int DepthRefs
            {
                get
                {
                    return depthRefCount;
                }
                set
                {
                    depthRefCount = value;
                }
            }

            public int DepthLevels
            {
                get
                {
                    return depthLevelCount;
                }
                set
                {
                    depthLevelCount = value;
                }
            }

            public int MboRefs
            {
                get
                {
                    return mboRefCount;
                }
                set
                {
                    mboRefCount = value;
                }
            }

            public int MboLevels
            {
                get
                {
                    return mboLevelCount;
                }
                set
                {
                    mboLevelCount = value;
                }
            }

            public int MboOrders
            {
                get
                {
                    return mboOrderCount;
                }
                set
                {
                    mboOrderCount = value;
                }
            }

            public int PrintRefs
            {
                get
                {
                    return printRefCount;
                }
                set
                {
                    printRefCount = value;
                }
            }

            public DepthSnapshot LastDepth
            {
                get
                {
                    return lastDepth;
                }
                set
                {
                    lastDepth = value;
                }
            }

            public long DepthSequence
            {
                get
                {
                    return depthSequence;
                }
                set
                {
                    depthSequence = value;
                }
            }

            public long LastDepthPublishMs
            {
                get
                {
                    return lastDepthPublishMs;
                }
                set
                {
                    lastDepthPublishMs = value;
                }
            }

            public bool DepthDirty
            {
                get
                {
                    return depthDirty;
                }
                set
                {
                    depthDirty = value;
                }
            }

            public OrderBookSimulator Mbo
            {
                get
                {
                    return mbo;
                }
            }

            public bool MboDirty
            {
                get
                {
                    return mboDirty;
                }
                set
                {
                    mboDirty = value;
                }
            }

            public bool MboSeeded
            {
                get
                {
                    return mboSeeded;
                }
                set
                {
                    mboSeeded = value;
                }
            }

            public long LastMboPublishMs
            {
                get
                {
                    return lastMboPublishMs;
                }
                set
                {
                    lastMboPublishMs = value;
                }
            }

            public long MboSequence
            {
                get
                {
                    return mboSequence;
                }
                set
                {
                    mboSequence = value;
                }
            }

            public List<TradePrint> PendingPrints
            {
                get
                {
                    return pendingPrints;
                }
            }

            public Dictionary<long, OrderQueueState> Queues
            {
                get
                {
                    return queues;
                }
            }

            public DateOnly? PrefetchedAfter
            {
                get
                {
                    return prefetchedAfter;
                }
                set
                {
                    prefetchedAfter = value;
                }
            }

            public long LastStepEndMs
            {
                get
                {
                    return lastStepEndMs;
                }
                set
                {
                    lastStepEndMs = value;
                }
            }

            /// <summary>
            /// Clears the simulated book and its seeded flag. It also flags both depth and
            /// market-by-order as changed, so the next snapshot pass treats them as needing a
            /// rebuild.
            /// </summary>
            public void ResetMboState()
            {
                Mbo.Reset();
                MboSeeded = false;
                DepthDirty = true;
                MboDirty = true;
            }
        }

        /// <summary>
        /// Tracks one order's place in a price-level queue. OrderId, IsBuy and Size are fixed when
        /// the object is created. The remaining properties are updated as the simulation runs.
        /// </summary>
        private sealed class OrderQueueState
        {
            public long OrderId { get; init; }
            public bool IsBuy { get; init; }
            public long Size { get; init; }
            public int Tick { get; set; }
            /// <summary>
            /// A double, so the queue amount ahead of the order can hold fractional estimates
            /// rather than whole contracts.
            /// </summary>
            public double Ahead { get; set; }
            public double LastLevelSize { get; set; }
            /// <summary>
            /// Separate from Size, so the amount traded so far can be compared against the order's
            /// full size.
            /// </summary>
            public long OwnTraded { get; set; }
            public bool Activated { get; set; }
            public bool SweepWhenMarketable { get; set; }
        }
    }
}
