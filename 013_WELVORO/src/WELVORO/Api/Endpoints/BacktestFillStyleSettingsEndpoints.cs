/*
 * Handles updates to the backtest fill-style defaults by passing the body to the store and
 * returning what it saved. A missing body and a failed validation are both answered with 400 and
 * the ValidationFailed code.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Http;

namespace WELVORO.Api.Endpoints;

/// <summary>Backtest fill-style default settings.</summary>
public static class BacktestFillStyleSettingsEndpoints
{
    public static async Task<IResult> UpdateAsync(BacktestFillStyleSettingsDto? body, BacktestFillStyleSettingsStore store, CancellationToken ct)
    {
        if (body is null) return Results.BadRequest(new ErrorResponse { Error = "Request body required.", ErrorCode = ErrorCodes.ValidationFailed });
        try
        {
            return Results.Ok(await store.SaveAsync(body, ct).ConfigureAwait(false));
        }
        catch (FillStyleDefaultsValidationException ex)
        {
            // Only this exception type maps to 400, and other failures propagate.
            return Results.BadRequest(new ErrorResponse { Error = ex.Message, ErrorCode = ErrorCodes.ValidationFailed });
        }
    }
}
