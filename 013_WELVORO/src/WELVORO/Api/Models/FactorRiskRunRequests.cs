namespace WELVORO.Api.Models;

/// <summary>The body of POST /factor-risk-runs: the resolved factor set (a stored snapshot) to save.</summary>
public sealed record FactorRiskRunSaveRequest
{
    public string? FactorSetId { get; init; }
    public string? SnapshotId { get; init; }
    public string? Name { get; init; }
}

/// <summary>The saved factor-risk runs, newest first.</summary>
public sealed record FactorRiskRunListResponse
{
    public IReadOnlyList<FactorRiskRunSummary> Runs { get; init; } = [];
}
