using System.Threading.Channels;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;

namespace WELVORO.Api.Services;

/// <summary>
/// The live depth service's constructor, the subscription's state and broker handlers, and the
/// messages it broadcasts.
/// </summary>
public sealed partial class LiveMarketDepthService
{
    /// <summary>The publish loop wakes at the highest depth rate; the rate provider spaces the sends.</summary>
    private static readonly TimeSpan BroadcastInterval = TimeSpan.FromSeconds(1 / MaxDepthRateHz);

    public LiveMarketDepthService(WebSocketHandler webSocketHandler, ILogger<LiveMarketDepthService> logger, Func<double>? maxRateProvider = null)
    {
        _webSocketHandler = webSocketHandler;
        _logger = logger;
        _maxRateProvider = maxRateProvider ?? (() => MaxDepthRateHz);
    }

    public ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref _disposed, 1);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The extra fields of a session's live quote (the live service sends them with each quote).
    /// This service keeps no quote fields of its own for a session, so there are none.
    /// </summary>
    public IReadOnlyDictionary<string, decimal?>? GetQuoteFields(string sessionId) => null;

    /// <summary>
    /// A larger order-flow grid is sent less often: every 250 ms up to 2,000 cells, then 250 ms
    /// more for each further 2,000, at most 2 s.
    /// </summary>
    private static TimeSpan GetOrderFlowEmitInterval(int cellCount)
        => TimeSpan.FromMilliseconds(Math.Min(2000, 250 * (1 + Math.Max(0, cellCount - 1) / LiveOrderFlowAggregator.MaxCellsPerBar)));

    private static LiveDepthWsMessage ToMessage(LiveMarketDepthBinding binding, DepthSnapshot depth, int levels)
        => new()
        {
            SessionId = binding.SessionId,
            Symbol = binding.Symbol,
            TimestampUnixMilliseconds = depth.TimestampUnixMilliseconds,
            SizeScale = depth.SizeScale,
            Bids = depth.Bids.Take(levels).ToList(),
            Asks = depth.Asks.Take(levels).ToList(),
        };

    private static LiveMarketByOrderWsMessage ToMessage(LiveMarketDepthBinding binding, MarketByOrderSnapshot book, int levels, int ordersPerLevel)
        => new()
        {
            SessionId = binding.SessionId,
            Symbol = binding.Symbol,
            TimestampUnixMilliseconds = book.TimestampUnixMilliseconds,
            Bids = BuildMarketByOrderLevels(book.Bids, levels, ordersPerLevel),
            Asks = BuildMarketByOrderLevels(book.Asks, levels, ordersPerLevel),
        };

    private static LiveOrderFlowWsMessage ToMessage(LiveMarketDepthBinding binding, LiveOrderFlowAggregator aggregator)
    {
        var (bars, profile, sizeScale) = aggregator.Snapshot();
        return new LiveOrderFlowWsMessage
        {
            SessionId = binding.SessionId,
            Symbol = binding.Symbol,
            Timeframe = binding.Timeframe,
            TickSize = binding.TickSize,
            Synthetic = binding.SyntheticTradePrints,
            SizeScale = sizeScale,
            SessionProfile = profile,
            Bars = bars,
        };
    }

    private sealed partial class FeedSubscription
    {
        public FeedSubscription(string sessionId, LiveMarketDepthBinding binding)
        {
            _sessionId = sessionId;
            _publisherBinding = binding;
            _channel = Channel.CreateBounded<FeedUpdate>(new BoundedChannelOptions(IngressChannelCapacity) { FullMode = BoundedChannelFullMode.DropOldest });
            _aggregator = new LiveOrderFlowAggregator(binding.EntryTimeResolver, binding.EntryDateResolver);
        }

        public string SessionId => _sessionId;
        public LiveMarketDepthBinding? Binding => _publisherBinding;
        public long Generation => Interlocked.Read(ref _depthGeneration);
        public int DepthSubscribedLevels => _depthSubscribedLevels;
        public DepthSnapshot? LatestDepth { get => Volatile.Read(ref _latestDepth); set => Volatile.Write(ref _latestDepth, value); }
        public MarketByOrderSnapshot? LatestMarketByOrder => Volatile.Read(ref _latestMarketByOrder);
        public bool TradesSubscribed => _tradesSubscribed;
        public bool MarketByOrderSubscribed => _marketByOrderSubscribed;
        public bool SupportsMarketByOrder => _supportsMarketByOrder;
        public LiveOrderFlowAggregator? Aggregator => _aggregator;
        public int UiRefs => Volatile.Read(ref _uiRefs);
        public int UiMarketByOrderRefs => Volatile.Read(ref _uiMarketByOrderRefs);
        public bool UiTradePrints => Volatile.Read(ref _uiTradeRefs) > 0;
        public bool UiOrderFlow => Volatile.Read(ref _uiOrderFlowRefs) > 0;
        public int EffectiveLevels => Math.Clamp(_requestedLevels > 0 ? _requestedLevels : DefaultLevels, 1, LiveBrokerMarketDataLimits.MaximumDepthLevels);
        public int EffectiveOrdersPerLevel => Math.Clamp(_requestedOrdersPerLevel > 0 ? _requestedOrdersPerLevel : DefaultMaxOrdersPerLevel, 1, MaximumOrdersPerLevel);

        /// <summary>Takes up to max of the prints waiting for display, oldest first.</summary>
        public IReadOnlyList<TradePrint> RecentTradePrints(int max)
        {
            lock (_gate)
            {
                var prints = new List<TradePrint>(Math.Min(max, _displayQueue.Count));
                while (prints.Count < max && _displayQueue.TryDequeue(out var print))
                    prints.Add(print);
                return prints;
            }
        }

        /// <summary>A depth update of the bound symbol is queued with the current generation.</summary>
        private void OnDepthUpdated(object? sender, DepthSnapshot snapshot)
        {
            if (Binding is { } binding && snapshot.SymbolId == binding.SymbolId)
                Enqueue(new FeedUpdate(snapshot, null, Generation));
        }

        /// <summary>A print batch of the bound symbol is queued; the publish loop hands it on.</summary>
        private void OnTradePrintsReceived(object? sender, TradePrintBatch batch)
        {
            if (Binding is { } binding && batch.SymbolId == binding.SymbolId && batch.Prints.Count > 0)
                Enqueue(new FeedUpdate(null, batch.Prints, Generation));
        }

        private void OnMarketByOrderUpdated(object? sender, MarketByOrderSnapshot snapshot)
        {
            if (Binding is { } binding && snapshot.SymbolId == binding.SymbolId && _marketByOrderSubscribed)
                Volatile.Write(ref _latestMarketByOrder, snapshot);
        }

        /// <summary>A full ingress queue drops its oldest update and marks the feed degraded.</summary>
        private void Enqueue(FeedUpdate update)
        {
            if (_disposed)
                return;
            if (_channel.Reader.Count >= IngressChannelCapacity)
            {
                Interlocked.Increment(ref _ingressOverflowCount);
                _isDegraded = true;
            }
            _channel.Writer.TryWrite(update);
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            if (_depthStream is not null)
                _depthStream.DepthUpdated -= OnDepthUpdated;
            if (_tradePrintStream is not null)
                _tradePrintStream.TradePrintsReceived -= OnTradePrintsReceived;
            if (_marketByOrderStream is not null)
                _marketByOrderStream.MarketByOrderUpdated -= OnMarketByOrderUpdated;
            _channel.Writer.TryComplete();
            _cancellation.Cancel();
            _linkedCancellation?.Dispose();
            _cancellation.Dispose();
            _bindingGate.Dispose();
        }
    }
}
