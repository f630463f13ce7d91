/*
 * Describes one position as an immutable record whose strings start empty rather than null, while
 * strategy, stop loss, take profit and position id are nullable and may be absent.
 */
namespace WELVORO.Api.Models
{
    public sealed record ManualForwardPositionDto
    {
        public string InstrumentId { get; init; } = "";
        public string Symbol { get; init; } = "";
        public string Direction { get; init; } = "";
        public string? StrategyId { get; init; }
        public decimal Quantity { get; init; }
        public decimal AveragePrice { get; init; }
        public decimal CurrentPrice { get; init; }
        public decimal UnrealizedPnl { get; init; }
        public decimal? StopLoss { get; init; }
        public decimal? TakeProfit { get; init; }
        public long? PositionId { get; init; }
    }
}
