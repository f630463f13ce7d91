using System.Collections.Concurrent;
using WELVORO.Algorithms;
using WELVORO.Alpaca;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data.Loading;
using WELVORO.Engine;
using Microsoft.Extensions.Logging;
using App.Conversion;
using Analytics.Series;

namespace WELVORO.Api.Services;

/// <summary>
/// The service's state, its start and stop, the job list and the run core: a job's request is
/// normalized, its data prepared, and the algorithm run through the library's BacktestEngine on the
/// data folder's bars; the finished or failed job is saved through the ResultSerializer.
/// </summary>
public sealed partial class BacktestService
{
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<string, BacktestJob> _jobs = new(StringComparer.Ordinal);
    private readonly TaskCompletionSource _runsDrained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly List<Task> _runTasks = [];
    private readonly List<Exception> _backgroundFailures = [];
    private readonly ConcurrentDictionary<IDataLoader, int> _activeLoaders = new();
    private readonly ConcurrentDictionary<string, IDisposable> _runResources = new(StringComparer.Ordinal);
    private readonly List<Task> _backgroundTasks = [];
    private readonly TimeSpan _swapTimeUtc;
    private int _disposed;

    public BacktestService(
        string serverId,
        ILogger<BacktestService> logger,
        ILoggerFactory loggerFactory,
        AlgorithmFactory algorithmFactory,
        WebSocketHandler wsHandler,
        ResultSerializer resultSerializer,
        PluginAlgorithmLoader? pluginLoader,
        TimeSpan swapTimeUtc,
        WelvoroConfiguration config,
        SymbolPropertiesDatabase symbolPropertiesDatabase,
        NativeWorkloadProtectionService nativeWorkload,
        TradingHoursDefinitionStore tradingHoursDefinitionStore,
        Func<BacktestRequest, IDataLoader>? connectedDataLoaderFactory,
        AlpacaDataService? connectedDataService,
        FuturesContractClientCache futuresClients,
        BacktestFillStyleSettingsStore fillStyleSettingsStore,
        Func<AlpacaDataService> crossSectionalDataServiceFactory,
        IRunDataPreparation dataPreparation,
        Func<WELVORO.Massive.MassiveDataService> massiveDataServiceFactory)
    {
        _serverId = serverId;
        _logger = logger;
        _loggerFactory = loggerFactory;
        _algorithmFactory = algorithmFactory;
        _wsHandler = wsHandler;
        _resultSerializer = resultSerializer;
        _pluginLoader = pluginLoader;
        _swapTimeUtc = swapTimeUtc;
        _config = config;
        _symbolPropertiesDatabase = symbolPropertiesDatabase;
        _nativeWorkload = nativeWorkload;
        _tradingHoursDefinitionStore = tradingHoursDefinitionStore;
        _connectedDataLoaderFactory = connectedDataLoaderFactory ?? (_ => new FileDataLoader(serverId, config, loggerFactory.CreateLogger<FileDataLoader>()));
        _connectedDataService = connectedDataService!;
        _instrumentClientFactory = InstrumentClientFactory.Create(config, futuresClients);
        _fillStyleSettingsStore = fillStyleSettingsStore;
        _crossSectionalDataServiceFactory = crossSectionalDataServiceFactory;
        _dataPreparation = dataPreparation;
        _massiveDataServiceFactory = massiveDataServiceFactory;
        // Terminal jobs stay listed for a day before the cleanup loop drops them from memory;
        // their saved results stay readable through the job history.
        _terminalJobRetention = TimeSpan.FromDays(1);
        _cleanupLoop = CleanupTerminalJobsAsync(_shutdown.Token);
    }

    public IRunDataPreparation DataPreparation => _dataPreparation;

    /// <summary>The saved fill-style defaults that a request without its own are given.</summary>
    public BacktestFillStyleSettingsStore FillStyleSettings => _fillStyleSettingsStore;

    public BacktestJob? GetJob(string jobId) => _jobs.TryGetValue(jobId, out var job) ? job : null;

    public IReadOnlyList<BacktestJob> GetAllJobs() => _jobs.Values.OrderBy(job => job.StartedAt).ToList();

    public Task<BacktestJob?> WaitForTerminalStateAsync(string jobId, CancellationToken token) => WaitForJobAsync(jobId, token);

    /// <summary>Requests cancellation of a job; false when the job is unknown or already finished.</summary>
    public bool CancelJob(string jobId) => _jobs.TryGetValue(jobId, out var job) && job.TryCancelJob();

    /// <summary>Cancels a job the caller started and waits until the job has stopped.</summary>
    public async Task<bool> RequestCallerOwnedCancellationAsync(string jobId, CancellationToken token)
    {
        if (!_jobs.TryGetValue(jobId, out var job))
            return false;
        var requested = job.TryCancelJob();
        await job.TerminalState.WaitAsync(token).ConfigureAwait(false);
        return requested;
    }

    /// <summary>
    /// Gives the request the saved fill-style defaults, merges the algorithm's declared
    /// instruments and validates the result.
    /// </summary>
    public BacktestRequest NormalizeRequest(BacktestRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var defaults = FillStyleDefaultsCopy.For(request.FillStyleDefaults, request.ExecutionAccounts, FillStyleSettings);
        if (defaults is not null)
            request = request with { FillStyleDefaults = defaults };
        var algorithm = CreateAlgorithm(request);
        if (algorithm is not null && AlgorithmInstrumentDeclarations.HasDeclarations(algorithm))
            request = AlgorithmInstrumentDeclarations.Merge(request, algorithm, _symbolPropertiesDatabase);
        return BacktestRequestNormalizer.ValidateAndNormalize(request);
    }

    /// <summary>A plug-in resolver set by the caller wins over the algorithm factory.</summary>
    internal void SetPluginResolver(Func<BacktestRequest, AlgorithmBase?>? resolver) => _pluginResolver = resolver;

    private AlgorithmBase? CreateAlgorithm(BacktestRequest request)
    {
        var parameters = request.Parameters?.ToDictionary(pair => pair.Key, pair => (object?)pair.Value);
        return _pluginResolver?.Invoke(request) ?? _algorithmFactory.Create(request.Algorithm, parameters, request.Folder);
    }

    /// <summary>Reads the source of an algorithm that a loaded plug-in carries.</summary>
    public AlgorithmSourceResponse? ReadAlgorithmSource(string algorithmId, string? path)
    {
        var algorithm = _algorithmFactory.Create(algorithmId, null, path);
        if (algorithm is null || _pluginLoader is null)
            return null;
        var source = PluginSourceLocator.FindSourceForType(_pluginLoader, algorithm.GetType());
        return source is null ? null : new AlgorithmSourceResponse { AlgorithmId = algorithmId, Code = source.Content, Path = source.SourcePath };
    }

    /// <summary>
    /// Starts a backtest job and returns its id at once; the run goes on in the background.
    /// </summary>
    public async Task<string> StartBacktestAsync(BacktestRequest request, CancellationToken token = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _stopOperationsRejected) != 0, this);
        // The licence check comes first, as for the other native workloads.
        var licenseStatus = await _nativeWorkload.CheckStatusAsync("backtest", "start", false, token).ConfigureAwait(false);
        _nativeWorkload.EnsureFeatureEntitled(licenseStatus, "backtest", "start");
        var normalized = NormalizeRequest(request);
        var job = new BacktestJob(Guid.NewGuid().ToString("N"), normalized);
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        lock (_gate)
        {
            _jobs[job.Id] = job;
            _activeRuns++;
            job.AttachCancellation(cancellation);
            _runTasks.Add(Task.Run(() => RunJobAsync(job, cancellation)));
        }

        return job.Id;
    }

    /// <summary>
    /// The run core: data preparation, the engine run and the saving of the terminal state. A
    /// failure at any step fails the job with its message; a cancellation cancels it.
    /// </summary>
    private async Task RunJobAsync(BacktestJob job, CancellationTokenSource cancellation)
    {
        var startedAtUtc = DateTime.UtcNow;
        var token = cancellation.Token;
        IDataLoader? loader = null;
        try
        {
            job.MarkRunning();
            var preparation = await PrepareDataAsync(job, token).ConfigureAwait(false);
            if (preparation.Checked && preparation.Status?.Phase == RunDataPreparationPhase.Failed)
                throw new InvalidOperationException(preparation.Status.Message ?? string.Join(Environment.NewLine, preparation.Warnings));

            var request = job.Request;
            var algorithm = CreateAlgorithm(request)
                ?? throw new InvalidOperationException("No algorithm was resolved for '" + request.Algorithm + "'.");
            var config = BuildEngineConfig(job, algorithm);

            loader = _connectedDataLoaderFactory(request);
            _activeLoaders[loader] = 0;
            long bars = 0;
            config.MarketBarCapture = bar =>
            {
                Interlocked.Increment(ref bars);
                job.CaptureExecutionBar(bar);
            };
            var engine = new BacktestEngine(loader, new EventBus(_loggerFactory.CreateLogger<EventBus>()), _loggerFactory.CreateLogger<BacktestEngine>());
            job.Phase = "Running";
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var result = await engine.RunAsync(algorithm, config, token).ConfigureAwait(false);
            job.Profiling = new BacktestRunProfiling(Interlocked.Read(ref bars), (long)(clock.Elapsed.TotalMilliseconds * 1_000_000d));
            job.Complete(result);
            await _resultSerializer.SaveTerminalStateAsync(job.Id, job, BacktestJobStatus.Completed, startedAtUtc, null).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            job.Cancel();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Backtest {JobId} failed", job.Id);
            job.Fail(await SaveFailureAsync(ex.Message, job, startedAtUtc).ConfigureAwait(false));
        }
        finally
        {
            if (loader is not null)
                await RemoveLoaderAsync(loader).ConfigureAwait(false);
            ReleaseRun(cancellation);
        }
    }

    /// <summary>The engine settings of a job's run: its accounts, instruments, period and limits, and the algorithm's indicator depth.</summary>
    private BacktestConfig BuildEngineConfig(BacktestJob job, AlgorithmBase algorithm)
    {
        var request = job.Request;
        var state = CreateRunState(job, request, algorithm);
        var accounts = request.ExecutionAccounts!.Select(state.CreateExecutionAccount).ToList();
        var symbols = state.InstrumentList
            .Select(item => state.CreateSymbolConfig((item, state.CreateInstrumentSettings(item))))
            .ToList();
        return new BacktestConfig(AlgorithmDispatchMode.SequentialOnBar)
        {
            StartDate = request.StartDate,
            EndDate = request.EndDate,
            PrimaryInstrumentId = request.PrimaryInstrumentId ?? request.Instruments[0].Id,
            ExecutionAccounts = accounts.Select(pair => pair.Config).ToList(),
            Symbols = symbols,
            PortfolioReportingCurrency = string.IsNullOrEmpty(request.PortfolioReportingCurrency) ? "USD" : request.PortfolioReportingCurrency,
            WarmupDays = request.WarmupDays,
            SwapTimeUtc = _swapTimeUtc,
            FillMarketOrdersOnBarClose = request.FillMarketOrdersOnBarClose,
            MaxDrawdownStopPct = request.MaxDrawdownStopPct,
            MaxDrawdownFromStartPct = request.MaxDrawdownFromStartPct,
            IndicatorHistoryDepth = AlgorithmMetadata.ResolveIndicatorHistoryDepth(algorithm, _logger)
        };
    }

    /// <summary>
    /// The engine settings of a run that no job of this service holds (an optimization's candidate):
    /// the same conversion over the data folder, by a service that holds only the settings it reads.
    /// </summary>
    internal static BacktestConfig BuildEngineConfig(string dataFolder, BacktestRequest request, AlgorithmBase algorithm, TimeSpan swapTimeUtc, ILoggerFactory loggerFactory) =>
        new BacktestService(dataFolder, loggerFactory, swapTimeUtc).BuildEngineConfig(new BacktestJob(Guid.NewGuid().ToString("N"), request), algorithm);

    /// <summary>A service for the engine conversion alone: it starts no cleanup loop and runs no job.</summary>
    private BacktestService(string serverId, ILoggerFactory loggerFactory, TimeSpan swapTimeUtc)
    {
        _serverId = serverId;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<BacktestService>();
        _swapTimeUtc = swapTimeUtc;
    }

    /// <summary>The per-run state that turns the request's accounts and instruments into engine settings.</summary>
    private BacktestRunState CreateRunState(BacktestJob job, BacktestRequest request, AlgorithmBase algorithm)
    {
        var instruments = request.Instruments.Select(instrument =>
        {
            var symbol = BacktestRequestNormalizer.CreateEngineSymbol(instrument, request.ExecutionAccounts!.ToDictionary(account => account.Id, StringComparer.Ordinal));
            var resolution = Timeframe.Parse(instrument.DataResolution ?? "1d");
            return new InstrumentIdentity(instrument, symbol, symbol, resolution, Timeframe.Parse(instrument.SourceResolution ?? instrument.DataResolution ?? "1d"));
        }).ToList();
        var run = new RunContext { Scope = new RunScope(this, job) };
        return new BacktestRunState
        {
            AccountRequests = request.ExecutionAccounts!.ToDictionary(account => account.Id, StringComparer.Ordinal),
            Instruments = instruments.ToDictionary(item => item.EngineSymbol),
            InstrumentList = instruments,
            FirstBarCounts = [],
            // Accounts that trade a crypto instrument may hold crypto asset currencies.
            CryptoAccountIds = request.Instruments
                .Where(instrument => string.Equals(instrument.AssetClass, nameof(AssetClass.Crypto), StringComparison.OrdinalIgnoreCase))
                .Select(instrument => instrument.ExecutionAccountId)
                .ToHashSet(StringComparer.Ordinal),
            Algorithm = algorithm,
            MarketDepthSources = new Dictionary<string, WELVORO.Data.MarketDepth.IPlannedMarketDepthReplaySource>(),
            MarketSchedules = instruments.Select(item => new MarketScheduleEntry<string, Symbol, string, string>(
                item.Request.Id, item.EngineSymbol, item.Request.DataFeedId ?? string.Empty,
                WELVORO.Core.LiveBroker.TradingVenueDataPaths.ResolveMarketSchedulePath(_serverId, item.Request.DataFeedId, item.Request.DataFeedAccountId))).ToList(),
            Logger = _logger,
            PendingItems = [],
            Request = request,
            Run = run
        };
    }

    /// <summary>Drops terminal jobs from memory once they have been finished longer than the retention.</summary>
    private async Task CleanupTerminalJobsAsync(CancellationToken token)
    {
        await Task.Yield();
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                var cutoff = DateTime.UtcNow - _terminalJobRetention;
                foreach (var job in _jobs.Values.Where(job => job.CompletedAt is { } completed && completed < cutoff).ToList())
                    _jobs.TryRemove(new KeyValuePair<string, BacktestJob>(job.Id, job));
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static void PreserveStopFailure(List<Exception> exceptions, Exception exception) => exceptions.Add(exception);

    /// <summary>The instrument's local session (its time zone, open and close); the whole day without one.</summary>
    private static BacktestExecutionSession ResolveExecutionSession(BacktestInstrumentRequest request) =>
        request.TimeZoneId is null
            ? new BacktestExecutionSession()
            : new BacktestExecutionSession
            {
                TimeZoneId = request.TimeZoneId,
                EntrySessionStart = request.LocalSessionOpen ?? TimeSpan.Zero,
                ExecutionSessionStart = request.LocalSessionOpen ?? TimeSpan.Zero,
                ExecutionSessionEnd = request.LocalSessionClose ?? TimeSpan.FromDays(1)
            };

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        lock (_gate)
        {
            Volatile.Write(ref _stopOperationsRejected, 1);
            if (_activeRuns == 0)
                _runsDrained.TrySetResult();
        }

        await StopOperationsAsync().ConfigureAwait(false);
        await _cleanupLoop.ConfigureAwait(false);
    }

    private sealed record AccountConfigPair(
        BacktestExecutionAccountRequest Request,
        ExecutionAccountConfig Config,
        BacktestEffectiveExecutionAccountSettings Settings);

    private sealed record RunScope(BacktestService Service, BacktestJob Job);

    private sealed class RunContext
    {
        public required RunScope Scope { get; init; }
    }

    /// <summary>Reports the data preparation's progress on the job and to the web socket clients.</summary>
    private sealed class DataPreparationState
    {
        public BacktestService Service = null!;
        public BacktestJob Job = null!;

        public Task ReportStatusAsync(RunDataPreparationStatusDto status)
        {
            Job.DataPreparation = status;
            return Task.CompletedTask;
        }
    }

    /// <summary>Finds the market schedule of the instrument a symbol config is built for.</summary>
    private sealed class SymbolConfigState
    {
        public (InstrumentIdentity, BacktestEffectiveInstrumentSettings) Pair;

        public bool MatchesSchedule(MarketScheduleEntry<string, Symbol, string, string> entry) =>
            string.Equals(entry.InstrumentId, Pair.Item1.Request.Id, StringComparison.Ordinal) && entry.Symbol == Pair.Item1.EngineSymbol;
    }
}

/// <summary>One instrument's market schedule file, by instrument, engine symbol and data feed.</summary>
internal sealed record MarketScheduleEntry<TInstrumentId, TSymbol, TFeed, TPath>(TInstrumentId InstrumentId, TSymbol Symbol, TFeed DataFeedId, TPath Path);
