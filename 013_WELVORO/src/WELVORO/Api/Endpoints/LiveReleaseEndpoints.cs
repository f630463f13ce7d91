/*
 * Exposes the prepare and abort actions of a live release on LiveTradingService, callable only
 * over loopback. Each handler checks IsLoopback first and answers a bare 403 otherwise, so the
 * service is never invoked for remote callers. A returned checkpoint is written as JSON, and known
 * failures become 409 problem results with an action-specific title.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Endpoints;

/// <summary>
/// Loopback-only live-release prepare and abort routes.
/// </summary>
internal static partial class LiveReleaseEndpoints
{
    public static async System.Threading.Tasks.Task<IResult> PrepareAsync(HttpContext httpContext,
        WELVORO.Api.Services.LiveTradingService service, System.Threading.CancellationToken ct)
    {
        Microsoft.AspNetCore.Http.IResult result;
        if (IsLoopback(httpContext))
        {
            try
            {
                // ConfigureAwait(false) lets the continuation run without the captured context;
                // the result is built from the awaited value alone.
                LiveReleaseCheckpoint value = await service.PrepareReleaseAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
                // Serializes through the generated metadata in WelvoroJsonSerializerContext
                // rather than by reflection.
                result = Results.Json(value, WELVORO.Api.Serialization.WelvoroJsonSerializerContext.Default.LiveReleaseCheckpoint);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is InvalidDataException || ex is TimeoutException)
            {
                // Invalid state, invalid data or a timeout during prepare all give 409; any other
                // exception propagates.
                result = Results.Problem(ex.Message, null, 409, "live_release_prepare_failed");
            }
        }
        else
        {
            // Remote callers get a 403 with no body.
            result = Results.StatusCode(403);
        }
        return result;
    }

    public static async System.Threading.Tasks.Task<IResult> AbortAsync(HttpContext httpContext,
        WELVORO.Api.Services.LiveTradingService service, System.Threading.CancellationToken ct)
    {
        Microsoft.AspNetCore.Http.IResult result;
        if (IsLoopback(httpContext))
        {
            try
            {
                LiveReleaseCheckpoint value = await service.AbortReleaseAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
                result = Results.Json(value, WELVORO.Api.Serialization.WelvoroJsonSerializerContext.Default.LiveReleaseCheckpoint);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is TimeoutException)
            {
                // Abort maps only invalid state and timeouts; unlike prepare, an
                // InvalidDataException here is not caught and propagates.
                result = Results.Problem(ex.Message, null, 409, "live_release_abort_failed");
            }
        }
        else
        {
            result = Results.StatusCode(403);
        }
        return result;
    }
}
