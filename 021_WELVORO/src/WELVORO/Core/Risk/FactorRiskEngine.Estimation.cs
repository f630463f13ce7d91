/*
 * Fits an exponentially weighted, ridge-regularised factor regression over the window [start, end)
 * of the factor and return rows, and builds the asset covariance as B·F·Bᵀ plus a residual
 * covariance. EstimateModel calls CreateWeights once for the correlation half-life, regresses each
 * asset on standardized factors, and may call VarianceScales and Rescale to move variances onto
 * the variance half-life. ResidualStatistics, LagCovariance, LongRunScale and InverseSqrtScale
 * work from an EstimateResult or its counts. LagCovariance only lines up with the fit when given
 * the same returns and start.
 */
using WELVORO.Engine.Native;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WELVORO.Core.Risk;

public sealed partial class FactorRiskEngine : IFactorRiskEngine
{
    private static EstimateResult EstimateModel(double[][] factors, double[][] returns, int start, int end, FactorRiskSettings settings, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        int observations = end - start;
        Require(observations >= settings.MinimumObservations, WELVORO.Core.Resources.StringTable.aFa(), WELVORO.Core.Resources.StringTable.aFB());
        int factorCount = factors[0].Length;
        int assetCount = returns[0].Length;
        double correlationHalfLife = settings.CorrelationHalfLifeObservations ?? settings.HalfLifeObservations;
        // Weights sum to one, so 1/Σw² is the effective sample size: with equal weights over 60
        // rows it is exactly 60.
        double[] weights = CreateWeights(observations, correlationHalfLife);
        double sumOfSquaredWeights = weights.Sum(weight => weight * weight);
        double effective = 1d / sumOfSquaredWeights;
        Require(effective > factorCount + 2, WELVORO.Core.Resources.StringTable.aFb(), WELVORO.Core.Resources.StringTable.aFC());
        double[] meanFactors = Weighted(factors, start, end, weights);
        double[] meanReturns = Weighted(returns, start, end, weights);
        double[][] sampleFactorCov = EwmaCovariance(factors, start, end, weights, meanFactors, cancellationToken);
        // Standard deviations come from the covariance diagonal; each must be positive and finite
        // because betas and cross moments divide by them.
        double[] factorStdDevs = sampleFactorCov.Select((row, index) => Math.Sqrt(row[index])).ToArray();

        for (int factor = 0; factor < factorCount; factor++)
        {
            Require(factorStdDevs[factor] > 1e-12 && double.IsFinite(factorStdDevs[factor]), WELVORO.Core.Resources.StringTable.aFc(), $"{WELVORO.Core.Resources.StringTable.aFD()}{factor}{WELVORO.Core.Resources.StringTable.aFd()}");
        }

        double[][] correlation = Matrix(factorCount, factorCount);
        for (int row = 0; row < factorCount; row++)
        {
            for (int column = 0; column < factorCount; column++)
            {
                // The factor (1 - sumOfSquaredWeights) is the same denominator VarianceScales and
                // LagCovariance divide by. Multiplying by it leaves the matrix on the scale of the
                // plain weighted sums used for crossMoments.
                correlation[row][column] = sampleFactorCov[row][column] * (1d - sumOfSquaredWeights) / (factorStdDevs[row] * factorStdDevs[column]);
            }
        }

        Inverse(correlation, 1e-10, WELVORO.Core.Resources.StringTable.aFE());

        for (int factor = 0; factor < factorCount; factor++)
        {
            // The ridge penalty is added to the diagonal only after the invertibility check on the
            // unpenalised matrix.
            correlation[factor][factor] += settings.RidgePenalty;
        }

        double[][] factorInverse = Inverse(correlation, 1e-14, WELVORO.Core.Resources.StringTable.aey());
        double[][] betas = Matrix(assetCount, factorCount);
        double[] alphas = new double[assetCount];
        double[][] residuals = Matrix(observations, assetCount);
        double?[] rSquared = new double?[assetCount];

        for (int asset = 0; asset < assetCount; asset++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            double[] crossMoments = new double[factorCount];
            double returnVariance = 0d;

            for (int observation = 0; observation < observations; observation++)
            {
                double deviation = returns[start + observation][asset] - meanReturns[asset];
                returnVariance += weights[observation] * deviation * deviation;

                for (int factor = 0; factor < factorCount; factor++)
                {
                    // Each factor deviation is divided by its standard deviation, so this is a
                    // weighted cross moment between a standardized factor and the asset's demeaned
                    // return.
                    crossMoments[factor] += weights[observation] * (factors[start + observation][factor] - meanFactors[factor]) / factorStdDevs[factor] * deviation;
                }
            }

            Require(double.IsFinite(returnVariance), WELVORO.Core.Resources.StringTable.aFe(), $"{WELVORO.Core.Resources.StringTable.aFF()}{asset}{WELVORO.Core.Resources.StringTable.aFf()}");

            // A constant return series keeps zero betas and zero residuals, takes the constant as
            // alpha and leaves rSquared null. It is tested before the variance check, which a
            // zero-variance series would fail.
            if (Enumerable.Range(start, observations).All(index => returns[index][asset] == returns[start][asset]))
            {
                alphas[asset] = returns[start][asset];
                continue;
            }

            Require(returnVariance > 1e-24, WELVORO.Core.Resources.StringTable.aFG(), $"{WELVORO.Core.Resources.StringTable.aFF()}{asset}{WELVORO.Core.Resources.StringTable.aFg()}");
            double[] standardizedBetas = MatrixVector(factorInverse, crossMoments);

            for (int factor = 0; factor < factorCount; factor++)
            {
                // Dividing by each standard deviation converts betas from standardized units back
                // to raw factor units.
                betas[asset][factor] = standardizedBetas[factor] / factorStdDevs[factor];
            }

            // Alpha makes the fit pass through the weighted means of the return and the factors.
            alphas[asset] = meanReturns[asset] - Dot(betas[asset], meanFactors);
            double residualSumOfSquares = 0d;

            for (int observation = 0; observation < observations; observation++)
            {
                // Residual rows are indexed from zero within the window, not from start, so later
                // calls use the range 0 to observations.
                residuals[observation][asset] = returns[start + observation][asset] - alphas[asset] - Dot(betas[asset], factors[start + observation]);
                residualSumOfSquares += weights[observation] * residuals[observation][asset] * residuals[observation][asset];
            }

            // Both sums use the same weights, so this is a weighted R²: a residual sum of 0.2
            // against a variance sum of 0.8 gives 0.75.
            rSquared[asset] = 1d - residualSumOfSquares / returnVariance;
        }

        double[][] factorCov = ShrinkCovariance(sampleFactorCov, settings.CovarianceShrinkage);
        double[] meanResiduals = Weighted(residuals, 0, observations, weights);
        double[][] residualCov = EwmaCovariance(residuals, 0, observations, weights, meanResiduals, cancellationToken);
        double[] residualVariances = residualCov.Select((row, index) => row[index]).ToArray();
        double[][] scaledBetas = betas.Select(beta => beta.Select((value, factor) => value * factorStdDevs[factor]).ToArray()).ToArray();
        // The term added below is ridgeScale times the outer product of the betas in standardized
        // units, applied before residual shrinkage.
        double ridgeScale = 2d * settings.RidgePenalty / (1d - sumOfSquaredWeights);

        for (int row = 0; row < assetCount; row++)
        {
            for (int column = 0; column < assetCount; column++)
            {
                residualCov[row][column] += ridgeScale * Dot(scaledBetas[row], scaledBetas[column]);
            }
        }

        residualCov = ShrinkCovariance(residualCov, settings.ResidualCovarianceShrinkage);
        double maxRelativeError = 0d;

        // Measures, for each asset, how far shrinking the factor covariance moves total variance
        // from the unshrunk value. It stays zero when shrinkage is off.
        if (settings.CovarianceShrinkage > 0d)
        {
            for (int asset = 0; asset < assetCount; asset++)
            {
                double sampleVariance = Dot(betas[asset], MatrixVector(sampleFactorCov, betas[asset])) + residualCov[asset][asset];

                if (sampleVariance > 0d)
                {
                    maxRelativeError = Math.Max(maxRelativeError, Math.Abs(Dot(betas[asset], MatrixVector(factorCov, betas[asset])) + residualCov[asset][asset] - sampleVariance) / sampleVariance);
                }
            }
        }

        // When a separate correlation half-life is set, variances are moved onto the variance
        // half-life while correlations stay as estimated.
        if (correlationHalfLife != settings.HalfLifeObservations)
        {
            double[] varianceWeights = CreateWeights(observations, settings.HalfLifeObservations);
            factorCov = Rescale(factorCov, VarianceScales(factors, start, end, varianceWeights, sampleFactorCov.Select((row, index) => row[index]).ToArray()));
            residualCov = Rescale(residualCov, VarianceScales(residuals, 0, observations, varianceWeights, residualVariances));
        }

        double[][] covariance = Matrix(assetCount, assetCount);
        double[][] exposures = betas.Select(beta => MatrixVector(factorCov, beta)).ToArray();

        for (int row = 0; row < assetCount; row++)
        {
            // Only the lower triangle is computed and mirrored, so the result is symmetric by
            // construction.
            for (int column = 0; column <= row; column++)
            {
                double value = Dot(betas[row], exposures[column]) + residualCov[row][column];
                Require(double.IsFinite(value), WELVORO.Core.Resources.StringTable.aey(), WELVORO.Core.Resources.StringTable.aFH());
                covariance[row][column] = covariance[column][row] = value;
            }
        }

        return new EstimateResult(observations, effective, betas, alphas, rSquared, factorCov, residualCov, covariance, sampleFactorCov, weights, residuals, meanResiduals, meanReturns, maxRelativeError);
    }

    /// <summary>
    /// Weights grow toward the newest row and are normalised to sum to one. For count 3 and
    /// halfLife 1 the raw values 0.25, 0.5 and 1 become about 0.143, 0.286 and 0.571. A
    /// non-positive half-life gives equal weights of 1/count.
    /// </summary>
    private static double[] CreateWeights(int count, double halfLife)
    {
        double[] weights = Enumerable.Range(0, count)
            .Select(index => halfLife > 0d ? Math.Pow(0.5d, (count - 1 - index) / halfLife) : 1d)
            .ToArray();
        double total = weights.Sum();

        for (var index = 0; index < count; index++)
        {
            weights[index] /= total;
        }

        return weights;
    }

    /// <summary>
    /// For each column, returns the square root of the variance under the new weights divided by
    /// the given variance. An old variance of 4 and a new one of 9 give 1.5, and a non-positive old
    /// variance gives 1.
    /// </summary>
    private static double[] VarianceScales(double[][] source, int start, int end, double[] weights, double[] variances)
    {
        double[] means = Weighted(source, start, end, weights);
        double denominator = 1d - weights.Sum(weight => weight * weight);
        return variances.Select((value, index) =>
        {
            double variance = Enumerable.Range(start, end - start)
                .Sum(row => weights[row - start] * (source[row][index] - means[index]) * (source[row][index] - means[index])) / denominator;
            return value > 0d ? Math.Sqrt(variance / value) : 1d;
        }).ToArray();
    }

    private static double[][] Rescale(double[][] matrix, double[] scales)
    {
        // Entry (i, j) is multiplied by scales[i]·scales[j], so the diagonal takes the new
        // variances and correlations are unchanged.
        return matrix.Select((row, i) => row.Select((value, j) => value * scales[i] * scales[j]).ToArray()).ToArray();
    }

    private static (double, double) ResidualStatistics(EstimateResult model, CancellationToken cancellationToken)
    {
        return NativeEngine.ComputeResidualShrinkage(model.Weights, model.Residuals, model.ResidualMeans, model.RSquared, cancellationToken);
    }

    /// <summary>
    /// Builds the symmetrised lag-one cross covariance of returns, averaging the i-leads-j and
    /// j-leads-i products. The loop starts at k = 1 so the first row appears only as a lagged
    /// value, and each term takes the weight of the later row.
    /// </summary>
    private static double[][] LagCovariance(double[][] returns, int start, EstimateResult model, CancellationToken cancellationToken)
    {
        int assetCount = model.AssetMeans.Length;
        double[][] matrix = Matrix(assetCount, assetCount);
        double denominator = 1d - model.Weights.Sum(weight => weight * weight);

        for (int i = 0; i < assetCount; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            for (int j = 0; j <= i; j++)
            {
                double sum = 0d;

                for (int k = 1; k < model.Count; k++)
                {
                    sum += model.Weights[k] * ((returns[start + k][i] - model.AssetMeans[i]) * (returns[start + k - 1][j] - model.AssetMeans[j])
                        + (returns[start + k][j] - model.AssetMeans[j]) * (returns[start + k - 1][i] - model.AssetMeans[i])) / 2d;
                }

                matrix[i][j] = matrix[j][i] = sum / denominator;
            }
        }

        return matrix;
    }

    /// <summary>
    /// Computes sqrt(n + 2·Σ(n−k)ρ^k) over lags 1 to n−1. For n = 3 and ρ = 0.5 this is sqrt(3 + 2
    /// + 0.5) ≈ 2.345.
    /// </summary>
    private static double LongRunScale(int count, double autocorrelation)
    {
        double total = count;
        double power = 1d;

        for (int lag = 1; lag < count; lag++)
        {
            power *= autocorrelation;
            total += 2 * (count - lag) * power;
        }

        return Math.Sqrt(total);
    }

    /// <summary>
    /// Returns 1/sqrt(ratio) with ratio floored at 1/limit, so the result never exceeds
    /// sqrt(limit). Ratio 0.25 with limit 10 gives 2, and ratio 0.01 gives about 3.162. A null
    /// ratio, a ratio outside (0, 1) or a limit of 1 or less gives 1.
    /// </summary>
    private static double InverseSqrtScale(double? ratio, double limit)
    {
        if (ratio.HasValue)
        {
            double value = ratio.GetValueOrDefault();

            if (value > 0d && value < 1d && limit > 1d)
            {
                return 1d / Math.Sqrt(Math.Max(ratio.Value, 1d / limit));
            }
        }

        return 1d;
    }
}
