/*
 * Wraps a ClientWebSocket for the Massive stream, exposing quote, trade, minute aggregate, status
 * and continuity-lost events plus a backfill callback. Construction checks the configured live and
 * delayed URLs, resolves the API key once and builds a socket whose keep-alive settings come from
 * the heartbeat timings. Event subscriptions are changed with lock-free compare-and-swap loops.
 * Per-channel state lives in channelStates and is read and changed under syncRoot, both when
 * channels are registered and when a pending session is abandoned.
 */
namespace WELVORO.Massive;

using System.Net.WebSockets;
using System.Text.Json;
using WELVORO.Core.Configuration;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;

/// <summary>
/// Low-level Massive WebSocket client.
/// </summary>
public sealed partial class MassiveWebSocketClient : IDisposable
{
    /// <summary>
    /// The two heartbeat defaults feed the public constructor, which forwards them to the internal
    /// one, where they become the socket's keep-alive interval and timeout.
    /// </summary>
    static readonly TimeSpan BaseDelay;
    static readonly TimeSpan MaxBackoff;
    static readonly TimeSpan CloseTimeout;
    static readonly TimeSpan DefaultHeartbeatInterval;
    static readonly TimeSpan DefaultHeartbeatTimeout;

    /// <summary>
    /// 4 * 1024 * 1024 is 4,194,304 bytes.
    /// </summary>
    const int MaxMessageBytes = 4 * 1024 * 1024;
    const int MaxBufferedEvents = 50000;
    const int ReceiveBufferSize = 16384;
    const int SendBufferSize = 4096;
    const int MaxFrameBytes = 262144;
    /// <summary>
    /// The L suffix makes these products long: 64 MiB is 67,108,864 bytes and 256 MiB is
    /// 268,435,456 bytes.
    /// </summary>
    const long MaxBackfillBytes = 64L * 1024 * 1024;
    const long MaxTotalBufferBytes = 256L * 1024 * 1024;

    private readonly MassiveApiConfiguration configuration;
    private readonly ILogger<MassiveWebSocketClient>? Logger;
    private readonly TimeProvider clock;
    private readonly string apiKey;
    private readonly TimeSpan heartbeatInterval;
    private readonly TimeSpan heartbeatTimeout;

    private readonly CancellationTokenSource shutdownSource = new();
    /// <summary>
    /// With an initial and maximum count of 1, this semaphore lets only one caller hold it at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Ordinal comparison means channel names that differ only in case are stored as separate
    /// entries.
    /// </summary>
    private readonly Dictionary<string, ChannelState> channelStates = new(StringComparer.Ordinal);
    private readonly object syncRoot = new();

    private ClientWebSocket? socket;
    private Task? receiveTask;
    private string? activeFeed;
    private PendingRequest? activeSession;
    /// <summary>
    /// These flags are volatile so IsConnected, which reads them without taking a lock, sees the
    /// latest writes from other threads.
    /// </summary>
    private volatile bool disposeRequested;
    private volatile bool isReady;
    /// <summary>
    /// These backing fields are replaced only through the CompareExchange loops in the event
    /// accessors below.
    /// </summary>
    private EventHandler<MassiveQuoteTick>? quoteHandler;
    private EventHandler<MassiveTradeTick>? tradeHandler;
    private EventHandler<MassiveAggregateBar>? aggregateBarHandler;
    private EventHandler<MassiveStreamStatusEvent>? statusChanged;
    private EventHandler<DateTime>? continuityLostHandler;
    private Func<MassiveStreamBackfillRequest, CancellationToken, Task>? backfillHandler;

    /// <summary>Creates a WebSocket client using the API key resolved from configuration.</summary>
    public MassiveWebSocketClient(
        MassiveApiConfiguration configuration,
        ILogger<MassiveWebSocketClient>? logger = null,
        TimeProvider? clock = null)
        : this(
            configuration,
            DefaultHeartbeatInterval,
            DefaultHeartbeatTimeout,
            logger,
            clock)
    {
    }

    /// <summary>
    /// Lets callers pick the heartbeat timings directly instead of taking the defaults.
    /// </summary>
    internal MassiveWebSocketClient(
        MassiveApiConfiguration configuration,
        TimeSpan heartbeatInterval,
        TimeSpan heartbeatTimeout,
        ILogger<MassiveWebSocketClient>? logger = null,
        TimeProvider? clock = null)
    {
        // The null check has to come first, because the URL checks below read properties of this
        // configuration.
        this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        // Both the live and the delayed URL go through ParseAllowedUri here, before any socket
        // exists.
        Archive.UriParser.ParseAllowedUri(this.configuration.WebSocketUrl, nameof(MassiveApiConfiguration.WebSocketUrl));
        Archive.UriParser.ParseAllowedUri(this.configuration.DelayedWebSocketUrl, nameof(MassiveApiConfiguration.DelayedWebSocketUrl));
        Logger = logger;
        // With no clock given, the system clock is used; passing a TimeProvider lets time-based
        // behaviour be controlled.
        this.clock = clock ?? TimeProvider.System;
        // The key is resolved once here and kept for the client's lifetime.
        apiKey = MassiveApiKeyResolver.Resolve(configuration);
        this.heartbeatInterval = heartbeatInterval;
        this.heartbeatTimeout = heartbeatTimeout;
        // This has to run after the heartbeat fields are set, because CreateSocket copies them
        // into the socket options.
        socket = CreateSocket();
    }

    /// <summary>
    /// Each call builds a new socket whose keep-alive interval and timeout match heartbeatInterval
    /// and heartbeatTimeout.
    /// </summary>
    private ClientWebSocket CreateSocket() => new()
    {
        Options =
        {
            KeepAliveInterval = heartbeatInterval,
            KeepAliveTimeout = heartbeatTimeout
        }
    };

    /// <summary>Raised when a quote is received.</summary>
    public event EventHandler<MassiveQuoteTick>? QuoteReceived
    {
        // Reads the current list, combines in the new handler and swaps it in only if the field
        // still holds the list that was read. If another thread changed it in between,
        // CompareExchange returns a different reference and the loop tries again, so two
        // concurrent subscriptions both end up in the list.
        add
        {
            EventHandler<MassiveQuoteTick>? invocationList;
            EventHandler<MassiveQuoteTick>? combined;
            do
            {
                invocationList = quoteHandler;
                combined = (EventHandler<MassiveQuoteTick>?)Delegate.Combine(invocationList, value);
            } while (Interlocked.CompareExchange(ref quoteHandler, combined, invocationList) != invocationList);
        }
        // Same retry loop as add. If the handler isn't in the list, Delegate.Remove returns the
        // list unchanged, and removing the last handler leaves the field null.
        remove
        {
            EventHandler<MassiveQuoteTick>? invocationList;
            EventHandler<MassiveQuoteTick>? combined;
            do
            {
                invocationList = quoteHandler;
                combined = (EventHandler<MassiveQuoteTick>?)Delegate.Remove(invocationList, value);
            } while (Interlocked.CompareExchange(ref quoteHandler, combined, invocationList) != invocationList);
        }
    }

    /// <summary>Raised when a trade is received.</summary>
    public event EventHandler<MassiveTradeTick>? TradeReceived
    {
        // Same compare-and-swap pattern as QuoteReceived, applied to tradeHandler.
        add
        {
            EventHandler<MassiveTradeTick>? invocationList;
            EventHandler<MassiveTradeTick>? combined;
            do
            {
                invocationList = tradeHandler;
                combined = (EventHandler<MassiveTradeTick>?)Delegate.Combine(invocationList, value);
            } while (Interlocked.CompareExchange(ref tradeHandler, combined, invocationList) != invocationList);
        }
        remove
        {
            EventHandler<MassiveTradeTick>? invocationList;
            EventHandler<MassiveTradeTick>? combined;
            do
            {
                invocationList = tradeHandler;
                combined = (EventHandler<MassiveTradeTick>?)Delegate.Remove(invocationList, value);
            } while (Interlocked.CompareExchange(ref tradeHandler, combined, invocationList) != invocationList);
        }
    }

    /// <summary>Raised when a minute aggregate is received.</summary>
    public event EventHandler<MassiveAggregateBar>? MinuteAggregateReceived
    {
        // Same compare-and-swap pattern, applied to aggregateBarHandler.
        add
        {
            EventHandler<MassiveAggregateBar>? invocationList;
            EventHandler<MassiveAggregateBar>? combined;
            do
            {
                invocationList = aggregateBarHandler;
                combined = (EventHandler<MassiveAggregateBar>?)Delegate.Combine(invocationList, value);
            } while (Interlocked.CompareExchange(ref aggregateBarHandler, combined, invocationList) != invocationList);
        }
        remove
        {
            EventHandler<MassiveAggregateBar>? invocationList;
            EventHandler<MassiveAggregateBar>? combined;
            do
            {
                invocationList = aggregateBarHandler;
                combined = (EventHandler<MassiveAggregateBar>?)Delegate.Remove(invocationList, value);
            } while (Interlocked.CompareExchange(ref aggregateBarHandler, combined, invocationList) != invocationList);
        }
    }

    /// <summary>Raised for stream status changes.</summary>
    public event EventHandler<MassiveStreamStatusEvent>? StatusReceived
    {
        // Same compare-and-swap pattern, applied to statusChanged.
        add
        {
            EventHandler<MassiveStreamStatusEvent>? invocationList;
            EventHandler<MassiveStreamStatusEvent>? combined;
            do
            {
                invocationList = statusChanged;
                combined = (EventHandler<MassiveStreamStatusEvent>?)Delegate.Combine(invocationList, value);
            } while (Interlocked.CompareExchange(ref statusChanged, combined, invocationList) != invocationList);
        }
        remove
        {
            EventHandler<MassiveStreamStatusEvent>? invocationList;
            EventHandler<MassiveStreamStatusEvent>? combined;
            do
            {
                invocationList = statusChanged;
                combined = (EventHandler<MassiveStreamStatusEvent>?)Delegate.Remove(invocationList, value);
            } while (Interlocked.CompareExchange(ref statusChanged, combined, invocationList) != invocationList);
        }
    }

    /// <summary>Raised whenever the client cannot prove event continuity.</summary>
    public event EventHandler<DateTime>? ContinuityLost
    {
        // Same compare-and-swap pattern, applied to continuityLostHandler.
        add
        {
            EventHandler<DateTime>? invocationList;
            EventHandler<DateTime>? combined;
            do
            {
                invocationList = continuityLostHandler;
                combined = (EventHandler<DateTime>?)Delegate.Combine(invocationList, value);
            } while (Interlocked.CompareExchange(ref continuityLostHandler, combined, invocationList) != invocationList);
        }
        remove
        {
            EventHandler<DateTime>? invocationList;
            EventHandler<DateTime>? combined;
            do
            {
                invocationList = continuityLostHandler;
                combined = (EventHandler<DateTime>?)Delegate.Remove(invocationList, value);
            } while (Interlocked.CompareExchange(ref continuityLostHandler, combined, invocationList) != invocationList);
        }
    }

    /// <summary>
    /// Callback invoked with requests to backfill missed events.
    /// </summary>
    public Func<MassiveStreamBackfillRequest, CancellationToken, Task>? BackfillRequested
    {
        // A plain field read and write with no Interlocked; reading or writing a single reference
        // is atomic.
        get => backfillHandler;
        set => backfillHandler = value;
    }

    /// <summary>Whether the client is ready and its socket is in the open state.</summary>
    public bool IsConnected => !disposeRequested && isReady && socket.State == WebSocketState.Open;

    /// <summary>
    /// Holding syncRoot means any other code that takes the lock sees the abandoned flag, the
    /// emptied buffer and the removed channels together, never part of the way through.
    /// </summary>
    private void AbandonSession(PendingRequest session)
    {
        lock (syncRoot)
        {
            session.Abandoned = true;
            session.BufferedEvents.Clear();
            RemoveChannels(session.Channels);
        }
    }

    /// <summary>
    /// Drops null, empty and whitespace-only names, trims the rest, then removes exact duplicates
    /// and keeps the first one seen. Example: [" T.X ", "T.X", "", "t.x"] becomes ["T.X", "t.x"]. A
    /// null input gives an empty array.
    /// </summary>
    private static string[] NormalizeChannels(IEnumerable<string>? channels)
        => channels is null ? [] : channels.Where(static channel => !string.IsNullOrWhiteSpace(channel)).Select(static channel => channel.Trim()).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Stamps each newly tracked channel with the time returned by GetFeedTimeUtc.
    /// </summary>
    private void RegisterChannels(IEnumerable<string> channels)
        => TrackChannels(channels, GetFeedTimeUtc());

    /// <summary>
    /// Adds a state entry for each channel that isn't tracked yet, with connectedAt as its first
    /// value and default as its second. A null input does nothing.
    /// </summary>
    private void TrackChannels(IEnumerable<string> channels, DateTime connectedAt)
    {
        if (channels is null)
        {
            return;
        }
        lock (syncRoot)
        {
            foreach (var channel in channels)
            {
                // Whitespace names are skipped here as well, so callers can pass lists that were
                // never normalized.
                if (string.IsNullOrWhiteSpace(channel))
                {
                    continue;
                }
                // TryAdd leaves an existing entry as it is, so registering a channel again doesn't
                // reset its timestamp. When the input repeats a name, the first occurrence wins.
                channelStates.TryAdd(
                    channel.Trim(),
                    new ChannelState(connectedAt, default));
            }
        }
    }
}
