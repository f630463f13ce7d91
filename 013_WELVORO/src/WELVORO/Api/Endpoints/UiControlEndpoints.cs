/*
 * Exposes a node's UI control service as HTTP routes. The command, catalog and state routes call
 * UiControlService directly and turn its UiControlDisabledException into a 403 with a fixed
 * message; the command route also maps ArgumentException to a 400. The logs and execute routes
 * instead pack their inputs into a JsonObject and pass it, with a command name, to
 * InvokeMountedAsync. The framework injects the service into each handler.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WELVORO.Api.Endpoints;

public static partial class UiControlEndpoints
{
    /// <summary>
    /// Extension method that registers all five routes on the app in one call during startup.
    /// </summary>
    public static void MapUiControlEndpoints(this WebApplication app)
    {
        // A null app is rejected here, before the first MapPost call uses it.
        ArgumentNullException.ThrowIfNull(app);

        // The body is bound to UiInvokeCommandRequest, and the result of InvokeAsync is returned
        // as a 200 JSON response.
        app.MapPost("/api/ui/commands", async ([FromBody] UiInvokeCommandRequest request, UiControlService service) =>
            {
                try
                {
                    return Results.Ok(await service.InvokeAsync(request));
                }
                catch (UiControlDisabledException)
                {
                    // The disabled check lives in the service, so each direct handler repeats this
                    // 403 mapping; exception types not listed here are not caught and propagate.
                    return Results.Json(new ErrorResponse { Error = "UI command API is disabled on this node." }, statusCode: StatusCodes.Status403Forbidden);
                }
                catch (ArgumentException ex)
                {
                    // Validation failures from the service reach the caller as a 400 carrying the
                    // exception message.
                    return Results.BadRequest(new ErrorResponse { Error = ex.Message });
                }
            })
            .WithName("InvokeUiCommand")
            .WithTags("UI Control")
            .WithSummary("Invoke a generic mounted UI command envelope")
            .Produces<UiCommandResult>(StatusCodes.Status200OK)
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status403Forbidden);

        // Catalog reads are synchronous, and only the disabled case is mapped here, so an
        // ArgumentException would not become a 400.
        app.MapGet("/api/ui/commands/catalog", (UiControlService service) =>
            {
                try
                {
                    return Results.Ok(service.GetCatalog());
                }
                catch (UiControlDisabledException)
                {
                    return Results.Json(new ErrorResponse { Error = "UI command API is disabled on this node." }, statusCode: StatusCodes.Status403Forbidden);
                }
            })
            .WithName("GetUiCommandCatalog")
            .WithTags("UI Control")
            .WithSummary("Get the mounted UI command catalog")
            .Produces<UiCommandCatalogResponse>(StatusCodes.Status200OK)
            .Produces<ErrorResponse>(StatusCodes.Status403Forbidden);

        // Returns the service's state snapshot, with the same disabled-to-403 mapping as the
        // catalog route.
        app.MapGet("/api/ui/state", (UiControlService service) =>
            {
                try
                {
                    return Results.Ok(service.GetCurrentState());
                }
                catch (UiControlDisabledException)
                {
                    return Results.Json(new ErrorResponse { Error = "UI command API is disabled on this node." }, statusCode: StatusCodes.Status403Forbidden);
                }
            })
            .WithName("GetUiState")
            .WithTags("UI Control")
            .WithSummary("Get the current redacted UI state snapshot")
            .Produces<UiStateResponse>(StatusCodes.Status200OK)
            .Produces<ErrorResponse>(StatusCodes.Status403Forbidden);

        // Filters come from the query string, and any that are omitted go into the object as JSON
        // nulls. Paging defaults to limit 100 and offset 0, so /api/ui/logs?level=error sends
        // level "error", limit 100, offset 0 and null source, token and category. The values are
        // not range-checked here.
        app.MapGet("/api/ui/logs", async (string? source, string? level, string? token, string? category, UiControlService service, int limit = 100, int offset = 0) =>
                await InvokeMountedAsync(service, "logs.list", new JsonObject
                {
                    ["source"] = source,
                    ["level"] = level,
                    ["token"] = token,
                    ["category"] = category,
                    ["limit"] = limit,
                    ["offset"] = offset
                }))
            .WithName("GetUiLogs")
            .WithTags("UI Control")
            .WithSummary("Get live backend, desktop, and full UI logs")
            .Produces<UiCommandResult>(StatusCodes.Status200OK)
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status403Forbidden);

        app.MapPost("/api/ui/commands/execute", async (string? commandId, string? route, JsonElement args, UiControlService service) =>
            {
                // args is bound from the body, while commandId and route come from the query. A
                // body that is an array, string, number or null is rejected before dispatch.
                if (args.ValueKind != JsonValueKind.Object)
                {
                    return Results.BadRequest(new ErrorResponse { Error = "Field 'args' must be a JSON object when provided." });
                }

                // GetRawText followed by JsonNode.Parse turns the read-only JsonElement into a
                // separate JsonNode, so it can be placed inside the new JsonObject.
                return await InvokeMountedAsync(service, "commands.invokeCatalog", new JsonObject
                {
                    ["commandId"] = commandId,
                    ["route"] = route,
                    ["args"] = JsonNode.Parse(args.GetRawText())
                });
            })
            .WithName("ExecuteUiControlLegacy")
            .WithTags("UI Control")
            .WithSummary("Dispatch a route-scoped UI command")
            .Accepts<JsonElement>("application/json")
            .Produces<UiCommandResult>(StatusCodes.Status200OK)
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status403Forbidden);
    }
}
