/*
 * Holds helpers for the Program class that build the backtest service from the dependency
 * container and answer API requests. The economic calendar handler fills in a default date window,
 * checks the requested providers and then queries a cache. The chart handlers pass paging and
 * chart options on to the optimization and portfolio serializers. The worker handlers wrap
 * telemetry service calls in OK results, and ToCandidateInstrumentDto turns a group of portfolio
 * candidates into a single instrument row.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Platform.Contracts.EconomicCalendar;

public partial class Program
{
    /// <summary>
    /// Each dependency is resolved with GetRequiredService, so a missing registration throws when
    /// the service is built. The Alpaca and Massive data services are passed as lambdas, so the
    /// container resolves them only when BacktestService calls them and not here.
    /// </summary>
    private static BacktestService BuildBacktestService(IServiceProvider sp)
    {
        var configuration = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<WELVORO.Core.Configuration.WelvoroConfiguration>>().Value;
        var logger = sp.GetRequiredService<ILogger<BacktestService>>();
        var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
        var algorithmFactory = sp.GetRequiredService<AlgorithmFactory>();
        var webSocketHandler = sp.GetRequiredService<WebSocketHandler>();
        var resultSerializer = sp.GetRequiredService<ResultSerializer>();
        var pluginLoader = sp.GetRequiredService<PluginAlgorithmLoader>();
        var symbolProperties = sp.GetRequiredService<WELVORO.Core.Services.SymbolPropertiesDatabase>();
        var workloadProtection = sp.GetRequiredService<NativeWorkloadProtectionService>();
        var tradingHours = sp.GetRequiredService<WELVORO.Core.Services.TradingHoursDefinitionStore>();
        // The arguments are positional, so their order must match the BacktestService constructor.
        // DataFolder and SwapTimeUtc are passed on their own and also inside the full
        // configuration.
        return new BacktestService(
            configuration.DataFolder,
            logger,
            loggerFactory,
            algorithmFactory,
            webSocketHandler,
            resultSerializer,
            pluginLoader,
            configuration.Backtest.SwapTimeUtc,
            configuration,
            symbolProperties,
            workloadProtection,
            tradingHours,
            null,
            null,
            sp.GetRequiredService<FuturesContractClientCache>(),
            sp.GetRequiredService<BacktestFillStyleSettingsStore>(),
            () => sp.GetRequiredService<WELVORO.Alpaca.AlpacaDataService>(),
            sp.GetRequiredService<IRunDataPreparation>(),
            () => sp.GetRequiredService<WELVORO.Massive.MassiveDataService>());
    }

    /// <summary>
    /// Missing bounds get defaults before any check runs. Validation failures return 400 with a
    /// PlainErrorResponse, and only a valid query reaches the cache.
    /// </summary>
    private static IResult GetEconomicCalendar(
        PlatformEconomicCalendarCache cache,
        Microsoft.Extensions.Options.IOptions<WELVORO.Core.Configuration.WelvoroConfiguration> configuration,
        DateTimeOffset? fromUtc, DateTimeOffset? toUtc, string source, string? countries, string? currencies, string? importance, string? categories, string? providers, bool? includeWithdrawn, int? limit, string? seriesId)
    {
        var now = DateTimeOffset.UtcNow;
        // Without a seriesId the window starts 7 days back; with one it starts 2 years back,
        // giving a single series a longer history. For example, with no seriesId and no bounds,
        // the window is now-7d to now+90d.
        var from = fromUtc ?? (string.IsNullOrWhiteSpace(seriesId) ? now.AddDays(-7) : now.AddYears(-2));
        var to = toUtc ?? now.AddDays(90);
        // Only a start after the end is rejected, so a zero-length window where from equals to is
        // allowed.
        if (from > to)
            return Microsoft.AspNetCore.Http.Results.BadRequest(new PlainErrorResponse<string>(Localization.Messages.EconomicCalendarQueryWindowInvalid()));
        IReadOnlySet<string> resolvedProviders;
        // Only ArgumentException and InvalidOperationException are turned into 400 with the
        // exception message; any other exception propagates.
        try { resolvedProviders = Analytics.Series.CalendarSources.ResolveSource(configuration.Value.PlatformServices, source); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return Microsoft.AspNetCore.Http.Results.BadRequest(new PlainErrorResponse<string>(ex.Message)); }
        // A requested provider outside the set resolved for the source is rejected. An empty
        // request means every resolved provider is queried.
        var requestedProviders = ParseSet(providers);
        if (requestedProviders.Count > 0 && requestedProviders.Any(provider => !resolvedProviders.Contains(provider)))
            return Microsoft.AspNetCore.Http.Results.BadRequest(new PlainErrorResponse<string>(Localization.Messages.EconomicCalendarProviderUnknown()));
        // The limit defaults to 25000 and is clamped to 1..25000, so 0 becomes 1 and 100000
        // becomes 25000. Withdrawn entries are excluded unless asked for.
        return Microsoft.AspNetCore.Http.Results.Ok(cache.Query(from, to, ParseSet(countries), ParseSet(currencies), ParseSet(importance), ParseSet(categories), requestedProviders.Count == 0 ? resolvedProviders : requestedProviders, includeWithdrawn ?? false, Math.Clamp(limit ?? 25000, 1, 25000), seriesId));
    }

    /// <summary>
    /// A missing skip or take is sent as 0. The indicator cache is passed by name as an optional
    /// argument.
    /// </summary>
    private static System.Threading.Tasks.Task<IResult> GetOptimizationChartAsync(string optimizationId, string backtestId, int? skip, int? take, string chartType, decimal? renkoBrickSize, string resolution, string? instrumentId, OptimizationResultSerializer serializer, AlgorithmFactory algorithmFactory, PluginAlgorithmLoader pluginLoader, CTraderScheduleStore scheduleStore, JobHistoryCatalogService catalog, PersistedChartIndicatorCache indicatorCache, System.Threading.CancellationToken cancellationToken) =>
        OptimizationDetailEndpoints.LoadCandidateBacktestTimeline(optimizationId, backtestId, skip ?? 0, take ?? 0, chartType, renkoBrickSize, resolution, instrumentId, serializer, algorithmFactory, pluginLoader, scheduleStore, catalog, cancellationToken, indicatorCache: indicatorCache);

    /// <summary>
    /// This and the retry handler below make the same GetTelemetryAsync call and return the same
    /// result.
    /// </summary>
    private static async System.Threading.Tasks.Task<IResult> GetWorkerTelemetryAsync(WorkerTelemetryService service, System.Threading.CancellationToken cancellationToken) => Results.Ok(await service.GetTelemetryAsync(cancellationToken));
    private static async System.Threading.Tasks.Task<IResult> GetWorkerTelemetryRetryAsync(WorkerTelemetryService service, System.Threading.CancellationToken cancellationToken) => Results.Ok(await service.GetTelemetryAsync(cancellationToken));
    /// <summary>
    /// Unlike the other worker handlers, no cancellation token is forwarded here.
    /// </summary>
    private static async System.Threading.Tasks.Task<IResult> GetWorkerJobsAsync(WorkerTelemetryService service) => Results.Ok(await service.GetJobsAsync());
    /// <summary>
    /// Whatever CancelJobAsync returns is wrapped in an OK result, so the response body carries the
    /// service's outcome for the job id.
    /// </summary>
    private static async System.Threading.Tasks.Task<IResult> CancelWorkerJobAsync(WorkerTelemetryService service, string id, System.Threading.CancellationToken cancellationToken) => Results.Ok(await service.CancelJobAsync(id, cancellationToken));

    /// <summary>
    /// Requires at least one member, because the shared fields come from the first member.
    /// DataResolution is the finest timeframe among members, found by MinBy over parsed timeframes
    /// and normalized by parsing again and calling ToString. StrategyIds are deduplicated and
    /// sorted by ordinal order, so the output is the same whatever order the members arrive in.
    /// </summary>
    private static PortfolioCandidateInstrumentDto ToCandidateInstrumentDto(
        PortfolioCandidateGroup<string, List<PortfolioCandidateArtifact<PortfolioStrategyArtifactDescriptor, PortfolioPersistedSourceMetadata, PortfolioArtifactInstrumentDescriptor, string, bool>>> g)
    {
        // Symbol, account and feed fields at the top level come from this first member; the
        // Members list keeps each member's own account and feed ids.
        var m = g.Members[0].Member;
        return new PortfolioCandidateInstrumentDto
        {
            InstrumentKey = g.InstrumentKey,
            MarketDataIdentity = m.MarketDataIdentity,
            Symbol = m.Instrument.Symbol,
            ExecutionAccountId = m.ExecutionAccount.Id,
            BrokerId = m.ExecutionAccount.BrokerId,
            BrokerAccountId = m.ExecutionAccount.BrokerAccountId,
            AccountCurrency = m.ExecutionAccount.AccountCurrency,
            DataFeedId = m.Instrument.DataFeedId,
            DataFeedAccountId = m.Instrument.DataFeedAccountId,
            HistoricalAdjustmentMode = m.Instrument.HistoricalAdjustmentMode,
            DataResolution = WELVORO.Core.Models.Timeframe.Parse(g.Members.MinBy(member => WELVORO.Core.Models.Timeframe.Parse(member.Member.Instrument.DataResolution)).Member.Instrument.DataResolution).ToString(),
            StrategyIds = g.Members.Select(member => member.Run.StrategyFile.Id).Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal).ToList(),
            Members = g.Members.Select(member => new PortfolioCandidateInstrumentMemberDto
            {
                StrategyId = member.Run.StrategyFile.Id,
                StrategyInstrumentId = member.Member.StrategyInstrumentId,
                MasterInstrumentId = member.Member.MasterInstrumentId,
                ExecutionAccountId = member.Member.ExecutionAccount.Id,
                DataFeedId = member.Member.Instrument.DataFeedId,
                DataFeedAccountId = member.Member.Instrument.DataFeedAccountId,
            }).ToList(),
        };
    }

    /// <summary>
    /// The synchronous serializer and service calls run on the thread pool through Task.Run. The
    /// token is passed to Task.Run and to chart building, so a request cancelled before the work
    /// starts never runs it.
    /// </summary>
    private static System.Threading.Tasks.Task<IResult> GetPortfolioCandidateChartAsync(
        string id,
        string candidateId,
        string? instrumentKey,
        int? skip,
        int? take,
        string? chartType,
        decimal? renkoBrickSize,
        string? resolution,
        PortfolioOptimizationService service,
        PortfolioOptimizationResultSerializer serializer,
        OptimizationResultSerializer optimizationSerializer,
        AlgorithmFactory algorithmFactory,
        PluginAlgorithmLoader pluginLoader,
        CTraderScheduleStore scheduleStore,
        PersistedChartIndicatorCache indicatorCache,
        System.Threading.CancellationToken cancellationToken) =>
        Task.Run<IResult>(() =>
        {
            // Loads the stored timeline backtest for this candidate and optional instrument key.
            var rawTimelineBacktest = serializer.LoadTimelineBacktest(id, candidateId, instrumentKey);
            // The stored backtest is projected using its count after chart timeframe projection, a
            // total rebuilt from the persisted projection skip, and then the caller's skip and
            // take.
            var sanitizedTimelineBacktest = PortfolioOptimizationChartProjection.Project(
                rawTimelineBacktest,
                PortfolioOptimizationChartProjection.CountAfterChartTimeframeProjection(rawTimelineBacktest),
                PortfolioOptimizationChartProjection.TotalBeforeChartTimeframeProjection(rawTimelineBacktest, serializer.ReadChartProjectionSkip(id, candidateId, instrumentKey, true)),
                skip,
                take,
                true);
            // Loads the portfolio detail in ChartOnly mode, limited to this candidate and
            // instrument, and turns it into a timeline contract.
            var rawTimeline = PortfolioOptimizationChartProjection.BuildContract(
                service.GetOptimizationPortfolioDetail(
                    id,
                    timelineLoadMode: PortfolioOptimizationRunDetailLoadMode.ChartOnly,
                    pluginLoader: pluginLoader,
                    candidateId: candidateId,
                    instrumentKey: instrumentKey));
            // Resolves the requested resolution against the instrument's timeline; the string is
            // passed as a label for that resolution.
            var timeline = WelvoroChartTimeframeProjection.ResolveForInstrument(resolution, rawTimeline, instrumentKey, "Instrument resolution");
            // Builds the candidate chart with no candidate chart service or instrument filter and
            // returns it through ApiCacheHeaders.Ok.
            return ApiCacheHeaders.Ok(optimizationSerializer.BuildCandidateChart(sanitizedTimelineBacktest, timeline, OptimizationChartType.Parse(chartType), renkoBrickSize, candidateChartService: null, instrumentId: null, indicatorCache: indicatorCache, cancellationToken: cancellationToken), cancellationToken: cancellationToken);
        }, cancellationToken);
}
