/*
 * HTTP handlers that write and delete chart drawings through ChartDrawingSyncStore and push the
 * resulting record to WebSocket clients via NotifyAsync only when the store reports a real change.
 * Store validation failures arrive as ChartDrawingValidationException and become an
 * invalid-request response; any other exception from the store or notifier is not caught here.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;

namespace WELVORO.Api.Endpoints;

public static partial class ChartDrawingSyncEndpoints
{
    public static async Task<IResult> PutAsync(
        string id,
        ChartDrawingPutRequest? request,
        ChartDrawingSyncStore store,
        CancellationToken cancellationToken,
        WebSocketHandler notifier)
    {
        if (request is null)
        {
            // A null body is rejected before the store is touched.
            return Invalid(Localization.Messages.eDs());
        }

        try
        {
            var (record, changed) = await store.PutAsync(id, request, cancellationToken).ConfigureAwait(false);
            // Notification is awaited before the response is returned, and an unchanged put still
            // returns 200 with the stored record.
            if (changed)
            {
                await NotifyAsync(notifier, record).ConfigureAwait(false);
            }

            return Results.Ok(record);
        }
        catch (ChartDrawingValidationException exception)
        {
            return Invalid(exception.Message);
        }
    }

    public static async Task<IResult> DeleteAsync(
        string id,
        DateTimeOffset? timestamp,
        string? scope,
        ChartDrawingSyncStore store,
        CancellationToken cancellationToken,
        WebSocketHandler notifier)
    {
        try
        {
            // The timestamp and scope are passed on as given; how they affect deletion is decided
            // by the store.
            var (record, deleted) = await store
                .DeleteAsync(id, timestamp, scope, cancellationToken)
                .ConfigureAwait(false);
            // A record with deleted set to false still returns 200 without notifying; only a null
            // record gives 404.
            if (record is not null)
            {
                if (deleted)
                {
                    await NotifyAsync(notifier, record).ConfigureAwait(false);
                }

                return Results.Ok(record);
            }

            return Results.NotFound(new ErrorResponse { Error = Localization.Messages.FcY() + id + Localization.Messages.DUP() });
        }
        catch (ChartDrawingValidationException exception)
        {
            return Invalid(exception.Message);
        }
    }
}
