/*
 * Checks that PortfolioBacktestEngine gives each strategy a share of the portfolio's cash by its
 * weight, applies that strategy's own percentage change to the share, and sums the results into
 * the portfolio curve.
 */
using WELVORO.Engine;
using WELVORO.Engine.Portfolio;
using WELVORO.Optimization.Portfolio;
using Xunit;

namespace WELVORO.Tests.Engine;

public class PortfolioBacktestEngineTests
{
    private static readonly DateTime Day1 = new(2024, 3, 4, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Each slice is a two-point equity curve a day apart, from the starting to the ending equity,
    /// with no trades.
    /// </summary>
    private static StrategyBacktestSlice Slice(string id, decimal start, decimal end) => new()
    {
        StrategyId = id,
        StartingEquity = start,
        EquityCurve = [new(Day1.AddHours(16), start), new(Day1.AddDays(1).AddHours(16), end)],
        Trades = []
    };

    [Fact]
    public void TwoStrategyResultsCombineByTheirWeights()
    {
        // +10% and -5% at equal weights give +2.5% on the portfolio's cash.
        var result = new PortfolioBacktestEngine().Run(
            10_000m,
            new Dictionary<string, double> { ["fast"] = 0.5, ["slow"] = 0.5 },
            [Slice("fast", 1_000m, 1_100m), Slice("slow", 2_000m, 1_900m)],
            new PortfolioConstraintSet { MinActiveStrategies = 1, MaxActiveStrategies = 2, EquityJumpPercentile = 99d });

        // 10,000 × 0.5 gives 5,000 per strategy; fast gains 10% to 5,500, slow loses 5% to 4,750,
        // and 5,500 + 4,750 = 10,250.
        Assert.Equal(10_250m, result.PortfolioEquity.Points[^1].Equity);
        Assert.Equal(5_500m, result.PerStrategyMetrics["fast"].FinalEquity);
        Assert.Equal(4_750m, result.PerStrategyMetrics["slow"].FinalEquity);
    }
}
