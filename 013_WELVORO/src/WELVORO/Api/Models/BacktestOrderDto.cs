/*
 * Holds one order of a backtest result as plain properties, with no logic. Direction, Type and
 * Status are text rather than enums, and every time after submission is nullable.
 */
using WELVORO.Core.Models;

namespace WELVORO.Api.Models;

/// <summary>One order of a backtest result, from submission to its fill, expiry, cancellation or rejection.</summary>
public sealed class BacktestOrderDto
{
    /// <summary>
    /// The numeric Id and the text OrderId are separate fields, and both may be filled.
    /// </summary>
    public long Id { get; init; }
    public string? InstrumentId { get; init; }
    public string Symbol { get; init; } = string.Empty;
    public string Direction { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    /// <summary>
    /// Quantity is what was ordered and FilledQuantity is what was filled; a partly filled order
    /// has the two differ.
    /// </summary>
    public decimal Quantity { get; init; }
    public decimal? LimitPrice { get; init; }
    public decimal? StopPrice { get; init; }
    public DateTime SubmittedTime { get; init; }
    /// <summary>
    /// Stays null until the order has a fill.
    /// </summary>
    public decimal? FillPrice { get; init; }
    public decimal FilledQuantity { get; init; }
    public DateTime? FilledTime { get; init; }
    public DateTime? CancelledTime { get; init; }
    public string? RejectReason { get; init; }
    public string? Tag { get; init; }
    public string? Label { get; init; }
    public long? TargetPositionId { get; init; }
    public DateTime? TriggeredTime { get; init; }
    public DateTime? ExpirationTime { get; init; }
    public DateTime? ExpiredTime { get; init; }
    public bool IsRollLeg { get; init; }
    public ExecutionQuoteAudit? ExecutionQuote { get; init; }
    public string? OrderId { get; init; }
    public string? ClientOrderRef { get; init; }
}
