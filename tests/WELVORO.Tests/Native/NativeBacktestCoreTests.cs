/*
 * Drives NativeBacktestCore through its clock, price cache, warm-up handoff, timers and drawdown
 * stops. Each test creates a core from a UTC start and disposes it at the end, because the core
 * holds native state. Timers are started and then drained up to a time, and they come back ordered
 * by fire time.
 */
using WELVORO.Engine.Native;
using Xunit;

namespace WELVORO.Tests.Native;

public class NativeBacktestCoreTests
{
    private static readonly DateTime Start = new(2024, 3, 4, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void KeepsClockPricesAndWarmupHandoff()
    {
        // Warm-up runs until the hour passed as the second argument.
        using var core = NativeBacktestCore.Create(Start, Start.AddHours(1), isWarmingUp: true, 10000m, capTimerGapsAtMidnight: false);
        core.EnablePriceStateReadCache();
        core.UpdateBarPrice(3, 100m, 101m, 1);
        core.UpdateTickPrice(3, 101.5m, 101.4m, null);
        Assert.Equal(101.5m, core.GetLastPrice(3));
        Assert.Equal((101.4m, (decimal?)null), core.GetLastQuote(3));
        Assert.Equal(100m, core.GetLastOpenPrice(3));
        // An id that was never updated has no price and returns null.
        Assert.Null(core.GetLastPrice(4));

        // At 30 minutes warm-up is still running. The first call past the hour reports the
        // handoff, and later calls return false, so it is reported only once.
        Assert.False(core.CompleteWarmupIfNeeded(Start.AddMinutes(30)));
        Assert.True(core.CompleteWarmupIfNeeded(Start.AddMinutes(61)));
        Assert.False(core.CompleteWarmupIfNeeded(Start.AddMinutes(62)));
        // The clock still reads 61 minutes after the 62-minute call, so that call left it alone.
        Assert.Equal(Start.AddMinutes(61), core.CurrentTime);
        // Only UTC times are accepted; a Local-kind time throws.
        Assert.Throws<ArgumentException>(() => core.AdvanceTime(DateTime.SpecifyKind(Start, DateTimeKind.Local)));
    }

    [Fact]
    public void TimersFireInTimeOrderAndGapsCapAtMidnight()
    {
        using var core = NativeBacktestCore.Create(Start, Start, false, 10000m, capTimerGapsAtMidnight: true);
        core.StartTimer(2, TimeSpan.FromMinutes(30), Start);
        core.StartTimer(1, TimeSpan.FromHours(1), Start);
        // At the 60-minute mark both timers are due, and the hourly timer 1 comes before timer 2.
        Assert.Equal(
            [new(2, Start.AddMinutes(30)), new(1, Start.AddHours(1)), new(2, Start.AddHours(1)), new(2, Start.AddMinutes(90))],
            core.DrainDueTimers(Start.AddMinutes(100)));

        core.StopTimer(2);
        // The gap drain is capped at midnight, so its last fire is at the day boundary and not
        // near 50 hours.
        var fires = core.DrainGapTimers(Start.AddHours(22), Start.AddHours(50));
        Assert.Equal(Start.AddDays(1), fires[^1].FireTime);
        // After the gap the hourly timer's next fire is at 51 hours.
        Assert.Equal(Start.AddHours(51), Assert.Single(core.DrainDueTimers(Start.AddHours(51))).FireTime);
    }

    [Fact]
    public void DrawdownStopsTriggerAtTheirLimits()
    {
        using var core = NativeBacktestCore.Create(Start, Start, false, 10000m, false);
        // 10800 is exactly 10 percent, or 1200, below the 12000 peak, so the limit includes its
        // boundary.
        Assert.False(core.EvaluateTrailingDrawdown(12000m, 10m).Triggered);
        var trailing = core.EvaluateTrailingDrawdown(10800m, 10m);
        Assert.Equal(new NativeDrawdownStopResult(true, 12000m, 10m, 1200m, 1200m), trailing);
        // Against the 10000 start, 5 percent puts the line at 9500: 9500.01 stays clear and 9500
        // triggers.
        Assert.False(core.EvaluateStartDrawdown(9500.01m, 5m).Triggered);
        Assert.True(core.EvaluateStartDrawdown(9500m, 5m).Triggered);
    }
}
