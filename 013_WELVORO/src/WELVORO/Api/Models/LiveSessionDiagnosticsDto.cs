namespace WELVORO.Api.Models;

/// <summary>A live session's health as the fleet shows it: its status, its feed, its broker sync and its order book.</summary>
public sealed class LiveSessionDiagnosticsDto
{
    public string SessionId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public bool Paused { get; init; }
    public string? Error { get; init; }
    public string? LiveInputStatus { get; init; }
    public string? LiveInputDetails { get; init; }
    public bool IsLiveInputStale { get; init; }
    public DateTime? LastAcceptedSpotTimestampUtc { get; init; }
    public string? BrokerSyncStatus { get; init; }
    public string? BrokerSyncDetails { get; init; }
    public string? LastBrokerError { get; init; }
    public DateTime? LastBrokerSyncAtUtc { get; init; }
    public int OpenPositions { get; init; }
    public int OpenOrders { get; init; }
    public int PendingOrders { get; init; }
}
