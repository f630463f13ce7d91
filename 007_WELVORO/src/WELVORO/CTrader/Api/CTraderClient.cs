/*
 * Holds the connection state, caches and event plumbing of a client for the cTrader Open API,
 * together with its constructors and the loading of stored tokens. The constructors check
 * configuration and load cached tokens into the shared configuration object. A client that needs
 * user sign-in but has neither access nor refresh token fails at construction time. The six public
 * events use lock-free compare-and-swap accessors, so handlers can be added and removed from any
 * thread without a lock. VerifyApplicationAsync builds an application-only instance, opens it once
 * and disposes it whether the open succeeds, fails or is cancelled.
 */
using WELVORO.CTrader.Configuration;
using WELVORO.CTrader.Api.Connect;
using WELVORO.Core.Concurrency;
using App.Trading;
using WELVORO.Core.LiveBroker;
using Localization;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using System.Collections.Concurrent;
using System.Reactive;
using System.Net.Sockets;

namespace WELVORO.CTrader.Api;

/// <summary>
/// Client for connecting to and interacting with the cTrader Open API.
/// </summary>
public sealed partial class CTraderClient : IDisposable
{
    /// <summary>
    /// These locks are static, so all client instances in the process share them, and callers using
    /// the same key wait on each other even across instances.
    /// </summary>
    private static readonly KeyedAsyncLock ConnectionLocks = new();
    private static readonly KeyedAsyncLock SymbolLocks = new();
    private static readonly KeyedAsyncLock RefreshLocks = new();
    /// <summary>
    /// Static, ordinal (case-sensitive) maps shared by all instances, so timestamps recorded by one
    /// client are visible to every other.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> RefreshTimestamps =
        new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, DateTime> LastSubscribeTimes =
        new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> KeyedSemaphores = new();

    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan MinRetryDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CredentialMaxAge = TimeSpan.FromSeconds(15);
    private const int RetryBaseSeconds = 1;
    private const int MaxRetryDelaySeconds = 30;
    private const int PacingBurstSize = 5;
    private const int MaxMessageBytes = 16384;
    private const int SecondsPerHour = 3600;
    private const long MaxUnixMilliseconds = 2147483646000L;
    private const long MillisecondsPerWeek = 604_800_000L;
    internal const int MaxHistoryRequests = 4;
    private const int MaxRequestAttempts = 3;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// AsyncLocal gives each asynchronous call chain its own value, so a flag set in one awaited
    /// flow is not seen by a parallel flow on another thread.
    /// </summary>
    private readonly AsyncLocal<bool> reentrancyFlag = new();
    private readonly HashSet<long> activeSubscriptions = new();
    private readonly object spotEventLock = new();
    private readonly HashSet<(long, ProtoOATrendbarPeriod)> activeTrendbarSubscriptions = new();
    private readonly Dictionary<(long, ProtoOATrendbarPeriod), ProtoOATrendbar> trendbarCache = new();
    private readonly Dictionary<long, long> lastTrendbarTimes = new();
    private readonly object subscriptionLock = new();

    private readonly Dictionary<long, PriceQuote> latestQuotes = new();
    private readonly object quotesLock = new();
    private bool hasPendingChanges = true;
    private readonly CancellationTokenSource lifetimeSource = new();
    private readonly object symbolCacheLock = new();
    /// <summary>
    /// Each cached symbol is stored with a millisecond value next to it, kept as a tuple in a
    /// concurrent dictionary that can be read without taking symbolCacheLock.
    /// </summary>
    private readonly ConcurrentDictionary<long, (ProtoOASymbol Symbol, long GenerationAtMs)> symbolCache = new();
    /// <summary>
    /// Name-to-id lookups ignore case, while the reverse map is keyed by id, so both maps stay in
    /// step only if they are rebuilt together.
    /// </summary>
    private IReadOnlyDictionary<string, long> symbolIdsByName =
        new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyDictionary<long, string> symbolNamesById = new Dictionary<long, string>();

    private readonly SemaphoreSlim symbolLoadGate = new(1, 1);
    private readonly ConcurrentDictionary<long, SemaphoreSlim> symbolLocks = new();
    private readonly SemaphoreSlim disposeGate = new(1, 1);
    public const int SymbolDetailsBatchSize = 50;

    private readonly CTraderConfiguration configuration;
    private readonly ILogger<CTraderClient>? logger;
    private readonly IScheduler transportClientFactory;
    private readonly Func<CancellationToken, Task<string>>? accessTokenRefresher;
    private readonly string registryKey;
    private readonly string credentialsFileName;
    private readonly CooldownStore historicalPacer;
    private ICTraderConnection? activeConnection;
    private bool trustWindowsRootCertificates;
    /// <summary>
    /// Volatile so that a flag written by one thread is read fresh by another without a lock.
    /// </summary>
    private volatile bool connected;
    private volatile bool applicationAuthenticated;
    private volatile bool accountAuthorized;
    private volatile bool isClosing;
    private int disposeFlag;
    private IDisposable? heartbeatTimer;
    private IDisposable? executionSubscription;
    private IDisposable? executionSubscriptionHandle;
    private IDisposable? messageSubscription;
    private long hubGeneration;
    private long lastRequestTicks;
    private ICTraderConnection? activeHub;
    private object? connectionGate;
    private long nextClientMessageId;
    private int failedConnectAttempts;
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(10);
    private Task<ProtoOATrader>? accountTask;
    private string? pendingAccessToken;
    private Task? runningTask;
    private long cacheVersion;
    private DateTime? lastSymbolRefreshUtc;
    private Task<IReadOnlyDictionary<string, long>>? symbolIdsTask;
    private EventHandler<ProtoOASpotEvent>? spotEventHandler;
    private EventHandler<ProtoOAExecutionEvent>? executionEventHandler;
    private EventHandler<ProtoOAOrderErrorEvent>? orderErrorEventHandler;
    private EventHandler<LiveBrokerMarketDataFault>? marketDataFaultHandler;
    private EventHandler<LiveBrokerTransportLost>? transportLostHandler;
    private EventHandler<LiveBrokerSpotSubscriptionRestored>? spotRestoredHandler;
    internal const int SpotBatchSize = 10;

    /// <summary>
    /// Volatile.Read ensures a test thread sees the task most recently stored in runningTask rather
    /// than a stale value.
    /// </summary>
    internal Task? SpotResubscriptionTaskForTesting => Volatile.Read(ref runningTask);

    /// <summary>
    /// Gets whether the client holds an open, connected transport.
    /// </summary>
    public bool IsConnected
    {
        get
        {
            // Takes a local copy so a concurrent change of activeConnection cannot null it between
            // the null check and the IsConnected call.
            var connection = activeConnection;
            if (connection is null || !connection.IsConnected) return false;
            // Both the transport and the client's own flag must agree; a live socket with
            // connected still false reports false.
            return connected;
        }
    }

    /// <summary>
    /// Raised when a cTrader spot event is received.
    /// </summary>
    public event EventHandler<ProtoOASpotEvent>? SpotEventReceived
    {
        add
        {
            // Lock-free add: read the current delegate, combine, then swap it in only if nobody
            // changed the field meanwhile; on a lost race the newer delegate becomes the base and
            // the combine is repeated, so no subscriber is dropped.
            EventHandler<ProtoOASpotEvent>? original = spotEventHandler;
            while (true)
            {
                EventHandler<ProtoOASpotEvent>? updated = (EventHandler<ProtoOASpotEvent>?)Delegate.Combine(original, value);
                var previous = Interlocked.CompareExchange(ref spotEventHandler, updated, original);
                if (ReferenceEquals(previous, original)) return;
                original = previous; // Lost Delegate.Combine race - retry instead of dropping value.
            }
        }

        remove
        {
            // Same loop for removal; removing a handler that was never added leaves the delegate
            // unchanged, so the swap succeeds at once and nothing happens.
            EventHandler<ProtoOASpotEvent>? original = spotEventHandler;
            while (true)
            {
                var updated = (EventHandler<ProtoOASpotEvent>?)Delegate.Remove(original, value);
                var previous = Interlocked.CompareExchange(ref spotEventHandler, updated, original);
                if (ReferenceEquals(previous, original)) return;
                original = previous;
            }
        }
    }

    /// <summary>
    /// Raised when an execution event is received.
    /// </summary>
    public event EventHandler<ProtoOAExecutionEvent>? ExecutionEventReceived
    {
        // Uses the same compare-and-swap loop as SpotEventReceived, here on executionEventHandler.
        add
        {
            EventHandler<ProtoOAExecutionEvent>? original = executionEventHandler;
            while (true)
            {
                EventHandler<ProtoOAExecutionEvent>? updated = (EventHandler<ProtoOAExecutionEvent>?)Delegate.Combine(original, value);
                var previous = Interlocked.CompareExchange(ref executionEventHandler, updated, original);
                if (ReferenceEquals(previous, original)) return;
                original = previous;
            }
        }

        remove
        {
            EventHandler<ProtoOAExecutionEvent>? original = executionEventHandler;
            while (true)
            {
                var updated = (EventHandler<ProtoOAExecutionEvent>?)Delegate.Remove(original, value);
                var previous = Interlocked.CompareExchange(ref executionEventHandler, updated, original);
                if (ReferenceEquals(previous, original)) return;
                original = previous;
            }
        }
    }

    /// <summary>
    /// Raised when an order error event is received.
    /// </summary>
    public event EventHandler<ProtoOAOrderErrorEvent>? OrderErrorEventReceived
    {
        // Same compare-and-swap pattern, on orderErrorEventHandler.
        add
        {
            EventHandler<ProtoOAOrderErrorEvent>? original = orderErrorEventHandler;
            while (true)
            {
                EventHandler<ProtoOAOrderErrorEvent>? updated = (EventHandler<ProtoOAOrderErrorEvent>?)Delegate.Combine(original, value);
                var previous = Interlocked.CompareExchange(ref orderErrorEventHandler, updated, original);
                if (ReferenceEquals(previous, original)) return;
                original = previous;
            }
        }

        remove
        {
            EventHandler<ProtoOAOrderErrorEvent>? original = orderErrorEventHandler;
            while (true)
            {
                var updated = (EventHandler<ProtoOAOrderErrorEvent>?)Delegate.Remove(original, value);
                var previous = Interlocked.CompareExchange(ref orderErrorEventHandler, updated, original);
                if (ReferenceEquals(previous, original)) return;
                original = previous;
            }
        }
    }

    /// <summary>
    /// Raised when the market data stream faults.
    /// </summary>
    public event EventHandler<LiveBrokerMarketDataFault>? MarketDataStreamFaulted
    {
        // Same compare-and-swap pattern, on marketDataFaultHandler.
        add
        {
            EventHandler<LiveBrokerMarketDataFault>? original = marketDataFaultHandler;
            while (true)
            {
                EventHandler<LiveBrokerMarketDataFault>? updated = (EventHandler<LiveBrokerMarketDataFault>?)Delegate.Combine(original, value);
                var previous = Interlocked.CompareExchange(ref marketDataFaultHandler, updated, original);
                if (ReferenceEquals(previous, original)) return;
                original = previous;
            }
        }

        remove
        {
            EventHandler<LiveBrokerMarketDataFault>? original = marketDataFaultHandler;
            while (true)
            {
                var updated = (EventHandler<LiveBrokerMarketDataFault>?)Delegate.Remove(original, value);
                var previous = Interlocked.CompareExchange(ref marketDataFaultHandler, updated, original);
                if (ReferenceEquals(previous, original)) return;
                original = previous;
            }
        }
    }

    /// <summary>
    /// Raised when the transport connection is lost.
    /// </summary>
    public event EventHandler<LiveBrokerTransportLost>? TransportLost
    {
        // Same compare-and-swap pattern, on transportLostHandler.
        add
        {
            EventHandler<LiveBrokerTransportLost>? original = transportLostHandler;
            while (true)
            {
                EventHandler<LiveBrokerTransportLost>? updated = (EventHandler<LiveBrokerTransportLost>?)Delegate.Combine(original, value);
                var previous = Interlocked.CompareExchange(ref transportLostHandler, updated, original);
                if (ReferenceEquals(previous, original)) return;
                original = previous;
            }
        }

        remove
        {
            EventHandler<LiveBrokerTransportLost>? original = transportLostHandler;
            while (true)
            {
                var updated = (EventHandler<LiveBrokerTransportLost>?)Delegate.Remove(original, value);
                var previous = Interlocked.CompareExchange(ref transportLostHandler, updated, original);
                if (ReferenceEquals(previous, original)) return;
                original = previous;
            }
        }
    }

    /// <summary>
    /// Raised after active spot subscriptions have been restored on a new transport.
    /// </summary>
    public event EventHandler<LiveBrokerSpotSubscriptionRestored>? SpotSubscriptionRestored
    {
        // Same compare-and-swap pattern, on spotRestoredHandler.
        add
        {
            EventHandler<LiveBrokerSpotSubscriptionRestored>? original = spotRestoredHandler;
            while (true)
            {
                EventHandler<LiveBrokerSpotSubscriptionRestored>? updated = (EventHandler<LiveBrokerSpotSubscriptionRestored>?)Delegate.Combine(original, value);
                var previous = Interlocked.CompareExchange(ref spotRestoredHandler, updated, original);
                if (ReferenceEquals(previous, original)) return;
                original = previous;
            }
        }

        remove
        {
            EventHandler<LiveBrokerSpotSubscriptionRestored>? original = spotRestoredHandler;
            while (true)
            {
                var updated = (EventHandler<LiveBrokerSpotSubscriptionRestored>?)Delegate.Remove(original, value);
                var previous = Interlocked.CompareExchange(ref spotRestoredHandler, updated, original);
                if (ReferenceEquals(previous, original)) return;
                original = previous;
            }
        }
    }

    /// <summary>
    /// Returns the current transport state and the time of its last inbound frame.
    /// </summary>
    public LiveBrokerTransportHealth GetTransportHealth() =>
        new(
            IsConnected,
            Interlocked.Read(ref hubGeneration),
            Volatile.Read(ref activeConnection)?.LastInboundUtc);

    /// <summary>
    /// Gets the connected account identifier.
    /// </summary>
    public long AccountId => configuration.AccountId;

    /// <summary>
    /// Initializes a new instance of the <see cref="CTraderClient"/> class.
    /// </summary>
    /// <param name="config">cTrader configuration.</param>
    /// <param name="logger">Optional logger instance.</param>
    public CTraderClient(CTraderConfiguration config, ILogger<CTraderClient>? logger = null)
        : this(config, logger, ConnectionSetup.CreateFactory(config), null, null, false) { }

    /// <summary>
    /// Opens, authenticates and closes a dedicated application-only connection.
    /// </summary>
    public static async Task VerifyApplicationAsync(CTraderConfiguration config, CancellationToken cancellationToken)
    {
        // applicationOnly skips loading stored tokens and the sign-in and
        // HasApplicationCredentials checks; the token refresher is a fixed override that completes
        // at once.
        var verifier = new CTraderClient(config, null,
            ConnectionSetup.CreateFactory(config),
            _ => Task.FromResult(""), null, applicationOnly: true);
        // Cancelling the token disposes the verifier, which tears down an open still in progress
        // instead of waiting for it to finish.
        cancellationToken.Register(verifier.Dispose);
        try
        {
            await verifier.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // Clears the flag before disposing, so IsConnected already reports false while Dispose
            // runs.
            verifier.connected = false;
            verifier.Dispose();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter only matches a cancellation caused by the caller's token; both branches
            // dispose and rethrow, so the verifier never outlives this call.
            verifier.Dispose();
            throw;
        }
        catch (Exception)
        {
            verifier.Dispose();
            throw;
        }
    }

    internal CTraderClient(CTraderConfiguration config, ILogger<CTraderClient>? logger,
        IScheduler transportClientFactory,
        Func<CancellationToken, Task<string>>? refreshAccessTokenOverride = null,
        CooldownStore? historicalRequestPacer = null,
        bool applicationOnly = false)
    {
        // Validation order matters: a null configuration or factory fails first, before any stored
        // credentials are read.
        configuration = config ?? throw new ArgumentNullException(StringTable.StringEntry92());
        this.logger = logger;
        this.transportClientFactory = transportClientFactory ?? throw new ArgumentNullException(StringTable.StringEntry283());
        accessTokenRefresher = refreshAccessTokenOverride;
        registryKey = BuildCredentialFileName(configuration);
        credentialsFileName = BuildEndpointKey(configuration);
        // Without an injected pacer, a CooldownStore is created on the default state path.
        historicalPacer = historicalRequestPacer
            ?? new CooldownStore(GetDefaultStatePath());

        // Stored tokens are applied before the sign-in check below, so a cached access or refresh
        // token lets the constructor succeed.
        if (!applicationOnly) ApplyStoredCredentials();

        // Sign-in is required only when all four hold: not application-only, the client secret
        // selects the connect service, an account id above zero is set, and no access or refresh
        // token is present after loading.
        if (!applicationOnly &&
            Connect.CTraderConnect.UsesConnectService(configuration.ClientSecret) &&
            configuration.AccountId > 0 &&
            string.IsNullOrWhiteSpace(configuration.AccessToken) &&
            string.IsNullOrWhiteSpace(configuration.RefreshToken))
        {
            // Uses a pending sign-in requirement for this key if one exists; otherwise a generic
            // sign-in-required exception is built.
            var requirement = CTraderSignInRegistry.FindBlocking(registryKey, null);
            throw requirement is null
                ? CreateSignInRequired(StringTable.StringEntry284(), null)
                : new CTraderSignInRequiredException(requirement, null);
        }

        // Client id and secret are always required; the broader HasApplicationCredentials check is
        // skipped for application-only instances.
        if (string.IsNullOrWhiteSpace(configuration.ClientId) ||
            string.IsNullOrWhiteSpace(configuration.ClientSecret) ||
            (!applicationOnly && !configuration.HasApplicationCredentials))
            throw new ArgumentException(StringTable.StringEntry285());
    }

    private void ApplyStoredCredentials()
    {
        // Files are tried in enumeration order; the first one that yields a token pair wins and
        // the rest are ignored.
        foreach (var path in EnumerateCacheFiles())
        {
            try
            {
                var tokens = ToTokenPair(path);
                // A file that yields no pair is skipped and the search moves on to the next
                // candidate.
                if (!tokens.HasValue) continue;

                var (accessToken, refreshToken) = tokens.Value;
                // Each token overwrites the configuration only when present, so a file holding
                // just one token keeps the other configured value.
                if (accessToken is not null)
                {
                    configuration.AccessToken = accessToken;
                    logger?.LogInformation(StringTable.StringEntry286(), path);
                }

                if (refreshToken is not null)
                {
                    configuration.RefreshToken = refreshToken;
                    logger?.LogDebug(StringTable.StringEntry287());
                }

                // Returns after the first usable file, so a later file cannot override tokens
                // already applied.
                return;
            }
            catch (Exception ex)
            {
                // Any read or parse failure stops the search and surfaces as InvalidDataException
                // naming the file, rather than quietly falling through to the next file.
                throw new InvalidDataException(StringTable.StringEntry288() + path + StringTable.StringEntry125(), ex);
            }
        }
    }

    /// <summary>
    /// Runs the same search as ApplyStoredCredentials but only reports the tokens, leaving the
    /// configuration untouched.
    /// </summary>
    private bool TryLoadStoredCredentials(out string? accessToken, out string? refreshToken)
    {
        accessToken = null;
        refreshToken = null;

        foreach (var path in EnumerateCacheFiles())
        {
            try
            {
                var tokens = ToTokenPair(path);
                if (!tokens.HasValue) continue;

                (accessToken, refreshToken) = tokens.Value;
                // Either returned token can still be null when the file holds only one of them.
                return true;
            }
            catch (Exception ex)
            {
                // A bad file throws here too, so false means only that no file yielded a pair,
                // never that one failed to parse.
                throw new InvalidDataException(StringTable.StringEntry289() + path + StringTable.StringEntry125(), ex);
            }
        }

        // No cache file yielded a pair; both outputs stay null.
        return false;
    }
}
