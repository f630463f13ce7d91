/*
 * Runs a genetic search over optimization parameters, with every individual evaluated as a
 * backtest by an inner OptimizationEngine built from the same inputs. In each generation, genes
 * become parameter sets, and only combination keys not seen before go to EvaluateBatchAsync.
 * Results are remembered by key, so repeated individuals cost no backtest. Every individual is
 * then scored, the best result is tracked, diagnostics and progress are raised, and the next
 * population is bred unless this is the last generation. At the end, every distinct result passes
 * through a ResultBuffer bounded by resultCapacity.
 */
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.Services;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// The genetic search's run: each generation's new individuals are evaluated as backtests by an
/// optimization engine over the same inputs, individuals seen before reuse their result, and the
/// generation's diagnostics are reported before the next population is bred.
/// </summary>
public sealed partial class GeneticOptimizationEngine
{
    private readonly OptimizationEngine evaluator;
    private readonly ILogger<GeneticOptimizationEngine> logger;
    private readonly int? resultCapacity;

    public GeneticOptimizationEngine(
        string dataRoot,
        ILoggerFactory loggerFactory,
        Func<string, Dictionary<string, object>, AlgorithmBase> algorithmFactory,
        OptimizationResultSerializer resultSerializer,
        TimeSpan runTimeout,
        WelvoroConfiguration configuration,
        NativeWorkloadProtectionService workloadProtection,
        SymbolPropertiesDatabase symbolProperties,
        TradingHoursDefinitionStore tradingHours,
        int? resultCapacity)
    {
        evaluator = new OptimizationEngine(dataRoot, loggerFactory, algorithmFactory, resultSerializer, runTimeout, configuration, workloadProtection, symbolProperties, tradingHours, resultCapacity);
        // Re-raises each backtest the inner engine completes on this engine's event; the handler
        // reads BacktestCompleted at each call, so subscribers added later still receive them.
        evaluator.BacktestCompleted += result => BacktestCompleted?.Invoke(result);
        logger = loggerFactory.CreateLogger<GeneticOptimizationEngine>();
        this.resultCapacity = resultCapacity;
    }

    public event Action<OptimizationBacktestResult>? BacktestCompleted;

    /// <summary>
    /// Raised once a generation with the completed evaluation count, the budget, and the best
    /// parameters and metric so far.
    /// </summary>
    public event Action<int, int, Dictionary<string, object>?, double?>? ProgressUpdated;

    public event Action<GeneticGenerationDiagnostics>? GenerationDiagnosticsUpdated;

    public async Task<List<OptimizationBacktestResult>> RunAsync(
        OptimizationRequest request,
        string marketBarsHash,
        CancellationToken cancellationToken)
    {
        // Fails fast before any population is built when the request has no genetic configuration.
        var config = request.GeneticConfig ?? throw new ArgumentException("GeneticConfig is required when strategy is GeneticAlgorithm.", nameof(request));
        ValidateConfig(config);
        var ranges = request.Parameters;
        var sizes = GeneSizes(ranges);
        // A seeded request breeds the same generations every time.
        var random = request.SimulationSeed is { } seed ? new Random(seed) : new Random();
        // Used both as the evaluation budget passed to the engine and as the progress total.
        var budget = EstimateCombinations(config, 1);
        // Maps each combination key to its result across all generations; ordinal keys.
        var evaluated = new Dictionary<string, OptimizationBacktestResult>(StringComparer.Ordinal);
        var population = Enumerable.Range(0, config.PopulationSize).Select(_ => RandomGenes(sizes, random)).ToList();
        OptimizationBacktestResult? best = null;

        for (var generation = 1; generation <= config.MaxGenerations; generation++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var individuals = population.Select(genes => (Genes: genes, Parameters: ToParameters(ranges, genes))).ToList();
            // Example: 10 individuals where 2 map to keys already evaluated and 3 of the other 8
            // share one key give 6 fresh parameter sets.
            var fresh = individuals
                .Select(individual => individual.Parameters)
                .Where(parameters => !evaluated.ContainsKey(OptimizationEngine.BuildCombinationKey(parameters)))
                .DistinctBy(OptimizationEngine.BuildCombinationKey)
                .ToList();
            // A generation made only of cache hits makes no engine call.
            var results = fresh.Count == 0
                ? new List<OptimizationBacktestResult>()
                : await evaluator.EvaluateBatchAsync(request, fresh, budget, cancellationToken).ConfigureAwait(false);
            // Results are stored under the key of their own parameters; an individual whose
            // combination got no result later scores double.MinValue.
            foreach (var result in results)
                evaluated[OptimizationEngine.BuildCombinationKey(result.Parameters)] = result;

            var scored = individuals.Select(individual =>
            {
                var result = evaluated.GetValueOrDefault(OptimizationEngine.BuildCombinationKey(individual.Parameters));
                // Failed runs, missing results, and null or non-finite metrics all score
                // double.MinValue, the lowest possible fitness.
                var fitness = result is { Success: true, TargetMetricValue: { } metric } && double.IsFinite(metric) ? metric : double.MinValue;
                return (individual.Genes, Fitness: fitness);
            }).ToList();
            // Only this generation's new successful results can replace the best. The comparison
            // is strict, so on a tie the earlier result stays.
            foreach (var result in results.Where(result => result.Success && result.TargetMetricValue is { } metric && double.IsFinite(metric)))
            {
                if (best is null || result.TargetMetricValue > best.TargetMetricValue)
                    best = result;
            }

            // CacheHitIndividuals counts repeats within the generation as well as earlier hits.
            // BestFitness is double.MinValue when nothing succeeded. AverageFitness leaves out
            // those scores and is 0 when none remain.
            GenerationDiagnosticsUpdated?.Invoke(new GeneticGenerationDiagnostics
            {
                Phase = "Evaluated",
                Generation = generation,
                ConfiguredMaxGenerations = config.MaxGenerations,
                MaxGenerationBudget = config.MaxGenerations,
                PopulationSize = config.PopulationSize,
                EliteCount = config.EliteCount,
                NewUniqueEvaluations = fresh.Count,
                NewBacktests = results.Count,
                CacheHitIndividuals = individuals.Count - fresh.Count,
                CompletedBacktestsTotal = evaluated.Count,
                DistinctEvaluatedParameterSets = evaluated.Count,
                DiversityRatio = DiversityRatio(population),
                BestFitness = scored.Max(individual => individual.Fitness),
                AverageFitness = scored.Where(individual => individual.Fitness > double.MinValue).Select(individual => individual.Fitness).DefaultIfEmpty().Average(),
                EffectiveMutationRate = config.MutationRate,
                EffectiveTournamentSize = TournamentSize,
                TimestampUtc = DateTime.UtcNow,
            });
            ProgressUpdated?.Invoke(evaluated.Count, budget, best?.Parameters, best?.TargetMetricValue);
            logger.LogDebug("Genetic generation {Generation} evaluated {Count} new candidates", generation, fresh.Count);

            // The last generation is scored but never bred.
            if (generation < config.MaxGenerations)
                population = NextGeneration(scored, sizes, config, random);
        }

        // Every distinct evaluated result is recorded; the buffer decides which ones are kept and
        // returned.
        var buffer = new OptimizationEngine.ResultBuffer(resultCapacity);
        foreach (var result in evaluated.Values)
            buffer.RecordResult(result);
        return buffer.GetResults();
    }
}
