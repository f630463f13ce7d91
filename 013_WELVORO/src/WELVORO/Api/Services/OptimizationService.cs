/*
 * Prepares and checks optimization and walk-forward requests, picks the bar timeframe a run charts
 * on, consolidates source bars to that timeframe, shuts down running jobs, and folds each finished
 * backtest into its job's bounded, ranked state. Normalization applies fill-style defaults,
 * instrument feed defaults and algorithm instrument declarations before passing the request to the
 * model-level normalizer. Shutdown cancels jobs, waits for jobs still starting, then waits for
 * every job's terminal state, and in all cases releases job resources and leases, gathering
 * failures into one AggregateException. Completion handling changes job state under the job's
 * SyncRoot and broadcasts over the WebSocket handler only after leaving that lock.
 */
using System.Collections.Concurrent;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.Events;
using WELVORO.Algorithms;
using WELVORO.Core.Models;
using WELVORO.Data;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using WELVORO.Core.Services;
using WELVORO.Optimization;
using App.Conversion;
using Backtesting;

namespace WELVORO.Api.Services;

public sealed partial class OptimizationService : IDisposable, IAsyncDisposable
{
    // Summary.Count grows by one per completed combination and every later
    // sort iterates all rows, so cap retention.
    private const int MaxRetainedOptimizationResults = 128;
    private const int MaxSummaryParameterEntries = 128;
    /// <summary>
    /// The completion handler stops adding warnings once a job holds this many, so later warnings
    /// are dropped rather than replacing earlier ones.
    /// </summary>
    private const int MaxOptimizationWarnings = 256;
    private readonly string _dataFolder;
    private readonly ILogger<OptimizationService> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly AlgorithmFactory _algorithmFactory;
    private readonly WebSocketHandler? _webSocketHandler;
    private readonly OptimizationResultSerializer? _resultSerializer;
    private readonly TimeSpan _swapTimeUtc;
    private readonly WelvoroConfiguration? _config;
    private readonly NativeWorkloadProtectionService? _protectionService;
    /// <summary>
    /// Jobs keyed by optimization id; WaitForTerminalStateAsync returns null for ids not present,
    /// and shutdown clears the map after every job has been shut down and released.
    /// </summary>
    private readonly ConcurrentDictionary<string, OptimizationJob> _jobs = new();
    /// <summary>
    /// Leases are disposed one by one and the map is cleared in the shutdown finally block, even
    /// when earlier shutdown steps failed.
    /// </summary>
    private readonly ConcurrentDictionary<string, IDisposable> _leasesByOptimizationId = new();
    private readonly ExecutionGate _executionGate = new();
    private readonly OptimizationCpuCapacityGovernor _cpuCapacityGovernor;
    private readonly SymbolPropertiesDatabase _symbolPropertiesDb;
    private readonly TradingHoursDefinitionStore _tradingHoursDefinitionStore;
    private readonly BacktestFillStyleSettingsStore _fillStyleSettings;
    private readonly InstrumentClientFactory _futures;
    private readonly IRunDataPreparation _dataPreparation;
    /// <summary>
    /// Guards the snapshots of _jobs and access to _startingJobTasks and _shutdownExceptions taken
    /// during shutdown.
    /// </summary>
    private readonly object _lifecycleSync = new();
    /// <summary>
    /// Reference equality makes each task instance count once, whatever equality its type defines.
    /// </summary>
    private readonly HashSet<Task> _startingJobTasks = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Shutdown moves these into its own exception list and clears this one, so they are reported
    /// in the final AggregateException.
    /// </summary>
    private readonly List<Exception> _shutdownExceptions = new();
    private readonly CancellationTokenSource _lifecycleCancellation = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code, such as ShutdownAsync, from running
    /// inline on the thread that signals the drain.
    /// </summary>
    private readonly TaskCompletionSource _startingJobsDrained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task? _shutdownTask;
    private int _startStateMetadataPublished;
    private int _isDisposed;

    public OptimizationService(
        string dataFolder,
        ILogger<OptimizationService> logger,
        ILoggerFactory loggerFactory,
        AlgorithmFactory algorithmFactory,
        WebSocketHandler? webSocketHandler = null,
        OptimizationResultSerializer? resultSerializer = null,
        TimeSpan? swapTimeUtc = null,
        WelvoroConfiguration? config = null,
        NativeWorkloadProtectionService? protectionService = null,
        SymbolPropertiesDatabase? symbolPropertiesDb = null,
        TradingHoursDefinitionStore? tradingHoursDefinitionStore = null,
        OptimizationCpuCapacityGovernor? cpuCapacityGovernor = null,
        FuturesContractClientCache? futuresClients = null,
        BacktestFillStyleSettingsStore? fillStyleSettings = null,
        IRunDataPreparation? dataPreparation = null)
    {
        _dataFolder = dataFolder;
        _logger = logger;
        _loggerFactory = loggerFactory;
        // Only the algorithm factory is required; every other dependency may be null and is either
        // checked before use or replaced by a default.
        _algorithmFactory = algorithmFactory ?? throw new ArgumentNullException(nameof(algorithmFactory));
        _webSocketHandler = webSocketHandler;
        _resultSerializer = resultSerializer;
        // With no swap time given, 22:00 UTC is used.
        _swapTimeUtc = swapTimeUtc ?? TimeSpan.FromHours(22);
        _config = config;
        _protectionService = protectionService;
        _cpuCapacityGovernor = cpuCapacityGovernor ?? OptimizationCpuCapacityGovernor.Shared;
        _symbolPropertiesDb = symbolPropertiesDb;
        _tradingHoursDefinitionStore = tradingHoursDefinitionStore;
        _futures = InstrumentClientFactory.Create(config, futuresClients);
        _fillStyleSettings = fillStyleSettings;
        _dataPreparation = dataPreparation;
    }

    /// <summary>
    /// Each step rebinds the local with a record `with` copy, so the caller's request instance is
    /// not modified; fill-style defaults are replaced only when FillStyleDefaultsCopy.For returns a
    /// non-null value.
    /// </summary>
    public OptimizationRequest NormalizeRequest(OptimizationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var fillStyle = FillStyleDefaultsCopy.For(
            request.FillStyleDefaults,
            request.ExecutionAccounts,
            _fillStyleSettings);
        if (fillStyle is not null)
            request = request with { FillStyleDefaults = fillStyle };

        request = request with
        {
            Instruments = BacktestInstrumentFeeds.ApplyFeedDefaults(
                request.Instruments,
                _dataFolder,
                _config?.Alpaca?.DefaultMarketDataFeed),
        };
        // The lambda reads the captured request variable when PrepareOptimization invokes it, so
        // algorithms are created with the folder of the feed-defaulted request, before this line's
        // result is assigned.
        request = AlgorithmInstrumentDeclarations.PrepareOptimization(
            request,
            (algorithmId, parameters) => _algorithmFactory.Create(
                algorithmId,
                parameters,
                request.Folder),
            _symbolPropertiesDb);
        return WELVORO.Api.Models.OptimizationRequestNormalizer.ValidateAndNormalize(request);
    }

    /// <summary>
    /// Unlike NormalizeRequest, algorithm instrument declarations are merged before feed defaults
    /// are applied, so instruments added by the declarations also receive feed defaults.
    /// </summary>
    public WalkForwardRequest NormalizeWalkForwardRequest(WalkForwardRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var fillStyle = FillStyleDefaultsCopy.For(
            request.FillStyleDefaults,
            request.ExecutionAccounts,
            _fillStyleSettings);
        if (fillStyle is not null)
            request = request with { FillStyleDefaults = fillStyle };

        // The algorithm is built from the fixed parameters only; a null result or an algorithm
        // without declarations leaves the instruments as they are.
        var algorithm = _algorithmFactory.Create(
            request.Algorithm,
            request.FixedParameters,
            request.Folder);
        if (algorithm is not null && AlgorithmInstrumentDeclarations.HasDeclarations(algorithm))
        {
            // A draft backtest request is built only to reuse the backtest-level merge; just its
            // Instruments are copied back onto the walk-forward request.
            var draftBacktest = WalkForwardRequestNormalizer
                .ToBacktestRequest(request);
            var mergedBacktest = AlgorithmInstrumentDeclarations
                .Merge(draftBacktest, algorithm, _symbolPropertiesDb);
            request = request with { Instruments = mergedBacktest.Instruments };
        }

        request = request with
        {
            Instruments = BacktestInstrumentFeeds.ApplyFeedDefaults(
                request.Instruments,
                _dataFolder,
                _config?.Alpaca?.DefaultMarketDataFeed),
        };
        return WELVORO.Api.Models.WalkForwardRequestNormalizer.ValidateAndNormalize(request);
    }

    /// <summary>
    /// Every failure is reported by throwing ArgumentException (or whatever the engine validators
    /// throw); on success an empty list is returned. Checks run in a fixed order: disallowed
    /// controls, per-parameter errors, ranges and keys, backtest cap, target metric, then strategy.
    /// </summary>
    internal static IReadOnlyList<string> ValidateOptimizationParameters(
        OptimizationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var disallowed = StrategyOptimizationParameterFilter
            .FindDisallowedOptimizationParameters(request.Parameters);
        if (disallowed.Count > 0)
        {
            throw new ArgumentException(
                "Strategy parameter optimizer controls are not allowed in "
                + $"configuration optimization: {string.Join(", ", disallowed)}.",
                nameof(request));
        }

        // Only the first non-null per-parameter error is reported, even when several parameters
        // are invalid.
        var validationError = request.Parameters
            .Select(parameter => parameter.Validate())
            .FirstOrDefault(error => error is not null);
        if (validationError is not null)
            throw new ArgumentException(validationError, nameof(request));

        OptimizationEngine.ValidateRanges(request.Parameters);
        OptimizationEngine.ValidateRangeKeys(
            request.Parameters,
            request.FixedParameters);

        var maxBacktests = request.MaxBacktests;
        // A null cap is accepted; only a supplied value of zero or less is rejected.
        if (maxBacktests.HasValue && maxBacktests.Value <= 0)
        {
            throw new ArgumentException(
                "Max backtests must be greater than zero when specified.",
                nameof(request));
        }

        ValidateTargetMetricRequest(request);

        // Strategies other than grid search and genetic pass without any strategy-specific check.
        if (request.Strategy == OptimizationStrategy.GridSearch)
            OptimizationEngine.ValidateGridConfig(request.GridSearchConfig);
        else if (request.Strategy == OptimizationStrategy.GeneticAlgorithm)
        {
            throw new ArgumentException(
                "Genetic optimization is unavailable in the main native optimizer build.",
                nameof(request));
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Enforces that Renko chart types and target-metric values appear together. SingleOrDefault
    /// throws InvalidOperationException when more than one parameter of the same kind is present.
    /// </summary>
    private static void ValidateTargetMetricRequest(OptimizationRequest request)
    {
        var priceChartParameter = request.Parameters
            .SingleOrDefault(parameter => parameter.Kind == OptimizerParameterKind.PriceChartType);
        var targetParameter = request.Parameters
            .SingleOrDefault(parameter => parameter.Kind == OptimizerParameterKind.TargetMetric);
        var priceChartFixed = TryGetParameterValue(
            request.FixedParameters,
            OptimizationParameterNames.PriceChartTypes,
            out var priceChartFixedValue);
        var targetFixed = TryGetParameterValue(
            request.FixedParameters,
            OptimizationParameterNames.TargetMetric,
            out var targetFixedValue);

        // Value source precedence: the swept optimizer parameter, then the fixed parameter, then
        // the name of the default PriceChartType.
        var priceChartValues = priceChartParameter is not null
            ? ExpandParameterValues(priceChartParameter)
            : priceChartFixed
                ? new List<object?> { priceChartFixedValue }
                : new List<object?> { default(PriceChartType).ToString() };
        var chartTypes = new List<PriceChartType>(priceChartValues.Count);
        foreach (var value in priceChartValues)
        {
            var chartTypeText = (string)ValueConverter.ConvertValue(
                value,
                typeof(string))!;
            if (!PriceChartProjector.TryParseChartType(chartTypeText, out var chartType))
            {
                throw new ArgumentException(
                    "Invalid optimizer parameter 'priceChartTypes': "
                    + $"'{chartTypeText}' is not a supported price chart type.",
                    nameof(request));
            }
            chartTypes.Add(chartType);
        }

        // With neither a swept nor a fixed target metric, the list is empty, which the Renko
        // checks below treat as no brick-size candidates.
        var targetValues = targetParameter is not null
            ? ExpandParameterValues(targetParameter)
            : targetFixed
                ? new List<object?> { targetFixedValue }
                : new List<object?>();
        foreach (var value in targetValues)
        {
            // Each candidate is converted to decimal; zero and negative values are rejected for
            // every chart type.
            if ((decimal)ValueConverter.ConvertValue(value, typeof(decimal))! <= 0)
            {
                throw new ArgumentException(
                    "Optimization target metrics must be greater than zero; "
                    + "minimized capital and volume metrics are not interchangeable objectives.",
                    nameof(request));
            }
        }

        // Renko is the only chart type that counts as needing chart units here.
        var hasChartBars = chartTypes.Contains(PriceChartType.Renko);
        // Example: chart candidates Renko and the default type with no target values fail here;
        // the same charts with target 5 pass this check and the MTF check, unless an instrument is
        // multi-timeframe.
        if (hasChartBars && targetValues.Count == 0)
        {
            throw new ArgumentException(
                "Renko optimization requires at least one positive Renko brick-size candidate.",
                nameof(request));
        }

        if (hasChartBars)
        {
            if (request.Instruments.Any(instrument => instrument.MultiTimeframe))
            {
                throw new ArgumentException(
                    "Renko optimization requires execution-time chart formation and cannot "
                    + "accept MTF streams, which precompute Timeframe.Tick bars.",
                    nameof(request));
            }
        }
        // Example: only the default chart type with a fixed target of 5 fails here, because target
        // values without any Renko chart are rejected.
        if (!hasChartBars && targetValues.Count > 0)
        {
            throw new ArgumentException(
                "Configured Renko brick sizes require the selected "
                + "optimizer.targetMetric to be 'ChartUnits'. "
                + "Non-Renko charts require a price-level target metric.",
                nameof(request));
        }
    }

    /// <summary>
    /// Only Renko settings yield a secondary timeframe, and only Tick. Tick is chosen when the
    /// available tick date range overlaps from..to by calendar date; a tick range ending the day
    /// before from, or a missing start or end, yields null.
    /// </summary>
    private Timeframe? ResolveConfiguredSecondaryTimeframe(
        IDataLoader dataLoader,
        Symbol symbol,
        Timeframe chartTimeframe,
        Timeframe primaryTimeframe,
        PriceChartSettings settings,
        DateTime from,
        DateTime to)
    {
        if (settings.IsRenko)
        {
            var (rangeStart, rangeEnd) = dataLoader.GetAvailableDateRange(symbol, Timeframe.Tick);
            if (rangeStart is null || rangeEnd is null
                || rangeStart.Value.Date > to.Date || rangeEnd.Value.Date < from.Date)
            {
                // The log names the coarser of the primary and chart timeframes, but the method
                // still returns null and leaves that choice to its caller.
                _logger.LogWarning(
                    "Insufficient Tick bars for {Symbol} Renko; using primary timeframe {Primary}.",
                    symbol,
                    primaryTimeframe > chartTimeframe ? primaryTimeframe : chartTimeframe);
                return null;
            }

            _logger.LogInformation(
                "Using Tick bars for Renko optimization of {Symbol}.",
                symbol);
            return Timeframe.Tick;
        }

        return null;
    }

    /// <summary>
    /// Returns Daily, Minute or Second, never a coarser timeframe, based on reported data coverage
    /// for from..to; the selected timeframe only decides whether the daily-first block runs.
    /// </summary>
    private static Timeframe ResolveChartTimeframe(
        IDataLoader dataLoader,
        Symbol symbol,
        Timeframe primaryTimeframe,
        Timeframe selected,
        DateTime from,
        DateTime to)
    {
        // For daily-or-coarser selections, Daily wins when the primary is also daily-or-coarser
        // and daily data covers the range, or when minute data is missing but daily data covers
        // it.
        if (selected >= Timeframe.Daily)
        {
            if (primaryTimeframe >= Timeframe.Daily
                && HasDataCoverage(dataLoader, symbol, Timeframe.Daily, from, to))
            {
                return Timeframe.Daily;
            }

            if (!HasDataCoverage(dataLoader, symbol, Timeframe.Minute, from, to)
                && HasDataCoverage(dataLoader, symbol, Timeframe.Daily, from, to))
            {
                return Timeframe.Daily;
            }
        }

        // Fallback cascade: Second for second-based primaries with second coverage, then Minute,
        // Second and Daily by coverage. Example: selected Minute, primary Daily, only daily data
        // present skips the first block, finds no second or minute coverage and returns Daily.
        if (primaryTimeframe.IsSecond
            && HasDataCoverage(dataLoader, symbol, Timeframe.Second, from, to))
        {
            return Timeframe.Second;
        }
        if (HasDataCoverage(dataLoader, symbol, Timeframe.Minute, from, to))
            return Timeframe.Minute;
        if (HasDataCoverage(dataLoader, symbol, Timeframe.Second, from, to))
            return Timeframe.Second;
        if (HasDataCoverage(dataLoader, symbol, Timeframe.Daily, from, to))
            return Timeframe.Daily;
        // With no coverage at all the choice comes from the primary timeframe alone.
        if (primaryTimeframe >= Timeframe.Daily)
            return Timeframe.Daily;
        return primaryTimeframe.IsSecond ? Timeframe.Second : Timeframe.Minute;
    }

    /// <summary>
    /// The first bar stands for the whole list: its timeframe decides whether consolidation is
    /// needed and its symbol decides the alignment.
    /// </summary>
    private static List<Bar> PrepareBarsForRun(
        IReadOnlyList<Bar> source,
        Timeframe chartTimeframe)
    {
        if (source.Count == 0)
            return new List<Bar>();

        // Bars are copied unchanged when the chart timeframe is not coarser than the source, or is
        // Tick. Example: minute bars with a Minute chart return a copy, while an hourly chart
        // consolidates.
        if (chartTimeframe <= source[0].Timeframe || chartTimeframe.IsTick)
            return source.ToList();

        var selectedBars = new List<Bar>();
        var symbol = source[0].Symbol;
        // FX symbols with an asset class the enum does not name bucket on the New York equity
        // calendar, and everything else buckets on UTC.
        var alignment = symbol is not null
                        && symbol.Market == Market.Forex
                        && !Enum.IsDefined(symbol.AssetClass)
            ? BarPeriodAlignment.NewYorkEquityCalendar
            : BarPeriodAlignment.Utc;
        var consolidator = new BarConsolidator(chartTimeframe, alignment);
        // Each consolidated bar is appended as the consolidator raises it, so the list fills in
        // emission order.
        consolidator.BarConsolidated += selectedBars.Add;
        // Bars are fed in timestamp order because the source list may be unsorted; OrderBy is
        // stable, so bars with equal timestamps keep their relative order.
        foreach (var bar in source.OrderBy(candidate => candidate.Timestamp))
            consolidator.Update(bar);
        // Flush runs after the last update so a bar still being built can reach the list before it
        // is returned.
        consolidator.Flush();
        return selectedBars;
    }

    /// <summary>
    /// Swallows every fault; shutdown uses it for starting tasks because their failures are
    /// collected through _shutdownExceptions instead.
    /// </summary>
    private static async Task WaitAllIgnoringFaultsAsync(IReadOnlyList<Task> tasks)
    {
        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Records task.Exception when present, since it holds every inner fault while await rethrows
    /// only the first; a canceled task has no Exception, so the OperationCanceledException itself
    /// is recorded.
    /// </summary>
    private static async Task ObserveTaskAsync(Task task, List<Exception> exceptions)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AddException(exceptions, task.Exception ?? ex);
        }
    }

    /// <summary>
    /// Steps run in order: cancel known jobs, cancel the lifecycle token, wait for starting jobs to
    /// drain, cancel again, wait for starting tasks, collect their exceptions, then wait for every
    /// terminal state.
    /// </summary>
    private async Task ShutdownAsync()
    {
        var exceptions = new List<Exception>();
        var jobs = Array.Empty<OptimizationJob>();
        try
        {
            try
            {
                OptimizationJob[] activeJobs;
                lock (_lifecycleSync)
                {
                    // The snapshot is taken under the lock so jobs registered concurrently are
                    // either in it or caught by the second pass below.
                    activeJobs = _jobs.Values.ToArray();
                }
                foreach (var job in activeJobs)
                    job.TryRequestCancel();

                try
                {
                    _lifecycleCancellation.Cancel();
                }
                catch (Exception ex)
                {
                    AddException(exceptions, ex);
                }

                // Faults from the drain signal are recorded rather than thrown, so the later steps
                // still run.
                await ObserveTaskAsync(_startingJobsDrained.Task, exceptions).ConfigureAwait(false);

                Task[] startingTasks;
                lock (_lifecycleSync)
                {
                    // The second snapshot catches jobs added while the first pass and the drain
                    // wait were running.
                    jobs = _jobs.Values.ToArray();
                    startingTasks = _startingJobTasks.ToArray();
                }
                foreach (var job in jobs)
                    job.TryRequestCancel();

                await WaitAllIgnoringFaultsAsync(startingTasks).ConfigureAwait(false);

                lock (_lifecycleSync)
                {
                    exceptions.AddRange(_shutdownExceptions);
                    _shutdownExceptions.Clear();
                }

                // Failures of any job's terminal state are recorded and shutdown continues.
                await ObserveTaskAsync(
                        Task.WhenAll(jobs.Select(job => job.TerminalState)),
                        exceptions)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AddException(exceptions, ex);
            }
        }
        finally
        {
            // The finally block merges the current map with the last snapshot by reference, so
            // each job is completed and released once, including jobs already gone from _jobs.
            var allJobs = new HashSet<OptimizationJob>(ReferenceEqualityComparer.Instance);
            allJobs.UnionWith(_jobs.Values);
            allJobs.UnionWith(jobs);
            foreach (var job in allJobs)
            {
                try
                {
                    // Each call has its own try so one failing job does not stop the others from
                    // being released.
                    job.CompleteShutdown(false);
                }
                catch (Exception ex)
                {
                    AddException(exceptions, ex);
                }

                try
                {
                    job.ReleaseResources();
                }
                catch (Exception ex)
                {
                    AddException(exceptions, ex);
                }
            }

            foreach (var lease in _leasesByOptimizationId.Values)
            {
                try
                {
                    lease.Dispose();
                }
                catch (Exception ex)
                {
                    AddException(exceptions, ex);
                }
            }

            _leasesByOptimizationId.Clear();
            _jobs.Clear();
            try
            {
                _lifecycleCancellation.Dispose();
            }
            catch (Exception ex)
            {
                AddException(exceptions, ex);
            }
        }

        // Thrown only after all jobs, leases and the lifecycle token have been cleaned up.
        if (exceptions.Count > 0)
            throw new AggregateException("Optimization service shutdown encountered errors.", exceptions);
    }

    /// <summary>
    /// Returns null for an unknown id. Cancelling the token only stops this wait, through the
    /// OperationCanceledException from WaitAsync; the job itself keeps running.
    /// </summary>
    public async Task<OptimizationJob?> WaitForTerminalStateAsync(
        string optimizationId,
        CancellationToken cancellationToken)
    {
        if (!_jobs.TryGetValue(optimizationId, out var job))
            return null;

        await job.TerminalState.WaitAsync(cancellationToken).ConfigureAwait(false);
        return job;
    }

    private async Task BroadcastRunDataPreparationAsync(OptimizationJob job, RunDataPreparationStatusDto status)
    {
        // Job state is updated before any broadcast, so it is recorded even when no WebSocket
        // handler is configured; only the states "completed" and "skipped" count as prepared.
        job.DataPreparation = status;
        var state = status.State;
        var prepared = state == "completed" || state == "skipped";
        job.Phase = prepared ? "Data preparation complete" : "Preparing data";

        if (_webSocketHandler == null)
        {
            return;
        }

        await _webSocketHandler.BroadcastOptimizationDataPreparationAsync(job.Id, job.Status.ToString(), job.TotalCombinations, job.Phase, status).ConfigureAwait(false);
    }

    /// <summary>
    /// Owner and Job are null-forgiven and must be assigned before OnBacktestCompleted is called.
    /// </summary>
    private sealed class BacktestCompletionContext
    {
        public OptimizationService Owner = null!;
        public OptimizationJob Job = null!;

        internal void OnBacktestCompleted(OptimizationBacktestResult result)
        {
            lock (Job.SyncRoot)
            {
                var summary = result.ToSummary();
                Job.Summaries.Add(summary);
                // Every result is added, the list is re-sorted with CompareSummaries, and entries
                // past 128 are cut. Example: the 129th summary is sorted in and the single entry
                // left at index 128 is removed.
                Job.Summaries.Sort(CompareSummaries);
                if (Job.Summaries.Count > MaxRetainedOptimizationResults)
                {
                    Job.Summaries.RemoveRange(
                        MaxRetainedOptimizationResults,
                        Job.Summaries.Count - MaxRetainedOptimizationResults);
                }

                foreach (var warning in summary.Warnings)
                {
                    if (Job.Warnings.Count < MaxOptimizationWarnings)
                        Job.Warnings.Add(warning);
                }

                Job.CompletedBacktests++;
                // Example: 3 of 8 combinations gives 37.5. Math.Max keeps a zero total from
                // dividing by zero, and the clamp holds the value at 100 if completions exceed the
                // total.
                Job.ProgressPercent = Math.Clamp(
                    Job.CompletedBacktests / (double)Math.Max(1, Job.TotalCombinations) * 100d,
                    0d,
                    100d);

                // Only successful results with a finite metric compete; a higher metric wins, and
                // on equal metrics the ordinally smaller BacktestId wins, so the best choice does
                // not depend on completion order.
                if (result.Success
                    && result.TargetMetricValue is { } metric
                    && double.IsFinite(metric))
                {
                    var best = Job.BestMetricValue;
                    if (!best.HasValue
                        || metric > best.Value
                        || (metric == best.Value
                            && string.CompareOrdinal(result.BacktestId, Job.BestBacktestId) < 0))
                    {
                        Job.BestMetricValue = metric;
                        Job.BestBacktestId = result.BacktestId;
                        Job.BestParameters = result.Parameters;
                    }
                }
            }

            // The broadcast runs after the lock is released and is not awaited, so the completion
            // handler returns without waiting for delivery.
            if (Owner._webSocketHandler != null)
            {
                _ = Owner._webSocketHandler.BroadcastOptimizationBacktestAsync(
                    Job.Id,
                    new OptimizationBacktestCompleteMessage
                    {
                        Type = "optimization_backtest_complete",
                        OptimizationId = Job.Id,
                        BacktestId = result.BacktestId,
                        Parameters = result.Parameters,
                        TargetMetricValue = result.TargetMetricValue,
                        Success = result.Success,
                        Error = result.Error,
                    });
            }
        }
    }
}
