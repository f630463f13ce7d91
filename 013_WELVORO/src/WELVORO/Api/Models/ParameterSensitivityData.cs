namespace WELVORO.Api.Models;

/// <summary>
/// One value of one optimized parameter across a run's candidates: how many candidates ran with
/// it, how many succeeded, and the mean and best target metric of those that did.
/// </summary>
public sealed record ParameterSensitivityData
{
    public string ParameterName { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public int CandidateCount { get; init; }
    public int SuccessfulCount { get; init; }
    public double? AverageTargetMetric { get; init; }
    public double? BestTargetMetric { get; init; }
}
