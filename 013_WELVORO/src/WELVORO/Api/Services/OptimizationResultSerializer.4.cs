using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELVORO.Api.Models;
using WELVORO.Engine;
using App.Conversion;

namespace WELVORO.Api.Services;

public partial class OptimizationResultSerializer
{
    /// <summary>
    /// Validates only and throws InvalidDataException on the first broken rule. With allowActive,
    /// Pending and Running are also accepted, and they must then have no CompletedAt.
    /// </summary>
    private static void SerializeResponse(OptimizationResultResponse r, bool allowActive = false)
    {
        if (string.IsNullOrWhiteSpace(r.Id) || string.IsNullOrWhiteSpace(r.Status)) throw new InvalidDataException("Result requires Id and Status.");
        if (r.StartedAt.Kind != DateTimeKind.Utc) throw new InvalidDataException("Result timestamps must be UTC.");
        if (r.CompletedAt is { Kind: not DateTimeKind.Utc }) throw new InvalidDataException("Result timestamps must be UTC.");

        // Parsing is case-sensitive. A numeric string can parse to an undefined value, but the
        // allowed check below then rejects it.
        var parsed = Enum.TryParse<OptimizationJobStatus>(r.Status, false, out var status);
        var terminal = status is OptimizationJobStatus.Completed or OptimizationJobStatus.Failed or OptimizationJobStatus.Cancelled;
        var allowed = allowActive
            ? status is OptimizationJobStatus.Pending or OptimizationJobStatus.Running or OptimizationJobStatus.Completed or OptimizationJobStatus.Failed or OptimizationJobStatus.Cancelled
            : terminal;
        // CompletedAt must be set exactly when the status is terminal.
        if (!parsed || !allowed || terminal != r.CompletedAt.HasValue)
            throw new InvalidDataException(allowActive
                ? "Result status must be persistable and agree with CompletedAt."
                : "Persisted job results require a terminal status and CompletedAt.");

        if (status == OptimizationJobStatus.Failed && string.IsNullOrWhiteSpace(r.Error)) throw new InvalidDataException("Failed results require Error.");
        if (r.FailureClassification.HasValue && !Enum.IsDefined(r.FailureClassification.Value)) throw new InvalidDataException("Failure classification is unknown.");

        var request = OptimizationRequestNormalizer.ValidateAndNormalize(r.Request);
        // Normalizing again and comparing means a stored request must already be in its normalized
        // form.
        if (!AreEquivalent(r.Request, request)) throw new InvalidDataException("Result request must already be normalized.");

        if (r.TotalCombinations < 0 || r.CompletedBacktests < 0 || r.SuccessfulBacktests < 0 || r.FailedBacktests < 0) throw new InvalidDataException("Optimization result counts cannot be negative.");
        if (r.Results != null)
        {
            // Only the success and failure split is reconciled here. The list length is not
            // compared with CompletedBacktests.
            if (r.SuccessfulBacktests != r.Results.Count(x => x.Success) || r.FailedBacktests != r.Results.Count(x => !x.Success))
                throw new InvalidDataException("Embedded backtests must reconcile with SuccessfulBacktests and FailedBacktests.");
            foreach (var backtest in r.Results) SerializeBacktest(r, backtest);
        }
        // BestBacktest is checked on its own even when it also appears in Results.
        if (r.BestBacktest != null) SerializeBacktest(r, r.BestBacktest);
        if (r.BestMetricValue.HasValue && !double.IsFinite(r.BestMetricValue.Value)) throw new InvalidDataException("BestMetricValue must be finite.");
    }

    /// <summary>
    /// The list must match all three counts, including CompletedBacktests as its length.
    /// </summary>
    private static void SerializeBacktestList(string context, OptimizationResultResponse r, IReadOnlyList<OptimizationBacktestResultDto> results)
    {
        if (results.Count != r.CompletedBacktests || results.Count(x => x.Success) != r.SuccessfulBacktests || results.Count(x => !x.Success) != r.FailedBacktests)
            throw new InvalidDataException($"Embedded results in {context} must reconcile with counts.");
        foreach (var backtest in results) SerializeBacktest(r, backtest);
    }

    private static void SerializeBacktest(OptimizationResultResponse r, OptimizationBacktestResultDto b)
    {
        if (string.IsNullOrWhiteSpace(b.BacktestId)) throw new InvalidDataException("Backtest result requires BacktestId.");
        if (b.Success && (b.TargetMetricValue == null || !double.IsFinite(b.TargetMetricValue.Value))) throw new InvalidDataException($"Successful backtest {b.BacktestId} requires finite TargetMetricValue.");
        if (!b.Success && b.TargetMetricValue != null) throw new InvalidDataException($"Failed backtest {b.BacktestId} cannot carry TargetMetricValue.");
        if (b.StoppedAt is { Kind: not DateTimeKind.Utc } || b.EquityCurve?.Any(p => p.Timestamp.Kind != DateTimeKind.Utc) == true)
            throw new InvalidDataException($"Backtest {b.BacktestId} timestamps must be UTC.");
        var u = b.CapitalUsageMetrics;
        if (u != null)
        {
            var curve = b.EquityCurve;
            if (curve == null || curve.Count == 0) throw new InvalidDataException("Capital usage metrics require equity curve points.");
            // The first and last curve points supply the start and end equity.
            CapitalUsageValidator.ValidateCapitalUsage(u, r.Request.StartDate, r.Request.EndDate, curve[0].Equity, curve[curve.Count - 1].Equity, b.StoppedEarly, b.StoppedAt, r.Request.PortfolioReportingCurrency);
        }
        // The ratio check applies only to successful backtests scored on this target.
        if (!b.Success || r.Request.TargetMetric != OptimizationTarget.AnnualisedProfitToMaxDrawdownRatio) return;
        var metrics = b.CapitalUsageMetrics;
        // Equality is exact, so TargetMetricValue must be precisely the decimal ratio converted to
        // double. A backtest that stopped early cannot satisfy this target.
        if (metrics == null || !metrics.MeasurementComplete || !metrics.RequestedIntervalComplete ||
            metrics.AnnualisedProfitToMaxDrawdownRatio == null || b.StoppedEarly ||
            b.TargetMetricValue != decimal.ToDouble(metrics.AnnualisedProfitToMaxDrawdownRatio.Value))
            throw new InvalidDataException("Annualised profit-to-drawdown target requires a complete capital usage measurement matching TargetMetricValue.");
    }
}
