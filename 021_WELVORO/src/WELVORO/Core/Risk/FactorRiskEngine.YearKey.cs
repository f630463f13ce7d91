/*
 * Checks one named input series of dated returns and keeps the returns dated on or before the
 * as-of date, keyed by date.
 */
using System;
using System.Collections.Generic;
using WELVORO.Core.Localization;

namespace WELVORO.Core.Risk;

public sealed partial class FactorRiskEngine
{
    private static Dictionary<DateOnly, double> YearKey(string source,
        IReadOnlyList<FactorRiskObservation>? rows,
        DateOnly asOf)
    {
        // Between 1 and 20000 rows are accepted; null or empty input fails the count check.
        if (rows is null || rows.Count is <= 0 or > 20000)
        {
            Require(false, "factor risk observation count",
                $"FactorRiskInput.{source}" + RiskText.Tx.bfw());
        }

        var dates = new HashSet<DateOnly>();
        var result = new Dictionary<DateOnly, double>();
        // Every row is validated, including rows after asOf that are then dropped.
        foreach (var row in rows!)
        {
            Require(row is not null && row.Date != default && double.IsFinite(row.Return) &&
                    Math.Abs(row.Return) <= 1.0e6, "factor risk observations",
                $"FactorRiskInput.{source} contains an invalid row.");
            // A previous date, when given, must be strictly earlier than the row's date.
            Require(row!.PreviousDate is null || row.PreviousDate < row.Date, "factor risk previous dates",
                $"FactorRiskInput.{source} contains a non-monotone previous date.");
            // HashSet.Add returns false for a repeat, so a duplicate date anywhere in the series
            // fails.
            Require(dates.Add(row.Date), "factor risk observation dates",
                $"FactorRiskInput.{source} contains duplicate date {row.Date:yyyy-MM-dd}.");
            if (row.Date <= asOf)
            {
                result.Add(row.Date, row.Return);
            }
        }

        return result;
    }
}
