using System.Threading.Channels;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using System.Text.Json.Nodes;

namespace WELVORO.BrokerManager.Services;

/// <summary>
/// The members of the relay that its receive loop, snapshots and lifetime call and that no file of
/// this version holds.
/// </summary>
public sealed partial class BrokerRelayService
{
    /// <summary>One upstream broker account shared by the leases that connected to it.</summary>
    private sealed class SharedBrokerConnection
    {
        public SharedBrokerConnection(LiveBrokerConnectRequest connectRequest) => ConnectRequest = connectRequest;

        public LiveBrokerConnectRequest ConnectRequest { get; }
        public object SyncRoot { get; } = new();
        public Dictionary<string, HashSet<long>> SymbolSubscriptionsByLease { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, HashSet<long>> MinuteBarSubscriptionsByLease { get; } = new(StringComparer.Ordinal);
        public Channel<LiveBrokerWsEvent> UpstreamEvents { get; } = Channel.CreateUnbounded<LiveBrokerWsEvent>();
    }

    /// <summary>A lease and the shared connection it belongs to.</summary>
    private sealed class LeaseContext
    {
        public required string SharedKey { get; init; }
    }

    private sealed class ActiveLeaseNotice;

    private sealed class UpstreamReconnectState;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposedState, 1) != 0)
            return;
        disposed = true;
        sweepTimer.Dispose();
        foreach (var session in clients.Values)
            session.Abort();
    }

    /// <summary>
    /// Drops the sessions whose socket is no longer open, so they leave the client counts.
    /// </summary>
    private void SweepStaleSessions()
    {
        foreach (var (connectionId, session) in clients)
        {
            if (session.IsOpen)
                continue;
            clients.TryRemove(connectionId, out _);
            connectedClientIds.TryRemove(connectionId, out _);
        }
    }

    /// <summary>
    /// Releases the client's leases and closes the session once its receive loop has ended.
    /// </summary>
    public Task DisconnectClientAsync(BrokerRelayClientSession session, CancellationToken cancellationToken)
    {
        foreach (var leaseId in session.GetLeaseIdsSnapshot())
        {
            leases.TryRemove(leaseId, out _);
            session.RemoveLease(leaseId);
        }
        session.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Answers one request. The operations are mapped to their handlers by the dispatch of another
    /// version, which reads the operation names from hd.jz and whose handlers no file holds, so
    /// every operation is answered as not served.
    /// </summary>
    private async Task ProcessRelayRequestAsync(BrokerRelayClientSession client, LiveBrokerWsRequest request, CancellationToken ct)
    {
        await LogRelayEventAsync(RelayMonitorEventTypes.RequestReceived, "Debug", "[services] Relay request received.", client.ConnectionId, request.LeaseId, null, request.RequestId, request.Operation, null, null, null, null, null);
        var response = new LiveBrokerWsResponse
        {
            Type = LiveBrokerMessageTypes.Response,
            RequestId = request.RequestId,
            Success = false,
            ErrorCode = "BROKER_RELAY_OPERATION_NOT_SERVED",
            Error = $"Broker relay operation '{request.Operation}' is not served by this build.",
            SubmissionNotSent = true
        };
        var outcome = await client.SendAsync(request.RequestId, response, ct);
        await LogRelayEventAsync(RelayMonitorEventTypes.ResponseSent, "Debug", "[services] Relay response sent: " + outcome + ".", client.ConnectionId, request.LeaseId, null, request.RequestId, request.Operation, response.Success, response.Error, null, null, null);
    }

    /// <summary>
    /// Writes a relay event to the log at its severity and hands it to the relay monitor.
    /// </summary>
    private Task LogRelayEventAsync(
        string eventType,
        string severity,
        string? message,
        string? connectionId,
        string? leaseId,
        string? sharedKey,
        string? requestId,
        string? operation,
        bool? success,
        string? error,
        string? upstreamEventName,
        int? targetLeaseCount,
        string? payloadJson)
    {
        logger.Log(
            Enum.TryParse<LogLevel>(severity, true, out var level) ? level : LogLevel.Information,
            "{EventType} {Message} connection {ConnectionId} lease {LeaseId} request {RequestId} {Operation} {Error}",
            eventType, message, connectionId, leaseId, requestId, operation, error);
        return relayMonitor?.PublishAsync(new RelayMonitorEventMessage
        {
            EventType = eventType,
            Severity = severity,
            Message = message,
            ConnectionId = connectionId,
            LeaseId = leaseId,
            SharedKey = sharedKey,
            RequestId = requestId,
            Operation = operation,
            Success = success,
            Error = error,
            UpstreamEventName = upstreamEventName,
            TargetLeaseCount = targetLeaseCount,
            PayloadJson = payloadJson,
            Metrics = GetMonitorMetricsSnapshot(),
            Clients = []
        }) ?? Task.CompletedTask;
    }

    private static TPayload DeserializePayload<TPayload>(JsonNode? payload, string name) =>
        (payload is null ? default : LiveBrokerJson.Deserialize<TPayload>(payload))
        ?? throw new InvalidOperationException(name + " payload is required.");

    /// <summary>Masks access and refresh token values.</summary>
    private static string SanitizeForLog(string text) => SecretTokenPattern.Replace(text, "$1$2=***");

    private static string Truncate(string text, int maximumLength) =>
        text.Length <= maximumLength ? text : text[..maximumLength];
}
