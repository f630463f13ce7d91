/*
 * Runs backtest jobs and manages their lifetime. This partial service holds its dependencies and
 * tracks jobs, active runs, loaders and background tasks, mostly under a shared lock. It can also
 * preview the instruments an algorithm declares without starting a run. Each run gives back its
 * active-run slot through ReleaseRun, which completes the drain signal that StopOperationsAsync
 * awaits once the stop flag is set. BacktestRunState converts a request's accounts and instruments
 * into engine configuration plus a record of the settings that took effect.
 */
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data.Loading;
using WELVORO.Data.MarketDepth;
using WELVORO.Engine;
using WELVORO.Optimization;
using WELVORO.Alpaca;
using Microsoft.Extensions.Logging;
using App.Conversion;
using Analytics.Series;
using Backtesting;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

/// <summary>
/// Manages backtest job execution and lifecycle.
/// </summary>
public sealed partial class BacktestService : IDisposable, IAsyncDisposable
{
    private const int LogChannelSize = 256;
    private readonly string _serverId;
    private readonly ILogger<BacktestService> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly AlgorithmFactory _algorithmFactory;
    private readonly WebSocketHandler _wsHandler;
    private readonly ResultSerializer _resultSerializer;
    private readonly PluginAlgorithmLoader? _pluginLoader;
    private readonly SymbolPropertiesDatabase _symbolPropertiesDatabase;
    private readonly TradingHoursDefinitionStore _tradingHoursDefinitionStore;
    private readonly TimeSpan _terminalJobRetention;
    private readonly WelvoroConfiguration _config;
    private readonly NativeWorkloadProtectionService _nativeWorkload;
    private readonly Func<BacktestRequest, IDataLoader> _connectedDataLoaderFactory;
    private readonly AlpacaDataService _connectedDataService;
    private readonly Func<AlpacaDataService> _crossSectionalDataServiceFactory;
    private readonly Func<WELVORO.Massive.MassiveDataService> _massiveDataServiceFactory;
    private readonly InstrumentClientFactory _instrumentClientFactory;
    private readonly IRunDataPreparation _dataPreparation;
    private Task _cleanupLoop = Task.CompletedTask;
    /// <summary>
    /// Count of runs holding a slot, changed only under _gate. ReleaseRun refuses to take it below
    /// zero.
    /// </summary>
    private int _activeRuns;
    /// <summary>
    /// Stop flag read with Volatile.Read. While it is nonzero, the release that brings _activeRuns
    /// to zero completes _runsDrained.
    /// </summary>
    private int _stopOperationsRejected;
    private readonly BacktestFillStyleSettingsStore _fillStyleSettingsStore;
    /// <summary>
    /// Mutable, unlike the readonly dependencies above it, so a resolver can be assigned after
    /// construction.
    /// </summary>
    private Func<BacktestRequest, AlgorithmBase?>? _pluginResolver;

    /// <summary>
    /// Preview instruments an algorithm would load without starting a backtest.
    /// </summary>
    public DeclaredInstrumentsPreviewResponse PreviewDeclaredInstruments(BacktestRequest request)
    {
        // A non-null result means the defaults were rebuilt from the request's defaults, its
        // execution accounts and the stored fill-style settings. It then replaces the request's
        // defaults through a non-destructive `with` copy. A null result leaves the request
        // untouched.
        Dictionary<string, string>? defaults = FillStyleDefaultsCopy.For(request.FillStyleDefaults, request.ExecutionAccounts, FillStyleSettings);
        if (defaults is not null)
            request = request with { FillStyleDefaults = defaults };
        // Resolution failure is an error here rather than an empty preview, because declarations
        // can only be read from a live algorithm instance.
        var algorithm = CreateAlgorithm(request)
            ?? throw new InvalidOperationException("No algorithm was resolved for '" + request.Algorithm);

        BacktestRequest merged;
        string[] previewErrors = [];
        // The merged request combines the caller's instruments with those the algorithm declares,
        // checked against the symbol properties database.
        merged = AlgorithmInstrumentDeclarations.Merge(request, algorithm, _symbolPropertiesDatabase);
        var initialized = merged.Instruments.Where(instrument => instrument.DeclarationState == "initialized").ToList();
        // Normalization runs only when at least one instrument reached the "initialized" state.
        // With none, the preview returns the merged request unnormalized and with no errors.
        if (initialized.Count > 0)
        {
            try
            {
                merged = BacktestRequestNormalizer.ValidateAndNormalize(merged);
                // Filtered again because normalization returns a new request whose instrument list
                // can differ from the merged one.
                initialized = merged.Instruments.Where(instrument => instrument.DeclarationState == "initialized").ToList();
            }
            catch (ArgumentException ex)
            {
                // The normalizer reports all problems in one multi-line message. Only the lines
                // that contain the catalog marker become preview errors, and all other lines are
                // dropped. When this path runs, `initialized` keeps its pre-normalization list.
                previewErrors = ex.Message.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Where(line => line.Contains(Resources.ProviderCatalog.ecK())).ToArray();
            }
        }

        // Source code is looked up only when a plugin loader is configured. Otherwise SourceCode
        // and SourcePath stay null.
        var imported = _pluginLoader is null ? null : PluginSourceLocator.FindSourceForType(_pluginLoader, algorithm.GetType());
        return new DeclaredInstrumentsPreviewResponse
        {
            Instruments = initialized,
            Errors = previewErrors,
            SourceCode = imported?.Code,
            SourcePath = imported?.Path,
            FillStyles = BacktestRequestNormalizer.BuildFillStylePreviews(merged),
            IndicatorHistoryDepth = AlgorithmMetadata.ResolveIndicatorHistoryDepth(algorithm, _logger)
        };
    }

    /// <summary>Disposes a run's cancellation source and releases its active-run slot.</summary>
    private void ReleaseRun(CancellationTokenSource cancellation)
    {
        // The token source is disposed before the lock is taken, so disposal never runs while
        // _gate is held.
        cancellation.Dispose();
        lock (_gate)
        {
            // A release with no slot held points to an unbalanced start/release pairing. The
            // method throws rather than letting the count go negative.
            if (_activeRuns <= 0)
                throw new InvalidOperationException(Resources.ProviderCatalog.GW());

            _activeRuns--;
            // The drain signal fires only once stop handling has begun. A count that reaches zero
            // during normal operation completes nothing. TrySetResult tolerates the signal already
            // being complete.
            if (Volatile.Read(ref _stopOperationsRejected) != 0 && _activeRuns == 0)
                _runsDrained.TrySetResult();
        }
    }

    /// <summary>
    /// Cancels tracked jobs, waits for runs, loaders and background work,
    /// then releases job resources.
    /// </summary>
    private async Task StopOperationsAsync()
    {
        // Failures are collected rather than thrown, so every shutdown step runs, and they are
        // reported together at the end.
        var exceptions = new List<Exception>();
        var jobs = Array.Empty<BacktestJob>();
        try
        {
            try
            {
                BacktestJob[] running;
                // The job list is snapshotted under the lock so that cancellation runs outside it.
                lock (_gate)
                    running = _jobs.Values.ToArray();

                foreach (var job in running)
                    job.TryCancelJob();

                // Cancelling the shared shutdown source reaches every run that links to it,
                // including runs that have not yet registered a job.
                try { _shutdown.Cancel(); }
                catch (Exception ex) { PreserveStopFailure(exceptions, ex); }

                // Waits until ReleaseRun has seen the last active run finish. This relies on the
                // stop flag having been set before this method runs.
                await ObserveStopTaskAsync(_runsDrained.Task, exceptions).ConfigureAwait(false);

                Task[] runTasks;
                lock (_gate)
                {
                    // Jobs and run tasks are read a second time because jobs can be added while
                    // the drain is awaited. The newer set is cancelled again.
                    jobs = _jobs.Values.ToArray();
                    runTasks = _runTasks.ToArray();
                }

                foreach (var job in jobs)
                    job.TryCancelJob();
                // Run tasks are only awaited to completion, and their faults are not recorded.
                // Failures raised by background work arrive through _backgroundFailures instead.
                await WaitForAllAsync(runTasks).ConfigureAwait(false);

                lock (_gate)
                {
                    exceptions.AddRange(_backgroundFailures);
                    _backgroundFailures.Clear();
                }

                // A job's terminal state can settle after its run task finishes, so it is awaited
                // separately.
                await ObserveStopTaskAsync(Task.WhenAll(jobs.Select(job => job.TerminalState)), exceptions).ConfigureAwait(false);
                // Each loader still tracked must reach data-preparation idle before its resources
                // are torn down below.
                await ObserveStopTaskAsync(Task.WhenAll(_activeLoaders.Keys.ToArray().Select(loader => BacktestEngine.WaitForDataPreparationIdleAsync(loader))), exceptions).ConfigureAwait(false);

                Task[] backgroundTasks;
                lock (_gate)
                    backgroundTasks = _backgroundTasks.ToArray();
                // Background tasks are snapshotted last, so tasks started by the steps above are
                // included.
                await ObserveStopTaskAsync(Task.WhenAll(backgroundTasks), exceptions).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                PreserveStopFailure(exceptions, ex);
            }
        }
        finally
        {
            // Reference equality merges the live dictionary with the snapshot without relying on
            // any job equality override. A job present in both is retired once.
            var retired = new HashSet<BacktestJob>(ReferenceEqualityComparer.Instance);
            retired.UnionWith(_jobs.Values);
            retired.UnionWith(jobs);
            foreach (var job in retired)
            {
                // Retire and dispose each have their own catch, so a failure in one job does not
                // leave the other jobs or the later steps unrun.
                try { job.Retire(false); }
                catch (Exception ex) { PreserveStopFailure(exceptions, ex); }
                try { job.DisposeResources(); }
                catch (Exception ex) { PreserveStopFailure(exceptions, ex); }
            }

            foreach (var resource in _runResources.Values)
            {
                try { resource.Dispose(); }
                catch (Exception ex) { PreserveStopFailure(exceptions, ex); }
            }

            // Collections are cleared only after every resource has had its dispose attempt.
            _runResources.Clear();
            _activeLoaders.Clear();
            lock (_gate)
                _backgroundTasks.Clear();
            _jobs.Clear();
            try { _shutdown.Dispose(); }
            catch (Exception ex) { PreserveStopFailure(exceptions, ex); }
        }

        // Any recorded failure, from cancellation through disposal, turns a completed stop into
        // one AggregateException holding all of them.
        if (exceptions.Count > 0)
            throw new AggregateException("Stop handling left retired jobs without acknowledged resource cleanup.", exceptions);
    }

    /// <summary>Waits until every task has completed.</summary>
    private static async Task WaitForAllAsync(IReadOnlyList<Task> tasks)
    {
        try
        {
            // Task.WhenAll completes only after every task has finished, even when some fault, so
            // the catch below runs only after all are done.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch
        {
            // Completion only; faults are not reported here.
        }
    }

    /// <summary>Awaits a task and records its failure instead of throwing.</summary>
    private static async Task ObserveStopTaskAsync(Task task, List<Exception> exceptions)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Awaiting a Task.WhenAll rethrows only its first inner exception. Preferring
            // task.Exception keeps every inner failure, for example both faults when two loaders
            // fail. A cancelled task has no Exception, so the caught cancellation exception is
            // recorded instead.
            PreserveStopFailure(exceptions, task.Exception ?? ex);
        }
    }

    /// <summary>Prepares the job's data and records the preparation outcome on the job.</summary>
    private async Task<RunDataPreparationResult> PrepareDataAsync(BacktestJob job, CancellationToken token)
    {
        // The state object carries the service and job into the status callback passed to the
        // preparation call.
        var state = new DataPreparationState();
        state.Service = this;
        state.Job = job;
        var result = await _dataPreparation.PrepareAsync(
            RunDataPreparationRequest.ForBacktest(state.Job.Id, state.Job.Request),
            state.ReportStatusAsync,
            token).ConfigureAwait(false);
        // Warnings are appended whether or not the preparation was checked.
        state.Job.PreparationWarnings.AddRange(result.Warnings);
        // Phase and preparation status change only for a checked result. Otherwise the job keeps
        // its earlier phase and status.
        if (result.Checked)
        {
            state.Job.Phase = Resources.ProviderCatalog.alg();
            state.Job.DataPreparation = result.Status;
        }

        return result;
    }

    /// <summary>Waits for the loader to become idle and then stops tracking it.</summary>
    private async Task RemoveLoaderAsync(IDataLoader loader)
    {
        // The loader is removed only after its data preparation is idle, so StopOperationsAsync
        // never loses track of a loader that is still working.
        await BacktestEngine.WaitForDataPreparationIdleAsync(loader).ConfigureAwait(false);
        // Removal is keyed by the pair, so the entry is matched on both the loader and the stored
        // value 0.
        _activeLoaders.TryRemove(new KeyValuePair<IDataLoader, int>(loader, 0));
    }

    /// <summary>Persists the failed terminal state and returns the recorded message.</summary>
    private async Task<string> SaveFailureAsync(string jobId, BacktestJob job, DateTime startedAtUtc)
    {
        // Without a serializer nothing is persisted, and the given string is returned unchanged as
        // the failure message.
        if (_resultSerializer is null)
            return jobId;

        string message;
        try
        {
            // The string passed as jobId is what gets stored as the failure message on the first
            // attempt.
            await _resultSerializer.SaveTerminalStateAsync(job.Id, job, BacktestJobStatus.Failed, startedAtUtc, jobId).ConfigureAwait(false);
            return jobId;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Resources.ProviderCatalog.dca(), job.Id);
            // On the first failure the message is extended with the save error, and the save is
            // retried with that longer message.
            message = jobId + Resources.ProviderCatalog.dcB() + ex.Message;
        }

        try
        {
            // If the retry also fails, the returned text carries both save errors, so the caller
            // still gets a full account even though nothing was stored.
            await _resultSerializer.SaveTerminalStateAsync(job.Id, job, BacktestJobStatus.Failed, startedAtUtc, message).ConfigureAwait(false);
            return message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Resources.ProviderCatalog.dcb(), job.Id);
            return message + Resources.ProviderCatalog.dcC() + ex.Message;
        }
    }

    /// <summary>Waits until the tracked job reaches its terminal state.</summary>
    public async Task<BacktestJob?> WaitForJobAsync(string jobId, CancellationToken token)
    {
        // Untracked or already removed jobs give null rather than an exception.
        if (!_jobs.TryGetValue(jobId, out var job))
            return null;

        // A cancelled token ends the wait with an exception and leaves the job itself running.
        await job.TerminalState.WaitAsync(token).ConfigureAwait(false);
        return job;
    }

    /// <summary>
    /// Ties one requested instrument to its engine symbol, its provider symbol, and the resolution
    /// it runs at and is sourced from. Record equality compares all five.
    /// </summary>
    private sealed record InstrumentIdentity(
        BacktestInstrumentRequest Request,
        Symbol EngineSymbol,
        Symbol ProviderSymbol,
        Timeframe DataResolution,
        Timeframe SourceResolution);

    /// <summary>
    /// A mutable holder for one run. Its fields start as null! and must be filled before the Create
    /// methods are called, because those methods read CryptoAccountIds, Run, Algorithm,
    /// MarketDepthSources and MarketSchedules directly.
    /// </summary>
    private sealed class BacktestRunState
    {
        public Dictionary<string, BacktestExecutionAccountRequest> AccountRequests = null!;
        public int Generation;
        public Dictionary<Symbol, InstrumentIdentity> Instruments = null!;
        public bool HasErrors;
        public Dictionary<Symbol, (DateTime, int)> FirstBarCounts = null!;
        public HashSet<string> CryptoAccountIds = null!;
        public AlgorithmBase Algorithm = null!;
        public List<InstrumentIdentity> InstrumentList = null!;
        public IReadOnlyDictionary<string, IPlannedMarketDepthReplaySource> MarketDepthSources = null!;
        public List<MarketScheduleEntry<string, Symbol, string, string>> MarketSchedules = null!;
        public ILogger<BacktestService> Logger = null!;
        public List<BacktestDataSet> PendingItems = null!;
        public BacktestRequest Request = null!;
        public RunContext Run = null!;

        internal AccountConfigPair CreateExecutionAccount(BacktestExecutionAccountRequest account)
        {
            // Parsing is case-sensitive, and an unknown name throws ArgumentException. A numeric
            // string such as "1" parses to the member with that value.
            var accountingMode = Enum.Parse<PositionAccountingMode>(account.AccountingMode, false);
            var liquidationPolicy = Enum.Parse<MarginLiquidationPolicy>(account.MarginLiquidationPolicy, false);
            var marginMode = Enum.Parse<TotalMarginCalculationMode>(account.TotalMarginCalculationMode, false);
            // A swap-rates path is resolved and fingerprinted only when swaps are enabled.
            // Otherwise both stay null in the engine config and the recorded settings.
            var swapRatesPath = account.EnableSwaps ? PathValidator.ResolveFullPath(account.SwapRatesPath, account.Id) : null;
            var swapRatesFingerprint = swapRatesPath is null
                ? null
                : BacktestContentProvenance.CaptureFile(swapRatesPath, Resources.ProviderCatalog.asc() + account.Id);

            // The engine config and the recorded settings are built from the same parsed values.
            // The enums are written back as names, so a numeric input like "1" is recorded under
            // its member name when one is defined.
            return new AccountConfigPair(
                account,
                new ExecutionAccountConfig
                {
                    Id = account.Id,
                    BrokerId = account.BrokerId,
                    BrokerAccountId = account.BrokerAccountId,
                    AllowsCryptoAssetCurrency = CryptoAccountIds.Contains(account.Id),
                    IsSimulatedAccount = FillStyleConverter.IsSimulatedFeed(Run.Scope.Job.Request.FillStyleDefaults),
                    AccountCurrency = account.AccountCurrency,
                    StartingCash = account.StartingCash,
                    AccountingMode = accountingMode,
                    TotalMarginCalculationMode = marginMode,
                    EnforceMargin = account.EnforceMargin,
                    StopOutLevelPct = account.StopOutLevelPct,
                    MarginLiquidationPolicy = liquidationPolicy,
                    EnableSwaps = account.EnableSwaps,
                    PercentageSwapValuation = account.PercentageSwapValuation?.ToCore(),
                    SwapRatesPath = swapRatesPath
                },
                new BacktestEffectiveExecutionAccountSettings
                {
                    Id = account.Id,
                    BrokerId = account.BrokerId,
                    BrokerAccountId = account.BrokerAccountId,
                    AccountCurrency = account.AccountCurrency,
                    StartingCash = account.StartingCash,
                    AccountingMode = accountingMode.ToString(),
                    TotalMarginCalculationMode = marginMode.ToString(),
                    EnforceMargin = account.EnforceMargin,
                    StopOutLevelPct = account.StopOutLevelPct,
                    MarginLiquidationPolicy = liquidationPolicy.ToString(),
                    EnableSwaps = account.EnableSwaps,
                    PercentageSwapValuation = account.PercentageSwapValuation,
                    SwapRatesFingerprint = swapRatesFingerprint
                });
        }

        internal BacktestEffectiveInstrumentSettings CreateInstrumentSettings(InstrumentIdentity item)
        {
            // Copies the request fields into the settings recorded for the run.
            // PriceIncrementRules is materialized with ToList.
            return new BacktestEffectiveInstrumentSettings
            {
                InstrumentId = item.Request.Id,
                Source = item.Request.Source,
                FillStyle = item.Request.FillStyle,
                FillStyleSource = item.Request.FillStyleSource,
                AddedAtUtc = item.Request.AddedAtUtc,
                EngineInstrumentIdentity = item.EngineSymbol.EngineIdentity.Value.Value,
                ProviderSymbol = item.ProviderSymbol.ToString(),
                ExecutionAccountId = item.Request.ExecutionAccountId,
                MarginScheduleId = item.Request.MarginScheduleId,
                ContractMultiplier = item.Request.ContractMultiplier,
                Leverage = item.Request.Leverage,
                InitialMarginPerContract = item.Request.InitialMarginPerContract,
                ReplayMarketDepth = item.Request.ReplayMarketDepth,
                MarketDepthLevels = item.Request.MarketDepthLevels,
                PipSize = item.Request.PipSize,
                MinimumPriceVariation = item.Request.MinimumPriceVariation,
                PriceIncrementRules = item.Request.PriceIncrementRules.ToList(),
                RoundPricesToTick = item.Request.RoundPricesToTick,
                UnitsPerLot = item.Request.UnitsPerLot,
                QuantityUnit = item.Request.QuantityUnit,
                QuantityStep = item.Request.QuantityStep,
                MinimumQuantity = item.Request.MinimumQuantity,
                MaximumQuantity = item.Request.MaximumQuantity,
                EnforceQuantityStep = item.Request.EnforceQuantityStep,
                ProfitCurrency = item.Request.ProfitCurrency,
                CommissionSchedule = BacktestSession.CopyCommissionSchedule(item.Request.CommissionSchedule),
                SlippageModel = item.Request.SlippageModel,
                SlippageValue = item.Request.SlippageValue,
                SpreadModel = item.Request.SpreadModel,
                InvalidTickQuotePolicy = item.Request.InvalidTickQuotePolicy,
                RecordedQuoteScenario = item.Request.RecordedQuoteScenario,
                SpreadValue = item.Request.SpreadValue,
                EnableExtendedHours = item.Request.EnableExtendedHours && Algorithm.AllowExtendedHoursTrades
            };
        }

        internal SymbolConfig CreateSymbolConfig((InstrumentIdentity, BacktestEffectiveInstrumentSettings) pair)
        {
            // Pair is set on the state first, because the schedule match at the end of the
            // initializer reads it.
            var state = new SymbolConfigState();
            state.Pair = pair;
            var request = pair.Item1.Request;
            return new SymbolConfig
            {
                Symbol = pair.Item1.EngineSymbol,
                InstrumentId = request.Id,
                Source = request.Source is null ? default : Enum.Parse<InstrumentSource>(request.Source),
                AddedAtUtc = request.AddedAtUtc,
                Declaration = request.Declaration,
                FillStyle = FillStyleConverter.ParseFillStyle(request.FillStyle),
                FillStyleSource = FillStyleConverter.ParseFillStyleSource(request.FillStyleSource),
                DayStartFromDataFeed = FillStyleConverter.IsSimulatedFeed(Run.Scope.Job.Request.FillStyleDefaults),
                MarginScheduleId = request.MarginScheduleId,
                IsCurrencyConversionOnly = request.IsCurrencyConversionOnly,
                ExecutionAccountId = request.ExecutionAccountId,
                ProfitCurrency = request.ProfitCurrency,
                CommissionCurrency = request.CommissionSchedule.Currency,
                DataResolution = pair.Item1.DataResolution,
                SourceResolution = pair.Item1.SourceResolution,
                UseRecordedCoarseBars = request.UseRecordedCoarseBars.GetValueOrDefault(),
                CommissionSchedule = BacktestSession.BuildCommissionSchedule(request),
                SlippageBps = request.SlippageModel == Resources.ProviderCatalog.YY() ? request.SlippageValue : 0m,
                SpreadModel = Enum.Parse<ExecutionSpreadModel>(request.SpreadModel, false),
                InvalidTickQuotePolicy = Enum.Parse<WELVORO.Engine.InvalidTickQuotePolicy>(request.InvalidTickQuotePolicy, false),
                RecordedQuoteScenario = request.RecordedQuoteScenario,
                Spread = request.SpreadModel == Resources.ProviderCatalog.mZ() ? request.SpreadValue : 0m,
                ContractSize = request.ContractMultiplier,
                Leverage = request.Leverage,
                InitialMarginPerContract = request.InitialMarginPerContract,
                MarketDepthReplay = BacktestInstrumentResolver.ResolveMarketDepthReplay(request, MarketDepthSources),
                FuturesContract = FuturesReferenceResolver.ResolveContract(request, pair.Item1.ProviderSymbol, Run.Scope.Job.Request.EndDate),
                FuturesRolls = FuturesReferenceResolver.ResolveRolls(Run.Scope.Service._serverId, request, pair.Item1.ProviderSymbol).Item1,
                FuturesRollAdjustment = FuturesReferenceResolver.ResolveRolls(Run.Scope.Service._serverId, request, pair.Item1.ProviderSymbol).Item2,
                PipSize = request.PipSize,
                MinimumPriceVariation = request.MinimumPriceVariation,
                PriceIncrementRules = request.PriceIncrementRules,
                UnitsPerLot = request.UnitsPerLot,
                QuantityUnit = Enum.Parse<OrderQuantityUnit>(request.QuantityUnit, false),
                QuantityStep = request.QuantityStep,
                MinimumQuantity = request.MinimumQuantity ?? 0m,
                MaximumQuantity = request.MaximumQuantity,
                EnforceQuantityStep = request.EnforceQuantityStep,
                RoundPricesToTick = request.RoundPricesToTick,
                EnableTickCallbacks = request.EnableTickCallbacks,
                EnableExtendedHours = pair.Item2.EnableExtendedHours,
                CorporateActionPolicy = BacktestSession.ResolveCorporateActionPolicy(request),
                ExecutionSession = ResolveExecutionSession(request),
                MarketSchedulePath = MarketSchedules.Single(state.MatchesSchedule).Path
            };
        }
    }
}
