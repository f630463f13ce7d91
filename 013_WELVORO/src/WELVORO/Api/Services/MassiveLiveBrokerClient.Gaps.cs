/*
 * Presents the Massive market-data service as a live broker client that streams quotes and trades
 * but never trades. Tickers are registered on demand by GetSymbolIdAsync, which hands out numeric
 * ids and keeps a SymbolState for each; every other call looks its id up through Family. With a
 * shared WebSocket feed loop, the loop's quote, trade and minute-aggregate events arrive in
 * OnQuote, OnTrade and OnAggregate, are matched back to a registered ticker and republished as
 * spot events and trade-print batches. Without one, the client runs in REST mode and trade prints
 * come from polling. Order, margin and position calls throw, and the history calls answer with
 * empty lists.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Massive;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

/// <summary>
/// The fields, constructor and broker surface of the Massive live client: a
/// market-data venue over the library's MassiveDataService and the shared WebSocket feed loop. It
/// holds no account and takes no orders.
/// </summary>
public sealed partial class MassiveLiveBrokerClient
{
    /// <summary>The largest gap a delayed feed waits for before it gives up.</summary>
    internal static readonly TimeSpan MaximumDelayedFeedLag = TimeSpan.FromMinutes(20);

    private readonly object _lifecycleSync = new();
    private readonly CancellationTokenSource _lifetimeCts = new();
    private readonly SemaphoreSlim _dataWebSocketSemaphore = new(1, 1);
    /// <summary>
    /// Keyed by the ids handed out in GetSymbolIdAsync; _symbolIds is the reverse lookup from
    /// ticker to id, case-insensitive.
    /// </summary>
    private readonly ConcurrentDictionary<long, SymbolState> _families = new();
    private readonly ConcurrentDictionary<string, long> _symbolIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _streamedSymbols = new(StringComparer.Ordinal);
    /// <summary>
    /// Being listed here is what lets OnQuote publish a symbol's quotes; SubscribeSpotsAsync adds
    /// the entries.
    /// </summary>
    private readonly ConcurrentDictionary<long, SymbolSubscription> _subscribedQuoteSymbolIds = new();
    /// <summary>
    /// Holds the last subscription error for each symbol; a later successful subscription removes
    /// the entry.
    /// </summary>
    private readonly ConcurrentDictionary<long, Exception> _quoteSubscriptionFailures = new();
    private readonly ConcurrentDictionary<long, Exception> _tradeSubscriptionFailures = new();
    /// <summary>
    /// UnsubscribeTradePrintsAsync removes and cancels any entry for its symbol.
    /// </summary>
    private readonly ConcurrentDictionary<long, SymbolSubscription> _tradePolls = new();
    private readonly ConcurrentDictionary<long, SymbolSubscription> _aggregatePolls = new();
    private readonly ConcurrentDictionary<long, SortedDictionary<DateTime, MassiveAggregateBar>> _aggregateCache = new();
    private readonly ConcurrentDictionary<long, LiveBrokerMarketDataFault> _continuityFaults = new();

    static MassiveLiveBrokerClient()
    {
        // Session times are worked out in US Eastern time through the IANA zone id, so the zone
        // rules decide summer time, not a fixed offset.
        MassiveWebSocketContinuityTimeout = TimeSpan.FromSeconds(30);
        AggregateRetentionWindow = TimeSpan.FromDays(3);
        EasternTimeZone = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
        SessionStartTimeOfDay = new TimeSpan(9, 30, 0);
        // The limit on delayed publication reuses the 20-minute MaximumDelayedFeedLag.
        DelayedPublicationMaximumLag = MaximumDelayedFeedLag;
    }

    /// <summary>A client on the REST transport, with no WebSocket stream.</summary>
    public MassiveLiveBrokerClient(
        MassiveApiConfiguration configuration,
        string dataDirectory,
        ILoggerFactory loggerFactory,
        HttpMessageHandler? httpMessageHandler = null)
        : this(configuration, dataDirectory, loggerFactory, httpMessageHandler, null, null, null)
    {
    }

    /// <summary>A client on a feed loop shared per key and stream; releaseQuoteReference returns its lease.</summary>
    internal MassiveLiveBrokerClient(
        MassiveApiConfiguration configuration,
        string dataDirectory,
        ILoggerFactory loggerFactory,
        HttpMessageHandler? httpMessageHandler,
        WebSocketFeedLoop? feedLoop,
        Action? releaseQuoteReference,
        TimeProvider? timeProvider)
    {
        _configuration = configuration;
        TimeProviders = timeProvider ?? TimeProvider.System;
        _dataService = new MassiveDataService(configuration, dataDirectory, loggerFactory, httpMessageHandler);
        // With no feed loop, both fields stay null despite the null-forgiving operators, and the
        // client works in REST mode.
        _feedLoop = feedLoop!;
        _quoteClient = feedLoop?.Client!;
        // When the caller supplies no release action, releasing disposes the feed loop itself; in
        // REST mode the default action does nothing.
        _releaseQuoteReference = releaseQuoteReference ?? (() => feedLoop?.Dispose());
        _logger = loggerFactory.CreateLogger<MassiveLiveBrokerClient>();
        _quoteMode = feedLoop is null ? "rest" : "websocket";
        // In REST mode there is no feed to listen to, so no handlers are attached.
        if (_quoteClient is null)
        {
            return;
        }

        _quoteClient.QuoteReceived += OnQuote;
        _quoteClient.TradeReceived += OnTrade;
        _quoteClient.MinuteAggregateReceived += OnAggregate;
    }

    private bool UsesDelayedStockRest => _configuration.UseDelayedWebSocket;

    /// <summary>
    /// In REST mode the client counts as connected once ConnectAsync has run and it is not
    /// disposed; in WebSocket mode the shared quote client must also be connected.
    /// </summary>
    public bool IsConnected => !_disposed && _quoteStarted && (_quoteMode != "websocket" || _quoteClient.IsConnected);

    /// <summary>A market-data venue has no account.</summary>
    public long AccountId => 0;

    /// <summary>
    /// The spot and trade-print events store their handlers in the delegates that OnQuote, OnTrade
    /// and PollTradeTicksAsync invoke.
    /// </summary>
    public event EventHandler<ProtoOASpotEvent>? SpotEventReceived { add => _onSpotEvent += value; remove => _onSpotEvent -= value; }

    /// <summary>Never raised: the venue executes nothing.</summary>
    public event EventHandler<ProtoOAExecutionEvent>? ExecutionEventReceived { add { } remove { } }

    /// <summary>Never raised: the venue executes nothing.</summary>
    public event EventHandler<ProtoOAOrderErrorEvent>? OrderErrorEventReceived { add { } remove { } }

    public event EventHandler<LiveBrokerMarketDataFault>? MarketDataStreamFaulted { add => _onMarketDataFault += value; remove => _onMarketDataFault -= value; }

    public event EventHandler<TradePrintBatch>? TradePrintsReceived { add => _onTradePrintBatch += value; remove => _onTradePrintBatch -= value; }

    /// <summary>
    /// Opens no connection. It only marks the client as started, which IsConnected requires; a
    /// disposed client throws.
    /// </summary>
    public Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _quoteStarted = true;
        return Task.CompletedTask;
    }

    public Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new ProtoOAReconcileRes());

    /// <summary>Registers the ticker under the next symbol id, or answers its id.</summary>
    public Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken cancellationToken = default)
    {
        // Tickers are normalized before the lookup, so " aapl " and "AAPL" share one id. A new
        // ticker gets the next counter value and a SymbolState with the configured default asset
        // family. The result is never null.
        var ticker = symbolName.Trim().ToUpperInvariant();
        var id = _symbolIds.GetOrAdd(ticker, _ =>
        {
            var next = Interlocked.Increment(ref _watchDescriptorIdentity);
            _families[next] = new SymbolState(next, ticker, _configuration.DefaultAssetFamily);
            return next;
        });
        return Task.FromResult<long?>(id);
    }

    public Task<string?> GetSymbolNameAsync(long symbolId, CancellationToken cancellationToken = default) =>
        Task.FromResult(_families.TryGetValue(symbolId, out var family) ? family.Ticker : null);

    public async Task SubscribeSpotsAsync(IEnumerable<long> symbolIds, bool includeTimestamp = true, CancellationToken cancellationToken = default)
    {
        foreach (var symbolId in symbolIds)
        {
            // An unregistered id throws here, outside the try, so it is not recorded as a
            // subscription failure. The loop stops at the first failing symbol, and the earlier
            // ones stay subscribed.
            var family = Family(symbolId);
            try
            {
                // Only WebSocket mode subscribes a stream key ("Q.AAPL" for AAPL); in REST mode
                // the symbol is just marked as subscribed.
                if (_quoteMode == "websocket")
                {
                    await SubscribeSymbolsAsync(family, [QuoteStreamKey(family)], cancellationToken, true).ConfigureAwait(false);
                }

                _quoteSubscriptionFailures.TryRemove(symbolId, out _);
                // TryAdd keeps the existing entry when the symbol is already subscribed.
                _subscribedQuoteSymbolIds.TryAdd(symbolId, new SymbolSubscription(CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token), Task.CompletedTask));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The error is kept for the symbol and rethrown; cancellations are neither caught
                // nor recorded.
                _quoteSubscriptionFailures[symbolId] = ex;
                throw;
            }
        }
    }

    public async Task SubscribeTradePrintsAsync(long symbolId, CancellationToken cancellationToken = default)
    {
        var family = Family(symbolId);
        try
        {
            // WebSocket mode subscribes the "T." key; REST mode starts fetching trade ticks
            // through StartTradeFetchAsync instead.
            if (_quoteMode == "websocket")
            {
                await SubscribeSymbolsAsync(family, [TradeStreamKey(family)], cancellationToken, true).ConfigureAwait(false);
            }
            else
            {
                await StartTradeFetchAsync(family, cancellationToken).ConfigureAwait(false);
            }

            _tradeSubscriptionFailures.TryRemove(symbolId, out _);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _tradeSubscriptionFailures[symbolId] = ex;
            throw;
        }
    }

    public async Task UnsubscribeTradePrintsAsync(long symbolId, CancellationToken cancellationToken = default)
    {
        var family = Family(symbolId);
        if (_quoteMode == "websocket")
        {
            await UnsubscribeSymbolsAsync([TradeStreamKey(family)], cancellationToken).ConfigureAwait(false);
        }

        // Runs whichever mode the client is in, so any REST poll for the symbol is cancelled.
        if (_tradePolls.TryRemove(symbolId, out var poll))
        {
            poll.Cancellation.Cancel();
        }
    }

    public async IAsyncEnumerable<TradePrint> GetTradeTicksAsync(long symbolId, long fromTimestamp, long toTimestamp, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var family = Family(symbolId);
        // The millisecond bounds become UTC times. All ticks in the range are fetched in one REST
        // call before the first yield, with the delayed-feed setting passed along.
        var ticks = await _dataService.GetLiveTradeTicksAsync(
            family.Ticker,
            DateTimeOffset.FromUnixTimeMilliseconds(fromTimestamp).UtcDateTime,
            DateTimeOffset.FromUnixTimeMilliseconds(toTimestamp).UtcDateTime,
            cancellationToken,
            UsesDelayedStockRest).ConfigureAwait(false);
        foreach (var tick in ticks)
        {
            if (ToTradePrint(symbolId, tick) is { } print)
            {
                yield return print;
            }
        }
    }

    public Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<ProtoOAOrder>>([]);

    public Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<ProtoOADeal>>([]);

    /// <summary>
    /// The expression body throws as the method is called, so the caller meets the
    /// NotSupportedException at the call itself, not when awaiting a task.
    /// </summary>
    public Task<ProtoOAExpectedMarginRes> GetExpectedMarginAsync(long symbolId, IReadOnlyCollection<long> volumeLots, CancellationToken cancellationToken) =>
        throw NotExecuting();

    public Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(long symbolId, ProtoOATradeSide side, long volume, string? label = null, string? comment = null, BrokerEntryProtection? entryProtection = null, bool? enableExtendedHours = null, CancellationToken cancellationToken = default) =>
        throw NotExecuting();

    public Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(long symbolId, ProtoOAOrderType orderType, ProtoOATradeSide side, long volume, double? limitPrice = null, double? stopPrice = null, string? label = null, string? comment = null, BrokerEntryProtection? entryProtection = null, bool? enableExtendedHours = null, CancellationToken cancellationToken = default) =>
        throw NotExecuting();

    public Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(long positionId, double? stopLoss = null, double? takeProfit = null, bool clearStopLoss = false, bool clearTakeProfit = false, CancellationToken cancellationToken = default) =>
        throw NotExecuting();

    public Task ResetSimulationStateAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    private static NotSupportedException NotExecuting() => new("Massive is a market-data venue and executes no orders.");

    /// <summary>The Eastern market day a UTC time falls on.</summary>
    internal static DateTime EasternMarketDay(DateTime utc) =>
        DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), EasternTimeZone).Date, DateTimeKind.Utc);

    /// <summary>The feed time as wall time: a UTC time, kind set.</summary>
    internal static DateTime FeedTimeAsWallTime(DateTime feedTimeUtc) => DateTime.SpecifyKind(feedTimeUtc, DateTimeKind.Utc);

    /// <summary>The close of the session a bar of the timeframe stands in; daily bars close at 16:00 ET.</summary>
    internal static DateTime? GetSessionCloseUtc(Timeframe timeframe, DateTime timestampUtc)
    {
        // Intraday timeframes and weekend days have no session close and yield null. Otherwise the
        // close is 16:00 Eastern, which is 21:00 UTC in winter and 20:00 UTC in summer.
        var day = EasternMarketDay(timestampUtc);
        return timeframe.IsIntraday || !IsMarketDate(day) ? null : GetSessionEndUtc(day);
    }

    private static DateTime? GetCompletionTimestampUtc(Timeframe timeframe, DateTime timestampUtc) =>
        GetSessionCloseUtc(timeframe, timestampUtc);

    private static bool IsMarketDate(DateTime date) => date.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);

    /// <summary>
    /// The date from EasternMarketDay carries Kind UTC, and ConvertTimeToUtc rejects a UTC-kind
    /// time paired with an Eastern source zone, so the kind is first reset to Unspecified.
    /// </summary>
    private static DateTime GetSessionEndUtc(DateTime sessionDate) =>
        TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(sessionDate.Date + new TimeSpan(16, 0, 0), DateTimeKind.Unspecified), EasternTimeZone);

    /// <summary>
    /// 9:30 Eastern becomes 14:30 UTC in winter and 13:30 UTC in summer.
    /// </summary>
    private static DateTime GetSessionStartUtc(DateTime sessionDate) =>
        TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(sessionDate.Date + SessionStartTimeOfDay, DateTimeKind.Unspecified), EasternTimeZone);

    /// <summary>The latest market day on or before the UTC time.</summary>
    private static Task<DateTime> GetMarketDateAsync(DateTime utc, CancellationToken cancellationToken)
    {
        // A weekend day steps back to the Friday before: a UTC time that is still Sunday in
        // Eastern time yields Friday, and a weekday comes back unchanged.
        var day = EasternMarketDay(utc);
        while (!IsMarketDate(day))
        {
            day = day.AddDays(-1);
        }

        return Task.FromResult(day);
    }

    private static string QuoteStreamKey(SymbolState family) => "Q." + family.Ticker;

    private static string TradeStreamKey(SymbolState family) => "T." + family.Ticker;

    /// <summary>
    /// Throws for any id not registered through GetSymbolIdAsync, so every symbol call needs that
    /// registration first.
    /// </summary>
    private SymbolState Family(long symbolId) =>
        _families.TryGetValue(symbolId, out var family)
            ? family
            : throw new InvalidOperationException($"The symbol {symbolId} is not registered with Massive Data.");

    /// <summary>
    /// Null for a ticker this client never registered, which makes the feed handlers ignore that
    /// ticker's events.
    /// </summary>
    private SymbolState? FamilyOf(string ticker) =>
        _symbolIds.TryGetValue(ticker, out var id) && _families.TryGetValue(id, out var family) ? family : null;

    /// <summary>
    /// Handlers run synchronously on the thread raising the feed event, and their exceptions reach
    /// that caller; with no handlers, nothing happens.
    /// </summary>
    private void PublishMassiveEvent<T>(EventHandler<T>? handlers, T value) => handlers?.Invoke(this, value);

    private void ReleaseQuoteClient()
    {
        if (_quoteClient is null)
        {
            return;
        }

        // The handlers are detached before the lease is returned, so a feed loop that outlives
        // this client stops calling into it.
        _quoteClient.QuoteReceived -= OnQuote;
        _quoteClient.TradeReceived -= OnTrade;
        _quoteClient.MinuteAggregateReceived -= OnAggregate;
        _releaseQuoteReference();
    }

    private void OnQuote(object? sender, MassiveQuoteTick tick)
    {
        // Quotes are dropped for unregistered tickers and for symbols without a spot subscription.
        if (FamilyOf(tick.Ticker) is not { } family || !_subscribedQuoteSymbolIds.ContainsKey(family.SymbolId))
        {
            return;
        }

        var timestampMs = new DateTimeOffset(DateTime.SpecifyKind(tick.TimestampUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        // The ordering check and the update of the last-quote fields happen under the symbol's
        // lock, so concurrent ticks cannot interleave; the events are raised only after the lock
        // is released.
        lock (family.Sync)
        {
            if (HasOlderSnapshot(family, tick, timestampMs))
            {
                return;
            }

            family.LastSpotTimestampMs = timestampMs;
            family.LastQuoteSequence = tick.SequenceNumber;
            family.LastQuoteSipNanoseconds = tick.SipTimestampNanoseconds;
        }

        PublishMassiveEvent(_quoteTickReceivedSubscribers, (tick, false));
        // Prices are scaled by 100,000 and rounded to even: a bid of 187.25 becomes 18,725,000,
        // and 1.234565 becomes 123,456.
        PublishMassiveEvent(_onSpotEvent, new ProtoOASpotEvent
        {
            SymbolId = family.SymbolId,
            Bid = (ulong)Math.Round(tick.BidPrice * 100_000m),
            Ask = (ulong)Math.Round(tick.AskPrice * 100_000m),
            Timestamp = timestampMs,
        });
    }

    private void OnTrade(object? sender, MassiveTradeTick tick)
    {
        // Unlike quotes, trades need no subscription: any trade for a registered ticker is
        // published, each as a batch of one print.
        if (FamilyOf(tick.Ticker) is not { } family)
        {
            return;
        }

        PublishMassiveEvent(_tradeTickReceivedSubscribers, (tick, false));
        if (ToTradePrint(family.SymbolId, tick) is { } print)
        {
            PublishMassiveEvent(_onTradePrintBatch, new TradePrintBatch(family.SymbolId, [print]));
        }
    }

    private void OnAggregate(object? sender, MassiveAggregateBar bar)
    {
        if (FamilyOf(bar.Ticker) is { } family)
        {
            RefreshLastMinuteAggregate(family, bar);
        }
    }

    /// <summary>Polls the REST trade ticks after sinceUtc and hands each new batch on as trade prints.</summary>
    private async Task PollTradeTicksAsync(SymbolState family, DateTime sinceUtc, CancellationToken cancellationToken)
    {
        // The cursor starts at sinceUtc and moves to each accepted tick's time. Only ticks
        // strictly after it pass, so a tick fetched again by the next poll is not published twice;
        // a tick at the cursor's exact time, or older than one already accepted, is skipped.
        var cursor = sinceUtc;
        while (!cancellationToken.IsCancellationRequested)
        {
            var now = TimeProviders.GetUtcNow().UtcDateTime;
            var ticks = await _dataService.GetLiveTradeTicksAsync(family.Ticker, cursor, now, cancellationToken, UsesDelayedStockRest).ConfigureAwait(false);
            var prints = new List<TradePrint>(ticks.Count);
            foreach (var tick in ticks)
            {
                if (tick.TimestampUtc > cursor && ToTradePrint(family.SymbolId, tick) is { } print)
                {
                    prints.Add(print);
                    cursor = tick.TimestampUtc;
                }
            }

            if (prints.Count > 0)
            {
                PublishMassiveEvent(_onTradePrintBatch, new TradePrintBatch(family.SymbolId, prints));
            }

            // Waits at least one second between polls, even when the configured interval is zero
            // or negative. The wait runs on TimeProviders, so a substituted provider controls it,
            // and cancellation ends it with an OperationCanceledException.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, _configuration.LiveAggregatePollingIntervalSeconds)), TimeProviders, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sync guards the last-quote fields that OnQuote checks and updates.
    /// </summary>
    private sealed class SymbolState(long symbolId, string ticker, string assetFamily)
    {
        public object Sync { get; } = new();
        public long SymbolId { get; } = symbolId;
        public string Ticker { get; } = ticker;
        public string AssetFamily { get; } = assetFamily;
        public MassiveAggregateBar? LastMinuteAggregate { get; set; }
        public long LastSpotTimestampMs { get; set; }
        public long? LastQuoteSequence { get; set; }
        public long? LastQuoteSipNanoseconds { get; set; }
    }

    /// <summary>
    /// SubscribeSpotsAsync stores an already completed task and a token source linked to the
    /// client's lifetime token.
    /// </summary>
    private sealed record SymbolSubscription(CancellationTokenSource Cancellation, Task PollingTask);
}
