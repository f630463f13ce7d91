/*
 * Turns backtest results into one number per optimization target. ReadTargetValue works from a
 * summary and flips the sign for minimized goals so higher always means better. ComputeTargetScore
 * works from a full result, returns the raw value for each target and passes the weight to the
 * weighted helpers.
 */
using System;
using System.IO;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Engine;

namespace Analytics.Series;

internal static partial class MetricScorer
{
    /// <summary>
    /// If GetGoal reports Minimize for the target, the value is negated. For example, a metric of
    /// 12.5 is returned as -12.5, so callers can always maximize.
    /// </summary>
    internal static double ReadTargetValue(OptimizationBacktestSummary summary, OptimizationTarget target)
    {
        double d;
        switch (target)
        {
            case OptimizationTarget.TotalReturn: d = (double)summary.TotalReturnPct;          break;
            // A summary has no equity curve, so this path throws rather than approximating.
            case OptimizationTarget.SharpeRatio: throw new InvalidDataException($"{target} requires an equity curve and is not supported here.");
            case OptimizationTarget.MaxDrawdown: d = (double)summary.MaxDrawdownPct;          break;
            case OptimizationTarget.ProfitFactor: d = (double)summary.ProfitFactor;           break;
            case OptimizationTarget.WinRate:      d = (double)summary.WinRate;                break;
            case OptimizationTarget.TimeWeightedTradeProfit: d = (double)summary.TimeWeightedTradeProfit; break;
            // Targets not listed here return 0 directly and skip both the finite check and the
            // sign flip.
            default: return 0;
        }
        // NaN and infinities are rejected before negation, so the result is always finite.
        if (!double.IsFinite(d))
            throw new InvalidDataException("The optimization metric is not a finite number.");
        return GetGoal(target) != OptimizationGoal.Minimize ? d : -d;
    }

    /// <summary>
    /// The value is returned without a goal-based sign flip. The weight is used only by the Sharpe,
    /// Sortino, Calmar and recency-weighted targets.
    /// </summary>
    public static double ComputeTargetScore(BacktestResult result, OptimizationTarget target, double weight = 0.5)
    {
        ArgumentNullException.ThrowIfNull(result);

        double value = target switch
        {
            OptimizationTarget.TotalReturn => (double)result.TotalReturnPct,
            OptimizationTarget.ProfitFactor => (double)result.ProfitFactor,
            OptimizationTarget.AnnualisedProfitToMaxDrawdownRatio => ComputeAnnualisedProfitToMaxDrawdownRatio(result),
            OptimizationTarget.MaxDrawdown => (double)result.MaxDrawdownPct,
            OptimizationTarget.SharpeRatio => ComputeSharpeRatio(result, weight),
            OptimizationTarget.SortinoRatio => ComputeSortinoRatio(result, weight),
            OptimizationTarget.CalmarRatio => ComputeCalmarRatio(result, weight),
            OptimizationTarget.WinRate => (double)result.WinRate,
            OptimizationTarget.RecencyWeightedReturn => ComputeRecencyWeightedReturn(result, weight),
            OptimizationTarget.TopPositiveEquityDeltaContributionPct => ComputeTopPositiveEquityDeltaContributionPct(result),
            OptimizationTarget.MaxPositiveEquityDeltaPctOfStartingEquity => ComputeMaxPositiveEquityDeltaPctOfStartingEquity(result),
            OptimizationTarget.TimeWeightedTradeProfit => (double)result.TimeWeightedTradeProfit,
            _ => throw new ArgumentOutOfRangeException(nameof(target), target, "Unknown optimization target.")
        };

        // Unlike ReadTargetValue, a non-finite value raises ArithmeticException here.
        return double.IsFinite(value) ? value : throw new ArithmeticException(
            $"The '{target}' metric is not finite for this run; the optimizer cannot score it.");
    }
}
