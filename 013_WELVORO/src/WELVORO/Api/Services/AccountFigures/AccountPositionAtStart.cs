namespace WELVORO.Api.Services.AccountFigures
{
    /// <summary>
    /// Open position state as of period start.
    /// </summary>
    public sealed record AccountPositionAtStart(
        long PositionId,
        long AccountId,
        string Symbol,
        string TradeSide,
        long Volume,
        decimal EntryPrice,
        decimal? StopLoss,
        AccountOpenPosition? Current);
}
