using WELVORO.Api.Models;
using WELVORO.Api.Services;

namespace WELVORO.Api.Endpoints;

public static partial class ChartDrawingSyncEndpoints
{
    private static IResult Invalid(string message) => Results.BadRequest(new ErrorResponse { Error = message });

    private static Task NotifyAsync(WebSocketHandler notifier, ChartDrawingRecord record) =>
        notifier.BroadcastToAllAsync(new ChartDrawingChangedWsMessage { Drawing = record });
}
