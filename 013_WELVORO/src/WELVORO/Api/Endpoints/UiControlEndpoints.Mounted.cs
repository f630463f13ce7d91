/*
 * Lets a mounted route run a catalogued UI command through the same service call as the generic
 * command route.
 */
using System.Text.Json.Nodes;
using WELVORO.Api.Models;
using WELVORO.Api.Services;

namespace WELVORO.Api.Endpoints;

public static partial class UiControlEndpoints
{
    /// <summary>Runs a catalogued command by name, with the same 403 and 400 answers as POST /api/ui/commands.</summary>
    private static async Task<IResult> InvokeMountedAsync(UiControlService service, string command, JsonObject args)
    {
        try
        {
            // Packs the route's command and arguments into the request shape the generic route
            // takes.
            return Results.Ok(await service.InvokeAsync(new UiInvokeCommandRequest { Command = command, Args = args }));
        }
        catch (UiControlDisabledException)
        {
            return Results.Json(new ErrorResponse { Error = "UI command API is disabled on this node." }, statusCode: StatusCodes.Status403Forbidden);
        }
        catch (ArgumentException ex)
        {
            // Only disabled-API and argument errors become answers; any other exception
            // propagates.
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }
}
