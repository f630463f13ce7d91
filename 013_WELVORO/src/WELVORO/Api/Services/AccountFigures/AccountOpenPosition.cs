namespace WELVORO.Api.Services.AccountFigures
{
    /// <summary>One open position.</summary>
    public sealed record AccountOpenPosition(
        long PositionId,
        long AccountId,
        string Symbol,
        string TradeSide,
        long Volume,
        decimal EntryPrice,
        decimal? StopLoss,
        decimal? TakeProfit,
        string Label,
        string Comment)
    {
        /// <summary>The position's open profit and loss in account currency; null when it cannot be valued.</summary>
        public decimal? UnrealizedPnl { get; init; }
    }
}
