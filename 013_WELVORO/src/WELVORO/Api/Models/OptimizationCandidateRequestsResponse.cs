namespace WELVORO.Api.Models;

/// <summary>
/// The requests one optimization candidate can be run again with: its exact backtest, and a
/// walk-forward over the same inputs and ranges.
/// </summary>
public sealed record OptimizationCandidateRequestsResponse
{
    public string OptimizationId { get; init; } = string.Empty;
    public string BacktestId { get; init; } = string.Empty;
    public required BacktestRequest Backtest { get; init; }
    public required WalkForwardRequest WalkForward { get; init; }
}
