namespace WELVORO.Api.Models;

/// <summary>
/// Body of an action on a monitored broker account's position.
/// </summary>
public sealed class LiveBrokerAccountActionRequest
{
    public long? PositionId { get; init; }
    public string? Symbol { get; init; }
    public string? Side { get; init; }
    public long? VolumeUnits { get; init; }
    public DateTimeOffset? OpenedAt { get; init; }
}
