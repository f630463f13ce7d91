/*
 * Checks an optimization result response against persistence rules and throws InvalidDataException
 * at the first rule it breaks; nothing is written out. SerializeResponse checks identity, UTC
 * timestamps, status against CompletedAt, request normalization and counts, then passes each
 * embedded backtest and BestBacktest to SerializeBacktest. SerializeBacktestList runs the same
 * per-backtest checks on a given list after reconciling it with all three count fields. Backtest
 * checks read the response's request for the date range, reporting currency and target metric.
 */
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
    private static void SerializeResponse(OptimizationResultResponse response, bool allowActive = false)
    {
        if (string.IsNullOrWhiteSpace(response.Id) || string.IsNullOrWhiteSpace(response.Status)) throw new InvalidDataException("Result requires Id and Status.");
        if (response.StartedAt.Kind != DateTimeKind.Utc) throw new InvalidDataException("Result timestamps must be UTC.");
        if (response.CompletedAt is { Kind: not DateTimeKind.Utc }) throw new InvalidDataException("Result timestamps must be UTC.");

        // Parsing is case-sensitive. When it fails, status holds the default value, but parsed is
        // false, so the check below still throws.
        var parsed = Enum.TryParse<OptimizationJobStatus>(response.Status, false, out var status);
        var terminal = status is OptimizationJobStatus.Completed or OptimizationJobStatus.Failed or OptimizationJobStatus.Cancelled;
        // With allowActive false, only Completed, Failed or Cancelled pass. With it true, Pending
        // and Running also pass, but any numeric string that names no listed status is still
        // rejected.
        var allowed = allowActive
            ? status is OptimizationJobStatus.Pending or OptimizationJobStatus.Running or OptimizationJobStatus.Completed or OptimizationJobStatus.Failed or OptimizationJobStatus.Cancelled
            : terminal;
        // Terminal status and CompletedAt must agree. For example, Running with CompletedAt set,
        // or Completed without it, both throw.
        if (!parsed || !allowed || terminal != response.CompletedAt.HasValue)
            throw new InvalidDataException(allowActive
                ? "Result status must be persistable and agree with CompletedAt."
                : "Persisted job results require a terminal status and CompletedAt.");

        if (status == OptimizationJobStatus.Failed && string.IsNullOrWhiteSpace(response.Error)) throw new InvalidDataException("Failed results require Error.");
        if (response.FailureClassification.HasValue && !Enum.IsDefined(response.FailureClassification.Value)) throw new InvalidDataException("Failure classification is unknown.");

        var request = OptimizationRequestNormalizer.ValidateAndNormalize(response.Request);
        // The stored request must equal its own normalized form, so any field the normalizer would
        // change rejects the result.
        if (!AreEquivalent(response.Request, request)) throw new InvalidDataException("Result request must already be normalized.");

        if (response.TotalCombinations < 0 || response.CompletedBacktests < 0 || response.SuccessfulBacktests < 0 || response.FailedBacktests < 0) throw new InvalidDataException("Optimization result counts cannot be negative.");
        if (response.Results != null)
        {
            // Only the success and failure counts are reconciled here. CompletedBacktests is not
            // compared with Results.Count.
            if (response.SuccessfulBacktests != response.Results.Count(x => x.Success) || response.FailedBacktests != response.Results.Count(x => !x.Success))
                throw new InvalidDataException("Embedded backtests must reconcile with SuccessfulBacktests and FailedBacktests.");
            foreach (var backtest in response.Results) SerializeBacktest(response, backtest);
        }
        // BestBacktest is checked on its own, whether or not it also appears in Results.
        if (response.BestBacktest != null) SerializeBacktest(response, response.BestBacktest);
        if (response.BestMetricValue.HasValue && !double.IsFinite(response.BestMetricValue.Value)) throw new InvalidDataException("BestMetricValue must be finite.");
    }

    private static void SerializeBacktestList(string context, OptimizationResultResponse response, IReadOnlyList<OptimizationBacktestResultDto> results)
    {
        // All three counts must match. For example, 3 entries with 2 successes need
        // CompletedBacktests 3, SuccessfulBacktests 2 and FailedBacktests 1.
        if (results.Count != response.CompletedBacktests || results.Count(x => x.Success) != response.SuccessfulBacktests || results.Count(x => !x.Success) != response.FailedBacktests)
            throw new InvalidDataException($"Embedded results in {context} must reconcile with counts.");
        foreach (var backtest in results) SerializeBacktest(response, backtest);
    }

    private static void SerializeBacktest(OptimizationResultResponse response, OptimizationBacktestResultDto backtest)
    {
        if (string.IsNullOrWhiteSpace(backtest.BacktestId)) throw new InvalidDataException("Backtest result requires BacktestId.");
        // A successful backtest needs a finite target value, and a failed one must carry none.
        if (backtest.Success && (backtest.TargetMetricValue == null || !double.IsFinite(backtest.TargetMetricValue.Value))) throw new InvalidDataException($"Successful backtest {backtest.BacktestId} requires finite TargetMetricValue.");
        if (!backtest.Success && backtest.TargetMetricValue != null) throw new InvalidDataException($"Failed backtest {backtest.BacktestId} cannot carry TargetMetricValue.");
        if (backtest.StoppedAt is { Kind: not DateTimeKind.Utc } || backtest.EquityCurve?.Any(p => p.Timestamp.Kind != DateTimeKind.Utc) == true)
            throw new InvalidDataException($"Backtest {backtest.BacktestId} timestamps must be UTC.");
        var usage = backtest.CapitalUsageMetrics;
        if (usage != null)
        {
            var curve = backtest.EquityCurve;
            if (curve == null || curve.Count == 0) throw new InvalidDataException("Capital usage metrics require equity curve points.");
            // The first and last curve points supply the equity at the start and end of the
            // measurement.
            CapitalUsageValidator.ValidateCapitalUsage(usage, response.Request.StartDate, response.Request.EndDate, curve[0].Equity, curve[curve.Count - 1].Equity, backtest.StoppedEarly, backtest.StoppedAt, response.Request.PortfolioReportingCurrency);
        }
        // The checks below apply only to successful backtests whose target is the annualised
        // profit-to-drawdown ratio.
        if (!backtest.Success || response.Request.TargetMetric != OptimizationTarget.AnnualisedProfitToMaxDrawdownRatio) return;
        var metrics = backtest.CapitalUsageMetrics;
        // The measurement must be complete, the backtest must not have stopped early, and
        // TargetMetricValue must exactly equal the decimal ratio converted to double. For example,
        // a ratio of 1.5m requires 1.5.
        if (metrics == null || !metrics.MeasurementComplete || !metrics.RequestedIntervalComplete ||
            metrics.AnnualisedProfitToMaxDrawdownRatio == null || backtest.StoppedEarly ||
            backtest.TargetMetricValue != decimal.ToDouble(metrics.AnnualisedProfitToMaxDrawdownRatio.Value))
            throw new InvalidDataException("Annualised profit-to-drawdown target requires a complete capital usage measurement matching TargetMetricValue.");
    }
}
