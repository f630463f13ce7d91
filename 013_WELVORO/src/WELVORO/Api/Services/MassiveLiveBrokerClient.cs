/*
 * Adapts Massive market data (websocket streams plus REST trade history) to the broker-neutral
 * live interfaces, keeping per-symbol state in SymbolState families. Subscribe and unsubscribe
 * calls share the _streamedSymbols map under a semaphore, which records whether each stream uses
 * the full-quality or lightweight feed. Trade polling runs as tasks with cancellation linked to
 * the lifetime token. Quote, trade and aggregate updates change family state under the family's
 * lock, and are then republished to the internal subscriber events. Dispose cancels everything
 * under the lifecycle lock, then waits for the polling tasks before releasing the quote client and
 * data service.
 */
using System.Collections.Concurrent;
using WELVORO.Core;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Massive;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;
using WalkForwardAudit;
using MassiveQuoteApiClient = WELVORO.Massive.MassiveWebSocketClient;

namespace WELVORO.Api.Services;

/// <summary>
/// Broker-neutral live adapter backed by Massive market data streams.
/// </summary>
public sealed partial class MassiveLiveBrokerClient : ILiveBrokerClient, IDisposable, ILiveBrokerTradeTickHistory, ILiveBrokerTradePrintStream, ILiveBrokerMarketDataContinuitySource {
    internal const string ContinuityLostMessage =
        "MASSIVE_WEBSOCKET_CONTINUITY_LOST";

    private const int OrderlyCloseWaitMilliseconds = 84;

    internal static readonly TimeSpan MassiveWebSocketContinuityTimeout;

    private readonly MassiveApiConfiguration _configuration;
    private readonly TimeProvider TimeProviders;
    private readonly MassiveDataService _dataService;
    private readonly WebSocketFeedLoop _feedLoop;
    private readonly MassiveQuoteApiClient _quoteClient;
    private readonly Action _releaseQuoteReference;
    private readonly ILogger<MassiveLiveBrokerClient> _logger;
    private readonly string _quoteMode;
    /// <summary>
    /// Feed markers stored as values in _streamedSymbols. Code compares against FullQualityFeed
    /// only, so any other value is handled as a lightweight stream.
    /// </summary>
    private const byte FullQualityFeed = 0;
    private const byte LightweightFeed = 1;
    private long _watchDescriptorIdentity;
    /// <summary>
    /// Set only under _lifecycleSync, but read without that lock by the subscribe paths, hence
    /// volatile.
    /// </summary>
    private volatile bool _disposed;
    private volatile bool _quoteStarted;
    private EventHandler<ProtoOASpotEvent>? _onSpotEvent;
    private EventHandler<LiveBrokerMarketDataFault>? _onMarketDataFault;
    private EventHandler<TradePrintBatch>? _onTradePrintBatch;
    private long _continuityGeneration;
    private volatile bool _continuityLost;
    internal static readonly TimeSpan AggregateRetentionWindow;
    private static readonly TimeZoneInfo EasternTimeZone;
    private static readonly TimeSpan SessionStartTimeOfDay;
    private static readonly TimeSpan DelayedPublicationMaximumLag;
    private EventHandler<(MassiveQuoteTick Tick, bool Snapshot)>? _quoteTickReceivedSubscribers;
    private EventHandler<(MassiveTradeTick Tick, bool Snapshot)>? _tradeTickReceivedSubscribers;
    private EventHandler<(MassiveAggregateBar Bar, bool Force)>? _aggregateBarReceivedSubscribers;

    /// <summary>
    /// Despite its name, this sets nothing: it only checks that the requested quote and trade
    /// subscriptions are live and throws InvalidOperationException otherwise. In websocket mode it
    /// checks the socket connection and the streamed-symbol keys. In other modes it checks the
    /// failure maps and the subscription and poll maps.
    /// </summary>
    internal void SetSubscribedForTesting(long symbolId, bool quote, bool trade) {
        if (!_families.TryGetValue(symbolId, out var family)) {
            throw new InvalidOperationException($"The symbol {symbolId} is not registered with Massive Data.");
        }

        if (_quoteMode == "websocket") {
            var client = _quoteClient;
            if (client is not { IsConnected: true }) {
                throw new InvalidOperationException($"The Massive quote socket is not connected while replaying the symbol {symbolId} quote subscription for {family.Ticker}.");
            }

            if (quote && !_streamedSymbols.ContainsKey(QuoteStreamKey(family))) {
                throw new InvalidOperationException($"The Massive quote socket is not connected while replaying the symbol {symbolId} quote subscription for {family.Ticker}.");
            }

            if (trade && !_streamedSymbols.ContainsKey(TradeStreamKey(family))) {
                throw new InvalidOperationException($"The Massive quote socket is not connected while replaying the symbol {symbolId} quote subscription for {family.Ticker}.");
            }

            return;
        }

        // A recorded failure fails the check even when the symbol is still in the subscription
        // map. That failure becomes the inner exception, which is null when the symbol is merely
        // absent.
        if (quote &&
            (_quoteSubscriptionFailures.TryGetValue(symbolId, out var quoteFailure) ||
             !_subscribedQuoteSymbolIds.ContainsKey(symbolId))) {
            throw new InvalidOperationException($"The symbol {symbolId} does not have an active quote subscription for {family.Ticker}.", quoteFailure);
        }

        if (trade &&
            (_tradeSubscriptionFailures.TryGetValue(symbolId, out var tradeFailure) ||
             !_tradePolls.ContainsKey(symbolId))) {
            throw new InvalidOperationException($"The symbol {symbolId} does not have an active trade-tick subscription for {family.Ticker}.", tradeFailure);
        }
    }

    /// <summary>
    /// Drops prints with a non-positive price or size by returning null. Size is stored as a
    /// fixed-point integer, with SizeScale carrying the 1e9 factor so consumers can decode it.
    /// SpecifyKind forces UTC, so a tick timestamp of Unspecified kind is not shifted by a local
    /// offset.
    /// </summary>
    internal static TradePrint? ToTradePrint(long symbolId, MassiveTradeTick tick) {
        if (tick.Price <= 0m || tick.Size <= 0m) {
            return null;
        }

        var saleClassification = MassiveTradeUpdateRules.Resolve(tick.Conditions, tick.Correction);
        var intradayClassification = MassiveTradeUpdateRules.ResolveIntraday(
            tick.Conditions,
            tick.Correction,
            tick.TimestampUtc);
        return new TradePrint {
            SymbolId = symbolId,
            TimestampUnixMilliseconds = new DateTimeOffset(DateTime.SpecifyKind(tick.TimestampUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
            Price = tick.Price,
            Size = AmmbQuantityEncoding.Encode(tick.Size, 1_000_000_000L),
            SizeScale = 1_000_000_000L,
            TradeId = tick.TradeId,
            UpdatesHighLow = intradayClassification.UpdatesHighLow,
            UpdatesOpenClose = intradayClassification.UpdatesOpenClose,
            UpdatesVolume = intradayClassification.UpdatesVolume,
            AdditionalIntradayHighLow = intradayClassification.UpdatesHighLow &&
                                        !saleClassification.UpdatesHighLow,
            AdditionalIntradayOpenClose = intradayClassification.UpdatesOpenClose &&
                                          !saleClassification.UpdatesOpenClose,
        };
    }

    /// <summary>
    /// Orders quotes by millisecond timestamp first, then sequence number, then SIP nanoseconds,
    /// and treats an equal key as already seen. Example: both at 1000 ms with sequences 5 and 5
    /// gives true. If either side lacks a sequence and either lacks SIP nanoseconds, it returns
    /// false and the tick counts as newer.
    /// </summary>
    private static bool HasOlderSnapshot(
        SymbolState family,
        MassiveQuoteTick tick,
        long timestampMs) {
        if (timestampMs != family.LastSpotTimestampMs) {
            return timestampMs < family.LastSpotTimestampMs;
        }

        if (tick.SequenceNumber != null && family.LastQuoteSequence != null) {
            return tick.SequenceNumber.Value <= family.LastQuoteSequence.Value;
        }

        return tick.SipTimestampNanoseconds != null &&
               family.LastQuoteSipNanoseconds != null &&
               tick.SipTimestampNanoseconds.Value <= family.LastQuoteSipNanoseconds.Value;
    }

    /// <summary>
    /// Idempotent because _disposed is checked and set under _lifecycleSync; a second call returns
    /// at once.
    /// </summary>
    public void Dispose() {
        SymbolSubscription[] subscriptions;
        lock (_lifecycleSync) {
            if (_disposed) {
                return;
            }

            _disposed = true;
            _quoteStarted = false;
            _lifetimeCts.Cancel();
            var quoteSubscriptions = _subscribedQuoteSymbolIds.Values;
            var tradePolls = _tradePolls.Values;
            var aggregatePolls = _aggregatePolls.Values;
            var index = 0;
            // Copies every child subscription into an array before the maps are cleared, so their
            // polling tasks can still be awaited afterwards.
            subscriptions = new SymbolSubscription[quoteSubscriptions.Count + tradePolls.Count + aggregatePolls.Count];
            foreach (var child in quoteSubscriptions) {
                subscriptions[index] = child;
                index++;
            }
            foreach (var child in tradePolls) {
                subscriptions[index] = child;
                index++;
            }
            foreach (var child in aggregatePolls) {
                subscriptions[index] = child;
                index++;
            }

            foreach (var child in subscriptions) {
                child.Cancellation.Cancel();
            }

            _subscribedQuoteSymbolIds.Clear();
            _quoteSubscriptionFailures.Clear();
            _tradeSubscriptionFailures.Clear();
            _tradePolls.Clear();
            _aggregatePolls.Clear();
            _continuityFaults.Clear();
        }

        // Blocks synchronously after the lock is released, so a polling task that needs
        // _lifecycleSync while finishing is not held up by Dispose. If any task faulted, WhenAll
        // rethrows, but the finally blocks still dispose each token source and the shared
        // resources.
        try {
            Task.WhenAll(subscriptions.Select(static subscription => subscription.PollingTask)).GetAwaiter().GetResult();
        } finally {
            foreach (var subscription in subscriptions) {
                subscription.Cancellation.Dispose();
            }

            // The nested finally disposes the data service and lifetime token even if releasing
            // the quote client throws.
            try {
                ReleaseQuoteClient();
            } finally {
                _dataService.Dispose();
                _lifetimeCts.Dispose();
            }
        }
    }

    /// <summary>
    /// Caches minute bars per symbol in timestamp order and keeps only bars within
    /// AggregateRetentionWindow of the newest. With newest bar at T, a bar older than T minus the
    /// window returns without caching or publishing. A bar equal to the cached one at its timestamp
    /// is ignored unless force is set. A newer bar becomes LastMinuteAggregate and moves the cutoff
    /// forward.
    /// </summary>
    private void RefreshLastMinuteAggregate(
        SymbolState family,
        MassiveAggregateBar bar,
        bool force = false) {
        lock (family.Sync) {
            var bars = _aggregateCache.GetOrAdd(
                family.SymbolId,
                static (_) => new SortedDictionary<DateTime, MassiveAggregateBar>());
            var latestTimestampUtc = family.LastMinuteAggregate?.TimestampUtc ?? bar.TimestampUtc;
            var cutoff = latestTimestampUtc - AggregateRetentionWindow;
            if (bar.TimestampUtc < cutoff) {
                return;
            }

            if (bars.TryGetValue(bar.TimestampUtc, out var existing) &&
                existing == bar &&
                !force) {
                return;
            }

            bars[bar.TimestampUtc] = bar;
            if (family.LastMinuteAggregate is null ||
                bar.TimestampUtc > latestTimestampUtc) {
                family.LastMinuteAggregate = bar;
                cutoff = bar.TimestampUtc - AggregateRetentionWindow;
            }

            // SortedDictionary.First() yields the oldest key, so pruning removes from the old end
            // until the first kept bar is inside the window.
            while (bars.Count > 0 && bars.First().Key < cutoff) {
                bars.Remove(bars.First().Key);
            }
        }

        // Published after the lock is released, so subscriber handlers never run while holding
        // family.Sync.
        PublishMassiveEvent(_aggregateBarReceivedSubscribers, (bar, force));
    }

    /// <summary>
    /// Reports whether the latest minute aggregate has reached the end of the bar that starts at
    /// requestedInputTimestampUtc. For Minute or finer, the end is AddTo of the start: a Minute bar
    /// at 14:30 needs an aggregate at or after 14:31. Daily and longer bars use
    /// GetCompletionTimestampUtc, and a null completion gives false.
    /// </summary>
    internal static bool TimeframeMatchesLastAggregate(
        Timeframe timeframe,
        DateTime requestedInputTimestampUtc,
        DateTime lastAggregateTimestampUtc) {
        if (timeframe <= Timeframe.Minute) {
            return timeframe.AddTo(requestedInputTimestampUtc)
                <= lastAggregateTimestampUtc;
        }

        if (!timeframe.IsIntraday) {
            return GetCompletionTimestampUtc(timeframe, requestedInputTimestampUtc) is { } completionUtc &&
                   completionUtc <= lastAggregateTimestampUtc;
        }

        // For intraday frames above a minute, reaching the nominal end is enough. Otherwise the
        // bar may be cut short by the session close, so the walk below looks for the session that
        // bounds it.
        var timestampUtc = timeframe.AddTo(requestedInputTimestampUtc);
        if (timestampUtc <= lastAggregateTimestampUtc) {
            return true;
        }

        var requestedSessionDate = TimeZoneInfo.ConvertTimeFromUtc(
            requestedInputTimestampUtc,
            EasternTimeZone).Date;
        // AddTicks(-1) keeps a nominal end at exactly midnight Eastern on the preceding date. The
        // loop walks back to the requested date and picks the first market date whose session
        // opens before the nominal end and closes after the bar start. That session's end becomes
        // the completion time, and it returns false when no such session exists.
        var sessionDate = TimeZoneInfo.ConvertTimeFromUtc(
            timestampUtc.AddTicks(-1),
            EasternTimeZone).Date;
        while (sessionDate >= requestedSessionDate) {
            if (IsMarketDate(sessionDate)) {
                var sessionEndUtc = GetSessionEndUtc(sessionDate);
                if (TimeZoneInfo.ConvertTimeToUtc(sessionDate + SessionStartTimeOfDay, EasternTimeZone) < timestampUtc &&
                    sessionEndUtc > requestedInputTimestampUtc) {
                    return sessionEndUtc <= lastAggregateTimestampUtc;
                }
            }

            sessionDate = sessionDate.AddDays(-1);
        }

        return false;
    }

    /// <summary>
    /// Record-struct equality compares every field, so two trades match only when sequence, venue,
    /// tape, id, SIP time, price, size and ConditionsHash all agree.
    /// </summary>
    private readonly record struct TradeKey(
        long? SequenceNumber,
        int? ExchangeId,
        int? Tape,
        string TradeId,
        long? SipTimestampNanoseconds,
        decimal Price,
        decimal Size,
        int ConditionsHash);

    /// <summary>
    /// _dataWebSocketSemaphore serializes changes to _streamedSymbols and calls to the feed loop.
    /// New symbols are claimed with TryAdd before subscribing. An existing lightweight stream
    /// requested at full quality is promoted. A full-quality stream is never downgraded, and a
    /// lightweight request for an existing symbol does nothing.
    /// </summary>
    private async Task SubscribeSymbolsAsync(
        SymbolState family,
        string[] symbols,
        CancellationToken cancellationToken,
        bool fullQualityValue) {
        await _dataWebSocketSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Cancels the feed call when either the caller cancels or the client is disposed.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetimeCts.Token);
            var added = new List<string>(symbols.Length);
            var promoted = new List<string>();
            var feed = fullQualityValue ? FullQualityFeed : LightweightFeed;
            foreach (var symbol in symbols) {
                if (_streamedSymbols.TryAdd(symbol, feed)) {
                    added.Add(symbol);
                } else if (fullQualityValue &&
                           _streamedSymbols.TryGetValue(symbol, out var current) &&
                           current != FullQualityFeed) {
                    promoted.Add(symbol);
                }
            }

            if (added.Count > 0) {
                try {
                    await _feedLoop.SubscribeAsync(
                        family.AssetFamily,
                        added.ToArray(),
                        linked.Token,
                        fullQualityValue).ConfigureAwait(false);
                } catch {
                    // Rolls back the claimed entries on failure so a later call sees them as new
                    // and subscribes again.
                    foreach (var symbol in added) {
                        _streamedSymbols.TryRemove(symbol, out _);
                    }

                    throw;
                }
            }

            if (promoted.Count > 0) {
                var promotedSymbols = promoted.ToArray();
                _feedLoop.PromoteToFullQuality(promotedSymbols);
                foreach (var symbol in promotedSymbols) {
                    // The map is marked full quality only after PromoteToFullQuality returns
                    // without throwing.
                    _streamedSymbols[symbol] = FullQualityFeed;
                }
            }
        } finally {
            _dataWebSocketSemaphore.Release();
        }
    }

    /// <summary>
    /// Loads trade ticks since the current market date's session start before starting the poll,
    /// and passes that start as both time arguments. The REST request happens before the duplicate
    /// check, so a repeat call still makes it.
    /// </summary>
    private async Task StartTradeFetchAsync(
        SymbolState family,
        CancellationToken cancellationToken) {
        var marketDate = await GetMarketDateAsync(TimeProviders.GetUtcNow().UtcDateTime, cancellationToken)
            .ConfigureAwait(false);
        var sinceUtc = GetSessionStartUtc(marketDate);
        await _dataService.GetLiveTradeTicksAsync(
            family.Ticker,
            sinceUtc,
            sinceUtc,
            cancellationToken,
            UsesDelayedStockRest).ConfigureAwait(false);
        lock (_lifecycleSync) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A concurrent or repeated call that finds a poll already registered returns and
            // leaves that poll running.
            if (_tradePolls.ContainsKey(family.SymbolId)) {
                return;
            }

            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
            _tradePolls[family.SymbolId] = new SymbolSubscription(
                cancellation,
                Task.Run(() => PollTradeTicksAsync(family, sinceUtc, cancellation.Token), CancellationToken.None));
        }
    }

    /// <summary>
    /// Symbols not currently streamed are skipped. The rest are grouped by feed, and each group is
    /// unsubscribed in one call, with the last argument telling the feed loop which feed it is.
    /// </summary>
    private async Task UnsubscribeSymbolsAsync(
        string[] symbols,
        CancellationToken cancellationToken) {
        await _dataWebSocketSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            ObjectDisposedException.ThrowIf(_disposed, this);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetimeCts.Token);
            var fullQuality = new List<string>();
            var lightweight = new List<string>();
            foreach (var symbol in symbols) {
                if (!_streamedSymbols.TryGetValue(symbol, out var feed)) {
                    continue;
                }

                if (feed != FullQualityFeed) {
                    lightweight.Add(symbol);
                } else {
                    fullQuality.Add(symbol);
                }
            }

            if (fullQuality.Count > 0) {
                await _feedLoop.UnsubscribeAsync(fullQuality.ToArray(), linked.Token, false, true)
                    .ConfigureAwait(false);
                // Entries are removed only after their unsubscribe succeeds. If the full-quality
                // call throws, the lightweight group is never attempted and all map entries
                // remain.
                foreach (var symbol in fullQuality) {
                    _streamedSymbols.TryRemove(symbol, out _);
                }
            }

            if (lightweight.Count > 0) {
                await _feedLoop.UnsubscribeAsync(lightweight.ToArray(), linked.Token, false, false)
                    .ConfigureAwait(false);
                foreach (var symbol in lightweight) {
                    _streamedSymbols.TryRemove(symbol, out _);
                }
            }
        } finally {
            _dataWebSocketSemaphore.Release();
        }
    }
}
