/*
 * Adds a diversity bonus to each candidate's fitness so that portfolios unlike their peers rank
 * higher. A candidate's raw diversity is its mean distance to its k nearest other candidates. That
 * distance blends differences in strategy weights with differences in parameters on strategies
 * both candidates use. Raw scores are min-max normalized to the range 0 to 1, scaled by the
 * request's diversity weight and added to fitness. ResolveCandidateScore later reads the adjusted
 * map and falls back to plain fitness when a candidate is absent.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace WELVORO.Optimization.Portfolio;

public sealed partial class PortfolioOptimizationEngine
{
    private static IReadOnlyDictionary<string, double> AssignStrategyDiversityScores(
        PortfolioOptimizationRequest request,
        IReadOnlyList<PortfolioCandidateResult> candidates)
    {
        // Seeding with unadjusted fitness means every early return yields unchanged scores;
        // ToDictionary throws on a duplicate CandidateId.
        var adjusted = candidates.ToDictionary(c => c.CandidateId, c => c.FitnessScore, StringComparer.Ordinal);
        // The negated comparison also skips the bonus when the weight is NaN, and fewer than three
        // candidates get no bonus at all.
        if (!(request.Fitness.DiversityWeight > 0) || candidates.Count < 3)
        {
            return adjusted;
        }

        var rawScores = ComputeDiversityMap(candidates);
        if (rawScores.Count == 0)
        {
            return adjusted;
        }

        var scoreMin = rawScores.Values.Min();
        var scoreRange = rawScores.Values.Max() - scoreMin;

        foreach (var c in candidates)
        {
            var rawScore = rawScores.GetValueOrDefault(c.CandidateId, 0);
            // Example: raw scores 0.2, 0.5 and 0.8 give min 0.2 and range 0.6, so the middle
            // candidate's bonus is 0.5. If all raw scores agree within 1e-9, every bonus is 0
            // instead of dividing by near zero.
            var diversityBonus = scoreRange > 1e-9 ? (rawScore - scoreMin) / scoreRange : 0.0;

            adjusted[c.CandidateId] = c.FitnessScore + request.Fitness.DiversityWeight * diversityBonus;
        }

        return adjusted;
    }

    private static Dictionary<string, double> ComputeDiversityMap(IReadOnlyList<PortfolioCandidateResult> candidates)
    {
        var result = new Dictionary<string, double>(candidates.Count, StringComparer.Ordinal);
        if (candidates.Count == 0)
        {
            return result;
        }

        if (candidates.Count == 1)
        {
            result[candidates[0].CandidateId] = 0;
            return result;
        }

        // k is the square root of the count, rounded and clamped to between 2 and count minus 1;
        // for example, 10 candidates give 3, and 3 candidates give 2.
        var k = Math.Clamp((int)Math.Round(Math.Sqrt(candidates.Count)), 2, candidates.Count - 1);
        for (var i = 0; i < candidates.Count; i++)
        {
            var distances = new List<double>(candidates.Count - 1);
            for (var j = 0; j < candidates.Count; j++)
            {
                if (i == j)
                {
                    continue;
                }

                distances.Add(PortfolioCandidateDistance(candidates[i], candidates[j]));
            }
            // Ascending order makes Take(k) pick the nearest neighbours; the list holds count
            // minus 1 entries, at least k, so Average never sees an empty sequence.
            distances.Sort();
            var avg = distances.Take(k).Average();
            result[candidates[i].CandidateId] = avg;
        }

        return result;
    }

    internal static double PortfolioCandidateDistance(PortfolioCandidateResult left, PortfolioCandidateResult right)
    {
        // This is the mean absolute weight difference over the union of strategy keys, with a
        // missing key read as 0.
        var weightDistance = JaccardDistance(left.StrategyWeights, right.StrategyWeights);
        // Parameters are compared only for strategies whose weight is positive in both candidates.
        var sharedStrategies = left.StrategyWeights
            .Where(static pair => pair.Value > 0)
            .Select(static pair => pair.Key)
            .Where(strategyId => right.StrategyWeights.TryGetValue(strategyId, out var weight) && weight > 0)
            .ToHashSet(StringComparer.Ordinal);
        var parameterDistance = ParameterSimilarityDistance(
            left.StrategyParameters,
            right.StrategyParameters,
            sharedStrategies);

        if (parameterDistance is null)
        {
            return weightDistance;
        }

        // Example: a weight distance of 0.4 and a parameter distance of 0.2 give 0.7*0.4 + 0.3*0.2
        // = 0.34.
        return 0.7 * weightDistance + 0.3 * parameterDistance.Value;
    }

    private static double JaccardDistance(IReadOnlyDictionary<string, double> left, IReadOnlyDictionary<string, double> right)
    {
        var union = new HashSet<string>(left.Keys, StringComparer.Ordinal);
        union.UnionWith(right.Keys);
        if (union.Count == 0)
        {
            return 0.0;
        }

        var diff = 0.0;
        foreach (var key in union)
        {
            diff += Math.Abs(left.GetValueOrDefault(key, 0) - right.GetValueOrDefault(key, 0));
        }

        // Example: {a:0.6, b:0.4} against {a:1.0} gives union {a, b} and a difference sum of 0.8,
        // so the result is 0.4.
        return diff / union.Count;
    }

    private static double? ParameterSimilarityDistance(
        IReadOnlyDictionary<string, Dictionary<string, object>> left,
        IReadOnlyDictionary<string, Dictionary<string, object>> right,
        IReadOnlySet<string> intersectStrategies)
    {
        double distanceSum = 0;
        var paramCount = 0;

        foreach (var strategyId in intersectStrategies)
        {
            var leftParams = new Dictionary<string, object?>();
            var rightParams = new Dictionary<string, object?>();
            // A failed TryGetValue overwrites the empty starting dictionary with null, so a
            // strategy lacking parameters on either side is skipped below.
            left.TryGetValue(strategyId, out leftParams);
            right.TryGetValue(strategyId, out rightParams);
            if (leftParams is null || rightParams is null)
            {
                continue;
            }

            var allKeys = new HashSet<string>(leftParams.Keys, StringComparer.Ordinal);
            allKeys.UnionWith(rightParams.Keys);

            foreach (var key in allKeys)
            {
                leftParams.TryGetValue(key, out var leftVal);
                rightParams.TryGetValue(key, out var rightVal);
                // Every parameter key across all shared strategies counts once, so strategies with
                // more parameters weigh more in the average.
                distanceSum += NumericScalarDistance(leftVal, rightVal);
                paramCount++;
            }
        }

        // Null rather than 0 tells the caller there was nothing to compare, so it uses weight
        // distance alone.
        return paramCount == 0 ? null : distanceSum / paramCount;
    }

    private static double NumericScalarDistance(object? left, object? right)
    {
        if (left is null && right is null)
        {
            return 0;
        }
        if (left is null || right is null)
        {
            // A value present on only one side counts as the maximum distance.
            return 1;
        }

        if (TryNumeric(left, out var leftNum) && TryNumeric(right, out var rightNum))
        {
            // The scale is at least 1, so small values compare by absolute difference: 0.2 against
            // 0.5 gives 0.3, while 10 against 15 gives 5/15, about 0.333. The result is capped at
            // 1.
            var scale = Math.Max(1.0, Math.Max(Math.Abs(leftNum), Math.Abs(rightNum)));
            return Math.Min(1.0, Math.Abs(leftNum - rightNum) / scale);
        }

        // Values that are not both numeric compare by their invariant-culture text, giving 0 if
        // equal and 1 otherwise.
        var leftText = Convert.ToString(left, CultureInfo.InvariantCulture) ?? string.Empty;
        var rightText = Convert.ToString(right, CultureInfo.InvariantCulture) ?? string.Empty;
        return string.Equals(leftText, rightText, StringComparison.Ordinal) ? 0 : 1;
    }

    private static bool TryNumeric(object? value, out double parsed)
    {
        switch (value)
        {
            case null: parsed = default; return false;
            // JSON numbers count only when they convert to a double; strings parse with the
            // invariant culture, so "1.5" is numeric in any locale.
            case JsonElement { ValueKind: JsonValueKind.Number } jsonNumber when jsonNumber.TryGetDouble(out parsed): return true;
            case byte b: parsed = b; return true;
            case sbyte sb: parsed = sb; return true;
            case short s: parsed = s; return true;
            case ushort us: parsed = us; return true;
            case int i: parsed = i; return true;
            case uint ui: parsed = ui; return true;
            case long l: parsed = l; return true;
            case ulong ul: parsed = ul; return true;
            case float f: parsed = f; return true;
            case double d: parsed = d; return true;
            case decimal dec: parsed = (double)dec; return true;
            case string text when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed):
                return true;
            default: parsed = default; return false;
        }
    }

    private static double ResolveCandidateScore(
        PortfolioCandidateResult candidate,
        IReadOnlyDictionary<string, double> adjustedScores)
    {
        // Candidates missing from the adjusted map fall back to their raw fitness.
        if (adjustedScores.TryGetValue(candidate.CandidateId, out var score))
        {
            return score;
        }

        return candidate.FitnessScore;
    }
}
