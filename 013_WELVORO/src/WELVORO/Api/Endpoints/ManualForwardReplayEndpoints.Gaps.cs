/*
 * Supplies the manual-forward replay handlers for listing and declaring indicators, and the error
 * answers they share. A missing body gives 400 with the invalid-argument code. A null result from
 * the service gives 404 naming the session.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;

namespace WELVORO.Api.Endpoints;

public static partial class ManualForwardReplayEndpoints
{
    /// <summary>The stored replays, newest first.</summary>
    private static async Task<IResult> ListAsync(ManualForwardTestService service, CancellationToken ct) =>
        Results.Ok(await service.ListHistoryAsync(ct));

    private static async Task<IResult> DeclareIndicatorsAsync(
        ManualForwardTestService service,
        string sessionId,
        string participantId,
        ManualForwardDeclaredIndicatorsRequest request,
        CancellationToken ct)
    {
        // A null body is refused before the service is called, so the service never receives a
        // null request.
        if (request is null)
            return BadRequest("Request body must not be empty.");
        var declared = await service.DeclareIndicatorsAsync(sessionId, participantId, request, ct);
        return declared is null ? SessionNotFound(sessionId) : Results.Ok(declared);
    }

    private static IResult BadRequest(string message) =>
        Results.BadRequest(new ErrorResponse { Error = message, ErrorCode = ManualForwardErrorCode.InvalidArgument });

    private static IResult SessionNotFound(string sessionId) =>
        Results.NotFound(new ErrorResponse { Error = "No manual-forward session with id '" + sessionId + "'.", ErrorCode = ManualForwardErrorCode.SessionNotFound });

    /// <summary>
    /// Carries the same SessionNotFound code as a missing session, so only the message text tells
    /// the two apart.
    /// </summary>
    private static IResult ReplayNotFound(string sessionId) =>
        Results.NotFound(new ErrorResponse { Error = "No manual-forward replay with id '" + sessionId + "'.", ErrorCode = ManualForwardErrorCode.SessionNotFound });
}
