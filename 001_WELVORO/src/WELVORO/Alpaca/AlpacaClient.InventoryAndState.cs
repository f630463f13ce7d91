/*
 * Reconciles crypto buy fills against the account's inventory and builds the client's state and
 * storage. When a crypto deal is recorded, RecordInventoryAdjustment compares the position
 * quantity before and after the deal with the signed fill size and keeps the unexplained residual
 * per deal id in a bounded cache that TryGetExecutionInventoryAdjustment reads under the same
 * lock. ApplyCryptoFees requires a nonzero residual to be matched by exactly one unadjusted fee
 * activity for the bar, then marks that activity so it cannot be matched again. The constructors
 * check the timeouts, wire the injectable clock, socket factory and delay functions, and pick a
 * per-account order-link folder.
 */
namespace WELVORO.Alpaca;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using Microsoft.Extensions.Logging;
using Orders;
using WebSocketClients;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// Matches a nonzero fill residual to a single fee activity and throws WebSocketException when
    /// no activity passes every check. For example, a BTC/USD buy with gross 0.5 and residual
    /// -0.001 passes the size check because 0.001 &lt; 0.5, and the selected activity must then
    /// report quantity -0.001.
    /// </summary>
    private void ApplyCryptoFees(
        OrderSnapshot order,
        DateTime tradeAtUtc,
        decimal grossQuantity,
        decimal residualQuantity)
    {
        // A zero residual means the inventory moved by exactly the fill, so there is no fee to
        // explain.
        if (residualQuantity == 0m)
            return;
        // The array is built before the guard below so that the count of candidates can be
        // checked.
        var selected = cryptoFeeActivities.Values
            .Where(entry => !entry.Item2 && CryptoFeeCandidateMatchesBar(
                entry.Item1,
                order,
                tradeAtUtc))
            .ToArray();
        // The fee is applied only to a buy whose residual is negative and smaller in size than the
        // gross fill, for a trade after lastBarUtc, with exactly one matching candidate that has
        // not been adjusted yet. Entries already marked adjusted are never selected, so they
        // do not count toward that single match.
        if (order.Side != ProtoOATradeSide.Buy ||
            residualQuantity >= 0m ||
            -residualQuantity >= grossQuantity ||
            tradeAtUtc <= lastBarUtc ||
            selected.Length != 1 ||
            selected[0].Item2)
            throw new WebSocketException(
                "Alpaca returned multiple crypto fee activities for one bar and direction: " +
                order.Symbol);
        // Only the single candidate selected above can reach this point.
        var activity = selected[0].Item1;
        // Every field must agree with the fill: type FEE, a quantity equal to the residual, no net
        // cash amount, a currency that is empty or equal to the base asset before '/', status
        // canceled, and a symbol that normalizes to the order's symbol.
        if (activity.ActivityType != "FEE" ||
            activity.Quantity != residualQuantity ||
            (activity.NetAmount ?? 0m) != 0m ||
            (!string.IsNullOrWhiteSpace(activity.Currency) &&
             !string.Equals(activity.Currency, order.Symbol.Split('/')[0], StringComparison.OrdinalIgnoreCase)) ||
            !string.Equals(activity.Status, "canceled", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(activity.Symbol) ||
            !string.Equals(NormalizeSymbol(
                    activity.Symbol,
                    "Activity.symbol"),
                order.Symbol,
                StringComparison.Ordinal))
            throw new WebSocketException(
                "Alpaca returned multiple crypto fee activities for one bar and direction: " +
                order.Symbol);
        // Setting the Adjusted flag excludes this activity from later selections, so one fee
        // cannot explain two fills.
        cryptoFeeActivities[activity.Id] = (activity, true);
    }

    /// <summary>
    /// Returns the residual record that RecordInventoryAdjustment stored for a deal, or false when
    /// the deal was never recorded or has already been evicted from the cache.
    /// </summary>
    public bool TryGetExecutionInventoryAdjustment(
        long dealId,
        [NotNullWhen(true)] out LiveBrokerExecutionInventoryAdjustment?
            adjustment)
    {
        lock (inventoryLock)
            return inventoryAdjustments.TryGetValue(
                dealId,
                out adjustment);
    }

    /// <summary>
    /// Stores the inventory change for one crypto deal so that a fee residual can be looked up
    /// later by deal id.
    /// </summary>
    private void RecordInventoryAdjustment(
        OrderSnapshot order,
        PositionChange change,
        ProtoOADeal deal,
        string providerExecutionId,
        DateTime occurredAtUtc)
    {
        // Non-crypto deals record nothing, so the lookup above always misses for them.
        if (!UseCrypto)
            return;
        // Without a known quantity before the deal no residual can be computed, so the deal is
        // skipped.
        if (change.BeforeQuantity is not decimal beforeQuantity)
            return;
        // A buy adds the filled volume and a sell subtracts it, so the residual compares like with
        // like.
        var signedGrossQuantity = FromNanoUnits(deal.FilledVolume) *
            (order.Side == ProtoOATradeSide.Buy
                ? decimal.One
                : decimal.MinusOne);
        // Residual = after - before - signed gross; e.g. before 1.0, buy 0.5, after 1.499 gives
        // -0.001. SpecifyKind only relabels the time as UTC and does not convert it.
        var adjustment = new LiveBrokerExecutionInventoryAdjustment
        {
            DealId = deal.DealId,
            OrderId = deal.OrderId,
            SymbolId = change.SymbolId,
            Asset = order.Symbol.Split('/')[0],
            BeforeQuantity = beforeQuantity,
            AfterQuantity = change.NetQuantity,
            SignedGrossQuantity = signedGrossQuantity,
            ResidualQuantity = change.NetQuantity - beforeQuantity -
                signedGrossQuantity,
            OccurredAtUtc = DateTime.SpecifyKind(
                occurredAtUtc,
                DateTimeKind.Utc),
            ProviderExecutionId = providerExecutionId
        };
        // The dictionary and the insertion queue must change together, so both are updated under
        // inventoryLock.
        lock (inventoryLock)
        {
            // A repeat deal id overwrites its record but keeps its first place in the queue, so
            // the queue never holds duplicates.
            if (!inventoryAdjustments.ContainsKey(deal.DealId))
                inventoryAdjustmentOrder.Enqueue(deal.DealId);
            inventoryAdjustments[deal.DealId] = adjustment;
            // Only the 2048 most recently first-seen deals are kept; the oldest ids are removed
            // first.
            while (inventoryAdjustmentOrder.Count > 2048)
                inventoryAdjustments.Remove(
                    inventoryAdjustmentOrder.Dequeue());
        }
    }

    public bool UseCrypto => apiConfiguration.UseCrypto;
    /// <summary>
    /// Crypto and stock modes report different venue ids.
    /// </summary>
    private string ProviderId => UseCrypto ? TradingVenueIds.AlpacaCrypto : TradingVenueIds.Alpaca;
    /// <summary>
    /// Prices are rounded to 9 decimals for crypto and 4 for stocks.
    /// </summary>
    private int PriceDigits => UseCrypto ? 9 : 4;
    /// <summary>
    /// True while any symbol, owned symbol, depth or order symbol registration exists.
    /// </summary>
    private bool HasMarketDataSubscriptions =>
        !SymbolNamesById.IsEmpty ||
        !OwnedSymbolNamesById.IsEmpty ||
        !depthSubscriptions.IsEmpty ||
        !OrderSymbolIds.IsEmpty;

    /// <summary>
    /// Uses the shared socket factory, Task.Delay and ComputeBackoffDelay, and the default timeouts
    /// of the internal constructor.
    /// </summary>
    public AlpacaClient(AlpacaApiConfiguration configuration, string dataFolder, ILoggerFactory? loggerFactory = null, HttpMessageHandler? httpMessageHandler = null, Func<DateTime>? utcNowProvider = null)
        : this(configuration, dataFolder, loggerFactory, httpMessageHandler, utcNowProvider, WebSocketClientFactory.Instance, (delay, token) => Task.Delay(delay, token), ComputeBackoffDelay)
    {
    }

    private readonly ConcurrentDictionary<long, int[]> depthSubscriptions = new();
    private readonly ConcurrentDictionary<long, int> OrderSymbolIds = new();
    private readonly Dictionary<long, DepthBook> depthBooks = new();
    private readonly Dictionary<long, DepthSnapshot> depthSnapshots = new();
    private readonly Dictionary<long, long> aliasIds = new();
    private readonly Dictionary<long, HashSet<string>> symbolNamesById =
        new();
    private readonly ConcurrentDictionary<long, DepthSnapshot> latestDepthBySymbol =
        new();
    private readonly ConcurrentQueue<
        (long SymbolId, TradePrintBatch Prints)> pendingTradePrints = new();
    /// <summary>
    /// Guards inventoryAdjustments and inventoryAdjustmentOrder, which must stay in step.
    /// </summary>
    private readonly object inventoryLock = new();
    private readonly Dictionary<long, LiveBrokerExecutionInventoryAdjustment>
        inventoryAdjustments = new();
    private readonly Queue<long> inventoryAdjustmentOrder = new();
    /// <summary>
    /// Keyed by fee activity id with ordinal comparison; Adjusted becomes true once ApplyCryptoFees
    /// has used the entry.
    /// </summary>
    private readonly Dictionary<string, (AlpacaCryptoFeeActivity Activity,
        bool Adjusted)> cryptoFeeActivities = new(StringComparer.Ordinal);
    private readonly Queue<string> recentFeeOrderIds = new();
    private readonly ConcurrentDictionary<long, SymbolEntry> symbolEntries = new();
    /// <summary>
    /// Symbol lookups ignore case, so differently cased tickers resolve to the same id.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> symbolIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<long, AssetInfo> assetsBySymbolId = new();
    private readonly ConcurrentDictionary<long, Lazy<SemaphoreSlim>> dealLocks = new();
    /// <summary>
    /// Each SemaphoreSlim(1, 1) here allows one holder at a time and can be awaited.
    /// </summary>
    private readonly SemaphoreSlim requestGate = new(1, 1);
    private readonly ConcurrentDictionary<long, string> alpacaOrderIds = new();
    private readonly ConcurrentDictionary<long, ProtectionState> pendingOrders = new();
    private readonly ConcurrentDictionary<string, ProtectionState> orderNotesByOrderId = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<long, CapturedRecord> activeSubscriptions = new();
    private readonly ConcurrentDictionary<long, CapturedRecord> ownedPositionNotes = new();
    private readonly ConcurrentDictionary<long, string> SymbolNamesById = new();
    private readonly ConcurrentDictionary<long, string> OwnedSymbolNamesById = new();
    private readonly SemaphoreSlim streamGate = new(1, 1);
    private readonly SemaphoreSlim orderGate = new(1, 1);
    private int fractionalTradingState = -1;
    private readonly object sessionLock = new();
    private readonly LinkedList<string> lruOrder = new();
    private readonly Dictionary<string,
        LinkedListNode<string>> keyNodes =
        new(StringComparer.Ordinal);
    private TimeSpan closeFillWaitDuration = TimeSpan.FromSeconds(2);
    private readonly ConcurrentDictionary<long, byte> seenDealIds = new();
    private readonly CancellationTokenSource shutdownCts = new();
    private readonly SemaphoreSlim connectGate = new(1, 1);
    private readonly SemaphoreSlim subscribeGate = new(1, 1);
    private readonly SemaphoreSlim unsubscribeGate = new(1, 1);
    private readonly SemaphoreSlim historyGate = new(1, 1);
    private readonly object stateLock = new();
    private readonly object depthLock = new();
    private readonly object syncRoot = new();
    private readonly object barLock = new();
    private readonly Queue<ProtoOAExecutionEvent> executionEvents = new();
    private readonly Dictionary<long, TrackedOrder> trackedOrders = new();
    private readonly HashSet<long> processedDealIds = new();
    private readonly Queue<long> processedDealOrder = new();
    private readonly Dictionary<long, DateTime> lastEventUtc =
        new();
    private readonly Dictionary<long, PositionSnapshot> orderProtections = new();
    private readonly List<BufferedExecutionEvent> bufferedExecutionEvents = new();
    private readonly Dictionary<long, DealExecution> dealsById = new();
    private readonly Dictionary<long, CachedQuote> latestQuotes = new();
    private readonly Dictionary<long, LiveBrokerMinuteBar?> lastMinuteBars = new();
    private readonly ConcurrentDictionary<long, TaskCompletionSource<OrderSnapshot>> orderWaiters = new();
    /// <summary>
    /// Not readonly, so the completion source can be replaced with a new one rather than completed
    /// again.
    /// </summary>
    private TaskCompletionSource<bool> connectedSignal = CreateCompletionSource();
    private TaskCompletionSource<bool> authSignal = CreateCompletionSource();
    private HashSet<string> activeTickers = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> barSymbols = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> depthSymbols =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<long, LiveBrokerMarketDataFault> marketDataFaults = new();

    /// <summary>
    /// Allows tests to inject the socket factory, delays and timeouts; any timeout left null falls
    /// back to its class default.
    /// </summary>
    internal AlpacaClient(AlpacaApiConfiguration configuration, string dataFolder, ILoggerFactory? loggerFactory, HttpMessageHandler? httpMessageHandler, Func<DateTime>? utcNowProvider, IWebSocketFactory webSocketFactory, Func<TimeSpan, CancellationToken, Task>? streamDelayAsync = null, Func<int, TimeSpan>? reconnectDelayProvider = null, TimeSpan? marketDataSubscriptionAcknowledgementTimeout = null, TimeSpan? orderUpdateTimeout = null, TimeSpan? streamConnectTimeout = null)
    {
        apiConfiguration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        socketFactory = webSocketFactory ?? throw new ArgumentNullException(nameof(webSocketFactory));
        reconnectDelayFunc = streamDelayAsync ?? ((delay, token) => Task.Delay(delay, token));
        backoffDelayFunc = reconnectDelayProvider ?? ComputeBackoffDelay;
        // The stream connect timeout is stored as minReconnectDelay and must be positive; zero or
        // negative throws ArgumentOutOfRangeException.
        minReconnectDelay = streamConnectTimeout ?? ConnectTimeout;
        if (minReconnectDelay <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(streamConnectTimeout));
        // The subscription acknowledgement timeout becomes maxReconnectDelay, under the same
        // positive-only rule.
        maxReconnectDelay = marketDataSubscriptionAcknowledgementTimeout ?? SubscribeTimeout;
        if (maxReconnectDelay <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(marketDataSubscriptionAcknowledgementTimeout));
        // The order update timeout becomes heartbeatTimeout and must also be positive.
        heartbeatTimeout = orderUpdateTimeout ?? CloseTimeout;
        if (heartbeatTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(orderUpdateTimeout));
        dataService = new AlpacaDataService(configuration, dataFolder, loggerFactory, httpMessageHandler);
        resizeProtectionAfterOutsideTrade = configuration.ResizeProtectionAfterOutsideTrade;
        // Runs after the null check on configuration, which ResolveStorageLocation dereferences.
        orderIndex = ResolveStorageLocation(dataFolder, configuration);
        utcClock = utcNowProvider ?? (() => DateTime.UtcNow);
        // With no logger factory the logger stays null.
        logger = loggerFactory?.CreateLogger<AlpacaClient>();
        httpClient = CreateHttpClient(configuration, httpMessageHandler);
    }

    /// <summary>
    /// Chooses the folder for order links so that each trading endpoint and API key combination
    /// gets its own store.
    /// </summary>
    private static OrderLinkStore ResolveStorageLocation(string dataFolder, AlpacaApiConfiguration configuration)
    {
        // A blank data folder or crypto mode gives a store with a null path.
        if (string.IsNullOrWhiteSpace(dataFolder) || configuration.UseCrypto)
            return new OrderLinkStore(null);
        var baseUrl = configuration.ResolveTradingBaseUrl(null, null);
        // A null API key is hashed as an empty string.
        var scope = baseUrl + (configuration.ApiKey ?? string.Empty);
        // The first 16 hex characters (64 bits of the SHA-256) name the folder, so the key itself
        // never appears in the path.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope)))
            .Substring(0, 16)
            .ToLowerInvariant();
        // Path layout is dataFolder/venue id/hash.
        return new OrderLinkStore(Path.Combine(dataFolder, TradingVenueIds.Alpaca, hash));
    }
}
