using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace WELVORO.Api.Endpoints;

/// <summary>
/// Replay-side manual forward-test endpoints: participants, history,
/// replay-again, decisions, drawings, bar and indicator previews and preflight.
/// Every handler runs through <see cref="Run"/> so not-found error codes and
/// mapped failures share one response shape.
/// </summary>
public static partial class ManualForwardReplayEndpoints
{
    public static void MapManualForwardReplayEndpoints(this IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // Add a participant to a session; a missing body is a 400, an unknown
        // session a 404.
        app.MapPost(Localization.Messages.DVd(), async (string sessionId, ManualForwardStrategyRequest request, ManualForwardTestService service, CancellationToken ct) =>
        {
            // A null request is rejected before Run, so the service is never called for it.
            if (request is null)
            {
                return BadRequest(Localization.Messages.FDp());
            }

            return await Run(async () =>
            {
                var response = await service.AddParticipantAsync(sessionId, request, ct);
                // The service signals an unknown session with a null result rather than by
                // throwing.
                return response is null ? SessionNotFound(sessionId) : Results.Ok(response);
            });
        });

        // Remove a participant from a session; 404 when the session is unknown.
        app.MapDelete(Localization.Messages.DVE(), (string sessionId, string participantId, string reason, ManualForwardTestService service, CancellationToken ct) =>
            Run(async () =>
            {
                // A null result means the session is unknown. Not-found codes the service throws
                // are turned into a 404 by Run.
                var response = await service.RemoveParticipantAsync(sessionId, participantId, reason, ct);
                return response is null ? SessionNotFound(sessionId) : Results.Ok(response);
            }));

        app.MapGet(Localization.Messages.DVe(), ListAsync);

        // GET /api/manual-forward-test/{sessionId}/history -- 404 when
        // sessionId is unknown.
        app.MapGet("/api/manual-forward-test/{sessionId}/history", (string sessionId, ManualForwardTestService service, CancellationToken ct) =>
            Run(async () =>
            {
                var snapshot = await service.GetHistoryAsync(sessionId, ct);
                return snapshot is null ? ReplayNotFound(sessionId) : Results.Ok(snapshot);
            }));

        // DELETE /api/manual-forward-test/{sessionId}/history -- 404 when
        // sessionId is unknown.
        app.MapDelete("/api/manual-forward-test/{sessionId}/history", (string sessionId, ManualForwardTestService service, CancellationToken ct) =>
            Run(async () => await service.DeleteHistoryAsync(sessionId, ct)
                ? Results.Ok(new DeletedResponse { Deleted = true })
                : ReplayNotFound(sessionId)));

        // Replay a stored session again; answers 202 with the new session's
        // location, or 404 when the source session is unknown.
        app.MapPost(Localization.Messages.DVf(), (string sessionId, ManualForwardTestService service, CancellationToken ct) =>
            Run(async () =>
            {
                var response = await service.ReplayAgainAsync(sessionId, ct);
                return response is null
                    ? ReplayNotFound(sessionId)
                    : Results.Accepted(Localization.Messages.FDP() + response.SessionId, response);
            }));

        // GET /api/manual-forward-test/{sessionId}/decisions -- 404 when
        // sessionId is unknown.
        app.MapGet("/api/manual-forward-test/{sessionId}/decisions", (string sessionId, ManualForwardTestService service, CancellationToken ct) =>
            Run(async () =>
            {
                var snapshot = await service.GetDecisionsAsync(sessionId, ct);
                return snapshot is null ? ReplayNotFound(sessionId) : Results.Ok(snapshot);
            }));

        // PUT /api/manual-forward-test/{sessionId}/decisions -- operator
        // override; 400 without a body, 404 when sessionId is unknown.
        app.MapPut("/api/manual-forward-test/{sessionId}/decisions", async (string sessionId, ManualForwardDecisionRequest request, ManualForwardTestService service, CancellationToken ct) =>
        {
            if (request is null)
            {
                return BadRequest(Localization.Messages.FDs());
            }

            return await Run(async () =>
            {
                var snapshot = await service.SetDecisionAsync(sessionId, request, ct);
                return snapshot is null ? ReplayNotFound(sessionId) : Results.Ok(snapshot);
            });
        });

        // GET /api/manual-forward-test/{sessionId}/drawings -- returns the
        // persisted drawings; 404 when sessionId is unknown.
        app.MapGet("/api/manual-forward-test/{sessionId}/drawings", (string sessionId, ManualForwardTestService service, CancellationToken ct) =>
            Run(async () =>
            {
                var snapshot = await service.GetDrawingsAsync(sessionId, ct);
                return snapshot is null ? ReplayNotFound(sessionId) : Results.Ok(snapshot);
            }));

        // PUT /api/manual-forward-test/{sessionId}/drawings -- body is the raw
        // drawings JSON; replaces the stored drawings, 404 when sessionId is
        // unknown.
        app.MapPut("/api/manual-forward-test/{sessionId}/drawings", async (
            string sessionId,
            HttpRequest httpRequest,
            ManualForwardTestService service,
            CancellationToken ct) =>
            await Run(async () =>
            {
                using var doc = await System.Text.Json.JsonDocument.ParseAsync(httpRequest.Body, cancellationToken: ct);
                // The element is cloned because the document is disposed when this scope ends, and
                // a RootElement read afterwards would point into returned buffers. The clone stays
                // valid while the service stores it.
                var drawings = doc.RootElement.Clone();
                var snapshot = await service.SetDrawingsAsync(sessionId, drawings, ct);
                return snapshot is null ? ReplayNotFound(sessionId) : Results.Ok(snapshot);
            }));

        // The call is wrapped in Run so that not-found codes and mapped failures thrown by
        // DeclareIndicatorsAsync get the shared response shape.
        app.MapPost(Localization.Messages.DVH(), (string sessionId, string participantId, ManualForwardDeclaredIndicatorsRequest request, ManualForwardTestService service, CancellationToken ct) =>
            Run(() => DeclareIndicatorsAsync(service, sessionId, participantId, request, ct)));

        // Bar preview for a chart before a session is bound.
        app.MapGet(Localization.Messages.DVh(), (
            string provider,
            string symbol,
            string timeframe,
            string exchange,
            string assetClass,
            DateTime? endUtc,
            int? count,
            ManualForwardTestService service,
            CancellationToken ct) =>
            Run(async () => Results.Ok(await service.GetPreviewBarsAsync(provider, symbol, timeframe, exchange, assetClass, endUtc, count, ct))));

        // Indicator preview; malformed or missing bodies are a 400.
        app.MapPost(Localization.Messages.DVI(), async (HttpRequest httpRequest, ManualForwardTestService service, CancellationToken ct) =>
        {
            ManualForwardPreviewIndicatorsRequest? request;
            try
            {
                // The body is read by hand rather than bound as a parameter, so malformed JSON
                // becomes a 400 carrying the parser's message instead of escaping as an unhandled
                // exception.
                request = await JsonSerializer.DeserializeAsync<ManualForwardPreviewIndicatorsRequest>(httpRequest.Body, WelvoroJsonOptions.KeepInitializerDefaults, ct);
            }
            catch (JsonException exception)
            {
                // The parser's message is appended so the client sees where the JSON broke.
                return BadRequest(Localization.Messages.FDQ() + exception.Message);
            }

            // Deserialization yields null when the body is the JSON literal null.
            if (request is null)
            {
                return BadRequest(Localization.Messages.FDq());
            }

            return await Run(async () => Results.Ok(await service.GetPreviewIndicatorsAsync(request, ct)));
        });

        // Declared-indicators preview; the body must carry a backtest object.
        app.MapPost(Localization.Messages.DVi(), async (HttpRequest httpRequest, ManualForwardTestService service, CancellationToken ct) =>
        {
            ManualForwardDeclaredIndicatorsPreviewRequest? request;
            try
            {
                request = await JsonSerializer.DeserializeAsync<ManualForwardDeclaredIndicatorsPreviewRequest>(httpRequest.Body, WelvoroJsonOptions.KeepInitializerDefaults, ct);
            }
            catch (JsonException exception)
            {
                return BadRequest(Localization.Messages.FDR() + exception.Message);
            }

            // Anything but a JSON object fails this test, including null, an array, a string or an
            // absent property. None of these reach the service.
            if (request is null || request.Backtest.ValueKind != JsonValueKind.Object)
            {
                return BadRequest(Localization.Messages.FDr());
            }

            return await Run(async () => Results.Ok(await service.GetPreviewDeclaredIndicatorsAsync(request, ct)));
        });

        // Preflight check; an empty body falls back to a default request.
        app.MapPost(Localization.Messages.DVJ(), async (HttpRequest httpRequest, ManualForwardTestService service, CancellationToken ct) =>
        {
            ManualForwardPreflightRequest? request;
            try
            {
                request = await JsonSerializer.DeserializeAsync<ManualForwardPreflightRequest>(httpRequest.Body, WelvoroJsonOptions.KeepInitializerDefaults, ct);
            }
            catch (JsonException exception)
            {
                return BadRequest(Localization.Messages.FDS() + exception.Message);
            }

            // The request is null only when the body is the literal null. That case runs with a
            // freshly constructed request.
            return await Run(async () => Results.Ok(await service.PreflightAsync(request ?? new ManualForwardPreflightRequest(), ct)));
        });
    }

    /// <summary>
    /// Runs a handler body and turns known failures into uniform responses. Any other exception is
    /// rethrown.
    /// </summary>
    private static async Task<IResult> Run(Func<Task<IResult>> action)
    {
        try
        {
            // Only failures thrown inside the action are mapped here. The 400 checks in the
            // handlers run before Run and return directly.
            return await action();
        }
        catch (ManualForwardRequestException exception) when (exception.ErrorCode is ManualForwardErrorCode.SessionNotFound
                                                              or ManualForwardErrorCode.BacktestNotFound)
        {
            // Promote not-found error codes to a 404 with a stable ErrorCode
            // envelope so the client can branch on the code rather than
            // scraping the message string.
            return Microsoft.AspNetCore.Http.Results.NotFound(new ErrorResponse
            {
                Error = exception.Message,
                ErrorCode = exception.ErrorCode,
            });
        }
        // Any other failure the shared mapper recognises gets its envelope.
        catch (Exception exception) when (ManualForwardV2Endpoints.MapFailure(exception) is { } mapped)
        {
            return mapped;
        }
    }
}
