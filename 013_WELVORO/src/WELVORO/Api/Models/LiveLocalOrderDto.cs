namespace WELVORO.Api.Models;

/// <summary>
/// An order that the platform holds locally until its trigger price is reached.
/// </summary>
public sealed class LiveLocalOrderDto
{
    public string LocalOrderId { get; init; } = string.Empty;
    public long? TargetPositionId { get; init; }
    public string Symbol { get; init; } = string.Empty;
    public string OrderType { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public decimal TriggerPrice { get; init; }
    public decimal? QuantityLots { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
    public DateTime? TriggeredAt { get; init; }
    public string? Source { get; init; }
    public string? Reason { get; init; }
}
