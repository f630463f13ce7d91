/*
 * Serves one page of price-chart bars, with indicator series, for a backtest job. It validates the
 * query filters and checks artifact access, then takes job data from the in-memory job in
 * BacktestService, from the history that ResultSerializer persisted, or from both when an
 * in-memory job has finished. Sources are tried in a fixed order, and the first one that yields
 * bars answers: a stored page, stored or in-memory signal bars, then projected execution bars,
 * with the same steps repeated against history. Whether the requested timeframe and chart settings
 * match the stored ones decides if indicator series come from storage or are rebuilt, resampled or
 * marked unavailable. When no local data answers, the request is proxied to a remote worker if
 * catalogs are proxied; otherwise it gets a 404.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Models;
using Microsoft.AspNetCore.Http;

public partial class Program
{
    public static async Task<IResult> HandleGetBarsAsync(
        string jobId,
        DateTime? fromTime,
        DateTime? toTime,
        string? requestedInstrumentId,
        string? timeframe,
        string? dataSource,
        decimal? priceOverride,
        int? skipValue,
        int? takeValue,
        JobHistoryCatalogService jobHistoryCatalog,
        BacktestService backtestService,
        ResultSerializer resultSerializer,
        AlgorithmFactory algorithmFactory,
        PluginAlgorithmLoader pluginLoader,
        CTraderScheduleStore scheduleStore,
        LocalExecutionWorkerRouter workerRouter,
        RemoteJobTracker remoteJobTracker,
        RemoteWorkerClientFactory workerClientFactory)
    {
        // Both bounds must be DateTimeKind.Utc, so Local or Unspecified values are rejected rather
        // than converted. A range where from equals to passes the inversion check below.
        if ((fromTime.HasValue && fromTime.Value.Kind != DateTimeKind.Utc) ||
            (toTime.HasValue && toTime.Value.Kind != DateTimeKind.Utc))
            return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.BarFilterRequiresUtc() });
        if (fromTime.HasValue && toTime.HasValue && fromTime.Value > toTime.Value)
            return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.BarFilterRangeInverted() });

        // skip defaults to 0 and take defaults to 2000, and take must lie in 1..10000 inclusive:
        // take=0 or take=10001 returns 400, while an omitted take returns up to 2000 bars.
        int offset = skipValue.GetValueOrDefault();
        if (offset < 0)
            return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.BarOffsetNegative() });
        int limit = takeValue.GetValueOrDefault(2000);
        if (limit < 1 || limit > 10000)
            return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.BarLimitOutOfRange() });

        // Access is checked before any job lookup, so a denied caller gets the access error
        // whether or not the job has data.
        var accessDecision = await jobHistoryCatalog.CheckBacktestArtifactAccessAsync(jobId);
        if (!accessDecision.Allowed)
            return ToArtifactAccessResult(accessDecision.Error!);

        BacktestJob? activeJob = backtestService.GetJob(jobId);
        // History is loaded only when no in-memory job exists or the job has reached a terminal
        // status. A running job gets null history, so only the in-memory branch can answer for it.
        BacktestHistoryEntry? history = (activeJob is null ||
            activeJob.Status is (BacktestJobStatus.Completed or BacktestJobStatus.Failed or BacktestJobStatus.Cancelled))
            ? await resultSerializer.LoadHistoryAsync(jobId)
            : null;

        // Values from the in-memory request take precedence over those in history.
        IReadOnlyList<BacktestInstrumentRequest>? requestedInstruments = activeJob?.Request.Instruments ?? history?.Instruments;
        string? primaryInstrumentId = activeJob?.Request.PrimaryInstrumentId ?? history?.PrimaryInstrumentId;
        // An instrument id is required only when more than one instrument is known. With one
        // instrument, or an unknown list, the primary instrument is used.
        if (requestedInstruments is not null && requestedInstruments.Count > 1 && string.IsNullOrWhiteSpace(requestedInstrumentId))
            return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.BarInstrumentRequired() });

        string? selectedInstrumentId = string.IsNullOrWhiteSpace(requestedInstrumentId) ? primaryInstrumentId : requestedInstrumentId;
        // The match is ordinal and case-sensitive. SingleOrDefault throws if two instruments share
        // an Id.
        BacktestInstrumentRequest? primaryInstrument = requestedInstruments is null
            ? null
            : requestedInstruments.SingleOrDefault(candidate => string.Equals(
                candidate.Id,
                selectedInstrumentId,
                StringComparison.Ordinal));
        // A named instrument that is not in the known list returns 400. When no list is known at
        // all, primaryInstrument stays null, both local branches are skipped, and only the remote
        // proxy can answer.
        if (requestedInstruments is not null && primaryInstrument is null)
            return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.BarInstrumentPrefix() + selectedInstrumentId + "' is invalid." });

        if (!string.IsNullOrWhiteSpace(timeframe))
        {
            try
            {
                // Parsing serves only as validation and its result is discarded. Any exception it
                // throws becomes a 400.
                Timeframe.Parse(timeframe);
            }
            catch (Exception)
            {
                return Results.BadRequest(new ErrorResponse { Error = "Bar timeframe '" + timeframe + "' is invalid." });
            }
        }

        // The folder is available only from an in-memory request; for history-only jobs it is
        // null.
        ChartIndicatorDeclarations indicatorDeclarations = ChartIndicatorSeriesBuilder.ResolveDeclarations(
            algorithmFactory,
            activeJob?.Request.Algorithm ?? history?.Algorithm,
            activeJob is not null ? activeJob.Request.Parameters : history?.Parameters,
            activeJob?.Request.Folder);

        // Stored settings are loaded when the job is absent from memory or has completed. For
        // other in-memory jobs the value stays null, and their own ChartSettings are used below.
        PriceChartSettings? storedChartSettings = activeJob is null || activeJob.Status == BacktestJobStatus.Completed
            ? await resultSerializer.LoadChartSettingsAsync(jobId)
            : null;
        // A history record without stored chart settings is treated as a server fault (500) rather
        // than falling back to defaults.
        if (activeJob is null && history is not null && !storedChartSettings.HasValue)
            return Results.Problem("Backtest '" + jobId + Localization.Messages.ChartSettingsMissingSuffix(), statusCode: 500);

        PriceChartSettings effectiveChartSettings;
        try
        {
            // The base settings are the in-memory job's settings, else the stored ones, else the
            // Candlestick default. The data-source and price overrides are applied on top, and an
            // invalid override raises ArgumentException, which becomes a 400.
            effectiveChartSettings = PriceChartProjector.ApplyOverrides(
                activeJob is null ? storedChartSettings ?? PriceChartSettings.Candlestick : activeJob.ChartSettings,
                dataSource,
                priceOverride);
        }
        catch (ArgumentException exception)
        {
            return Results.BadRequest(new ErrorResponse { Error = exception.Message });
        }
        string? resolution = primaryInstrument?.DataResolution;
        // True when no timeframe is requested or the requested one is equivalent to the
        // instrument's stored DataResolution. This flag gates every reuse of persisted pages,
        // signal bars and indicators.
        bool matchesPersistedTimeframe = string.IsNullOrWhiteSpace(timeframe) ||
            ChartTimeframeResolver.AreEquivalent(timeframe, resolution);

        if (activeJob is not null && primaryInstrument is not null)
        {
            // ToDictionary throws on duplicate account Ids. The engine symbol built here is used
            // to pick this instrument's bars from the in-memory bar lists.
            Dictionary<string, BacktestExecutionAccountRequest> executionAccounts = activeJob.Request.ExecutionAccounts
                .ToDictionary(account => account.Id, StringComparer.Ordinal);
            string engineSymbol = BacktestRequestNormalizer.CreateEngineSymbol(primaryInstrument, executionAccounts).ToString();
            // Conversions to DTOs use the instrument's native resolution, not the requested
            // timeframe.
            Timeframe executionTimeframe = Timeframe.Parse(primaryInstrument.DataResolution);

            // Fast path: with no range filter, the native timeframe, candlesticks and unchanged
            // settings, a stored page already sliced by offset/limit is returned. Its TotalCount
            // is passed to the indicator builder because the bars are only one page.
            if (!fromTime.HasValue && !toTime.HasValue && matchesPersistedTimeframe &&
                effectiveChartSettings.ChartType == PriceChartType.Candlestick &&
                effectiveChartSettings == activeJob.ChartSettings)
            {
                PersistedBarPage? page = await resultSerializer.LoadBarsPageAsync(
                    jobId,
                    primaryInstrument.Id,
                    primaryInstrument.DataResolution,
                    offset,
                    limit);
                // An empty or missing page falls through to the full-series paths below.
                if (page is not null && page.TotalCount > 0)
                {
                    ChartIndicatorBuildResult pageIndicators = TryBuildPersistedChartIndicators(
                        resultSerializer, jobId, primaryInstrument, page.Bars, offset, limit, indicatorDeclarations, page.TotalCount);
                    return BuildPagedBarsResponse(page.TotalCount, page.Bars, pageIndicators, offset, limit, indicatorDeclarations);
                }
            }

            List<BarDto> executionDtos;
            List<Bar> executionBars;
            // Everything up to toTime is loaded with no lower bound. fromTime is applied later by
            // FilterBarsByRange, after projection.
            IReadOnlyList<BarDto>? persistedBars = await resultSerializer.LoadBarsAsync(
                jobId,
                primaryInstrument.Id,
                primaryInstrument.DataResolution,
                null,
                toTime);
            if (persistedBars is not null && persistedBars.Count > 0)
            {
                executionDtos = persistedBars.ToList();
                executionBars = PriceChartProjector.RestoreStoredBars(executionDtos, (string?)null);
            }
            else
            {
                // When nothing is persisted yet, this instrument's in-memory execution bars are
                // used, filtered by engine symbol and sorted by timestamp.
                executionBars = activeJob.GetExecutionBars()
                    .Where(bar => string.Equals(bar.Symbol.ToString(), engineSymbol, StringComparison.Ordinal))
                    .OrderBy(bar => bar.Timestamp)
                    .ToList();
                executionDtos = executionBars.Select(bar => BarDto.FromBar(bar, executionTimeframe)).ToList();
            }

            // Signal bars are used only at the native timeframe and when ChartSettingsMatch
            // accepts the effective settings against the job's settings.
            if (matchesPersistedTimeframe && ChartSettingsMatch(effectiveChartSettings, activeJob.ChartSettings))
            {
                IReadOnlyList<BarDto>? persistedSignalBars = await resultSerializer.LoadSignalBarsAsync(
                    jobId,
                    primaryInstrument.Id,
                    primaryInstrument.DataResolution,
                    null,
                    toTime);
                // Persisted signal bars are preferred over in-memory ones. Either kind is
                // converted back to DTOs using the execution timeframe before projection.
                List<Bar> signalBars = persistedSignalBars is not null && persistedSignalBars.Count > 0
                    ? PriceChartProjector.RestoreStoredBars(persistedSignalBars, (string?)null)
                    : activeJob.GetSignalBars()
                        .Where(bar => string.Equals(bar.Symbol.ToString(), engineSymbol, StringComparison.Ordinal))
                        .OrderBy(bar => bar.Timestamp)
                        .ToList();
                // With no signal bars, control continues to the execution-bar projection below.
                if (signalBars.Count > 0)
                {
                    List<BarDto> signalDtos = FilterBarsByRange(
                        PriceChartProjector.ProjectStoredSignalBars(
                            signalBars.Select(bar => BarDto.FromBar(bar, executionTimeframe)),
                            effectiveChartSettings,
                            ResolveSignalAlignment(executionBars)),
                        fromTime,
                        toTime);
                    ChartIndicatorBuildResult signalIndicators = TryBuildPersistedChartIndicators(
                        resultSerializer, jobId, primaryInstrument, signalDtos, offset, limit, indicatorDeclarations, null);
                    return BuildBarsResponse(signalDtos, signalIndicators, offset, limit, indicatorDeclarations);
                }
            }

            if (executionBars.Count > 0)
            {
                List<Bar> bars;
                try
                {
                    // Restores the execution bars at the requested timeframe using the
                    // instrument's data feed. A BarRestoreException here becomes a 400.
                    bars = PriceChartProjector.RestoreStoredBars(executionDtos, timeframe, primaryInstrument.DataFeedId);
                }
                catch (WalkForwardAudit.BarRestoreException exception)
                {
                    return Results.BadRequest(new ErrorResponse { Error = exception.Message });
                }

                // The full projected list is kept unfiltered, because live indicator building
                // below receives it rather than the range-filtered dtos.
                List<BarDto> projectedDtos = PriceChartProjector.PreservePersistedSymbols(
                    PriceChartProjector.Project(bars, effectiveChartSettings),
                    executionDtos);
                List<BarDto> dtos = FilterBarsByRange(projectedDtos, fromTime, toTime);
                // Persisted indicators are used only when the timeframe is native and the settings
                // are identical to the job's. Otherwise they are rebuilt from the execution bars
                // through the plugin loader, using the instrument's trading schedule.
                ChartIndicatorBuildResult chartIndicators = matchesPersistedTimeframe && effectiveChartSettings == activeJob.ChartSettings
                    ? TryBuildPersistedChartIndicators(
                        resultSerializer, jobId, primaryInstrument, dtos, offset, limit, indicatorDeclarations, null)
                    : BuildLiveChartIndicators(
                        pluginLoader,
                        indicatorDeclarations,
                        ResolveTradingSchedule(scheduleStore, primaryInstrument),
                        primaryInstrument.Id,
                        executionBars,
                        projectedDtos);
                return BuildBarsResponse(dtos, chartIndicators, offset, limit, indicatorDeclarations);
            }
        }

        // Reached for history jobs, including a finished in-memory job whose execution bar list
        // was empty. A running job has null history and skips this branch.
        if (history is not null && primaryInstrument is not null)
        {
            try
            {
                // This paged path does not require the settings to equal the stored ones.
                // Indicators are served from storage only when they are equal; otherwise they are
                // reported as unavailable.
                if (!fromTime.HasValue && !toTime.HasValue && matchesPersistedTimeframe &&
                    effectiveChartSettings.ChartType == PriceChartType.Candlestick)
                {
                    PersistedBarPage? page = await resultSerializer.LoadBarsPageAsync(
                        jobId,
                        primaryInstrument.Id,
                        primaryInstrument.DataResolution,
                        offset,
                        limit);
                    if (page is not null && page.TotalCount > 0)
                    {
                        ChartIndicatorBuildResult pageIndicators = storedChartSettings == effectiveChartSettings
                            ? TryBuildPersistedChartIndicators(
                                resultSerializer, jobId, primaryInstrument, page.Bars, offset, limit, indicatorDeclarations, page.TotalCount)
                            : UnavailableChartIndicators(indicatorDeclarations, primaryInstrument.Id);
                        return BuildPagedBarsResponse(page.TotalCount, page.Bars, pageIndicators, offset, limit, indicatorDeclarations);
                    }
                }

                IReadOnlyList<BarDto>? persistedBars = await resultSerializer.LoadBarsAsync(
                    jobId,
                    primaryInstrument.Id,
                    primaryInstrument.DataResolution,
                    null,
                    toTime);
                // A history job with no stored bars returns 404.
                if (persistedBars is null || persistedBars.Count <= 0)
                    return Results.NotFound(new ErrorResponse { Error = "Backtest '" + jobId + Localization.Messages.PersistedBarsMissingSuffix() });

                List<Bar> fetchedBars = PriceChartProjector.RestoreStoredBars(persistedBars, timeframe, primaryInstrument.DataFeedId);
                if (matchesPersistedTimeframe && ChartSettingsMatch(effectiveChartSettings, storedChartSettings))
                {
                    IReadOnlyList<BarDto>? persistedSignalBars = await resultSerializer.LoadSignalBarsAsync(
                        jobId,
                        primaryInstrument.Id,
                        primaryInstrument.DataResolution,
                        null,
                        toTime);
                    if (persistedSignalBars is not null && persistedSignalBars.Count > 0)
                    {
                        // The result is not used, but any BarRestoreException it throws reaches
                        // the 400 handler below.
                        PriceChartProjector.RestoreStoredBars(persistedSignalBars, (string?)null);
                        List<BarDto> signalDtos = FilterBarsByRange(
                            PriceChartProjector.ProjectStoredSignalBars(
                                persistedSignalBars,
                                effectiveChartSettings,
                                ResolveSignalAlignment(fetchedBars)),
                            fromTime,
                            toTime);
                        ChartIndicatorBuildResult signalIndicators = TryBuildPersistedChartIndicators(
                            resultSerializer, jobId, primaryInstrument, signalDtos, offset, limit, indicatorDeclarations, null);
                        return BuildBarsResponse(signalDtos, signalIndicators, offset, limit, indicatorDeclarations);
                    }
                }

                List<BarDto> dtos = FilterBarsByRange(
                    PriceChartProjector.PreservePersistedSymbols(
                        PriceChartProjector.Project(fetchedBars, effectiveChartSettings),
                        persistedBars),
                    fromTime,
                    toTime);
                ChartIndicatorBuildResult chartIndicators;
                // Indicator choice: changed settings make them unavailable; the native timeframe
                // reads them from storage; another timeframe with candlesticks resamples from
                // storage, bounded by the last persisted timestamp and toTime; any other case is
                // unavailable.
                if (storedChartSettings != effectiveChartSettings)
                    chartIndicators = UnavailableChartIndicators(indicatorDeclarations, primaryInstrument.Id);
                else if (matchesPersistedTimeframe)
                    chartIndicators = TryBuildPersistedChartIndicators(
                        resultSerializer, jobId, primaryInstrument, dtos, offset, limit, indicatorDeclarations, null);
                else if (effectiveChartSettings.ChartType == PriceChartType.Candlestick)
                    chartIndicators = TryBuildResampledChartIndicators(
                        resultSerializer,
                        jobId,
                        primaryInstrument,
                        dtos,
                        offset,
                        limit,
                        indicatorDeclarations,
                        persistedBars.Max(bar => bar.Timestamp),
                        toTime);
                else
                    chartIndicators = UnavailableChartIndicators(indicatorDeclarations, primaryInstrument.Id);
                return BuildBarsResponse(dtos, chartIndicators, offset, limit, indicatorDeclarations);
            }
            catch (WalkForwardAudit.BarRestoreException exception)
            {
                return Results.BadRequest(new ErrorResponse { Error = exception.Message });
            }
            catch (Exception exception)
            {
                // Any other failure in the history branch returns a Problem result carrying the
                // exception message.
                return Results.Problem($"Failed to load persisted chart data: {exception.Message}");
            }
        }

        // Proxying happens only when the router enables it and the tracker knows the job as a
        // "backtest", compared without regard to case.
        if (workerRouter.ShouldProxyCatalogs)
        {
            RemoteJobInfo? remote = remoteJobTracker.GetJobInfo(jobId);
            if (remote is not null && string.Equals(remote.JobType, "backtest", StringComparison.OrdinalIgnoreCase))
            {
                using RemoteWorkerClient? client = workerClientFactory.CreateClientForSafetyOrCleanup(remote.WorkerName, true);
                // The raw requested instrument id and filters are forwarded, not the ones resolved
                // locally. A null client or a null response falls through to the 404.
                if (client is not null)
                {
                    BacktestBarsResponse? remoteBars = await client.GetBacktestChartBarsAsync(
                        remote.RemoteJobId,
                        requestedInstrumentId,
                        dataSource,
                        priceOverride,
                        timeframe,
                        fromTime,
                        toTime,
                        offset,
                        limit);
                    if (remoteBars is not null)
                        return Results.Ok(remoteBars);
                }
            }
        }

        // Reached when neither local data nor a remote worker produced bars.
        return Results.NotFound(new ErrorResponse { Error = "Backtest '" + jobId + "' does not exist." });
    }
}
