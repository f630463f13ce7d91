/*
 * Genetic operators for a portfolio search over strategy weights, on/off flags and parameters.
 * Crossover mixes two evaluated parents strategy by strategy, ApplyMutations perturbs weights,
 * flags and parameters in place, and RepairCandidate turns a raw candidate into a valid active set
 * with normalized weights and a SHA-256 signature. All three walk request.Strategies as the list
 * of strategy ids and take their probabilities from request.Search. All randomness comes from the
 * Random the caller passes in. BuildSeedKey and BuildParameterHash build deterministic strings
 * from the request and from a candidate.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WELVORO.Optimization.Portfolio;

public sealed partial class PortfolioOptimizationEngine
{
    /// <summary>
    /// Creates offspring by taking, per strategy, the active flag, weight and parameters of one parent chosen with probability 0.5.
    /// When no crossover happens, a copy of a randomly chosen parent is returned.
    /// </summary>
    internal static PortfolioCandidate Crossover(
        PortfolioCandidateResult parentA,
        PortfolioCandidateResult parentB,
        PortfolioOptimizationRequest request,
        Random random)
    {
        ArgumentNullException.ThrowIfNull(parentA);
        ArgumentNullException.ThrowIfNull(parentB);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(random);

        // Crossover happens when the draw is below CrossoverRate, so a rate of 0 never mixes and a
        // rate of 1 always does, because NextDouble is below 1.
        if (random.NextDouble() >= request.Search.CrossoverRate)
        {
            return random.Next(2) == 0 ? PortfolioCandidate.FromResult(parentA) : PortfolioCandidate.FromResult(parentB);
        }

        var child = new PortfolioCandidate
        {
            Active = new Dictionary<string, bool>(StringComparer.Ordinal),
            RawWeights = new Dictionary<string, double>(StringComparer.Ordinal),
            Parameters = new Dictionary<string, Dictionary<string, object?>>(StringComparer.Ordinal),
        };
        foreach (var spec in request.Strategies)
        {
            var parent = random.Next(2) == 0 ? parentA : parentB;
            // The child's flag comes from the chosen parent's weight being positive, not from a
            // stored flag, so a parent strategy with weight 0 or no entry comes out inactive.
            child.Active[spec.StrategyId] = parent.StrategyWeights.TryGetValue(spec.StrategyId, out var w) && w > 0;
            child.RawWeights[spec.StrategyId] =
                parent.StrategyWeights.TryGetValue(spec.StrategyId, out var rw) ? rw : 0d;
            var parameters = parent.StrategyParameters.TryGetValue(spec.StrategyId, out var p)
                ? p
                : new Dictionary<string, object?>(StringComparer.Ordinal);
            // The parameter map is copied into a new dictionary so that later mutations of the
            // child do not change the parent's map, although the value objects themselves are
            // shared.
            child.Parameters[spec.StrategyId] = new Dictionary<string, object?>(parameters, StringComparer.Ordinal);
        }

        return child;
    }

    /// <summary>
    /// Applies structural mutations: weight jitter, active toggles, and per-strategy parameter dimensions.
    /// </summary>
    private static void ApplyMutations(
        PortfolioCandidate child,
        PortfolioOptimizationRequest request,
        Random random)
    {
        foreach (var spec in request.Strategies)
        {
            // Each strategy gets its own draw, so on average MutationRate of the strategies are
            // jittered per call.
            if (random.NextDouble() < request.Search.MutationRate)
            {
                var current = child.RawWeights.GetValueOrDefault(spec.StrategyId, 0d);
                var minWeight = (double)spec.MinWeight;
                var maxWeight = (double)ProjectMaxWeight(request, spec);
                // The jitter is normal with standard deviation 0.08, so about two thirds of the
                // moves stay within ±0.08.
                var jitter = NextGaussian(random) * 0.08;
                // Example: current 0.30, jitter +0.10, range 0.10 to 0.35 gives 0.40 clamped to
                // 0.35. When the cap pushes the maximum below MinWeight, the weight is set to 0.
                child.RawWeights[spec.StrategyId] = minWeight <= maxWeight
                    ? double.Clamp(current + jitter, minWeight, maxWeight)
                    : 0d;
            }

            // Toggling uses half the mutation rate, and only strategies marked CanBeDisabled can
            // be toggled. Active must already hold this strategy id, as Crossover provides,
            // because the indexer throws otherwise.
            if (spec.CanBeDisabled && random.NextDouble() < request.Search.MutationRate * 0.5)
            {
                child.Active[spec.StrategyId] = !child.Active[spec.StrategyId];
            }

            if (!child.Parameters.TryGetValue(spec.StrategyId, out var parameters))
            {
                parameters = new Dictionary<string, object?>(StringComparer.Ordinal);
                child.Parameters[spec.StrategyId] = parameters;
            }

            foreach (var range in spec.ParameterRanges)
            {
                if (random.NextDouble() >= request.Search.MutationRate)
                {
                    continue;
                }

                // A parameter the child lacks is first sampled from its range, so Mutate always
                // receives a starting value.
                object? value = parameters.TryGetValue(range.Name, out var existing)
                    ? existing
                    : range.Sample(random);
                parameters[range.Name] = range.Mutate(random, value);
            }
        }
    }

    /// <summary>Standard normal via Box–Muller.</summary>
    private static double NextGaussian(Random random)
    {
        // Subtracting from 1 moves the range to (0, 1], so Math.Log never sees 0.
        var u1 = 1d - random.NextDouble();
        var u2 = 1d - random.NextDouble();
        return Math.Sqrt(-2d * Math.Log(u1)) * Math.Cos(2d * Math.PI * u2);
    }

    /// <summary>
    /// Repairs a candidate: replaces an invalid active set, gives active strategies without a usable weight
    /// the midpoint of their weight range, normalizes the weights and computes the candidate signature.
    /// </summary>
    private static RepairedCandidate RepairCandidate(
        PortfolioOptimizationRequest request,
        PortfolioCandidate candidate,
        int generation,
        int slot)
    {
        // The active ids keep the order of request.Strategies.
        var active = request.Strategies
            .Where(spec => candidate.Active.TryGetValue(spec.StrategyId, out var isActive) && isActive)
            .Select(spec => spec.StrategyId)
            .ToList();

        if (!IsValidActiveSet(request, active))
        {
            // Any invalid set is replaced wholesale, and the flags are rewritten so that Active
            // matches the new set exactly.
            active = SampleActiveSet(request, null);
            foreach (var spec in request.Strategies)
            {
                candidate.Active[spec.StrategyId] = active.Contains(spec.StrategyId);
            }
        }

        foreach (var spec in request.Strategies.Where(
                     spec => candidate.Active.TryGetValue(spec.StrategyId, out var isActive) && isActive))
        {
            if (candidate.RawWeights.TryGetValue(spec.StrategyId, out var weight) &&
                double.IsFinite(weight) &&
                weight > 0d)
            {
                continue;
            }

            // A missing, non-finite or non-positive weight is replaced. Example: MinWeight 0.1 and
            // capped max 0.5 give 0.3. When the midpoint is 0 or less, the capped max is used
            // instead.
            var max = (double)ProjectMaxWeight(request, spec);
            var midpoint = ((double)spec.MinWeight + max) / 2d;
            candidate.RawWeights[spec.StrategyId] = midpoint > 0d ? midpoint : max;
        }

        // Every strategy gets an entry, with 0 where no raw weight exists, so NormalizeWeights
        // sees the full set.
        var rawWeights = request.Strategies.ToDictionary(
            spec => spec.StrategyId,
            spec => candidate.RawWeights.TryGetValue(spec.StrategyId, out var raw) ? raw : 0d,
            StringComparer.Ordinal);
        var normalized = NormalizeWeights(request, active, rawWeights);
        var signature = BuildParameterHash(candidate.Active, normalized, candidate.Parameters);
        var parameters = candidate.Parameters.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        return new RepairedCandidate(signature, normalized, parameters);
    }

    private static decimal ProjectMaxWeight(
        PortfolioOptimizationRequest request,
        StrategyOptimizationSpec spec)
    {
        var cap = request.Constraints.MaxSingleStrategyWeight;
        // Example: spec MaxWeight 0.6 with a portfolio cap of 0.4 gives 0.4. Without a cap, the
        // spec value is used unchanged.
        return cap.HasValue ? Math.Min(spec.MaxWeight, cap.Value) : spec.MaxWeight;
    }

    internal static string BuildSeedKey(PortfolioOptimizationRequest request, decimal inputHash)
    {
        // Strategy ids are joined in request order, so reordering the strategies changes the key.
        var ids = string.Join(',', request.Strategies.Select(spec => spec.StrategyId));
        // Fixed 12-decimal invariant formatting keeps the key the same across cultures. An absent
        // cap leaves an empty field between the separators.
        var maxWeightSeed = request.Constraints.MaxSingleStrategyWeight is { } maxW
            ? maxW.ToString("F12", System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;
        return "optimize-portfolio|" + ids + "|" +
               inputHash.ToString("F12", System.Globalization.CultureInfo.InvariantCulture) + "|" +
               maxWeightSeed + "|v1";
    }

    internal static string BuildParameterHash(
        IReadOnlyDictionary<string, bool> active,
        IReadOnlyDictionary<string, double> weights,
        IReadOnlyDictionary<string, Dictionary<string, object?>> parameters)
    {
        // Keys are sorted ordinally so the JSON does not depend on dictionary insertion order.
        // Weights are rounded to 12 decimals, and only active strategies contribute parameters.
        var payload = new
        {
            Active = active.OrderBy(x => x.Key, StringComparer.Ordinal).ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal),
            Weights = weights.OrderBy(x => x.Key, StringComparer.Ordinal).ToDictionary(
                x => x.Key,
                x => Math.Round(x.Value, 12),
                StringComparer.Ordinal),
            Parameters = parameters
                .Where(item => active.TryGetValue(item.Key, out var on) && on)
                .OrderBy(x => x.Key, StringComparer.Ordinal)
                .ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal),
        };
        var json = JsonSerializer.Serialize(payload, hp);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(json));
        // The result is always 64 lowercase hex characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>Rounds floating-point parameter values to 12 decimals for stable cache keys.</summary>
    private static object? NormalizeCacheKeyValue(object? value)
    {
        // A float is widened to double before rounding, so the result is a double. Null and all
        // other types pass through unchanged.
        return value switch
        {
            decimal d => Math.Round(d, 12),
            double d => Math.Round(d, 12),
            float f => Math.Round((double)f, 12),
            _ => value,
        };
    }

    /// <summary>Resolves the effective parallelism for the current host.</summary>
    private static int ResolveEffectiveParallelism(int requested) =>
        WELVORO.Core.OptimizationParallelismPolicy.ResolveEffectiveForCurrentHost(requested);
}
