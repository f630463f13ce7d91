namespace WELVORO.Engine.Native;

/// <summary>The residual-network statistics that the factor-risk engine reads.</summary>
public static partial class NativeEngine
{
    /// <summary>
    /// The shrinkage intensity of the weighted residual covariance toward its constant-correlation
    /// target, and that target's average correlation. Assets without an R² (constant returns) and
    /// assets with no residual variance are left out. Both are zero with fewer than two assets left.
    /// </summary>
    internal static (double, double) ComputeResidualShrinkage(double[] weights, double[][] residuals, double[] means, double?[] rSquared, CancellationToken cancellationToken)
    {
        int[] assets = Enumerable.Range(0, means.Length).Where(asset => rSquared[asset].HasValue).ToArray();
        int count = weights.Length;
        // Centered residuals of the kept assets, by observation.
        double[][] x = Enumerable.Range(0, count)
            .Select(row => assets.Select(asset => residuals[row][asset] - means[asset]).ToArray()).ToArray();
        int n = assets.Length;
        var s = new double[n, n];
        for (int i = 0; i < n; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (int j = 0; j < n; j++)
            {
                for (int t = 0; t < count; t++) s[i, j] += weights[t] * x[t][i] * x[t][j];
            }
        }

        int[] kept = Enumerable.Range(0, n).Where(i => s[i, i] > 0d).ToArray();
        if (kept.Length < 2)
        {
            return (0d, 0d);
        }

        double correlationSum = 0d;
        foreach (int i in kept)
            foreach (int j in kept)
                if (i != j) correlationSum += s[i, j] / Math.Sqrt(s[i, i] * s[j, j]);
        double averageCorrelation = correlationSum / (kept.Length * (kept.Length - 1));

        // Ledoit-Wolf: intensity = (π - ρ) / γ over the effective sample size 1 / Σw².
        double pi = 0d, rho = 0d, gamma = 0d;
        foreach (int i in kept)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (int j in kept)
            {
                double piIJ = 0d, thetaII = 0d, thetaJJ = 0d;
                for (int t = 0; t < count; t++)
                {
                    double product = x[t][i] * x[t][j] - s[i, j];
                    piIJ += weights[t] * product * product;
                    thetaII += weights[t] * (x[t][i] * x[t][i] - s[i, i]) * product;
                    thetaJJ += weights[t] * (x[t][j] * x[t][j] - s[j, j]) * product;
                }

                pi += piIJ;
                if (i == j)
                {
                    rho += piIJ;
                    continue;
                }

                rho += averageCorrelation / 2d * (Math.Sqrt(s[j, j] / s[i, i]) * thetaII + Math.Sqrt(s[i, i] / s[j, j]) * thetaJJ);
                double target = averageCorrelation * Math.Sqrt(s[i, i] * s[j, j]);
                gamma += (target - s[i, j]) * (target - s[i, j]);
            }
        }

        double effective = 1d / weights.Sum(weight => weight * weight);
        double intensity = gamma > 0d ? Math.Clamp((pi - rho) / gamma / effective, 0d, 1d) : 0d;
        return (intensity, averageCorrelation);
    }
}
