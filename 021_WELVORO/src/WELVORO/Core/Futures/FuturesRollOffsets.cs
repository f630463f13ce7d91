/*
 * Picks the pair of closes used to measure a futures roll offset, and records where they came
 * from. Roll times map to CME Globex trading dates, and pricing uses the business day before the
 * roll's trading date. TryPrice tries three sources in order: a daily close on that pricing date,
 * then the latest intraday bar both contracts share before the roll, then the first bar shared at
 * or after the roll. Bar lists are binary-searched, so they must be sorted by ascending Timestamp.
 */
using System.Globalization;
using WELVORO.Core.Models;

namespace WELVORO.Core.Futures;

public static class FuturesRollOffsets
{
    public const string OverrideLabel = "override";
    public const string PendingLabel = "pending";
    public const string FrozenMarker = "frozen";

    /// <summary>
    /// SpecifyKind only relabels the value as UTC and does not shift the clock, so Local or
    /// Unspecified inputs are read as UTC.
    /// </summary>
    public static DateOnly RollTradingDate(DateTime rollTimeUtc) =>
        CmeGlobexSession.GetTradingDate(DateTime.SpecifyKind(rollTimeUtc, DateTimeKind.Utc));

    /// <summary>
    /// The pricing session is the date CmeHolidayCalendar gives one business day before the roll's
    /// trading date.
    /// </summary>
    public static DateOnly PricingTradingDate(DateTime rollTimeUtc) =>
        CmeHolidayCalendar.BusinessDaysBefore(RollTradingDate(rollTimeUtc), 1);

    /// <summary>
    /// Only closes taken from the pricing session may freeze, and only once that session has ended.
    /// FirstCommonBarAfterRoll never freezes.
    /// </summary>
    public static bool CanFreeze(
        FuturesRollOffsetSource source,
        DateTime rollTimeUtc,
        DateTime nowUtc)
    {
        if (source is not (FuturesRollOffsetSource.DailyClose or FuturesRollOffsetSource.IntradayClose))
            return false;

        var pricingDate = PricingTradingDate(DateTime.SpecifyKind(rollTimeUtc, DateTimeKind.Utc));
        var sessionEnd = CmeGlobexSession.GetSessionEndUtc(pricingDate);
        // Reaching the session end exactly already counts as ended.
        return DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc) >= sessionEnd;
    }

    /// <summary>
    /// Invariant culture and the round-trip O format keep these descriptions the same under any
    /// machine locale.
    /// </summary>
    public static string DescribeFrozen(FuturesFrozenRollOffset frozen) =>
        string.Create(CultureInfo.InvariantCulture, $"{frozen.Source} {FrozenMarker} @ {frozen.FrozenAtUtc:O}");

    public static string DescribeDaily(DateOnly tradingDate) =>
        string.Create(CultureInfo.InvariantCulture, $"daily {tradingDate:O}");

    /// <summary>
    /// Minute is written as 1m, and every other timeframe uses its enum name.
    /// </summary>
    public static string DescribeIntraday(DateTime barOpenUtc, Timeframe timeframe) =>
        string.Create(CultureInfo.InvariantCulture, $"{(timeframe == Timeframe.Minute ? "1m" : timeframe.ToString())} {barOpenUtc:O}");

    public static FuturesRollPrices? TryPrice(
        DateTime rollTimeUtc,
        IReadOnlyList<Bar>? fromDaily,
        IReadOnlyList<Bar>? toDaily,
        IReadOnlyList<Bar>? fromIntraday,
        IReadOnlyList<Bar>? toIntraday)
    {
        var rollUtc = DateTime.SpecifyKind(rollTimeUtc, DateTimeKind.Utc);
        var pricingDate = PricingTradingDate(rollUtc);

        if (fromDaily is { Count: > 0 } && toDaily is { Count: > 0 })
        {
            var fromBar = LatestDailyOnOrBefore(fromDaily, pricingDate, rollUtc);
            var toBar = LatestDailyOnOrBefore(toDaily, pricingDate, rollUtc);
            // LatestDailyOnOrBefore can fall back to an older session, so both bars must also sit
            // on the pricing date itself, or a stale close would be used.
            if (fromBar is not null && toBar is not null
                && CmeGlobexSession.GetTradingDate(fromBar.Timestamp) == pricingDate
                && CmeGlobexSession.GetTradingDate(toBar.Timestamp) == pricingDate)
            {
                return new FuturesRollPrices(
                    fromBar.Close,
                    toBar.Close,
                    FuturesRollOffsetSource.DailyClose,
                    DescribeDaily(pricingDate),
                    fromBar.Timestamp);
            }
        }

        if (fromIntraday is { Count: > 0 } && toIntraday is { Count: > 0 })
        {
            var aligned = AlignIntraday(fromIntraday, toIntraday, pricingDate, rollUtc);
            if (aligned is not null)
            {
                var (fromBar, toBar) = aligned.Value;
                return new FuturesRollPrices(
                    fromBar.Close,
                    toBar.Close,
                    FuturesRollOffsetSource.IntradayClose,
                    DescribeIntraday(fromBar.Timestamp, fromBar.Timeframe),
                    fromBar.Timestamp);
            }
        }

        // As a last resort, take the first timestamp both contracts share at or after the roll,
        // trying intraday before daily. This overload returns null for missing or empty lists.
        var fallback = AlignIntraday(fromIntraday, toIntraday, rollUtc)
            ?? AlignIntraday(fromDaily, toDaily, rollUtc);
        if (fallback is not null)
        {
            var (fromBar, toBar) = fallback.Value;
            return new FuturesRollPrices(
                fromBar.Close,
                toBar.Close,
                FuturesRollOffsetSource.FirstCommonBarAfterRoll,
                string.Create(CultureInfo.InvariantCulture, $"common bar {fromBar.Timestamp:O} (pricing {pricingDate:O})"),
                fromBar.Timestamp);
        }

        return null;
    }

    private static Bar? LatestDailyOnOrBefore(
        IReadOnlyList<Bar> bars,
        DateOnly tradingDate,
        DateTime rollTimeUtc)
    {
        // Walks from the end, so with ascending bars the first bar kept is the latest. Bars on the
        // target date stamped at or after the roll are skipped.
        for (var i = bars.Count - 1; i >= 0; i--)
        {
            var bar = bars[i];
            if (bar is null)
                continue;
            var barDate = CmeGlobexSession.GetTradingDate(bar.Timestamp);
            if (barDate > tradingDate)
                continue;
            if (barDate == tradingDate && bar.Timestamp >= rollTimeUtc)
                continue;
            return bar;
        }

        return null;
    }

    private static (Bar From, Bar To)? AlignIntraday(
        IReadOnlyList<Bar> from,
        IReadOnlyList<Bar> to,
        DateOnly tradingDate,
        DateTime rollTimeUtc)
    {
        var sessionStart = CmeGlobexSession.GetSessionStartUtc(tradingDate);
        var fromStart = LowerBound(from, sessionStart);
        var toStart = LowerBound(to, sessionStart);

        var byTime = new Dictionary<DateTime, Bar>();
        // Collects to-bars from the session start up to, but excluding, the roll time, keeping
        // only bars on the target trading date. Duplicate timestamps keep the later bar.
        for (var index = toStart; index < to.Count; index++)
        {
            var bar = to[index];
            if (bar.Timestamp >= rollTimeUtc)
                break;
            if (CmeGlobexSession.GetTradingDate(bar.Timestamp) != tradingDate)
                continue;
            byTime[bar.Timestamp] = bar;
        }

        if (byTime.Count == 0)
            return null;

        // Scans from-bars backwards from the last one before the roll, so the first exact match is
        // the latest common bar. For example, from-bars at 14:00, 14:01 and 14:02, to-bars at
        // 14:00 and 14:01, and a roll at 14:02 give the 14:01 pair.
        for (var index = LowerBound(from, rollTimeUtc) - 1; index >= fromStart; index--)
        {
            var fromBar = from[index];
            var barDate = CmeGlobexSession.GetTradingDate(fromBar.Timestamp);
            if (barDate != tradingDate)
                continue;
            if (byTime.TryGetValue(fromBar.Timestamp, out var toBar))
                return (fromBar, toBar);
        }

        return null;
    }

    private static (Bar From, Bar To)? AlignIntraday(
        IReadOnlyList<Bar>? from,
        IReadOnlyList<Bar>? to,
        DateTime rollTimeUtc)
    {
        if (from is null || to is null || from.Count <= 0 || to.Count <= 0)
            return null;
        var fromIndex = LowerBound(from, rollTimeUtc);
        var toIndex = LowerBound(to, rollTimeUtc);
        // Merge walk that advances the earlier side until the timestamps match. For example,
        // from-bars at 10:00 and 10:05 with to-bars at 10:02 and 10:05 pair at 10:05.
        while (fromIndex < from.Count && toIndex < to.Count)
        {
            var fromDate = from[fromIndex].Timestamp;
            var toDate = to[toIndex].Timestamp;
            if (fromDate == toDate)
                return (from[fromIndex], to[toIndex]);
            if (fromDate < toDate) fromIndex++;
            else toIndex++;
        }
        return null;
    }

    /// <summary>
    /// Returns the first index whose Timestamp is at or after utc, or Count if there is none. For
    /// example, times 1, 3, 5 give 1 for 3 and 3 for 6. Requires ascending timestamps.
    /// </summary>
    private static int LowerBound(IReadOnlyList<Bar> bars, DateTime utc)
    {
        var lo = 0;
        var hi = bars.Count;
        while (lo < hi)
        {
            var mid = lo + (hi - lo) / 2;
            if (bars[mid].Timestamp < utc)
                lo = mid + 1;
            else
                hi = mid;
        }

        return lo;
    }
}
