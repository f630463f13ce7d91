using WELVORO.Api.Services;
using WELVORO.Core.MarketData;
using Xunit;

namespace WELVORO.Tests.LiveCore;

public sealed class LiveMarketDepthRulesTests
{
    /// <summary>
    /// A market-by-order book keeps its first levels and orders a level, numbers the queue from
    /// zero, and counts at least the orders it lists.
    /// </summary>
    [Fact]
    public void Market_by_order_levels_are_capped_and_queued_in_order()
    {
        var levels = new[]
        {
            new MarketByOrderLevel(100m, 9, 1, [new("a", 4, 7), new("b", 3, 8) { IsOwn = true }, new("c", 2, 9)]),
            new MarketByOrderLevel(99m, 5, 1, [new("d", 5, 0)]),
        };

        var built = LiveMarketDepthService.BuildMarketByOrderLevels(levels, levelLimit: 1, orderLimit: 2);

        var level = Assert.Single(built);
        Assert.Equal(100m, level.Price);
        Assert.Equal(3, level.TotalOrders);
        Assert.Equal(["a", "b"], level.Orders.Select(order => order.OrderId));
        Assert.Equal([0, 1], level.Orders.Select(order => order.QueuePriority));
        Assert.True(level.Orders[1].IsOwn);
    }

    /// <summary>
    /// Sellers hit the bid and buyers lift the ask; once the window is full the oldest bar goes,
    /// while the session profile keeps every print of the session.
    /// </summary>
    [Fact]
    public void Order_flow_splits_aggressors_and_evicts_the_oldest_bar()
    {
        var aggregator = new LiveOrderFlowAggregator(
            time => new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0, DateTimeKind.Utc),
            time => DateOnly.FromDateTime(time),
            maxBars: 2);
        var start = new DateTimeOffset(2026, 3, 2, 14, 0, 0, TimeSpan.Zero);
        TradePrint Print(int minute, decimal price, long size, TradeAggressor side) => new()
        {
            SymbolId = 1,
            TimestampUnixMilliseconds = start.AddMinutes(minute).ToUnixTimeMilliseconds(),
            Price = price,
            Size = size,
            Aggressor = side,
        };

        aggregator.Add([Print(0, 10m, 3, TradeAggressor.Sell), Print(0, 11m, 2, TradeAggressor.Buy)]);
        aggregator.Add([Print(1, 10m, 1, TradeAggressor.Buy)]);
        aggregator.Add([Print(2, 12m, 4, TradeAggressor.Sell)]);

        var (bars, profile, _) = aggregator.Snapshot();
        Assert.Equal(4, aggregator.Version);
        Assert.Equal([start.AddMinutes(1).UtcDateTime, start.AddMinutes(2).UtcDateTime], bars.Select(bar => bar.StartUtc));
        Assert.Equal((0m, 4m), (bars[1].AskVolume, bars[1].BidVolume));
        var atTen = profile.Single(level => level.Price == 10m);
        Assert.Equal((3m, 1m), (atTen.BidVolume, atTen.AskVolume));
    }
}
