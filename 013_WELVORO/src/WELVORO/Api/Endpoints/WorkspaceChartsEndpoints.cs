/*
 * Exposes put and delete handlers for per-workspace chart layouts, which delegate storage to a
 * chart store and announce changes to all WebSocket clients with a message naming the workspace.
 * Validation failures raised by the store become the same Invalid result in both handlers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Http;

namespace WELVORO.Api.Endpoints;

public static partial class WorkspaceChartsEndpoints
{
    /// <summary>
    /// Creates or replaces the chart layout for the given workspace id.
    /// Broadcasts a change WS frame when the stored layout changed so every connected terminal re-fetches.
    /// </summary>
    public static async Task<IResult> HandlePutAsync(
        string workspaceId,
        WorkspaceChartsPutRequest? request,
        WorkspaceChartsStore store,
        WebSocketHandler webSocketHandler,
        CancellationToken cancellationToken)
    {
        // A null body is rejected before the store is called.
        if (request == null)
        {
            return Invalid("Request body must be a WorkspaceChartsPutRequest object.");
        }

        try
        {
            // An unchanged put still returns 200 with the record but sends no frame.
            var (record, changed) = await store.PutAsync(workspaceId, request, cancellationToken).ConfigureAwait(false);
            if (changed)
            {
                await webSocketHandler.BroadcastToAllAsync(
                        new WorkspaceChartsChangedWsMessage { WorkspaceId = workspaceId })
                    .ConfigureAwait(false);
            }
            return Results.Ok(record);
        }
        catch (WorkspaceChartsValidationException ex)
        {
            return Invalid(ex.Message);
        }
    }

    public static async Task<IResult> HandleDeleteAsync(
        string workspaceId,
        string? version,
        WorkspaceChartsStore store,
        WebSocketHandler webSocketHandler,
        CancellationToken cancellationToken)
    {
        try
        {
            // The optional version goes to the store as its last argument, and a false result from
            // the store becomes 404 with no broadcast.
            var deleted = await store.DeleteAsync(workspaceId, cancellationToken, version).ConfigureAwait(false);
            if (!deleted)
            {
                return Results.NotFound(new ErrorResponse
                {
                    Error = $"Workspace '{workspaceId}' not found."
                });
            }

            // Unlike put, every successful delete broadcasts, since a removal always changes what
            // clients see.
            await webSocketHandler.BroadcastToAllAsync(
                    new WorkspaceChartsChangedWsMessage { WorkspaceId = workspaceId })
                .ConfigureAwait(false);
            return Results.NoContent();
        }
        catch (WorkspaceChartsValidationException ex)
        {
            // Validation errors from the store map to the same Invalid result as in put.
            return Invalid(ex.Message);
        }
    }
}
