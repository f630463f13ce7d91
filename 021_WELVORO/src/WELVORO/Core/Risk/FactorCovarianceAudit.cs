/*
 * Checks one covariance matrix for symmetry and for positive (semi)definiteness, using Math.NET's
 * eigenvalue decomposition. It records the largest gap between mirrored entries and takes the
 * eigenvalues of the averaged symmetric part. It then compares the smallest eigenvalue with a
 * tolerance built from that gap and double precision epsilon. It keeps no state and returns a
 * single diagnostics value.
 */
using MathNet.Numerics.LinearAlgebra;

namespace WELVORO.Core.Risk;

/// <summary>Symmetry and eigenvalue checks of one covariance matrix.</summary>
internal static class FactorCovarianceAudit
{
    internal static FactorRiskCovarianceMatrixDiagnostics Audit(double[][] matrix, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Every row is assumed to have dimension entries; a shorter row makes the indexing below
        // throw.
        int dimension = matrix.Length;
        // An empty matrix has no eigenvalues, and Min and Max would throw on it, so it returns
        // early and is marked both semidefinite and definite.
        if (dimension == 0)
        {
            return new FactorRiskCovarianceMatrixDiagnostics { IsPositiveSemidefinite = true, IsPositiveDefinite = true };
        }

        double asymmetry = 0d;
        for (int row = 0; row < dimension; row++)
        {
            // Only the entries below the diagonal are visited, so each mirrored pair is compared
            // once; for example, entries 0.5 and 0.52 give an asymmetry of 0.02.
            for (int column = 0; column < row; column++)
            {
                asymmetry = Math.Max(asymmetry, Math.Abs(matrix[row][column] - matrix[column][row]));
            }
        }

        // The eigenvalues of the symmetric part; the asymmetry and rounding bound their error.
        var symmetric = Matrix<double>.Build.Dense(dimension, dimension, (row, column) => (matrix[row][column] + matrix[column][row]) / 2d);
        double[] eigenvalues = symmetric.Evd(Symmetricity.Symmetric).EigenValues.Select(value => value.Real).ToArray();
        // The constant 2.220446049250313e-16 is double machine epsilon. For example, dimension 3,
        // no asymmetry and a Frobenius norm of 2 give a bound of about 1.3e-15.
        double errorBound = asymmetry + dimension * 2.220446049250313e-16 * symmetric.FrobeniusNorm();
        double tolerance = Math.Max(errorBound, dimension * 2.220446049250313e-16 * eigenvalues.Max(Math.Abs));
        double minimum = eigenvalues.Min();
        // A smallest eigenvalue that lies within the tolerance of zero counts as semidefinite but
        // not definite. The rank counts only the eigenvalues above the tolerance.
        return new FactorRiskCovarianceMatrixDiagnostics
        {
            Dimension = dimension,
            MaximumAbsoluteAsymmetry = asymmetry,
            MinimumEigenvalue = minimum,
            EigenvalueErrorBound = errorBound,
            NumericalTolerance = tolerance,
            NumericalRank = eigenvalues.Count(value => value > tolerance),
            IsPositiveSemidefinite = minimum >= -tolerance,
            IsPositiveDefinite = minimum > tolerance,
        };
    }
}
