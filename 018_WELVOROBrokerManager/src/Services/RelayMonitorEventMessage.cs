using System.Text.Json.Serialization;

namespace WELVORO.BrokerManager.Services;

/// <summary>
/// Represents a real-time monitoring event message sent by a relay.
/// </summary>
public sealed record RelayMonitorEventMessage
{
    /// <summary>
    /// Gets the message type identifier, defaulting to "relay.monitor_event".
    /// </summary>
    public string Type { get; init; } = "relay.monitor_event";

    /// <summary>
    /// Gets the name of the event type.
    /// </summary>
    public required string EventType { get; init; }

    /// <summary>
    /// Gets the UTC timestamp when the event occurred.
    /// </summary>
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Gets or sets the severity level of the event.
    /// </summary>
    public string? Severity { get; init; }

    /// <summary>
    /// Gets or sets the human-readable message describing the event.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// Gets or sets the connection identifier associated with the event.
    /// </summary>
    public string? ConnectionId { get; init; }

    /// <summary>
    /// Gets or sets the lease identifier associated with the event, if applicable.
    /// </summary>
    public string? LeaseId { get; init; }

    /// <summary>
    /// Gets or sets the shared key associated with the event.
    /// </summary>
    public string? SharedKey { get; init; }

    /// <summary>
    /// Gets or sets the request identifier associated with the event.
    /// </summary>
    public string? RequestId { get; init; }

    /// <summary>
    /// Gets or sets the operation being performed when the event occurred.
    /// </summary>
    public string? Operation { get; init; }

    /// <summary>
    /// Gets or sets whether the operation completed successfully.
    /// </summary>
    public bool? Success { get; init; }

    /// <summary>
    /// Gets or sets the error message if the operation failed.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Gets or sets the upstream event name from the broker.
    /// </summary>
    public string? UpstreamEventName { get; init; }

    /// <summary>
    /// Gets or sets the target lease count for the connection.
    /// </summary>
    public int? TargetLeaseCount { get; init; }

    /// <summary>
    /// Gets or sets the raw JSON payload of the event.
    /// </summary>
    public string? PayloadJson { get; init; }

    /// <summary>
    /// Gets or sets the monitoring metrics snapshot for the relay.
    /// </summary>
    public RelayMonitorMetricsSnapshot Metrics { get; init; } = new();

    /// <summary>
    /// Gets or sets the list of connected clients.
    /// </summary>
    public IReadOnlyList<RelayMonitorClientInfo> Clients { get; init; }
}
