/*
 * Checks strategy inputs and searches for a set of candidate hashes that meets the portfolio
 * constraints. GreedyFeasibleSelection orders strategies, pins each strategy whose own hash
 * appears in its disliked list, then runs a budgeted depth-first backtracking search over the
 * others. At each node it asks IsFeasibleSelection whether the current set passes the count,
 * pinning, exposure and forbidden-pair rules. Small helpers check canonical timeframe text and
 * finite values, format decimals in the invariant culture, and copy candidate results into
 * snapshots.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;
using WELVORO.Core.Models;

namespace WELVORO.Optimization.Portfolio;

public sealed partial class PortfolioOptimizationEngine
{
    /// <summary>
    /// Camel-case property names with no indentation, so equal objects serialize to identical
    /// compact text.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    private static void ValidateTimeframe(string owner, string parameter, string value, PortfolioOptimizationRequest request)
    {
        Timeframe timeframe;
        try
        {
            timeframe = Timeframe.Parse(value);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            throw new ArgumentException(
                $"Strategy '{owner}' parameter '{parameter}' is mapped to a timeframe range, but its value is not canonical.",
                nameof(request),
                ex);
        }

        // Parsing alone accepts any text Timeframe.Parse takes, so the value must also match the
        // parsed timeframe's own ToString exactly, with ordinal case-sensitive comparison.
        if (!string.Equals(timeframe.ToString(), value, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"Strategy '{owner}' parameter '{parameter}' expects canonical timeframe '{timeframe}', not '{value}'.",
                nameof(request));
        }
    }

    private static void ValidateFinite(string owner, double value, PortfolioOptimizationRequest request)
    {
        // Rejects NaN and infinities.
        if (!double.IsFinite(value))
        {
            throw new ArgumentException($"Strategy '{owner}' contains a non-finite target output value.", nameof(request));
        }
    }

    /// <summary>
    /// A selection is feasible only if its size lies between the minimum and the maximum capped by
    /// the strategy count, and every pinned strategy is included. The summed ScalarExposure must
    /// not exceed 1, no selected strategy may match a forbidden pair, and the summed
    /// MaximumExposure must reach at least 1.
    /// </summary>
    private static bool IsFeasibleSelection(PortfolioOptimizationRequest request, IReadOnlyCollection<string> selectedHashes)
    {
        if (selectedHashes.Count < request.Constraints.MinActiveStrategies ||
            selectedHashes.Count > Math.Min(request.Constraints.MaxActiveStrategies, request.Strategies.Count))
        {
            return false;
        }

        // A strategy that lists its own hash as disliked is pinned, so leaving it out makes the
        // selection infeasible.
        if (request.Strategies.Any(strategy => strategy.SelectionPreferences.DislikedCandidateHashes
                .Contains(strategy.CandidateHash) &&
            !selectedHashes.Contains(strategy.CandidateHash, StringComparer.Ordinal)))
        {
            return false;
        }

        var strategies = request.Strategies.Where(strategy => selectedHashes.Contains(strategy.CandidateHash, StringComparer.Ordinal)).ToList();
        if (strategies.Sum(ScalarExposure) > decimal.One)
        {
            return false;
        }

        if (strategies.Any(strategy => request.Constraints.ForbiddenPairs.Any(pair =>
            ForbiddenPairMatches(strategy, pair))))
        {
            return false;
        }

        return strategies.Sum(strategy => MaximumExposure(request, strategy)) >= decimal.One;
    }

    /// <summary>
    /// Returns the first feasible selection found, and throws if the search fails or runs out of
    /// its node budget.
    /// </summary>
    private static List<string> GreedyFeasibleSelection(PortfolioOptimizationRequest request, Random? random)
    {
        var ordered = request.Strategies
            .OrderBy(strategy => PriorityRank(strategy.Priority))
            .ThenBy(strategy => strategy.CandidateHash, StringComparer.Ordinal)
            .ToList();

        var preferred = ordered.Where(strategy => !strategy.SelectionPreferences.DislikedCandidateHashes
            .Contains(strategy.CandidateHash)).ToList();
        var disliked = ordered.Where(strategy => strategy.SelectionPreferences.DislikedCandidateHashes
            .Contains(strategy.CandidateHash)).Select(strategy => strategy.CandidateHash).ToList();

        if (random is not null)
        {
            // With a Random, the preferred strategies are shuffled, so the same seed gives the
            // same search order. Without one, the order stays priority then ordinal hash.
            preferred = preferred.OrderBy(_ => random.Next()).ToList();
        }

        var maximumCount = Math.Min(request.Constraints.MaxActiveStrategies, ordered.Count);
        var minimumCount = request.Constraints.MinActiveStrategies;
        // Suffix sums of MaximumExposure, with a zero entry at the end. For maxima 0.5, 0.3 and
        // 0.4 they are [1.2, 0.7, 0.4, 0], giving the most exposure still reachable from each
        // index.
        var remainingMaximumExposure = new decimal[preferred.Count + 1];
        for (var index = preferred.Count - 1; index >= 0; index--)
        {
            remainingMaximumExposure[index] = remainingMaximumExposure[index + 1] + MaximumExposure(request, preferred[index]);
        }

        // Pinned hashes start the selection and are never removed, because backtracking only
        // removes entries it added.
        var selected = new List<string>(disliked);
        var nodeCount = 0;
        var maxNodes = request.Search.FeasibilitySearchNodeBudget;
        var pinned = ordered.Where(strategy => strategy.SelectionPreferences.DislikedCandidateHashes
            .Contains(strategy.CandidateHash)).ToList();
        // The search starts from the exposure bounds already contributed by the pinned strategies.
        var pinnedMinimumExposure = pinned.Sum(ScalarExposure);
        var pinnedMaximumExposure = pinned.Sum(strategy => MaximumExposure(request, strategy));
        if (Search(0, pinnedMinimumExposure, pinnedMaximumExposure))
        {
            return selected;
        }

        throw new ArgumentException("No strategy selection satisfies the portfolio constraints.", nameof(request));

        // Depth-first search that adds preferred strategies in order from nextIndex. It carries
        // the running minimum and maximum exposure of the current selection.
        bool Search(int nextIndex, decimal minimumExposure, decimal maximumExposure)
        {
            // Every call counts toward the budget, so exhausting it ends the whole search with
            // failure.
            if (++nodeCount > maxNodes)
            {
                return false;
            }

            if (selected.Count >= minimumCount && IsFeasibleSelection(request, selected))
            {
                return true;
            }

            // Prunes the branch when no more can be added, or when the exposure bounds can no
            // longer fit in 1. For example, a maximum of 0.2 plus a remaining 0.7 gives 0.9, which
            // is below 1.
            if (selected.Count >= maximumCount ||
                nextIndex >= preferred.Count ||
                minimumExposure > decimal.One ||
                maximumExposure + remainingMaximumExposure[nextIndex] < decimal.One)
            {
                return false;
            }

            for (var index = nextIndex; index < preferred.Count; index++)
            {
                var strategy = preferred[index];
                // Skips a candidate that would push the minimum exposure over 1 or that matches
                // any forbidden pair, since IsFeasibleSelection would reject it anyway.
                if (minimumExposure + ScalarExposure(strategy) > decimal.One ||
                    request.Constraints.ForbiddenPairs.Any(pair => ForbiddenPairMatches(strategy, pair)))
                {
                    continue;
                }

                selected.Add(strategy.CandidateHash);
                if (Search(index + 1, minimumExposure + ScalarExposure(strategy), maximumExposure + MaximumExposure(request, strategy)))
                {
                    return true;
                }

                // Undoes the add before the next candidate is tried, keeping the shared list in
                // step with the recursion.
                selected.RemoveAt(selected.Count - 1);
            }

            return false;
        }
    }

    /// <summary>
    /// Invariant culture always uses "." as the decimal separator, and G29 drops trailing zeros, so
    /// 1.500 becomes "1.5".
    /// </summary>
    internal static string FormatDecimal(decimal value)
    {
        return value.ToString("G29", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Ordinal-keyed copies of a candidate result's weights and parameters, so later changes to the
    /// result's own dictionaries do not affect it.
    /// </summary>
    internal sealed class CandidateSnapshot
    {
        public required Dictionary<string, bool> Active { get; init; }

        public required Dictionary<string, double> RawWeights { get; init; }

        public required Dictionary<string, Dictionary<string, object>> Parameters { get; init; }

        public static CandidateSnapshot FromResult(PortfolioCandidateResult result)
        {
            // A strategy counts as active only when its weight is strictly positive, so a zero or
            // negative weight marks it inactive.
            return new CandidateSnapshot
            {
                Active = result.StrategyWeights.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value > 0d,
                    StringComparer.Ordinal),
                RawWeights = new Dictionary<string, double>(result.StrategyWeights, StringComparer.Ordinal),
                Parameters = result.StrategyParameters.ToDictionary(
                    pair => pair.Key,
                    pair => new Dictionary<string, object>(pair.Value, StringComparer.Ordinal),
                    StringComparer.Ordinal)
            };
        }
    }

    /// <summary>
    /// Pairs a candidate hash with its normalized weights and per-strategy parameters.
    /// </summary>
    private readonly record struct NormalizedCandidate(
        string Hash,
        Dictionary<string, double> NormalizedWeights,
        Dictionary<string, Dictionary<string, object>> Parameters);
}
