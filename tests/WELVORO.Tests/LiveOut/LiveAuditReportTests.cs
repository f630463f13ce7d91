/*
 * Runs the audit report calculation over in-memory run details. A consistent run passes, and each
 * broken rule names the offending event or the totals that disagree.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Xunit;

namespace WELVORO.Tests.LiveOut;

/// <summary>The audit report's lineage checks over a stored strategy run.</summary>
public sealed class LiveAuditReportTests
{
    /// <summary>
    /// An event without an exit price is an entry, and any other event is an exit; all events
    /// belong to run-1 unless another run is given.
    /// </summary>
    private static LiveTradeAuditEventDto Event(string id, long position, decimal? exit, decimal? pnl, string run = "run-1")
        => new() { EventId = id, StrategyRunId = run, EventType = exit is null ? "entry" : "exit", CTraderPositionId = position, ExitPrice = exit, PnlAmount = pnl };

    [Fact]
    public void Calculate_PassesAConsistentRun_AndNamesTheEventsThatBreakIt()
    {
        var run = new LiveStrategyRunAuditDto { StrategyRunId = "run-1", RealizedPnl = 12m };
        var clean = LiveAuditReportService.Calculate(new LiveStrategyRunAuditDetailDto
        {
            StrategyRun = run,
            TradeEvents = [Event("a", 7, null, null), Event("b", 7, 1.1m, 12m)],
        });
        // c closes position 8, which was never opened; d belongs to run-2; and the event P&L of 5
        // + 2 = 7 disagrees with the run's 12.
        var broken = LiveAuditReportService.Calculate(new LiveStrategyRunAuditDetailDto
        {
            StrategyRun = run,
            TradeEvents = [Event("a", 7, null, null), Event("c", 8, 1.1m, 5m), Event("d", 7, 1.2m, 2m, "run-2")],
        });

        // The clean run has one entry and one exit on position 7, and its event P&L of 12 matches
        // the run.
        Assert.True(clean.Passed);
        Assert.Equal(2, clean.EventCount);
        Assert.False(broken.Passed);
        Assert.Equal("c", broken.Checks.Single(check => check.Name == "each close follows its open").Detail);
        Assert.Equal("d", broken.Checks.Single(check => check.Name == "events belong to the run").Detail);
        Assert.Equal("7 against 12", broken.Checks.Single(check => check.Name == "event P&L sums to the run's").Detail);
    }
}
