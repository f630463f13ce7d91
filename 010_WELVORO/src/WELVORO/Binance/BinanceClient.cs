/*
 * Holds the shared state, construction and disposal of a Binance live-broker client that serves
 * account values, minute bars, depth snapshots, trade prints, execution events and inventory
 * adjustments through several broker interfaces. The constructor builds an HttpClient rooted at
 * the configured base URL and sets a clock and an optional logger. The rest of the state is
 * concurrent maps, semaphores, a bounded depth channel and flags that other members of the partial
 * class fill in. Subscribers attach through custom event accessors that swap delegate fields with
 * a compare-and-exchange loop, so adding or removing handlers takes no lock. Dispose marks the
 * client closed, cancels the shared token, closes sockets, ends the depth channel and disposes the
 * HttpClient.
 */
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using App.Serialization;
using Microsoft.Extensions.Logging;
using Resources;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace WELVORO.Binance;

public sealed partial class BinanceClient :
    ILiveBrokerAccountValuesSource,
    IDisposable,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerDepthStream,
    ILiveBrokerTradePrintStream,
    ILiveBrokerTimeInForceCapability,
    ILiveBrokerExecutionInventoryAdjustmentSource
{
    internal const string AccountLabel = "Binance account";
    DateTime accountValuesUtc;
    private readonly BinanceApiConfiguration apiConfiguration;
    private readonly HttpClient httpClient;
    /// <summary>
    /// Source of the current UTC time. It defaults to DateTime.UtcNow, and a constructor argument
    /// can replace it.
    /// </summary>
    private readonly Func<DateTime> clock;
    /// <summary>
    /// Stays null when no logger factory is passed, so every logging call has to allow for a
    /// missing logger.
    /// </summary>
    private readonly ILogger<BinanceClient>? logger;
    private readonly SemaphoreSlim connectLock = new(1, 1);
    private readonly ConcurrentDictionary<long, BinanceSymbol> symbolsById = [];
    private readonly ConcurrentDictionary<string, BinanceSymbol> symbolsByName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One token source shared by the whole client; cancelling it in Dispose is the single stop
    /// signal.
    /// </summary>
    private readonly CancellationTokenSource cancellationSource = new();
    private readonly string dataDirectory;
    private readonly SemaphoreSlim subscribeLock = new(1, 1);
    private long sequenceCounter;
    private bool userStreamReady;
    private bool marketStreamsStarted;
    private bool isClosed;
    private readonly Func<CancellationToken, bool, Task>? userStreamStarter;
    /// <summary>
    /// Wraps the three resource strings in a read-only collection, so callers of
    /// SupportedTimeInForce cannot change the list.
    /// </summary>
    private readonly IReadOnlyList<string> timeInForceValues = Array.AsReadOnly(new string[]
    {
        StringTable.ResourceText8(),
        StringTable.ResourceText9(),
        StringTable.ResourceText10()
    });

    private EventHandler<ProtoOASpotEvent>? spotEventHandler;
    private EventHandler<ProtoOAExecutionEvent>? executionEventHandler;
    private EventHandler<ProtoOAOrderErrorEvent>? orderErrorEventHandler;
    private EventHandler<LiveBrokerMinuteBar>? minuteBarHandler;
    private EventHandler<LiveBrokerMarketDataFault>? marketDataFaultHandler;
    private EventHandler<DepthSnapshot>? depthSnapshotHandler;
    private EventHandler<TradePrintBatch>? tradePrintsReceived;
    private OrderOwnershipStore? marketDataConnector;
    /// <summary>
    /// The order ownership records of this account and quote currency, under the data folder.
    /// </summary>
    private OrderOwnershipStore OrderOwnershipStore =>
        marketDataConnector ??= new OrderOwnershipStore(dataDirectory, AccountIdentifier, apiConfiguration.AccountCurrency);
    private readonly ConcurrentDictionary<string, OrderOwnership> streamsByKey = new();
    /// <summary>
    /// Size, in bytes, of the buffer used for each socket receive.
    /// </summary>
    private const int ReceiveBufferSize = 1024;
    private readonly ConcurrentDictionary<string, int> clientOrderIds = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim marketLock = new(1, 1);
    private readonly SemaphoreSlim depthLock = new(1, 1);
    private readonly SemaphoreSlim tradeLock = new(1, 1);
    private readonly ConcurrentDictionary<long, TaskCompletionSource<bool>> pendingAcks = [];
    private readonly ConcurrentDictionary<long, byte> seenTradeIds = [];
    private readonly ConcurrentDictionary<long, long> lastTradeIdBySymbol = [];
    private readonly ConcurrentDictionary<long, long> clientOrderMap = [];
    private long connectAttempts;
    /// <summary>
    /// Holds at most 4096 pending depth snapshots, each paired with a long. Many writers but only
    /// one reader are allowed. When the channel is full, writers wait instead of dropping items,
    /// and reader continuations are not run inline on the writer's thread.
    /// </summary>
    private readonly Channel<(DepthSnapshot, long)> depthChannel =
        Channel.CreateBounded<(DepthSnapshot, long)>(new BoundedChannelOptions(4096)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false
        });
    private readonly object stateLock = new();
    private Task? marketLoopTask;
    private long lastMessageTicks;
    private ClientWebSocket? marketSocket2;
    private bool isStarted;
    private volatile bool faultRaised;
    private bool isListening;
    private long lastTradeId;
    private long lastDepthSequence;
    private long firstDepthSequence;
    private long lastEventTicks;
    private readonly SemaphoreSlim balanceLock = new(1, 1);
    private readonly object adjustmentLock = new();
    public bool IsConnected
    {
        get
        {
            // Returns false once the client is closed. After market streams start, the result
            // depends on isStarted and faultRaised; before that, it depends on userStreamReady.
            if (isClosed || !(marketStreamsStarted ? isStarted && faultRaised : userStreamReady))
            {
                return false;
            }

            // When there are market subscriptions, those streams must also be connected; with
            // none, the earlier check alone decides.
            return !HasMarketSubscriptions || MarketStreamsConnected;
        }
    }
    /// <summary>
    /// Always returns zero, whatever the configuration.
    /// </summary>
    public long AccountId => 0L;
    /// <summary>
    /// Worked out again from the API key and resolved base URL on each read; nothing is cached.
    /// </summary>
    public string AccountIdentifier =>
        LiveVenueCredentialIdentity.ResolveBinanceAccountIdentifier(
            apiConfiguration.ApiKey,
            apiConfiguration.ResolveBaseUrl());
    public IReadOnlyList<string> SupportedTimeInForce => timeInForceValues;

    /// <summary>
    /// Every event below routes add and remove through CombineHandler and DetachHandler on its own
    /// delegate field, so handlers can be added and removed safely from several threads.
    /// </summary>
    public event EventHandler<ProtoOASpotEvent>? SpotEventReceived
    {
        add => CombineHandler(ref spotEventHandler, value);
        remove => DetachHandler(ref spotEventHandler, value);
    }

    public event EventHandler<ProtoOAExecutionEvent>? ExecutionEventReceived
    {
        add => CombineHandler(ref executionEventHandler, value);
        remove => DetachHandler(ref executionEventHandler, value);
    }

    public event EventHandler<ProtoOAOrderErrorEvent>? OrderErrorEventReceived
    {
        add => CombineHandler(ref orderErrorEventHandler, value);
        remove => DetachHandler(ref orderErrorEventHandler, value);
    }

    public event EventHandler<LiveBrokerMinuteBar>? MinuteBarReceived
    {
        add => CombineHandler(ref minuteBarHandler, value);
        remove => DetachHandler(ref minuteBarHandler, value);
    }

    public event EventHandler<LiveBrokerMarketDataFault>? MarketDataStreamFaulted
    {
        add => CombineHandler(ref marketDataFaultHandler, value);
        remove => DetachHandler(ref marketDataFaultHandler, value);
    }

    public event EventHandler<DepthSnapshot>? DepthUpdated
    {
        add => CombineHandler(ref depthSnapshotHandler, value);
        remove => DetachHandler(ref depthSnapshotHandler, value);
    }

    public event EventHandler<TradePrintBatch>? TradePrintsReceived
    {
        add => CombineHandler(ref tradePrintsReceived, value);
        remove => DetachHandler(ref tradePrintsReceived, value);
    }

    /// <summary>
    /// Stops every loop, closes the market and user sockets and ends the depth channel. A second
    /// call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (isClosed)
        {
            return;
        }

        isClosed = true;
        // Cancels first so that loops waiting on the shared token stop before their sockets are
        // closed under them.
        cancellationSource.Cancel();
        CloseAllSockets();
        // Abort drops the socket at once without a close handshake; Dispose then frees it.
        marketSocket2?.Abort();
        marketSocket2?.Dispose();
        CompleteDepthChannel();
        // An injected message handler was wrapped with disposeHandler false, so this disposes only
        // the client and leaves the caller's handler open.
        httpClient.Dispose();
    }

    private readonly ConcurrentDictionary<string, BinanceBalance> balancesByAsset = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<long, decimal> averagePriceBySymbolId = [];
    private readonly ConcurrentDictionary<long, (string Symbol, long CorrelationId)> pendingExecutions = [];
    private readonly ConcurrentDictionary<long, (string Symbol, string Side)> orderLabels = [];
    private readonly ConcurrentDictionary<string, (string Symbol, string Side)> clientOrderSymbols = new();
    private readonly Dictionary<string, decimal> positionsBySymbol = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<long, byte> processedExecutionIds = [];
    private readonly ConcurrentDictionary<string, ExecutionTracker> ordersByClientId = new();
    private readonly ConcurrentDictionary<string, long> orderIdsByClientId = new();
    private readonly Dictionary<long, LiveBrokerExecutionInventoryAdjustment> adjustmentsByDealId = [];
    private readonly HashSet<long> processedDealIds = [];
    private readonly Queue<long> executionIdQueue = new();
    private readonly Dictionary<long, string> executionSymbols = [];
    private readonly SemaphoreSlim adjustmentLock2 = new(1, 1);
    public BinanceClient(
        BinanceApiConfiguration configuration,
        string dataFolder,
        ILoggerFactory? loggerFactory = null,
        HttpMessageHandler? httpMessageHandler = null,
        Func<DateTime>? utcNowProvider = null)
    {
        // A null configuration throws at once, before any other field is set.
        apiConfiguration = configuration ?? throw new ArgumentNullException(StringTable.ResourceText11());
        // Without an injected handler, a SocketsHttpHandler with redirects turned off is created
        // and owned by the client. An injected handler is left for the caller to dispose.
        httpClient = httpMessageHandler is null
            ? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
            : new HttpClient(httpMessageHandler, disposeHandler: false);
        // TrimEnd removes every trailing slash from the base URL before the resource suffix is
        // added, so a URL ending in one or more slashes still yields a single joined address.
        httpClient.BaseAddress = new Uri(configuration.ResolveBaseUrl().TrimEnd('/') + StringTable.ResourceText12());
        dataDirectory = dataFolder;
        clock = utcNowProvider ?? (() => DateTime.UtcNow);
        logger = loggerFactory?.CreateLogger<BinanceClient>();
        // Every request made through this client fails after 30 seconds without a response.
        httpClient.Timeout = TimeSpan.FromSeconds(30);
    }

    internal BinanceClient(
        BinanceApiConfiguration configuration,
        string dataFolder,
        HttpMessageHandler httpMessageHandler,
        Func<DateTime> utcNowProvider,
        Func<CancellationToken, bool, Task> userStreamStarter)
        : this(configuration, dataFolder, null, httpMessageHandler, utcNowProvider)
    {
        // Passes a null logger factory to the public constructor, so a client built this way has
        // no logger, but it keeps the given user-stream starter.
        this.userStreamStarter = userStreamStarter;
    }

    private static LiveBrokerAccountValues CreateAccountValues(string currency, decimal balance, DateTime asOfUtc) =>
        new LiveBrokerAccountValues
        {
            Currency = currency,
            BalanceKind = StringTable.ResourceText6(),
            Balance = balance,
            AsOfUtc = DateTime.SpecifyKind(asOfUtc, DateTimeKind.Utc),
            Source = StringTable.ResourceText7()
        };

    private static void CombineHandler<T>(ref EventHandler<T>? handler, EventHandler<T>? value)
    {
        EventHandler<T>? current = handler;
        EventHandler<T>? previous;
        // Builds the combined delegate from the snapshot and publishes it only if the field still
        // holds that snapshot. If another thread changed the field in between, CompareExchange
        // returns the newer value and the loop retries with it. A null value leaves the list
        // unchanged.
        do
        {
            previous = current;
            var combined = (EventHandler<T>?)Delegate.Combine(previous, value);
            current = Interlocked.CompareExchange(ref handler, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    private static void DetachHandler<T>(ref EventHandler<T>? handler, EventHandler<T>? value)
    {
        EventHandler<T>? current = handler;
        EventHandler<T>? previous;
        do
        {
            previous = current;
            // Delegate.Remove takes out the last matching occurrence of value. If value is not
            // present, the list is unchanged. Removing the only handler yields null, which clears
            // the field.
            var remaining = (EventHandler<T>?)Delegate.Remove(previous, value);
            // The same compare-and-retry as in CombineHandler, so a removal running at the same
            // time as an add on another thread is not lost.
            current = Interlocked.CompareExchange(ref handler, remaining, previous);
        }
        while (!ReferenceEquals(current, previous));
    }
}
