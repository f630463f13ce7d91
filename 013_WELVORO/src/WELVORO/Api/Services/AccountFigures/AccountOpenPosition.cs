namespace WELVORO.Api.Services.AccountFigures
{
    /// <summary>
    /// One open position: its mark price and open profit and loss in account currency (null when it
    /// cannot be valued), the currency it would be valued in when the profit must still be derived,
    /// and why it cannot be valued at all.
    /// </summary>
    public sealed record AccountOpenPosition(
        long PositionId,
        long SymbolId,
        string Symbol,
        string Side,
        long Volume,
        decimal EntryPrice,
        decimal? CurrentPrice,
        decimal? UnrealizedPnl,
        string? ValuationCurrency,
        string? UnavailableReason);
}
