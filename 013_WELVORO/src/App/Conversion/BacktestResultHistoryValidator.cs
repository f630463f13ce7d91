/*
 * Rejects a backtest result whose stored audit history is incomplete or inconsistent, throwing
 * InvalidDataException at the first rule that fails. The status must be exactly "Completed", with
 * UTC start and completion times in order. Early-stop details must be present exactly when
 * StoppedEarly is set, starting equity must be positive, drawdown must be non-negative, and
 * capital usage metrics are checked when present. The stored total return must equal the
 * recomputed one, and the equity curve must be non-empty, pass BacktestResultValidator and end at
 * the final equity.
 */
using System;
using System.IO;
using WELVORO.Api.Models;

namespace App.Conversion;

/// <summary>
/// Rejects a backtest result that does not contain a complete, internally
/// consistent audit history.
/// </summary>
internal static class BacktestResultHistoryValidator
{
    public static void ValidateResult(BacktestResultResponse result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // The status comparison is ordinal, so "completed" fails. The property pattern binds
        // completedAt only when CompletedAt has a value, so a missing completion time fails here.
        if (!string.Equals(result.Status, "Completed", StringComparison.Ordinal)
            || result.StartedAt.Kind != DateTimeKind.Utc
            || result.CompletedAt is not { } completedAt
            || completedAt.Kind != DateTimeKind.Utc
            || completedAt < result.StartedAt)
            throw new InvalidDataException($"Backtest result '{result.Id}' is not a completed run with consistent UTC execution timestamps.");

        if (result.StoppedEarly)
        {
            // The stop time must be UTC, fall within the backtest's start and end dates inclusive,
            // and not come after completion.
            if (string.IsNullOrWhiteSpace(result.StopReason)
                || result.StoppedAt is not { } stoppedAt
                || stoppedAt.Kind != DateTimeKind.Utc
                || stoppedAt < result.BacktestStartDate
                || stoppedAt > result.BacktestEndDate
                || stoppedAt > completedAt)
                throw new InvalidDataException($"Backtest result '{result.Id}' has an inconsistent early-stop outcome.");
        }
        else if (result.StopReason != null || result.StoppedAt.HasValue)
        {
            // A run that did not stop early must leave both StopReason and StoppedAt unset.
            throw new InvalidDataException($"Backtest result '{result.Id}' has early-stop details although it did not stop early.");
        }

        // Rejecting a zero starting equity here also keeps the return division below from dividing
        // by zero.
        if (result.StartingEquity <= 0m || result.MaxDrawdownPct < 0m)
            throw new InvalidDataException($"Backtest result '{result.Id}' has a missing or invalid starting equity or maximum drawdown.");

        if (result.CapitalUsageMetrics is { } capitalUsageMetrics)
            CapitalUsageValidator.ValidateCapitalUsage(
                capitalUsageMetrics,
                result.BacktestStartDate,
                result.BacktestEndDate,
                result.StartingEquity,
                result.FinalEquity,
                result.StoppedEarly,
                result.StoppedAt,
                result.PortfolioReportingCurrency);

        decimal expectedReturn;
        try
        {
            // The order of operations matters for exact decimal equality: divide first, then
            // multiply. Example: starting 1000 and final 1100 give 100 / 1000 * 100 = 10.0, which
            // equals a stored 10, while a stored 9.99 fails because there is no rounding or
            // tolerance.
            expectedReturn = (result.FinalEquity - result.StartingEquity)
                / result.StartingEquity
                * 100m;
        }
        catch (OverflowException ex)
        {
            // Decimal arithmetic throws OverflowException when the quotient exceeds the decimal
            // range, and that is reported as bad data.
            throw new InvalidDataException($"Backtest result '{result.Id}' has a total return that cannot be computed.", ex);
        }
        if (result.TotalReturnPct != expectedReturn)
            throw new InvalidDataException($"Backtest result '{result.Id}' has an inconsistent total return.");

        var equityCurve = result.EquityCurve;
        // Null and empty curves get separate messages. Both are checked before the curve validator
        // runs and before [^1], which would throw on an empty list.
        if (equityCurve == null)
            throw new InvalidDataException($"Backtest result '{result.Id}' has no persisted equity curve.");
        if (equityCurve.Count == 0)
            throw new InvalidDataException($"Backtest result '{result.Id}' has an empty persisted equity curve.");

        BacktestResultValidator.ValidateEquityCurve(result);

        // [^1] is the last stored point, which must equal FinalEquity exactly.
        var storedFinalPoint = equityCurve[^1];
        if (storedFinalPoint.Equity != result.FinalEquity)
            throw new InvalidDataException($"Backtest result '{result.Id}' has a final equity that does not match its equity curve.");
    }
}
