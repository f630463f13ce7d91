namespace WELVORO.Api.Services;

public sealed partial class WebSocketHandler
{
    /// <summary>
    /// A screener's update; the terminals keep no per-screener subscription here, so every open
    /// socket receives it and keeps what its screener id names.
    /// </summary>
    public Task BroadcastToScreenerAsync<T>(string screenerId, T message) => BroadcastToAllAsync(message);
}
