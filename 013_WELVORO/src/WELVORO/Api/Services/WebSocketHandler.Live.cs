/*
 * Relays each live message unchanged to every connected socket through BroadcastToAllAsync,
 * returning that broadcast's task. Nothing here filters by session or symbol, so every client gets
 * every depth, market-by-order, trade-print, order-flow and feed-health update.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class WebSocketHandler
{
    // The live depth service's broadcasts (LiveMarketDepthService).
    public Task BroadcastLiveDepthAsync(LiveDepthWsMessage message) => BroadcastToAllAsync(message);

    public Task BroadcastLiveMarketByOrderAsync(LiveMarketByOrderWsMessage message) => BroadcastToAllAsync(message);

    public Task BroadcastLiveTradePrintsAsync(LiveTradePrintsWsMessage message) => BroadcastToAllAsync(message);

    public Task BroadcastLiveOrderFlowAsync(LiveOrderFlowWsMessage message) => BroadcastToAllAsync(message);
}

public sealed partial class WebSocketHandler
{
    /// <summary>A running live session's feed health (LiveTradingService.PublishFeedHealth).</summary>
    public Task BroadcastLiveFeedHealthAsync(LiveFeedHealthWsMessage message) => BroadcastToAllAsync(message);
}
