/*
 * Registers minimal-API routes that start, poll and cancel background Alpaca historical downloads,
 * list Alpaca symbols, read crypto custody fee activities and write security master files. Every
 * route builds a per-request AlpacaApiConfiguration through BuildAlpacaApiConfiguration, which
 * merges the configured venue settings, optional request overrides and resolved credentials, then
 * uses a short-lived AlpacaDataService or AlpacaClient disposed at the end of the request or job.
 * Download jobs live in one ConcurrentDictionary captured by the route closures: the start route
 * inserts a job, a Task.Run body updates its counters and final status, and the cancel route reads
 * and changes that same job object. Finishing and cancelling a job both lock on the job instance,
 * so status and CompletedAt change together.
 */
using System.Collections.Concurrent;
using WELVORO.Alpaca;
using WELVORO.Api.Models;
using WELVORO.Api.Services.DataOps;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Core.Security;
using WELVORO.Core.Services;
using App.Conversion;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Endpoints;

/// <summary>
/// REST endpoints for the Alpaca data download and security master subsystems.
/// Data type for data: https://docs.alpaca.markets/reference/stockbars
/// Data type for Symbols: https://docs.alpaca.markets/reference/assets-1
/// API Endpoint: https://docs.alpaca.markets/docs/about-market-data-api
/// </summary>
public static partial class AlpacaDataEndpoints
{
    /// <summary>
    /// Example request:
    /// <code>
    /// POST /api/alpaca/download
    /// {
    ///   "symbols": ["AAPL", "MSFT"],
    ///   "resolution": "Daily",
    ///   "fromDate": "2025-01-01",
    ///   "toDate": "2025-06-01",
    ///   "maxDegreeOfParallelism": 4,
    ///   "resumeIfPossible": true
    /// }
    ///
    /// Example response (202 Accepted):
    /// {
    ///   "jobId": "a1b2c3d4...",
    ///   "status": "started",
    ///   "startedAt": "2025-07-01T12:00:00Z"
    /// }
    /// </code>
    /// </summary>
    public static void MapAlpacaDataEndpoints(this WebApplication app, string prefix, bool useCrypto = false)
    {
        // In-memory job store for background download tasks.
        var jobs = new ConcurrentDictionary<string, AlpacaDownloadJob>();

        // Chosen once per mapping from useCrypto. The venue keys the download baseline and
        // assetClass goes into the download request, while BuildAlpacaApiConfiguration gets the
        // same flag separately.
        var venue = useCrypto ? BrokerProtocols.Alpaca.Crypto : BrokerProtocols.Alpaca.Stock;
        var assetClass = useCrypto ? AssetClass.Crypto : AssetClass.Equity;

        // POST /api/alpaca/download — start a background download job
        app.MapPost(prefix + Info.DownloadPath, (AlpacaDownloadApiRequest request, IOptions<WelvoroConfiguration> configOptions, ILoggerFactory loggerFactory) =>
        {
            // Validate request
            if (request.Symbols == null || request.Symbols.Count == 0)
            {
                // A null or empty symbol list is rejected before any configuration or credential
                // work is done.
                return Results.BadRequest(new ErrorResponse { Error = "Symbols must not be empty." });
            }

            // Parsing ignores case, so "daily" and "DAILY" both give Daily. An unknown value
            // returns 400 quoting the raw text.
            if (!Enum.TryParse<AlpacaDownloadResolution>(request.Resolution, ignoreCase: true, out var resolution))
            {
                return Results.BadRequest(new ErrorResponse
                {
                    Error = $"Invalid resolution '{request.Resolution}'."
                });
            }

            var maxDegreeOfParallelism = request.MaxDegreeOfParallelism;
            // Inclusive range 1 to 4: a value of 0 or 5 is rejected, and 4 is the largest number
            // of parallel symbol downloads a job can request.
            if (maxDegreeOfParallelism is < 1 or > 4)
            {
                return Results.BadRequest(new ErrorResponse { Error = "MaxDegreeOfParallelism must be between 1 and 4 (Alpaca rate limit)." });
            }

            // A default DateTime means the field was absent. Equal dates pass, so a single-day
            // range is allowed.
            if (request.FromDate == default || request.ToDate == default || request.ToDate < request.FromDate)
            {
                return Results.BadRequest(new ErrorResponse { Error = "FromDate and ToDate are required, and ToDate must be on or after FromDate." });
            }

            var config = configOptions.Value;
            // Use the same endpoint configuration shape that the Alpaca transport uses.
            AlpacaApiConfiguration alpacaConfig;
            try
            {
                // The request's overrides (demo flag, URLs, feed, keys) are applied here, along
                // with the credential service when one is registered.
                alpacaConfig = BuildAlpacaApiConfiguration(
                    config,
                    request,
                    useCrypto,
                    app.Services.GetService<IBrokerCredentialService>());
            }
            catch (ArgumentException)
            {
                // An ArgumentException raised while building the configuration is answered with
                // the shared invalid-credential response, not with its message.
                return InvalidCredentialRequest();
            }

            // Checked before a job is created, so a missing key or secret never leaves a job
            // record behind.
            if (!alpacaConfig.IsValid)
            {
                return Results.BadRequest(new ErrorResponse { Error = "Alpaca ApiKey and ApiSecret must be configured." });
            }

            // Stock downloads need a resolved feed that maps to a storable feed. Crypto skips this
            // check because it has no stock-feed variants.
            if (!useCrypto && AlpacaStockFeeds.StoreFeedOrNull(alpacaConfig.ResolveMarketDataFeed()) is null)
            {
                return Results.BadRequest(new ErrorResponse { Error = "The selected Alpaca stock market data feed cannot be downloaded." });
            }

            // The "N" format gives 32 hex digits without hyphens, so ids look like "alpaca-"
            // followed by 32 characters.
            var jobId = $"alpaca-{Guid.NewGuid():N}";
            // Linked to ApplicationStopping, so host shutdown cancels running downloads the same
            // way the cancel route does.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(app.Lifetime.ApplicationStopping);

            var job = new AlpacaDownloadJob
            {
                Id = jobId,
                Status = "running",
                StartedAt = DateTime.UtcNow,
                TotalSymbols = request.Symbols.Count,
                Request = request,
                CancellationSource = cts
            };
            // The job is stored before the background task starts, so status and cancel requests
            // can find it at once, even while it is still "running" with zero counts.
            jobs[jobId] = job;

            // Null for crypto and for Tick resolution. Otherwise it is the market folder of the
            // store feed, which is not null for stocks because of the feed check above.
            string? dataSubdirectory = useCrypto || resolution == AlpacaDownloadResolution.Tick
                ? null
                : AlpacaStockFeeds.StoreFeedOrNull(alpacaConfig.ResolveMarketDataFeed()) is { } marketFolder
                    ? AlpacaStockFeeds.MarketFolder(marketFolder)
                    : null;
            // The baseline is taken before the download starts and is keyed by jobId. It receives
            // the raw Resolution string as sent, not the parsed enum.
            app.Services.GetRequiredService<DataLibraryService>().CaptureDownloadBaseline(
                jobId, venue, request.Resolution, request.Symbols, dataSubdirectory);

            // Kick off the download in the background. Captures the logger factory
            // so that per-request DI scopes can be disposed independently.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Created inside the task so the service lives as long as the job and is
                    // disposed when the download ends, whatever the outcome.
                    using var dataService = new AlpacaDataService(alpacaConfig, config.DataFolder, loggerFactory);

                    // Highest attempted count seen so far. Events whose completed plus failed
                    // total is not above it are ignored, so job counters never move backwards;
                    // after an event with 5 attempted, a later one reporting 4 is dropped.
                    var lastReported = 0;
                    System.EventHandler<AlpacaDownloadProgressEvent>? progressHandler = null;
                    progressHandler = (_, progressEvent) =>
                    {
                        var attempted = progressEvent.CompletedSymbols + progressEvent.FailedSymbols;
                        if (attempted <= lastReported)
                        {
                            return;
                        }

                        // Counters are written without the job lock. Readers may see a mix of
                        // counts from adjacent events.
                        lastReported = attempted;
                        job.CompletedSymbols = progressEvent.CompletedSymbols;
                        job.FailedSymbols = progressEvent.FailedSymbols;
                        job.AttemptedSymbols = attempted;
                    };
                    dataService.ProgressChanged += progressHandler;

                    // Receives the parsed resolution and validated parallelism rather than the raw
                    // request values, plus the linked token, so both cancellation paths reach the
                    // download.
                    var result = await dataService.DownloadAsync(
                        new AlpacaDownloadRequest
                        {
                            AssetClass = assetClass,
                            Symbols = request.Symbols,
                            Resolution = resolution,
                            FromDate = request.FromDate,
                            ToDate = request.ToDate,
                            ResumeIfPossible = request.ResumeIfPossible,
                            MaxDegreeOfParallelism = maxDegreeOfParallelism
                        },
                        cts.Token);

                    // Final totals from the result replace the progress values. For example, 8
                    // successes and 2 errors give 10 attempted.
                    job.CompletedSymbols = result.SuccessfulSymbols;
                    job.FailedSymbols = result.Errors.Count;
                    job.AttemptedSymbols = result.SuccessfulSymbols + result.Errors.Count;
                    job.BarsDownloaded = result.TotalBars;
                    job.Errors = result.Errors;
                    job.QuoteDiscards = result.QuoteDiscards;
                    // CompletedAt and Status are set together under the lock that the cancel route
                    // also takes. A cancel either sees the job unfinished and marks it
                    // "cancelling", or sees it finished and leaves it alone.
                    lock (job)
                    {
                        job.CompletedAt = DateTime.UtcNow;
                        job.Status = result.Success ? "completed" : "completed-with-errors";
                    }
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    // The filter only matches when this job's own source was cancelled, by the
                    // cancel route or shutdown. Any other OperationCanceledException falls through
                    // to the generic handler and marks the job failed.
                    lock (job)
                    {
                        job.Status = "cancelled";
                        job.CompletedAt = DateTime.UtcNow;
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is stored on the job for status callers. The full
                    // exception goes to the log below.
                    lock (job)
                    {
                        job.Status = "failed";
                        job.Error = ex.Message;
                        job.CompletedAt = DateTime.UtcNow;
                    }
                    Serilog.Log.Error(ex, "Alpaca download job {JobId} failed", jobId);
                }
                finally
                {
                    // Runs on every exit path. Clearing the reference makes later cancel requests
                    // report the job as finished; a cancel already past that check is covered by
                    // the ObjectDisposedException handler there.
                    cts.Dispose();
                    job.CancellationSource = null;
                }
            });

            // Reports the job as started even though the background task may still be queued.
            // StartedAt matches the value stored on the job.
            var response = new DownloadStartResponse
            {
                JobId = jobId,
                Status = "started",
                StartedAt = job.StartedAt
            };

            // Returns 202 with a Location built from the prefix, the status path and the job id,
            // so clients can poll the status route.
            return Results.Accepted(prefix + Info.DownloadLocationPath + jobId, response);
        });

        // GET /api/alpaca/download/{jobId} — query the status of a download job
        app.MapGet(prefix + Info.DownloadStatusPath, (string jobId) => GetDownloadStatus(jobs, jobId));

        // POST — request cancellation of a running download job
        app.MapPost(prefix + Info.DownloadCancelPath, (string jobId) =>
        {
            // Unknown ids give 404 with the id echoed back.
            if (!jobs.TryGetValue(jobId, out var job))
            {
                return Results.NotFound(new ErrorResponse { Error = $"Download job '{jobId}' was not found." });
            }

            CancellationTokenSource? cancellationSource;
            lock (job)
            {
                // A finished job is not an error: the route returns 200 with the job's final
                // status and a note.
                if (job.CompletedAt.HasValue)
                {
                    return Results.Ok(new DownloadCancelContract(job.Id, job.Status, "Download job has already finished."));
                }

                cancellationSource = job.CancellationSource;
                // The source is cleared in the task's finally block, so a null here also means the
                // job has ended.
                if (cancellationSource == null)
                {
                    return Results.Ok(new DownloadCancelContract(job.Id, job.Status, "Download job has already finished."));
                }

                // Set under the lock so it cannot overwrite a completion status. The background
                // task later replaces it with "cancelled", or with a completion status if the
                // download finished first.
                job.Status = "cancelling";
            }

            try
            {
                // Called outside the job lock. Cancel runs registered token callbacks
                // synchronously on this thread.
                cancellationSource.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The job finished between the status transition and cancellation.
            }

            // Status is read after Cancel, so it is usually "cancelling" but may already be
            // "cancelled" if the task handled cancellation meanwhile.
            return Results.Ok(new DownloadCancelContract(job.Id, job.Status, "Cancellation requested."));
        });

        // GET /api/alpaca/crypto/fees — query Alpaca Trading API custody fee activities.
        app.MapGet(prefix + Info.CryptoFeesPath, (
            DateTime? fromDate,
            DateTime? toDate,
            int? limit,
            IOptions<WelvoroConfiguration> configOptions,
            ILoggerFactory loggerFactory,
            CancellationToken cancellationToken) =>
            GetFeesAsync(
                new AlpacaCryptoFeesApiRequest
                {
                    FromDate = fromDate,
                    ToDate = toDate,
                    Limit = limit ?? 1000
                },
                configOptions.Value,
                loggerFactory,
                cancellationToken,
                app.Services.GetService<IBrokerCredentialService>()));

        // POST /api/alpaca/crypto/fees — explicit request-body variant of the same activity query.
        app.MapPost(prefix + Info.CryptoFeesPath, (
            AlpacaCryptoFeesApiRequest request,
            IOptions<WelvoroConfiguration> configOptions,
            ILoggerFactory loggerFactory,
            CancellationToken cancellationToken) =>
            GetFeesAsync(
                request,
                configOptions.Value,
                loggerFactory,
                cancellationToken,
                app.Services.GetService<IBrokerCredentialService>()));

        // GET /api/alpaca/connection — query Alpaca symbols using Alpaca defaults
        app.MapGet(prefix + Info.SymbolsPath, async (
            IOptions<WelvoroConfiguration> configOptions,
            ILoggerFactory loggerFactory) =>
        {
            // The GET variant passes no request, so BuildAlpacaApiConfiguration treats it as demo
            // mode with no URL, feed or credential overrides.
            try
            {
                var config = configOptions.Value;
                using var dataService = new AlpacaDataService(
                    BuildAlpacaApiConfiguration(config, null, useCrypto, app.Services.GetService<IBrokerCredentialService>()),
                    config.DataFolder,
                    loggerFactory);

                var symbols = await dataService.GetSymbolsAsync();
                // Each symbol string returned by the service is wrapped in its own
                // AlpacaSymbolInfo.
                return Results.Ok(symbols.Select(symbol => new AlpacaSymbolInfo { Symbol = symbol }));
            }
            catch (ArgumentException)
            {
                // Same credential error mapping as the download route, applied here to
                // configuration built inside the try block.
                return InvalidCredentialRequest();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Alpaca symbols request failed");
                // Any other failure becomes a problem response that includes the exception
                // message.
                return Results.Problem("Alpaca query failed: " + ex.Message);
            }
        });

        // POST /api/alpaca/connection — query Alpaca symbols using request overrides
        app.MapPost(prefix + Info.SymbolsPath, async (
            AlpacaConnectionApiRequest request,
            IOptions<WelvoroConfiguration> configOptions,
            ILoggerFactory loggerFactory) =>
        {
            try
            {
                // Unlike the GET route, this one builds its configuration from the request body's
                // overrides.
                var config = configOptions.Value;
                var alpacaConfig = BuildAlpacaApiConfiguration(
                    config,
                    request,
                    useCrypto,
                    app.Services.GetService<IBrokerCredentialService>());
                using var dataService = new AlpacaDataService(
                    alpacaConfig,
                    config.DataFolder,
                    loggerFactory);

                var symbols = await dataService.GetSymbolsAsync();
                return Results.Ok(symbols.Select(symbol => new AlpacaSymbolInfo { Symbol = symbol }));
            }
            catch (ArgumentException)
            {
                return InvalidCredentialRequest();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Alpaca symbols request failed");
                return Results.Problem("Alpaca query failed: " + ex.Message);
            }
        });

        // Status reporting uses the application instance directly and takes no request parameters.
        app.MapGet(prefix + Info.SecurityMasterStatusPath, () => GetSecurityMasterStatus(app));

        // POST /api/alpaca/security-master/download — fetch downloadable Alpaca symbols and write SecurityMaster bootstrap files
        app.MapPost(prefix + Info.SecurityMasterPath, async (
            AlpacaSecurityMasterApiRequest request,
            IOptions<WelvoroConfiguration> configOptions,
            ILoggerFactory loggerFactory) =>
        {
            try
            {
                var config = configOptions.Value;
                var alpacaConfig = BuildAlpacaApiConfiguration(config, request, useCrypto, app.Services.GetService<IBrokerCredentialService>());
                // Checked before any Alpaca call, so missing credentials return 400 instead of a
                // failed download.
                if (!alpacaConfig.IsValid)
                {
                    return Results.BadRequest(new ErrorResponse { Error = "Alpaca ApiKey and ApiSecret must be configured." });
                }
                using var dataService = new AlpacaDataService(
                    alpacaConfig,
                    config.DataFolder,
                    loggerFactory);

                // The request's symbol list is passed through unchanged to the service.
                var result = await dataService.DownloadSecurityMasterAsync(request.Symbols);
                if (result.Success)
                {
                    // Reloaded only on success, so the in-memory symbol properties pick up the
                    // newly written files. A failed run leaves the loaded data untouched.
                    app.Services.GetRequiredService<SymbolPropertiesDatabase>().Reload();
                }

                // Returned with 200 even when result.Success is false. The error field and the
                // counts that DataLibraryService reads from the written paths describe the
                // outcome.
                return Results.Ok(new SecurityMasterFilesContract(
                    result.Success,
                    result.SymbolCount,
                    result.SymbolsPath,
                    result.SchedulePath,
                    result.CorporateActionsFolder,
                    result.Error,
                    app.Services.GetRequiredService<DataLibraryService>().CountSecurityMaster(
                        result.SymbolsPath,
                        result.SchedulePath)));
            }
            catch (ArgumentException)
            {
                return InvalidCredentialRequest();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Alpaca SecurityMaster download failed");
                return Results.Problem("Alpaca SecurityMaster download failed: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Always resolves the crypto venue configuration, whichever venue the calling route was mapped
    /// with. Both fee routes call it, so query-string and body requests behave the same.
    /// </summary>
    private static async Task<IResult> GetFeesAsync(
        AlpacaCryptoFeesApiRequest request,
        WelvoroConfiguration config,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken,
        IBrokerCredentialService? credentials = null)
    {
        try
        {
            var alpacaConfig = BuildAlpacaApiConfiguration(config, request, useCrypto: true, credentials);
            if (!alpacaConfig.IsValid)
            {
                return Results.BadRequest(new ErrorResponse { Error = "Alpaca ApiKey and ApiSecret must be configured." });
            }

            // Default window: with no dates given it covers the 7 days up to now in UTC; with only
            // ToDate it covers the 7 days before that date.
            var toDate = request.ToDate ?? DateTime.UtcNow;
            var fromDate = request.FromDate ?? toDate.AddDays(-7);

            using var client = new AlpacaClient(alpacaConfig, config.DataFolder, loggerFactory);
            // Both ends are sent as Unix milliseconds. A DateTime of Unspecified kind, as model
            // binding usually yields, is treated as local time by the DateTimeOffset constructor.
            var activities = await client.GetCryptoFeeActivitiesAsync(
                new DateTimeOffset(fromDate).ToUnixTimeMilliseconds(),
                new DateTimeOffset(toDate).ToUnixTimeMilliseconds(),
                request.Limit,
                cancellationToken);

            // The two fixed notes tell callers these custody fees come from Alpaca activities and
            // do not appear as fee messages from the live broker.
            return Results.Ok(new AlpacaCryptoFeesContract(
                activities,
                "Custody fees are charged by Alpaca.",
                "They are not recorded as BrokerageMessageType.Fee in WELVORO live broker execution messages."));
        }
        catch (ArgumentException ex)
        {
            // Unlike the other routes, this one returns the ArgumentException message itself in
            // the 400 body. Exceptions other than these two types are not caught here.
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
        catch (AlpacaApiException ex)
        {
            return Results.Problem(ex.Message);
        }
    }

    /// <summary>
    /// Merges configured Alpaca settings for one venue with optional request overrides. The
    /// returned configuration has live and paper URLs set to the same resolved values, so the demo
    /// choice is fixed into it.
    /// </summary>
    internal static AlpacaApiConfiguration BuildAlpacaApiConfiguration(
        WelvoroConfiguration config,
        AlpacaConnectionApiRequest? request,
        bool useCrypto,
        IBrokerCredentialService? credentials = null)
    {
        // With no request, or no IsDemo value, the demo (paper) endpoints are used.
        var isDemo = request?.IsDemo ?? true;
        var alpacaConfig = (config.Alpaca ?? new AlpacaApiConfiguration()).ForVenue(
            useCrypto ? BrokerProtocols.Alpaca.Crypto : BrokerProtocols.Alpaca.Stock);
        var tradingBaseUrl = alpacaConfig.ResolveTradingBaseUrl(isDemo, request?.BaseUrl);
        var marketDataBaseUrl = alpacaConfig.ResolveMarketDataBaseUrl(request?.MarketDataBaseUrl);
        // The configured default feed is replaced by the selection resolved from the data folder
        // before the request's own feed override is considered.
        alpacaConfig.DefaultMarketDataFeed = AlpacaStockFeeds.ResolveSelectedFeed(config.DataFolder, alpacaConfig.DefaultMarketDataFeed);
        var marketDataFeed = alpacaConfig.ResolveMarketDataFeed(isDemo, request?.MarketDataFeed);
        // Crypto data does not have IEX/SIP stock-feed stream variants.
        var marketDataWebSocketUrl = useCrypto || AlpacaStockFeeds.StreamPath(marketDataFeed) is not null
            ? alpacaConfig.ResolveMarketDataWebSocketUrl(isDemo, marketDataFeed, request?.MarketDataWebSocketUrl)
            : null;
        // Three URLs when no market-data stream applies, four otherwise. The list is handed to
        // credential resolution along with the trading URL.
        IReadOnlyList<string> endpointUrls = marketDataWebSocketUrl is null
            ? [tradingBaseUrl, alpacaConfig.ResolveTradingWebSocketUrl(isDemo), marketDataBaseUrl]
            : [tradingBaseUrl, alpacaConfig.ResolveTradingWebSocketUrl(isDemo), marketDataBaseUrl, marketDataWebSocketUrl];
        // The request's key and secret are passed as explicit values alongside the credential
        // service. A null pair leaves both ApiKey and ApiSecret null in the result.
        var credentialPair = BrokerConnectionFactory.ResolveCredentialPair(
            alpacaConfig,
            credentials,
            isDemo,
            tradingBaseUrl,
            request?.ApiKey,
            request?.ApiSecret,
            null,
            endpointUrls);
        // Boolean settings take the request value when present and otherwise keep the configured
        // value. The crypto stream URL always comes from configuration.
        return new AlpacaApiConfiguration
        {
            UseCrypto = useCrypto,
            ApiKey = credentialPair?.ApiKey,
            ApiSecret = credentialPair?.ApiSecret,
            LiveTradingBaseUrl = tradingBaseUrl,
            PaperTradingBaseUrl = tradingBaseUrl,
            LiveTradingWebSocketUrl = alpacaConfig.ResolveTradingWebSocketUrl(isDemo),
            PaperTradingWebSocketUrl = alpacaConfig.ResolveTradingWebSocketUrl(isDemo),
            MarketDataBaseUrl = marketDataBaseUrl,
            LiveMarketDataWebSocketUrl = marketDataWebSocketUrl,
            PaperMarketDataWebSocketUrl = marketDataWebSocketUrl,
            CryptoMarketDataWebSocketUrl = alpacaConfig.CryptoMarketDataWebSocketUrl,
            DefaultMarketDataFeed = marketDataFeed,
            ExactHistoricalSymbols = request?.ExactHistoricalSymbols ?? alpacaConfig.ExactHistoricalSymbols,
            HasSipMarketDataEntitlement = request?.HasSipMarketDataEntitlement ?? alpacaConfig.HasSipMarketDataEntitlement,
            EnableExtendedHours = request?.EnableExtendedHours ?? alpacaConfig.EnableExtendedHours
        };
    }
}
