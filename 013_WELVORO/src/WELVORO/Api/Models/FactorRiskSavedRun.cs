/*
 * Persisted factor-risk run that stores its source identifiers and fingerprint together with the
 * full model request, per-asset sources, research request and valuation, analysis response and
 * benchmark comparison.
 */
namespace WELVORO.Api.Models;

public sealed record FactorRiskSavedRun
{
    /// <summary>
    /// Id is the only member given a non-null default, apart from the CreatedAtUtc value type.
    /// </summary>
    public string Id { get; init; } = Localization.Messages.CfX();
    /// <summary>
    /// Every other reference member, including Analysis, may be null, so readers must check each
    /// one before use.
    /// </summary>
    public string? Name { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public string? SnapshotId { get; init; }
    public string? SourceKind { get; init; }
    public string? SourceJobId { get; init; }
    public string? SourceFingerprint { get; init; }
    public FactorRiskModelRequest? Model { get; init; }
    public IReadOnlyDictionary<string, FactorRiskSnapshotAssetSource>? AssetSources { get; init; }
    public FactorRiskResearchAnalysisRequest? ResearchRequest { get; init; }
    public FactorRiskResearchValuation? ResearchValuation { get; init; }
    public FactorRiskAnalysisResponse? Analysis { get; init; }
    public FactorRiskBenchmarkRequest? Benchmark { get; init; }
    public FactorRiskBenchmarkResponse? BenchmarkComparison { get; init; }
}
