/*
 * Registers PUT and GET routes on a caller-supplied route group that store and read market depth
 * for a sandbox through ManualForwardTestService. Both handlers report a null service result as
 * not found for the sandbox, and use MapFailure to turn exceptions into HTTP results.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;

namespace WELVORO.Api.Endpoints;

public static partial class ManualForwardV2Endpoints
{
    public static RouteGroupBuilder MapManualForwardV2Endpoints(this RouteGroupBuilder group)
    {
        group.MapPut("/{sandboxId}/market-depth", async Task<IResult> (
            string sandboxId,
            ManualForwardMarketDepthRequest request,
            ManualForwardTestService service,
            CancellationToken cancellationToken) =>
        {
            // A missing body is rejected before the service is called, with the InvalidArgument
            // error code.
            if (request is null)
                return Results.BadRequest(new ErrorResponse { Error = "Request body must not be empty.", ErrorCode = ManualForwardErrorCode.InvalidArgument });

            try
            {
                var response = await service.SetMarketDepthAsync(sandboxId, request, cancellationToken);
                return response is null
                    ? NotFound(sandboxId)
                    : Results.Ok(response);
            }
            catch (Exception ex) when (MapFailure(ex) is { } result)
            {
                // Only reached when MapFailure returns a result; a null from MapFailure makes the
                // exception filter false, so the exception keeps propagating.
                return result;
            }
        });

        group.MapGet("/{sandboxId}/market-depth/{instrumentId}", async Task<IResult> (
            string sandboxId,
            string instrumentId,
            ManualForwardTestService service,
            CancellationToken cancellationToken) =>
        {
            try
            {
                var response = await service.GetMarketDepthAsync(sandboxId, instrumentId, cancellationToken);
                // A null result is reported against the sandbox id, even when the missing piece is
                // the instrument.
                return response is null
                    ? NotFound(sandboxId)
                    : Results.Ok(response);
            }
            catch (Exception ex) when (MapFailure(ex) is { } result)
            {
                return result;
            }
        });

        // Returning the same group lets callers keep chaining registrations.
        return group;
    }
}
