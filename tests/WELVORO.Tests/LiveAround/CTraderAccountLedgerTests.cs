using WELVORO.Api.Services.AccountFigures;
using Xunit;

namespace WELVORO.Tests.LiveAround;

public sealed class CTraderAccountLedgerTests
{
    private static readonly DateTime Monday = new(2026, 12, 14, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The balance follows the newest balance version whatever order the history arrives in, and
    /// trimming drops older events and moves the covered start.
    /// </summary>
    [Fact]
    public void Balance_follows_the_newest_version_and_trimming_moves_the_covered_start()
    {
        var ledger = new CTraderAccountLedger();
        var closing = new CTraderClosingDetail(100, 1.1m, 12m, -1m, 0m, 0m, 1_011m, 7, null);
        ledger.Reset(1_000m, 5,
            [new CTraderDealRecord(1, 10, 3, "EURUSD", "SELL", 100, 1.2m, Monday.AddHours(5), closing)],
            [new CTraderCashFlowRecord(2, Monday.AddHours(9), 50m, 1_061m, 8), new CTraderCashFlowRecord(3, Monday.AddHours(1), -20m, 980m, 6)]);

        Assert.Equal(1_061m, ledger.Balance);
        Assert.Equal(8, ledger.BalanceVersion);
        Assert.Equal(Monday.AddHours(9), ledger.LastEventTimeUtc);

        ledger.TrimBefore(Monday.AddHours(4));

        Assert.Equal([1L], ledger.Deals.Keys);
        Assert.Equal([2L], ledger.CashFlows.Keys);
        Assert.Equal(Monday.AddHours(4), ledger.CoveredFromUtc);
    }
}
