/*
 * Defines the JSON shapes for the broker manager's root, health and relay-metrics replies. Only
 * the metrics reply has logic: its Create factory copies figures from a BrokerRelayService
 * snapshot, adds the monitor-client count from RelayMonitorService, and stamps the time the reply
 * was built.
 */
using System;

namespace WELVORO.BrokerManager.Models;

public sealed class BrokerManagerRootResponse
{
    public required string Service { get; init; }
    public required string Status { get; init; }
    public DateTime Timestamp { get; init; }
}

public sealed class BrokerManagerHealthResponse
{
    public required string Status { get; init; }
    public DateTime Timestamp { get; init; }
}

public sealed class BrokerRelayMetricsResponse
{
    public int ActiveSharedConnections { get; init; }
    public int ActiveLeases { get; init; }
    public int ConnectedRelayClients { get; init; }
    public int ConnectedMonitorClients { get; init; }
    public DateTime Timestamp { get; init; }
    public double MessagesPerSecond { get; init; }
    public int QueueDepth { get; init; }
    /// <summary>
    /// Copied unchanged from the snapshot, so a null there stays null here.
    /// </summary>
    public DateTime? StartedAtUtc { get; init; }

    /// <summary>
    /// Every figure except ConnectedMonitorClients comes from one GetMonitorMetricsSnapshot call.
    /// The monitor count is read separately from the other service. Timestamp records when this
    /// reply was built, not when the snapshot was taken.
    /// </summary>
    public static BrokerRelayMetricsResponse Create(Services.BrokerRelayService relayService, Services.RelayMonitorService relayMonitorService)
    {
        var monitorMetrics = relayService.GetMonitorMetricsSnapshot();
        return new BrokerRelayMetricsResponse
        {
            ActiveSharedConnections = monitorMetrics.ActiveSharedConnections,
            ActiveLeases = monitorMetrics.ActiveLeases,
            ConnectedRelayClients = monitorMetrics.ConnectedRelayClients,
            ConnectedMonitorClients = relayMonitorService.ConnectedMonitorClients,
            Timestamp = DateTime.UtcNow,
            MessagesPerSecond = monitorMetrics.MessagesPerSecond,
            QueueDepth = monitorMetrics.QueueDepth,
            StartedAtUtc = monitorMetrics.StartedAtUtc
        };
    }
}
