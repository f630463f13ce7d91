/*
 * Helpers for a genetic search over portfolios. A gene assigns each strategy a weight and
 * parameter values. Random genes seed the search, and each generation is scored in parallel
 * through an IPortfolioCandidateEvaluator. The caller ranks the results, and the ranked list
 * breeds the next generation. Scores are cached under a SHA-256 hash of the gene's content, so a
 * gene that recurs in a later generation is not evaluated again. All randomness comes from the
 * Random the caller passes in, and weights are normalised to sum to one after every creation or
 * breeding step.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace WELVORO.Optimization.Portfolio;

/// <summary>
/// One candidate of the genetic search: a weight per strategy and each strategy's parameter values.
/// </summary>
internal sealed class PortfolioGene
{
    /// <summary>
    /// Keyed by strategy id. A weight of zero leaves that strategy without a share in this
    /// candidate.
    /// </summary>
    public required Dictionary<string, double> Weights { get; init; }
    /// <summary>
    /// Outer keys are strategy ids and inner keys are parameter names. Values may be null, and
    /// EvaluateGenerationAsync drops null values when it builds the stored result.
    /// </summary>
    public required Dictionary<string, Dictionary<string, object?>> Parameters { get; init; }
}

/// <summary>
/// The genetic-search helpers RunAsync calls: the request's checks, random genes within each
/// strategy's weight bounds and parameter
/// ranges, their evaluation through the evaluator (cached by candidate hash), and the next
/// generation bred by tournament, crossover and mutation from the ranked batch.
/// </summary>
public sealed partial class PortfolioOptimizationEngine
{
    private readonly ILogger<PortfolioOptimizationEngine>? _logger;

    public PortfolioOptimizationEngine(ILogger<PortfolioOptimizationEngine>? logger = null) => _logger = logger;

    /// <summary>
    /// Throws PortfolioRequestValidationException for an empty or null strategy list, or for
    /// non-positive population, generation or evaluation limits. A missing Fitness throws
    /// ArgumentException instead. After these checks, each parameter range validates itself against
    /// its strategy id.
    /// </summary>
    public static void ValidateRequest(PortfolioOptimizationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Strategies is not { Count: > 0 })
            throw new PortfolioRequestValidationException("Portfolio optimization needs at least one strategy.");
        if (request.Search is null || request.Search.PopulationSize < 1 || request.Search.MaxGenerations < 1 || request.Search.MaxEvaluations < 1)
            throw new PortfolioRequestValidationException("Portfolio optimization search sizes must be positive.");
        if (request.Fitness is null)
            throw new ArgumentException("Portfolio optimization fitness settings are required.", nameof(request));
        foreach (var strategy in request.Strategies)
            foreach (var range in strategy.ParameterRanges ?? [])
                range.Validate(strategy.StrategyId);
    }

    /// <summary>
    /// Zero or a negative value means one worker per processor. For example, 0 on an 8-core machine
    /// gives 8.
    /// </summary>
    private static int ResolveEffectiveParallelism(int maxDegreeOfParallelism) =>
        maxDegreeOfParallelism > 0 ? maxDegreeOfParallelism : Environment.ProcessorCount;

    /// <summary>
    /// The with-expression makes a shallow copy: the result is a new object, but its dictionaries
    /// and lists are the same instances.
    /// </summary>
    private static PortfolioCandidateResult CloneCandidate(PortfolioCandidateResult candidate) => candidate with { };

    /// <summary>
    /// Builds a gene from a scored candidate using new dictionaries, so breeding reads copies
    /// rather than the candidate's own maps.
    /// </summary>
    private static PortfolioGene ToGene(PortfolioCandidateResult candidate) => new()
    {
        Weights = new Dictionary<string, double>(candidate.StrategyWeights, StringComparer.Ordinal),
        Parameters = candidate.StrategyParameters.ToDictionary(
            p => p.Key, p => p.Value.ToDictionary(v => v.Key, v => (object?)v.Value, StringComparer.Ordinal), StringComparer.Ordinal)
    };

    /// <summary>Random genes: weights drawn between each strategy's bounds and summed to one.</summary>
    private static List<PortfolioGene> CreateRandomGenes(PortfolioOptimizationRequest request, int count, Random random)
    {
        var genes = new List<PortfolioGene>(count);
        for (var i = 0; i < count; i++)
        {
            // A strategy that CanBeDisabled is switched off with probability 0.2. Otherwise its
            // weight is drawn uniformly in [MinWeight, MaxWeight). For example, bounds 0.1 and 0.5
            // with a draw of 0.25 give 0.1 + 0.25 × 0.4 = 0.2 before normalising.
            var weights = request.Strategies.ToDictionary(
                s => s.StrategyId,
                s => s.CanBeDisabled && random.NextDouble() < 0.2
                    ? 0d
                    : (double)s.MinWeight + random.NextDouble() * (double)(s.MaxWeight - s.MinWeight),
                StringComparer.Ordinal);
            // The bounds limit the raw draw, not the final share. For example, two strategies that
            // both draw 0.2 end up with 0.5 each after normalising.
            genes.Add(new PortfolioGene
            {
                Weights = Normalize(weights, request),
                Parameters = request.Strategies.ToDictionary(
                    s => s.StrategyId,
                    s => (s.ParameterRanges ?? []).ToDictionary(r => r.Name, r => r.Sample(random), StringComparer.Ordinal),
                    StringComparer.Ordinal)
            });
        }
        return genes;
    }

    /// <summary>The next generation: the elite kept, the rest bred from tournaments over the batch.</summary>
    private static List<PortfolioGene> BreedNextGeneration(PortfolioOptimizationRequest request, List<PortfolioCandidateResult> ranked, int populationSize, int eliteCount, Random random)
    {
        // The first eliteCount entries of ranked are carried over as they are. An empty ranked
        // list yields an entirely random generation instead.
        var next = ranked.Take(eliteCount).Select(ToGene).ToList();
        if (ranked.Count == 0)
            return CreateRandomGenes(request, populationSize, random);
        // Each pass adds one child bred from two tournament winners, until the list holds
        // populationSize genes.
        while (next.Count < populationSize)
        {
            var left = ToGene(Tournament(ranked, request.Search.TournamentSize, random));
            var right = ToGene(Tournament(ranked, request.Search.TournamentSize, random));
            // Without crossover, every strategy comes from the left parent. With crossover, a coin
            // flip per strategy picks the parent, and the strategy's weight and parameters are
            // both taken from that parent.
            var crossover = random.NextDouble() < request.Search.CrossoverRate;
            var weights = new Dictionary<string, double>(StringComparer.Ordinal);
            var parameters = new Dictionary<string, Dictionary<string, object?>>(StringComparer.Ordinal);
            foreach (var strategy in request.Strategies)
            {
                var id = strategy.StrategyId;
                var from = crossover && random.Next(2) == 1 ? right : left;
                // A strategy missing from the chosen parent starts with weight 0 and no parameter
                // values.
                var weight = from.Weights.GetValueOrDefault(id);
                // Mutation redraws the weight uniformly within the strategy's bounds, ignoring the
                // parent's value. Each parameter then mutates independently at the same rate,
                // through its range's Mutate.
                if (random.NextDouble() < request.Search.MutationRate)
                    weight = (double)strategy.MinWeight + random.NextDouble() * (double)(strategy.MaxWeight - strategy.MinWeight);
                weights[id] = weight;
                var values = new Dictionary<string, object?>(from.Parameters.GetValueOrDefault(id) ?? [], StringComparer.Ordinal);
                foreach (var range in strategy.ParameterRanges ?? [])
                    if (random.NextDouble() < request.Search.MutationRate)
                        values[range.Name] = range.Mutate(random, values.GetValueOrDefault(range.Name));
                parameters[id] = values;
            }
            next.Add(new PortfolioGene { Weights = Normalize(weights, request), Parameters = parameters });
        }
        return next;
    }

    /// <summary>
    /// Draws size random entries with replacement and returns the one with the highest
    /// FitnessScore. Sizes below 1 act as 1, and on a tie the earlier draw is kept. For example,
    /// size 3 draws three indices and keeps the best of them.
    /// </summary>
    private static PortfolioCandidateResult Tournament(List<PortfolioCandidateResult> ranked, int size, Random random)
    {
        var best = ranked[random.Next(ranked.Count)];
        for (var i = 1; i < Math.Max(1, size); i++)
        {
            var other = ranked[random.Next(ranked.Count)];
            if (other.FitnessScore > best.FitnessScore)
                best = other;
        }
        return best;
    }

    /// <summary>Weights scaled to sum to one; with none left active, the first strategy takes all.</summary>
    private static Dictionary<string, double> Normalize(Dictionary<string, double> weights, PortfolioOptimizationRequest request)
    {
        // !(sum > 0) also catches a NaN sum, not only zero. For example, weights 0.2 and 0.6 sum
        // to 0.8 and become 0.25 and 0.75. When every weight is zero, the first strategy gets 1
        // and all others get 0.
        var sum = weights.Values.Sum();
        if (!(sum > 0))
            return request.Strategies.ToDictionary(s => s.StrategyId, s => s == request.Strategies[0] ? 1d : 0d, StringComparer.Ordinal);
        return weights.ToDictionary(w => w.Key, w => w.Value / sum, StringComparer.Ordinal);
    }

    /// <summary>
    /// Scores the population's new genes through the evaluator, at most <paramref name="remaining"/>
    /// of them, in parallel; a gene seen before is answered from the cache.
    /// </summary>
    private static async Task<List<PortfolioCandidateResult>> EvaluateGenerationAsync(
        PortfolioOptimizationRequest request,
        IPortfolioCandidateEvaluator evaluator,
        List<PortfolioGene> population,
        int generation,
        ConcurrentDictionary<string, PortfolioCandidateResult> cache,
        int maxParallelism,
        int remaining,
        CancellationToken cancellationToken)
    {
        // Duplicate genes in the population are scored once. Only the first `remaining` distinct
        // genes are taken, and genes already in the cache count against that budget too.
        var genes = population
            .Select(gene => (Gene: gene, Hash: Hash(gene)))
            .DistinctBy(g => g.Hash)
            .Take(Math.Max(0, remaining))
            .ToList();
        var results = new ConcurrentBag<PortfolioCandidateResult>();
        // Results are collected in a ConcurrentBag, so the returned list has no particular order
        // and callers rank it themselves.
        await Parallel.ForEachAsync(genes, new ParallelOptions { MaxDegreeOfParallelism = maxParallelism, CancellationToken = cancellationToken }, async (item, token) =>
        {
            // DistinctBy already removed duplicates within this batch, so the cache answers genes
            // from earlier generations. A cached result keeps its original Generation number.
            if (cache.TryGetValue(item.Hash, out var cached))
            {
                results.Add(cached);
                return;
            }
            // The candidate id is the first 16 hex characters of the hash. Every evaluation
            // receives the request's RandomSeed, so the seed is the same for every candidate.
            var evaluation = await evaluator.EvaluateAsync(request, new PortfolioEvaluationInput
            {
                CandidateId = item.Hash[..16],
                StrategyWeights = item.Gene.Weights,
                StrategyParameters = item.Gene.Parameters,
                DeterministicSeed = request.RandomSeed
            }, token).ConfigureAwait(false);
            // A feasible result scores the sum of its objectives minus the sum of its penalties;
            // objectives 1.5 and 0.5 with a penalty of 0.4 give 1.6. An infeasible result scores
            // the negated InfeasiblePenalty, whatever its components.
            var fitness = evaluation.Feasible
                ? evaluation.ObjectiveComponents.Values.Sum() - evaluation.PenaltyComponents.Values.Sum()
                : -request.Fitness.InfeasiblePenalty;
            // Null parameter values are left out of StrategyParameters, so a gene rebuilt from
            // this result by ToGene lacks those entries.
            var candidate = new PortfolioCandidateResult
            {
                CandidateId = item.Hash[..16],
                CandidateHash = item.Hash,
                Generation = generation,
                FitnessScore = fitness,
                Feasible = evaluation.Feasible,
                InfeasibleReason = evaluation.InfeasibleReason,
                ObjectiveComponents = evaluation.ObjectiveComponents,
                PenaltyComponents = evaluation.PenaltyComponents,
                StrategyWeights = item.Gene.Weights,
                StrategyParameters = item.Gene.Parameters.ToDictionary(
                    p => p.Key,
                    p => p.Value.Where(v => v.Value is not null).ToDictionary(v => v.Key, v => v.Value!, StringComparer.Ordinal),
                    StringComparer.Ordinal),
                Metrics = evaluation.Metrics,
                ConstraintViolations = evaluation.ConstraintViolations,
                Robustness = evaluation.Robustness,
                PortfolioEquity = evaluation.PortfolioEquity,
                PortfolioExposure = evaluation.PortfolioExposure,
                PerStrategyMetrics = evaluation.PerStrategyMetrics
            };
            // Stored in the shared cache so later generations reuse this score instead of calling
            // the evaluator again.
            cache[item.Hash] = candidate;
            results.Add(candidate);
        }).ConfigureAwait(false);
        return results.ToList();
    }

    /// <summary>SHA-256 of the gene's weights and parameters in ordinal key order, as lowercase hex.</summary>
    private static string Hash(PortfolioGene gene)
    {
        var builder = new StringBuilder();
        // Keys are sorted ordinally, so two genes with equal content hash the same whatever their
        // dictionary order. The "R" format keeps round-trip precision, so weights that differ only
        // in the last bit give different hashes.
        foreach (var (id, weight) in gene.Weights.OrderBy(w => w.Key, StringComparer.Ordinal))
        {
            builder.Append(id).Append('=').Append(weight.ToString("R", CultureInfo.InvariantCulture)).Append(';');
            foreach (var (name, value) in (gene.Parameters.GetValueOrDefault(id) ?? []).OrderBy(p => p.Key, StringComparer.Ordinal))
                builder.Append(name).Append(':').Append(Convert.ToString(value, CultureInfo.InvariantCulture)).Append(';');
        }
        // The 32-byte digest becomes a 64-character lowercase hex key.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
    }
}
