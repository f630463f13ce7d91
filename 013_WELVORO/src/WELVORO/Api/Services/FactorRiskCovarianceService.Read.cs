/*
 * A stored run's factor covariance is turned into a correlation view. The path parts are checked
 * to stay inside the run directory, and the covariance is validated against the result's factor
 * ids. Correlations, per-pair statuses and round-trip strings are derived from the diagonal, then
 * packed with the run's metadata as a daily-scale response. Reject is marked DoesNotReturn, so
 * flow analysis treats a call to it as the end of the path.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public static partial class FactorRiskCovarianceService
{
    /// <summary>
    /// The factor covariance view of a stored run: the result's factor covariance, checked as a
    /// training covariance, with each pair's correlation and status. fileName, relativePath and
    /// outputDirectory name the file inside the run directory; each must stay inside it.
    /// </summary>
    public static FactorRiskCovarianceResponse Read(string runDirectory, FactorRiskStoredSnapshot snapshot,
        string? fileName, string? relativePath, string? outputDirectory)
    {
        foreach (var part in new[] { fileName, relativePath, outputDirectory })
        {
            // Any rooted path or any ".." segment is refused, so "a/../b" fails while "a..b"
            // passes.
            if (part is not null && (Path.IsPathRooted(part) || part.Split('/', '\\').Contains("..")))
                throw new ArgumentException("run file paths must stay inside the run directory");
        }
        var result = snapshot.Result;
        var diagnostics = result.CovarianceDiagnostics ?? new();
        var ids = result.Factors.Select(factor => factor.Id).ToArray();
        var covariance = result.FactorCovariance;
        // The stored diagnostic factor ids are checked only when there are some, and null is
        // passed otherwise.
        ValidateTrainingCovariance(covariance, ids, diagnostics.FactorIds.Count == 0 ? null : diagnostics.FactorIds, null, runDirectory);
        var correlations = new double?[ids.Length][];
        var statuses = new string[ids.Length][];
        for (var i = 0; i < ids.Length; i++)
        {
            correlations[i] = new double?[ids.Length];
            statuses[i] = new string[ids.Length];
            for (var j = 0; j < ids.Length; j++)
            {
                // Variances of 0.04 and 0.01 give a bound of 0.2 × 0.1 = 0.02, so a covariance of
                // 0.01 gives a correlation of 0.5. A zero variance gives null and "zero_variance".
                // A negative variance gives a NaN bound, which also fails the > 0 test.
                var bound = Math.Sqrt(covariance[i][i]) * Math.Sqrt(covariance[j][j]);
                correlations[i][j] = bound > 0.0 ? covariance[i][j] / bound : null;
                statuses[i][j] = bound > 0.0 ? "estimated" : "zero_variance";
            }
        }
        // The three empty strings and the null are passed in place of file details, which this
        // view does not give.
        return new FactorRiskCovarianceResponse(
            result.ModelVersion, result.AsOf, result.TrainingStart, result.DataThrough, result.BaseCurrency,
            string.Empty, string.Empty, string.Empty, null, result.Observations,
            ids, result.Factors.Select(factor => factor.Name).ToArray(),
            correlations, covariance,
            correlations.Select(row => row.Select(value => value?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty).ToArray()).ToArray(),
            result.Settings.LookbackObservations, diagnostics.DailyDecayFactor, result.Settings, diagnostics.Factor, diagnostics)
        {
            SnapshotId = result.SnapshotId,
            Source = runDirectory,
            Measure = "covariance",
            Scale = "daily",
            Units = diagnostics.Units,
            DailyCovarianceMultiplier = 1.0,
            ScaleBasis = diagnostics.Normalization,
            Statuses = statuses
        };
    }

    /// <summary>Stops a stored covariance that fails a check: the run's data is unusable.</summary>
    [DoesNotReturn]
    private static void Reject(string message) => throw new InvalidDataException(message);
}
