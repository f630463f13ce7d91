/*
 * Checks CommissionSchedule.Validate on tiered and fixed schedules, and IsEffectiveAt on a
 * schedule with an effective window. Tiered builds a per-fill, quantity-based schedule for both
 * sides, accumulated per calendar month in New York time under one group, with a zero flat rate
 * and the given tiers. Each test alters one piece with a with expression.
 */
using WELVORO.Engine.Execution;
using Xunit;

namespace WELVORO.Tests.Engine;

public class CommissionScheduleTests
{
    private static CommissionSchedule Tiered(params CommissionTier[] tiers) => new()
    {
        Currency = "USD",
        AccumulationTimeZoneId = "America/New_York",
        AccumulationPeriod = CommissionAccumulationPeriod.CalendarMonth,
        AccumulationGroupId = "broker-volume",
        Components =
        [
            new CommissionComponent
            {
                AssessmentScope = CommissionAssessmentScope.Fill,
                Basis = CommissionBasis.Quantity,
                Side = CommissionSide.Both,
                Rate = 0m,
                Tiers = tiers
            }
        ]
    };

    [Fact]
    public void TierCeilingsMustRiseAndEndUnbounded()
    {
        // Valid tiers are 100, then 500, then 0 as the unbounded last tier. The three refused
        // cases repeat 100, put 0 before the last tier, and end without a 0.
        Tiered(new(100m, 0.01m), new(500m, 0.008m), new(0m, 0.005m)).Validate("schedule");

        Assert.Throws<InvalidOperationException>(() =>
            Tiered(new(100m, 0.01m), new(100m, 0.008m), new(0m, 0.005m)).Validate("schedule"));
        Assert.Throws<InvalidOperationException>(() =>
            Tiered(new(0m, 0.01m), new(500m, 0.008m)).Validate("schedule"));
        Assert.Throws<InvalidOperationException>(() =>
            Tiered(new(100m, 0.01m), new(500m, 0.008m)).Validate("schedule"));
    }

    [Fact]
    public void TieredComponentsNeedAnAccumulationPeriodAndNoFlatRate()
    {
        var schedule = Tiered(new(100m, 0.01m), new(0m, 0.005m));

        // Without an accumulation period and group, the tiered component is refused.
        Assert.Throws<InvalidOperationException>(() => (schedule with
        {
            AccumulationPeriod = CommissionAccumulationPeriod.None,
            AccumulationGroupId = null
        }).Validate("schedule"));
        // A non-zero flat rate alongside tiers is refused.
        Assert.Throws<InvalidOperationException>(() => (schedule with
        {
            Components = [schedule.Components[0] with { Rate = 0.01m }]
        }).Validate("schedule"));
    }

    [Fact]
    public void FixedPerFillNeedsCurrencyAndTimeZoneBeforeItValidates()
    {
        // A zero fee returns the shared None instance rather than a new schedule.
        Assert.Same(CommissionSchedule.None, CommissionSchedule.FixedPerFill(0m));
        var fee = CommissionSchedule.FixedPerFill(2.5m);

        // The bare fixed fee fails validation until a currency and a time zone are added, and a
        // lower-case currency code is refused.
        Assert.Throws<InvalidOperationException>(() => fee.Validate("fee"));
        (fee with { Currency = "EUR", AccumulationTimeZoneId = "UTC" }).Validate("fee");
        Assert.Throws<InvalidOperationException>(() =>
            (fee with { Currency = "eur", AccumulationTimeZoneId = "UTC" }).Validate("fee"));
    }

    [Fact]
    public void EffectiveWindowIsHalfOpenAndUtcOnly()
    {
        var start = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var schedule = CommissionSchedule.FixedPerFill(1m) with { EffectiveFromUtc = start, EffectiveToUtc = start.AddDays(1) };

        // The window includes its start and excludes its end.
        Assert.True(schedule.IsEffectiveAt(start));
        Assert.False(schedule.IsEffectiveAt(start.AddDays(1)));
        // A time of Unspecified kind inside the window still answers false rather than throwing.
        Assert.False(schedule.IsEffectiveAt(DateTime.SpecifyKind(start.AddHours(1), DateTimeKind.Unspecified)));
    }
}
