/*
 * Checks the trade time weight, which grows linearly from 1 at the period start to 2 at its end
 * and is clamped outside the period. It also checks the profit sum that applies this weight to
 * each trade.
 */
using WELVORO.Engine;
using Xunit;

namespace WELVORO.Tests.Engine;

public class BacktestMetricCalculatorTests
{
    private static readonly DateTime Start = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime End = new(2024, 1, 5, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void TradeWeightRisesFromOneToTwoAcrossThePeriodAndIsClampedOutsideIt()
    {
        Assert.Equal(1m, BacktestMetricCalculator.CalculateTradeTimeWeight(Start, Start, End));
        // One day into a four-day period gives 1 + 1 / 4 = 1.25.
        Assert.Equal(1.25m, BacktestMetricCalculator.CalculateTradeTimeWeight(Start.AddDays(1), Start, End));
        Assert.Equal(2m, BacktestMetricCalculator.CalculateTradeTimeWeight(End.AddDays(3), Start, End));
        Assert.Equal(1m, BacktestMetricCalculator.CalculateTradeTimeWeight(Start.AddDays(-3), Start, End));
        // A zero-length period weighs every trade 1 instead of dividing by zero.
        Assert.Equal(1m, BacktestMetricCalculator.CalculateTradeTimeWeight(End, Start, Start));
    }

    [Fact]
    public void TimeWeightedProfitSumsEachProfitTimesItsWeight()
    {
        // The middle trade is two days into the four-day period, so its weight is 1 + 2 / 4 = 1.5;
        // the other two sit on the period's ends with weights 1 and 2.
        var points = new[]
        {
            new TimeWeightedTradeProfitPoint(Start, 100m),
            new TimeWeightedTradeProfitPoint(Start.AddDays(2), -40m),
            new TimeWeightedTradeProfitPoint(End, 10m)
        };

        // 100 x 1 - 40 x 1.5 + 10 x 2
        Assert.Equal(60m, BacktestMetricCalculator.CalculateTimeWeightedTradeProfit(points, Start, End));
    }
}
