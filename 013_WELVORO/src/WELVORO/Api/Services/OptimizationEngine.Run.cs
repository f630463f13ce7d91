/*
 * Turns an optimization request into backtests and returns the kept results, best first. A genetic
 * request is handed to its own search. Other non-grid requests evaluate every enumerated
 * combination in one pass. A grid request evaluates an initial grid, then repeatedly narrows it
 * around the top results and skips keys it has already seen. That loop ends at the iteration cap,
 * when the budget is spent, when a pass adds nothing, or when improvement falls below the
 * threshold. Each finished candidate raises BacktestCompleted and then ProgressUpdated, with the
 * best result read under the run context's lock.
 */
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.Services;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// The engine's run entry: the request's candidates (every combination, a refined grid, or a
/// genetic search) are evaluated as backtests, the best kept, and each completion and the progress
/// reported through the engine's events.
/// </summary>
public sealed partial class OptimizationEngine
{
    /// <summary>
    /// Only stores its dependencies and creates the logger; no work starts until RunAsync is
    /// called.
    /// </summary>
    public OptimizationEngine(
        string dataRoot,
        ILoggerFactory loggerFactory,
        Func<string, Dictionary<string, object>, AlgorithmBase> algorithmFactory,
        OptimizationResultSerializer resultSerializer,
        TimeSpan runTimeout,
        WelvoroConfiguration configuration,
        NativeWorkloadProtectionService workloadProtection,
        SymbolPropertiesDatabase symbolProperties,
        TradingHoursDefinitionStore tradingHours,
        int? resultCapacity = null,
        InstrumentClientFactory? instrumentClientFactory = null,
        bool performFullComparison = false,
        Action<string>? statusReporter = null,
        IRunDataPreparation? runDataPreparation = null,
        Func<RunDataPreparationStatusDto, Task>? dataPreparationStatusChanged = null)
    {
        this.dataRoot = dataRoot;
        this.loggerFactory = loggerFactory;
        logger = loggerFactory.CreateLogger<OptimizationEngine>();
        this.algorithmFactory = algorithmFactory;
        this.resultSerializer = resultSerializer;
        this.runTimeout = runTimeout;
        this.configuration = configuration;
        this.workloadProtection = workloadProtection;
        this.symbolProperties = symbolProperties;
        this.tradingHours = tradingHours;
        this.resultCapacity = resultCapacity;
        this.instrumentClientFactory = instrumentClientFactory!;
        this.performFullComparison = performFullComparison;
        this.statusReporter = statusReporter;
        this.runDataPreparation = runDataPreparation!;
        this.dataPreparationStatusChanged = dataPreparationStatusChanged;
    }

    /// <summary>
    /// These accessors forward to private delegates. Handlers run on whichever thread reports a
    /// candidate, possibly several threads at once.
    /// </summary>
    public event Action<OptimizationBacktestResult>? BacktestCompleted
    {
        add => backtestCompleted += value;
        remove => backtestCompleted -= value;
    }

    /// <summary>Completed candidates, total candidates, best parameters so far and their score.</summary>
    public event Action<int, int, Dictionary<string, object>?, double?>? ProgressUpdated
    {
        add => progressUpdated += value;
        remove => progressUpdated -= value;
    }

    public event Action<GeneticGenerationDiagnostics>? GenerationDiagnosticsUpdated
    {
        add => generationDiagnosticsUpdated += value;
        remove => generationDiagnosticsUpdated -= value;
    }

    /// <summary>
    /// Runs the request's search and returns its results, best first. The candidates of one run
    /// share one data loader and session, so the data is read once.
    /// </summary>
    public async Task<List<OptimizationBacktestResult>> RunAsync(
        OptimizationRequest request,
        string marketBarsHash,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Both the ranges and the range keys are checked against the fixed parameters before any
        // strategy runs, so invalid input fails before data is touched.
        ValidateRanges(request.Parameters);
        ValidateRangeKeys(request.Parameters, request.FixedParameters);
        if (request.Strategy == OptimizationStrategy.GeneticAlgorithm)
            return await RunGeneticOptimizationAsync(request, marketBarsHash, cancellationToken).ConfigureAwait(false);

        // The venue is the DataFeedId of the instrument whose Id matches PrimaryInstrumentId
        // ordinally, or empty when there is no match.
        var venueId = request.Instruments
            .FirstOrDefault(instrument => string.Equals(instrument.Id, request.PrimaryInstrumentId, StringComparison.Ordinal))?
            .DataFeedId ?? string.Empty;
        // This estimate is only the progress total reported to listeners; it does not limit how
        // many candidates run.
        var candidateCount = EstimateCombinations(request.Parameters, request.Strategy, request.GridSearchConfig, request.GeneticConfig, 1, request.MaxBacktests);
        // A ResultLimit of zero or less means every result is kept.
        var maxResults = request.ResultLimit > 0 ? request.ResultLimit : int.MaxValue;
        // At least one worker is used even when the request asks for zero or a negative number.
        var workerCount = Math.Max(1, request.MaxDegreeOfParallelism);
        statusReporter?.Invoke("Evaluating " + candidateCount + " candidates");

        // Any strategy other than grid search enumerates the full combination set, capped by
        // MaxBacktests, in a single pass.
        if (request.Strategy != OptimizationStrategy.GridSearch)
        {
            var evaluated = await EvaluateCombinationsAsync(
                request, venueId, EnumerateCombinations(request.Parameters, request.MaxBacktests),
                maxResults, workerCount, candidateCount, workerCount, cancellationToken,
                sharedMarketBarsHash: marketBarsHash).ConfigureAwait(false);
            return evaluated.Results;
        }

        // The grid strategy expects GridSearchConfig to be present.
        var grid = request.GridSearchConfig!;
        var results = new List<OptimizationBacktestResult>();
        // Combination keys gathered from every pass, so a refined grid never re-evaluates a point
        // that has already run.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var ranges = request.Parameters;
        var budget = request.MaxBacktests ?? int.MaxValue;
        var pass = await EvaluateCombinationsAsync(
            request, venueId, EnumerateInitialGrid(ranges, grid, budget),
            maxResults, workerCount, candidateCount, workerCount, cancellationToken,
            sharedMarketBarsHash: marketBarsHash).ConfigureAwait(false);
        results.AddRange(pass.Results);
        seen.UnionWith(pass.SeenCombinations);
        var evaluatedCount = pass.Evaluations;
        // double.MinValue stands for no finite successful score yet.
        var bestScore = BestScore(results);

        for (var iteration = 0; iteration < grid.MaxRefinementIterations && evaluatedCount < budget; iteration++)
        {
            // The top share of the successful results centres the next, narrower grid.
            var top = results
                .Where(result => result.Success && result.TargetMetricValue is { } metric && double.IsFinite(metric))
                .OrderByDescending(result => result.TargetMetricValue)
                .Take(Math.Max(1, (int)Math.Ceiling(results.Count * grid.TopPercentileForRefinement)))
                .Select(result => result.Parameters)
                .ToList();
            if (top.Count == 0)
                break;
            // The pass is cut to the remaining budget. For example, a budget of 100 with 90
            // already evaluated allows at most 10 new candidates.
            var refined = EnumerateRefinedGrid(ranges, top, grid, seen).Take(budget - evaluatedCount);
            pass = await EvaluateCombinationsAsync(
                request, venueId, refined, maxResults, workerCount, candidateCount, workerCount, cancellationToken,
                sharedMarketBarsHash: marketBarsHash, initialBestParameters: top[0], initialBestScore: bestScore).ConfigureAwait(false);
            // Zero evaluations means the refined grid held only keys already seen, so narrowing
            // further would repeat the same work.
            if (pass.Evaluations == 0)
                break;
            results.AddRange(pass.Results);
            seen.UnionWith(pass.SeenCombinations);
            evaluatedCount += pass.Evaluations;
            var passBest = BestScore(results);
            // A pass that improves the best score by less than the threshold ends the search.
            var improved = passBest - bestScore;
            bestScore = passBest;
            // Written as a negated comparison so that a NaN improvement also stops the search. For
            // example, a best of 1.20 rising to 1.23 against a threshold of 0.05 improves by 0.03
            // and ends the loop.
            if (!(improved >= grid.MinImprovementThreshold))
                break;
        }

        // All passes are merged through one buffer, which sorts them and keeps at most maxResults.
        var buffer = new ResultBuffer(maxResults == int.MaxValue ? null : maxResults);
        foreach (var result in results)
            buffer.RecordResult(result);
        return buffer.GetResults();
    }

    /// <summary>The next grid around the best results, the candidates already evaluated left out.</summary>
    internal static IEnumerable<Dictionary<string, object>> EnumerateRefinedGrid(
        List<ParameterRange> ranges,
        List<Dictionary<string, object>> topPerformers,
        GridSearchConfig gridConfig,
        IReadOnlySet<string> seenCombinations)
    {
        // Ranges are narrowed around the top performers by the shrink factor and re-gridded with
        // InitialGridPoints values.
        var refined = RefineAroundBestValues(ranges, topPerformers, gridConfig.RefinementShrinkFactor, gridConfig.InitialGridPoints);
        // Keys are built the same way the seen set was filled, so only unseen candidates pass the
        // filter.
        return EnumerateCombinations(refined).Where(candidate => !seenCombinations.Contains(BuildCombinationKey(candidate)));
    }

    /// <summary>Evaluates a batch of candidates over the request's whole period (the genetic search's generations).</summary>
    internal async Task<List<OptimizationBacktestResult>> EvaluateBatchAsync(
        OptimizationRequest request,
        IReadOnlyList<Dictionary<string, object>> candidates,
        int candidateCount,
        CancellationToken cancellationToken)
    {
        // Batches run with no venue and no result limit; the genetic search decides itself which
        // results to keep.
        var workerCount = Math.Max(1, request.MaxDegreeOfParallelism);
        var evaluated = await EvaluateCombinationsAsync(
            request, string.Empty, candidates, int.MaxValue, workerCount, candidateCount, workerCount, cancellationToken).ConfigureAwait(false);
        return evaluated.Results;
    }

    internal AlgorithmBase CreateAlgorithm(string algorithmId, Dictionary<string, object> parameters) =>
        algorithmFactory(algorithmId, parameters);

    internal TimeSpan RunTimeout => runTimeout;

    internal ILoggerFactory LoggerFactory => loggerFactory;

    /// <summary>
    /// Only successful results with a finite metric count; with none, the result is
    /// double.MinValue.
    /// </summary>
    private static double BestScore(IEnumerable<OptimizationBacktestResult> results) =>
        results.Where(result => result.Success && result.TargetMetricValue is { } metric && double.IsFinite(metric))
            .Select(result => result.TargetMetricValue!.Value)
            .DefaultIfEmpty(double.MinValue)
            .Max();

    private void OnBacktestCompleted(OptimizationBacktestResult result) => backtestCompleted?.Invoke(result);

    private void OnProgressUpdated(int completed, int total, Dictionary<string, object>? bestParameters, double? bestScore) =>
        progressUpdated?.Invoke(completed, total, bestParameters, bestScore);

    private void OnGenerationDiagnosticsUpdated(GeneticGenerationDiagnostics diagnostics) =>
        generationDiagnosticsUpdated?.Invoke(diagnostics);

    /// <summary>
    /// The completion event fires first. Then the count, best parameters and score are read
    /// together under SyncRoot, so progress never pairs one candidate's parameters with another's
    /// score.
    /// </summary>
    internal void ReportCandidate(OptimizationRunContext context, OptimizationBacktestResult result)
    {
        OnBacktestCompleted(result);
        int evaluated;
        Dictionary<string, object>? best;
        double score;
        lock (context.SyncRoot)
        {
            evaluated = context.EvaluatedCount;
            best = context.BestParameters;
            score = context.BestScore;
        }
        // A null best reports a null score, even though the context still holds a numeric
        // BestScore.
        OnProgressUpdated(evaluated, context.CandidateCount, best, best is null ? null : score);
    }

    /// <summary>Results kept for the caller: the best ones once there are more than the capacity.</summary>
    internal sealed partial class ResultBuffer
    {
        /// <summary>
        /// Every member takes syncRoot, so workers may record results while readers take snapshots.
        /// </summary>
        private readonly object syncRoot = new();
        private readonly List<OptimizationBacktestResult> results = new();
        private readonly HashSet<string> seenCombinations = new(StringComparer.Ordinal);

        public ResultBuffer(int? capacity)
        {
            this.capacity = capacity;
        }

        public List<OptimizationBacktestResult> GetResults()
        {
            lock (syncRoot)
            {
                // Sorting a copy keeps the stored list in insertion order and gives each caller a
                // list it can change freely.
                var copy = results.ToList();
                SortResults(copy);
                return copy;
            }
        }

        public IReadOnlySet<string> GetSeenCombinations()
        {
            lock (syncRoot)
                return seenCombinations.ToHashSet(StringComparer.Ordinal);
        }

        /// <summary>Successful runs first, higher metric first, then the ordinally smaller backtest id.</summary>
        private void SortResults(List<OptimizationBacktestResult> list) =>
            list.Sort((left, right) =>
            {
                // Comparing right against left puts true before false, so successful runs lead.
                var bySuccess = right.Success.CompareTo(left.Success);
                if (bySuccess != 0)
                    return bySuccess;
                // A null or non-finite metric becomes negative infinity, so such runs sort last
                // within their success group and are then ordered by backtest id.
                var leftMetric = left.TargetMetricValue is { } l && double.IsFinite(l) ? l : double.NegativeInfinity;
                var rightMetric = right.TargetMetricValue is { } r && double.IsFinite(r) ? r : double.NegativeInfinity;
                var byMetric = rightMetric.CompareTo(leftMetric);
                return byMetric != 0 ? byMetric : string.CompareOrdinal(left.BacktestId, right.BacktestId);
            });
    }
}
