/*
 * Reads an account's daily equity history from the portfolio performance endpoint over HTTP and
 * turns it into UTC-stamped equity points, and reports that a capital-only cash-flow ledger is not
 * supported. GetDailyEquityAsync connects, asks for a one-year period for the configured account,
 * and hands the body to a local reader that accepts either an object holding a nav series or an
 * array of per-account rows. Object payloads go through ParseEquityPoints, which pairs each nav
 * value with the date at the same position. Every date then passes through ParseEquityTimestamp.
 * Static dictionaries keyed by the HttpClient base address share pacers and account registrations
 * across all instances in the process.
 */
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.Globalization;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Used as the prefix of the equity error messages so that a failure names the data source it
    /// came from.
    /// </summary>
    internal const string PortfolioPnlSourceName = "IB portfolio summary and P&L";
    private const string PartitionedPnlEndpoint = "/iserver/account/pnl/partitioned";
    private const string EquityPerformanceEndpoint = "/pa/performance";
    private const string EquityPeriod = "1Y";
    private static readonly TimeSpan SessionCacheLifetime = TimeSpan.FromSeconds(55);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// At 1100 ms this is the window given to each pacer built for the partitioned P&amp;L
    /// endpoint, and WatchdogInterval reuses it.
    /// </summary>
    private static readonly TimeSpan PacingWindow = TimeSpan.FromMilliseconds(1100);
    /// <summary>
    /// Static, so the cache is shared by every client instance in the process; keys compare
    /// ordinally, so case matters.
    /// </summary>
    private static readonly ConcurrentDictionary<string, AccountEntryCache> PortfolioCache = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, AccountInfo> AccountCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Built once, on first use; two ids for the same zone are offered, the IANA form and the
    /// Windows form.
    /// </summary>
    private static readonly Lazy<TimeZoneInfo> ExchangeTimeZone = new(() => ResolveTimeZone(
    [
        "America/New_York",
        "Eastern Standard Time",
    ]));
    private static readonly string[] PositionFieldNames =
    [
        "position_starting", "pos_value", "position_value", "position",
        "positionValue", "posValue", "marketValue", "market_value", "posSize",
        "existingPositionBeforeExecution", "existingPositionBeforeExecutionAssetClass",
        "position_market_value", "position_size", "pos_size",
    ];
    private static readonly string[] CashTagNames =
    [
        "realized_pnl", "realizedPnL", "realized", "realizedPnl",
        "realized_total", "realizedTotal", "realized_u", "realized_tot",
    ];
    private static readonly string[] CashFlowFieldNames =
    [
        "unrealized_pnl", "unrealizedPnL", "unrealized", "unrealizedPnl",
        "unrealized_total", "unrealizedTotal", "unrealized_u", "unrealized_tot",
        "total_unrealizedPnl",
    ];
    private static readonly string[] PnlTagNames;
    internal const int MaxRetryCount = 9;
    internal const int MaxParallelRequests = 8;
    private static readonly string[] AccountTagNames =
    [
        "accountType", "account_type", "accountTypeCode", "account_type_code",
        "brokerAccountType", "broker_account_type", "ibAccountType", "ib_account_type",
    ];
    private static readonly string[] ExecutionTagNames =
    [
        "financial advisor", "financialadvisor", "fa account", "faaccount",
        "fa managed", "famanaged", "managed account", "managed",
        "account group", "accountgroup", "allocation", "allocations",
        "model portfolio", "modelportfolio",
    ];
    /// <summary>
    /// Both are aliases, so WatchdogInterval follows PacingWindow (1.1 s) and PollInterval follows
    /// RequestTimeout (30 s); changing those constants changes these too.
    /// </summary>
    private static readonly TimeSpan WatchdogInterval = PacingWindow;
    private static readonly TimeSpan PollInterval = RequestTimeout;
    private const int BufferSize = 4096;
    /// <summary>
    /// Maps a pacing key, the base URI joined to an endpoint path, to one RequestPacer, so clients
    /// aimed at the same host share a single pace.
    /// </summary>
    private static readonly ConcurrentDictionary<string, RequestPacer> ContractLookup = new(StringComparer.Ordinal);
    private readonly InteractiveBrokersConfiguration configuration;
    private readonly ILogger<InteractiveBrokersClient> logger;
    private readonly HttpClient httpClient;
    private readonly RequestPacer PrimaryPacer;
    private readonly RequestPacer MarketDataGate;
    private CancellationTokenSource? PnlStreamCancellation;
    private Task? PnlStreamTask;
    private CancellationTokenSource? ExecutionStreamCancellation;
    private Task? ExecutionStreamTask;
    private CancellationTokenSource? cancellationSource;
    private Task? OrderStreamTask;
    private bool StreamsStarted;
    private bool ReconnectPending;
    private bool IsDisposed;
    private bool ProtectionsEnabled;
    public const string ProtectionUnavailableReason =
        "The selected Interactive Brokers connection does not support the requested entry-protection form. Use a supported absolute-price native bracket on an eligible venue.";
    private EventHandler<ProtoOASpotEvent>? SpotReceived;
    private EventHandler<ProtoOAExecutionEvent>? ExecutionReceived;
    private EventHandler<ProtoOAOrderErrorEvent>? OrderErrorReceived;
    /// <summary>
    /// 16 * 1024 * 1024 evaluates to 16,777,216, a single set bit at position 24.
    /// </summary>
    private const int ProtectionFlagMask = 16 * 1024 * 1024;
    private static readonly HashSet<string> EligibleVenueCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "unknownOrderId",
    };
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> AccountLocks = new(StringComparer.Ordinal);
    private readonly OwnershipStore ownershipStore;
    private readonly OrderLinkStore orderLinkStore;
    /// <summary>
    /// One slot, so at most one caller holds this gate at a time.
    /// </summary>
    private readonly SemaphoreSlim RequestGate = new(1, 1);
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> ScopeGates;
    private static readonly AsyncLocal<string> CurrentRequestScope;
    private static string ActiveScope;
    /// <summary>
    /// The accessors below discard handlers, so subscribing never produces events; callers must
    /// poll for positions instead.
    /// </summary>
    public bool PushesAccountPositions => false;
    public event EventHandler<LiveBrokerAccountPosition>? AccountPositionChanged
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Needs httpClient.BaseAddress to be set, because the absolute URI is read from it directly.
    /// </summary>
    private string PacingScope => httpClient.BaseAddress.AbsoluteUri;
    /// <summary>
    /// GetOrAdd creates the pacer lazily; under contention the factory may run more than once, but
    /// only one pacer is stored and returned to every caller.
    /// </summary>
    private RequestPacer PartitionedPnlRequestPacer => ContractLookup.GetOrAdd(
        PacingScope + PartitionedPnlEndpoint,
        _ => new RequestPacer(PacingWindow));

    /// <summary>
    /// Both bounds are cut to calendar dates and compared inclusively, so a fromUtc late in the day
    /// still keeps that day's point.
    /// </summary>
    public async Task<IReadOnlyList<LiveBrokerEquityPoint>> GetDailyEquityAsync(DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default)
    {
        await ConnectAsync(cancellationToken);
        // Comparing by date works because each point is stamped at 17:00 exchange time, which is
        // 21:00 or 22:00 UTC, so the UTC date equals the trading date.
        var from = fromUtc.Date;
        var to = toUtc.Date;
        // The period is always one year, whatever the requested range. Dates outside that window
        // are simply filtered away, and an empty list comes back without an error.
        var query = new Dictionary<string, string?> { ["acctIds"] = configuration.AccountCode, ["period"] = EquityPeriod };
        var history = await readArray(EquityPerformanceEndpoint, query, requiredOnEachLevel: configuration.AccountCode, preferPostForOversizedGet: false, cancellationToken);
        return history.Where(point => point.TimeUtc.Date >= from && point.TimeUtc.Date <= to).ToList();

        async Task<IReadOnlyList<LiveBrokerEquityPoint>> readArray(
            string path,
            Dictionary<string, string?> readQuery,
            string requiredOnEachLevel,
            bool preferPostForOversizedGet,
            CancellationToken readCancellationToken)
        {
            // The whole body is read as a string. JsonDocument.Parse throws JsonException when the
            // body is not JSON.
            var body = await (await getAsync(path, readQuery, readCancellationToken, preferPostForOversizedGet)).Content.ReadAsStringAsync(readCancellationToken);
            using var document = JsonDocument.Parse(body);
            // The object shape needs nav to hold a property named by requiredOnEachLevel, which is
            // the account code here, as well as the dates and data arrays.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("nav", out var nav)
                && nav.ValueKind == JsonValueKind.Object
                && nav.TryGetProperty(requiredOnEachLevel, out _)
                && nav.TryGetProperty("dates", out var dates)
                && dates.ValueKind == JsonValueKind.Array
                && nav.TryGetProperty("data", out var datasets)
                && datasets.ValueKind == JsonValueKind.Array)
            {
                // An empty dates array skips ParseEquityPoints and falls straight into the
                // no-observations error below.
                var points = dates.GetArrayLength()==0
                    ? new List<LiveBrokerEquityPoint>()
                    : ParseEquityPoints(document.RootElement, configuration.AccountCode);
                // An empty series counts as an error rather than an empty result, in either
                // payload shape.
                if (points.Count==0)
                {
                    throw new InvalidDataException($"{PortfolioPnlSourceName} returned no equity observations for account {configuration.AccountCode}, endpoint {path}.");
                }
                return points;
            }

            if (document.RootElement.ValueKind == JsonValueKind.Array)
            {
                // The first element carrying the required property is used, and that property's
                // value is then enumerated as the row array. Every row must have a numeric nav and a
                // yyyyMMdd date, or parsing throws.
                var rows = document.RootElement.EnumerateArray().FirstOrDefault(row => row.ValueKind == JsonValueKind.Object && row.TryGetProperty(requiredOnEachLevel, out _));
                // FirstOrDefault on JsonElement yields a default element whose ValueKind is
                // Undefined, which is how a missing account is detected.
                if (rows.ValueKind == JsonValueKind.Undefined)
                {
                    throw new InvalidDataException($"{PortfolioPnlSourceName} array did not include account '{requiredOnEachLevel}', endpoint {path}.");
                }
                // The account property must be an array, or EnumerateArray throws
                // InvalidOperationException. The rows are sorted ascending by timestamp, since the
                // source order is not relied on.
                var points = rows.GetProperty(requiredOnEachLevel).EnumerateArray()
                    .Select(row => new LiveBrokerEquityPoint
                    {
                        TimeUtc = ParseEquityTimestamp(row),
                        Equity = row.GetProperty("nav").GetDecimal(),
                    })
                    .OrderBy(point => point.TimeUtc)
                    .ToList();
                if (points.Count==0)
                {
                    throw new InvalidDataException($"{PortfolioPnlSourceName} returned no equity observations for account {configuration.AccountCode}, endpoint {path}.");
                }
                return points;
            }

            // Any root kind other than object or array, for example a bare string or number, ends
            // here.
            throw new InvalidDataException($"{PortfolioPnlSourceName} endpoint {path} for account {configuration.AccountCode} returned {document.RootElement.ValueKind}, expected an object- or array-shaped aggregate.");
        }

        // Keys and values are percent-escaped and joined with '&', and a null value becomes an
        // empty string; for example period and 1Y give "period=1Y".
        Task<HttpResponseMessage> getAsync(string path, Dictionary<string, string?> query, CancellationToken getCancellationToken, bool preferPost) =>
            httpClient.GetAsync(path + "?" + string.Join("&", query.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value ?? string.Empty))), getCancellationToken);
    }

    /// <summary>
    /// Returns an already faulted task instead of throwing, so the NotSupportedException surfaces
    /// when the caller awaits the result.
    /// </summary>
    public Task<IReadOnlyList<LiveBrokerAccountCashFlow>> GetAccountCashFlowsAsync(
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default)
    {
        return Task.FromException<IReadOnlyList<LiveBrokerAccountCashFlow>>(new NotSupportedException(
            "Interactive Brokers v1 cannot provide an uncapped capital-only cash-flow ledger. The Activity Statement FlexQuery represents one account-equity debit as FDEP and withdrawal as WITH. Account transfers can use comparable TRAN and IBAT codes, all codes can occur across multiple FDEP or WITH rows for a single event, and its requests are sent to the same rate-limited user account. Vanguard FinDock v1 exposes exactly one bounded 180-day account-activity page. Accordingly, named-capital-only P&L requires an adapter with tax-year-sized windows, TRAN-or-account-identifying section terms, and closed pagination."));
    }

    private void RegisterAccountForScope()
    {
        // Registers the configured account under this base address; TryAdd leaves an account that
        // is already present unchanged, and the stored value is 0.
        AccountCache.GetOrAdd(PacingScope, _ => new AccountInfo()).Accounts.TryAdd(configuration.AccountCode, 0);
    }

    /// <summary>
    /// The property names come from Resources.Messages. A frequency other than daily, missing dates
    /// or data arrays, no series for the account, or unequal lengths each throw
    /// InvalidDataException.
    /// </summary>
    private static List<LiveBrokerEquityPoint> ParseEquityPoints(JsonElement payload, string accountCode)
    {
        if (payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty(Resources.Messages.NavProperty(), out var nav)
            && nav.ValueKind == JsonValueKind.Object)
        {
            // A frequency that is absent or not a string is accepted. Only a string differing,
            // ignoring case, from the daily value is rejected.
            if (nav.TryGetProperty(Resources.Messages.FrequencyProperty(), out var frequency)
                && frequency.ValueKind == JsonValueKind.String
                && !string.Equals(frequency.GetString(), Resources.Messages.DailyFrequency(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(string.Concat(Resources.Messages.UnsupportedFrequencyPrefix(), frequency.GetString(), Resources.Messages.UnsupportedFrequencySuffix()));
            }

            if (!nav.TryGetProperty(Resources.Messages.DatesProperty(), out var dates)
                || dates.ValueKind != JsonValueKind.Array
                || !nav.TryGetProperty(Resources.Messages.DataProperty(), out var datasets)
                || datasets.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException(Resources.Messages.MissingNavSeries());
            }

            // Takes the first series whose id string equals accountCode exactly, using an ordinal,
            // case-sensitive match.
            var dataset = datasets.EnumerateArray().FirstOrDefault(series =>
                series.ValueKind == JsonValueKind.Object
                && series.TryGetProperty(Resources.Messages.AccountIdProperty(), out var id)
                && id.ValueKind == JsonValueKind.String
                && string.Equals(id.GetString(), accountCode, StringComparison.Ordinal));
            if (dataset.ValueKind != JsonValueKind.Object
                || !dataset.TryGetProperty(Resources.Messages.NavsProperty(), out var navs)
                || navs.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException(string.Concat(Resources.Messages.MissingAccountSeriesPrefix(), accountCode, Resources.Messages.QuoteSuffix()));
            }

            // Equal lengths are required so that the nav at index i belongs to the date at index
            // i.
            if (navs.GetArrayLength() != dates.GetArrayLength())
            {
                throw new InvalidDataException($"{Resources.Messages.LengthMismatchPrefix()}{navs.GetArrayLength()}{Resources.Messages.LengthMismatchMiddle()}{dates.GetArrayLength()}{Resources.Messages.LengthMismatchSuffix()}");
            }

            // The extra slot leaves room for a start-of-period point appended after the loop.
            var points = new List<LiveBrokerEquityPoint>(dates.GetArrayLength() + 1);
            var dateEnumerator = dates.EnumerateArray();
            try
            {
                foreach (var value in navs.EnumerateArray())
                {
                    // The date enumerator advances before the number check, so skipping a value
                    // keeps the pairing aligned. For example, navs [100, null, 102] with three
                    // dates give two points, on the first and third dates.
                    dateEnumerator.MoveNext();
                    if (value.ValueKind != JsonValueKind.Number)
                    {
                        continue;
                    }

                    points.Add(new LiveBrokerEquityPoint
                    {
                        TimeUtc = ParseEquityTimestamp(dateEnumerator.Current),
                        Equity = value.GetDecimal(),
                    });
                }

                // The start value is added only when no series point already has the same
                // timestamp, so an existing point wins over the start value.
                if (dataset.TryGetProperty(Resources.Messages.StartNavProperty(), out var startNav)
                    && startNav.ValueKind == JsonValueKind.Object
                    && startNav.TryGetProperty(Resources.Messages.StartNavDateProperty(), out var startDate)
                    && startNav.TryGetProperty(Resources.Messages.StartNavValueProperty(), out var startValue)
                    && startValue.ValueKind == JsonValueKind.Number)
                {
                    var startTime = ParseEquityTimestamp(startDate);
                    if (points.All(point => point.TimeUtc != startTime))
                    {
                        points.Add(new LiveBrokerEquityPoint
                        {
                            TimeUtc = startTime,
                            Equity = startValue.GetDecimal(),
                        });
                    }
                }

                // Sorting is needed because the start point, when added, sits at the end of the
                // list.
                return points.OrderBy(point => point.TimeUtc).ToList();
            }
            finally
            {
                // Disposed in finally so the enumerator is released even when ParseEquityTimestamp
                // throws partway through.
                dateEnumerator.Dispose();
            }
        }

        // Reached when the payload is not an object or has no nav object.
        throw new InvalidDataException(Resources.Messages.MissingNav());
    }

    /// <summary>
    /// Needs an exact yyyyMMdd string parsed with invariant culture. The day is set to 17:00 in the
    /// exchange zone and converted to UTC, so in US Eastern winter that is 22:00 UTC and in summer
    /// 21:00 UTC. 17:00 never falls in a daylight-saving gap, so the conversion does not reject it.
    /// </summary>
    private static DateTime ParseEquityTimestamp(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String
            || !DateTime.TryParseExact(value.GetString(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
        {
            // Interpolating the JsonElement prints its raw text, so a non-string value shows up as
            // written in the payload.
            throw new InvalidDataException($"{PortfolioPnlSourceName} equity date '{value}' was not yyyyMMdd.");
        }

        return TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(day.Date.AddHours(17), DateTimeKind.Unspecified),
            ExchangeTimeZone.Value);
    }

    /// <summary>
    /// Returns null only when the named property is an object whose unavailable flag is JSON true.
    /// A false flag, a string "true", or any other shape falls through to GetOptionalDecimal with
    /// that single name.
    /// </summary>
    private static decimal? ReadNullableDecimal(JsonElement element, string name)
    {
        if (element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(Resources.Messages.UnavailableFlagProperty(), out var flag)
            && flag.ValueKind == JsonValueKind.True)
        {
            return null;
        }

        return GetOptionalDecimal(element, [name]);
    }

    /// <summary>
    /// Trims and upper-cases, then keeps only exactly three ASCII letters A to Z. For example, "
    /// usd " gives "USD", while "US1", "EURO" and null give null.
    /// </summary>
    private static string? NormalizeIsoCode(string? value)
    {
        var code = value?.Trim().ToUpperInvariant();
        return code is { Length: 3 } && code.All(character => character is >= 'A' and <= 'Z') ? code : null;
    }
}
