/*
 * Describes one order of a live session: its local and broker ids, side, type and status, size,
 * prices, labels, owner and timestamps.
 */
namespace WELVORO.Api.Models;

/// <summary>
/// One working or finished order of a live session.
/// </summary>
public sealed class LiveOrderDto
{
    public long LocalOrderId { get; init; }
    /// <summary>
    /// Nullable, unlike LocalOrderId, so an order can be listed without a broker id.
    /// </summary>
    public long? BrokerOrderId { get; init; }
    public string Symbol { get; init; } = string.Empty;
    public string? Side { get; init; }
    public string? OrderType { get; init; }
    public string? Status { get; init; }
    /// <summary>
    /// Volume is carried both as raw units and as lots; this type does not convert one into the
    /// other.
    /// </summary>
    public long VolumeUnits { get; init; }
    public decimal QuantityLots { get; init; }
    public decimal? LimitPrice { get; init; }
    public decimal? StopPrice { get; init; }
    public string? Label { get; init; }
    public string? Comment { get; init; }
    public string? Source { get; init; }
    public string? OwnerKind { get; init; }
    public string? OwnerSessionId { get; init; }
    public DateTime? CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }
}
