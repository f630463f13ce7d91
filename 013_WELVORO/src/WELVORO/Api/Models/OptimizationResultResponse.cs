namespace WELVORO.Api.Models;

/// <summary>
/// An optimization run as stored and returned: its request, its status by
/// <see cref="OptimizationJobStatus"/> name (CompletedAt set exactly when it is final, Error when it
/// failed), the combination and backtest counts, the backtests and the best of them.
/// </summary>
public sealed record OptimizationResultResponse
{
    public string Id { get; init; } = string.Empty;
    public string Status { get; init; } = nameof(OptimizationJobStatus.Pending);
    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public string? Error { get; init; }
    public OptimizationRequest Request { get; init; } = new();
    public int TotalCombinations { get; init; }
    public int CompletedBacktests { get; init; }
    public int SuccessfulBacktests { get; init; }
    public int FailedBacktests { get; init; }
    public long TotalExecutionTimeMs { get; init; }
    public List<OptimizationBacktestResultDto> Results { get; init; } = [];
    public OptimizationBacktestResultDto? BestBacktest { get; init; }
    public double? BestMetricValue { get; init; }
    public Dictionary<string, object>? BestParameters { get; init; }
    public JobFailureClassification? FailureClassification { get; init; }
}
