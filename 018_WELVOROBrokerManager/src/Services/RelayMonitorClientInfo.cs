/*
 * Immutable snapshot of one relay connection's counters and leases; ConnectionId must be set at
 * creation, while every other property falls back to its default when omitted.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.BrokerManager.Services;

/// <summary>
/// Opaque per-client summary of a connection to the relay, used for monitoring.
/// </summary>
public sealed record RelayMonitorClientInfo
{
    public required string ConnectionId { get; init; }
    public DateTime ConnectedAtUtc { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an unset Leases reads as zero leases rather than null.
    /// </summary>
    public IReadOnlyList<RelayMonitorLeaseInfo> Leases { get; init; } = System.Array.Empty<RelayMonitorLeaseInfo>();
    public int SymbolSubscriptions { get; init; }
    public int MinuteBarSubscriptions { get; init; }
    public int PendingRequests { get; init; }
    public int QueueDepth { get; init; }
    public long MessagesReceived { get; init; }
    public long MessagesSent { get; init; }
    public double MessagesPerSecond { get; init; }
}
