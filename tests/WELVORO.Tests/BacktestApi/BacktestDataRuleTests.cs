/*
 * Tests two backtest data rules: SessionCoverage.BuildSessionRanges with no stored coverage, and
 * RepairQueue merging two repairs queued for the same key. In the queue test the worker is held
 * while the update flag is true, so both requests are queued before anything runs.
 */
using Backtesting;
using WELVORO.Core.Models;
using Xunit;

namespace WELVORO.Tests.BacktestApi;

public sealed class BacktestDataRuleTests
{
    [Fact]
    public void Without_stored_coverage_a_window_is_fetched_whole_only_when_it_holds_a_trading_session()
    {
        var now = new DateTime(2024, 3, 20, 0, 0, 0, DateTimeKind.Utc);
        var saturday = new DateTime(2024, 3, 9, 12, 0, 0, DateTimeKind.Utc);
        var wednesday = new DateTime(2024, 3, 13, 14, 0, 0, DateTimeKind.Utc);

        // A Saturday window holds no trading session, so no range is built.
        Assert.Empty(SessionCoverage.BuildSessionRanges(null, Timeframe.Minute, saturday, saturday.AddHours(6), now));
        // A two-hour window on a Wednesday comes back whole as one range.
        Assert.Equal([(wednesday, wednesday.AddHours(2))], SessionCoverage.BuildSessionRanges(null, Timeframe.Minute, wednesday, wednesday.AddHours(2), now));
    }

    [Fact]
    public async Task Two_repairs_of_one_key_merge_into_one_run_over_the_widened_range()
    {
        var runs = new List<(DateTime From, DateTime To)>();
        var start = new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc);
        var updating = true;
        // While the first delegate returns true the worker holds off, and the zero delays let it
        // go as soon as the flag clears.
        using var queue = new RepairQueue(_ => Volatile.Read(ref updating), _ => { }, TimeSpan.Zero, TimeSpan.Zero);

        Func<DateTime, DateTime, CancellationToken, Task> repair = (from, to, _) => { runs.Add((from, to)); return Task.CompletedTask; };
        var worker = queue.EnqueueRepair("SPY", "bars", start.AddHours(2), start.AddHours(3), repair);
        queue.EnqueueRepair("SPY", "bars", start, start.AddHours(1), repair);
        // Volatile.Write makes the cleared flag visible to the worker thread, which then runs the
        // merged repair.
        Volatile.Write(ref updating, false);
        await worker.WaitAsync(TimeSpan.FromSeconds(10));

        // The ranges 2–3h and 0–1h merge into a single run from 0h to 3h, which also covers the
        // gap between them.
        Assert.Equal([(start, start.AddHours(3))], runs);
    }
}
