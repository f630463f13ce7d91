#nullable enable

namespace WELVORO.Core.Futures;

/// <summary>
/// A roll rule expressed as a number of business or calendar days before a contract's
/// first notice day or last trade day.
/// </summary>
public sealed record FuturesRollRule(FuturesRollAnchor Anchor, int Days, FuturesRollDayCount DayCount)
{
    /// <summary>
    /// Days of 1 reads "1 business day before first notice day". Any anchor other than first notice
    /// day is described as last trade day.
    /// </summary>
    public string Describe()
    {
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{Days} {(DayCount == FuturesRollDayCount.BusinessDays ? "business" : "calendar")} day{(Days == 1 ? string.Empty : "s")} before {(Anchor == FuturesRollAnchor.FirstNoticeDay ? "first notice day" : "last trade day")}");
    }
}
