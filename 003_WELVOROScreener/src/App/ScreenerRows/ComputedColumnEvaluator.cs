using System;
using System.Collections.Generic;
using WELVORO.Screener.Models;

namespace App.ScreenerRows;

/// <summary>
/// Computes the value of a computed screener column from its weighted inputs:
/// <list type="bullet">
///   <item><c>weighted_sign_score</c>: each input contributes <c>sign(value) * weight</c>; the sum is rounded to the column's decimals;</item>
///   <item><c>threshold_signal</c>: each input contributes <c>value * weight</c>; a sum <c>&gt;= PositiveThreshold</c> → <c>+1</c>; <c>&lt;= NegativeThreshold</c> → <c>-1</c>; otherwise <c>0</c>.</item>
/// </list>
/// When any input value is missing the column is still handled, but its value
/// stays <c>null</c> rather than a guessed direction.
/// </summary>
internal static class ComputedColumnEvaluator
{
    public const string WeightedSignScore = "weighted_sign_score";
    public const string ThresholdSignal = "threshold_signal";

    public static bool TryComputeValue(
        ScreenerColumnSpec signalColumn,
        IReadOnlyDictionary<string, decimal?> valuesByColumnId,
        out decimal? score)
    {
        score = null;
        if (signalColumn.Kind != ScreenerColumnKind.Computed)
        {
            return false;
        }

        if (string.Equals(signalColumn.IndicatorType, WeightedSignScore, StringComparison.OrdinalIgnoreCase))
        {
            var total = 0m;
            foreach (var (columnId, weight) in signalColumn.ComputedInputs)
            {
                if (!valuesByColumnId.TryGetValue(columnId, out var value) || value is null)
                {
                    // A single missing input leaves the whole column null while still reporting it
                    // handled.
                    return true; // wait for all required inputs rather than guessing
                }
                // Only the sign counts: inputs 2.5 (weight 0.5), -0.1 (weight 1) and 0 (weight 2)
                // give 0.5 - 1 + 0 = -0.5, which rounds away from zero to -1 with Decimals unset.
                total += Math.Sign(value.Value) * (decimal)weight;
            }

            score = decimal.Round(total, signalColumn.Decimals ?? 0, MidpointRounding.AwayFromZero);
            return true;
        }

        if (string.Equals(signalColumn.IndicatorType, ThresholdSignal, StringComparison.OrdinalIgnoreCase))
        {
            var weightedSum = 0m;
            foreach (var (columnId, weight) in signalColumn.ComputedInputs)
            {
                if (!valuesByColumnId.TryGetValue(columnId, out var value) || value is null)
                {
                    return true; // wait for all required inputs rather than guessing
                }
                weightedSum += value.Value * (decimal)weight;
            }

            // Unset thresholds default to 0, so a sum of exactly 0 gives +1; the positive test
            // runs first and wins when thresholds overlap.
            var positiveThreshold = (decimal)(signalColumn.PositiveThreshold ?? 0);
            var negativeThreshold = (decimal)(signalColumn.NegativeThreshold ?? 0);
            score = weightedSum >= positiveThreshold ? 1m : weightedSum <= negativeThreshold ? -1m : 0m;
            return true;
        }

        // Unknown indicator types are not handled and leave score null.
        return false;
    }
}
