/*
 * Checks that bars fed to the engine one at a time through its live-run entry produce the same
 * fills and final equity as a backtest of a moving-average crossover. It also checks that a
 * simulated book match fills a resting limit order only when the match covers its whole quantity,
 * and that the fill is booked at the matched price.
 */
using SynoVik.MovingAverageCrossover;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine;
using WELVORO.Tests.Engine;
using Xunit;

namespace WELVORO.Tests.ManualForward;

/// <summary>The engine driven bar by bar, as a manual-forward session drives each strategy.</summary>
public sealed class ManualForwardLiveRunTests
{
    [Fact]
    public void BarsHandedInOneByOneTradeAsTheBacktestOfTheSameBarsDoes()
    {
        var spy = new Symbol("SPY", AssetClass.Equity, Market.USA);
        var start = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Sixty daily closes: 120 down to 101 in steps of 1, then 103 up to 141 in steps of 2,
        // then 139 down to 101 in steps of 2.
        var closes = Enumerable.Range(0, 20).Select(i => 120m - i)
            .Concat(Enumerable.Range(1, 20).Select(i => 101m + 2 * i))
            .Concat(Enumerable.Range(1, 20).Select(i => 141m - 2 * i));
        var engine = new BacktestEngine(new FileDataLoader(Path.GetTempPath()), new EventBus());

        // A fast period of 3 over a slow period of 6; the live run is set up once, before any bar
        // is fed.
        engine.InitializeLiveRun(new MovingAverageCrossoverAlgorithm { FastPeriod = 3, SlowPeriod = 6 }, BacktestEngineTests.Config());
        foreach (var (close, day) in closes.Select((close, day) => (close, day)))
            engine.ProcessLiveBar(new Bar(spy, start.AddDays(day), close, close + 1m, close - 1m, close, 1_000L, Timeframe.Daily, 0L, null, null), immediateFill: false);

        // The same fills as the backtest: the buy after the cross above, the sell after the turn down.
        var fills = engine.Orders.AllOrders.Where(order => order.Status == OrderStatus.Filled).ToList();
        Assert.Equal([OrderDirection.Buy, OrderDirection.Sell], fills.Select(order => order.Direction));
        Assert.Equal((start.AddDays(23), 109m), (fills[0].FilledTime!.Value, fills[0].FillPrice!.Value));
        Assert.Equal((start.AddDays(43), 133m), (fills[1].FilledTime!.Value, fills[1].FillPrice!.Value));
        Assert.Equal(100_024m, engine.Equity.Points[^1].Equity);
    }

    [Fact]
    public void ABookMatchFillsARestingOrderWholeAtTheMatchedPriceAndNeverPartly()
    {
        var spy = new Symbol("SPY", AssetClass.Equity, Market.USA);
        var day = new DateTime(2024, 3, 4, 0, 0, 0, DateTimeKind.Utc);
        var positions = new WELVORO.Engine.Portfolio.PositionManager();
        var manager = OrderManagerTests.Manager(positions: positions);
        // A limit buy for 2 at 98 that stays resting.
        var limit = manager.SubmitOrder(Order.Limit(spy, 2m, OrderDirection.Buy, 98m, day));

        // A match for less than the full 2 books nothing and returns false; the position below
        // shows only the whole fill was applied.
        Assert.False(manager.ApplySimulatedFillDelta(limit.Id, 1m, 97.5m, day));
        // A match covering the full 2 fills the order whole at the matched 97.5, below the 98
        // limit.
        Assert.True(manager.ApplySimulatedFillDelta(limit.Id, 2m, 97.5m, day));
        // The order is already filled, so a repeat match returns false.
        Assert.False(manager.ApplySimulatedFillDelta(limit.Id, 2m, 97.5m, day));

        Assert.Equal((2m, 97.5m), (positions.GetPosition(spy).Quantity, positions.GetPosition(spy).AveragePrice));
        // Nothing is left resting after the whole fill.
        Assert.Empty(manager.PendingOrders);
        // Unlevered, one unit a contract: the opening takes its whole value.
        Assert.Equal(195m, manager.CalculateOpeningMargin(spy, 2m, 97.5m));
    }
}
