/*
 * Sets up a broker client on a TWS session that may be shared. The constructor checks the
 * configuration, then acquires or creates the session. It registers a request callback and a
 * connect hook that starts the message pump, builds per-environment file paths from a SHA-256
 * hash, and loads saved state. Concurrent dictionaries, semaphores and lock objects hold contract,
 * order, position, execution and subscription state across threads. Helpers turn decimals into
 * exact integer units, parse optional decimals, derive stable non-negative IDs and check a
 * symbol's security type against the configuration. Cash-flow lookup returns a faulted task, while
 * simulation reset throws synchronously.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient :
    ILiveBrokerAccountPositions,
    IInteractiveBrokersClient,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerPositionUnrealizedPnlSource,
    IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate,
    ILiveBrokerTradePrintStream,
    IDisposable
{
    private readonly ConcurrentDictionary<long, ContractDetails> contractsById = new();
    private readonly ConcurrentDictionary<string, long> symbolIdsByName =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<int, MarketDataSubscription> marketDataStates = new();
    private readonly ConcurrentDictionary<int, DealRecord> dealRecords = new();
    private readonly SemaphoreSlim connectLock = new(1, 1);
    private readonly object stateLock = new();

    private readonly ConcurrentDictionary<int, OrderRecord> pendingOrders = new();
    private readonly ConcurrentDictionary<long, ProtoOAPosition> positionsById = new();
    private readonly SemaphoreSlim positionLock = new(1, 1);

    private readonly ConcurrentDictionary<long, long> executionCounts = new();
    private readonly ConcurrentDictionary<long, TrackedOrder> brokerOrdersById = new();
    private readonly ConcurrentDictionary<long, byte> cancelledOrderIds = new();
    private readonly ConcurrentDictionary<string, ExecutionRecord> contractsBySymbol =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, CommissionRecord> claimSlots =
        new(StringComparer.Ordinal);

    private readonly ConcurrentDictionary<int, TaskCompletionSource<ProtoOAExecutionEvent>> pendingExecutions =
        new();
    private readonly ConcurrentDictionary<string, byte> claimStates =
        new(StringComparer.Ordinal);
    private readonly object cacheLock = new();
    /// <summary>
    /// Set five seconds before construction time.
    /// </summary>
    private readonly long nextAllowedTimeMs =
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 5000L;

    private readonly ConcurrentDictionary<int, LiveSymbolTracker> ordersByRequestId = new();
    private readonly System.Collections.Generic.Dictionary<long, OrderSnapshot> snapshotsById = new();
    private readonly object snapshotLock = new();
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Starts as a completed task, so awaiting it before any connection returns at once; it is
    /// replaced only when the session reports a connection.
    /// </summary>
    private Task pumpTask = Task.CompletedTask;
    private Func<DateTime> clock = () => DateTime.UtcNow;
    /// <summary>
    /// Defaults to 15 seconds.
    /// </summary>
    private TimeSpan closeFillWait = TimeSpan.FromSeconds(15);

    private readonly ConcurrentDictionary<int, byte> ignoredRequestIds = new();
    private readonly ConcurrentDictionary<int, byte> cancelledOrderIds2 = new();
    private readonly ConcurrentDictionary<int, ActiveSubscription> callbacksByRequestId = new();

    private InteractiveBrokersTwsClient(
        InteractiveBrokersConfiguration config,
        ILogger<InteractiveBrokersTwsClient> logger,
        string? dataFolder,
        IInteractiveBrokersTwsTransport? transport,
        global::Trading.TwsSession? sharedSession)
    {
        // The null check comes first because every later step reads config.
        configuration = config ?? throw new ArgumentNullException(nameof(config));
        this.logger = logger;
        // Rejects a configuration that fails IsValid or whose ConnectionType differs, ignoring
        // case, from the expected value.
        if (!config.IsValid ||
            !string.Equals(config.ConnectionType, Resources.Messages.HN(), StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(Resources.Messages.Hn(), nameof(config));
        }

        // An explicitly shared session is acquired; without one, a session is fetched or created
        // from the configuration and transport.
        session = sharedSession?.Acquire() ?? global::Trading.TwsSession.GetOrCreate(config, transport);
        session.AddCallback(HandleRequest);
        // The pump starts from the connected callback, not here, so no reading begins before the
        // session connects.
        session.AddConnected(StartMessagePump);
        // The environment key joins lowercased host, port, client ID, account code and demo flag
        // with colons. Host case therefore does not change the key, but any change to another part
        // gives a different key.
        var builder = new StringBuilder();
        builder.Append(config.TwsHost.ToLowerInvariant());
        builder.Append(':');
        builder.Append(config.TwsPort);
        builder.Append(':');
        builder.Append(config.TwsClientId);
        builder.Append(':');
        builder.Append(config.AccountCode);
        builder.Append(':');
        builder.Append(config.IsDemo);
        var environment = builder.ToString();
        var folder = dataFolder ?? Path.Combine(AppContext.BaseDirectory, Resources.Messages.dR());
        var shared = Path.Combine(folder, Resources.Messages.HO());
        // The hex digest of the key names both the cache file and the order-link file. Two clients
        // with the same key share files, and a different client ID gives separate ones.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(environment)));
        cacheFilePath = Path.Combine(shared, $"{hash}{Resources.Messages.k()}");

        orderLinkStore = new global::Trading.OrderLinkStore(
            Path.Combine(folder, Resources.Messages.Ho(), $"{hash}{Resources.Messages.k()}"));
        // Called only after cacheFilePath and orderLinkStore are assigned.
        LoadState();
    }

    public Task ConnectMarketDataAsync(CancellationToken cancellationToken = default) =>
        ConnectAsync(cancellationToken);

    private void StartMessagePump()
    {
        pumpTask = RunMessagePumpAsync();
    }

    public Task<IReadOnlyList<LiveBrokerAccountCashFlow>> GetAccountCashFlowsAsync(
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default) =>
        Task.FromException<IReadOnlyList<LiveBrokerAccountCashFlow>>(new NotSupportedException(Resources.Messages.HP()));

    public Task ResetSimulationStateAsync(CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException(Resources.Messages.Hp());

    /// <summary>
    /// Takes the first eight digest bytes as a long and returns its absolute value, so the same
    /// string always maps to the same non-negative ID. long.MinValue is mapped to long.MaxValue
    /// because Math.Abs throws OverflowException on it.
    /// </summary>
    private static long ComputeStableId(string value)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        var raw = BitConverter.ToInt64(digest, 0);
        return raw == long.MinValue ? long.MaxValue : Math.Abs(raw);
    }

    /// <summary>
    /// Scales by units and demands an integral result. For example, 1.25 with units 100 gives 125,
    /// but 1.255 gives 125.5 and throws InvalidDataException. A scaled value outside the long range
    /// makes the cast throw OverflowException.
    /// </summary>
    private static long ToExactLong(decimal value, long units)
    {
        var scaled = value * units;
        if (scaled != decimal.Truncate(scaled))
        {
            throw new InvalidDataException(Resources.Messages.HQ() + value + Resources.Messages.Hq() + units + Resources.Messages.aE());
        }
        return (long)scaled;
    }

    /// <summary>
    /// Parses the invariant-culture text with NumberStyles.Float, which allows sign, decimal point
    /// and exponent but not thousands separators. Unparseable input returns null, and so does a
    /// parsed decimal.MaxValue.
    /// </summary>
    private static decimal? ParseOptionalDecimal(object? value)
    {
        if (decimal.TryParse(
                global::Trading.ValueReader.ToInvariantString(value),
                global::System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsed) && parsed != decimal.MaxValue)
        {
            return parsed;
        }
        return null;
    }

    /// <summary>
    /// Reads the system clock directly rather than the clock field.
    /// </summary>
    private static long Now =>
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// When CryptoOnly is true, the symbol's SecurityType must equal the compared value. When it is
    /// false, SecurityType must differ. Any mismatch throws InvalidOperationException.
    /// </summary>
    private void ValidateSecurityType(ContractDetails symbol)
    {
        if (configuration.CryptoOnly != (symbol.SecurityType == Resources.Messages.Dp()))
        {
            throw new InvalidOperationException(Resources.Messages.HR());
        }
    }
}
