/*
 * Hosts the HTTP handlers for live trading sessions as part of the partial Program class. Each
 * handler takes LiveTradingService plus route, query or body values, fills in defaults for missing
 * optional values, calls one service method and maps the result to an HTTP response. A null result
 * means the session is missing and becomes 404, except for the bars preview, which returns 204.
 * Both chart bar handlers serialize with WelvoroJsonSerializer and return raw bytes. The full bars
 * handler also logs timing and turns exceptions into 499 or 502. The handlers share no state.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Api.Services;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;

namespace WELVORO.Api;

public partial class Program
{
    private static async Task<IResult> GetLiveSessionSnapshotAsync(
        LiveTradingService live,
        string id,
        CancellationToken cancellationToken,
        bool? includeLogs = null,
        int? maxLogEntries = null)
    {
        // Logs are included unless the caller passes false; a null maxLogEntries is passed through
        // unchanged for the service to interpret.
        var snapshot = await live.GetSessionDisplaySnapshotAsync(
            id,
            cancellationToken,
            includeLogs: includeLogs ?? true,
            maxLogEntries: maxLogEntries);
        return snapshot == null
            ? Results.NotFound(new ErrorResponse { Error = $"Live session '{id}' was not found." })
            : Results.Ok(snapshot);
    }

    private static async Task<IResult> GetLiveChartBarsPreviewAsync(
        LiveTradingService live,
        string id,
        int? limit,
        CancellationToken cancellationToken)
    {
        // A missing limit becomes 800. An absent preview yields 204 No Content rather than the 404
        // used by the other handlers, so clients see an empty result instead of an error.
        var preview = await live.GetSessionChartBarsPreviewAsync(id, limit ?? 800, cancellationToken);
        if (preview == null)
            return Results.NoContent();

        // Bars are serialized to bytes by WelvoroJsonSerializer instead of Results.Ok's default
        // JSON, so the response body follows that serializer's rules.
        var bytes = WelvoroJsonSerializer.SerializeToUtf8Bytes(preview, null);
        return Results.Bytes(bytes, "application/json");
    }

    private static async Task<IResult> GetLiveChartBarsAsync(
        LiveTradingService live,
        ILoggerFactory loggerFactory,
        string id,
        int? limit,
        DateTime? before,
        CancellationToken cancellationToken,
        string reason)
    {
        var log = loggerFactory.CreateLogger("WELVORO.Api.LiveChartBars");
        var requestedLimit = limit ?? 800;
        // One start time serves all three exit paths, so success, cancellation and failure each
        // log elapsed milliseconds from the same point.
        var startedAt = DateTime.UtcNow;
        log.LogInformation(
            "Live chart bars: starting session={SessionId} limit={Limit} before={Before}",
            id, requestedLimit, before);
        try
        {
            var bars = await live.GetSessionChartBarsAsync(id, before, requestedLimit, cancellationToken, reason);
            var ms = (DateTime.UtcNow - startedAt).TotalMilliseconds;
            // This is logged before the null check, so a missing session still logs a completion
            // with totalCount 0 and an empty hasMoreBefore.
            log.LogInformation(
                "Live chart bars: completed session={SessionId} elapsedMs={ElapsedMs} totalCount={TotalCount} hasMoreBefore={HasMoreBefore}",
                id, ms, bars?.TotalCount ?? 0, bars?.HasMoreBefore);
            if (bars == null)
                return Results.NotFound(new ErrorResponse { Error = $"Live session '{id}' was not found." });

            var bytes = WelvoroJsonSerializer.SerializeToUtf8Bytes(bars, null);
            log.LogInformation(
                "Live chart bars: bytes session={SessionId} size={SizeBytes}",
                id, bytes.Length);
            return Results.Bytes(bytes, "application/json");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            var elapsedMs = (DateTime.UtcNow - startedAt).TotalMilliseconds;
            log.LogInformation(
                "Live chart bars: cancelled session={SessionId} elapsedMs={ElapsedMs}",
                id, elapsedMs);
            // Only cancellation of this request's own token reaches this branch and returns the
            // non-standard 499 status.
            return Results.StatusCode(499);
        }
        catch (Exception ex)
        {
            var elapsedMs = (DateTime.UtcNow - startedAt).TotalMilliseconds;
            log.LogError(ex, "Live chart bars: failed session={SessionId} elapsedMs={ElapsedMs}", id, elapsedMs);
            // Any other exception becomes 502 with its message, including an
            // OperationCanceledException raised while the request token is not cancelled.
            return Results.Json(new ErrorResponse { Error = ex.Message }, statusCode: 502);
        }
    }

    private static async Task<IResult> GetLiveHistoryAsync(
        LiveTradingService live,
        string id,
        DateTime? fromUtc,
        DateTime? toUtc,
        int? maxItems,
        CancellationToken cancellationToken,
        bool? skipBarIndexAlignment = null)
    {
        // A missing maxItems becomes 500. Bar index alignment runs unless the caller explicitly
        // passes true to skip it.
        var history = await live.GetSessionBrokerHistoryAsync(
            id,
            fromUtc,
            toUtc,
            maxItems ?? 500,
            cancellationToken,
            skipBarIndexAlignment ?? false);
        return history == null
            ? Results.NotFound(new ErrorResponse { Error = $"Live session '{id}' was not found." })
            : Results.Ok(history);
    }

    private static async Task<IResult> GetLiveOrderEstimateAsync(
        LiveTradingService live,
        string id,
        LiveOrderEstimateRequest body,
        CancellationToken cancellationToken)
    {
        // The service method is passed as a delegate together with the id and the requested lots,
        // and the helper's IResult is returned unchanged.
        return await WELVORO.Api.Endpoints.LiveOrderEstimateEndpoints.EstimateAsync(
            id,
            body.Lots,
            live.GetOrderEstimateAsync,
            cancellationToken);
    }

    private static async Task<IResult> UpdateLiveSessionFixedMarginAsync(
        LiveTradingService live,
        string id,
        LiveFixedMarginUpdateRequest body,
        CancellationToken cancellationToken)
    {
        try
        {
            var result = await live.UpdateSessionFixedMarginAsync(id, body, cancellationToken);
            return result is null
                ? Results.NotFound(new ErrorResponse { Error = $"Live session '{id}' was not found." })
                : Results.Ok(result);
        }
        catch (WELVORO.Api.Security.ProfessionalTierRequiredException ex)
        {
            // This catch must stay ahead of the general one so that tier failures get their
            // dedicated result instead of a 400.
            return WELVORO.Api.Security.CustomerReleaseMode.ProfessionalTierRequiredResult(ex.Message);
        }
        catch (Exception ex)
        {
            // Any other exception thrown by the update becomes 400 Bad Request carrying the
            // exception message.
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }
}
