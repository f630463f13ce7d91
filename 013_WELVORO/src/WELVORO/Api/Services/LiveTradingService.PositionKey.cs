/*
 * Declares parts of three nested classes of LiveTradingService. PositionKey holds per-connection
 * state for a broker client: flags, sequence counters, per-id caches, event handlers and
 * semaphores, with a constructor that derives mutation permissions and a command channel from the
 * normalized provider id. EventWaiter.WaitForAsync lets a caller wait for a buffered execution
 * event that matches a predicate, using a lock-guarded event list and a replaceable completion
 * signal that are shared with code that adds events. BarHistoryLoader contributes no members here.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.Core;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Core.LiveBroker;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Serilog;
using ProtoArray = Google.Protobuf.Collections.RepeatedField<int>;
using ProtoMessage = Google.Protobuf.IMessage;
using ProtoPayloadType = OpenAPI.Net.ProtoOAPayloadType;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WELVORO.Massive;
using WELVORO.Screener;
using WELVORO.Engine;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using WELVORO.Api.Services.Notifications;
using Microsoft.AspNetCore.Mvc;
using WELVORO.Alpaca;
using WELVORO.CTrader;
using WELVORO.InteractiveBrokers;
using WELVORO.Simulation;
using Backtesting;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private sealed partial class PositionKey
    {
        private string key;
        private ILiveBrokerClient brokerClient;
        private readonly string providerId;
        /// <summary>
        /// Volatile so a flag set on one thread is seen by loops or handlers running on other
        /// threads without taking a lock.
        /// </summary>
        public volatile bool isStopping;
        private bool isConnected;
        private bool isReconciling;
        public int reconnectAttempts;
        public volatile bool isReady;
        private PositionAccountMetadata connectionKey;
        private string serverName;
        public volatile bool isMarketDataOnly;
        public volatile bool canMutate;
        public long spotSequence;
        public long executionSequence;
        private Task pumpTask;
        public int pendingCount;
        private long lastEventTicks;
        private readonly Channel<AuthoritativeExecutionRecord> commandChannel;
        private AuthoritativeBrokerAccountCoordinator coordinator;
        private Task runTask;
        private Exception fault;
        private string lastErrorText;
        private DateTime? lastReconcileTime;
        private long reconcileSequence;
        private bool isFlushing;
        private DateTime? connectedAt;
        private ProtoOAReconcileRes reconcileResponse;
        private DateTime? lastSpotTime;
        private DateTime? lastExecutionTime;
        private DateTime? lastDisconnectTime;
        private long? lastOrderId;
        private RefreshRun sessionState;
        private bool isPaused;
        private long stateRevision;
        private bool isSubscribed;
        private bool isDisposed;
        private long heartbeatSequence;
        private AuthorityRecoveryState? closeReason;
        private long sequenceBase;
        private CancellationTokenSource reconnectCts;
        private long reconnectDelayTicks;
        private EventHandler<LiveBrokerAccountPosition> positionHandler;
        private bool isDraining;
        public int drainCount;
        private EventHandler<LiveBrokerPositionUnrealizedPnl> pnlHandler;
        private Task drainTask;
        private bool isStarted;
        private EventHandler<ProtoOASpotEvent> spotHandler;
        private EventHandler<ProtoOASpotEvent> spotUpdateHandler;
        private EventHandler<ProtoOAExecutionEvent> executionHandler;
        private EventHandler<ProtoOAOrderErrorEvent> orderErrorHandler;
        private readonly ConcurrentDictionary<long, string> symbolsById = new ConcurrentDictionary<long, string>();
        private readonly ConcurrentDictionary<long, int> digitsById = new ConcurrentDictionary<long, int>();
        private readonly ConcurrentDictionary<long, LiveBrokerQuantityContract> quantityByPosition = new ConcurrentDictionary<long, LiveBrokerQuantityContract>();
        private readonly ConcurrentDictionary<long, LiveBrokerPriceContract> pricesByPosition = new ConcurrentDictionary<long, LiveBrokerPriceContract>();
        private readonly ConcurrentDictionary<string, decimal> balanceByAsset = new ConcurrentDictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are compared case-insensitively. The field is volatile, so readers always get the
        /// most recently assigned dictionary reference.
        /// </summary>
        public volatile IReadOnlyDictionary<string, (long Id, bool Reverse)> accountFlags = new Dictionary<string, (long, bool)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each of these three semaphores has an initial and maximum count of one, so it works as
        /// an async-capable mutex that callers can await instead of blocking.
        /// </summary>
        private readonly SemaphoreSlim gateLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim reconcileLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim subscribeLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Dictionary is not thread-safe, so concurrent access must be guarded externally, for
        /// example with stateLock.
        /// </summary>
        public readonly Dictionary<long, (long SymbolId, long PositionId, bool Success)> sessionSnapshots
            =
            new Dictionary<long, (long, long, bool)>();

        public readonly Queue<long> pendingIds = new Queue<long>();
        private readonly CancellationTokenSource shutdownCts = new CancellationTokenSource();
        public readonly object stateLock = new object();
        public readonly object eventLock = new object();
        public readonly ConcurrentDictionary<long, byte> seenTokens = new ConcurrentDictionary<long, byte>();
        private readonly object syncLock = new object();

        /// <summary>
        /// RunContinuationsAsynchronously stops awaiting continuations from running inline on the
        /// thread that completes the source, which could otherwise happen while that thread holds a
        /// lock.
        /// </summary>
        private TaskCompletionSource<long> recoveryReadySource
            = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Maximum count one means repeated wake-ups collapse into a single pending signal. A
        /// Release when the count is already one throws SemaphoreFullException.
        /// </summary>
        private readonly SemaphoreSlim wakeSignal = new SemaphoreSlim(0, 1);
        private readonly ConcurrentDictionary<long, DateTime> openedAt = new ConcurrentDictionary<long, DateTime>();
        private readonly ConcurrentDictionary<long, DateTime> closedAt = new ConcurrentDictionary<long, DateTime>();
        private readonly Dictionary<string, int> retryCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<long, SemaphoreSlim> symbolLocks = new ConcurrentDictionary<long, SemaphoreSlim>();
        private readonly ConcurrentDictionary<long, string> accountNames = new ConcurrentDictionary<long, string>();
        private readonly List<ProtoOAExecutionEvent> executionBuffer = [];

        private TaskCompletionSource<bool> executionsReadySource = new TaskCompletionSource<bool>(TaskCreationOptions
            .RunContinuationsAsynchronously);

        private bool isFirstPass = true;
        private readonly List<ProtoOAExecutionEvent> pendingExecutions = [];
        private readonly Dictionary<long, ProtoOAPosition> positionsById = new Dictionary<long, ProtoOAPosition>();
        private readonly Dictionary<long, decimal> unrealizedByPosition = new Dictionary<long, decimal>();
        private readonly ConcurrentDictionary<long, SessionEntry> sessions = new ConcurrentDictionary<long, SessionEntry>();
        private readonly ConcurrentDictionary<long, DateTime> heartbeatTimes = new ConcurrentDictionary<long, DateTime>();
        private readonly ConcurrentDictionary<long, DateTime> lastSeenTimes = new ConcurrentDictionary<long, DateTime>();
        private readonly ConcurrentDictionary<long, DateTime> expiryTimes = new ConcurrentDictionary<long, DateTime>();
        private readonly ConcurrentDictionary<long, SemaphoreSlim> accountLocks = new ConcurrentDictionary<long, SemaphoreSlim>();
        private readonly ConcurrentDictionary<long, SemaphoreSlim> orderLocks = new ConcurrentDictionary<long, SemaphoreSlim>();
        private readonly ConcurrentDictionary<long, AccountState> stateByAccount = new ConcurrentDictionary<long, AccountState>();
        private readonly ConcurrentDictionary<long, DateTime> timestamps = new ConcurrentDictionary<long, DateTime>();
        private readonly ConcurrentDictionary<long, int> counters = new ConcurrentDictionary<long, int>();
        private readonly Queue<PositionProjection> workItems = new Queue<PositionProjection>();
        private readonly SemaphoreSlim workLock = new SemaphoreSlim(1, 1);
        private readonly HashSet<long> activeKeys = [];
        private readonly ConcurrentDictionary<long, ProtoOASpotEvent> spotEvents = new ConcurrentDictionary<long, ProtoOASpotEvent>();

        private readonly ConcurrentDictionary<long, LiveBrokerPositionUnrealizedPnl> pnlByPosition =
            new ConcurrentDictionary<long, LiveBrokerPositionUnrealizedPnl>();

        /// <summary>
        /// Same single-slot signalling as wakeSignal: at most one pending release, and a release
        /// beyond that throws.
        /// </summary>
        private readonly SemaphoreSlim queueSignal = new SemaphoreSlim(0, 1);
        private long[] pendingSequences = [];
        private long[] knownSequences = [];

        public PositionKey(string key, ILiveBrokerClient brokerClient, string providerId, bool marketDataOnly)
        {
            this.key = key;
            this.brokerClient = brokerClient;
            // The normalized id is stored so that later string comparisons against ProviderId are
            // ordinal and exact.
            this.providerId = TradingVenueIds.Normalize(providerId);
            isMarketDataOnly = marketDataOnly;
            // Mutation is allowed only when the normalized provider id equals the value returned
            // by mB() and the connection is not market-data-only.
            canMutate = string.Equals(ProviderId, Messages.ErrorText.mB(), StringComparison.Ordinal) && !marketDataOnly;
            // For any other provider, commandChannel is left null, so users of it must handle that
            // case.
            if (string.Equals(ProviderId, Messages.ErrorText.mB(), StringComparison.Ordinal))
            {
                // With a bound of 1024 and Wait mode, the 1025th unread record makes writers await
                // free space instead of dropping records. The channel expects a single reader but
                // allows many writers.
                commandChannel = Channel.CreateBounded<AuthoritativeExecutionRecord>(new BoundedChannelOptions(1024)
                {
                    SingleReader = true,
                    SingleWriter = false,
                    FullMode = BoundedChannelFullMode.Wait,
                    AllowSynchronousContinuations = false
                });
            }

            // A fresh source is created for every instance, so tokens taken from it are specific
            // to this connection.
            MutationAuthorityCts = new CancellationTokenSource();
            if (TradingVenueIds.IsAlpaca(ProviderId))
            {
                // For Alpaca providers the source is cancelled immediately, so any work tied to
                // its token sees cancellation straight away.
                MutationAuthorityCts.Cancel();
            }

            // RecoveryReady is completed with 0 at construction, so code that awaits recovery does
            // not block on a new connection. TrySetResult has no effect if it was already
            // completed.
            RecoveryReady.TrySetResult(0L);
        }
    }

    private sealed partial class EventWaiter : IDisposable
    {
        /// <summary>
        /// Returns the first buffered execution event for which matcher returns true, removing it
        /// from the buffer. Returns null if timeout elapses or cancelToken fires first. Events
        /// added later wake the loop through the signal, and the buffer is then scanned again from
        /// the start.
        /// </summary>
        public async Task<ProtoOAExecutionEvent> WaitForAsync(
            Func<ProtoOAExecutionEvent, bool> matcher,
            TimeSpan timeout,
            CancellationToken cancelToken)
        {
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
            // The timeout applies to the whole wait across all loop iterations, not to each
            // individual wait. For example, a 5 s timeout followed by three wake-ups still ends
            // about 5 s after the call.
            linkedCts.CancelAfter(timeout);
            while (!linkedCts.IsCancellationRequested)
            {
                Task signal;
                lock (gate)
                {
                    // Scanning in index order means the oldest matching event wins when several
                    // match.
                    for (int i = 0; i < events.Count; i++)
                    {
                        ProtoOAExecutionEvent executionEvent = events[i];
                        if (matcher(executionEvent))
                        {
                            // Removing the event before returning stops a later call from
                            // receiving the same event again.
                            events.RemoveAt(i);
                            return executionEvent;
                        }
                    }

                    // A completed signal would make the next await return at once and cause a busy
                    // loop. It is therefore replaced with a fresh, uncompleted source before being
                    // captured.
                    if (this.signal.Task.IsCompleted)
                    {
                        this.signal = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
                    }

                    // The task is captured while the lock is held. If it were captured after the
                    // lock was released, a signal completed in between could be lost, or the wait
                    // could use a source that had already been replaced.
                    signal = this.signal.Task;
                }

                try
                {
                    // The wait ends when the signal completes, which starts a fresh scan of the
                    // buffer. It also ends when either the caller's token or the timeout cancels
                    // the linked token.
                    await signal.WaitAsync(linkedCts.Token);
                }
                catch (OperationCanceledException)
                {
                    // Caller cancellation and timeout both produce null instead of an exception,
                    // so callers cannot tell which one happened.
                    return null;
                }
            }

            // Reached when cancellation is observed at the top of the loop between iterations. The
            // result is null, the same as a cancelled await.
            return null;
        }
    }

    private sealed partial class BarHistoryLoader : IWarmupCoverage
    {
    }
}
