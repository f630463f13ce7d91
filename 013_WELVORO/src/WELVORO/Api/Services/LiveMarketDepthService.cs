/*
 * Relays a live session's broker depth, market-by-order and trade-print data to WebSocket clients
 * and to the session's algorithm binding. FeedSubscription hooks the broker stream events and
 * keeps trade prints in bounded queues under a lock. FeedUpdate records read from a channel are
 * applied by PublishEventsLoopAsync, which drops updates from an older generation and stores the
 * newest depth snapshot. A separate timer loop in PublishMarketDataLoopAsync samples that shared
 * state and broadcasts depth, market-by-order, recent prints and order flow, each under its own
 * rate limit. The unsubscribe helpers and BuildMarketByOrderLevels support teardown and message
 * shaping.
 */
using System.Diagnostics;
using System.Threading.Channels;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;

namespace WELVORO.Api.Services;

/// <summary>
/// Coordinates the live WebSocket feed together with the Level 2 and trade-print streams
/// advertised by the active broker.
/// </summary>
public sealed partial class LiveMarketDepthService : IAsyncDisposable
{
    public const int DefaultLevels = 20;
    public const int RecentTradeCapacity = 200;
    public const int MaxPrintsPerMessage = 200;
    public const int MaxPendingDisplayPrints = 1_000;
    public const int MaxIngressEvents = 4_096;
    /// <summary>
    /// Upper bound on depth broadcasts per second, applied as a clamp on the configured rate in
    /// PublishMarketDataLoopAsync.
    /// </summary>
    public const double MaxDepthRateHz = 10.0;
    /// <summary>
    /// Lower cap than depth because market-by-order messages carry per-order rows for every level.
    /// </summary>
    public const double MaxMarketByOrderRateHz = 5.0;
    public const int DefaultMaxOrdersPerLevel = 50;
    public const int MaximumOrdersPerLevel = 200;
    internal const int IngressChannelCapacity = 4_000;
    private readonly WebSocketHandler _webSocketHandler;
    private readonly ILogger _logger;
    /// <summary>
    /// Read on every timer tick, so a change in the configured rate takes effect without restarting
    /// the loop.
    /// </summary>
    private readonly Func<double> _maxRateProvider;
    private int _disposed;

    private sealed partial class FeedSubscription : IDisposable
    {
        private readonly object _gate = new();
        /// <summary>
        /// Capacity is one above the limit because a print is enqueued before the oldest one is
        /// trimmed, so the count briefly reaches limit + 1.
        /// </summary>
        private readonly Queue<TradePrint> _traceQueue = new(RecentTradeCapacity + 1);
        private readonly Queue<TradePrint> _displayQueue = new(MaxPendingDisplayPrints + 1);
        private readonly Channel<FeedUpdate> _channel;
        private readonly CancellationTokenSource _cancellation = new();
        private CancellationTokenSource? _linkedCancellation;
        private Task? _publisherTask;
        private Task? _ingressPumpTask;
        private ILiveBrokerDepthStream? _depthStream;
        private ILiveBrokerTradePrintStream? _tradePrintStream;
        private ILiveBrokerMarketByOrderStream? _marketByOrderStream;
        /// <summary>
        /// Stamped onto each FeedUpdate; PublishEvents drops any update whose stamp no longer
        /// matches the session's current generation.
        /// </summary>
        private long _depthGeneration;
        private DepthSnapshot? _latestDepth;
        private MarketByOrderSnapshot? _latestMarketByOrder;
        /// <summary>
        /// Volatile because PublishEvents and the timer loop read it from threads other than the
        /// writer.
        /// </summary>
        private volatile bool _tradesSubscribed;
        private TradePrint? _traceTail;
        private LiveOrderFlowAggregator? _aggregator;
        private readonly string _sessionId;
        private readonly SemaphoreSlim _bindingGate = new(1, 1);
        private LiveMarketDepthBinding? _publisherBinding;
        private bool _hasReceivedData;
        private bool _hasHistoricalBaseline;
        private bool _isDegraded;
        private int _ingressOverflowCount;
        private int _uiRefs;
        private int _uiTradeRefs;
        private int _uiOrderFlowRefs;
        private int _uiMarketByOrderRefs;
        private int _depthSubscribedLevels;
        private int _marketByOrderSubscribedLevels;
        private bool _supportsMarketByOrder;
        private bool _marketByOrderSubscribed;
        private int _requestedLevels;
        private int _requestedOrdersPerLevel;
        private bool _disposed;

        /// <summary>
        /// Each stream is hooked at most once, because a non-null field skips it on later calls;
        /// without a binding nothing is attached. Depth and trade streams are attached whenever the
        /// broker client offers them, but market-by-order only when a UI client has asked for it
        /// and the session supports it.
        /// </summary>
        public void AttachStreams()
        {
            var client = Binding;
            if (client is null)
            {
                return;
            }

            if (_depthStream is null && LiveBrokerCapabilities.TryGet<ILiveBrokerDepthStream>(client.Client, out var stream))
            {
                stream.DepthUpdated += OnDepthUpdated;
                _depthStream = stream;
            }

            if (_tradePrintStream is null && LiveBrokerCapabilities.TryGet<ILiveBrokerTradePrintStream>(client.Client, out var tradeStream))
            {
                tradeStream.TradePrintsReceived += OnTradePrintsReceived;
                _tradePrintStream = tradeStream;
            }

            // Once hooked, the market-by-order stream stays attached even if UI references later
            // drop to zero, since this check only guards the initial hookup.
            if (_marketByOrderStream is not null || UiMarketByOrderRefs <= 0 || !SupportsMarketByOrder)
            {
                return;
            }

            if (LiveBrokerCapabilities.TryGet<ILiveBrokerMarketByOrderStream>(client.Client, out var marketByOrderStream))
            {
                marketByOrderStream.MarketByOrderUpdated += OnMarketByOrderUpdated;
                _marketByOrderStream = marketByOrderStream;
            }
        }

        /// <summary>
        /// The aggregator is fed before the lock, so order-flow counts advance even while UI queues
        /// are contended. PublishEvents passes only non-empty lists here, which keeps update[^1]
        /// valid.
        /// </summary>
        public void OnTradePrintsReceived(IReadOnlyList<TradePrint> update)
        {
            Aggregator?.Add(update);
            lock (_gate)
            {
                // Retain a bounded trace tail even when no UI is subscribed.
                foreach (var print in update)
                {
                    _traceQueue.Enqueue(print);
                    if (_traceQueue.Count > RecentTradeCapacity)
                    {
                        _traceQueue.Dequeue();
                    }

                    if (UiRefs > 0 && UiTradePrints)
                    {
                        _displayQueue.Enqueue(print);
                        if (_displayQueue.Count > MaxPendingDisplayPrints)
                        {
                            _displayQueue.Dequeue();
                        }
                    }
                }
            }

            // Written outside the lock with Volatile.Write so other threads can read the newest
            // print without taking _gate.
            Volatile.Write(ref _traceTail, update[^1]);
        }
    }

    /// <summary>
    /// Carries either a depth snapshot or a batch of prints, plus the generation it was produced
    /// under.
    /// </summary>
    private readonly record struct FeedUpdate(DepthSnapshot? Depth, IReadOnlyList<TradePrint>? Prints, long Generation);

    /// <summary>
    /// Drains every queued update on each wake-up. A failure on one update is logged and the loop
    /// moves on, so a bad message cannot stop the feed. Cancellation exits quietly only when it
    /// came from this token.
    /// </summary>
    private async Task PublishEventsLoopAsync(ChannelReader<FeedUpdate> reader, FeedSubscription session, CancellationToken token)
    {
        try
        {
            while (await reader.WaitToReadAsync(token).ConfigureAwait(false))
            {
                while (reader.TryRead(out var publish))
                {
                    try
                    {
                        PublishEvents(session, publish);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Live depth stream failed for session {SessionId}", session.SessionId);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    private static void PublishEvents(FeedSubscription session, FeedUpdate e)
    {
        var binding = session.Binding;
        if (binding is null)
        {
            return;
        }

        // Updates produced before the session's generation changed are stale and are ignored.
        if (e.Generation != session.Generation)
        {
            return;
        }

        var snapshot = e.Depth;
        if (snapshot is not null)
        {
            // Depth is discarded when no depth levels are subscribed; a depth update never carries
            // prints, so returning here skips nothing.
            if (session.DepthSubscribedLevels == 0)
            {
                return;
            }

            // Only the newest snapshot is kept; the timer loop picks it up, so intermediate
            // snapshots between ticks are never broadcast.
            session.LatestDepth = snapshot;
            if (binding.AlgorithmConsumesDepth)
            {
                binding.DispatchDepth?.Invoke(snapshot);
            }
            return;
        }

        var prints = e.Prints;
        if (prints is null || prints.Count <= 0)
        {
            return;
        }

        // Recording prints for the UI and dispatching them to the algorithm are independent, so
        // the algorithm still gets trades when the UI trade subscription is off.
        if (session.TradesSubscribed)
        {
            session.OnTradePrintsReceived(prints);
        }
        if (binding.AlgorithmConsumesTrades)
        {
            binding.DispatchTrades?.Invoke(prints);
        }
    }

    /// <summary>
    /// The last-sent snapshots and emit timestamps are locals, so each loop instance keeps its own
    /// throttling state. Zero timestamps let the first snapshot go out on the first tick.
    /// </summary>
    private async Task PublishMarketDataLoopAsync(FeedSubscription session, CancellationToken token)
    {
        using var timer = new PeriodicTimer(BroadcastInterval);

        DepthSnapshot? lastDepth = null;
        double minDepthWaitTicks = 0;
        long lastDepthEmittedAt = 0;

        MarketByOrderSnapshot? lastMarketByOrder = null;
        double minMarketByOrderWaitTicks = 0;
        long lastMarketByOrderEmittedAt = 0;

        long lastOrderFlowVersion = -1;
        long lastOrderFlowEmittedAt = 0;

        try
        {
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                try
                {
                    var binding = session.Binding;
                    if (binding is null || _webSocketHandler is null) continue;

                    var now = Stopwatch.GetTimestamp();

                    var depth = session.LatestDepth;
                    // Example: a configured rate of 30 Hz clamps to 10, so depth waits Frequency /
                    // 10 ticks (100 ms); a rate of 0.2 clamps to 0.5, giving a 2-second gap.
                    minDepthWaitTicks = Stopwatch.Frequency / Math.Clamp(_maxRateProvider(), 0.5, MaxDepthRateHz);
                    // Change is detected by object identity: a newly stored snapshot counts as new
                    // even if its contents match, and the same instance is never sent twice.
                    if (depth is not null && !ReferenceEquals(depth, lastDepth) && now - lastDepthEmittedAt >= minDepthWaitTicks)
                    {
                        lastDepth = depth;
                        lastDepthEmittedAt = now;
                        await _webSocketHandler.BroadcastLiveDepthAsync(
                            ToMessage(binding, depth, session.EffectiveLevels)).ConfigureAwait(false);
                    }

                    // When market-by-order is not subscribed the value is treated as absent, so a
                    // leftover snapshot is not broadcast.
                    var marketByOrder = session.MarketByOrderSubscribed
                        ? session.LatestMarketByOrder
                        : null;

                    minMarketByOrderWaitTicks = Stopwatch.Frequency / Math.Clamp(_maxRateProvider(), 0.5, MaxMarketByOrderRateHz);
                    if (marketByOrder is not null &&
                        !ReferenceEquals(marketByOrder, lastMarketByOrder) &&
                        now - lastMarketByOrderEmittedAt >= minMarketByOrderWaitTicks)
                    {
                        lastMarketByOrder = marketByOrder;
                        lastMarketByOrderEmittedAt = now;
                        await _webSocketHandler.BroadcastLiveMarketByOrderAsync(
                            ToMessage(binding, marketByOrder, session.EffectiveLevels, session.EffectiveOrdersPerLevel)).ConfigureAwait(false);
                    }

                    var prints = session.RecentTradePrints(MaxPrintsPerMessage);
                    if (prints.Count > 0 && session.UiTradePrints)
                    {
                        await _webSocketHandler.BroadcastLiveTradePrintsAsync(new LiveTradePrintsWsMessage
                        {
                            SessionId = binding.SessionId,
                            Symbol = binding.Symbol,
                            Prints = prints
                        }).ConfigureAwait(false);
                    }

                    if (session.UiOrderFlow)
                    {
                        var aggregator = session.Aggregator;
                        // Order flow is sent only when the aggregator version has changed and the
                        // interval, which depends on the current cell count, has elapsed.
                        if (aggregator is not null && session.TradesSubscribed)
                        {
                            var currentVersion = aggregator.Version;
                            var emitInterval = GetOrderFlowEmitInterval(aggregator.CellCount);
                            if (currentVersion != lastOrderFlowVersion &&
                                Stopwatch.GetElapsedTime(lastOrderFlowEmittedAt, now) >= emitInterval)
                            {
                                lastOrderFlowVersion = currentVersion;
                                lastOrderFlowEmittedAt = now;
                                var msg = ToMessage(binding, aggregator);
                                await _webSocketHandler.BroadcastLiveOrderFlowAsync(new LiveOrderFlowWsMessage
                                {
                                    SessionId = msg.SessionId,
                                    Symbol = msg.Symbol,
                                    Timeframe = msg.Timeframe,
                                    TickSize = msg.TickSize,
                                    Synthetic = msg.Synthetic,
                                    SizeScale = msg.SizeScale,
                                    SessionProfile = msg.SessionProfile,
                                    Bars = msg.Bars
                                }).ConfigureAwait(false);
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogDebug(ex, "Live WebSocket updates failed for session {SessionId}", session.SessionId);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>Unsubscribes from the broker depth feed for a session.</summary>
    private async Task UnsubscribeDepthStreamAsync(ILiveBrokerDepthStream depthStream, LiveMarketDepthBinding binding, FeedSubscription session)
    {
        try
        {
            // The five-second timeout keeps teardown from waiting on an unresponsive broker;
            // failures are logged rather than rethrown.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await depthStream.UnsubscribeDepthAsync(binding.SymbolId, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to unsubscribe live market data for session {SessionId}", session.SessionId);
        }
    }

    /// <summary>Unsubscribes from the broker market-by-order feed for a session.</summary>
    private async Task UnsubscribeMarketByOrderStreamAsync(ILiveBrokerMarketByOrderStream marketByOrderStream, LiveMarketDepthBinding binding, FeedSubscription session)
    {
        try
        {
            // Same bounded timeout and log-only failure handling as the depth unsubscribe.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await marketByOrderStream.UnsubscribeMarketByOrderAsync(binding.SymbolId, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to unsubscribe live market data for session {SessionId}", session.SessionId);
        }
    }

    /// <summary>Unsubscribes from the broker trade-print feed for a session.</summary>
    private async Task UnsubscribeTradePrintStreamAsync(ILiveBrokerTradePrintStream tradePrintStream, LiveMarketDepthBinding binding, FeedSubscription session)
    {
        try
        {
            // Same bounded timeout and log-only failure handling as the depth unsubscribe.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await tradePrintStream.UnsubscribeTradePrintsAsync(binding.SymbolId, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to unsubscribe live market data for session {SessionId}", session.SessionId);
        }
    }

    /// <summary>
    /// Keeps the first levelLimit levels and the first orderLimit orders of each, in their input
    /// order. Example: 30 levels with a limit of 20 give 20 DTOs; a limit of zero gives an empty
    /// list.
    /// </summary>
    internal static List<LiveMarketByOrderLevelDto> BuildMarketByOrderLevels(
        IReadOnlyList<MarketByOrderLevel> levels,
        int levelLimit,
        int orderLimit)
    {
        var levelCount = Math.Min(levels.Count, levelLimit);
        var result = new List<LiveMarketByOrderLevelDto>(levelCount);

        for (var levelIndex = 0; levelIndex < levelCount; levelIndex++)
        {
            var level = levels[levelIndex];
            var orderCount = Math.Min(level.Orders.Count, orderLimit);
            var orders = new List<LiveBrokerMarketByOrderEntryDto>(orderCount);
            for (var orderIndex = 0; orderIndex < orderCount; orderIndex++)
            {
                var order = level.Orders[orderIndex];
                orders.Add(new LiveBrokerMarketByOrderEntryDto
                {
                    OrderId = order.OrderId,
                    Size = order.Size,
                    QueuePriority = orderIndex,
                    IsOwn = order.IsOwn
                });
            }

            result.Add(new LiveMarketByOrderLevelDto
            {
                Price = level.Price,
                TotalSize = level.TotalSize,
                TotalOrders = Math.Max(level.TotalOrders, level.Orders.Count),
                Orders = orders
            });
        }

        return result;
    }
}
