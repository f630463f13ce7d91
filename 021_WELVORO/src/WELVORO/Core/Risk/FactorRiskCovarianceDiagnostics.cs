using System;
using System.Collections.Generic;

namespace WELVORO.Core.Risk;

/// <summary>
/// Identifies the units, estimator convention, stabilization action, and
/// PSD validation result produced by a Gate 9S systematic/idiosyncratic
/// covariance path.
/// </summary>
public sealed record FactorRiskCovarianceDiagnostics
{
    /// <summary>Factors in the factor-covariance matrix.</summary>
    public IReadOnlyList<string> FactorIds           { get; init; } = Array.Empty<string>();

    /// <summary>Assets in the diagonal idiosyncratic variance vector.</summary>
    public IReadOnlyList<string> AssetIds            { get; init; } = Array.Empty<string>();
    /// <summary>Units of every finite covariance entry.</summary>
    public string                Units               { get; init; } = "daily-return-squared";

    /// <summary>Estimator identifier for future policy versioning.</summary>
    public string                Estimator           { get; init; } = "gate9s-systematic-ewma";

    /// <summary>Whether predictors and residuals are mean-centered per window.</summary>
    public string                Centering           { get; init; } = "uncentered";

    /// <summary>Exponential weighting convention for future versioning.</summary>
    public string                Normalization       { get; init; } = "effective-sample-exponential-bias-corrected";

    /// <summary>Daily exponential-weighting factor.</summary>
    public double                DailyDecayFactor    { get; init; }
    /// <summary>Daily decay used by the volatility-estimator preflight.</summary>
    public double?               VolatilityDailyDecayFactor { get; init; }

    /// <summary>Unbiased denominator for the EWMA cross-product sum.</summary>
    public double                UnbiasedDivisor     { get; init; }

    /// <summary>Residual-covariance shrinkage target.</summary>
    public string                ShrinkageTarget     { get; init; } = "residual-identity";

    /// <summary>Decomposition strategy used by downstream estimators.</summary>
    public string                Decomposition       { get; init; } = "symmetric-matrix";

    /// <summary>Stabilization method applied before downstream factor construction.</summary>
    public string                EigenvalueMethod    { get; init; } = "jacobi-shift";

    /// <summary>Validation result for the explicit factor-factor block.</summary>
    public FactorRiskCovarianceMatrixDiagnostics Factor { get; init; } = new();

    /// <summary>Validation result for the diagonal residual-variance vector.</summary>
    public FactorRiskCovarianceMatrixDiagnostics Residual { get; init; } = new();

    /// <summary>Validation result for <c>B F B' + D</c>.</summary>
    public FactorRiskCovarianceMatrixDiagnostics Asset    { get; init; } = new();
}
