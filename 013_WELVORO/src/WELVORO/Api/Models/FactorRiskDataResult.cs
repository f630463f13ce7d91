namespace WELVORO.Api.Models;

/// <summary>The series loaded for a factor-risk analysis, and the coverage of their sources.</summary>
public sealed record FactorRiskDataResult
{
    public IReadOnlyList<FactorRiskDataSeries> Series { get; init; } = Array.Empty<FactorRiskDataSeries>();

    public IReadOnlyList<FactorRiskDataCoverage> Coverage { get; init; } = Array.Empty<FactorRiskDataCoverage>();
}
