namespace WELVORO.Core.Risk;

/// <summary>
/// Funding input for one account: equity, used margin, gross notional and worst-day loss,
/// or a reason the input is unavailable.
/// </summary>
/// <param name="WorstDayLoss">
/// Worst-day loss for the account. Null when undetermined.
/// </param>
public sealed record LiquidityFundingInput(
    string AccountKey,
    double? Equity,
    double? UsedMargin,
    double? GrossNotional,
    double? WorstDayLoss,
    string? UnavailableReason);

/// <summary>
/// Funding state of one account: status with an optional reason, margin figures,
/// stop-out level, distance to stop-out and worst days to stop-out.
/// </summary>
public sealed record LiquidityFundingAccount(
    string AccountKey,
    string Status,
    string? Reason,
    double? Equity,
    double? UsedMargin,
    double? FreeMargin,
    double? MarginLevelPct,
    double StopOutLevelPct,
    double? LossToStopOut,
    double? AdverseMovePctToStopOut,
    double? WorstDayLoss,
    double? WorstDaysToStopOut);
