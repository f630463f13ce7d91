/*
 * Maps session-lifecycle HTTP calls (stop, remove, restart, remove an observed chart and trigger
 * an action) onto the live trading service. Each handler uses the injected service or falls back
 * to the shared static instance, makes one service call and turns its outcome into a status code.
 * A missing session always gives 404 with the same prefix, id and suffix message. Tier failures
 * become the tier-required result, and the two listed InvalidOperationException subtypes become
 * 409.
 */
using System.Text.Json;

using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using WELVORO.Core.Licensing;

using Microsoft.AspNetCore.Http.HttpResults;

namespace WELVORO.Api;

public partial class Program
{
    internal static async Task<Microsoft.AspNetCore.Http.IResult> StopLiveSessionAsync(string id, LiveTradingService? liveTradingService = null)
    {
        var service = liveTradingService ?? _liveTradingService;
        // A false result means no session with this id, so the handler answers 404.
        var stopped = await service.StopSessionAsync(id);
        return stopped
            ? Microsoft.AspNetCore.Http.Results.Ok(new IdStatusResponse { Id = id, Status = SessionStoppedStatus })
            : Microsoft.AspNetCore.Http.Results.NotFound(new ErrorResponse { Error = SessionNotFoundPrefix + id + SessionNotFoundSuffix });
    }

    internal static async Task<Microsoft.AspNetCore.Http.IResult> RemoveLiveSessionAsync(string id, LiveTradingService? liveTradingService = null)
    {
        var service = liveTradingService ?? _liveTradingService;
        var removed = await service.RemoveSessionAsync(id);
        return removed
            ? Microsoft.AspNetCore.Http.Results.Ok(new IdStatusResponse { Id = id, Status = SessionRemovedStatus })
            : Microsoft.AspNetCore.Http.Results.NotFound(new ErrorResponse { Error = SessionNotFoundPrefix + id + SessionNotFoundSuffix });
    }

    internal static async Task<Microsoft.AspNetCore.Http.IResult> RestartLiveSessionAsync(
        string id,
        LiveSessionRestartRequest? request,
        LiveTradingService? liveTradingService = null)
    {
        var service = liveTradingService ?? _liveTradingService;
        try
        {
            // A null request sends a null recovery override and null recovery options.
            // CancellationToken.None means this call gives no way to cancel the restart.
            var restarted = await service.RestartSessionAsync(id, request?.RecoveryModeOverride, CancellationToken.None, recoveryOptions: request);
            return restarted
                ? Microsoft.AspNetCore.Http.Results.Ok(new IdStatusResponse { Id = id, Status = SessionRestartingStatus })
                : Microsoft.AspNetCore.Http.Results.NotFound(new ErrorResponse { Error = SessionNotFoundPrefix + id + SessionNotFoundSuffix });
        }
        catch (ProfessionalTierRequiredException ex)
        {
            // Restarting can hit the professional-tier check, and that failure is reported in the
            // same way as a portfolio start.
            return CustomerReleaseMode.ProfessionalTierRequiredResult(ex.Message);
        }
        catch (InvalidOperationException ex) when (
            ex is LiveReleaseRecoveryBlocksStartException
                or LiveConfirmationChangedException)
        {
            return Microsoft.AspNetCore.Http.Results.Conflict(new ErrorResponse { Error = ex.Message });
        }
    }

    internal static async Task<Microsoft.AspNetCore.Http.IResult> RemoveObservedChartAsync(
        string id,
        string? observedAt,
        LiveTradingService? liveTradingService = null,
        CancellationToken cancellationToken = default)
    {
        var service = liveTradingService ?? _liveTradingService;
        // observedAt must match the exact ISO format, and a null or malformed value fails here
        // with 400. The style flags treat a value without a zone as UTC and return a UTC DateTime.
        if (!DateTime.TryParseExact(observedAt, DateTimeOffsetUtcParsing.Iso8601Format,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var observedAtUtc))
        {
            return Microsoft.AspNetCore.Http.Results.BadRequest(new ErrorResponse { Error = LiveChartInvalidChangesError });
        }

        // The service compares the parsed timestamp with the session's current observation, so a
        // stale client value gives ObservationChanged rather than a removal.
        var removal = await service.RemoveObservedChartAsync(id, observedAtUtc, cancellationToken);
        switch (removal)
        {
            case LiveTradingService.ObservedChartRemoval.Removed:
                return Microsoft.AspNetCore.Http.Results.Ok(new IdStatusResponse { Id = id, Status = SessionRemovedStatus });
            case LiveTradingService.ObservedChartRemoval.NotFound:
                return Microsoft.AspNetCore.Http.Results.NotFound(new ErrorResponse { Error = SessionNotFoundPrefix + id + SessionNotFoundSuffix });
            // 412 Precondition Failed carries a machine-readable error code so clients can tell a
            // changed observation from other failures.
            case LiveTradingService.ObservedChartRemoval.ObservationChanged:
                return Microsoft.AspNetCore.Http.Results.Json(
                    new ErrorResponse
                    {
                        Error = LiveObservationChangedMessage,
                        ErrorCode = LiveObservationChangedErrorCode
                    },
                    statusCode: 412);
            // Sessions that do not support observation removal give 409 with their own error code.
            case LiveTradingService.ObservedChartRemoval.UnsupportedSession:
                return Microsoft.AspNetCore.Http.Results.Conflict(new ErrorResponse
                {
                    Error = LiveObservationUnsupportedLocalSessionMessage,
                    ErrorCode = LiveObservationUnsupportedErrorCode
                });
            // Any other enum value, including one added later, falls through to 503.
            default:
                return Microsoft.AspNetCore.Http.Results.Json(
                    new ErrorResponse
                    {
                        Error = LiveChartUnsupportedMessage
                    },
                    statusCode: 503);
        }
    }

    internal static async Task<Microsoft.AspNetCore.Http.IResult> TriggerLiveSessionActionAsync(
        string id,
        LiveSessionActionRequest request,
        LiveTradingService? liveTradingService = null)
    {
        var service = liveTradingService ?? _liveTradingService;
        // A null, empty or whitespace ActionId is rejected before the service is called.
        if (string.IsNullOrWhiteSpace(request.ActionId))
            return Microsoft.AspNetCore.Http.Results.BadRequest(new ErrorResponse { Error = LiveSessionActionIdRequiredError });

        try
        {
            var response = await service.TriggerSessionActionAsync(id, request);
            // A null response means the session id is unknown, while a non-null but not accepted
            // response returns 400 with the response itself as the body.
            if (response == null)
                return Microsoft.AspNetCore.Http.Results.NotFound(new ErrorResponse { Error = SessionNotFoundPrefix + id + SessionNotFoundSuffix });
            return response.Accepted
                ? Microsoft.AspNetCore.Http.Results.Ok(response)
                : Microsoft.AspNetCore.Http.Results.BadRequest(response);
        }
        catch (ProfessionalTierRequiredException ex)
        {
            // Only tier failures are caught here; any other exception from the action propagates.
            return CustomerReleaseMode.ProfessionalTierRequiredResult(ex.Message);
        }
    }
}
