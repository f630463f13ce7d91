/*
 * Records one continuous-futures roll as an immutable value: the contract pair and timing, the
 * prices and price adjustment, the quantities closed and reopened with their order ids and fills,
 * and the costs.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;

namespace WELVORO.Engine;

public sealed record ContinuousFuturesRollRecord
{
    public required WELVORO.Core.Models.Symbol Symbol { get; init; }
    public required string FromContract { get; init; }
    public required string ToContract { get; init; }
    public required DateTime RollTimeUtc { get; init; }
    public required DateTime ExecutedAtUtc { get; init; }
    public required ContinuousRollKind Kind { get; init; }
    public required bool AutoRoll { get; init; }
    public required FuturesAutoRollSource AutoRollSource { get; init; }
    public required decimal FromPrice { get; init; }
    public required decimal ToPrice { get; init; }
    public required ContinuousContractAdjustment AdjustmentMode { get; init; }
    public required decimal Adjustment { get; init; }
    public required decimal ClosedQuantity { get; init; }
    public required decimal ReopenedQuantity { get; init; }
    public required IReadOnlyList<long> CloseOrderIds { get; init; }
    public required IReadOnlyList<long> ReopenOrderIds { get; init; }
    /// <summary>
    /// Unlike the required order id lists, this one may be omitted and then defaults to an empty
    /// array, so it can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<long> RollGroupIds { get; init; } = Array.Empty<long>();
    /// <summary>
    /// Both fill prices are nullable and stay null unless set at construction.
    /// </summary>
    public decimal? CloseFillPrice { get; init; }
    public decimal? ReopenFillPrice { get; init; }
    public required decimal Commission { get; init; }
    public required decimal SpreadAndSlippageCost { get; init; }
    public string? Note { get; init; }
}
