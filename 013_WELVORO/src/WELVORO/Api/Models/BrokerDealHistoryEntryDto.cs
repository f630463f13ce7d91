/*
 * Holds one deal of a broker's history as plain properties, with no logic. Every field except
 * IsRollLeg is nullable, so an entry can carry only what a broker reports.
 */
namespace WELVORO.Api.Models;

/// <summary>
/// One deal of a broker's history as the API reports it.
/// </summary>
public sealed class BrokerDealHistoryEntryDto
{
    public long? DealId { get; init; }
    public long? OrderId { get; init; }
    public long? PositionId { get; init; }
    public string? InstrumentId { get; init; }
    public string? ExecutionAccountId { get; init; }
    public string? BrokerId { get; init; }
    public string? BrokerAccountId { get; init; }
    public string? AccountCurrency { get; init; }
    public string? Symbol { get; init; }
    public string? Side { get; init; }
    public string? Status { get; init; }
    public string? ExecutionType { get; init; }
    /// <summary>
    /// NativeQuantity and QuantityUnit keep the broker's own text, beside QuantityLots and
    /// VolumeUnits as numbers.
    /// </summary>
    public string? NativeQuantity { get; init; }
    public string? QuantityUnit { get; init; }
    public decimal? QuantityLots { get; init; }
    public long? VolumeUnits { get; init; }
    public decimal? ExecutionPrice { get; init; }
    public decimal? EntryPrice { get; init; }
    public decimal? GrossProfit { get; init; }
    /// <summary>
    /// CommissionAdjustment and NativeCommissionAdjustment are separate amounts, and
    /// CommissionCurrency is stored beside them.
    /// </summary>
    public decimal? CommissionAdjustment { get; init; }
    public decimal? NativeCommissionAdjustment { get; init; }
    public string? CommissionCurrency { get; init; }
    public decimal? SwapAdjustment { get; init; }
    public decimal? PnlConversionFeeAdjustment { get; init; }
    public decimal? NetProfit { get; init; }
    public decimal? AccountBalanceAfter { get; init; }
    public long? BalanceVersion { get; init; }
    public DateTime? ExecutedAt { get; init; }
    public DateTime? OpenedAt { get; init; }
    public DateTime? ClosedAt { get; init; }
    public string? Label { get; init; }
    public string? Comment { get; init; }
    public string? Source { get; init; }
    public bool IsRollLeg { get; init; }
    /// <summary>
    /// RollGroupId sits apart from IsRollLeg, which is a plain bool and is false when not set.
    /// </summary>
    public long? RollGroupId { get; init; }
    public string? ContinuousFuturesSourceEntryId { get; init; }
}
