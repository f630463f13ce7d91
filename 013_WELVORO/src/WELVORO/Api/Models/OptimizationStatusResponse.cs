namespace WELVORO.Api.Models;

/// <summary>An optimization's progress as a worker reports it: its status name, completed backtests and error.</summary>
public sealed record OptimizationStatusResponse
{
    public string Status { get; init; } = nameof(OptimizationJobStatus.Pending);
    public int CompletedBacktests { get; init; }
    public string? Error { get; init; }
    public string OptimizationId { get; init; } = string.Empty;
    public string Algorithm { get; init; } = string.Empty;
    public string? RunningOn { get; init; }
    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public double? BestMetricValue { get; init; }
    public string? BestBacktestId { get; init; }
}
