/*
 * Checks a backtest's capital-usage metrics record against the run's requested interval, clamping
 * state, balances and reporting currency, and throws InvalidDataException at the first mismatch.
 * The checks run in stages: header fields and incompleteness reasons first, then the measured
 * interval, then the drawdown and margin timestamps and amounts, and finally the derived
 * annualised figures, which are recomputed and compared for exact equality. An arithmetic overflow
 * during recomputation is rethrown as InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;
using WELVORO.Engine;

namespace App.Conversion;

internal static partial class CapitalUsageValidator
{
    /// <summary>
    /// Every rule failure goes through this helper, so callers only see InvalidDataException, with
    /// no inner exception.
    /// </summary>
    private static InvalidDataException Missing(string message) => new(message);

    public static void ValidateCapitalUsage(BacktestCapitalUsageMetrics metrics, DateTime requestedStartUtc, DateTime requestedEndUtc, decimal startingBalance, decimal endingBalance, bool endClamped, DateTime? stopBarUtc, string expectedReportingCurrency)
    {
        ArgumentNullException.ThrowIfNull(metrics, Localization.Messages.Et());
        if (metrics.SchemaVersion != 1)
        {
            throw Missing(Localization.Messages.Eu());
        }
        if (metrics.ObservationContract != Localization.Messages.EU())
        {
            throw Missing(Localization.Messages.Eu());
        }
        if (string.IsNullOrWhiteSpace(metrics.ReportingCurrency) || metrics.ReportingCurrency != expectedReportingCurrency)
        {
            throw Missing(Localization.Messages.Eu());
        }
        // The reasons list must be non-null, with no blank entries and no duplicates under ordinal
        // comparison; for example, ["gap","gap"] has 1 distinct entry against a count of 2 and is
        // rejected.
        if (metrics.IncompleteReasons == null
            || metrics.IncompleteReasons.Any(string.IsNullOrWhiteSpace)
            || metrics.IncompleteReasons.Distinct(StringComparer.Ordinal).Count() != metrics.IncompleteReasons.Count)
        {
            throw Missing(Localization.Messages.Eu());
        }
        // The record counts as complete exactly when it lists no reasons.
        if (metrics.MeasurementComplete != (metrics.IncompleteReasons.Count == 0))
        {
            throw Missing(Localization.Messages.Eu());
        }

        // A clamped run must end at the stop bar. If stopBarUtc is null here, the HasValue test
        // below rejects the record.
        DateTime? expectedEndUtc = endClamped ? stopBarUtc : requestedEndUtc;
        // DateTime equality compares ticks and ignores Kind, so Kind is tested separately.
        if (metrics.StartUtc.Kind != DateTimeKind.Utc || metrics.EndUtc.Kind != DateTimeKind.Utc)
        {
            throw Missing(Localization.Messages.EV());
        }
        if (metrics.StartUtc != requestedStartUtc)
        {
            throw Missing(Localization.Messages.EV());
        }
        if (!expectedEndUtc.HasValue || metrics.EndUtc != expectedEndUtc)
        {
            throw Missing(Localization.Messages.EV());
        }
        // Even a clamped end may not go past the requested end.
        if (metrics.EndUtc < metrics.StartUtc || metrics.EndUtc > requestedEndUtc)
        {
            throw Missing(Localization.Messages.EV());
        }
        // A tick is 100 ns, so 10,000,000 ticks make one second; a 900,000,000-tick span must
        // report exactly 90.
        if (metrics.DurationSeconds != (decimal)(metrics.EndUtc.Ticks - metrics.StartUtc.Ticks) / 10000000m)
        {
            throw Missing(Localization.Messages.EV());
        }
        if (metrics.RequestedIntervalComplete != (!endClamped && metrics.EndUtc == requestedEndUtc))
        {
            throw Missing(Localization.Messages.EV());
        }

        if (metrics.MaxDrawdownPeakUtc.Kind != DateTimeKind.Utc
            || metrics.MaxDrawdownTroughUtc.Kind != DateTimeKind.Utc
            || metrics.PeakMarginUtc.Kind != DateTimeKind.Utc)
        {
            throw Missing(Localization.Messages.Ev());
        }
        // The drawdown peak must come no later than its trough, and both must lie inside the
        // measured interval.
        if (metrics.MaxDrawdownPeakUtc < metrics.StartUtc
            || metrics.MaxDrawdownTroughUtc < metrics.MaxDrawdownPeakUtc
            || metrics.MaxDrawdownTroughUtc > metrics.EndUtc)
        {
            throw Missing(Localization.Messages.Ev());
        }
        if (metrics.PeakMarginUtc < metrics.StartUtc || metrics.PeakMarginUtc > metrics.EndUtc)
        {
            throw Missing(Localization.Messages.Ev());
        }
        // For example, a peak of 1200 and a trough of 1050 require a drawdown of exactly 150.
        if (metrics.MaxEquityDrawdownMoney < decimal.Zero
            || metrics.MaxDrawdownPeakEquity - metrics.MaxDrawdownTroughEquity != metrics.MaxEquityDrawdownMoney
            || metrics.MaxDrawdownPeakEquity < startingBalance)
        {
            throw Missing(Localization.Messages.Ev());
        }
        if (metrics.PeakUsedMarginMoney < decimal.Zero || metrics.MarginTimeIntegralMoneySeconds < decimal.Zero)
        {
            throw Missing(Localization.Messages.Ev());
        }
        if (metrics.NetProfitMoney != endingBalance - startingBalance)
        {
            throw Missing(Localization.Messages.Ev());
        }

        // Decimal multiplication and division throw OverflowException instead of wrapping.
        try
        {
            // 31556952 is 365.2425 × 86400 seconds. A profit of 100 over 15778476 seconds
            // annualises to 200. Both derived values are null when the duration is zero.
            decimal? annualisedNetProfit = metrics.DurationSeconds > decimal.Zero
                ? metrics.NetProfitMoney * 31556952m / metrics.DurationSeconds
                : null;
            decimal? averageMargin = metrics.DurationSeconds > decimal.Zero
                ? metrics.MarginTimeIntegralMoneySeconds / metrics.DurationSeconds
                : null;
            // The ratio uses the metrics type's own formula, so the expected value matches the
            // producer's rounding.
            var expectedRatio = BacktestCapitalUsageMetrics.CalculateDrawdownRatio(annualisedNetProfit, metrics.MaxEquityDrawdownMoney);
            if (metrics.AnnualisedNetProfitMoney != annualisedNetProfit)
            {
                throw Missing(Localization.Messages.EW());
            }
            if (metrics.TimeWeightedAverageUsedMarginMoney != averageMargin)
            {
                throw Missing(Localization.Messages.EW());
            }
            if (metrics.AnnualisedProfitToMaxDrawdownRatio != expectedRatio)
            {
                throw Missing(Localization.Messages.EW());
            }
            // The time integral of margin can't exceed peak margin held for the whole duration.
            if (metrics.MarginTimeIntegralMoneySeconds > metrics.PeakUsedMarginMoney * metrics.DurationSeconds)
            {
                throw Missing(Localization.Messages.EW());
            }
            if (metrics.DurationSeconds == decimal.Zero && metrics.MarginTimeIntegralMoneySeconds != decimal.Zero)
            {
                throw Missing(Localization.Messages.EW());
            }
        }
        catch (OverflowException original)
        {
            // Overflow is reported as bad data, and the original exception is kept as the inner
            // exception.
            throw new InvalidDataException(Localization.Messages.Ew(), original);
        }
    }
}
