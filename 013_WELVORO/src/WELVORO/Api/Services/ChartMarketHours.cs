/*
 * Tests whether a UTC interval touches the trading window of any Eastern-time calendar day it
 * spans.
 */
using System.Text.Json;

namespace WELVORO.Api.Services;

public sealed partial class ChartMarketHours
{
    public const string ParameterName = "WelvoroChartMarketHours";
    private readonly ChartMarketHoursMode mode;

    public bool Overlaps(DateTime startUtc, DateTime endUtc)
    {
        var start = ToUtc(startUtc);
        var exclusiveEnd = ToUtc(endUtc);
        // An empty or reversed interval is widened to one minute, so a single instant is still
        // tested.
        if (exclusiveEnd <= start)
            exclusiveEnd = start.AddMinutes(1);
        var day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(start, EasternTime));
        // The exclusive end minus one tick keeps an interval ending exactly at Eastern midnight
        // from reaching into the next day.
        var lastDay = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(exclusiveEnd.AddTicks(-1), EasternTime));
        while (day <= lastDay)
        {
            var window = GetWindow(day);
            // Days with no window are skipped.
            if (window is not null &&
                window.Value.Start < exclusiveEnd &&
                window.Value.End > start)
            {
                return true;
            }
            day = day.AddDays(1);
        }
        return false;
    }
}
