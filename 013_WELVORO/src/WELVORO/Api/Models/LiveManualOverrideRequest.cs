namespace WELVORO.Api.Models;

/// <summary>
/// Body of a manual override on a monitored broker account: the order or position it targets.
/// </summary>
public sealed class LiveManualOverrideRequest
{
    public long? TargetOrderId { get; init; }
    public long? TargetPositionId { get; init; }
}
