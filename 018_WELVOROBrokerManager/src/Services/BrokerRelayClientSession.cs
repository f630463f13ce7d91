/*
 * Wraps one relay client's WebSocket. It tracks which lease ids the connection currently holds,
 * whether it has been disposed, and traffic and pending-send counters for reporting.
 * ReceiveTextAsync reads fragments until the end of a message. It accepts only text within a byte
 * cap, with no byte order mark and valid UTF-8, and aborts the socket on any violation. Outbound
 * messages enter through SendAsync. The lease and closed checks classify a failed send as
 * TargetUnavailable or Failed. Dispose only raises the closed flag; the socket itself is ended
 * through Abort.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayClientSession : IDisposable
{
    /// <summary>
    /// Cap of 1,048,576 bytes, checked against the running total of all fragments of one message
    /// rather than each fragment alone.
    /// </summary>
    public const int MaxInboundMessageBytes = 1024 * 1024;
    public static readonly TimeSpan DefaultSendTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// With throwOnInvalidBytes set, malformed sequences raise DecoderFallbackException instead of
    /// becoming U+FFFD, which ReceiveTextAsync turns into an abort.
    /// </summary>
    private static readonly UTF8Encoding StrictInboundUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private readonly WebSocket _socket;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Used as a concurrent set, since the byte value is never read. Ordinal comparison makes lease
    /// ids match case-sensitively.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _leaseIds = new(StringComparer.Ordinal);
    private readonly ILogger<BrokerRelayClientSession> _logger;
    private readonly TimeSpan _sendTimeout;
    /// <summary>
    /// 0 while live and 1 after Dispose; it is read with Volatile.Read because sends, receives and
    /// status checks can run on different threads.
    /// </summary>
    private int _closed;
    private readonly string _connectionId;
    private int _sendFailureReported;
    private readonly DateTime _connectedAtUtc = DateTime.UtcNow;
    private readonly RelayTrafficMeter _receivedTraffic = new();
    private readonly RelayTrafficMeter _sentTraffic = new();
    private int _pendingSends;
    internal Func<int>? PendingRequestCountProvider { get; set; }

    public BrokerRelayClientSession(WebSocket socket, ILogger<BrokerRelayClientSession> logger, TimeSpan? sendTimeout = null)
    {
        _socket = socket;
        _logger = logger;
        _sendTimeout = sendTimeout ?? DefaultSendTimeout;
        _connectionId = Guid.NewGuid().ToString("N");
    }

    public string ConnectionId => _connectionId;
    public TimeSpan SendTimeout => _sendTimeout;
    /// <summary>
    /// One-shot latch: when two failures race, only the first caller gets true, so a send failure
    /// is reported once per session.
    /// </summary>
    public bool TryMarkSendFailureReported() => Interlocked.Exchange(ref _sendFailureReported, 1) == 0;
    public DateTime ConnectedAtUtc => _connectedAtUtc;
    public RelayTrafficMeter Received => _receivedTraffic;
    public RelayTrafficMeter Sent => _sentTraffic;
    public int PendingSends => Volatile.Read(ref _pendingSends);
    public int PendingRequests => PendingRequestCountProvider?.Invoke() ?? 0;
    public bool IsOpen
    {
        get
        {
            // The closed flag overrides the socket state, so a disposed session reports closed
            // even if the socket is still Open.
            if (Volatile.Read(ref _closed) != 0)
            {
                return false;
            }

            // CloseReceived still counts as open because the peer has only half-closed, and this
            // side can still send.
            return _socket.State == WebSocketState.Open
                || _socket.State == WebSocketState.CloseReceived;
        }
    }

    /// <summary>
    /// Adding an id that is already held is a no-op, so repeated adds leave a single entry.
    /// </summary>
    public void AddLease(string leaseId)
    {
        _leaseIds.TryAdd(leaseId, 0);
    }

    public void RemoveLease(string leaseId)
    {
        _leaseIds.TryRemove(leaseId, out _);
    }

    /// <summary>
    /// ToList copies the keys, so callers can iterate while leases are added or removed
    /// concurrently.
    /// </summary>
    public IReadOnlyList<string> GetLeaseIdsSnapshot()
    {
        return _leaseIds.Keys.ToList();
    }

    internal Task<BrokerRelaySendOutcome> SendAsync<TPayload>(string messageId, TPayload envelope, CancellationToken cancellationToken)
    {
        // Null, empty or whitespace ids throw ArgumentException before anything is queued.
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);
        return EnqueueSendAsync(messageId, envelope, cancellationToken);
    }

    /// <summary>
    /// A null lease id means the send is not lease-targeted, so it is never treated as unavailable.
    /// </summary>
    private bool IsTargetUnavailable(string? leaseId)
    {
        return leaseId is not null
            && (Volatile.Read(ref _closed) != 0 || !_leaseIds.ContainsKey(leaseId));
    }

    private bool IsLeaseUnavailable(string leaseId)
    {
        return Volatile.Read(ref _closed) != 0 || !_leaseIds.ContainsKey(leaseId);
    }

    private BrokerRelaySendOutcome GetSendFailureOutcome(string? leaseId)
    {
        // Example: if the lease was removed or the session disposed, the result is
        // TargetUnavailable; if the lease is still held, or no lease was given, it is Failed.
        return leaseId is not null && IsLeaseUnavailable(leaseId)
            ? BrokerRelaySendOutcome.TargetUnavailable
            : BrokerRelaySendOutcome.Failed;
    }

    public void Abort()
    {
        // Exceptions from Abort are swallowed so that the rejection paths below can still throw
        // their own WebSocketException.
        try
        {
            _socket.Abort();
        }
        catch
        {
        }
    }

    public async Task<string?> ReceiveTextAsync(CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _closed) != 0) throw new ObjectDisposedException(nameof(BrokerRelayClientSession));

        // One 16 KiB buffer is reused for every fragment, and the MemoryStream accumulates the
        // whole message.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            var segment = new ArraySegment<byte>(buffer);
            result = await _socket.ReceiveAsync(segment, cancellationToken);
            // A Close frame yields null even mid-message; any fragments already buffered are
            // dropped.
            if (result.MessageType == WebSocketMessageType.Close) return null;

            if (result.MessageType != WebSocketMessageType.Text)
            {
                Abort();
                throw new WebSocketException("Broker Manager upstream relay only accepts text messages.");
            }

            // Example: with 1,040,000 bytes buffered and a full 16,384-byte fragment, the total is
            // 1,056,384, which exceeds 1,048,576, so the connection is aborted.
            if (message.Length + result.Count > MaxInboundMessageBytes)
            {
                Abort();
                throw new WebSocketException($"Broker Manager discarded an upstream relay message over {MaxInboundMessageBytes} bytes.");
            }

            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        var data = message.ToArray();
        // Counted once per complete message, before the BOM and UTF-8 checks, so rejected messages
        // still appear in the received count.
        _receivedTraffic.Record(1);
        // Checked separately because GetString keeps a leading EF BB BF as U+FEFF rather than
        // failing.
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        {
            Abort();
            throw new WebSocketException("Broker Manager discarded an upstream relay message with a UTF-8 byte order mark.");
        }

        try
        {
            return StrictInboundUtf8.GetString(data);
        }
        catch (DecoderFallbackException)
        {
            Abort();
            throw new WebSocketException("Broker Manager discarded an invalid UTF-8 upstream relay message.");
        }
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref _closed, 1);
    }
}
