using System.Globalization;
using System.Text;
using System.Text.Json;
using Analytics.Series;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The candidates an optimization evaluates: every combination of the ranges (brute force), a
/// coarse grid and its refinements (grid search), with the key that tells two candidates apart.
/// </summary>
public sealed partial class OptimizationEngine
{
    /// <summary>
    /// The cartesian product of the ranges' values in range order, the last range varying
    /// fastest; stops after <paramref name="maxCombinations"/> candidates when one is given.
    /// No ranges give a single empty candidate.
    /// </summary>
    internal static IEnumerable<Dictionary<string, object>> EnumerateCombinations(
        IReadOnlyList<ParameterRange> ranges,
        int? maxCombinations = null)
    {
        var values = ranges.Select(range => (IReadOnlyList<object>)Enumerable
            .Range(0, checked((int)RangeValues.CountCandidates(range)))
            .Select(index => RangeValues.ValueAt(range, index))
            .ToList()).ToList();
        return Product(ranges, values, maxCombinations);
    }

    /// <summary>The first grid of a grid search: each range sampled at InitialGridPoints values, both ends kept.</summary>
    internal static IEnumerable<Dictionary<string, object>> EnumerateInitialGrid(
        IReadOnlyList<ParameterRange> ranges,
        GridSearchConfig gridConfig,
        int? maxCombinations = null)
    {
        var values = ranges.Select(range => (IReadOnlyList<object>)RangeValues.SampleGrid(range, gridConfig.InitialGridPoints)).ToList();
        return Product(ranges, values, maxCombinations);
    }

    /// <summary>A range over exactly the sampled values, keeping the original's name and type.</summary>
    internal static ParameterRange CreateRefinedRange(ParameterRange original, List<object> values) => new()
    {
        Name = original.Name,
        ParameterType = original.ParameterType,
        DiscreteValues = values,
    };

    /// <summary>
    /// One key per candidate: names compared without case and sorted, values in invariant text,
    /// so the same parameters in another order or a JSON copy give the same key.
    /// </summary>
    internal static string BuildCombinationKey(IReadOnlyDictionary<string, object> parameters)
    {
        var builder = new StringBuilder();
        foreach (var pair in parameters.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (builder.Length > 0)
                builder.Append('|');
            builder.Append(pair.Key.ToUpperInvariant()).Append('=').Append(FormatKeyValue(pair.Value));
        }
        return builder.ToString();
    }

    /// <summary>Lets the thread pool start as many workers as the optimization runs in parallel without its ramp-up delay.</summary>
    internal static void ApplyDegreeOfParallelism(int degreeOfParallelism)
    {
        ThreadPool.GetMinThreads(out var workers, out var completionPorts);
        if (workers < degreeOfParallelism)
            ThreadPool.SetMinThreads(degreeOfParallelism, completionPorts);
    }

    private static string FormatKeyValue(object? value) => value switch
    {
        null => "null",
        JsonElement { ValueKind: JsonValueKind.Number } element => FormatNumber(element.GetDecimal()),
        JsonElement element => element.ToString(),
        decimal or double or float or int or long or short or byte => FormatNumber(Convert.ToDecimal(value, CultureInfo.InvariantCulture)),
        bool flag => flag ? "true" : "false",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    // 20, 20.0 and 20.00 are one value: the division drops trailing zeros.
    private static string FormatNumber(decimal number) =>
        (number / 1.0000000000000000000000000000m).ToString(CultureInfo.InvariantCulture);

    private static IEnumerable<Dictionary<string, object>> Product(
        IReadOnlyList<ParameterRange> ranges,
        IReadOnlyList<IReadOnlyList<object>> values,
        int? maxCombinations)
    {
        if (values.Any(list => list.Count == 0))
            yield break;
        var indices = new int[ranges.Count];
        var produced = 0;
        while (maxCombinations is not { } cap || produced < cap)
        {
            var candidate = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (var position = 0; position < ranges.Count; position++)
                candidate[ranges[position].Name] = values[position][indices[position]];
            yield return candidate;
            produced++;

            var digit = ranges.Count - 1;
            while (digit >= 0 && ++indices[digit] == values[digit].Count)
                indices[digit--] = 0;
            if (digit < 0)
                yield break;
        }
    }

    internal static void ValidateGridConfig(GridSearchConfig gridConfig)
    {
        // At least two points are needed so each range yields more than a single value.
        if (gridConfig.InitialGridPoints < 2)
        {
            throw new ArgumentException("Grid search initial grid points must be at least two.", "gridConfig");
        }

        if (gridConfig.MaxRefinementIterations < 0)
        {
            throw new ArgumentException("Grid search maximum refinement iterations must be non-negative.", "gridConfig");
        }

        bool notFinite = !double.IsFinite(gridConfig.TopPercentileForRefinement);
        // The top percentile must lie in (0, 1]. NaN fails the finiteness check first.
        if (notFinite ? true : gridConfig.TopPercentileForRefinement <= 0d)
        {
            throw new ArgumentException("Grid search top percentile must be finite and greater than zero.", "gridConfig");
        }

        if (gridConfig.TopPercentileForRefinement > 1d)
        {
            throw new ArgumentException("Grid search top percentile must not exceed one.", "gridConfig");
        }

        notFinite = !double.IsFinite(gridConfig.RefinementShrinkFactor);
        // Must lie strictly inside (0, 1), the same rule RefineAroundBestValues enforces.
        if (notFinite ? true : (gridConfig.RefinementShrinkFactor <= 0d) ? true : gridConfig.RefinementShrinkFactor >= 1d)
        {
            throw new ArgumentException("Grid search refinement shrink factor must be finite and strictly between zero and one.", "gridConfig");
        }

        notFinite = !double.IsFinite(gridConfig.MinImprovementThreshold);
        if (notFinite ? true : gridConfig.MinImprovementThreshold < 0d)
        {
            throw new ArgumentException("Grid search minimum improvement threshold must be finite and non-negative.", "gridConfig");
        }
    }
}
