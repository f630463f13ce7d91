/*
 * Registers four HTTP endpoints: market data coverage, repair job status, backtest cost estimation
 * and execution capacity. The coverage endpoint turns its query strings into a coverage query and
 * asks DataCoverageService for per-symbol results. When a LiveTradingService can be resolved, it
 * then copies the newest matching repair job onto each symbol. The estimate endpoint reads its
 * body by hand with the app's configured JSON options, so malformed JSON or a null body returns
 * 400 with an error code. Validation exceptions from the coverage and estimate services also
 * become 400 responses that carry their error code.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Services.RestApiCatalogue;
using WELVORO.Api.ViewModels;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Endpoints;

public static class DataCapacityV2Endpoints
{
    public static IEndpointRouteBuilder MapDataCapacityV2Endpoints(this IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);
        app.MapGet("/api/v1/data/coverage", (string? feed, string? account, string? symbols, string? resolution,
                DataCoverageService service, IServiceProvider services, CancellationToken cancellationToken) =>
            {
                try
                {
                    var query = DataCoverageService.ParseQuery(feed, account, symbols, resolution);
                    var result = service.GetCoverage(query, cancellationToken);
                    // The service is resolved optionally rather than injected. When it is not
                    // registered, activeJobs is null and coverage is returned without any repair
                    // fields filled in.
                    var activeJobs = services.GetService<LiveTradingService>()?.GetMarketDataRepairJobs();
                    if (activeJobs is not null)
                        foreach (var symbol in result.Symbols)
                        {
                            // A job matches when its provider equals the feed and its resolution
                            // equals the result's, both case-insensitively. The account must be
                            // blank, or equal the job's numeric account id (formatted in invariant
                            // culture) or its account code. The tickers parsed from both symbols
                            // must also agree. Among matching jobs, the one with the latest
                            // NextAttemptUtc is used.
                            var job = activeJobs.Where(job => string.Equals(job.Request.ProviderId, result.Feed, StringComparison.OrdinalIgnoreCase)
                                    && (string.IsNullOrWhiteSpace(result.Account)
                                        || result.Account == job.Request.AccountId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                        || result.Account == job.Request.AccountCode)
                                    && string.Equals(WELVORO.Core.Models.Symbol.Parse(job.Request.HistoricalSymbol).Ticker, WELVORO.Core.Models.Symbol.Parse(symbol.Symbol).Ticker, StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(job.Request.Resolution, result.Resolution, StringComparison.OrdinalIgnoreCase))
                                .OrderByDescending(job => job.NextAttemptUtc).FirstOrDefault();
                            if (job is null)
                                continue;
                            symbol.RepairStatus = job.Status.ToString();
                            symbol.RepairAttempts = job.Attempts;
                            symbol.RepairExplanation = job.LastError;
                            // Succeeded and Failed count as finished, so those jobs show no next
                            // repair time. Every other status keeps NextAttemptUtc.
                            symbol.NextRepairUtc = job.Status is not (MarketDataRepairStatus.Succeeded or MarketDataRepairStatus.Failed)
                                ? job.NextAttemptUtc : null;
                        }
                    return Results.Ok(result);
                }
                catch (DataCoverageValidationException ex)
                {
                    return Results.BadRequest(new ErrorResponse { Error = ex.Message, ErrorCode = ex.ErrorCode });
                }
            })
            .Produces<DataCoverageResponse>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest);
        // Jobs are listed with the most recently updated first, and ties are broken by the newest
        // creation time. Unlike coverage, this endpoint requires LiveTradingService to be
        // resolvable.
        app.MapGet("/api/v1/data/repair/status", (LiveTradingService service) =>
                Results.Ok(service.GetMarketDataRepairJobs()
                    .OrderByDescending(job => job.UpdatedUtc)
                    .ThenByDescending(job => job.CreateUtc)))
            .Produces<IReadOnlyList<MarketDataRepairJob>>();
        app.MapPost("/api/v1/data-capacity/backtests/estimate", async (HttpRequest request, IOptions<JsonOptions> jsonOptions, BacktestEstimateService service, CancellationToken cancellationToken) =>
            {
                BacktestRequest? body;
                // Deserializing through the type info from the configured serializer options
                // applies the same naming and converters as the rest of the API. The as-cast gives
                // null if the result is not a BacktestRequest.
                try { body = await JsonSerializer.DeserializeAsync(request.Body, jsonOptions.Value.SerializerOptions.GetTypeInfo(typeof(BacktestRequest)), cancellationToken).ConfigureAwait(false) as BacktestRequest; }
                catch (JsonException ex) { return Results.BadRequest(new ErrorResponse { Error = "Invalid request JSON: " + ex.Message, ErrorCode = ErrorCodes.ValidationFailed }); }
                // A body holding the JSON literal null deserializes to null and is reported the
                // same way as a missing body.
                if (body is null) return Results.BadRequest(new ErrorResponse { Error = "Request body is required.", ErrorCode = ErrorCodes.ValidationFailed });
                try { return Results.Ok(service.Estimate(body, cancellationToken)); }
                catch (BacktestEstimateValidationException ex) { return Results.BadRequest(new ErrorResponse { Error = ex.Message, ErrorCode = ex.ErrorCode }); }
            })
            .Accepts<BacktestRequest>("application/json")
            .WithRestContract(false, true)
            .Produces<BacktestEstimateResponse>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest);
        // When the includeListener query parameter is absent, it defaults to true.
        app.MapGet("/api/v1/execution/capacity", async (bool? includeListener, ExecutionCapacityService service, CancellationToken cancellationToken) =>
                Results.Ok(await service.GetCapacityAsync(includeListener ?? true, cancellationToken).ConfigureAwait(false)))
            .Produces<ExecutionCapacityResponse>();
        return app;
    }
}
