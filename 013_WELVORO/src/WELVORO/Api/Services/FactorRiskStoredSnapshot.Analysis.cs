using System.Text.Json.Serialization;
using WELVORO.Core.Risk;

namespace WELVORO.Api.Services;

public sealed partial record FactorRiskStoredSnapshot
{
    /// <summary>
    /// The stored result as the benchmark comparison reads it: assets with their portfolio
    /// weights, and each factor's exposure and covariance risk. The stored run has no benchmark,
    /// so active weights and exposures are the portfolio's own.
    /// </summary>
    [JsonIgnore]
    public FactorRiskSnapshotAnalysis Analysis => new(Result);
}

public sealed class FactorRiskSnapshotAnalysis(FactorRiskResult result)
{
    public DateOnly AsOf => result.AsOf;
    public IReadOnlyList<FactorRiskSnapshotAsset> Assets { get; } =
        result.Assets.Select(asset => new FactorRiskSnapshotAsset(asset.Id, asset.Weight)).ToArray();
    public IReadOnlyDictionary<string, double> PortfolioWeights =>
        Assets.ToDictionary(asset => asset.Symbol, asset => asset.Weight, StringComparer.Ordinal);
    public IReadOnlyDictionary<string, double> ActiveWeights => PortfolioWeights;
    public IReadOnlyList<FactorRiskSnapshotFactor> Factors { get; } = result.Factors.Select(factor => new FactorRiskSnapshotFactor(
        factor.Name, factor.Group, factor.PortfolioExposure, factor.PortfolioExposure,
        factor.Contribution?.DailyVarianceContribution ?? 0d,
        factor.PortfolioExposure == 0d ? 0d : (factor.Contribution?.DailyVolatilityContribution ?? 0d) / factor.PortfolioExposure,
        Math.Abs(factor.Contribution?.DailyVolatilityContribution ?? 0d),
        factor.Contribution?.DailyVolatilityContribution ?? 0d)).ToArray();
}

public sealed record FactorRiskSnapshotAsset(string Symbol, double Weight);

public sealed record FactorRiskSnapshotFactor(string Name, string Kind, double Exposure, double ActiveExposure,
    double CovarianceVariance, double CovarianceMarginalRisk, double CovarianceRisk, double CovarianceSignedRisk);
