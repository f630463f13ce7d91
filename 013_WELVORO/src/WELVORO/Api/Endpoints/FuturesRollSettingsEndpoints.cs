/*
 * Checks that a roll-settings body was sent, hands it to FuturesRollSettingsStore.SaveAsync and
 * returns whatever the store returns as a 200 response.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Http;

namespace WELVORO.Api.Endpoints;

/// <summary>
/// Futures roll settings handlers.
/// </summary>
public static class FuturesRollSettingsEndpoints
{
    private static async Task<IResult> SaveAsync(
        FuturesRollSettingsStore store,
        FuturesRollSettingsDto? request,
        CancellationToken cancellationToken)
    {
        if (request is null)
            return Results.BadRequest(new ErrorResponse { Error = "Request body is required", ErrorCode = ErrorCodes.InvalidParameters });

        try
        {
            return Results.Ok(await store.SaveAsync(request, cancellationToken).ConfigureAwait(false));
        }
        catch (FuturesRollSettingsValidationException ex)
        {
            // Validation failures from the store become a 400 with the exception message and the
            // same InvalidParameters code as a missing body. Any other exception propagates.
            return Results.BadRequest(new ErrorResponse { Error = ex.Message, ErrorCode = ErrorCodes.InvalidParameters });
        }
    }
}
