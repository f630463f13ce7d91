namespace WELVORO.Api.Services.AccountFigures;

/// <summary>
/// The money movement payload inside an OA deal's ClosePositionDetail. Monetary fields are already
/// scaled by the detail's money digits.
/// </summary>
public sealed record CTraderClosingDetail(
    long ClosedVolume,
    decimal EntryPrice,
    decimal GrossProfit,
    decimal Commission,
    decimal Swap,
    decimal PnlConversionFee,
    decimal Balance,
    long BalanceVersion,
    decimal? QuoteToDepositConversionRate);
