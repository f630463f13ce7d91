/*
 * Declares the per-session state held by the private nested LiveSessionEntry class inside
 * LiveTradingService. It holds identity and instrument values fixed at construction, mutable
 * status, timing and pricing fields, and channels and tasks for background work. It also holds
 * broker clients, subscriptions, event handler slots and counters. Public and volatile fields can
 * be read or set directly by the enclosing service, while private fields stay reachable only
 * through this class's own members.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Core.Events;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine;
using WELVORO.Engine.Native;
using Backtesting;

namespace WELVORO.Api.Services;

/// <summary>
/// In-memory registry of live trading sessions.
/// </summary>
public sealed partial class LiveTradingService : AccountFigures.IAccountFiguresTargetSource, IDisposable, Notifications.INotificationActionExecutor
{
    private sealed partial class LiveSessionEntry
    {
        private bool isStopRequested;
        private bool isFaulted;
        private bool MarketData;
        private LiveReleaseSessionCheckpoint? releaseCheckpoint;
        private Exception? failure;
        private long startedTicks;
        private long stoppedTicks;
        /// <summary>
        /// Readonly fields such as this one can be assigned only in an initializer or a
        /// constructor, so they stay fixed for the entry's lifetime and changing them means
        /// building a new entry.
        /// </summary>
        private readonly string sessionId;
        /// <summary>
        /// Typed as the entry class itself, so one entry can point at another; null when there is
        /// no such entry.
        /// </summary>
        private readonly LiveSessionEntry? parentState;
        private readonly LiveSessionInstrumentDto instrument;
        private CurrencyGraph? feed;
        private IReadOnlyList<LivePositionDto>? positions;
        private LiveBrokerSnapshotObservationDto? brokerObservation;
        private IReadOnlyList<LiveOrderDto>? brokerOrders;
        private List<LiveLocalOrderDto>? localOrders;
        private List<LiveTradeDto>? trades;
        /// <summary>
        /// Channel and Task fields start as null by default, so any reader must handle the case
        /// where they were never created.
        /// </summary>
        private Channel<ControlItem>? eventChannel;
        private Task? pumpTask;
        /// <summary>
        /// As plain long fields, updates from more than one thread need Interlocked or a lock to
        /// stay atomic and visible, because the declaration gives no such guarantee.
        /// </summary>
        public long BarsProcessed;
        public long AccountId;
        private string? sourceName;
        private BacktestConfig? backtestConfig;
        private LiveSessionStartRequest? startRequest;
        private readonly Symbol primarySymbol;
        private Symbol? secondarySymbol;
        private Symbol? quoteSymbol;
        private MarketContext? router;
        private MarketDataSubscription? tracker;
        private readonly List<AdditionalInstrument> bindings;
        private readonly Timeframe timeframe;
        /// <summary>
        /// This readonly source and the public nullable Cancellation field are separate
        /// CancellationTokenSource instances, and each implements IDisposable.
        /// </summary>
        private readonly CancellationTokenSource cancelSource;
        private LiveSessionStatus status;
        private readonly DateTime createdAt;
        /// <summary>
        /// Nullable delegate: invoking it while null throws NullReferenceException, so a caller
        /// needs a null check or a fallback.
        /// </summary>
        private Func<DateTime>? clock;
        private long ticksElapsed;
        private bool isWarm;
        private DateTime? lastHeartbeat;
        private DateTime? lastBarTime;
        private string? errorMessage;
        private Task? loopTask;
        private string? accountId;
        private string? brokerName;
        private string? venueKey;
        private DateTime? connectedAt;
        private DateTime? disconnectedAt;
        public long RequestCount;
        public int RetryAttempts;
        private string? orderTag;
        private DateTime? reconnectAt;
        private bool needsResync;
        private long? lastSequence;
        private readonly string symbolKey;
        private readonly string displayName;
        private readonly DateTime startedAt;
        public CancellationTokenSource? Cancellation;
        private readonly bool isPaper;
        private readonly string accountKey;
        private string? stateLabel;
        private string? exitReason;
        private LiveSessionStatusResponse? lastResponse;
        /// <summary>
        /// With volatile, each read sees the latest write from any thread and is not reordered
        /// around it, but a read followed by a write on these flags is still not atomic.
        /// </summary>
        public volatile bool IsRunning;
        public volatile bool IsStopping;
        public volatile string? CurrentPhase;
        public volatile string? LastError;
        public bool IsPaused;
        /// <summary>
        /// C# allows a volatile enum only when its underlying type is int-sized or smaller, so
        /// widening ExecutionMode's base type to long would stop this line compiling.
        /// </summary>
        public volatile ExecutionMode CurrentMode;
        private long? lastFillId;
        public int ReconnectCount;
        private string? sessionTag;
        private string? tradeNote;
        private LiveVenueConnectionOptions? primaryVenueOptions;
        private LiveVenueConnectionOptions? secondaryVenueOptions;
        private LiveVenueConnectionOptions? tertiaryVenueOptions;
        private LiveVenueConnectionOptions? quaternaryVenueOptions;
        private DateTime? lastPriceTime;
        private bool hasPendingOrder;
        private int retryLimit;
        private int pendingCount;
        private string? hostKey;
        private string? accountLabel;
        private string? clientLabel;
        private ILiveBrokerClient? brokerClient;
        private decimal? minPrice;
        private decimal? maxPrice;
        private string? sourceAlias;
        private long? lastTradeId;
        private long tradeCount;
        private string? keyLabel;
        private ILiveBrokerClient? fallbackClient;
        private bool isConnected;
        private IEventBus? eventBus;
        private BacktestEngine? engine;
        public volatile bool IsEngineReady;
        public volatile bool IsStreaming;
        private bool isDrained;
        /// <summary>
        /// This is a non-nullable DateTime, so it is DateTime.MinValue until assigned and any
        /// comparison against the current time treats it as already passed.
        /// </summary>
        private DateTime nextCheck;
        private AlgorithmBase? algorithm;
        private BacktestResult? result;
        private Task? runTask;
        private Task? feedTask;
        private Channel<LiveBrokerMinuteBar>? minuteBarChannel;
        private Bar? currentBar;
        private Channel<ProtoOASpotEvent>? spotChannel;
        private Task? spotTask;
        private bool hasSpotData;
        private DateTime? spotStartedAt;
        private DateTime? spotStoppedAt;
        private bool awaitingAck;
        private string? regionKey;
        private bool closing;
        private bool closed;
        private string? sideLabel;
        private LiveBrokerMarketDataFault? marketDataFault;
        private bool hasFault;
        private LiveBrokerMarketDataFault? previousFault;
        private string? legacyLabel;
        private Task? heartbeatTask;
        public long HeartbeatCount;
        private long lastHeartbeatTicks;
        private string? levelLabel;
        public long AckCount;
        public long DroppedCount;
        /// <summary>
        /// Keeping the IDisposable lets the subscription be ended later by calling Dispose on it,
        /// and a null field means there is nothing to release.
        /// </summary>
        private IDisposable? quoteSubscription;
        private IDisposable? depthSubscription;
        private long startSequence;
        private long endSequence;
        private ProtoOASymbol? symbolInfo;
        private ProtoOASymbol? quoteSymbolInfo;
        private int precision;
        private DateTime? openedAt;
        private DateTime? closedAt;
        private DateTime? expiresAt;
        public BarSeriesKey PublicQuote;
        private DateTime? nextRefresh;
        private LiveBrokerQuantityContract? quantityContract;
        private DateTime priceTimestamp;
        private LiveBrokerPriceContract? priceContract;
        private NativePriceGrid? priceGrid;
        /// <summary>
        /// These decimals default to 0m, and decimal division by a zero lot or tick size throws
        /// DivideByZeroException instead of yielding infinity.
        /// </summary>
        private decimal lotSize;
        private decimal tickSize;
        private long orderCount;
        /// <summary>
        /// Nullable quotes use lifted operators: with bid 1.1000 and ask null, ask - bid evaluates
        /// to null rather than throwing, so derived values must be checked for null.
        /// </summary>
        private decimal? bid;
        private decimal? ask;
        private DateTime? lastQuoteAt;
        private long barCount;
        private long flatCount;
        private string? marketLabel;
        private string? marketTag;
        private bool isAligned;
        private decimal? stopPrice;
        private decimal? takeProfit;
        private decimal? trailingDistance;
        private DateTime? triggerAt;
        public int ErrorCount;
        private int retryBudget;
        private int attemptIndex;
        private string? nameLabel;
        private string? outcomeLabel;
        public long EventsSent;
        private DateTime? lastSentAt;
        private long? lastEventId;
        private DateTime? deadline;
        private DateTime baseline;
        public string? ServerName;
        private decimal? realizedPnl;
        private DateTime? expiry;
        public int AttemptCount;
        /// <summary>
        /// Volatile on a reference makes a swapped-in cache instance visible to other threads at
        /// once, but it does not protect the cache's own contents.
        /// </summary>
        private volatile ObservationCache? observations;
        private int pendingCheck;
        public bool IsFlagged;
        public long Cursor;
        public long? LastId;
        public bool IsLive;
        public bool IsRecovering;
        public volatile bool IsClosing;
        public int Priority;
        public int Weight;
        public int Rank;
        public long Checksum;
        /// <summary>
        /// Storing the delegate instance lets the same instance be passed to a later -=. Removal
        /// matches by delegate equality, so a freshly created lambda would leave the original
        /// handler attached.
        /// </summary>
        private EventHandler<ProtoOASpotEvent>? spotReceivedHandler;
        private EventHandler<ProtoOAExecutionEvent>? executionReceivedHandler;
        private EventHandler<ProtoOAOrderErrorEvent>? orderErrorReceivedHandler;
        private EventHandler<LiveBrokerMinuteBar>? minuteBarReceivedHandler;
        private EventHandler<LiveBrokerMarketDataFault>? marketDataFaultedHandler;
    }
}
