/*
 * Fills in the unobserved entries of a vector from the observed ones through a covariance matrix,
 * treating the vector as zero-mean. Observed values are kept. The observed block's Cholesky factor
 * yields weights, and each missing entry becomes its covariance row against the observed indices
 * times those weights.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace WELVORO.Core.Risk;

public sealed partial class FactorRiskEngine
{
    private static double[] Condition(double[] values, int[] observed, double[][] covariance)
    {
        double[] result = values.ToArray();
        // With nothing to condition on, or nothing to fill, the copy is returned unchanged.
        if (observed.Length == 0 || observed.Length == values.Length)
        {
            return result;
        }

        double[][] observedCovariance = observed
            .Select(row => observed.Select(column => covariance[row][column]).ToArray())
            .ToArray();
        double[] solution = Solve(CholeskyLower(observedCovariance, 0.0, "factor risk conditional covariance"),
            observed.Select(index => values[index]).ToArray());

        for (int index = 0; index < values.Length; index++)
        {
            if (!observed.Contains(index))
            {
                result[index] = observed
                    .Select((column, position) => covariance[index][column] * solution[position])
                    .Sum();
            }
        }

        return result;
    }
}
