/*
 * Serves live strategy session and catalog requests as result-returning handlers. The session
 * handlers delegate to LiveTradingService: a false reset result becomes 404 and any thrown
 * exception becomes 400 with its message. Each catalog handler first checks
 * LocalExecutionWorkerRouter.ShouldProxyCatalogs. When it is set, the handler builds a retrying
 * client for the configured worker, answers 503 if none is configured, and otherwise forwards a
 * GET whose response ToProxyResult converts. When it is not set, the handler answers from the
 * local catalog service.
 */
using WELVORO.Api.Endpoints;
using WELVORO.Api.Mcp;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Alpaca;
using WELVORO.Binance;
using WELVORO.CTrader;
using WELVORO.InteractiveBrokers;
using WELVORO.Licensing.Client;
using WELVORO.Simulation;
using WELVORO.Platform.Contracts;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using OpenAPI.Net;
using Microsoft.Extensions.Options;
using Serilog;

public partial class Program
{
    private static async Task<IResult> GetLiveStrategySessions(
        LiveTradingService liveTradingService)
    {
        // The default token is CancellationToken.None, so an aborted request does not cancel the
        // session lookup.
        return Results.Ok(await liveTradingService.GetSessionsAsync(default));
    }

    private static async Task<IResult> ResetLiveStrategySessionIds(
        LiveTradingService liveTradingService,
        string sessionId,
        CancellationToken cancellationToken)
    {
        try
        {
            // A false result means no session has this id, so it maps to 404 rather than to an
            // error.
            if (!await liveTradingService.ResetSessionSimulationStateAsync(sessionId, cancellationToken))
            {
                return Results.NotFound(new ErrorResponse
                {
                    Error = $"Live session '{sessionId}' was not found."
                });
            }

            return Results.Ok(new IdResetResponse
            {
                Id = sessionId,
                Reset = true
            });
        }
        catch (Exception exception)
        {
            // This catch takes every exception type, including OperationCanceledException from the
            // request token, and turns its message into a 400 response.
            return Results.BadRequest(new ErrorResponse
            {
                Error = exception.Message
            });
        }
    }

    private static async Task<IResult> GetChartIndicatorCatalog(
        ChartIndicatorCatalogService chartIndicatorCatalogService,
        LocalExecutionWorkerRouter localExecutionWorkerRouter,
        RemoteWorkerClientFactory remoteWorkerClientFactory)
    {
        if (localExecutionWorkerRouter.ShouldProxyCatalogs)
        {
            // The client is created per request and disposed by the using declaration when the
            // handler returns, after the proxied response has been awaited.
            using var remoteWorkerClient = remoteWorkerClientFactory.CreateClient(
                localExecutionWorkerRouter.WorkerName,
                enableRetries: true);

            // A null client means the factory has no configuration for this worker name, which the
            // handler reports as a 503.
            if (remoteWorkerClient is null)
            {
                return Results.Problem(
                    $"Worker '{localExecutionWorkerRouter.WorkerName}' is not configured.",
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            // The path is relative to the worker, so the worker must expose a matching
            // chart-indicator-catalog GET route.
            return ToProxyResult(
                await remoteWorkerClient.ProxyGetAsync("chart-indicator-catalog", default));
        }

        return Results.Ok(chartIndicatorCatalogService.GetCatalog());
    }

    private static async Task<IResult> GetTradingSystemCatalog(
        TradingSystemsService tradingSystemsService,
        LocalExecutionWorkerRouter localExecutionWorkerRouter,
        RemoteWorkerClientFactory remoteWorkerClientFactory)
    {
        if (localExecutionWorkerRouter.ShouldProxyCatalogs)
        {
            using var remoteWorkerClient = remoteWorkerClientFactory.CreateClient(
                localExecutionWorkerRouter.WorkerName,
                enableRetries: true);

            if (remoteWorkerClient is null)
            {
                return Results.Problem(
                    $"Worker '{localExecutionWorkerRouter.WorkerName}' is not configured.",
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            // The request is forwarded to the worker's trading-systems route, and its response is
            // converted the same way as the indicator catalog's.
            return ToProxyResult(
                await remoteWorkerClient.ProxyGetAsync("trading-systems", default));
        }

        return Results.Ok(tradingSystemsService.GetCatalog());
    }

    private static async Task<IResult> GetTradingSystemExamples(
        TradingSystemsService tradingSystemsService,
        LocalExecutionWorkerRouter localExecutionWorkerRouter,
        RemoteWorkerClientFactory remoteWorkerClientFactory,
        string id,
        string name,
        string mode,
        int? limit,
        CancellationToken cancellationToken)
    {
        if (localExecutionWorkerRouter.ShouldProxyCatalogs)
        {
            using var remoteWorkerClient = remoteWorkerClientFactory.CreateClient(
                localExecutionWorkerRouter.WorkerName,
                enableRetries: true);

            if (remoteWorkerClient is null)
            {
                return Results.Problem(
                    $"Worker '{localExecutionWorkerRouter.WorkerName}' is not configured.",
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            // The name value is sent as systemType and mode as systemVersion. Each is
            // percent-escaped, so "a b" becomes "a%20b".
            var queryString = $"systemType={Uri.EscapeDataString(name)}&systemVersion={Uri.EscapeDataString(mode)}";
            // The id is escaped as a path segment, so a "/" in it becomes "%2F" instead of
            // splitting the route.
            return ToProxyResult(
                await remoteWorkerClient.ProxyGetAsync($"trading-system-examples/{Uri.EscapeDataString(id)}?{queryString}", default));
        }

        try
        {
            // A missing limit becomes int.MaxValue, which imposes no practical cap on the number
            // of examples.
            return Results.Ok(await tradingSystemsService.GetExamplesAsync(id, name, mode, limit ?? int.MaxValue, cancellationToken));
        }
        catch (KeyNotFoundException exception)
        {
            // An unknown id or system from the service surfaces as 404.
            return Results.NotFound(new ErrorResponse { Error = exception.Message });
        }
        catch (ArgumentException exception)
        {
            // ArgumentNullException and ArgumentOutOfRangeException derive from ArgumentException,
            // so they also land here as 400.
            return Results.BadRequest(new ErrorResponse { Error = exception.Message });
        }
        catch (InvalidOperationException exception)
        {
            // ObjectDisposedException derives from InvalidOperationException, so it is also
            // reported as 503.
            return Results.Problem(exception.Message, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }
}
