namespace WELVORO.Core.Interfaces;

/// <summary>
/// The health of one live venue session as the connection status reads it: whether the session is
/// connected, when it was last heard from, and the reason it is down.
/// </summary>
public sealed record LiveVenueSessionHealth
{
    public bool IsConnected { get; init; }
    public DateTime? LastHeartbeatUtc { get; init; }
    public string? Reason { get; init; }
}
