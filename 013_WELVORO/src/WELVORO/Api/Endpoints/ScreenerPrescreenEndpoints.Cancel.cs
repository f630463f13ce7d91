/*
 * Cancels a prescreen run: 200 with a cancelling message when the service finds the run, 404 when
 * it does not.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.Screener.Prescreen;

namespace WELVORO.Api.Endpoints;

public static partial class ScreenerPrescreenEndpoints
{
    private static IResult CancelRun(string runId, ScreenerPrescreenService svc) =>
        svc.CancelRun(runId)
            ? Results.Ok(new MessageResponse { Message = "Prescreen run cancelling" })
            : Results.NotFound(new ErrorResponse("Prescreen run not found"));
}
