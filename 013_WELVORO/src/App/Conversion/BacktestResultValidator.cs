/*
 * Checks a backtest result's stored equity curve and throws InvalidDataException, with the result
 * id in the message, at the first rule it breaks. The result must have at least two points, a
 * non-negative MaxPositiveEquityDelta and a contract that EquityCurveDownsampler accepts. The loop
 * then walks the points in order, requiring UTC timestamps that strictly increase and equity equal
 * to cash plus unrealized profit. At the end, the first and last equity must match StartingEquity
 * and FinalEquity.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Messages = Localization.Messages;

namespace App.Conversion;

internal static class BacktestResultValidator
{
    public static void ValidateEquityCurve(BacktestResultResponse result)
    {
        ArgumentNullException.ThrowIfNull(result, Messages.Ex());

        var curve = result.EquityCurve;
        if (curve is null || curve.Count < 2)
        {
            throw new InvalidDataException(Messages.dI() + result.Id + Messages.eW());
        }

        if (result.MaxPositiveEquityDelta < decimal.Zero)
        {
            throw new InvalidDataException(Messages.dI() + result.Id + Messages.ew());
        }

        var contract = result.RunManifest.PersistedEquityCurveContract;
        // A curve whose contract equals Messages.eX() counts as anchored at the start, and that
        // changes both the first-point check and the ordering rule below.
        var anchoredAtStart = contract == Messages.eX();
        if (!EquityCurveDownsampler.IsSupportedPersistenceContract(contract))
        {
            throw new InvalidDataException(Messages.dI() + result.Id + Messages.ex());
        }

        // An anchored curve must begin exactly at BacktestStartDate, with cash equal to
        // StartingEquity and zero unrealized profit.
        if (anchoredAtStart
            && (curve[0].Timestamp != result.BacktestStartDate
                || curve[0].Cash != result.StartingEquity
                || curve[0].UnrealizedProfit != decimal.Zero))
        {
            throw new InvalidDataException(Messages.dI() + result.Id + Messages.eY());
        }

        DateTime? previous = null;
        for (var i = 0; i < curve.Count; i++)
        {
            var point = curve[i];

            // With an anchored start, the second point may repeat the start timestamp.
            var allowsDuplicateStart = anchoredAtStart
                && i == 1
                && point.Timestamp == curve[0].Timestamp
                && point.Timestamp == result.BacktestStartDate;

            // A repeated timestamp is allowed only for the anchored duplicate at index 1. With an
            // anchored start S, points S, S, S+1h pass, but the same points fail at index 1
            // without anchoring.
            var outOfOrder = previous.HasValue
                && (point.Timestamp < previous.Value
                    || (point.Timestamp == previous.Value && !allowsDuplicateStart));

            if (point.Timestamp.Kind != DateTimeKind.Utc || outOfOrder)
            {
                var suffix = anchoredAtStart ? Messages.eZ() : Messages.ey();
                throw new InvalidDataException(Messages.dI() + result.Id + suffix);
            }

            // The decimal comparison is exact, with no tolerance for rounding.
            if (point.Equity != point.Cash + point.UnrealizedProfit)
            {
                throw new InvalidDataException(
                    Messages.dI()
                    + result.Id
                    + Messages.ez()
                    + point.Timestamp.ToString(Messages.DQ())
                    + Messages.Bc());
            }

            previous = point.Timestamp;
        }

        // Indexing curve[0] and curve[^1] cannot fail, because the count was already checked to be
        // at least two.
        if (curve[0].Equity != result.StartingEquity
            || curve[^1].Equity != result.FinalEquity)
        {
            throw new InvalidDataException(Messages.dI() + result.Id + Messages.FA());
        }
    }
}
