/*
 * Describes one candidate's finished backtest, with its type tag, optimization and backtest ids,
 * the candidate's parameters, its target metric value if any, and success or error.
 */
namespace WELVORO.Api.Models;

/// <summary>Tells clients that one candidate backtest of an optimization finished.</summary>
public sealed class OptimizationBacktestCompleteMessage
{
    public string Type { get; init; } = "optimization_backtest_complete";
    public string OptimizationId { get; init; } = string.Empty;
    public string BacktestId { get; init; } = string.Empty;
    public Dictionary<string, object> Parameters { get; init; } = new();
    public double? TargetMetricValue { get; init; }
    public bool Success { get; init; }
    public string? Error { get; init; }
}
