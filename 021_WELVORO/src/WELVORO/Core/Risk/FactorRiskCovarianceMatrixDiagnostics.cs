namespace WELVORO.Core.Risk;

/// <summary>
/// Symmetry and spectral-validation result for one covariance matrix.
/// </summary>
public sealed record FactorRiskCovarianceMatrixDiagnostics
{
    /// <summary>Square dimension of the validated matrix.</summary>
    public int    Dimension                  { get; init; }

    /// <summary>Maximum absolute deviation from perfect symmetry.</summary>
    public double MaximumAbsoluteAsymmetry   { get; init; }

    /// <summary>Most negative post-stabilization eigenvalue.</summary>
    public double MinimumEigenvalue          { get; init; }

    /// <summary>Conservative Jacobi eigenvalue perturbation bound.</summary>
    public double EigenvalueErrorBound       { get; init; }

    /// <summary>Numerical tolerance used for definiteness decisions.</summary>
    public double NumericalTolerance         { get; init; }

    /// <summary>Count of non-negligible post-stabilization eigenvalues.</summary>
    public int    NumericalRank              { get; init; }

    /// <summary>Whether all reported eigenvalues are at least the negative tolerance.</summary>
    public bool   IsPositiveSemidefinite     { get; init; }

    /// <summary>Whether it has full numerical rank under the reported tolerance.</summary>
    public bool   IsPositiveDefinite         { get; init; }
}
