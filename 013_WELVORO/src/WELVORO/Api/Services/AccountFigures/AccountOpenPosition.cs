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
        string Comment);
}
