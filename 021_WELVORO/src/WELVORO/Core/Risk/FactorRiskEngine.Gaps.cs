namespace WELVORO.Core.Risk;

public sealed partial class FactorRiskEngine
{
    /// <summary>
    /// Christoffersen's test that a 95% breach does not make the next one likelier. Only pairs of
    /// points whose date is flagged in valueAvailable (offset by the first point's index) count.
    /// Both results are null when no such pair exists.
    /// </summary>
    private static (double? LikelihoodRatio, double? PValue) Independence(
        IReadOnlyList<FactorRiskValidationPoint> points, bool[] valueAvailable, int offset)
    {
        // counts[a, b]: a breach state followed by breach state b.
        var counts = new double[2, 2];
        for (int index = 1; index < points.Count; index++)
        {
            if (valueAvailable[offset + index])
            {
                counts[points[index - 1].Breach ? 1 : 0, points[index].Breach ? 1 : 0]++;
            }
        }

        double pairs = counts[0, 0] + counts[0, 1] + counts[1, 0] + counts[1, 1];
        if (pairs == 0)
        {
            return (null, null);
        }

        double pooled = (counts[0, 1] + counts[1, 1]) / pairs;
        double afterCalm = counts[0, 1] / Math.Max(1, counts[0, 0] + counts[0, 1]);
        double afterBreach = counts[1, 1] / Math.Max(1, counts[1, 0] + counts[1, 1]);
        double restricted = XLogY(counts[0, 0] + counts[1, 0], 1 - pooled) + XLogY(counts[0, 1] + counts[1, 1], pooled);
        double unrestricted = XLogY(counts[0, 0], 1 - afterCalm) + XLogY(counts[0, 1], afterCalm)
            + XLogY(counts[1, 0], 1 - afterBreach) + XLogY(counts[1, 1], afterBreach);
        double ratio = Math.Max(0, 2 * (unrestricted - restricted));
        // The one-degree chi-square tail.
        return (ratio, ComplementaryErrorFunction(Math.Sqrt(ratio / 2)));
    }

    /// <summary>Mean and sample standard deviation of one factor's standardized exposures over the validation refits.</summary>
    private static FactorRiskExposureStability Stability(string factorId, int factor, double[] exposures)
    {
        double mean = exposures.Average();
        return new FactorRiskExposureStability(factorId, mean, Math.Sqrt(Variance(exposures)));
    }

    /// <summary>Sample variance (divided by n - 1); zero for fewer than two values.</summary>
    private static double Variance(double[] values)
    {
        if (values.Length < 2)
        {
            return 0d;
        }

        double mean = values.Average();
        return values.Sum(value => (value - mean) * (value - mean)) / (values.Length - 1);
    }
}
