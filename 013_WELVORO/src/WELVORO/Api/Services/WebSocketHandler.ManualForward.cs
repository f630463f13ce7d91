using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class WebSocketHandler
{
    /// <summary>A manual-forward session's status, whenever it changes.</summary>
    public Task BroadcastManualForwardAsync(string sessionId, ManualForwardStatusWsMessage message) =>
        BroadcastToAllAsync(message);
}
