namespace WELVORO.Api.Models;

/// <summary>An optimization's progress as a worker reports it: its status name, completed backtests and error.</summary>
public sealed record OptimizationStatusResponse
{
    public string Status { get; init; } = nameof(OptimizationJobStatus.Pending);
    public int CompletedBacktests { get; init; }
    public string? Error { get; init; }
}
