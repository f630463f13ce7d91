/*
 * Immutable records holding factor-risk results: a stress window's return and P&L between two
 * dates, each factor's mean and standard deviation of standardized exposure, and diagnostics from
 * a factor-model fit.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Core.Risk;

public sealed record FactorRiskStressWindow(int Days, double Return, double Pnl, DateOnly StartDate, DateOnly EndDate);
public sealed record FactorRiskExposureStability(string FactorId, double MeanStandardizedExposure, double StandardDeviationStandardizedExposure);
public sealed record FactorRiskFitDiagnostics
{
    public int FactorCount { get; init; }
    public double EffectiveObservationsPerParameter { get; init; }
    public double MaximumAbsoluteFactorCorrelation { get; init; }
    /// <summary>
    /// Starts as an empty list, so it is non-null unless a caller sets it to null.
    /// </summary>
    public IReadOnlyList<string> MostCorrelatedFactorIds { get; init; } = [];
    public double FactorCorrelationConditionNumber { get; init; }
    public string ConditionNumberMethod { get; init; } = "grouped-factor-correlation-eigenvalues";
}
