namespace WELVORO.Api.Models;

/// <summary>A strategy to run in a new manual-forward session: its id in the session and the backtest that defines it.</summary>
public sealed record ManualForwardStrategyRequest
{
    public string StrategyId { get; init; } = string.Empty;
    public string? Label { get; init; }
    public required BacktestRequest Backtest { get; init; }
}
