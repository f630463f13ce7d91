/*
 * Exposes HTTP endpoints that check a Binance connection, list symbols, download the security
 * master and start bulk price downloads. Each handler builds a Binance configuration from the app
 * options plus the request, then uses a short-lived BinanceDataService that is disposed when the
 * handler or task finishes. Connect, symbol and security-master calls run inside the request. Bulk
 * downloads are validated, recorded as a BinanceDownloadJob in a dictionary shared by the handlers
 * registered in one call, and run on a background task that updates the job under a lock. The
 * client gets 202 Accepted with the job id straight away.
 */
using System.Collections.Concurrent;
using WELVORO.Api.Models;
using WELVORO.Api.Services.DataOps;
using WELVORO.Binance;
using WELVORO.Core.Services;
using WELVORO.Core.Configuration;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Endpoints;

/// Minimal-API endpoints that drive downloads through the WELVORO.Binance package.
public static partial class BinanceEndpoints
{
    /// <summary>
    /// Registers all routes under the given prefix. Each call creates its own job dictionary, so
    /// jobs started through one prefix are kept apart from jobs started through another.
    /// </summary>
    public static void MapBinanceEndpoints(this WebApplication app, string prefix = "/api/binance")
    {
        // Captured by the route lambdas below. It lives as long as the app and is keyed by job id
        // with exact, case-sensitive matching.
        var downloadJobs = new ConcurrentDictionary<string, BinanceDownloadJob>(StringComparer.Ordinal);

        app.MapPost($"{prefix}/connect", async (
            BinanceConnectionApiRequest? request,
            IOptions<WelvoroConfiguration> options,
            ILoggerFactory loggerFactory,
            CancellationToken cancellationToken) =>
        {
            return await ConnectAsync(request, options, loggerFactory, cancellationToken);
        });

        // POST reads connection settings from the body, and GET below takes only a profile from
        // the query string. Both routes go to the same loader.
        app.MapPost($"{prefix}/symbols", (
            BinanceConnectionApiRequest? request,
            IOptions<WelvoroConfiguration> options,
            ILoggerFactory loggerFactory,
            CancellationToken cancellationToken) =>
        {
            return LoadSymbolsAsync(request, null, options, loggerFactory, cancellationToken);
        });

        app.MapGet($"{prefix}/symbols", (
            string? profile,
            IOptions<WelvoroConfiguration> options,
            ILoggerFactory loggerFactory,
            CancellationToken cancellationToken) =>
        {
            return LoadSymbolsAsync(null, profile, options, loggerFactory, cancellationToken);
        });

        app.MapPost($"{prefix}/download", (
            BinanceDownloadApiRequest request,
            IOptions<WelvoroConfiguration> options,
            ILoggerFactory loggerFactory,
            DataLibraryService library) =>
        {
            try
            {
                // An empty list and a list with any blank entry are both rejected before any other
                // check runs.
                if (request.Symbols.Count == 0 ||
                        request.Symbols.Any(static symbol => string.IsNullOrWhiteSpace(symbol)))
                {
                    return Results.BadRequest(new ErrorResponse { Error = "At least one Binance symbol is required." });
                }

                foreach (var symbol in request.Symbols)
                {
                    // The return value is discarded. This loop only validates each symbol as a
                    // file name, and any ArgumentException it throws is turned into a 400 by the
                    // catch at the end of the handler.
                    CryptoDataPaths.GetFileNameStem(symbol);
                }

                // Parsing ignores case, so "Minute" and "minute" are both accepted. IsDefined
                // rejects numeric strings such as "42" that TryParse would otherwise accept as an
                // enum value.
                if (string.IsNullOrWhiteSpace(request.Resolution) ||
                        !Enum.TryParse(request.Resolution, true, out BinanceDownloadResolution resolution) ||
                        !Enum.IsDefined(resolution))
                {
                    return Results.BadRequest(new ErrorResponse { Error = "Resolution must be one of tick, second, minute, hour, day." });
                }

                var maxDegreeOfParallelism = request.MaxDegreeOfParallelism;
                // Only values from 1 to 4 inclusive get past this check.
                if (maxDegreeOfParallelism < 1 || maxDegreeOfParallelism > 4)
                {
                    return Results.BadRequest(new ErrorResponse { Error = "MaxDegreeOfParallelism must be at least 1." });
                }

                // An omitted FromDate binds to DateTime.MinValue, which is below the Unix epoch,
                // so it is rejected here. A date exactly at the epoch is rejected as well.
                if (request.FromDate <= DateTime.UnixEpoch)
                {
                    return Results.BadRequest(new ErrorResponse { Error = "FromDate is required." });
                }

                if (request.ToDate < request.FromDate)
                {
                    return Results.BadRequest(new ErrorResponse { Error = "ToDate must be greater than or equal to FromDate." });
                }

                // The profile comes from the resolved base URL, not straight from the request. It
                // decides whether tick data is allowed and which provider name the library
                // baseline is stored under.
                string requestedProfile;
                var configuration = BuildConfiguration(options.Value, request);
                requestedProfile = BinanceApiConfiguration.ProfileFromBaseUrl(configuration.ResolveBaseUrl());

                if (requestedProfile == "futures" && resolution == BinanceDownloadResolution.Tick)
                {
                    return Results.BadRequest(new ErrorResponse { Error = "Tick downloads are not available for this Binance profile." });
                }

                // Linking to ApplicationStopping means a host shutdown cancels the download. The
                // request's own token is deliberately not used, so the job keeps running after the
                // HTTP call returns.
                var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(app.Lifetime.ApplicationStopping);
                var job = new BinanceDownloadJob
                {
                    Id = "binance_" + Guid.NewGuid().ToString("N"),
                    Profile = requestedProfile,
                    StartedAt = DateTime.UtcNow,
                    TotalSymbols = request.Symbols.Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                    CancellationSource = cancellationSource
                };
                downloadJobs[job.Id] = job;

                // The baseline is recorded under the job id before the background work starts.
                library.CaptureDownloadBaseline(job.Id, "Binance", request.Resolution, request.Symbols,
                    CryptoDataPaths.GetBinanceProvider(requestedProfile));
                // Fire-and-forget work. Every outcome is written to the job object, because
                // nothing awaits this task.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The service belongs to the background task and is disposed when the
                        // download ends.
                        using var services = new BinanceDataService(configuration, options.Value.DataFolder, loggerFactory);

                        void OnServiceProgressChanged(object? _, BinanceDownloadProgressEvent progress)
                        {
                            // Progress callbacks may arrive while other code reads the job, so
                            // every write to the job goes through a lock on the job instance
                            // itself.
                            lock (job)
                            {
                                // The percentage is based on attempted symbols, not successful
                                // ones. For example, 3 attempted out of 4 gives 75.0. A zero total
                                // gives 0, where dividing would give NaN.
                                job.ProgressPercent = progress.TotalSymbols == 0 ? 0 : 100.0 * progress.AttemptedSymbols / progress.TotalSymbols;
                                job.CurrentSymbol = progress.Symbol;
                                job.CompletedSymbols = progress.CompletedSymbols;
                                job.TotalSymbols = progress.TotalSymbols;
                                job.BarsDownloaded = progress.BarsDownloaded;
                                // Copies the errors so the job keeps its own list, separate from
                                // the one inside the event.
                                job.Errors = progress.Errors.ToList();
                            }
                        }

                        services.ProgressChanged += OnServiceProgressChanged;
                        var result = await services.DownloadAsync(new BinanceDownloadRequest
                        {
                            Symbols = request.Symbols.ToArray(),
                            Resolution = resolution,
                            FromDate = request.FromDate,
                            ToDate = request.ToDate,
                            ResumeIfPossible = request.ResumeIfPossible,
                            MaxDegreeOfParallelism = maxDegreeOfParallelism
                        }, cancellationSource.Token);

                        lock (job)
                        {
                            // Reaching this point means DownloadAsync returned without throwing. A
                            // result whose Success is false still counts as finished, just marked
                            // as having errors.
                            job.Status = result.Success ? "Completed" : "CompletedWithErrors";
                            job.CompletedSymbols = result.SuccessfulSymbols;
                            job.BarsDownloaded = result.TotalBars;
                            job.CompletedAt = DateTime.UtcNow;
                            job.Errors = result.Errors;
                        }
                    }
                    catch (OperationCanceledException) when (cancellationSource.IsCancellationRequested)
                    {
                        lock (job)
                        {
                            job.Status = "Cancelled";
                            job.CompletedAt = DateTime.UtcNow;
                        }
                    }
                    catch (Exception exception)
                    {
                        lock (job)
                        {
                            job.Status = "Faulted";
                            job.Error = exception.Message;
                            job.CompletedAt = DateTime.UtcNow;
                        }
                    }
                    finally
                    {
                        lock (job)
                        {
                            // The job's reference is cleared under the lock before the source is
                            // disposed, so later readers of the job see null rather than a
                            // disposed source.
                            job.CancellationSource = null;
                        }

                        cancellationSource.Dispose();
                    }
                });

                // The Location header points at prefix/downloads/{id}, built from the same prefix
                // the routes were mapped with.
                return Results.Accepted(
                    prefix + "/downloads/" + job.Id,
                    new ProfileDownloadStartContract(job.Id, "started", job.Profile, job.StartedAt));
            }
            catch (ArgumentException exception)
            {
                // Covers ArgumentException from symbol validation and from building the
                // configuration. Other exceptions in the synchronous part of the handler are not
                // caught here.
                return Results.BadRequest(new ErrorResponse { Error = exception.Message });
            }
        });

        app.MapPost($"{prefix}/security-master/download", async (
            BinanceSecurityMasterApiRequest request,
            IOptions<WelvoroConfiguration> options,
            ILoggerFactory loggerFactory,
            SymbolPropertiesDatabase symbolDatabase,
            DataLibraryService library,
            CancellationToken cancellationToken) =>
        {
            try
            {
                var configuration = BuildConfiguration(options.Value, request);
                // Unlike bulk downloads, this runs inside the request and stops if the client's
                // token is cancelled.
                using var service = new BinanceDataService(configuration, options.Value.DataFolder, loggerFactory);
                var result = await service.DownloadSecurityMasterAsync(request.Symbols, cancellationToken);
                // The symbol database is reloaded after the download so it reads the newly written
                // symbol data. The counts in the response are then taken from the returned paths.
                symbolDatabase.Reload();
                return Results.Ok(new BinanceSecurityMasterContract(
                    result.Success,
                    result.SymbolCount,
                    result.SymbolsPath,
                    result.SchedulePath,
                    library.CountSecurityMaster(result.SymbolsPath, result.SchedulePath),
                    service.Profile));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new ErrorResponse { Error = exception.Message });
            }
            catch (Exception exception)
            {
                return Results.Problem("Unable to download Binance security master: " + exception.Message);
            }
        });
    }

    /// <summary>
    /// Connectivity is checked by fetching the full symbol list. Success means the list came back,
    /// and the response reports how many symbols were in it.
    /// </summary>
    private static async Task<IResult> ConnectAsync(
        BinanceConnectionApiRequest? request,
        IOptions<WelvoroConfiguration> options,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        try
        {
            var configuration = BuildConfiguration(options.Value, request);
            using var service = new BinanceDataService(configuration, options.Value.DataFolder, loggerFactory);
            var symbols = await service.GetSymbolsAsync(cancellationToken);
            return Results.Ok(new BinanceConnectContract(true, true, service.Profile, symbols.Count, true));
        }
        catch (ArgumentException exception)
        {
            return Results.BadRequest(new ErrorResponse { Error = exception.Message });
        }
        catch (Exception exception)
        {
            // Any failure other than bad arguments, including network errors, becomes a problem
            // response that includes the exception message.
            return Results.Problem("Unable to connect to Binance: " + exception.Message);
        }
    }

    private static async Task<IResult> LoadSymbolsAsync(
        BinanceConnectionApiRequest? request,
        string? profile,
        IOptions<WelvoroConfiguration> options,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        try
        {
            // When there is no body, which is the GET route, a request is built from the
            // query-string profile so both routes share one configuration path.
            request ??= new BinanceConnectionApiRequest { ProfileId = profile };
            var configuration = BuildConfiguration(options.Value, request);
            using var service = new BinanceDataService(configuration, options.Value.DataFolder, loggerFactory);
            var symbols = await service.GetSymbolsAsync(cancellationToken);
            // Each exchange symbol becomes a contract with fixed market and security-type values.
            // The profile in the contract comes from the service, not from the request.
            return Results.Ok(symbols.Select(symbol => new BinanceSymbolContract(
                    symbol.Symbol,
                    symbol.Pair,
                    symbol.Symbol,
                    symbol.BaseAsset,
                    symbol.QuoteAsset,
                    symbol.Status,
                    symbol.MinQuantity,
                    symbol.QuantityStep,
                    symbol.EffectiveMaximumQuantity,
                    symbol.MaxQuantity,
                    symbol.TickSize,
                    symbol.MinNotional,
                    "binance",
                    "crypto",
                    service.Profile)));
        }
        catch (ArgumentException exception)
        {
            return Results.BadRequest(new ErrorResponse { Error = exception.Message });
        }
        catch (Exception exception)
        {
            return Results.Problem("Unable to load Binance symbols: " + exception.Message);
        }
    }

}
