/*
 * Validation guards and numeric helpers for the engine: failed checks throw FactorRiskException
 * with a code and message, a clamped polynomial approximates the complementary error function, and
 * state hash input is written in a fixed order so equal inputs give equal bytes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace WELVORO.Core.Risk;

public sealed partial class FactorRiskEngine : IFactorRiskEngine
{
    private static void RequireBounded(double value)
    {
        // NaN and infinities fail IsFinite; finite values pass only with magnitude at most one
        // million, so 1e6 passes and 1000000.5 fails.
        Require(double.IsFinite(value) && Math.Abs(value) <= 1_000_000d,
            "invalid_value", "Value must be finite and within bounds.");
    }

    private static void RequireUniqueNames(IEnumerable<string> names, string label)
    {
        // Materialized once so both checks see the same items; ordinal comparison treats "A" and
        // "a" as different names.
        var snapshot = names.ToArray();
        var valid = snapshot.All(name => !string.IsNullOrWhiteSpace(name)) &&
            snapshot.Distinct(StringComparer.Ordinal).Count() == snapshot.Length;
        Require(valid, "invalid_names", label + " must be non-empty and unique.");
    }

    /// <summary>
    /// DoesNotReturnIf(false) lets the compiler treat the condition as true after the call returns.
    /// </summary>
    private static void Require([DoesNotReturnIf(false)] bool condition, string code, string message)
    {
        if (!condition)
        {
            throw new FactorRiskException(code, message);
        }
    }

    private static double ComplementaryErrorFunction(double x)
    {
        // Fifth-degree polynomial in t times exp(-x²); at x = 0, t = 1 and the coefficients sum to
        // about 1, giving 1.
        var t = 1d / (1d + 0.3275911 * x);
        return Math.Clamp(
            ((((1.061405429 * t - 1.453152027) * t + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t * Math.Exp(-x * x),
            0d,
            1d);
    }

    internal static double XLogY(double x, double y)
    {
        // Returning 0 here makes 0·log(0) yield 0 instead of NaN.
        if (x != 0d)
        {
            return x * Math.Log(y);
        }

        return 0d;
    }

    private static void WriteStateHashInput(
        string domain,
        string? bootstrapReferenceId,
        string? artifactHash,
        FactorRiskProvenance provenance,
        Dictionary<DateOnly, double> weightsByDate,
        IReadOnlyList<FactorRiskObservation> observations,
        ref StateHashWriter hashWriter)
    {
        var writer = hashWriter.Writer;
        writer.Write(domain);
        // Null IDs hash the same as empty strings.
        writer.Write(bootstrapReferenceId ?? string.Empty);
        writer.Write(artifactHash ?? string.Empty);
        writer.Write(JsonSerializer.Serialize(provenance, (JsonSerializerOptions?)null));
        writer.Write(weightsByDate.Count);

        // Duplicate observation dates make ToDictionary throw, and a weighted date with no
        // observation makes the lookup below throw.
        var sourceDates = observations.ToDictionary(
            observation => observation.Date,
            observation => observation.PreviousDate);
        // Sorting by date keeps the hash independent of dictionary order; a missing previous date
        // is written as -1.
        foreach (var (date, weight) in weightsByDate.OrderBy(pair => pair.Key))
        {
            writer.Write(date.DayNumber);
            writer.Write(weight);
            var sourceDate = sourceDates[date];
            writer.Write(sourceDate.HasValue ? sourceDate.Value.DayNumber : -1);
        }
    }

    private sealed record EstimateResult(
        int Count,
        double EffectiveCount,
        double[][] Betas,
        double[] Intercepts,
        double?[] RSquared,
        double[][] FactorCovariance,
        double[][] ResidualCovariance,
        double[][] AssetCovariance,
        double[][] RawFactorCovariance,
        double[] Weights,
        double[][] Residuals,
        double[] ResidualMeans,
        double[] AssetMeans,
        double MaximumVarianceChangeFromFactorShrinkage);
}
