/*
 * Reads filled-order activity from the Alpaca account activities endpoint and turns each record
 * into a ProtoOADeal, and also reports account balance and equity. GetReadableDealHistoryAsync
 * checks the time window, caps the page size and hands off to ReadDealPageAsync. ReadDealPageAsync
 * fetches one ascending page and passes every entry to ParseDeal, which applies strict shape,
 * quantity and window rules. When ParseDeal rejects an entry, TryReadDeal decides whether the
 * entry can be kept as a labelled unreadable deal or whether the whole read fails. The deal and
 * order IDs in the output are built with HashOrderId, and symbol IDs come from ResolveSymbolId.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Data;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable,
    ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate,
    ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// Upper bound on the page size sent to the activities endpoint. Any larger caller limit is
    /// reduced to this value.
    /// </summary>
    private const int MaxBatchSize = 100;
    internal const string AccountLabel = "Alpaca account";
    /// <summary>
    /// These codes are only written into the marker entry that UnmodeledCashFlows returns, so a
    /// consumer can see which activity kinds the cash-flow list does not cover.
    /// </summary>
    private const string CashFlowActivityCodes = "CSD,CSW,JNLC,ACATC";
    private const int PollIntervalMs = 1000;
    private static readonly TimeSpan MarketCloseTimeOfDay;
    private int consecutiveFailures;
    private int dispatchActive;
    private int pendingCount;
    private EventHandler<DepthSnapshot>? depthUpdatedHandlers;
    private EventHandler<TradePrintBatch>? tradePrintsReceivedHandlers;
    private const int MaxDepthLevels = 2_048;
    private DateTime lastBarUtc;
    private const int MaxParallelRequests = 4;
    private const int MaxRetryAttempts = 2;
    private const long NanosPerSecond = 1_000_000_000L;
    private readonly AlpacaApiConfiguration apiConfiguration;
    private readonly AlpacaDataService dataService;
    private readonly OrderLinkStore orderIndex;
    private readonly Func<DateTime> utcClock;
    private readonly ILogger<AlpacaClient> logger;
    private readonly HttpClient httpClient;
    private bool isDisposed;
    private bool isStreamAuthenticated;
    private bool isConnected;
    private EventHandler<ProtoOASpotEvent>? spotEventHandler;
    private EventHandler<ProtoOAExecutionEvent>? executionEventHandler;
    private EventHandler<ProtoOAOrderErrorEvent>? orderErrorEventHandler;
    private EventHandler<LiveBrokerMinuteBar>? minuteBarEventHandler;
    private EventHandler<LiveBrokerMarketDataFault>? marketDataFaultEventHandler;
    private const int MaxReconnectStreak = 2;
    private static TimeSpan StaleDataThreshold;
    private const int MaxReceiveBufferSize = 1_024;
    /// <summary>
    /// Marked volatile so that a write from one thread is seen by reads on other threads without
    /// taking a lock.
    /// </summary>
    private volatile bool resizeProtectionAfterOutsideTrade;
    public const string MarketDataContinuityLostFaultCode = "ALPACA_MARKET_DATA_CONTINUITY_LOST";
    public const string MarketDataResubscribedFaultCode = "ALPACA_MARKET_DATA_RESUBSCRIBED";
    public const string MarketDataRelayConfirmedFaultCode = "ALPACA_MARKET_DATA_RELAY_CONFIRMED";
    public const string MarketDataStreamFailedFaultCode = "ALPACA_MARKET_DATA_STREAM_FAILED";
    public const string MarketDataBarContradictionFaultCode = "ALPACA_MARKET_DATA_BAR_CONTRADICTION";
    private const int MaxSubscriptionBatch = 128;
    private const int MaxMessageBytes = 2_048;
    private const int MaxPendingBars = 1_024;
    private const int MaxPendingQuotes = 1_024;
    private const int MaxCacheBytes = 16_777_216;
    private const int MaxLogBytes = 4_194_304;
    private const int QuoteStaleMs = 2_000;
    private static readonly TimeSpan HeartbeatInterval;
    private static readonly TimeSpan ConnectTimeout;
    private static readonly TimeSpan AuthTimeout;
    private static readonly TimeSpan SubscribeTimeout;
    private static readonly TimeSpan CloseTimeout;
    private static readonly HashSet<string> KnownCashFlowCodes;
    private readonly IWebSocketFactory socketFactory;
    private readonly Func<TimeSpan, CancellationToken, Task> reconnectDelayFunc;
    private readonly Func<int, TimeSpan> backoffDelayFunc;
    private readonly TimeSpan minReconnectDelay;
    private readonly TimeSpan maxReconnectDelay;
    private readonly TimeSpan heartbeatTimeout;
    private CancellationTokenSource? connectCancellation;
    private CancellationTokenSource? connectionCts;
    private Task? readLoopTask;
    private Task? heartbeatLoopTask;
    private IWebSocketConnection? streamConnection;
    private MarketDataBatch? cachedSubscriptions;
    private string? accountId;
    private Exception? lastException;
    private Exception? faultException;
    private bool isReconnecting;
    private bool isAuthenticating;
    private long activeSubscriptionId;
    private bool hasPendingFault;
    private LiveBrokerMarketDataFault? lastFault;
    private bool isAuthenticated;
    private long streamGeneration;
    private long positionRevision;
    private long orderRevision;
    private bool hasSession;
    private bool hasPendingActions;
    private DateTime lastGapCheckUtc;
    private const int MarketOpenMinutesEarly = 405;
    private const int MaxBarGapMinutes = 500;
    private const int BarWaitMs = 2_000;
    private const int MaxContinuityRetries = 3;
    private const int ContinuityRetryDelaySeconds = 2;
    private static readonly TimeSpan RetryBaseDelay;
    private static readonly TimeSpan RegularSessionEnd;
    /// <summary>
    /// Counted in minutes after midnight, so 570 is 09:30 and 960 is 16:00.
    /// </summary>
    private const int MarketOpenMinuteOfDay = 570;
    private const int MarketCloseMinuteOfDay = 960;
    private static readonly TimeZoneInfo marketTimeZone;

    /// <summary>
    /// Returns at most one page of fills. Entries that fail parsing but still identify a crypto
    /// order are returned in a separate list instead of failing the call. The timestamps are read
    /// as Unix milliseconds by ReadDealPageAsync.
    /// </summary>
    public async Task<LiveBrokerReadableDealHistory<ProtoOADeal>> GetReadableDealHistoryAsync(
        long fromTimestamp,
        long toTimestamp,
        int limit = 250,
        CancellationToken cancellationToken = default)
    {
        // Both bounds must be non-negative and in order. Equal bounds pass this check, but the
        // exclusive window checks further down then accept no fill.
        if ((fromTimestamp < 0L || fromTimestamp > DateTime.MaxValue.Ticks) ||
            (toTimestamp < 0L || toTimestamp > DateTime.MaxValue.Ticks) ||
            toTimestamp < fromTimestamp)
            throw new ArgumentOutOfRangeException(nameof(fromTimestamp), "Alpaca account activity requires a valid bounded timestamp window");
        if (limit < 1)
            throw new ArgumentOutOfRangeException(nameof(limit), "Alpaca account activity pages must contain at least one activity");

        // Filled by ReadDealPageAsync as a side effect. Passing the list also enables the skip
        // path, which the private overload leaves off when the list is null.
        List<LiveBrokerUnreadableDeal> unreadable = [];
        // A caller limit of 250 becomes a page_size of 100, and a limit of 40 stays 40.
        IReadOnlyList<ProtoOADeal> deals = await ReadDealPageAsync(
            fromTimestamp, toTimestamp, Math.Min(limit, MaxBatchSize), cancellationToken, unreadable).ConfigureAwait(false);
        return new LiveBrokerReadableDealHistory<ProtoOADeal>(
            deals,
            unreadable.AsReadOnly());
    }

    /// <summary>
    /// Sends one request with after, until and ascending order and returns the deals in the order
    /// the server gave them. When unreadable is null, the first entry that fails to parse throws to
    /// the caller.
    /// </summary>
    private async Task<IReadOnlyList<ProtoOADeal>> ReadDealPageAsync(
        long fromTimestamp,
        long toTimestamp,
        int limit,
        CancellationToken cancellationToken,
        List<LiveBrokerUnreadableDeal>? unreadable = null)
    {
        // The bounds are Unix milliseconds. They become UTC strings for the query and are also
        // passed unchanged to the per-entry window checks.
        DateTimeOffset from = DateTimeOffset.FromUnixTimeMilliseconds(fromTimestamp);
        DateTimeOffset to = DateTimeOffset.FromUnixTimeMilliseconds(toTimestamp);
        using JsonDocument document = await GetJsonAsync("/v2/account/activities/FILL", new Dictionary<string, string>
        {
            ["after"] = FormatDateTime(from.UtcDateTime),
            ["until"] = FormatDateTime(to.UtcDateTime),
            ["direction"] = "asc",
            ["page_size"] = limit.ToString(CultureInfo.InvariantCulture)
        }, cancellationToken).ConfigureAwait(false);
        JsonElement root = document.RootElement;
        // A non-array body, such as an error object, fails the whole page rather than producing an
        // empty result.
        if (root.ValueKind != JsonValueKind.Array)
            throw new AlpacaApiException("Alpaca account activities must be an array", null, null);

        List<ProtoOADeal> deals = [];
        foreach (JsonElement activity in root.EnumerateArray())
        {
            try
            {
                // Only the deal is needed here, so the IDs, quantities and timestamp that
                // ParseDeal also reports through its out parameters are discarded.
                deals.Add(ParseDeal(activity, fromTimestamp, toTimestamp, out _, out _, out _, out _, out _));
            }
            catch (AlpacaApiException exception)
            {
                // The original parse error is rethrown unless a list was supplied and TryReadDeal
                // could still find the order, the symbol and an in-window time for a crypto
                // symbol. The parse message becomes the recorded reason.
                if (unreadable is null ||
                    !TryReadDeal(activity, fromTimestamp, toTimestamp, exception.Message, out LiveBrokerUnreadableDeal? skipped, out _, out _, out _) ||
                    skipped is null)
                    throw;
                unreadable.Add(skipped);
                continue;
            }
            // Only parsed deals count toward the limit, so a page can return fewer deals than
            // entries read and can stop before reading every entry.
            if (deals.Count == limit)
                break;
        }
        return deals.AsReadOnly();
    }

    /// <summary>
    /// A weaker reading than ParseDeal, used only after a parse failure. It needs just an object,
    /// an ID that passes the same marker check, the order ID, the symbol and the timestamp. It
    /// returns false, so the caller rethrows, whenever any of these is missing or the symbol is not
    /// crypto.
    /// </summary>
    private bool TryReadDeal(JsonElement activity, long fromTimestamp, long toTimestamp, string reason, out LiveBrokerUnreadableDeal? skipped, out string activityId, out string orderId, out DateTimeOffset transactionTime)
    {
        skipped = null;
        activityId = string.Empty;
        orderId = string.Empty;
        transactionTime = default;
        if (activity.ValueKind != JsonValueKind.Object) return false;
        string? id = GetOptionalString(activity, "id");
        // The same substring test that ParseDeal applies to the ID, so both paths accept the same
        // family of IDs.
        if (string.IsNullOrWhiteSpace(id) || !id.Contains(Resources.Messages.d(), StringComparison.Ordinal)) return false;
        string? activityOrderId = GetOptionalString(activity, "order_id");
        string? symbol = GetOptionalString(activity, "symbol");
        if (string.IsNullOrWhiteSpace(activityOrderId) || string.IsNullOrWhiteSpace(symbol)) return false;

        try { transactionTime = ReadUtcTimestamp(activity, Resources.Messages.E()); }
        catch (AlpacaApiException) { return false; }
        // Both ends of the window are exclusive, as in ParseDeal. A fill stamped exactly at either
        // bound is neither a deal nor a skip.
        if (transactionTime <= DateTimeOffset.FromUnixTimeMilliseconds(fromTimestamp)) return false;
        if (transactionTime >= DateTimeOffset.FromUnixTimeMilliseconds(toTimestamp)) return false;

        activityId = id;
        orderId = activityOrderId;
        string normalizedSymbol = NormalizeSymbol(symbol.ToUpperInvariant(), GetOptionalString(activity, Resources.Messages.e()));
        // Non-crypto fills are never recorded as unreadable. A parse failure on one of them
        // therefore rethrows and aborts the page.
        if (!IsCryptoSymbol(normalizedSymbol)) return false;
        skipped = new LiveBrokerUnreadableDeal(
            HashOrderId(activityOrderId),
            ResolveSymbolId(normalizedSymbol),
            normalizedSymbol,
            reason).EnsureValid();
        return true;
    }

    /// <summary>
    /// Any failed rule throws AlpacaApiException, which the caller may turn into a skip. Checks run
    /// in a fixed order: object, ID, activity type, fill type, side, numbers, fill consistency and
    /// then time window, so the message reports the first rule broken.
    /// </summary>
    private ProtoOADeal ParseDeal(JsonElement activity, long fromTimestamp, long toTimestamp, out string activityId, out string orderId, out decimal quantity, out decimal cumulativeQuantity, out DateTimeOffset transactionTime)
    {
        if (activity.ValueKind != JsonValueKind.Object)
            throw new AlpacaApiException(Resources.Messages.F(), null, null);
        activityId = GetRequiredString(activity, "id", Resources.Messages.f());
        if (!activityId.Contains(Resources.Messages.d(), StringComparison.Ordinal))
            throw new AlpacaApiException(Resources.Messages.G(), null, null);
        string activityType = GetRequiredString(activity, Resources.Messages.g(), Resources.Messages.f());
        if (!string.Equals(activityType, Resources.Messages.H(), StringComparison.Ordinal))
            throw new AlpacaApiException(Resources.Messages.h() + activityType + Resources.Messages.I(), null, null);
        string fillType = GetRequiredString(activity, Resources.Messages.i(), Resources.Messages.f());
        // Exactly two fill types are accepted. The first is the complete fill, and any value other
        // than these two is rejected.
        bool isCompleteFill = fillType == Resources.Messages.J();
        if (!isCompleteFill && fillType != Resources.Messages.j())
            throw new AlpacaApiException(Resources.Messages.K() + fillType + Resources.Messages.I(), null, null);

        orderId = GetRequiredString(activity, "order_id", Resources.Messages.f());
        string symbol = GetRequiredString(activity, "symbol", Resources.Messages.f()).ToUpperInvariant();
        string side = GetRequiredString(activity, "side", Resources.Messages.f());
        // One value maps to Buy and two different values map to Sell. Any other side string is
        // rejected, not defaulted.
        ProtoOATradeSide tradeSide;
        if (side == Resources.Messages.L())
            tradeSide = ProtoOATradeSide.Buy;
        else if (side == Resources.Messages.l() || side == Resources.Messages.M())
            tradeSide = ProtoOATradeSide.Sell;
        else
            throw new AlpacaApiException(Resources.Messages.m() + side + Resources.Messages.I(), null, null);

        quantity = ReadDecimal(activity, "qty");
        cumulativeQuantity = ReadDecimal(activity, Resources.Messages.n());
        decimal leavesQuantity = ReadDecimal(activity, Resources.Messages.O());
        decimal price = ReadDecimal(activity, "price");
        // The cumulative quantity includes this fill. For example, qty 0.5 with cum_qty 0.3 is
        // rejected, while qty 0.5 with cum_qty 1.5 passes.
        if (quantity <= 0 || cumulativeQuantity < quantity || leavesQuantity < 0 || price <= 0)
            throw new AlpacaApiException(Resources.Messages.P(), null, null);
        // A complete fill must leave nothing open, and a partial fill must leave something open.
        // For example, a partial fill with leaves_qty 0 is rejected as contradictory.
        if (isCompleteFill && leavesQuantity != 0)
            throw new AlpacaApiException(Resources.Messages.p(), null, null);
        if (!isCompleteFill && leavesQuantity == 0)
            throw new AlpacaApiException(Resources.Messages.Q(), null, null);

        transactionTime = ReadUtcTimestamp(activity, Resources.Messages.E());
        // The time window is exclusive at both ends, the same as in TryReadDeal.
        if (transactionTime <= DateTimeOffset.FromUnixTimeMilliseconds(fromTimestamp) ||
            transactionTime >= DateTimeOffset.FromUnixTimeMilliseconds(toTimestamp))
            throw new AlpacaApiException(Resources.Messages.q(), null, null);
        long timestamp = transactionTime.ToUnixTimeMilliseconds();

        symbol = NormalizeSymbol(symbol, GetOptionalString(activity, Resources.Messages.e()));
        bool isCrypto = IsCryptoSymbol(symbol);
        // Non-crypto fills still yield a deal, but with symbol ID 1 and zero volume, so they carry
        // price and time without a tradable size.
        long symbolId = isCrypto ? ResolveSymbolId(symbol) : 1L;
        long volume = isCrypto ? ToNanoUnits(quantity) : 0L;

        // The deal ID hashes the order ID together with the running cumulative quantity. Two
        // partial fills of one order, at cumulative 0.5 and then 1.0, therefore get different deal
        // IDs, while the order ID hash stays shared. The position ID equals the symbol ID, and all
        // three timestamps are the fill time in milliseconds.
        return new ProtoOADeal
        {
            DealId = HashOrderId(BuildSymbolKey(orderId, cumulativeQuantity)),
            OrderId = HashOrderId(orderId),
            PositionId = symbolId,
            SymbolId = symbolId,
            TradeSide = tradeSide,
            Volume = volume,
            FilledVolume = volume,
            ExecutionPrice = (double)price,
            ExecutionTimestamp = timestamp,
            UtcLastUpdateTimestamp = timestamp,
            CreateTimestamp = timestamp,
            DealStatus = ProtoOADealStatus.Filled
        };
    }

    /// <summary>
    /// A missing property and an explicit JSON null both throw the same message. Any present,
    /// non-null value is left to GetDecimal to convert.
    /// </summary>
    private static decimal ReadDecimal(JsonElement root, string name)
    {
        if (root.TryGetProperty(name, out JsonElement property))
        {
            if (property.ValueKind == JsonValueKind.Null)
                throw new AlpacaApiException("Alpaca account activity " + name + " was missing or unreadable", null, null);
            return GetDecimal(root, name);
        }

        throw new AlpacaApiException("Alpaca account activity " + name + " was missing or unreadable", null, null);
    }

    /// <summary>
    /// Accepts only a non-blank string that parses with the invariant culture. A value with no
    /// offset is taken as UTC, and one with an offset such as +02:00 is shifted to UTC, two hours
    /// earlier.
    /// </summary>
    private static DateTimeOffset ReadUtcTimestamp(JsonElement root, string name)
    {
        if (root.TryGetProperty(name, out JsonElement property) && property.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(property.GetString()) &&
            DateTimeOffset.TryParse(property.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset value))
            return value.ToUniversalTime();
        throw new AlpacaApiException("Alpaca account activity " + name + " was missing or unreadable", null, null);
    }

    /// <summary>
    /// Trimming and lowercasing the order ID lets the same order written with different case or
    /// padding produce the same key. The quantity is formatted with the invariant culture, so the
    /// key does not change with the machine locale.
    /// </summary>
    private static string BuildSymbolKey(string orderId, decimal cumulativeQuantity)
    {
        return Resources.Messages.S() + orderId.Trim().ToLowerInvariant() + Resources.Messages.s() + cumulativeQuantity.ToString(Resources.Messages.T(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Balance, equity and currency come from GetAccountAsync.
    /// </summary>
    public async Task<LiveBrokerAccountValues> GetAccountValuesAsync(CancellationToken cancellationToken = default)
    {
        var values = await GetAccountAsync(cancellationToken).ConfigureAwait(false);
        // The as-of time is the injected clock at the moment the values are returned, not a time
        // taken from the broker response.
        return new LiveBrokerAccountValues { Balance = values.Balance, Equity = values.Equity, Currency = values.Currency, AsOfUtc = utcClock(), Source = AccountLabel };
    }

    /// <summary>
    /// Returns one marker entry dated at fromUtc whose kind is the text "unavailable:" followed by
    /// the activity codes, instead of real cash-flow rows.
    /// </summary>
    private static IReadOnlyList<LiveBrokerAccountCashFlow> UnmodeledCashFlows(DateTime fromUtc, DateTime toUtc)
    {
        return [new LiveBrokerAccountCashFlow { TimeUtc = fromUtc, Kind = "unavailable:" + CashFlowActivityCodes }];
    }

}
