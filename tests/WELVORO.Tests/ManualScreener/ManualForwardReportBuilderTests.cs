/*
 * Tests ManualForwardReportBuilder on fixed trades and signals. Each trade is a 1000-unit sell
 * entered at 10:00 UTC. A closed trade exits at 11:00 at 1.09, and its adjusted P&L is one less
 * than its P&L. Statistics count closed trades only. The nearest signal is searched backwards from
 * entry. Build links trades to entry and exit orders by their own order ids and labels the order
 * kinds, and TradesCsv flattens the report into rows.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Xunit;

namespace WELVORO.Tests.ManualScreener;

public class ManualForwardReportBuilderTests
{
    private static readonly DateTime Nine = new(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// With closed set to false, the exit time, exit price and duration stay null, but P&amp;L is
    /// still set.
    /// </summary>
    private static TradeDto Trade(long id, decimal pnl, bool closed = true, string symbol = "EURUSD", string? entryOrderId = null,
        string? exitOrderId = null) => new()
    {
        Id = id,
        Symbol = symbol,
        Direction = "Sell",
        Quantity = 1000m,
        EntryTime = Nine.AddHours(1),
        EntryPrice = 1.1m,
        ExitTime = closed ? Nine.AddHours(2) : null,
        ExitPrice = closed ? 1.09m : null,
        Pnl = pnl,
        AdjustedPnl = pnl - 1m,
        DurationSeconds = closed ? 3600 : null,
        StrategyId = "s1",
        EntryOrderId = entryOrderId,
        ExitOrderId = exitOrderId
    };

    private static ManualForwardSignalDto Signal(DateTime at, string symbol = "EURUSD") =>
        new() { StrategyId = "s1", Symbol = symbol, TimestampUtc = at };

    [Fact]
    public void StatisticsCountClosedTradesOnlyAndHaveNoProfitFactorWithoutALoss()
    {
        var statistics = ManualForwardReportBuilder.Statistics([Trade(1, 30m), Trade(2, 10m), Trade(3, -500m, closed: false)]);

        // The -500 trade is open and contributes nothing. The remaining figures trace as follows:
        // 40 is 30 plus 10, 38 is 29 plus 9, and 100 is two wins out of two. The null matches the
        // test name: with no losing trade there is no profit factor.
        Assert.Equal(new ManualForwardTradeStatistics(2, 2, 40m, 38m, 30m, 10m, 3600, null, 100m), statistics);
    }

    [Fact]
    public void TheNearestSignalIsTheLatestAtOrBeforeEntryWithinTwoHours()
    {
        var trade = Trade(1, 1m);

        // Entry is at 10:00. The 09:00 signal is the latest at or before it, 08:59 is older, and
        // 10:01 comes after entry.
        Assert.Equal(Nine, ManualForwardReportBuilder.NearestSignal(trade, [Signal(Nine.AddMinutes(-1)), Signal(Nine), Signal(Nine.AddMinutes(61))])!.TimestampUtc);
        // A signal without a symbol matches any trade; one more than two hours before entry matches none.
        Assert.Equal(Nine.AddMinutes(30), ManualForwardReportBuilder.NearestSignal(trade, [Signal(Nine), Signal(Nine.AddMinutes(30), symbol: "")])!.TimestampUtc);
        // This signal at 07:30 is two and a half hours before entry.
        Assert.Null(ManualForwardReportBuilder.NearestSignal(trade, [Signal(Nine.AddHours(-1.5))]));
    }

    [Fact]
    public void TheReportAttributesSignalsAndOrderKindsAndWritesTheTradesCsv()
    {
        var results = new ManualForwardResultsResponse
        {
            SessionId = "fwd_1",
            Status = "Completed",
            WinRate = 0.5m,
            TotalTrades = 1,
            Account = new ManualForwardAccountSnapshot
            {
                Trades = [Trade(1, 12.34m, entryOrderId: "o-1", exitOrderId: "o-2")],
                EntryOrders = [new BacktestOrderDto { OrderId = "o-1", Type = "StopLimit", Tag = "take", Label = "profit" }],
                // The exit order is found by the trade's exit order id, not its entry order id.
                ExitOrders = [new BacktestOrderDto { OrderId = "o-1", Type = "Stop" }, new BacktestOrderDto { OrderId = "o-2", Type = "Limit" }]
            }
        };

        // Of the two signals, 09:50 is the latest before the 10:00 entry.
        var report = ManualForwardReportBuilder.Build(results, "Run", [Signal(Nine), Signal(Nine.AddMinutes(50))], 3, 2, [("s1", "First", "")],
            reportingCurrency: "USD");

        var trade = Assert.Single(report.Trades);
        // A StopLimit entry order is labelled STP. The exit comes from order o-2, a Limit, and is
        // labelled LMT.
        Assert.Equal((Nine.AddMinutes(50), "STP", "LMT"), (trade.NearestSignal!.TimestampUtc, trade.EntryOrderType, trade.ExitOrderType));
        Assert.False(report.SignalHistoryComplete);
        // The summary prints net P&L of 12.34 as 12.
        Assert.Contains("Net P&L: 12\n", report.SummaryText);
        Assert.Contains("Win Rate: 50.00%", report.SummaryText);
        Assert.Equal(new ManualForwardStrategyStatistics("s1", "First", "", 1, 1, 12.34m, 0), Assert.Single(report.StrategyStatistics));
        // The row ends with the nearest signal's time, 09:50Z, followed by an empty last field.
        Assert.EndsWith("\n1,EURUSD,sell,1000,2026-03-02T10:00:00Z,1.1,2026-03-02T11:00:00Z,1.09,12.34,0.01,3600,LMT,,2026-03-02T09:50:00Z,\n",
            ManualForwardReportBuilder.TradesCsv(report));

        // A closed trade with no order ids is matched to no order.
        results.Account.Trades[0] = Trade(1, 12.34m);
        // This call passes no signals, zero for both counts and no strategies, and omits the
        // reporting currency.
        var unlinked = Assert.Single(ManualForwardReportBuilder.Build(results, "Run", [], 0, 0, []).Trades);
        Assert.Equal((null, null), (unlinked.EntryOrderType, unlinked.ExitOrderType));
    }
}
