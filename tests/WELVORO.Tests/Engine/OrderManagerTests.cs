/*
 * Exercises the backtest order manager with one equity symbol that a shared factory sets up: unit
 * contract size and leverage, a 0.01 tick, quantity rules capped at 1,000 units and a fixed 0.02
 * price spread. Each test submits orders, feeds daily bars through ProcessOrders, then reads
 * fills, trades, positions and equity back. Every test builds its own manager, event bus and
 * equity curve, so no state crosses tests.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Portfolio;
using Xunit;

namespace WELVORO.Tests.Engine;

public class OrderManagerTests
{
    private static readonly Symbol Spy = new("SPY", AssetClass.Equity, Market.USA);
    private static readonly DateTime Day = new(2024, 3, 4, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Internal so other test classes can reuse the same configured manager. Account names are
    /// loaded from BacktestEngineTests.Config() before Spy is bound to "main". An optional
    /// commission schedule and position manager let a test set fees and inspect holdings.
    /// </summary>
    internal static OrderManager Manager(CommissionSchedule? commission = null, PositionManager? positions = null)
    {
        var manager = new OrderManager(new EventBus(), positions ?? new PositionManager(), new EquityCurve());
        manager.ConfigureExecutionAccounts(BacktestEngineTests.Config().ExecutionAccounts);
        manager.SetExecutionAccount(Spy, "main");
        manager.SetContractSize(Spy, 1m);
        manager.SetLeverage(Spy, 1m);
        manager.SetTickSize(Spy, 0.01m);
        // The 1,000 here is the maximum that makes a 1,001-unit order fail in
        // OrdersThatBreakTheirRulesAreRejected.
        manager.SetQuantityRules(Spy, 1m, OrderQuantityUnit.Units, 1m, 1m, 1_000m, true);
        // A fixed 0.02 price spread: the fills below show buys paying 0.02 above the reference
        // price while sells get it unchanged.
        manager.SetExecutionEconomics(Spy, ExecutionSpreadModel.FixedPrice, 0.02m, 0m);
        manager.SetCurrencyEconomics(Spy, "USD", commission ?? CommissionSchedule.None);
        return manager;
    }

    /// <summary>
    /// Bars are daily, dated the given number of days after Day, with a volume of 100.
    /// </summary>
    private static Bar Bar(int day, decimal open, decimal high, decimal low, decimal close) =>
        new(Spy, Day.AddDays(day), open, high, low, close, 100L, Timeframe.Daily, 0L, null, null);

    private static Order Submit(OrderManager manager, Order order) => manager.SubmitOrder(order);

    [Fact]
    public void PendingOrdersFillByTypeAgainstTheBarsRange()
    {
        var positions = new PositionManager();
        var manager = Manager(positions: positions);
        var limit = Submit(manager, Order.Limit(Spy, 1m, OrderDirection.Buy, 98m, Day));
        var stop = Submit(manager, Order.Stop(Spy, 1m, OrderDirection.Buy, 103m, Day));
        var farLimit = Submit(manager, Order.Limit(Spy, 1m, OrderDirection.Buy, 95m, Day));
        var stopLimit = Submit(manager, Order.StopLimit(Spy, 1m, OrderDirection.Buy, 101m, 101.5m, Day));

        // The bar's range of 97 to 104 contains the 98 limit and both stop triggers (103 and 101),
        // but not the 95 limit.
        manager.ProcessOrders(Bar(0, 100m, 104m, 97m, 102m), null);

        // Takes the last record with the order's id from AllOrders, so the latest state wins over
        // the reference returned at submission.
        Order Stored(Order order) => manager.AllOrders.Last(candidate => candidate.Id == order.Id);
        // A limit fills at its price, a stop at its trigger plus the ask spread, a triggered
        // stop-limit at its limit; a limit the range never reached waits.
        Assert.Equal((OrderStatus.Filled, 98m), (Stored(limit).Status, Stored(limit).FillPrice!.Value));
        Assert.Equal((OrderStatus.Filled, 103.02m), (Stored(stop).Status, Stored(stop).FillPrice!.Value));
        Assert.Equal(OrderStatus.Submitted, Stored(farLimit).Status);
        Assert.Equal((OrderStatus.Filled, 101.5m), (Stored(stopLimit).Status, Stored(stopLimit).FillPrice!.Value));
        // Three one-unit buys filled; the unfilled 95 limit adds nothing to the position.
        Assert.Equal(3m, positions.GetPosition(Spy).Quantity);
    }

    [Fact]
    public void MarketOrdersFillAtTheNextOpenAndClosingTradesBookTheirProfitLessCommission()
    {
        // A flat fee of 1 per fill in USD, so the buy and the sell together cost 2.
        var commission = CommissionSchedule.FixedPerFill(1m) with { Currency = "USD", AccumulationTimeZoneId = "UTC" };
        var manager = Manager(commission);

        var buy = Submit(manager, Order.Market(Spy, 10m, OrderDirection.Buy, Day.AddDays(1)));
        // The buy is stamped one day after Day, so this day-0 bar leaves it submitted.
        manager.ProcessOrders(Bar(0, 99m, 100m, 98m, 99m), null);
        Assert.Equal(OrderStatus.Submitted, manager.AllOrders.Last().Status);
        // The day-1 bar fills the buy at its open: 100 + 0.02 = 100.02.
        manager.ProcessOrders(Bar(1, 100m, 101m, 99m, 100m), null);
        // The exit sells the full 10 units bought, closing the position at the day-2 open of 105.
        Submit(manager, Order.Market(Spy, 10m, OrderDirection.Sell, Day.AddDays(2), OrderIntent.Exit));
        manager.ProcessOrders(Bar(2, 105m, 106m, 104m, 105m), null);

        // Buys pay the 0.02 spread over the open; sells get the open.
        Assert.Equal(100.02m, manager.AllOrders.Single(order => order.Id == buy.Id).FillPrice);
        var trade = Assert.Single(manager.AllTrades);
        // Gross profit is (105 − 100.02) × 10 = 49.8; net profit subtracts the two 1.00 fills,
        // giving 47.8.
        Assert.Equal(49.8m, trade.GrossProfit);
        Assert.Equal(47.8m, trade.NetProfit);
        // A starting balance of 100,000 plus the net 47.8; the position is flat, so the price
        // selector passed in has nothing to value.
        Assert.Equal(100_047.8m, manager.GetAccountEquityUsingClosePrices(position => position.AveragePrice));
    }

    [Fact]
    public void OrdersThatBreakTheirRulesAreRejected()
    {
        var manager = Manager();

        // An exit sell with no position open would open a short, so it is refused.
        var exit = Submit(manager, Order.Market(Spy, 1m, OrderDirection.Sell, Day, OrderIntent.Exit));
        // The buy's limit of 102.5 lies below its 103 stop, which is the wrong side.
        var stopLimit = Submit(manager, Order.StopLimit(Spy, 1m, OrderDirection.Buy, 103m, 102.5m, Day));
        var oversized = Submit(manager, Order.Market(Spy, 1_001m, OrderDirection.Buy, Day));

        Assert.Equal("Close order would open or increase a position.", exit.RejectReason);
        Assert.Equal("Stop-limit order limit price is on the wrong side of its stop price.", stopLimit.RejectReason);
        Assert.Equal("Order Validation Failed: Order size 1001 exceeds maximum 1000", oversized.RejectReason);
        // None of the three refused orders is left pending.
        Assert.Empty(manager.PendingOrders);
    }

    [Fact]
    public void AStopLossSetOnEntryClosesThePositionWhenTheRangeReachesIt()
    {
        var manager = Manager();
        // A two-unit buy that carries an absolute stop-loss at 95.
        Submit(manager, Order.Market(Spy, 2m, OrderDirection.Buy, Day, entryProtection: EntryProtection.AbsolutePrices(stopLoss: 95m)));
        // The buy fills at 100 + 0.02 = 100.02.
        manager.ProcessOrders(Bar(0, 100m, 101m, 99m, 100m), null);

        // The bar's low of 94 reaches the 95 stop, so the position closes at 95 and not at the
        // open or close.
        manager.ProcessOrders(Bar(1, 98m, 99m, 94m, 95m), null);

        var trade = Assert.Single(manager.AllTrades);
        Assert.Equal(95m, trade.ExitPrice);
        // Gross profit is (95 − 100.02) × 2 = −10.04.
        Assert.Equal(-10.04m, trade.GrossProfit);
        // Closing the position also clears its stored stop-loss.
        Assert.Null(manager.GetStopLoss(Spy));
    }
}
