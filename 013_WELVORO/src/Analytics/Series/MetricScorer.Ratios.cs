using WELVORO.Api.Models;
using WELVORO.Engine;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;

namespace Analytics.Series;

/// <summary>Whether a higher or a lower value of an optimization target is better.</summary>
internal enum OptimizationGoal
{
    Maximize,
    Minimize
}

/// <summary>
/// The target metrics a result does not carry itself, computed from its equity curve and trades:
/// the daily-return ratios through the engine's equity metrics, where the weight is the recency
/// decay, and the drawdown and equity-jump ratios from the result's figures.
/// </summary>
internal static partial class MetricScorer
{
    private const double DaysPerYear = 365.25;

    /// <summary>Drawdown and the share of profit made in one equity jump are better low; every other target high.</summary>
    internal static OptimizationGoal GetGoal(OptimizationTarget target) => target switch
    {
        OptimizationTarget.MaxDrawdown
            or OptimizationTarget.TopPositiveEquityDeltaContributionPct
            or OptimizationTarget.MaxPositiveEquityDeltaPctOfStartingEquity => OptimizationGoal.Minimize,
        _ => OptimizationGoal.Maximize
    };

    private static NativeOptimizationEquityMetricsResult EquityMetrics(BacktestResult result, double weight) =>
        OptimizationEquityMetrics.Calculate(result.EquityCurve, point => point.Timestamp, point => point.Equity, weight);

    private static double ComputeSharpeRatio(BacktestResult result, double weight)
    {
        var metrics = EquityMetrics(result, weight);
        return metrics.HasSharpeRatio == 0 ? 0d : metrics.SharpeRatio;
    }

    private static double ComputeSortinoRatio(BacktestResult result, double weight)
    {
        var metrics = EquityMetrics(result, weight);
        return metrics.HasSortinoRatio == 0 ? 0d : metrics.SortinoRatio;
    }

    /// <summary>The compounded annual return in percent over the maximum drawdown in percent.</summary>
    private static double ComputeCalmarRatio(BacktestResult result, double weight)
    {
        var metrics = EquityMetrics(result, weight);
        if (metrics.HasAnnualizedReturn == 0)
            return 0d;
        return ReturnOverDrawdown(metrics.AnnualizedReturn * 100d, (double)result.MaxDrawdownPct);
    }

    private static double ComputeRecencyWeightedReturn(BacktestResult result, double weight)
    {
        var metrics = EquityMetrics(result, weight);
        return metrics.HasRecencyWeightedAnnualReturn == 0 ? 0d : metrics.RecencyWeightedAnnualReturn;
    }

    /// <summary>The total return spread evenly over the run's years, over the maximum drawdown.</summary>
    private static double ComputeAnnualisedProfitToMaxDrawdownRatio(BacktestResult result)
    {
        var years = (result.EndDate - result.StartDate).TotalDays / DaysPerYear;
        if (years <= 0)
            return 0d;
        return ReturnOverDrawdown((double)result.TotalReturnPct / years, (double)result.MaxDrawdownPct);
    }

    /// <summary>The largest rise between two equity points as a percentage of the whole profit; no profit scores 100.</summary>
    private static double ComputeTopPositiveEquityDeltaContributionPct(BacktestResult result)
    {
        var profit = result.FinalEquity - result.StartingEquity;
        if (profit <= 0m)
            return 100d;
        return (double)(LargestEquityRise(result) / profit * 100m);
    }

    /// <summary>The largest rise between two equity points as a percentage of the starting equity.</summary>
    private static double ComputeMaxPositiveEquityDeltaPctOfStartingEquity(BacktestResult result) =>
        result.StartingEquity <= 0m ? 0d : (double)(LargestEquityRise(result) / result.StartingEquity * 100m);

    private static decimal LargestEquityRise(BacktestResult result)
    {
        var largest = Math.Max(0m, result.MaxPositiveEquityDelta);
        for (var index = 1; index < result.EquityCurve.Count; index++)
            largest = Math.Max(largest, result.EquityCurve[index].Equity - result.EquityCurve[index - 1].Equity);
        return largest;
    }

    /// <summary>A run without drawdown scores its return itself.</summary>
    private static double ReturnOverDrawdown(double returnPct, double drawdownPct)
    {
        var drawdown = Math.Abs(drawdownPct);
        return drawdown == 0d ? returnPct : returnPct / drawdown;
    }
}
