/*
 * Defines the immutable value types that OrderManager uses for position and order bookkeeping: a
 * public snapshot of a swap position, a long/short pair of decimals, round-trip accounting figures
 * and hedge stop-loss/take-profit levels. Each type is a readonly record struct, so it is copied
 * by value and changed only through non-destructive `with` copies. The types hold no shared state
 * and need no call order.
 */
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// HedgePositionId is nullable, so a snapshot can exist for a trade that has no linked hedge
    /// position.
    /// </summary>
    public readonly record struct SwapPositionSnapshot(
        long TradeId,
        long? HedgePositionId,
        Symbol Symbol,
        TradeDirection Direction,
        decimal Quantity,
        DateTime EntryTimeUtc)
    {
        public long TradeId { get; init; } = TradeId;
        public long? HedgePositionId { get; init; } = HedgePositionId;
        public Symbol Symbol { get; init; } = Symbol;
        public TradeDirection Direction { get; init; } = Direction;
        public decimal Quantity { get; init; } = Quantity;
        public DateTime EntryTimeUtc { get; init; } = EntryTimeUtc;

        /// <summary>
        /// Lets callers unpack a snapshot positionally, in the same order as the constructor
        /// parameters.
        /// </summary>
        public void Deconstruct(
            out long TradeId,
            out long? HedgePositionId,
            out Symbol Symbol,
            out TradeDirection Direction,
            out decimal Quantity,
            out DateTime EntryTimeUtc)
        {
            TradeId = this.TradeId;
            HedgePositionId = this.HedgePositionId;
            Symbol = this.Symbol;
            Direction = this.Direction;
            Quantity = this.Quantity;
            EntryTimeUtc = this.EntryTimeUtc;
        }
    }

    /// <summary>
    /// Holds one decimal per direction so callers can select a side by a bool instead of branching
    /// on Long or Short.
    /// </summary>
    private readonly record struct BuoyancyLadderState(decimal Long, decimal Short)
    {
        public decimal Long { get; init; } = Long;
        public decimal Short { get; init; } = Short;

        public decimal Get(bool isLong) =>
            isLong ? Long : Short;

        /// <summary>
        /// Returns a modified copy and leaves this value unchanged; for example, (2, 3).With(true,
        /// 5) gives (5, 3).
        /// </summary>
        public BuoyancyLadderState With(bool isLong, decimal value) =>
            isLong
                ? this with { Long = value }
                : this with { Short = value };
    }

    private readonly partial record struct OrderManagerRoundTripAccounting(
        decimal CashImpact,
        decimal NextLockedMargin,
        decimal ConvertedCommission)
    {
        public decimal CashImpact { get; init; } = CashImpact;
        public decimal NextLockedMargin { get; init; } = NextLockedMargin;
        public decimal ConvertedCommission { get; init; } = ConvertedCommission;
    }

    private readonly partial record struct SymbolExecutionGeometry;

    /// <summary>
    /// IsSpecified is stored apart from the levels, so a protection can be marked specified while
    /// StopLoss and TakeProfit are both null.
    /// </summary>
    private readonly record struct HedgeProtection(
        bool IsSpecified,
        decimal? StopLoss,
        decimal? TakeProfit)
    {
        public bool IsSpecified { get; init; } = IsSpecified;
        public decimal? StopLoss { get; init; } = StopLoss;
        public decimal? TakeProfit { get; init; } = TakeProfit;
    }
}
