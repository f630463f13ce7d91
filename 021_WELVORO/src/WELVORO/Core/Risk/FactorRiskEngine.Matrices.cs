/*
 * Settings validation, input fingerprinting and dense linear algebra for the factor risk engine,
 * all static and stateless. ComputeFactorRiskFingerprint serializes the input, assets, factors and
 * scenarios in a fixed order into memory, then hashes it with SHA-256. The matrix helpers work on
 * jagged double[][] arrays indexed [row][column]. EwmaCovariance and ShrinkCovariance build
 * covariance matrices. Inverse chains CholeskyLower and Solve to invert symmetric
 * positive-definite matrices.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Text.Json;
using System.Threading;

using System.IO;
namespace WELVORO.Core.Risk;

public sealed partial class FactorRiskEngine : IFactorRiskEngine
{

    private static void ValidateSettings(FactorRiskSettings settings)
    {
        Require(settings is not null, WELVORO.Core.Resources.StringTable.hS(), WELVORO.Core.Resources.StringTable.hs());
        // Observation counts must satisfy 10 ≤ minimum ≤ lookback ≤ 5000; for example, a minimum
        // of 60 with a lookback of 250 passes, while a minimum of 5 fails.
        Require(settings.MinimumObservations >= 10
            && settings.LookbackObservations >= settings.MinimumObservations
            && settings.LookbackObservations <= 5000,
            WELVORO.Core.Resources.StringTable.aFW(), WELVORO.Core.Resources.StringTable.aFw());
        // The correlation half-life is optional: null passes, and any other value must lie in (0,
        // 10000], like the main half-life.
        Require(double.IsFinite(settings.HalfLifeObservations) && settings.HalfLifeObservations > 0 && settings.HalfLifeObservations <= 10000
            && (settings.CorrelationHalfLifeObservations is null or (> 0d and <= 10000d)),
            WELVORO.Core.Resources.StringTable.aFX(), WELVORO.Core.Resources.StringTable.aFx());
        Require(double.IsFinite(settings.RidgePenalty) && settings.RidgePenalty >= 0 && settings.RidgePenalty <= 1,
            WELVORO.Core.Resources.StringTable.aFY(), WELVORO.Core.Resources.StringTable.aFy());
        Require(double.IsFinite(settings.CovarianceShrinkage) && settings.CovarianceShrinkage is >= 0d and <= 1d
            && double.IsFinite(settings.ResidualCovarianceShrinkage) && settings.ResidualCovarianceShrinkage is >= 0d and <= 1d,
            WELVORO.Core.Resources.StringTable.aFZ(), WELVORO.Core.Resources.StringTable.aFz());
        Require(settings.AnnualizationDays is >= 1 and <= 366 && settings.HorizonDays is >= 1 and <= 366,
            WELVORO.Core.Resources.StringTable.afA(), WELVORO.Core.Resources.StringTable.afa());
        // A validation count of zero passes whatever the minimum is; otherwise it must reach the
        // minimum. With a minimum of 20, the values 0 and 20 pass and 10 fails.
        Require(settings.MinimumValidationObservations is >= 2 and <= 500
            && settings.ValidationObservations is >= 0 and <= 500
            && (settings.ValidationObservations == 0 || settings.ValidationObservations >= settings.MinimumValidationObservations),
            WELVORO.Core.Resources.StringTable.afB(), WELVORO.Core.Resources.StringTable.afb());
    }

    /// <summary>
    /// Each series writes its count before its items, so differently sized inputs cannot produce
    /// the same byte stream. returnMaps[i] and factorReturnMaps[i] must line up with assets[i] and
    /// factors[i].
    /// </summary>
    private static string ComputeFactorRiskFingerprint(
        FactorRiskInput input,
        FactorRiskAsset[] assets,
        FactorRiskFactor[] factors,
        Dictionary<DateOnly, double>[] returnMaps,
        Dictionary<DateOnly, double>[] factorReturnMaps)
    {
        using var stream = new MemoryStream();
        // BinaryWriter writes each string with a length prefix in UTF-8, so adjacent strings
        // cannot run together.
        using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true);

        writer.Write(WELVORO.Core.Resources.StringTable.aeN());
        writer.Write(input.AsOf.DayNumber);
        writer.Write(input.BaseCurrency);
        writer.Write(input.PortfolioValue);
        writer.Write(JsonSerializer.Serialize(input.Settings));
        writer.Write(assets.Length);

        for (var i = 0; i < assets.Length; i++)
        {
            var asset = assets[i];
            writer.Write(asset.Weight);
            WriteSeries(asset.Id, asset.Name, asset.Group, asset.Provenance, returnMaps[i], asset.Returns, writer);
        }

        // The marker and the sectors are written only when at least one asset has a sector; then
        // every asset's sector is written in asset order, nulls included.
        if (assets.Any(asset => asset.Sector is not null))
        {
            writer.Write(WELVORO.Core.Resources.StringTable.afC());
            foreach (var asset in assets)
            {
                writer.Write(JsonSerializer.Serialize(asset.Sector));
            }
        }

        writer.Write(factors.Length);
        for (var i = 0; i < factors.Length; i++)
        {
            var factor = factors[i];
            WriteSeries(factor.Id, factor.Name, factor.Group, factor.Provenance, factorReturnMaps[i], factor.Returns, writer);
        }

        // Scenarios keep their supplied order, but shocks are sorted by ordinal key, so dictionary
        // enumeration order does not change the hash.
        writer.Write(input.Scenarios.Count);
        foreach (var scenario in input.Scenarios)
        {
            // Scenarios are checked here as they are hashed, before any of their fields are read.
            Require(scenario is not null && scenario.FactorShocks is not null && !string.IsNullOrWhiteSpace(scenario.Name),
                WELVORO.Core.Resources.StringTable.afc(), WELVORO.Core.Resources.StringTable.afD());
            writer.Write(scenario.Name);
            writer.Write(scenario.FactorShocks.Count);
            foreach (var shock in scenario.FactorShocks.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                writer.Write(shock.Key);
                writer.Write(shock.Value);
            }
        }

        // The 32-byte digest becomes 64 lowercase hex characters after the prefix.
        return WELVORO.Core.Resources.StringTable.aeu() + Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }

    /// <summary>
    /// Writes one series to the fingerprint: its labels, provenance and the dated returns in use,
    /// in date order with each row's previous date, so input order cannot change the hash.
    /// </summary>
    private static void WriteSeries(string id, string name, string group, FactorRiskProvenance? provenance,
        Dictionary<DateOnly, double> values, IReadOnlyList<FactorRiskObservation> observations, BinaryWriter writer)
    {
        writer.Write(id);
        writer.Write(name);
        writer.Write(group);
        writer.Write(JsonSerializer.Serialize(provenance));
        // Only rows whose date is in use are kept. ToDictionary throws if two such rows share a
        // date, and the lookup below throws if a used date has no row.
        var previousDates = observations.Where(row => values.ContainsKey(row.Date)).ToDictionary(row => row.Date, row => row.PreviousDate);
        writer.Write(values.Count);
        foreach (var (date, value) in values.OrderBy(pair => pair.Key))
        {
            writer.Write(date.DayNumber);
            writer.Write(value);
            // A missing previous date is written as -1, which keeps every row the same width.
            writer.Write(previousDates[date] is { } previous ? previous.DayNumber : -1);
        }
    }

    /// <summary>
    /// Computes the transpose of rows start..end−1 times residuals, where residuals is indexed from
    /// zero. For start 2 and end 4, result[c] = residuals[0]·matrix[2][c] +
    /// residuals[1]·matrix[3][c]. The width comes from matrix[0].
    /// </summary>
    private static double[] Multiply(double[][] matrix, int start, int end, double[] residuals)
    {
        var result = new double[matrix[0].Length];
        for (var row = start; row < end; row++)
        {
            for (var column = 0; column < result.Length; column++)
            {
                result[column] += residuals[row - start] * matrix[row][column];
            }
        }

        return result;
    }

    /// <summary>
    /// Weighted covariance about the supplied means, divided by 1 − Σw². With four equal weights of
    /// 0.25, Σw² = 0.25 and the divisor is 0.75 = (n−1)/n, which matches the ordinary sample
    /// covariance.
    /// </summary>
    private static double[][] EwmaCovariance(double[][] residuals, int start, int end, double[] weights, double[] means, CancellationToken cancellationToken)
    {
        var covariance = Matrix(means.Length, means.Length);
        var weightDenominator = 1d - weights.Sum(weight => weight * weight);
        for (var after = 0; after < means.Length; after++)
        {
            // Cancellation is checked once per matrix row, not inside the observation loop.
            cancellationToken.ThrowIfCancellationRequested();
            // Only the lower triangle is computed; each entry is mirrored, which halves the work.
            for (var before = 0; before <= after; before++)
            {
                var sum = 0d;
                for (var observation = start; observation < end; observation++)
                {
                    sum += weights[observation - start]
                        * (residuals[observation][after] - means[after])
                        * (residuals[observation][before] - means[before]);
                }

                covariance[after][before] = covariance[before][after] = sum / weightDenominator;
            }
        }

        return covariance;
    }

    /// <summary>
    /// Scales off-diagonal entries by 1 − target and keeps the diagonal, on a row-by-row copy, so
    /// the input is untouched. A target of 0 returns a copy, 1 returns the diagonal only, and 0.2
    /// turns a covariance of 0.5 into 0.4.
    /// </summary>
    private static double[][] ShrinkCovariance(double[][] covariance, double target)
    {
        var shrunk = covariance.Select(row => row.ToArray()).ToArray();
        for (var row = 0; row < shrunk.Length; row++)
        {
            for (var column = 0; column < shrunk.Length; column++)
            {
                if (row != column)
                {
                    shrunk[row][column] *= 1d - target;
                }
            }
        }

        return shrunk;
    }

    /// <summary>
    /// Row-by-row Cholesky factorization reading only the lower triangle of the input. For
    /// [[4,2],[2,3]], L00 = 2, L10 = 2/2 = 1 and L11 = √(3 − 1) = √2.
    /// </summary>
    private static double[][] CholeskyLower(double[][] matrix, double jitterScale, string name)
    {
        var lower = Matrix(matrix.Length, matrix.Length);
        for (var row = 0; row < matrix.Length; row++)
        {
            for (var column = 0; column <= row; column++)
            {
                var sum = matrix[row][column];
                for (var item = 0; item < column; item++)
                {
                    sum -= lower[row][item] * lower[column][item];
                }

                if (row == column)
                {
                    // A pivot that is non-finite or not above jitterScale fails the check, with
                    // the caller's name attached. This also keeps the division below away from
                    // zero.
                    Require(double.IsFinite(sum) && sum > jitterScale, name, WELVORO.Core.Resources.StringTable.afd());
                    lower[row][column] = Math.Sqrt(sum);
                }
                else
                {
                    lower[row][column] = sum / lower[column][column];
                }
            }
        }

        return lower;
    }

    /// <summary>
    /// Solves (L·Lᵀ)x = values, which is the original matrix system. Forward substitution with L
    /// comes first, then back substitution with Lᵀ, read as lower[column][row]. The input vector is
    /// copied first.
    /// </summary>
    private static double[] Solve(double[][] lower, double[] values)
    {
        var result = values.ToArray();
        for (var row = 0; row < result.Length; row++)
        {
            for (var column = 0; column < row; column++)
            {
                result[row] -= lower[row][column] * result[column];
            }

            result[row] /= lower[row][row];
        }

        for (var row = result.Length - 1; row >= 0; row--)
        {
            for (var column = row + 1; column < result.Length; column++)
            {
                result[row] -= lower[column][row] * result[column];
            }

            result[row] /= lower[row][row];
        }

        return result;
    }

    /// <summary>
    /// Zero-filled, with a separate array for each row, so writing one row never aliases another.
    /// </summary>
    private static double[][] Matrix(int rows, int columns) =>
        Enumerable.Range(0, rows).Select(_ => new double[columns]).ToArray();

    /// <summary>Weighted column sums of rows start..end−1; with weights summing to 1, the weighted means.</summary>
    private static double[] Weighted(double[][] matrix, int start, int end, double[] weights)
    {
        // The width is taken from matrix[start], so start must index an existing row.
        var result = new double[matrix[start].Length];
        for (var row = start; row < end; row++)
        {
            for (var column = 0; column < result.Length; column++)
            {
                result[column] += weights[row - start] * matrix[row][column];
            }
        }

        return result;
    }

    /// <summary>Inverse of a symmetric positive-definite matrix, column by column from its Cholesky factor.</summary>
    private static double[][] Inverse(double[][] matrix, double jitterScale, string name)
    {
        // Solving against each unit vector e_j yields column j of the inverse; a pivot failure in
        // CholeskyLower ends the whole inversion.
        var lower = CholeskyLower(matrix, jitterScale, name);
        var columns = Enumerable.Range(0, matrix.Length)
            .Select(column => Solve(lower, Enumerable.Range(0, matrix.Length).Select(row => row == column ? 1d : 0d).ToArray()))
            .ToArray();
        // The inverse is symmetric, so its columns are also its rows.
        return columns;
    }

    /// <summary>
    /// Each entry of the result is the dot product of one matrix row with the vector.
    /// </summary>
    private static double[] MatrixVector(double[][] matrix, double[] vector) =>
        matrix.Select(row => Dot(row, vector)).ToArray();

    private static double Dot(double[] left, double[] right)
    {
        var result = 0d;
        // The length comes from left, so right must be at least that long.
        for (var index = 0; index < left.Length; index++)
        {
            result += left[index] * right[index];
        }

        return result;
    }

    /// <summary>
    /// Values down to −1e-14 are treated as round-off and clamped to zero: −1e-16 returns 0, while
    /// −1e-10 or NaN fails the check, which names the value.
    /// </summary>
    private static double Finite(double value, string name)
    {
        Require(double.IsFinite(value) && value >= -1e-14, WELVORO.Core.Resources.StringTable.aey(), WELVORO.Core.Resources.StringTable.afE() + name + WELVORO.Core.Resources.StringTable.afe());
        return Math.Max(0d, value);
    }

    /// <summary>
    /// Null, empty and whitespace-only labels all fall back.
    /// </summary>
    private static string Label(string? supplied, string fallback) =>
        string.IsNullOrWhiteSpace(supplied) ? fallback : supplied;
}
