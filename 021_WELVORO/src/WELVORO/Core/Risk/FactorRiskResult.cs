/*
 * Holds one factor-model risk result as an immutable record. It carries the dates and units of the
 * run, observation counts, volatility and tail-loss figures, and the daily variance split into
 * factor and residual parts. It also holds per-asset, per-factor, group, sector and scenario
 * breakdowns with their covariance matrices. Every property is init-only, so a result is filled by
 * an object initializer or derived with a with-expression. Text defaults come from Hdr by short
 * key, and list-valued members start as empty arrays instead of null.
 */
namespace WELVORO.Core.Risk;

/// <summary>
/// Immutable factor-model risk snapshot.
/// </summary>
public sealed partial record FactorRiskResult
{
    /// <summary>
    /// SnapshotId and BaseCurrency both default to Hdr("Cl"), so an instance that sets neither
    /// carries the same text in both.
    /// </summary>
    public string SnapshotId { get; init; } = Hdr("Cl");
    public string ModelVersion { get; init; } = Hdr("Hu");
    public DateOnly AsOf { get; init; }
    public DateOnly DataThrough { get; init; }
    public DateOnly TrainingStart { get; init; }
    public string BaseCurrency { get; init; } = Hdr("Cl");
    public string ReturnUnits { get; init; } = Hdr("HV");

    public double PortfolioValue { get; init; }
    public int Observations { get; init; }
    public int AlignedObservations { get; init; }
    public int ExcludedDates { get; init; }
    public int? OmittedInvestedDates { get; init; }
    public int? AdjacentTrainingPairs { get; init; }
    public double EffectiveObservations { get; init; }
    public double NetWeight { get; init; }
    public double GrossWeight { get; init; }

    public double DailyVolatility { get; init; }
    public double AnnualizedVolatility { get; init; }
    public double HorizonVolatility { get; init; }
    public double ValueAtRisk95 { get; init; }
    public double ValueAtRisk95Amount { get; init; }
    /// <summary>
    /// The 95 percent figures are plain doubles, but the 99 and 97.5 percent ones are nullable, so
    /// readers must handle null for those.
    /// </summary>
    public double? ValueAtRisk99 { get; init; }
    public double? ValueAtRisk99Amount { get; init; }
    public double? ExpectedShortfall975 { get; init; }
    public double? ExpectedShortfall975Amount { get; init; }
    public double? SerialCorrelation { get; init; }
    public double? HorizonScale { get; init; }

    public double? RobustDailyVolatility { get; init; }
    public double? RobustAnnualizedVolatility { get; init; }
    public double? ResidualShrinkageIntensity { get; init; }
    public double? ResidualAverageCorrelation { get; init; }
    public double? InMarketDailyVolatility { get; init; }
    public double? InMarketAnnualizedVolatility { get; init; }
    public double FactorDailyVariance { get; init; }
    public double ResidualDailyVariance { get; init; }

    /// <summary>
    /// Settings, Validation and Tail start as new instances, while ResidualContribution,
    /// FitDiagnostics and CovarianceDiagnostics have no initializer and keep their type's default
    /// until assigned.
    /// </summary>
    public FactorRiskSettings Settings { get; init; } = new();
    public IReadOnlyList<FactorRiskAssetResult> Assets { get; init; } = Array.Empty<FactorRiskAssetResult>();
    public IReadOnlyList<FactorRiskFactorResult> Factors { get; init; } = Array.Empty<FactorRiskFactorResult>();
    public FactorRiskContribution ResidualContribution { get; init; }
    public IReadOnlyList<FactorRiskContribution> Groups { get; init; } = Array.Empty<FactorRiskContribution>();
    public IReadOnlyList<FactorRiskSectorResult> Sectors { get; init; } = Array.Empty<FactorRiskSectorResult>();
    /// <summary>
    /// Record equality compares these jagged arrays, and the lists, by reference rather than
    /// element by element. A with-expression copies those references, so changing a row in one
    /// result changes it in every result that shares it.
    /// </summary>
    public double[][] FactorCovariance { get; init; } = Array.Empty<double[]>();
    public double[][] ResidualCovariance { get; init; } = Array.Empty<double[]>();
    public double[][] AssetCovariance { get; init; } = Array.Empty<double[]>();
    public double[][] LaggedAssetCovariance { get; init; } = Array.Empty<double[]>();
    public IReadOnlyList<FactorRiskScenarioResult> Scenarios { get; init; } = Array.Empty<FactorRiskScenarioResult>();
    public FactorRiskValidationResult Validation { get; init; } = new();
    public FactorRiskTailResult Tail { get; init; } = new();
    public FactorRiskFitDiagnostics FitDiagnostics { get; init; }
    public FactorRiskCovarianceDiagnostics CovarianceDiagnostics { get; init; }
    public IReadOnlyList<string> Diagnostics { get; init; } = Array.Empty<string>();

    /// <summary>A default text of the result, read from the Core's hidden-string block by name.</summary>
    private static string Hdr(string name) => Models.AhaEncoding.Adr(name);
}
