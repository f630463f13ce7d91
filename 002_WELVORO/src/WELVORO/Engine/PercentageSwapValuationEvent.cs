/*
 * An immutable record carrying one valuation event's trade, quote and amount data, with no logic
 * of its own; required members must be set in the object initializer, and the nullable ones stay
 * null unless given.
 */
using System;

namespace WELVORO.Engine;

/// <summary>
/// Being a sealed record, two instances compare equal when every member matches, and changes are
/// made by copying with a with-expression.
/// </summary>
public sealed record PercentageSwapValuationEvent
{
    public required long Id { get; init; }
    public required string InstrumentId { get; init; }
    public required string Symbol { get; init; }
    public required long TradeId { get; init; }
    public long? HedgePositionId { get; init; }
    public required DateTime ScheduledUtc { get; init; }
    public required DateTime EntryUtc { get; init; }
    public required string Direction { get; init; }
    public required decimal Quantity { get; init; }
    public required decimal ContractSize { get; init; }
    public required decimal Rate { get; init; }
    public required int Multiplier { get; init; }
    public required int GracePeriods { get; init; }
    public DateTime? ValuationUtc { get; init; }
    public DateTime? PostingUtc { get; init; }
    public DateTime? QuoteUtc { get; init; }
    public decimal? ValuationPrice { get; init; }
    public decimal? RawBid { get; init; }
    public decimal? RawAsk { get; init; }
    public decimal? EffectiveBid { get; init; }
    public decimal? EffectiveAsk { get; init; }
    public string? QuoteRecipeRevision { get; init; }
    public long? QuoteReplaySequence { get; init; }
    public decimal? AmountAccountCurrency { get; init; }
    public decimal? AmountReportingCurrency { get; init; }
    /// <summary>
    /// Status and Reason are plain strings, so nothing here limits which values they may hold.
    /// </summary>
    public required string Status { get; init; }
    public string? Reason { get; init; }
}
