using System;
using System.Runtime;
using WELVORO.Core.Models;

namespace WELVORO.Core.MarketData;

/// <summary>
/// Trading-date rules for cTrader-style brokers whose trading day begins at
/// 17:00 New York time.
/// </summary>
public static class CTraderTradingCalendarRules {
  /// <summary>Shift added to New York local time so that each trading date begins at 17:00 Eastern.</summary>
  private static readonly TimeSpan fixedTradingDayOffset = TimeSpan.FromHours (7);

  /// <summary>
  /// Tries the IANA id first, then the Windows id.
  /// </summary>
  private static readonly Lazy<TimeZoneInfo> easternTimeZone = new (static () =>
    TimeZoneInfo.TryFindSystemTimeZoneById ("America/New_York", out var value)
      ? value
      : TimeZoneInfo.FindSystemTimeZoneById ("Eastern Standard Time"));

  /// <summary>
  /// Returns the trading date that contains <paramref name="timestampUtc"/>.
  /// Each trading date begins at 17:00 New York time on the previous calendar day.
  /// </summary>
  public static DateOnly GetTradingDate (DateTime timestampUtc) {
    if (timestampUtc.Kind != DateTimeKind.Utc) {
      throw new ArgumentException ("Timestamp must be UTC.", nameof (timestampUtc));
    }

    var eastern = TimeZoneInfo.ConvertTimeFromUtc (timestampUtc, easternTimeZone.Value);
    // Adding seven hours moves 17:00 Eastern to midnight. For example, Monday 18:00 becomes
    // Tuesday 01:00, so the trading date is Tuesday.
    var shifted = eastern + fixedTradingDayOffset;
    return DateOnly.FromDateTime (shifted);
  }

  public static DateTime GetTradingDateOpenUtc (DateOnly tradingDate) {
    // Midnight of the trading date minus seven hours is 17:00 Eastern on the day before.
    // Converting through the zone gives 21:00 UTC under daylight time and 22:00 UTC otherwise.
    var easternOpen = tradingDate.ToDateTime (TimeOnly.MinValue) - fixedTradingDayOffset;
    return TimeZoneInfo.ConvertTimeToUtc (DateTime.SpecifyKind (easternOpen, DateTimeKind.Unspecified), easternTimeZone.Value);
  }

  public static bool IsTradingDateOpen (DateTime timestampUtc) {
    if (timestampUtc.Kind != DateTimeKind.Utc) {
      return false;
    }

    var timeOfDay = timestampUtc.TimeOfDay;
    // Opens can only fall at those two UTC hours, so other times are rejected before any zone
    // conversion.
    if (timeOfDay != TimeSpan.FromHours (21) && timeOfDay != TimeSpan.FromHours (22)) {
      return false;
    }

    return GetTradingDateOpenUtc (GetTradingDate (timestampUtc)) == timestampUtc;
  }

  public static DateTime GetPeriodEndUtc (Timeframe timeframe, DateTime periodStartUtc) {
    if (timeframe.Unit is not (Timeframe.TimeframeUnit.Day or Timeframe.TimeframeUnit.Week or Timeframe.TimeframeUnit.Month)) {
      throw new ArgumentException ("Unknown timeframe unit.", nameof (timeframe));
    }

    // Unspecified kinds are taken as already UTC.
    var periodStart = periodStartUtc.Kind switch {
      DateTimeKind.Utc => periodStartUtc,
      DateTimeKind.Local => periodStartUtc.ToUniversalTime (),
      _ => DateTime.SpecifyKind (periodStartUtc, DateTimeKind.Utc),
    };

    var previousTradingDate = GetTradingDate (periodStart);

    return GetTradingDateOpenUtc (DateOnly.FromDateTime (timeframe.AddTo (previousTradingDate.ToDateTime (TimeOnly.MinValue, DateTimeKind.Utc))));
  }
}
