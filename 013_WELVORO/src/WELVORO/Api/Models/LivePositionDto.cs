/*
 * Describes one open position: ids, side and size in several forms, entry and current prices,
 * profit and costs, protective stop and target with their status, account links, owner and
 * timestamps.
 */
namespace WELVORO.Api.Models;

/// <summary>
/// One open position of a live session or broker account.
/// </summary>
public sealed class LivePositionDto
{
    public long PositionId { get; init; }
    public long SymbolId { get; init; }
    public string Symbol { get; init; } = string.Empty;
    public string Side { get; init; } = string.Empty;
    /// <summary>
    /// Size appears as raw units, as lots and as native text with its unit; each is set on its own,
    /// with no conversion here.
    /// </summary>
    public long VolumeUnits { get; init; }
    public decimal QuantityLots { get; init; }
    public string? QuantityUnit { get; init; }
    public string? NativeQuantityText { get; init; }
    public decimal EntryPrice { get; init; }
    /// <summary>
    /// The current price, its observation time and the unrealized result are nullable, so a
    /// position without a fresh price keeps them empty.
    /// </summary>
    public decimal? CurrentPrice { get; init; }
    public DateTime? PriceObservedAtUtc { get; init; }
    public decimal? UnrealizedPnl { get; init; }
    public decimal? StopLoss { get; init; }
    public decimal? TakeProfit { get; init; }
    /// <summary>
    /// Status and issue text for the stop and target protection, both nullable.
    /// </summary>
    public string? ProtectionStatus { get; init; }
    public string? ProtectionIssue { get; init; }
    public decimal? Swap { get; init; }
    public decimal? Commission { get; init; }
    public decimal? UsedMargin { get; init; }
    public string? Label { get; init; }
    public string? Comment { get; init; }
    public string? Source { get; init; }
    public string? InstrumentId { get; init; }
    public string? ExecutionAccountId { get; init; }
    public string? AccountKey { get; init; }
    public bool IsRollLeg { get; init; }
    /// <summary>
    /// Ownership is held both as flat fields and as the Owner object; nothing here keeps the two in
    /// step.
    /// </summary>
    public string? OwnerKind { get; init; }
    public string? OwnerName { get; init; }
    public string? OwnerSessionId { get; init; }
    public LiveFleetOwnerDto? Owner { get; init; }
    public DateTime? OpenedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }
}
