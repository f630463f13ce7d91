namespace WELVORO.Api.Models;

/// <summary>A strategy named in a manual-forward preflight check.</summary>
public sealed record ManualForwardPreflightStrategyInput
{
    public string StrategyId { get; init; } = string.Empty;
    public required BacktestRequest Backtest { get; init; }
}
