using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Models;

/// <summary>
/// One price level of a market-by-order book.
/// </summary>
public sealed class LiveMarketByOrderLevelDto
{
    public decimal Price { get; init; }
    public decimal TotalSize { get; init; }
    public int TotalOrders { get; init; }
    public List<LiveBrokerMarketByOrderEntryDto> Orders { get; init; } = [];
}
