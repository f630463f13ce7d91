/*
 * Holds the outcome of validating factor risk forecasts: observation and breach counts, coverage
 * test statistics, volatility and standardized-return diagnostics, per-point data, and a pass flag
 * with failure reasons. Properties are init-only, so values are fixed when the record is created
 * and changed copies come from with-expressions.
 */
using System.Collections.Generic;

namespace WELVORO.Core.Risk;

public sealed record FactorRiskValidationResult
{
    /// <summary>
    /// Serves as the default for AcceptanceMinimumObservations.
    /// </summary>
    public const int RequiredObservations = 60;

    public bool Available { get; init; }
    public string? UnavailableReason { get; init; }
    public int Observations { get; init; }
    public int Breaches { get; init; }
    /// <summary>
    /// Defaults to 0.05, so breaches are expected on 5% of observations; with 60 observations that
    /// is 3 expected breaches.
    /// </summary>
    public double ExpectedBreachRate { get; init; } = 0.05d;
    /// <summary>
    /// Nullable statistics stay null unless set, so readers must handle missing values.
    /// </summary>
    public double? BreachRate { get; init; }
    public double? MeanForecastDailyVolatility { get; init; }
    public double? RealizedDailyVolatility { get; init; }
    public double? StandardizedReturnRootMeanSquare { get; init; }
    public double? KupiecLikelihoodRatio { get; init; }
    public double? KupiecPValue { get; init; }
    public double? ConditionalReconstructionRootMeanSquareError { get; init; }
    public double? ZeroReturnRootMeanSquareError { get; init; }
    public IReadOnlyList<FactorRiskExposureStability> ExposureStability { get; init; } = [];
    public string ConditionalDiagnosticsMethod { get; init; } = "iterative-lls-sensitivity";
    public string Method { get; init; } = "kupiec-unconditional-coverage";
    public IReadOnlyList<FactorRiskValidationPoint> Points { get; init; } = [];
    public int Breaches99 { get; init; }
    public double? BreachRate99 { get; init; }
    public double? ExcessBreachProbability95 { get; init; }
    public double? ExcessBreachProbability99 { get; init; }
    public double? IndependenceLikelihoodRatio { get; init; }
    public double? IndependencePValue { get; init; }
    public double? StandardizedReturnKurtosis { get; init; }
    public double? StandardizedReturnLowerBound { get; init; }
    public double? StandardizedReturnUpperBound { get; init; }
    public int AcceptanceMinimumObservations { get; init; } = RequiredObservations;
    public bool Passed { get; init; }
    /// <summary>
    /// Starts empty, as do Points and ExposureStability, so readers never receive a null list by
    /// default.
    /// </summary>
    public IReadOnlyList<string> Failures { get; init; } = [];
}
