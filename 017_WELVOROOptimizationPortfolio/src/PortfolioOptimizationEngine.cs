/*
 * Runs a genetic search for portfolio candidates. Each candidate gene records, for every strategy,
 * whether it is active, a raw weight and sampled parameter values. RunAsync builds a random first
 * population and evaluates it through the supplied evaluator, with the number of concurrent calls
 * capped. Each generation then breeds offspring from elites, tournament winners, crossover and
 * mutation, evaluates them, and picks the next population from parents and offspring together. A
 * single concurrent dictionary holds every evaluation for the whole run: it removes repeat work,
 * its count is the evaluation budget, and the final leaderboard ranks all of it. One Random
 * instance is used for every draw, so a nonzero seed fixes the sequence of draws.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace WELVORO.Optimization.Portfolio;

public sealed partial class PortfolioOptimizationEngine
{
    private readonly ILogger<PortfolioOptimizationEngine>? _logger;

    public PortfolioOptimizationEngine(ILogger<PortfolioOptimizationEngine>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Validates the request and works out capped sizes without evaluating anything. Example:
    /// population 50 and 40 generations give 2000 raw candidates. A MaxEvaluations of 500 cuts that
    /// to 500. With 3 strategies that is 1500 strategy evaluations. With parallelism 8 the duration
    /// is 500 / 8 = 62 seconds, using integer division.
    /// </summary>
    public PortfolioOptimizationEstimate Estimate(PortfolioOptimizationRequest request)
    {
        ValidateRequest(request);

        // The cast to long comes before the multiplication, so a large population times
        // generations cannot overflow int before it is clamped to int.MaxValue.
        var rawCandidates =
            (long)request.Search.PopulationSize *
            request.Search.MaxGenerations;

        var boundedCandidates = (int)Math.Min(
            request.Search.MaxEvaluations,
            Math.Min(int.MaxValue, rawCandidates));

        var rawStrategyEvaluations =
            (long)boundedCandidates *
            request.Strategies.Count;

        var boundedStrategyEvaluations =
            (int)Math.Min(int.MaxValue, rawStrategyEvaluations);

        // The duration counts one second per candidate, split across the workers. The inner
        // Math.Max stops a division by zero, and the outer one sets a floor of one second.
        return new PortfolioOptimizationEstimate
        {
            EstimatedCandidates = boundedCandidates,
            EstimatedStrategyEvaluations = boundedStrategyEvaluations,
            MaxDegreeOfParallelism = ResolveParallelism(
                request.Search.MaxDegreeOfParallelism),
            EstimatedDuration = TimeSpan.FromSeconds(
                Math.Max(1, boundedCandidates / Math.Max(
                    1,
                    ResolveParallelism(
                        request.Search.MaxDegreeOfParallelism))))
        };
    }

    /// <summary>
    /// Estimate runs first and validates the request, so an invalid request throws before any
    /// evaluator call. Cancellation is checked between generations, where it ends the loop and sets
    /// Cancelled. If the token is cancelled while candidates wait on the gate,
    /// SemaphoreSlim.WaitAsync throws OperationCanceledException, and that exception comes out of
    /// this method instead of a result.
    /// </summary>
    public async Task<PortfolioOptimizationResult> RunAsync(
        string jobId,
        PortfolioOptimizationRequest request,
        IPortfolioCandidateEvaluator evaluator,
        Action<PortfolioOptimizationProgress>? onProgress = null,
        Action<PortfolioCandidateResult>? onCandidateComplete = null,
        DateTime? startedAtUtc = null,
        CancellationToken cancellationToken = default)
    {
        var estimate = Estimate(request);

        var parallelism = ResolveParallelism(
            request.Search.MaxDegreeOfParallelism);

        // Ordinal keys come from CreateCacheKey. Entries persist across generations, so a gene
        // that appears again reuses its stored result, and Count is the number of distinct
        // evaluations used against MaxEvaluations.
        var evaluations =
            new System.Collections.Concurrent.ConcurrentDictionary<
                string,
                PortfolioCandidateResult>(StringComparer.Ordinal);

        // A seed of zero uses the shared, nondeterministic generator. Any other seed creates a
        // private generator, and the same draws repeat for the same seed.
        var random = request.Search.Seed == 0
            ? Random.Shared
            : new Random(request.Search.Seed);

        var generation = 0;

        var currentCandidates = InitializeCandidates(
            request,
            request.Search.PopulationSize,
            random);

        // The initial population is evaluated as generation 0.
        var currentResults = await EvaluateBatchAsync(
            request,
            evaluator,
            currentCandidates,
            generation,
            evaluations,
            request.Search.MaxEvaluations,
            parallelism,
            cancellationToken).ConfigureAwait(false);

        // Max needs at least one result. If the first batch yields none, for example because the
        // evaluator returned null for every candidate, this call throws InvalidOperationException.
        onProgress?.Invoke(PortfolioOptimizationProgress.Create(
            jobId,
            (int?)(cancellationToken.CanBeCanceled
                ? cancellationToken.GetHashCode()
                : 0),
            "running",
            0,
            request.Search.MaxEvaluations,
            generation,
            request.Search.MaxGenerations,
            evaluations.Count,
            currentResults.Max(result => result.FitnessScore),
            currentResults
                .Select(StripDetailedSeries)
                .OrderByDescending(result => result.FitnessScore)
                .ThenBy(result => result.Hash, StringComparer.Ordinal)
                .FirstOrDefault(),
            startedAtUtc,
            null,
            estimate.EstimatedStrategyEvaluations));

        // All three limits are checked only at the top of each generation. A batch that has
        // already started runs to completion.
        while (
            generation < request.Search.MaxGenerations &&
            evaluations.Count < request.Search.MaxEvaluations &&
            !cancellationToken.IsCancellationRequested)
        {
            generation++;

            var offspringCandidates = CreateOffspringCandidates(
                request,
                currentResults,
                request.Search.PopulationSize,
                request.Search.EliteCount,
                random);

            // When no offspring are produced, the search stops early and the results so far are
            // ranked.
            if (offspringCandidates.Count == 0)
                break;

            var offspringResults = await EvaluateBatchAsync(
                request,
                evaluator,
                offspringCandidates,
                generation,
                evaluations,
                request.Search.MaxEvaluations,
                parallelism,
                cancellationToken).ConfigureAwait(false);

            // Survivors are chosen from the combined pool of the old population and the new
            // offspring. A strong parent can therefore outlive its generation.
            currentResults = SelectNextPopulation(
                request,
                currentResults.Concat(offspringResults).ToList(),
                request.Search.PopulationSize,
                request.Search.EliteCount,
                random);

            onProgress?.Invoke(PortfolioOptimizationProgress.Create(
                jobId,
                (int?)(cancellationToken.CanBeCanceled
                    ? cancellationToken.GetHashCode()
                    : 0),
                "running",
                currentResults.Count,
                offspringResults.Count,
                generation,
                request.Search.MaxGenerations,
                evaluations.Count,
                currentResults.Max(result => result.FitnessScore),
                currentResults
                    .Select(StripDetailedSeries)
                    .OrderByDescending(result => result.FitnessScore)
                    .ThenBy(result => result.Hash, StringComparer.Ordinal)
                    .FirstOrDefault(),
                startedAtUtc,
                null,
                estimate.EstimatedStrategyEvaluations));
        }

        // Ranking covers every cached evaluation, not just the final population. Ties go to the
        // lower ObjectiveScore, then the higher CalmarRatio, then the smaller total weight, and
        // finally an ordinal hash comparison. The order is therefore fully deterministic. Detailed
        // series are stripped from each entry.
        var rankedResults = evaluations.Values
            .Select(StripDetailedSeries)
            .OrderByDescending(result => result.FitnessScore)
            .ThenBy(result => result.ObjectiveScore)
            .ThenByDescending(result => result.CalmarRatio)
            .ThenBy(result => System.Linq.Enumerable.Sum(result.Weights.Values))
            .ThenBy(result => result.Hash, StringComparer.Ordinal)
            .ToList();

        // CompletedGenerations counts the breeding rounds that started; it is 0 if the loop never
        // ran. The timestamp uses startedAtUtc when one is given.
        return new PortfolioOptimizationResult
        {
            JobId = jobId,
            RequestFingerprint = WorkspacePortfolioOptimizationContract.BuildFingerprint(request),
            GeneratedAtUtc = startedAtUtc ?? DateTime.UtcNow,
            Request = request,
            Best = rankedResults.FirstOrDefault(),
            Leaderboard = rankedResults,
            Cancelled = cancellationToken.IsCancellationRequested,
            CompletedGenerations = generation
        };
    }

    /// <summary>
    /// Creates one task per candidate up front; the semaphore lets at most parallelism of them hold
    /// the gate at once. Task.WhenAll keeps candidate order, so results line up with the input,
    /// with null outcomes removed. A result taken from the cache is returned without a new
    /// evaluator call and does not add to the count.
    /// </summary>
    private async Task<List<PortfolioCandidateResult>> EvaluateBatchAsync(
        PortfolioOptimizationRequest request,
        IPortfolioCandidateEvaluator evaluator,
        IReadOnlyList<CandidateGene> candidates,
        int generation,
        System.Collections.Concurrent.ConcurrentDictionary<string, PortfolioCandidateResult> evaluations,
        int maxEvaluations,
        int parallelism,
        CancellationToken cancellationToken)
    {
        var results = new List<PortfolioCandidateResult>(candidates.Count);

        // Disposal is safe only because every task has completed at WhenAll before the method
        // returns and the using scope ends.
        using var gate = new SemaphoreSlim(parallelism, parallelism);

        var tasks = candidates
            .Select(async candidate =>
            {
                await gate.WaitAsync(cancellationToken).ConfigureAwait(false);

                try
                {
                    // A cache hit skips the evaluator and the budget check entirely.
                    if (evaluations.TryGetValue(CreateCacheKey(request, candidate), out var existing))
                        return existing;

                    // The budget is read per task inside the gate. Once the dictionary reaches
                    // maxEvaluations, remaining uncached candidates return null and are dropped.
                    if (evaluations.Count >= maxEvaluations)
                        return null;

                    var evaluated = await evaluator.EvaluateAsync(
                        request,
                        candidate.Active,
                        candidate.RawWeights,
                        candidate.Parameters,
                        generation,
                        cancellationToken).ConfigureAwait(false);

                    // When the evaluator returns no result, another task for the same gene may
                    // already have stored one. That stored result is used if present; otherwise
                    // the candidate is dropped.
                    if (evaluated == null)
                    {
                        var cached = evaluations.TryGetValue(
                            CreateCacheKey(request, candidate),
                            out var stored)
                            ? stored
                            : null;

                        return cached;
                    }

                    // Two identical genes in one batch can both miss the cache and both be
                    // evaluated. GetOrAdd keeps whichever result was stored first, and both tasks
                    // return that same instance.
                    var actualEvaluation = evaluations.GetOrAdd(
                        CreateCacheKey(request, candidate),
                        _ => evaluated);

                    // This mutates the shared cached object, so its Generation reflects the batch
                    // that last reached this line for that key.
                    actualEvaluation.Generation = generation;

                    return actualEvaluation;
                }
                finally
                {
                    gate.Release();
                }
            })
            .ToArray();

        var completed = await Task.WhenAll(tasks).ConfigureAwait(false);

        foreach (var item in completed)
            if (item != null)
                results.Add(item);

        return results;
    }

    /// <summary>
    /// Hashes the UTF-8 text "salt:value" with SHA-256 and reads the first four bytes as a
    /// little-endian int, which may be negative. Example: salt 7 and value "abc" hash the text
    /// "7:abc". Invariant culture keeps the salt's text form the same on every machine. The call
    /// throws for a null or whitespace value.
    /// </summary>
    internal static int DeterministicSeed(
        string value,
        int salt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);

        var hash = SHA256.HashData(
            Encoding.UTF8.GetBytes(
                salt.ToString(CultureInfo.InvariantCulture) + ":" + value));

        return BinaryPrimitives.ReadInt32LittleEndian(
            hash);
    }

    /// <summary>
    /// Fitness is the sum of objective components minus the sum of penalties, less
    /// InfeasiblePenalty when the result is infeasible. Example: objectives 1.2 and 0.3, a penalty
    /// of 0.4, and an infeasible result with penalty 10 give 1.5 − 0.4 − 10 = −8.9. Empty
    /// dictionaries sum to zero. Any non-finite component, negative penalty or non-finite total
    /// throws InvalidDataException.
    /// </summary>
    private static double CalculateFitness(
        PortfolioOptimizationRequest request,
        PortfolioEvaluationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        foreach (var (key, value) in result.ObjectiveComponents)
            if (!double.IsFinite(value))
                throw new InvalidDataException(
                    $"Objective component {key} is not finite: {value}.");

        foreach (var (key, value) in result.PenaltyComponents)
            if (!double.IsFinite(value) || value < 0d)
                throw new InvalidDataException(
                    $"Penalty component {key} is not finite or is negative: {value}.");

        var rewardSum =
            result.ObjectiveComponents.Values.Sum();

        var penaltySum =
            result.PenaltyComponents.Values.Sum();

        var fitness = rewardSum - penaltySum;

        if (!result.Feasible)
            fitness -= request.Fitness.InfeasiblePenalty;

        if (!double.IsFinite(fitness))
            throw new InvalidDataException(
                "Candidate fitness is not finite.");

        return fitness;
    }

    /// <summary>
    /// Returns a record copy made with `with` that keeps the equity sampling contract but has empty
    /// points, no exposure and no per-strategy metrics. The cached instance keeps its data, while
    /// progress reports and the leaderboard carry the light copies.
    /// </summary>
    private static PortfolioCandidateResult StripDetailedSeries(
        PortfolioCandidateResult result)
    {
        return result with
        {
            PortfolioEquity = new PortfolioEquitySeries
            {
                SamplingContract = result.PortfolioEquity.SamplingContract,
                Points = new List<PortfolioEquityPoint>()
            },
            PortfolioExposure = null,
            PerStrategyMetrics =
                new Dictionary<string, StrategyMetricsSummary>()
        };
    }

    /// <summary>
    /// Every strategy gets an entry in all three dictionaries, whether it is active or not, so
    /// crossover and hashing always see a complete gene. The weight is drawn uniformly between
    /// MinWeight and the resolved maximum, or set to 0 when the minimum exceeds the maximum.
    /// Example: min 0.1, max 0.4 and a draw of 0.5 give 0.25.
    /// </summary>
    private static List<CandidateGene> InitializeCandidates(
        PortfolioOptimizationRequest request,
        int count,
        Random random)
    {
        var candidates =
            new List<CandidateGene>(count);

        for (var index = 0; index < count; index++)
        {
            var candidate = new CandidateGene
            {
                Active =
                    new Dictionary<string, bool>(StringComparer.Ordinal),
                RawWeights =
                    new Dictionary<string, double>(StringComparer.Ordinal),
                Parameters =
                    new Dictionary<string, Dictionary<string, object?>>(
                        StringComparer.Ordinal)
            };

            // The active set is drawn again for each candidate, so members of the starting
            // population differ in which strategies they enable.
            var enabledInitialStrategies =
                SelectInitialStrategyIds(request, random);

            // The order of draws here sets what a given seed produces. Reordering strategies,
            // ranges or draws changes every later candidate.
            foreach (var strategy in request.Strategies)
            {
                var isActive =
                    enabledInitialStrategies.Contains(
                        strategy.StrategyId);

                candidate.Active[strategy.StrategyId] = isActive;

                var minWeight =
                    (double)strategy.MinWeight;

                var maxWeight =
                    (double)ResolveMaxWeight(request, strategy);

                candidate.RawWeights[strategy.StrategyId] =
                    minWeight > maxWeight
                        ? 0d
                        : minWeight +
                          random.NextDouble() *
                          Math.Max(
                              0d,
                              maxWeight - minWeight);

                var parameterValues =
                    new Dictionary<string, object?>(
                        StringComparer.Ordinal);

                foreach (var range in strategy.ParameterRanges)
                    parameterValues[range.Name] =
                        range.Sample(random);

                candidate.Parameters[strategy.StrategyId] =
                    parameterValues;
            }

            candidates.Add(candidate);
        }

        return candidates;
    }

    /// <summary>
    /// Elites are copied first: the eliteCount parents with the best selection score, then fitness,
    /// then hash. If eliteCount is at least populationSize, only those elites are returned. The
    /// rest are children of two tournament winners, with crossover followed by mutation.
    /// </summary>
    private static List<CandidateGene> CreateOffspringCandidates(
        PortfolioOptimizationRequest request,
        IReadOnlyList<PortfolioCandidateResult> parents,
        int populationSize,
        int eliteCount,
        Random random)
    {
        // This table is built once from the parents and shared by the elite ranking and every
        // tournament in this generation.
        var selectionScores = BuildSelectionScores(request, parents);

        var offspring = parents
            .OrderByDescending(result => SelectionScore(result, selectionScores))
            .ThenByDescending(result => result.FitnessScore)
            .ThenBy(result => result.Hash, StringComparer.Ordinal)
            .Take(eliteCount)
            .Select(result => ToCandidateGene(result))
            .ToList();

        // Elite hashes are added first, so a child identical to an elite counts as a repeat.
        var seenHashes = new HashSet<string>(StringComparer.Ordinal);

        foreach (var candidate in offspring)
        {
            var hash = CreateCandidateHash(request, candidate);
            seenHashes.Add(hash);
        }

        while (offspring.Count < populationSize)
        {
            CandidateGene candidate;

            var attempts = 0;

            while (true)
            {
                var first = SelectTournamentWinner(
                    parents,
                    selectionScores,
                    request.Search.TournamentSize,
                    random);

                var second = SelectTournamentWinner(
                    parents,
                    selectionScores,
                    request.Search.TournamentSize,
                    random);

                candidate = Crossover(
                    first,
                    second,
                    request,
                    random);

                Mutate(candidate, request, random);

                attempts++;

                var hash = CreateCandidateHash(request, candidate);

                // A new hash is accepted at once. After five attempts a repeat is accepted as
                // well, so filling always ends.
                if (seenHashes.Add(hash) || attempts >= 5)
                    break;

                foreach (var strategy in request.Strategies)
                {
                    if (strategy.CanBeDisabled && random.NextDouble() < 0.3)
                        candidate.Active[strategy.StrategyId] =
                            !candidate.Active[strategy.StrategyId];

                    if (random.NextDouble() < 0.5)
                    {
                        var minWeight =
                            (double)strategy.MinWeight;

                        var maxWeight =
                            (double)ResolveMaxWeight(request, strategy);

                        candidate.RawWeights[strategy.StrategyId] =
                            minWeight > maxWeight
                                ? 0d
                                : minWeight +
                                  random.NextDouble() *
                                  Math.Max(
                                      0d,
                                      maxWeight - minWeight);
                    }
                }
            }

            offspring.Add(candidate);
        }

        return offspring;
    }

    private static string CreateCandidateHash(
        PortfolioOptimizationRequest request,
        CandidateGene candidate)
    {
        // The two trailing arguments are fixed at zero, so the hash depends only on the request
        // and the gene.
        return DescribeCandidate(request, candidate, 0, 0).Hash;
    }

    /// <summary>
    /// Draws contenders with replacement, and the size is clamped to between one and the population
    /// count. A higher selection score wins, and scores within 1e-12 count as a tie, which goes to
    /// strictly higher fitness. On a full tie the earlier contender stays. Example: with scores
    /// 0.5, 0.5 + 1e-13 and 0.7, the second replaces the first only if it has higher fitness, and
    /// the third wins.
    /// </summary>
    private static PortfolioCandidateResult SelectTournamentWinner(
        IReadOnlyList<PortfolioCandidateResult> population,
        IReadOnlyDictionary<string, double> selectionScores,
        int tournamentSize,
        Random random)
    {
        var size = Math.Clamp(tournamentSize, 1, population.Count);

        PortfolioCandidateResult? best = null;
        var bestScore = double.NegativeInfinity;

        for (var round = 0; round < size; round++)
        {
            var contender = population[random.Next(population.Count)];
            var score = SelectionScore(contender, selectionScores);

            if (best != null)
            {
                if (Math.Abs(score - bestScore) > 1e-12)
                {
                    // Scores differ by more than 1e-12 here, so this condition is true only when
                    // the contender's score is lower.
                    if (score <= bestScore + 1e-12)
                        continue;
                }
                else if (contender.FitnessScore <= best.FitnessScore)
                {
                    continue;
                }
            }

            best = contender;
            bestScore = score;
        }

        return best ?? population[0];
    }
}
