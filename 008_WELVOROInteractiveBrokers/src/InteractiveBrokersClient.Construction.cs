/*
 * Sets up the client's shared state and exposes a few small entry points. The constructor
 * normalizes and checks the configuration and builds the HTTP client. It takes pacing sessions
 * keyed by the base URL, and a request semaphore keyed by the ownership scope, from shared
 * lookups, so clients with the same gateway or account share them. Ownership and order-link stores
 * live under one data folder. Order submission with a time-in-force is routed through
 * BrokerSubmissionGuard, the capability gate narrows the advertised interfaces in crypto-only
 * mode, and the public events forward to inner events.
 */
using System.Collections.Concurrent;
using System.Net;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    /// <summary>
    /// The guard supplies the value passed as `it` to SubmitOrderCoreAsync. The flag after it is
    /// true only for Market orders, and timeInForce travels as the final argument; limit and stop
    /// prices are passed through as given.
    /// </summary>
    public Task<ProtoOAExecutionEvent> PlaceOrderWithTimeInForceAsync(
        long symbolId,
        ProtoOAOrderType orderType,
        ProtoOATradeSide side,
        long volume,
        string timeInForce,
        double? limitPrice = null,
        double? stopPrice = null,
        string? label = null,
        string? comment = null,
        CancellationToken cancellationToken = default) =>
        BrokerSubmissionGuard.RunAsync(
            it => SubmitOrderCoreAsync(orderType, side, volume, symbolId, null, limitPrice, stopPrice, label, comment, it,
                orderType == ProtoOAOrderType.Market, cancellationToken, null, timeInForce));

    /// <summary>
    /// Writes the flag straight into the shared configuration object, so any code that later reads
    /// ResizeProtectionAfterOutsideTrade sees the new value. The returned task is already complete.
    /// </summary>
    public Task SetResizeProtectionAfterOutsideTradeAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        configuration.ResizeProtectionAfterOutsideTrade = enabled;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns false for any interface this instance does not implement. Otherwise it returns true,
    /// unless CryptoOnly is set, in which case the seven listed position-reduction and protection
    /// interfaces are refused. For example, with CryptoOnly set,
    /// typeof(ILiveBrokerExecutionFeeSource) is implemented and not listed, so it yields true.
    /// </summary>
    public bool SupportsCapability(Type capabilityInterface)
    {
        if (!capabilityInterface.IsInstanceOfType(this))
        {
            return false;
        }

        if (!configuration.CryptoOnly)
        {
            return true;
        }

        return capabilityInterface != typeof(ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>)
            && capabilityInterface != typeof(ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>)
            && capabilityInterface != typeof(ILiveBrokerNativeProtectionExecutionSource)
            && capabilityInterface != typeof(ILiveBrokerProtectionOrderSource)
            && capabilityInterface != typeof(ILiveBrokerProtectionResizePolicy)
            && capabilityInterface != typeof(ILiveBrokerOwnedExitOrderProbe)
            && capabilityInterface != typeof(IInteractiveBrokersProtectedOrders);
    }

    /// <summary>
    /// A quantity of zero is accepted and encodes a zero notional, but the price must be strictly
    /// positive. For example, quantity 2 at price 1.5 encodes the product 3. An OverflowException
    /// from the decimal multiplication, or an ArgumentException or OverflowException from
    /// CryptoQuantityEncoding.Encode, is rethrown as InvalidDataException with the original as the
    /// inner exception.
    /// </summary>
    internal static long EncodeNotional(decimal quantity, decimal price)
    {
        if (quantity < 0m)
        {
            throw new InvalidDataException($"Instrument size cannot be negative: {quantity}");
        }

        if (price <= 0m)
        {
            throw new InvalidDataException($"Fee conversion price must be positive: {price}");
        }

        try
        {
            return CryptoQuantityEncoding.Encode(quantity * price);
        }
        catch (Exception ex) when (ex is ArgumentException or OverflowException)
        {
            throw new InvalidDataException($"Cannot encode execution fee for quantity {quantity} at price {price}.", ex);
        }
    }

    private readonly ConcurrentDictionary<long, string> orderLabelsById = new();
    /// <summary>
    /// Defaults to UTC now and is not readonly, so the time source can be replaced.
    /// </summary>
    private Func<DateTime> clockOverride = () => DateTime.UtcNow;
    private readonly CookieContainer cookieContainer = new();
    private readonly SemaphoreSlim connectLock = new(1, 1);
    private readonly SemaphoreSlim marketDataLock = new(1, 1);
    private readonly SemaphoreSlim orderLock = new(1, 1);
    private readonly SemaphoreSlim protectionLock = new(1, 1);
    /// <summary>
    /// Keys are matched without regard to case, unlike positionsByKey, which compares keys
    /// ordinally.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> conidByCacheKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<long, PositionSnapshot> instrumentsByConid = new();
    private readonly ConcurrentDictionary<long, CachedOrderRequest> orderCache = new();
    private readonly ConcurrentDictionary<long, EntryOrderRequest> positionCache = new();
    private readonly ConcurrentDictionary<long, int> positionQuantities = new();
    /// <summary>
    /// The field is volatile, so readers see the most recently assigned list reference without
    /// taking a lock.
    /// </summary>
    private volatile IReadOnlyList<string> accountCodes = Array.Empty<string>();
    private readonly ConcurrentDictionary<long, byte> closedOrders = new();
    private readonly ConcurrentDictionary<long, byte> cancelledOrders = new();
    private readonly ConcurrentDictionary<long, byte> deferredOrders = new();
    private readonly ConcurrentQueue<long> dealQueue = new();
    /// <summary>
    /// Unlike most of the maps here, this is a plain Dictionary rather than a ConcurrentDictionary.
    /// </summary>
    private readonly Dictionary<long, ProtoOAOrderStatus> orderStatuses = new();
    private readonly object stateLock = new();
    private readonly object ordersLock = new();
    private readonly ConcurrentDictionary<long, int> seenExecutionIds = new();
    private readonly ConcurrentDictionary<long, LiveBrokerExecutionFee> executionFees = new();
    /// <summary>
    /// Defaults to six seconds and is not readonly, so it can be changed after construction.
    /// </summary>
    private TimeSpan closeFillWait = TimeSpan.FromSeconds(6);
    private readonly ConcurrentDictionary<long, byte> activeSubscriptions = new();
    private readonly ConcurrentDictionary<long, byte> pendingCloses = new();
    private readonly ConcurrentDictionary<string, Trading.OrderOwnership> positionsByKey = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<long, string> clientIdsByOrderId = new();
    private readonly ConcurrentDictionary<long, TrackedOrderSnapshot> trackedOrders = new();
    /// <summary>
    /// Holds a nested map of long-to-long entries for each outer long key.
    /// </summary>
    private readonly ConcurrentDictionary<long, ConcurrentDictionary<long, long>> dealVolumes = new();

    public InteractiveBrokersClient(
        InteractiveBrokersConfiguration config,
        ILogger<InteractiveBrokersClient>? logger = null,
        string? dataFolder = null,
        HttpMessageHandler? httpMessageHandler = null)
    {
        // A null config throws ArgumentNullException before normalization, and the validity check
        // runs on the normalized copy, not on the caller's object.
        configuration = NormalizeConfiguration(config ?? throw new ArgumentNullException(nameof(config)));
        if (!configuration.IsValid)
        {
            throw new ArgumentException("Interactive Brokers configuration is invalid.", nameof(config));
        }

        this.logger = logger;
        httpClient = CreateHttpClient(httpMessageHandler);
        // The pacer keys below are built from this absolute URI, so a handler-built client without
        // a base address fails here.
        var baseUrl = httpClient.BaseAddress?.AbsoluteUri
            ?? throw new InvalidOperationException("The HTTP client has no base address.");
        // GetOrAdd on the shared lookup means every client using the same base URL gets the same
        // primary and market-data sessions, which are told apart only by their suffixes.
        PrimaryPacer = ContractLookup.GetOrAdd(baseUrl + "|primary", DelegateCache.Instance.MakeSession);
        MarketDataGate = ContractLookup.GetOrAdd(baseUrl + "|market-data", DelegateCache.Instance.MakeSession);
        // Without a dataFolder, state goes under "data" beside the application's base directory.
        var folder = dataFolder ?? Path.Combine(AppContext.BaseDirectory, "data");
        ownershipStore = new Trading.OwnershipStore(folder, configuration.BaseUrl, configuration.AccountCode, configuration.IsDemo);
        // The ownership store must be built first, because both this path and RequestGate use its
        // Scope.
        orderLinkStore = new Trading.OrderLinkStore(Path.Combine(folder, "state", "ownership", ownershipStore.Scope + ".json"));
        // The semaphore is shared by every client whose ownership store resolves to the same
        // scope.
        RequestGate = AccountLocks.GetOrAdd(ownershipStore.Scope, DelegateCache.Instance.MakeSemaphore);
    }

    public bool IsConnected => StreamsStarted && !ProtectionsEnabled;

    public long AccountId => GetUpperSymbolHash(configuration.AccountCode);

    public string AccountCode => configuration.AccountCode;

    /// <summary>
    /// The name the data service records as the history source of this client's bars.
    /// </summary>
    internal const string CompatibilityClientName = "CLRNet";

    public string BackendName => CompatibilityClientName;

    public string BackendVersion => "1";

    /// <summary>
    /// Adding or removing a handler only forwards to SpotReceived; the execution and order-error
    /// events below forward the same way to their inner events.
    /// </summary>
    public event EventHandler<ProtoOASpotEvent> SpotEventReceived
    {
        add => SpotReceived += value;
        remove => SpotReceived -= value;
    }

    public event EventHandler<ProtoOAExecutionEvent> ExecutionEventReceived
    {
        add => ExecutionReceived += value;
        remove => ExecutionReceived -= value;
    }

    public event EventHandler<ProtoOAOrderErrorEvent> OrderErrorEventReceived
    {
        add => OrderErrorReceived += value;
        remove => OrderErrorReceived -= value;
    }

    public partial Task ConnectMarketDataAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks the session for reconnection, so ConnectAsync re-checks the gateway and clears the
    /// contract caches even when the streams are already started.
    /// </summary>
    public async Task ForceReconnectAsync(CancellationToken cancellationToken = default)
    {
        // A disposed client throws before ReconnectPending is set, so the flag is never left
        // raised on a disposed instance.
        ThrowIfDisposed();
        ReconnectPending = true;
        await ConnectAsync(cancellationToken);
    }

    public partial Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken cancellationToken = default);
}
