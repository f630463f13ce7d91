/*
 * Routes live screener rows to a feed chosen by market and configuration. Forex goes to a cTrader
 * session: a cross-market hub, the shared feed hub, or a session this class builds lazily. Crypto
 * goes first to a spot feed when TryGetSpotCryptoFeed yields one. Options and indices get a no-op
 * handle, and the other markets go to Massive. GetLiveAvailabilityError runs these checks ahead of
 * time and returns a message for the user. Static helpers size history windows and splice coarse
 * history with finer recent bars. The nested SubscriptionHub fans Massive quotes and trades out to
 * subscribers, and CTraderSession maps timeframes, consolidates bars, caches history and schedules
 * bar retries. Lazy state is built under _cTraderFeedHubGate with _disposed checked again inside
 * the lock.
 */
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using WELVORO.Massive;
using WELVORO.Massive.Models;
using WELVORO.Screener;
using WELVORO.Screener.Data;
using WELVORO.Screener.Models;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.IO;

namespace WELVORO.Api.Services.Screener;

/// <summary>
/// Data source that mixes historical sparklines (IDataLoader) with a live bar
/// feed (cTrader for FX, Massive for stocks/crypto).
/// </summary>
public sealed partial class LiveScreenerDataSource(
    WELVORO.Data.Loading.IDataLoader dataLoader,
    WELVORO.Core.Configuration.MassiveApiConfiguration massiveConfig,
    Microsoft.Extensions.Logging.ILogger<LiveScreenerDataSource> logger,
    ILiveBrokerClientFactory? brokerClientFactory = null,
    WELVORO.Core.LiveBroker.LiveVenueConnectionOptions? ctraderScreenerConnectionOptions = null,
    Func<DateTime>? utcNow = null,
    TimeSpan? reconnectDelay = null,
    TimeSpan? reconnectMaxDelay = null,
    bool enableCTraderFeedHubSharing = true) : WELVORO.Screener.Data.IScreenerDataSource, WELVORO.Screener.Data.IScreenerBatchHistoryDataSource, IDisposable
{
    internal static readonly TimeSpan DailyCatchUpGrace;
    private static readonly int[] CtraderFeedSubscriptionIntervals;
    internal const int CoarseFeedSweepWindowBars = 20_000;
    private readonly WELVORO.Data.Loading.IDataLoader _dataLoader = dataLoader;
    /// <summary>
    /// Keyed by ticker and timeframe; each entry holds the newest bar timestamp seen and a bar
    /// count.
    /// </summary>
    private readonly ConcurrentDictionary<(string Ticker, Timeframe Timeframe), (DateTime? NewestTimestamp, int Count)> _listingWindowCache = new();
    private readonly WELVORO.Core.Configuration.MassiveApiConfiguration _massiveConfig = massiveConfig;
    private readonly Microsoft.Extensions.Logging.ILogger<LiveScreenerDataSource> _logger = logger;
    private readonly ILiveBrokerClientFactory? _brokerClientFactory = brokerClientFactory;
    private readonly WELVORO.Core.LiveBroker.LiveVenueConnectionOptions? _ctraderOptions = ctraderScreenerConnectionOptions;
    /// <summary>
    /// Injectable clock, falling back to DateTime.UtcNow; it is passed on to every session and feed
    /// this class creates, so time-based logic follows the same source.
    /// </summary>
    private readonly Func<DateTime> _utcNow = utcNow ?? (() => DateTime.UtcNow);
    /// <summary>
    /// Reconnect bounds for sessions created here: 5 seconds initially and 2 minutes at most unless
    /// overridden; both go to CreateCTraderSession.
    /// </summary>
    private readonly TimeSpan _reconnectDelay = reconnectDelay ?? TimeSpan.FromSeconds(5);
    private readonly TimeSpan _reconnectMaxDelay = reconnectMaxDelay ?? TimeSpan.FromMinutes(2);
    private readonly object _reconnectGate = new();
    private SubscriptionHub? _massiveHub;
    private CTraderSession? _cTraderSession;
    /// <summary>
    /// Serialises lazy creation of both the Alpaca feed and the cTrader session, so concurrent
    /// first callers share one instance.
    /// </summary>
    private readonly object _cTraderFeedHubGate = new();
    private readonly ScreenerCTraderFeedHub? _cTraderFeedHub;
    private readonly IReadOnlyDictionary<long, ScreenerCTraderFeedHub> _cTraderCrossmarketFeedHubs;
    private readonly WELVORO.Core.LiveBroker.LiveVenueConnectionOptions? _alpacaOptions;
    private readonly AlpacaCryptoScreenerFeed? _alpacaCrypto;
    /// <summary>
    /// Created on first use by TryGetAlpacaScreenerFeed when no injected Alpaca feed exists.
    /// </summary>
    private AlpacaCryptoScreenerFeed? _alpacaScreenerFeed;
    private readonly BinanceScreenerFeedHub? _binanceScreenerFeedHub;
    private readonly ScreenerMinuteArchiveWriter? _minuteArchiveWriter;
    private readonly bool _enableCTraderFeedHubSharing = enableCTraderFeedHubSharing;
    private bool _disposed;

    /// <summary>
    /// Returns why a row cannot stream live data, or null when it can.
    /// </summary>
    /// <param name="marketFolder">
    /// Fallback cTrader account market used when the symbol itself does not name one.
    /// </param>
    public string? GetLiveAvailabilityError(
        Symbol symbol,
        Timeframe timeframe,
        string? marketFolder = null)
    {
        // Checked first, so once disposed every market reports the same message.
        if (_disposed)
            return "Live screener data is no longer available.";

        if (symbol.Market == Market.Forex)
        {
            // A forex row needs either the shared feed hub or both the client factory and cTrader
            // options, the same inputs TryGetCTraderSession relies on.
            if (_cTraderFeedHub is null && (_brokerClientFactory is null || _ctraderOptions is null))
                return "Connect and authorize a cTrader broker API account before subscribing to CurrPair rows.";

            // The market named by the symbol wins, and marketFolder is used only when the symbol
            // names none.
            var accountMarket = WELVORO.Screener.ScreenerSymbolResolver.GetCTraderAccountMarket(symbol) ?? marketFolder;
            // A cross-market account is served only by its own resolved hub; the shared hub or
            // local session does not count.
            if (IsCrossmarketAccount(accountMarket) && !TryResolveCTraderFeedHub(accountMarket, out _))
                return $"{symbol.Market} rows need a connected cTrader account for this market before they can stream live data.";

            return null;
        }

        if (symbol.Market == Market.Crypto)
        {
            // A Binance hub or an injected Alpaca feed makes crypto available for any timeframe.
            if (_binanceScreenerFeedHub is not null || _alpacaCrypto is not null)
                return null;

            // Alpaca options plus a factory are enough, because the feed can be built lazily on
            // first subscribe.
            if (_alpacaOptions is not null && _brokerClientFactory is not null)
                return null;

            // The cTrader fallback depends on the timeframe. If no crypto feed is configured at
            // all, control falls through to the Massive checks below.
            if (_cTraderFeedHub is not null || (_brokerClientFactory is not null && _ctraderOptions is not null))
                return CTraderSession.SupportsTimeframe(timeframe)
                    ? null
                    : "Crypto rows streamed through cTrader do not support this timeframe.";
        }

        if (symbol.Market == Market.Futures)
            return "Live futures rows are not supported by the screener.";

        // Only stock rows whose AssetClass is the default value may stream.
        if (symbol.Market == Market.Stocks && symbol.AssetClass != default)
            return "Live screener rows are not supported for this asset class.";

        // The transport id is normalised before comparing, so differently written ids for REST are
        // also rejected.
        if (WELVORO.Core.Configuration.MassiveLiveTransportIds.Normalize(_massiveConfig.LiveTransport) == WELVORO.Core.Configuration.MassiveLiveTransportIds.Rest)
            return "Switch the Massive live transport to WebSocket to stream screener rows.";

        if (!_massiveConfig.HasWebSocketEntitlement)
            return symbol.Market == Market.Stocks
                ? "The Massive plan does not include live stock streaming."
                : "The Massive plan does not include live streaming for this market.";

        // Timeframes shorter than a minute, such as 10 seconds, need the API key to come from the
        // stored source; any other source gets this message.
        if (timeframe < Timeframe.Minute
            && WELVORO.Massive.MassiveApiKeyResolver.GetSource(_massiveConfig) != WELVORO.Core.Configuration.MassiveApiKeySources.Stored)
            return "Sub-minute live rows need a stored Massive API key.";

        return null;
    }

    public IDisposable SubscribeRow(
        ScreenerRowSpec row,
        Symbol symbol,
        Action<Bar>? onBar,
        Action<Tick>? onTick,
        Timeframe? effectiveTimeframe = null,
        Action<IReadOnlyList<Bar>>? onCatchUpBars = null)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(symbol);
        _logger.LogInformation(
            "Screener live subscribe: row={Row}, ticker={Ticker}, market={Market}",
            row.RowId,
            symbol.Ticker,
            symbol.Market);

        // The spot crypto path runs before onBar is required, so a crypto row can subscribe
        // without a bar callback.
        if (symbol.Market == Market.Crypto && TryGetSpotCryptoFeed(symbol, out var spotFeed))
            return spotFeed.Subscribe(symbol, onBar, onTick, effectiveTimeframe);

        ArgumentNullException.ThrowIfNull(onBar);

        if (symbol.Market == Market.Forex)
        {
            // row.Market is the fallback account market. If it conflicts with the symbol's market,
            // no session resolves and the caller gets a no-op handle instead of an error.
            return TryGetCTraderSession(symbol, out var session, row.Market)
                ? session.Subscribe(symbol, onBar, onTick, effectiveTimeframe)
                : NoopSubscription.Instance;
        }

        var market = symbol.Market;
        // Options and indices have no live path; the row gets a handle that does nothing, and that
        // outcome is logged.
        var unsupported = market is Market.Options or Market.Indices;
        if (unsupported)
        {
            _logger.LogInformation(
                "Screener live bars unsupported: row={Row}, ticker={Ticker}, market={Market}",
                row.RowId,
                symbol.Ticker,
                symbol.Market);
            return NoopSubscription.Instance;
        }

        // When no effective timeframe is given, the row's own timeframe string is parsed. No
        // recovered-tick handler is passed, and the row's lookback is passed on.
        return SubscribeMassiveRow(
            row.Symbol,
            symbol,
            onBar,
            onTick,
            effectiveTimeframe ?? ScreenerTimeframe.Parse(row.Timeframe),
            onCatchUpBars,
            null,
            row.LookbackBars);
    }

    /// <summary>Ticks-only live subscription for the screener.</summary>
    public IDisposable SubscribeQuoteStream(
        ScreenerRowSpec row,
        Symbol symbol,
        Action<Tick>? onTick,
        Action<Tick>? onRecoveredTick)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(symbol);

        // Ticks only: no bar callback and no timeframe go to the spot feed.
        if (symbol.Market == Market.Crypto && TryGetSpotCryptoFeed(symbol, out var spotFeed))
            return spotFeed.Subscribe(symbol, null, onTick, null);

        // onTick is required only after the spot crypto path is ruled out.
        ArgumentNullException.ThrowIfNull(onTick);

        if (symbol.Market == Market.Forex)
        {
            // Same account-market resolution as SubscribeRow, but with no bar callback or
            // timeframe.
            return TryGetCTraderSession(symbol, out var session, row.Market)
                ? session.Subscribe(symbol, null, onTick, null)
                : NoopSubscription.Instance;
        }

        // Massive quote streams use a one-minute timeframe with no catch-up and zero lookback.
        // onRecoveredTick is passed so that replayed ticks can be routed apart from live ones.
        return SubscribeMassiveRow(
            row.Symbol,
            symbol,
            null,
            onTick,
            Timeframe.Minute,
            null,
            onRecoveredTick,
            0);
    }

    private bool TryGetAlpacaScreenerFeed(out AlpacaCryptoScreenerFeed? feed)
    {
        feed = null;
        lock (_cTraderFeedHubGate)
        {
            // Rechecked under the lock so no feed is created after disposal has been flagged.
            if (_disposed)
                return false;

            // An injected Alpaca feed is preferred over building one from options.
            if (_alpacaCrypto is not null)
            {
                feed = _alpacaCrypto;
                return true;
            }

            if (_brokerClientFactory is null || _alpacaOptions is null)
                return false;

            // ??= keeps the first created feed, so later callers reuse it.
            feed = _alpacaScreenerFeed ??= new AlpacaCryptoScreenerFeed(
                _brokerClientFactory,
                _alpacaOptions,
                _logger,
                _utcNow);
            return true;
        }
    }

    /// <summary>
    /// Resolves the cTrader session serving the symbol's account market, creating the shared
    /// session for the connected account on first use.
    /// </summary>
    private bool TryGetCTraderSession(Symbol symbol, out CTraderSession? session, string? rowMarket = null)
    {
        session = null;
        if (_disposed)
            return false;

        // The symbol's own account market takes priority. The row market fills in only when the
        // symbol names none, and a case-insensitive mismatch between the two fails the lookup.
        var market = WELVORO.Screener.ScreenerSymbolResolver.GetCTraderAccountMarket(symbol);
        if (market is null)
            market = rowMarket;
        else if (rowMarket is not null && !string.Equals(market, rowMarket, StringComparison.OrdinalIgnoreCase))
            return false;

        // Cross-market accounts never fall back to the shared hub or local session.
        if (market is not null && IsCrossmarketAccount(market))
        {
            if (!TryResolveCTraderFeedHub(market, out var crossmarketHub))
                return false;
            return crossmarketHub.TryGetSession(out session);
        }

        // A shared feed hub, when present, is the only source for non-cross-market sessions.
        if (_cTraderFeedHub is not null)
            return _cTraderFeedHub.TryGetSession(out session);

        if (_brokerClientFactory is null || _ctraderOptions is null)
            return false;

        // Fast path read outside the lock; the lock below re-checks before creating.
        if (_cTraderSession is not null)
        {
            session = _cTraderSession;
            return true;
        }

        lock (_cTraderFeedHubGate)
        {
            if (_disposed)
                return false;

            if (_cTraderSession is null)
            {
                // If creation fails, the failure is logged and false is returned while
                // _cTraderSession stays null, so the next call tries again.
                try
                {
                    var client = _brokerClientFactory.Create(_ctraderOptions);
                    _cTraderSession = CreateCTraderSession(
                        client,
                        _logger,
                        _utcNow,
                        _reconnectDelay,
                        _reconnectMaxDelay,
                        true,
                        null,
                        null);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Screener cTrader session could not be created");
                    return false;
                }
            }

            session = _cTraderSession;
            return true;
        }
    }

    internal static IReadOnlyList<Bar> MergeBars(
        IReadOnlyList<Bar> coarse,
        IReadOnlyList<Bar> fine,
        int keepBars)
    {
        // With no fine bars the coarse list comes back as it is, without trimming.
        if (fine.Count == 0)
            return coarse;
        if (coarse.Count == 0)
            return TrimTrailingBars(fine, keepBars);

        // Both lists are treated as ascending by timestamp: the first and last elements are read
        // as each range's ends.
        var joinUtc = fine[0].Timestamp;
        // Fine bars start after the last coarse bar, so the two do not overlap and only the fine
        // bars are kept.
        if (joinUtc > coarse[coarse.Count - 1].Timestamp)
            return TrimTrailingBars(fine, keepBars);
        // Fine bars add nothing newer than the coarse range, so coarse is kept.
        if (fine[fine.Count - 1].Timestamp <= coarse[coarse.Count - 1].Timestamp)
            return coarse;

        // Overlap case: coarse bars before the first fine timestamp are kept, and fine bars
        // replace the rest. For example, hourly coarse at 09:00–12:00 with fine bars from 11:30 to
        // 12:45 keeps the 09, 10 and 11 coarse bars, followed by all the fine bars.
        var combined = new List<Bar>(coarse.Count + fine.Count);
        foreach (var b in coarse)
        {
            if (b.Timestamp < joinUtc)
                combined.Add(b);
        }

        combined.AddRange(fine);
        return TrimTrailingBars(combined, keepBars);
    }

    /// <summary>
    /// Computes the UTC time to request history from for a given timeframe.
    /// </summary>
    internal static DateTime ComputeHistoryStart(
        DateTime nowUtc,
        Timeframe timeframe,
        int keepBars)
    {
        // A keepBars of zero or less is treated as 1.
        var keep = Math.Max(1, keepBars);

        switch (timeframe.Unit)
        {
            case Timeframe.TimeframeUnit.Daily:
            {
                // Calendar days: ceil(keep × value × 1.55) + 7, clamped to 7..7300, counted back
                // from midnight of nowUtc. For example, 100 daily bars give ceil(155) + 7 = 162
                // days.
                var days = (int)Math.Clamp((long)Math.Ceiling((long)keep * timeframe.Value * 1.55) + 7L, 7L, 7300L);
                return nowUtc.Date.AddDays(-days);
            }
            case Timeframe.TimeframeUnit.Weekly:
            {
                // Weeks = keep × value + 2, clamped to 1..1040. For example, 52 weekly bars give
                // 54 weeks, which is 378 days before midnight.
                var weeks = (int)Math.Clamp((long)keep * timeframe.Value + 2L, 1L, 1040L);
                return nowUtc.Date.AddDays(-(weeks * 7));
            }
            case Timeframe.TimeframeUnit.Monthly:
            {
                // Months = keep × value + 2, clamped to 1..240, subtracted from midnight of
                // nowUtc.
                var months = (int)Math.Clamp((long)keep * timeframe.Value + 2L, 1L, 240L);
                return nowUtc.Date.AddMonths(-months);
            }
        }

        // Hour timeframes become minutes with a floor of 60. Every other unit uses Value directly
        // as minutes, with a floor of 1.
        var minutesPerBar = timeframe.Unit == Timeframe.TimeframeUnit.Hour
            ? Math.Max(60, timeframe.Value * 60)
            : Math.Max(1, timeframe.Value);
        // Bars per trading day = 390 / minutesPerBar, never below 1.
        var barsPerTradingDay = Math.Max(1d, 390d / minutesPerBar);
        // For example, 200 five-minute bars give 78 bars a day: ceil(200/78) = 3, then ceil(3 ×
        // 1.55) = 5, plus 5 gives 10 days, clamped to 5..120. Unlike the calendar units, the
        // intraday start keeps nowUtc's time of day.
        var tradingDayWindow = (int)Math.Clamp(
            (long)Math.Ceiling(Math.Ceiling(keep / barsPerTradingDay) * 1.55) + 5L,
            5L,
            120L);

        return nowUtc.AddDays(-tradingDayWindow);
    }

    private sealed partial class SubscriptionHub : IDisposable
    {
        private readonly MassiveLiveBrokerClient _client;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly object _gate;
        private readonly List<Subscription> _subscriptions;
        private Dictionary<string, List<Subscription>> _subscriptionsByName;
        private const int SubscribeBatchSize = 6;
        private readonly object _subscribeGate;
        private readonly object _errorGate;
        private readonly Dictionary<string, (long Id, string Name)> _resolvedSymbols;
        private readonly Dictionary<string, string> _lastSubscribeErrors;
        private readonly HashSet<(string Name, long Id)> _subscribedPairs;
        private readonly Dictionary<(long Id, bool Quotes), StreamEntry> _streams;
        private readonly CancellationTokenSource _cts;
        private readonly SemaphoreSlim _connectLock;
        private TaskCompletionSource _wakeSignal;
        private readonly Task _pumpTask;
        private readonly Task _reconnectTask;

        /// <summary>
        /// SubscribeAsync outcomes: Applied on success, Deferred on an ordinary failure, and
        /// FallbackRequired when Massive rejected the subscription or reported an entitlement
        /// error.
        /// </summary>
        private enum SubscriptionResult
        {
            Applied,
            Deferred,
            FallbackRequired,
        }

        public IDisposable Subscribe(
            string rowSymbol,
            Symbol symbol,
            Action<Bar>? onBar,
            Action<Tick>? onTick,
            Timeframe timeframe,
            DateTime? catchUpStartUtc,
            int lookbackBars,
            int warmupBars,
            Action<IReadOnlyList<Bar>>? onCatchUpBars,
            Action<Tick>? onRecoveredTick)
        {
            var subscription = new Subscription(
                rowSymbol,
                symbol,
                onBar,
                onTick,
                timeframe,
                catchUpStartUtc,
                lookbackBars,
                warmupBars,
                onCatchUpBars,
                onRecoveredTick);

            // The server-clock anchor is captured only for bar subscriptions coarser than a minute
            // that also asked for catch-up bars.
            if (onBar is not null && timeframe > Timeframe.Minute && onCatchUpBars is not null)
                subscription.CatchUpAnchorUtc = _client.GetServerNowUtc();

            // The subscription is added and a resync is requested together under _gate, so the
            // resync sees the new entry.
            lock (_gate)
            {
                _subscriptions.Add(subscription);
                RequestResync();
            }

            return new SubscriptionHandle(this, subscription);
        }

        /// <summary>
        /// Looks up the coarse bar with the same timestamp and requires every price, volume, VWAP
        /// and tick-count field to be exactly equal. A missing coarse map or bar returns false.
        /// </summary>
        private static bool MatchesCoarseBar(Subscription subscription, Bar bar)
        {
            var coarse = subscription.CoarseBars?.GetValueOrDefault(bar.Timestamp);
            if (coarse is null)
                return false;

            return coarse.Open == bar.Open
                && coarse.High == bar.High
                && coarse.Low == bar.Low
                && coarse.Close == bar.Close
                && coarse.QuantityVolume == bar.QuantityVolume
                && coarse.VolumeWeightedAveragePrice == bar.VolumeWeightedAveragePrice
                && coarse.SourceTickCount == bar.SourceTickCount;
        }

        /// <summary>
        /// Recovered quotes go to OnRecoveredTick when it is set and otherwise to OnTick; live
        /// quotes go only to OnTick. Each subscriber's tick is built with its own Symbol.
        /// Invalid-data or argument errors drop the quote for that subscriber only.
        /// </summary>
        private void OnQuote(object? sender, (MassiveQuoteTick Quote, bool Recovered) update)
        {
            var (quote, recovered) = update;
            var subscribers = GetSubscribers(quote.Ticker);
            if (subscribers.Count == 0)
                return;

            foreach (var subscription in subscribers)
            {
                var handler = recovered
                    ? subscription.OnRecoveredTick ?? subscription.OnTick
                    : subscription.OnTick;
                if (handler is null)
                    continue;

                try
                {
                    var tick = ToTick(subscription.Symbol, quote);
                    Post(() => handler(tick));
                }
                catch (Exception ex) when (ex is InvalidDataException or ArgumentException)
                {
                    _logger.LogWarning(ex, "Screener Massive quote dropped: ticker={Ticker}", quote.Ticker);
                }
            }
        }

        /// <summary>
        /// Same routing as OnQuote, except that only InvalidDataException is caught here; other
        /// exceptions from conversion propagate.
        /// </summary>
        private void OnTrade(object? sender, (MassiveTradeTick Trade, bool Recovered) update)
        {
            var (trade, recovered) = update;
            var subscribers = GetSubscribers(trade.Ticker);
            if (subscribers.Count == 0)
                return;

            foreach (var subscription in subscribers)
            {
                var handler = recovered
                    ? subscription.OnRecoveredTick ?? subscription.OnTick
                    : subscription.OnTick;
                if (handler is null)
                    continue;

                try
                {
                    var tick = ToTick(subscription.Symbol, trade);
                    Post(() => handler(tick));
                }
                catch (InvalidDataException ex)
                {
                    _logger.LogWarning(ex, "Screener Massive trade dropped: ticker={Ticker}", trade.Ticker);
                }
            }
        }

        /// <summary>
        /// Rejects a default timestamp, a non-positive ask, a bid above the ask and negative sizes.
        /// For example, bid 1.2 with ask 1.1 throws, while bid equal to ask passes.
        /// </summary>
        private static Tick ToTick(Symbol symbol, MassiveQuoteTick quote)
        {
            if (quote.TimestampUtc == default)
                throw new InvalidDataException("Massive quote for " + quote.Ticker + " has no timestamp.");
            if (!(quote.AskPrice > decimal.Zero) || quote.BidPrice > quote.AskPrice)
                throw new InvalidDataException("Massive quote for " + quote.Ticker + " has an invalid bid/ask.");
            if (quote.BidSize < 0L || quote.AskSize < 0L)
                throw new InvalidDataException("Massive quote for " + quote.Ticker + " has a negative size.");

            return Tick.QuoteSnapshot(symbol, quote.TimestampUtc, quote.BidPrice, quote.AskPrice, quote.BidSize, quote.AskSize);
        }

        /// <summary>
        /// A failed Remove means the subscription was already removed, so a second dispose does
        /// nothing.
        /// </summary>
        private void Unsubscribe(Subscription subscription)
        {
            lock (_gate)
            {
                if (!_subscriptions.Remove(subscription))
                    return;

                // Volatile.Write publishes the flag so threads reading Disposed see it without
                // taking _gate.
                Volatile.Write(ref subscription.Disposed, true);
                // The by-name index is cleaned only if the ticker was resolved. An emptied name
                // list is dropped from the index.
                if (_resolvedSymbols.TryGetValue(subscription.Ticker, out var resolved)
                    && _subscriptionsByName.TryGetValue(resolved.Name, out var named))
                {
                    named.Remove(subscription);
                    if (named.Count == 0)
                        _subscriptionsByName.Remove(resolved.Name);
                }

                RequestResync();
            }
        }

        /// <summary>
        /// Needs both the symbol id and the name; either lookup returning null throws.
        /// Dictionary.Add throws if the ticker is already present.
        /// </summary>
        private async Task ResolveSymbolAsync(string ticker, CancellationToken ct)
        {
            var symbolId = await _client.GetSymbolIdAsync(ticker, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Massive symbol id was not found for " + ticker + ".");
            var symbolName = await _client.GetSymbolNameAsync(symbolId, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Massive symbol name was not found for " + ticker + ".");

            lock (_gate)
                _resolvedSymbols.Add(ticker, (symbolId, symbolName));
        }

        /// <summary>
        /// Connects first, then asks for server time relative to sinceUtc, so the time comes from
        /// the live connection.
        /// </summary>
        private async Task<DateTime> ConnectMarketDataAsync(CancellationToken ct, DateTime sinceUtc)
        {
            await _client.ConnectMarketDataAsync(ct).ConfigureAwait(false);
            return await _client.GetServerTimeUtcAsync(sinceUtc, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Cancellation is checked before trying. Errors raised after cancellation are not caught,
        /// so they reach the caller.
        /// </summary>
        private async Task<SubscriptionResult> SubscribeAsync(string ticker, Func<Task> subscribe, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await subscribe().ConfigureAwait(false);
                // Success clears the remembered error, so the next failure for this ticker is
                // logged again.
                lock (_errorGate)
                    _lastSubscribeErrors.Remove(ticker);
                return SubscriptionResult.Applied;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                var rejected = ex is MassiveWebSocketSubscriptionRejectedException
                    || ex is MassiveApiException { IsEntitlementError: true };

                bool changed;
                lock (_errorGate)
                {
                    // A warning is logged only when the message differs from the last one for this
                    // ticker, so the same failure repeating is logged once.
                    changed = _lastSubscribeErrors.GetValueOrDefault(ticker) != ex.Message;
                    if (changed)
                        _lastSubscribeErrors[ticker] = ex.Message;
                }

                if (changed)
                {
                    _logger.LogWarning(
                        ex,
                        rejected
                            ? "Massive rejected the screener subscription for {Ticker}"
                            : "Massive screener subscription failed for {Ticker}",
                        ticker);
                }

                return rejected ? SubscriptionResult.FallbackRequired : SubscriptionResult.Deferred;
            }
        }
    }

    internal sealed partial class CTraderSession : IDisposable
    {
        private const double ReconnectBaseSeconds = 15d;
        private const double ReconnectMaxSeconds = 300d;
        private static readonly TimeSpan HistoryCacheTtl;
        /// <summary>
        /// Upper bound on history cache entries, enforced by PruneHistoryCache after expired
        /// entries are dropped.
        /// </summary>
        internal const int MaxCachedHistoryEntries = 512;
        private readonly ILiveBrokerClient _client;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly Func<DateTime> _utcNow;
        private readonly TimeSpan _reconnectDelay;
        private readonly bool _cCoarseWarmupEnabled;
        private readonly LiveTradingService? _liveTrading;
        private readonly string? _brokerAccessToken;
        private readonly string? _accountKey;
        private readonly object _gate;
        private readonly Dictionary<string, List<SymbolSubscriber>> _subscribers;
        private readonly Dictionary<long, string> _activeSubscriptions;
        private readonly HashSet<long> _activeTickSubscriptions;
        private readonly HashSet<long> _activeCatchUpSubscriptions;
        private readonly HashSet<long> _catchUpQueuedSubscriptions;
        private readonly ConcurrentDictionary<BatchKey, BatchValue> _historyCache;
        private readonly Dictionary<long, (decimal? Bid, decimal? Ask)> _lastQuotes;
        private readonly Dictionary<string, (DateTime LoadedAtUtc, decimal Bid, decimal Ask)> _cachedQuotes;
        private readonly CancellationTokenSource _cts;
        private readonly CancellationToken _linkedCt;
        private readonly SemaphoreSlim _sessionGate;
        private readonly Timer _timer;
        private readonly List<RetryEntry> _retries;
        private bool _started;
        private static readonly TimeSpan RetryDelay;
        private static readonly TimeSpan RetryInterval;
        private static readonly TimeSpan RetryWindow;
        private Task? _connectTask;
        private Task? _refreshTask;
        private bool _stopping;
        private bool _refreshPending;
        private DateTime _lastConnectAttemptStartedUtc;
        private DateTime _reconnectAvailableUtc;
        private int _reconnectAttempt;
        private int _refreshActive;
        private volatile bool _disposed;

        /// <summary>
        /// Returns an empty array for empty input or a non-positive keepBars. Periods are aligned
        /// to the cTrader calendar. Flush runs after the last Update so the consolidator can emit
        /// the period it still holds.
        /// </summary>
        private static IReadOnlyList<Bar> ConsolidateBars(IReadOnlyList<Bar> bars, Timeframe timeframe, int keepBars)
        {
            if (bars.Count == 0 || keepBars <= 0)
                return Array.Empty<Bar>();

            var consolidated = new List<Bar>();
            var consolidator = new BarConsolidator(timeframe, BarPeriodAlignment.CTraderCalendar);
            consolidator.BarConsolidated += consolidated.Add;
            foreach (var bar in bars)
                consolidator.Update(bar);
            consolidator.Flush();

            return TrimTrailingBars(consolidated, keepBars);
        }

        /// <summary>
        /// Only timeframes with an exact cTrader trendbar period map. A 20-minute or 2-hour
        /// timeframe falls to default and returns false, so the enum's zero value works as the
        /// not-found marker.
        /// </summary>
        private static bool TryMapPeriod(Timeframe timeframe, out ProtoOATrendbarPeriod period)
        {
            period = timeframe.Unit switch
            {
                Timeframe.TimeframeUnit.Minute => timeframe.Value switch
                {
                    1 => ProtoOATrendbarPeriod.M1,
                    2 => ProtoOATrendbarPeriod.M2,
                    3 => ProtoOATrendbarPeriod.M3,
                    4 => ProtoOATrendbarPeriod.M4,
                    5 => ProtoOATrendbarPeriod.M5,
                    10 => ProtoOATrendbarPeriod.M10,
                    15 => ProtoOATrendbarPeriod.M15,
                    30 => ProtoOATrendbarPeriod.M30,
                    _ => default,
                },
                Timeframe.TimeframeUnit.Hour => timeframe.Value switch
                {
                    1 => ProtoOATrendbarPeriod.H1,
                    4 => ProtoOATrendbarPeriod.H4,
                    12 => ProtoOATrendbarPeriod.H12,
                    _ => default,
                },
                Timeframe.TimeframeUnit.Daily => timeframe.Value == 1 ? ProtoOATrendbarPeriod.D1 : default,
                Timeframe.TimeframeUnit.Weekly => timeframe.Value == 1 ? ProtoOATrendbarPeriod.W1 : default,
                Timeframe.TimeframeUnit.Monthly => timeframe.Value == 1 ? ProtoOATrendbarPeriod.Mn1 : default,
                _ => default,
            };

            return period != default;
        }

        /// <summary>
        /// Inverse of TryMapPeriod; any period outside that set throws NotSupportedException.
        /// </summary>
        private static Timeframe ToTimeframe(ProtoOATrendbarPeriod period) => period switch
        {
            ProtoOATrendbarPeriod.M1 => Timeframe.Minute,
            ProtoOATrendbarPeriod.M2 => Timeframe.Minutes(2),
            ProtoOATrendbarPeriod.M3 => Timeframe.Minutes(3),
            ProtoOATrendbarPeriod.M4 => Timeframe.Minutes(4),
            ProtoOATrendbarPeriod.M5 => Timeframe.Minutes(5),
            ProtoOATrendbarPeriod.M10 => Timeframe.Minutes(10),
            ProtoOATrendbarPeriod.M15 => Timeframe.Minutes(15),
            ProtoOATrendbarPeriod.M30 => Timeframe.Minutes(30),
            ProtoOATrendbarPeriod.H1 => Timeframe.Hour,
            ProtoOATrendbarPeriod.H4 => Timeframe.Hours(4),
            ProtoOATrendbarPeriod.H12 => Timeframe.Hours(12),
            ProtoOATrendbarPeriod.D1 => Timeframe.Daily,
            ProtoOATrendbarPeriod.W1 => Timeframe.Weekly,
            ProtoOATrendbarPeriod.Mn1 => Timeframe.Monthly,
            _ => throw new NotSupportedException($"Unsupported cTrader trendbar period {period}."),
        };

        /// <summary>
        /// Removes entries older than HistoryCacheTtl first. If the count still exceeds 512, the
        /// oldest by LoadedAtUtc go next; for example, 520 fresh entries lose their 8 oldest.
        /// TryRemove with the pair removes only if the value is unchanged, so an entry refreshed
        /// meanwhile survives.
        /// </summary>
        private void PruneHistoryCache()
        {
            var cutoff = _utcNow() - HistoryCacheTtl;
            foreach (var entry in _historyCache)
            {
                if (entry.Value.LoadedAtUtc < cutoff)
                    _historyCache.TryRemove(entry);
            }

            var excess = _historyCache.Count - MaxCachedHistoryEntries;
            if (excess <= 0)
                return;

            foreach (var entry in _historyCache.OrderBy(static e => e.Value.LoadedAtUtc).Take(excess))
                _historyCache.TryRemove(entry);
        }

        /// <summary>
        /// Unmappable timeframes get no retry. The first attempt is due RetryDelay after the bar's
        /// cTrader-calendar period end, and the entry expires RetryWindow after it. The timer is
        /// armed here only when the first attempt is already due.
        /// </summary>
        private void ScheduleRetry(SymbolSubscriber subscriber, Timeframe timeframe, Bar bar)
        {
            if (!TryMapPeriod(timeframe, out _))
                return;

            var periodEnd = BarPeriodAlignment.CTraderCalendar.GetPeriodEnd(timeframe, AsUtc(bar.Timestamp));
            lock (_gate)
            {
                if (_disposed)
                    return;

                var retry = new RetryEntry(subscriber, timeframe, bar, periodEnd + RetryWindow)
                {
                    NextAttemptUtc = periodEnd + RetryDelay,
                };
                _retries.Add(retry);
                if (retry.NextAttemptUtc <= _utcNow())
                    ArmRetryTimer();
            }
        }

        /// <summary>
        /// Connects only when the client is not already connected. Cancellation is swallowed
        /// silently and any other failure is logged, so the task never faults.
        /// </summary>
        private async Task ConnectAsync()
        {
            try
            {
                if (!_client.IsConnected)
                    await _client.ConnectAsync(_linkedCt).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Screener cTrader connect failed");
            }
        }
    }
}
