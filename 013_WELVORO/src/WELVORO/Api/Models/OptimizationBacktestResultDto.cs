using WELVORO.Engine;

namespace WELVORO.Api.Models;

/// <summary>
/// One backtest of an optimization as stored with its result: the parameters it ran with, whether
/// it succeeded and its target metric (finite exactly when it succeeded), and the figures of its
/// backtest result with a preview of its equity curve (UTC timestamps).
/// </summary>
public sealed record OptimizationBacktestResultDto
{
    public string BacktestId { get; init; } = string.Empty;
    public Dictionary<string, object?> Parameters { get; init; } = new();
    public bool Success { get; init; }
    public double? TargetMetricValue { get; init; }
    public decimal TotalReturnPct { get; init; }
    public decimal MaxDrawdownPct { get; init; }
    public BacktestCapitalUsageMetrics? CapitalUsageMetrics { get; init; }
    public decimal TimeWeightedTradeProfit { get; init; }
    public decimal WinRate { get; init; }
    public decimal ProfitFactor { get; init; }
    public decimal TotalSwaps { get; init; }
    public decimal LongSwaps { get; init; }
    public decimal ShortSwaps { get; init; }
    public int TotalTrades { get; init; }
    public List<EquityPointDto>? EquityCurve { get; init; }
    public bool StoppedEarly { get; init; }
    public string? StopReason { get; init; }
    public DateTime? StoppedAt { get; init; }
}
