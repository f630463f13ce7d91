/*
 * Shared helpers for the live-fleet routes: building the session overview, turning domain
 * exceptions into HTTP error results, and reading JSON bodies through source-generated type info.
 * Handlers pass their work to HandleAsync and read bodies with ReadBodyAsync or
 * ReadOptionalBodyAsync. Failures from those readers are thrown as LiveFleetRequestException,
 * which HandleAsync then maps to an error result.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using WELVORO.Api.Services.Notifications;
using Microsoft.AspNetCore.Http;

namespace WELVORO.Api.Endpoints;

/// <summary>
/// HTTP surface for the live trading fleet.
/// </summary>
public static partial class LiveFleetEndpoints
{
    /// <summary>
    /// Builds the multi-session live trading overview: the session list plus
    /// the most recent alert per session taken from the alert sources.
    /// </summary>
    private static async Task<LiveSessionOverviewResponse> BuildSessionOverviewAsync(
        LiveTradingService service,
        SentAlertService sentAlerts,
        CancellationToken cancellationToken)
    {
        var statuses = await service.GetSessionsAsync(cancellationToken).ConfigureAwait(false);
        var alertSourceInfo = service.GetAlertSourceInfo();

        // Session ids are matched exactly, with case counted, when alerts are joined to sessions.
        var lastAlertBySessionId = new Dictionary<string, WELVORO.Api.Models.SentAlertDto?>(
            StringComparer.Ordinal);
        var sources = await sentAlerts.SourcesAsync(statuses, alertSourceInfo, cancellationToken).ConfigureAwait(false);

        // When two sources report the same session id, the later source's alert replaces the
        // earlier one; a source with no alert adds nothing.
        foreach (var source in sources)
        {
            var lastAlert = source.LastAlert;
            if (lastAlert is not null)
                lastAlertBySessionId[source.SessionId] = lastAlert;
        }

        // Sessions with no alert entry get a null Alert, and the order of rows follows the order
        // of the statuses.
        var overview = new LiveSessionOverviewResponse
        {
            RetrievedAtUtc = DateTime.UtcNow,
            Sessions = statuses.Select(status => new LiveSessionOverviewRow
            {
                SessionId = status.SessionId,
                Broker = status.Broker,
                Symbol = status.Symbol,
                Algorithm = status.Algorithm,
                AccountId = status.AccountId,
                Paused = status.Paused,
                Alert = lastAlertBySessionId.TryGetValue(status.SessionId, out var alert) ? alert : null
            }).ToList()
        };

        return overview;
    }

    /// <summary>
    /// Only the three exception types below are converted; any other exception propagates out of
    /// the handler unchanged.
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> HandleAsync(Func<Task<Microsoft.AspNetCore.Http.IResult>> handler)
    {
        try
        {
            return await handler().ConfigureAwait(false);
        }
        catch (LiveFleetRequestException ex)
        {
            return Error(ex.StatusCode, ex.ErrorCode, ex.Message);
        }
        catch (TradingSettingsValidationException ex)
        {
            return Error(ex.StatusCode, ex.ErrorCode, ex.Message);
        }
        catch (WELVORO.Api.Security.ProfessionalTierRequiredException ex)
        {
            // The tier exception gets its own result builder instead of the shared Error helper.
            return WELVORO.Api.Security.CustomerReleaseMode.ProfessionalTierRequiredResult(ex.Message);
        }
    }

    internal static async Task<T> ReadBodyAsync<T>(HttpContext context, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> jsonTypeInfo)
        where T : class
    {
        var body = await ReadOptionalBodyAsync(context, jsonTypeInfo).ConfigureAwait(false);
        // A body that deserializes to null, such as the JSON literal null, is treated the same as
        // no body.
        return body ?? throw new LiveFleetRequestException(400, "invalid_request", "Request body is required.");
    }

    internal static async Task<T?> ReadOptionalBodyAsync<T>(HttpContext context, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> jsonTypeInfo)
        where T : class
    {
        // With no length, or a length of 0, and a body stream that can't be read, there is nothing
        // to parse.
        if (context.Request.ContentLength is null or 0 && !context.Request.Body.CanRead)
            return null;

        // An explicit zero length means no body even when the stream is readable; a missing length
        // with a readable stream, as in chunked requests, still goes on to be parsed.
        if (context.Request.ContentLength == 0)
            return null;

        try
        {
            // Deserialization observes RequestAborted rather than the handler's token.
            return await System.Text.Json.JsonSerializer.DeserializeAsync(context.Request.Body, jsonTypeInfo, context.RequestAborted).ConfigureAwait(false);
        }
        catch (Microsoft.AspNetCore.Http.BadHttpRequestException ex)
        {
            // The server's own status code is kept, for instance 413 when the body is too large,
            // while the error code is set to invalid_request.
            throw new LiveFleetRequestException(ex.StatusCode, "invalid_request", "Invalid request body: " + ex.Message);
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new LiveFleetRequestException(400, "invalid_request", "Invalid request body: " + ex.Message);
        }
    }
}
