/*
 * Holds point-in-time relay metrics for monitoring. The REST endpoint copies it with a
 * with-expression to replace ConnectedMonitorClients.
 */
namespace WELVORO.BrokerManager.Services;

public sealed record RelayMonitorMetricsSnapshot
{
    public int ActiveSharedConnections { get; init; }

    public int ActiveLeases { get; init; }

    public int ConnectedRelayClients { get; init; }

    public int ConnectedMonitorClients { get; init; }

    public double MessagesPerSecond { get; init; }

    public int QueueDepth { get; init; }

    public DateTime? StartedAtUtc { get; init; }
}
