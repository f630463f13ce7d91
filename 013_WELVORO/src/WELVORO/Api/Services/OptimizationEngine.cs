/*
 * Runs parameter optimization by backtesting many parameter combinations and keeping the best
 * results. Ranges and fixed parameters are checked before use, and the number of combinations is
 * estimated per strategy. For brute-force and grid evaluation, every combination goes through one
 * shared OptimizationRunContext, which holds the request, data loader, best score and a
 * ResultBuffer; parallel workers report into that context. The data loader is either supplied
 * preloaded, built per venue by CreatePreloadedLoaderAsync, or prepared by the execution plan.
 * Genetic runs go to a separate GeneticOptimizationEngine built from the same dependencies, and
 * its events are forwarded to this engine's handlers.
 */
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Core;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data.Loading;
using WELVORO.Massive;
using Analytics.Series;
using Backtesting;
using Microsoft.Extensions.Logging;
using WalkForwardAudit;
using Symbol = WELVORO.Core.Models.Symbol;
namespace WELVORO.Api.Services;

public sealed partial class OptimizationEngine
{
    private readonly string dataRoot;
    private readonly ILoggerFactory loggerFactory;
    private readonly ILogger<OptimizationEngine> logger;
    private readonly Func<string, Dictionary<string, object>, AlgorithmBase> algorithmFactory;
    private readonly OptimizationResultSerializer resultSerializer;
    private readonly TimeSpan runTimeout;
    private readonly WelvoroConfiguration configuration;
    private readonly NativeWorkloadProtectionService workloadProtection;
    private readonly SymbolPropertiesDatabase symbolProperties;
    private readonly TradingHoursDefinitionStore tradingHours;
    /// <summary>
    /// Passed both to each ResultBuffer and to the genetic engine; null leaves the buffer
    /// unbounded, because RecordResult trims only when a value is present.
    /// </summary>
    private readonly int? resultCapacity;
    /// <summary>
    /// Unlike the readonly dependencies, these three callback fields can be reassigned after
    /// construction.
    /// </summary>
    private Action<OptimizationBacktestResult>? backtestCompleted;
    private Action<int, int, Dictionary<string, object>?, double?>? progressUpdated;
    private Action<GeneticGenerationDiagnostics>? generationDiagnosticsUpdated;
    private readonly InstrumentClientFactory instrumentClientFactory;
    private readonly bool performFullComparison;
    private readonly Action<string>? statusReporter;
    private readonly IRunDataPreparation runDataPreparation;
    private readonly Func<RunDataPreparationStatusDto, Task>? dataPreparationStatusChanged;

    /// <summary>
    /// Checks run in a fixed order and the first failure throws. A null or whitespace name is
    /// caught before grouping, so Trim never runs on a null name. Names such as "Fast" and " fast "
    /// count as duplicates because grouping trims them and ignores case. Only after that does each
    /// range's own Validate message get thrown.
    /// </summary>
    internal static void ValidateRanges(IReadOnlyList<ParameterRange> ranges)
    {
        ParameterRange? emptyRange = ranges.FirstOrDefault((ParameterRange r) => string.IsNullOrWhiteSpace(r.Name));
        if (emptyRange != null)
        {
            throw new ArgumentException("Parameter range name cannot be empty.", nameof(ranges));
        }

        IGrouping<string, ParameterRange>? duplicate = ranges.GroupBy((ParameterRange r) => r.Name.Trim(), StringComparer.OrdinalIgnoreCase).FirstOrDefault((IGrouping<string, ParameterRange> g) => g.Count() > 1);
        if (duplicate != null)
        {
            throw new ArgumentException("Duplicate parameter range configured: " + duplicate.Key + ".", nameof(ranges));
        }

        foreach (ParameterRange current in ranges)
        {
            string? text = current.Validate();
            if (text != null)
            {
                throw new ArgumentException(text, nameof(ranges));
            }
        }
    }

    /// <summary>
    /// The fixed-parameter keys get the same empty and duplicate checks as range names, then must
    /// not match any ranged name, compared case-insensitively. With a range "Period" and a fixed
    /// key "period", this throws.
    /// </summary>
    internal static void ValidateRangeKeys(IReadOnlyList<ParameterRange> ranges, IReadOnlyDictionary<string, object> fixedParameters)
    {
        string? emptyKey = fixedParameters.Keys.FirstOrDefault((string k) => string.IsNullOrWhiteSpace(k));
        if (emptyKey != null)
        {
            throw new ArgumentException(Resources.ProviderCatalog.FixedParameterNameEmpty(), "fixedParameters");
        }

        IGrouping<string, string>? duplicate = fixedParameters.Keys.GroupBy((string k) => k.Trim(), StringComparer.OrdinalIgnoreCase).FirstOrDefault((IGrouping<string, string> g) => g.Count() > 1);
        if (duplicate != null)
        {
            throw new ArgumentException("Duplicate fixed parameter configured: " + duplicate.Key + ".", "fixedParameters");
        }

        HashSet<string> rangedNames = ranges.Select((ParameterRange rng) => rng.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string? overlapping = fixedParameters.Keys.FirstOrDefault((string key) => rangedNames.Contains(key));
        if (overlapping != null)
        {
            throw new ArgumentException("Parameter '" + overlapping + "' cannot be both ranged and fixed.", "fixedParameters");
        }
    }

    /// <summary>
    /// Input is lowercased and matched against either the short code or the full name for second,
    /// minute and hour. Any other string, including an unknown one, falls through to Daily rather
    /// than failing.
    /// </summary>
    private static Timeframe ParseTimeframe(string value)
    {
        string normalized = value.ToLowerInvariant();
        if (normalized == Resources.ProviderCatalog.SecondTimeframeCode() || normalized == Resources.ProviderCatalog.SecondTimeframeName())
        {
            return Timeframe.Second;
        }

        if (normalized == Resources.ProviderCatalog.MinuteTimeframeCode() || normalized == Resources.ProviderCatalog.MinuteTimeframeName())
        {
            return Timeframe.Minute;
        }

        if (normalized == Resources.ProviderCatalog.HourTimeframeCode() || normalized == Resources.ProviderCatalog.HourTimeframeName())
        {
            return Timeframe.Hour;
        }

        return Timeframe.Daily;
    }

    /// <summary>
    /// Each call builds a fresh run context, so nothing is shared between calls except the engine's
    /// own fields.
    /// </summary>
    private async Task<(List<OptimizationBacktestResult> Results, int Evaluations, IReadOnlySet<string> SeenCombinations)> EvaluateCombinationsAsync(OptimizationRequest request, string venueId, IEnumerable<Dictionary<string, object>> combinations, int maxResults, int workerCount, int candidateCount, int batchSize, CancellationToken cancellationToken, IDataLoader? preloadedLoader = null, BacktestSession? executionPlan = null, string? sharedMarketBarsHash = null, Dictionary<string, object>? initialBestParameters = null, double? initialBestScore = null)
    {
        OptimizationRunContext context = new OptimizationRunContext();
        context.WorkerCount = workerCount;
        context.Owner = this;
        context.Request = request;
        context.SharedMarketBarsHash = sharedMarketBarsHash;
        context.VenueId = venueId;
        context.CandidateCount = candidateCount;
        context.MaxResults = maxResults;
        context.BatchSize = batchSize;
        context.Results = new ResultBuffer(this.resultCapacity);
        // With no seeded score, double.MinValue lets the first finite score from any candidate
        // become the best.
        context.BestScore = initialBestScore.GetValueOrDefault(double.MinValue);
        // The seeded best parameters are copied with an ordinal comparer, so updates during the
        // run leave the caller's dictionary unchanged.
        context.BestParameters = initialBestParameters == null ? null : new Dictionary<string, object>(initialBestParameters, StringComparer.Ordinal);
        context.SyncRoot = new object();
        context.EvaluatedCount = 0;
        // A caller-supplied execution plan is reused as given; otherwise one is created from the
        // request and the data root.
        context.ExecutionPlan = executionPlan ?? BacktestSession.Create(context.Request, this.dataRoot, null, null, null);

        IDataLoader? loader = preloadedLoader;
        // Data is prepared here only when the caller did not pass a preloaded loader. This lets
        // callers that evaluate several batches load market data once.
        if (loader is null)
        {
            loader = await context.ExecutionPlan.PrepareDataLoaderAsync(
                context.Request,
                this.dataRoot,
                this.configuration,
                this.loggerFactory,
                this.logger,
                cancellationToken,
                true,
                BacktestSession.ResolveDataRequirements(context.Request, this.algorithmFactory, this.logger));
        }

        context.DataLoader = loader;

        // Each combination is paired with an index by the context before it reaches a worker. This
        // is lazy, so the combinations are enumerated only while the parallel loop pulls them.
        IEnumerable<(Dictionary<string, object>, int)> indexedCombinations = combinations.Select<Dictionary<string, object>, (Dictionary<string, object>, int)>(context.IndexCandidate);
        // The requested parallelism is first resolved against the current host, and that same
        // value both goes to ApplyDegreeOfParallelism and caps the loop below.
        int degreeOfParallelism = OptimizationParallelismPolicy.ResolveEffectiveForCurrentHost(context.Request.MaxDegreeOfParallelism);
        OptimizationEngine.ApplyDegreeOfParallelism(degreeOfParallelism);
        ParallelOptions parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = degreeOfParallelism,
            CancellationToken = cancellationToken
        };
        // Cancelling the token stops the loop with an OperationCanceledException instead of
        // returning partial results.
        await Parallel.ForEachAsync(indexedCombinations, parallelOptions, context.EvaluateCandidateAsync);
        // The buffer is read only after every worker has finished, so the results, count and seen
        // keys reflect the whole batch.
        return (context.Results.GetResults(), context.EvaluatedCount, context.Results.GetSeenCombinations());
    }

    /// <summary>
    /// The shrink factor must lie strictly between 0 and 1; NaN and infinities are rejected as
    /// well. With no top performers, the original list instance itself comes back. Otherwise each
    /// range is rebuilt in the same order. A range is kept unchanged when no performer carries its
    /// parameter, when it is String or Bool, or when RangeValues.SampleValues returns null.
    /// </summary>
    public static List<ParameterRange> RefineAroundBestValues(List<ParameterRange> originalRanges, List<Dictionary<string, object>> topPerformers, double shrinkFactor, int pointsPerParameter)
    {
        if (!double.IsFinite(shrinkFactor) || shrinkFactor <= 0.0 || shrinkFactor >= 1.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(shrinkFactor),
                "Refinement shrink factor must be a finite value greater than zero and less than one.");
        }

        if (topPerformers.Count == 0)
        {
            return originalRanges;
        }

        return originalRanges.Select((Func<ParameterRange, ParameterRange>)(r =>
        {
            string name = r.Name;
            string parameterType = r.ParameterType;
            List<object> observedValues = topPerformers.Where((Dictionary<string, object> performer) => performer.ContainsKey(name)).Select((Dictionary<string, object> performer) => performer[name]).ToList();
            if (observedValues.Count == 0)
            {
                return r;
            }

            if (parameterType == "String" || parameterType == "Bool")
            {
                return r;
            }

            List<object>? sampledValues = RangeValues.SampleValues(r, observedValues, (decimal)shrinkFactor, pointsPerParameter);
            return sampledValues == null ? r : OptimizationEngine.CreateRefinedRange(r, sampledValues);
        })).ToList();
    }

    /// <summary>
    /// A given maxCombinations must be positive for every strategy, and the genetic strategy
    /// rejects it outright. For each strategy, an empty range list yields 1, but the genetic and
    /// grid configs are still required first.
    /// </summary>
    public static int EstimateCombinations(List<ParameterRange> ranges, OptimizationStrategy strategy = OptimizationStrategy.BruteForce, GridSearchConfig? gridConfig = null, GeneticAlgorithmConfig? geneticConfig = null, int symbolCount = 1, int? maxCombinations = null)
    {
        if (maxCombinations.HasValue)
        {
            if (maxCombinations.GetValueOrDefault() <= 0)
            {
                throw new ArgumentOutOfRangeException(Resources.ProviderCatalog.MaxCombinationsParameterName(), Resources.ProviderCatalog.MaxCombinationsMustBePositive());
            }
        }

        if (strategy == OptimizationStrategy.GeneticAlgorithm)
        {
            if (maxCombinations.HasValue)
            {
                throw new ArgumentException(Resources.ProviderCatalog.MaxCombinationsUnsupportedForGenetic());
            }

            GeneticAlgorithmConfig requiredGeneticConfig = geneticConfig ?? throw new ArgumentException("GeneticAlgorithmConfig is required when strategy is GeneticAlgorithm.", nameof(geneticConfig));
            if (ranges.Count == 0)
            {
                return 1;
            }

            return GeneticOptimizationEngine.EstimateCombinations(requiredGeneticConfig, symbolCount);
        }

        if (strategy == OptimizationStrategy.GridSearch)
        {
            GridSearchConfig requiredGridConfig = gridConfig ?? throw new ArgumentException("GridSearchConfig is required when strategy is GridSearch.", nameof(gridConfig));
            if (ranges.Count == 0)
            {
                return 1;
            }

            OptimizationEngine.ValidateGridConfig(requiredGridConfig);

            // The base grid is InitialGridPoints raised to the number of ranges and capped at
            // int.MaxValue. The capped value times an int still fits in a long.
            long currentGridCount = 1L;
            for (int index = 0; index < ranges.Count; index++)
            {
                currentGridCount = Math.Min(int.MaxValue, currentGridCount * requiredGridConfig.InitialGridPoints);
            }

            long totalGridCount = currentGridCount;
            // Each refinement pass adds a fraction of the base grid, not of the running total. The
            // weight starts at 0.9 and drops by 0.1 per pass down to 0.5. With 2 ranges of 5
            // points and 3 passes, the total is 25 + 22 + 20 + 17 = 84, since the fractional parts
            // are truncated.
            for (int iteration = 0; iteration < requiredGridConfig.MaxRefinementIterations; iteration++)
            {
                double refinementWeight = Math.Max(0.5, 0.9 - iteration * 0.1);
                totalGridCount = Math.Min(int.MaxValue, totalGridCount + (long)(currentGridCount * refinementWeight));
            }

            if (maxCombinations.HasValue)
            {
                totalGridCount = Math.Min(totalGridCount, maxCombinations.Value);
            }

            return (int)totalGridCount;
        }

        if (ranges.Count == 0)
        {
            return 1;
        }

        // Brute force multiplies the value counts of all ranges; a count of zero or less is
        // treated as 1, so it cannot zero the product. Counts of 10 and 20 with a maximum of 150
        // return 150 as soon as the running product reaches 200.
        long total = 1L;
        foreach (ParameterRange range in ranges)
        {
            int valueCount = range.GetValueCount();
            total = Math.Min(int.MaxValue, total * Math.Max(1, valueCount));
            if (maxCombinations.HasValue && total >= maxCombinations.Value)
            {
                return maxCombinations.Value;
            }
        }

        return (int)total;
    }

    internal sealed partial class ResultBuffer
    {
        private readonly int? capacity;

        /// <summary>
        /// Everything runs under the buffer's lock, so parallel workers can call this concurrently.
        /// The combination key is added before any trimming, so the seen set still holds
        /// combinations whose results were dropped. When the list grows past the capacity, it is
        /// sorted and cut back to the first capacity entries in SortResults order.
        /// </summary>
        public void RecordResult(OptimizationBacktestResult result)
        {
            lock (this.syncRoot)
            {
                this.seenCombinations.Add(OptimizationEngine.BuildCombinationKey(result.Parameters));
                this.results.Add(result);
                if (this.capacity.HasValue && this.results.Count > this.capacity.Value)
                {
                    this.SortResults(this.results);
                    this.results.RemoveRange(this.capacity.Value, this.results.Count - this.capacity.Value);
                }
            }
        }
    }

    /// <summary>
    /// A FileDataLoader is the default. The normalized venue id picks a specialised loader:
    /// adjusted equity is matched case-insensitively, while the crypto venues are matched exactly.
    /// The equity loader is used only when at least one symbol exists and the first symbol
    /// qualifies.
    /// </summary>
    private async Task<CachedDataLoader> CreatePreloadedLoaderAsync(string venueId, string symbol, Timeframe timeframe, IReadOnlyList<Symbol> symbols, DateTime startDate, DateTime endDate, CancellationToken cancellationToken)
    {
        SyntheticBidAskOptions syntheticBidAskOptions = SyntheticBidAskOptions.FromEnvironment(this.dataRoot, null, null);
        TickAggregationOptions tickAggregationOptions = TickAggregationOptions.FromEnvironment(null);
        IDataLoader loader = new FileDataLoader(this.dataRoot, this.loggerFactory.CreateLogger<FileDataLoader>(), null, syntheticBidAskOptions, tickAggregationOptions, null);

        if (string.Equals(TradingVenueIds.Normalize(venueId), Resources.ProviderCatalog.AdjustedEquityVenueId(), StringComparison.OrdinalIgnoreCase))
        {
            loader = new MassiveAdjustedDataLoader(
                this.dataRoot,
                this.configuration,
                symbol,
                this.loggerFactory.CreateLogger<MassiveAdjustedDataLoader>(),
                syntheticBidAskOptions,
                tickAggregationOptions,
                ApiKeyResolver.Resolve(this.dataRoot, Resources.ProviderCatalog.AdjustedEquityVenueId()),
                null,
                null,
                null,
                null);
        }
        else if (TradingVenueIds.Normalize(venueId) == Resources.ProviderCatalog.CryptoVenueId())
        {
            loader = new CryptoDataLoader(this.dataRoot, this.loggerFactory.CreateLogger<CryptoDataLoader>(), Resources.ProviderCatalog.CryptoVenueId(), Resources.ProviderCatalog.CryptoSourceName());
        }
        else if (TradingVenueIds.Normalize(venueId) == Resources.ProviderCatalog.SpotCryptoVenueId())
        {
            // Tick timeframes are rejected for spot crypto before any loader is built.
            if (timeframe.IsTick)
            {
                throw new InvalidOperationException(Resources.ProviderCatalog.TickReplayUnsupportedForSpotCrypto());
            }

            loader = new CryptoDataLoader(this.dataRoot, this.loggerFactory.CreateLogger<CryptoDataLoader>(), Resources.ProviderCatalog.SpotCryptoProvider(), Resources.ProviderCatalog.CryptoSourceName());
        }
        else if (TradingVenueIds.Normalize(venueId) == Resources.ProviderCatalog.BinanceVenueId())
        {
            // Binance rejects tick timeframes in the same way as spot crypto.
            if (timeframe.IsTick)
            {
                throw new InvalidOperationException(Resources.ProviderCatalog.TickReplayUnsupportedForBinance());
            }

            // A missing configuration or Binance section counts as not demo. In that case the
            // configured profile, which may be null, selects the provider.
            bool binanceDemo = this.configuration?.Binance?.IsDemo ?? false;
            loader = new CryptoDataLoader(
                this.dataRoot,
                this.loggerFactory.CreateLogger<CryptoDataLoader>(),
                CryptoDataPaths.GetBinanceProvider(binanceDemo ? "demo" : this.configuration?.Binance?.Profile),
                Resources.ProviderCatalog.CryptoSourceName());
        }
        else if (symbols.Count > 0 && TradingVenueDataPaths.ShouldUseEquityDataLoader(venueId, symbols[0]))
        {
            loader = new EquityDataLoader(
                this.dataRoot,
                this.loggerFactory.CreateLogger<EquityDataLoader>(),
                TradingVenueDataPaths.ResolveEquityMarketFolders(venueId, this.dataRoot, null));
        }

        // The chosen loader is wrapped in a cache and preloaded for all symbols over the date
        // range before it is returned. The tick policy check therefore runs against data that is
        // already loaded.
        CachedDataLoader cachedLoader = new CachedDataLoader(loader, this.loggerFactory.CreateLogger<CachedDataLoader>());
        await cachedLoader.PreloadAsync(symbols, startDate, endDate, timeframe, cancellationToken);
        TickSourceOptimizationPolicy.EnsurePreloadedIfTick(timeframe, cachedLoader, this.logger);
        return cachedLoader;
    }

    private async Task<List<OptimizationBacktestResult>> RunGeneticOptimizationAsync(OptimizationRequest request, string marketBarsHash, CancellationToken cancellationToken)
    {
        // A new genetic engine is built for each run and given this engine's dependencies and
        // result capacity.
        GeneticOptimizationEngine geneticOptimizationEngine = new GeneticOptimizationEngine(this.dataRoot, this.loggerFactory, this.algorithmFactory, this.resultSerializer, this.runTimeout, this.configuration, this.workloadProtection, this.symbolProperties, this.tradingHours, this.resultCapacity);
        // The handlers are attached before RunAsync starts, so events raised during the run are
        // forwarded.
        geneticOptimizationEngine.BacktestCompleted += this.OnBacktestCompleted;
        geneticOptimizationEngine.ProgressUpdated += this.OnProgressUpdated;
        geneticOptimizationEngine.GenerationDiagnosticsUpdated += this.OnGenerationDiagnosticsUpdated;
        return await geneticOptimizationEngine.RunAsync(request, marketBarsHash, cancellationToken);
    }
}
