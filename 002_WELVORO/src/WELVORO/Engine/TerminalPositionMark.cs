/*
 * Immutable record holding one trade's position details with an optional bid/ask quote, mark price
 * and quote age; the record itself does not compute any of these values.
 */
using System;

namespace WELVORO.Engine;

public sealed record TerminalPositionMark
{
    public required long TradeId { get; init; }
    public long? HedgePositionId { get; init; }
    public required string InstrumentId { get; init; }
    public required string Symbol { get; init; }
    public required string Direction { get; init; }
    public required decimal Quantity { get; init; }
    public required DateTime EntryUtc { get; init; }
    public DateTime? QuoteUtc { get; init; }
    public decimal? Bid { get; init; }
    public decimal? Ask { get; init; }

    public required string MarkSide { get; init; }
    public decimal? MarkPrice { get; init; }
    public decimal? QuoteAgeSeconds { get; init; }

    /// <summary>
    /// Both flags are required, independent init values that are never checked against whether the
    /// quote or mark fields are null.
    /// </summary>
    public required bool ValuationAvailable { get; init; }
    public required bool IsCurrent { get; init; }
}
