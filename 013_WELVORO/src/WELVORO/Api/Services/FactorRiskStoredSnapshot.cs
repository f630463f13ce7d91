/*
 * Holds one persisted factor-risk snapshot: the request inputs, hashes, proxy definitions,
 * holdings and computed result, plus a refresh flag and the source computation time.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Risk;

namespace WELVORO.Api.Services;

public sealed partial record FactorRiskStoredSnapshot
{
    public int SchemaVersion { get; init; }
    public string? RequestedAsOf { get; init; }
    public string? DuePolicyHash { get; init; }
    public string? ExecutableUniverseHash { get; init; }
    /// <summary>
    /// Collections and requests default to empty instances, so an object created without these
    /// members reads as empty rather than null.
    /// </summary>
    public Dictionary<string, double> FallbackDividendYields { get; init; } = [];
    public FactorRiskModelRequest UniverseRequest { get; init; } = new();
    /// <summary>
    /// Asset-source keys compare ordinally, matching symbols by exact characters.
    /// </summary>
    public IReadOnlyDictionary<string, FactorRiskSnapshotAssetSource> UniverseAssetSources { get; init; } =
        new Dictionary<string, FactorRiskSnapshotAssetSource>(StringComparer.Ordinal);
    public FactorRiskResearchAnalysisRequest? ResearchRequest { get; init; }
    public FactorRiskResearchValuation? ResearchValuation { get; init; }
    public IReadOnlyList<FactorRiskDataCoverage> ResearchDataCoverage { get; init; } = [];
    public IReadOnlyList<FactorRiskProxyDefinition> ExecutableProxyDefinitions { get; init; } = [];
    public FactorRiskHoldingsDataResult? Holdings { get; init; }
    public FactorRiskResult Result { get; init; } = new();
    public bool RefreshRequired { get; init; }
    public string? SourceComputedAt { get; init; }
}
