/*
 * Checks the optimizer's scoring and walk-forward window rules without running a backtest. A
 * hand-built result with a short equity curve is scored against several targets, and the test
 * checks which targets are minimized. Hand-built windows inside a 40-day request are then passed
 * to the walk-forward validator.
 */
using Analytics.Series;
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using WELVORO.Engine;
using WELVORO.Engine.Portfolio;
using Xunit;

namespace WELVORO.Tests.OptimizationApi;

public class OptimizationScoringTests
{
    private static readonly DateTime Start = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>A year of daily equity from 100 to 120 with one 10-point jump, a 5% drawdown.</summary>
    private static BacktestResult Result(params decimal[] equity) => new()
    {
        StartDate = Start, EndDate = Start.AddDays(365.25), StartingEquity = equity[0], FinalEquity = equity[^1],
        TotalReturnPct = (equity[^1] - equity[0]) / equity[0] * 100m, MaxDrawdownPct = 5m,
        TotalTrades = 2, WinningTrades = 1, LosingTrades = 1, WinRate = 50m, AverageWin = 1m, AverageLoss = 1m, ProfitFactor = 1.5m,
        Trades = [], Orders = [], AlgorithmDispatchMode = AlgorithmDispatchMode.SequentialOnBar,
        EquityCurve = equity.Select((value, day) => new EquityPoint(Start.AddDays(day), value, value, 0m)).ToList(),
    };

    [Fact]
    public void TargetsAreScoredFromTheRunAndLowerIsBetterOnlyForDrawdownAndEquityJumps()
    {
        // The curve rises 1, 10, 1 and 8 between points, 20 in all from a start of 100.
        var result = Result(100m, 101m, 111m, 112m, 120m);
        // (120 − 100) / 100 × 100 = 20.
        Assert.Equal(20d, MetricScorer.ComputeTargetScore(result, OptimizationTarget.TotalReturn));
        // The total return spread over the one year, over the 5% drawdown.
        Assert.Equal(4d, MetricScorer.ComputeTargetScore(result, OptimizationTarget.AnnualisedProfitToMaxDrawdownRatio), 6);
        // The largest rise between two points is 10 of the 20 profit, and 10% of the start.
        Assert.Equal(50d, MetricScorer.ComputeTargetScore(result, OptimizationTarget.TopPositiveEquityDeltaContributionPct));
        // The 10-point jump out of a 100 start is 10%.
        Assert.Equal(10d, MetricScorer.ComputeTargetScore(result, OptimizationTarget.MaxPositiveEquityDeltaPctOfStartingEquity));
        // Only the sign is checked: a rising curve gives a positive Sharpe ratio.
        Assert.True(MetricScorer.ComputeTargetScore(result, OptimizationTarget.SharpeRatio) > 0);
        // A run without profit puts all of it in its largest jump.
        Assert.Equal(100d, MetricScorer.ComputeTargetScore(Result(100m, 99m), OptimizationTarget.TopPositiveEquityDeltaContributionPct));

        // Drawdown and the share held by the largest equity jump are minimized; a ratio such as
        // Calmar is maximized.
        Assert.Equal(OptimizationGoal.Minimize, MetricScorer.GetGoal(OptimizationTarget.MaxDrawdown));
        Assert.Equal(OptimizationGoal.Minimize, MetricScorer.GetGoal(OptimizationTarget.TopPositiveEquityDeltaContributionPct));
        Assert.Equal(OptimizationGoal.Maximize, MetricScorer.GetGoal(OptimizationTarget.CalmarRatio));
    }

    [Fact]
    public void AWalkForwardWindowOutOfOrderOrPastTheRequestsDatesIsRefusedButAShortCountIsNot()
    {
        // The request spans 40 days and asks for 3 windows.
        var request = new WalkForwardRequest { StartDate = Start, EndDate = Start.AddDays(40), NumberOfWindows = 3 };
        // Each stretch ends one tick before the next one begins, and the purge gap sits between
        // the in-sample and out-of-sample stretches.
        WalkForwardWindow Window(int inSampleDays, int purgeDays, int outOfSampleDays) => new()
        {
            WindowNumber = 1, InSampleStart = Start, InSampleEnd = Start.AddDays(inSampleDays).AddTicks(-1),
            PurgeGapStart = Start.AddDays(inSampleDays), PurgeGapEnd = Start.AddDays(inSampleDays + purgeDays),
            OutOfSampleStart = Start.AddDays(inSampleDays + purgeDays), OutOfSampleEnd = Start.AddDays(inSampleDays + purgeDays + outOfSampleDays).AddTicks(-1),
        };

        // 20 + 2 + 10 = 32 days fits inside 40, and only one window is supplied for the 3 asked.
        // The window is returned, not refused.
        Assert.Single(WalkForwardAudit.WalkForwardConfigValidator.Validate(request, [Window(20, 2, 10)]));
        // A purge of −5 days puts the out-of-sample start before the in-sample end.
        Assert.Throws<ArgumentException>(() => WalkForwardAudit.WalkForwardConfigValidator.Validate(request, [Window(20, -5, 10)]));
        // 45 + 0 + 5 = 50 days runs past the request's 40-day end.
        Assert.Throws<ArgumentException>(() => WalkForwardAudit.WalkForwardConfigValidator.Validate(request, [Window(45, 0, 5)]));
    }
}
