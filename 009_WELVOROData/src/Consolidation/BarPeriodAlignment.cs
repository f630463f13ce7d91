/*
 * Maps UTC timestamps to the UTC instant where their OHLCV bar period opens, and to that period's
 * exclusive end, using a day-open rule built from an immutable mode, offset and optional time
 * zone. GetPeriodStart first sends Day, Week and Month timeframes in the two calendar modes to the
 * New York or cTrader calendar floors. Every other case floors by unit: second, minute and hour
 * buckets restart at each shifted trading-day open, days count from the Unix epoch, weeks from the
 * Monday 1970-01-05 and months from January of year 1. GetPeriodEnd follows the same routing, adds
 * one timeframe, and cuts intraday buckets at the next shifted day open. Floor division keeps
 * bucket numbers right for instants before these origins, and equality compares all three stored
 * fields.
 */
using System.Text;
using WELVORO.Core.Futures;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;

namespace WELVORO.Data.Consolidation;

/// <summary>
/// Configures the UTC instant where each aligned OHLCV period opens.
/// </summary>
public readonly struct BarPeriodAlignment : IEquatable<BarPeriodAlignment>
{
    /// <summary>
    /// Origin for daily buckets; day counts are whole days from this midnight, so multi-day groups
    /// line up on the epoch rather than on any month or week.
    /// </summary>
    private static readonly DateTime Unix = DateTime.UnixEpoch;
    /// <summary>
    /// The first Monday after the epoch, so week numbers counted from here always floor to a
    /// Monday; the DateOnly copies below serve the cTrader calendar floors.
    /// </summary>
    private static readonly DateTime Monday = new(1970, 1, 5, 0, 0, 0, DateTimeKind.Utc);
    private static readonly DateOnly UnixDate = DateOnly.FromDateTime(Unix);
    private static readonly DateOnly MondayDate = DateOnly.FromDateTime(Monday);
    private readonly BarPeriodAlignmentMode mode;
    private readonly TimeSpan sessionStartOffset;
    private readonly TimeZoneInfo? sessionTimeZone;

    /// <summary>
    /// Creates a bar alignment rule.
    /// </summary>
    public BarPeriodAlignment(
        BarPeriodAlignmentMode mode,
        TimeSpan sessionStartOffset,
        TimeZoneInfo? sessionTimeZone = null)
    {
        // Rejects integers cast to the enum that name no member, so instances built here only
        // carry named modes into the switches below.
        if (!Enum.IsDefined(mode))
            throw new ArgumentOutOfRangeException(nameof(mode));
        // Only local session alignment reads the zone; the other modes accept null, and any zone
        // passed to them is still compared by Equals.
        if (mode == BarPeriodAlignmentMode.LocalSessionOpen && sessionTimeZone is null)
            throw new ArgumentNullException(nameof(sessionTimeZone));

        this.mode = mode;
        // The offset is wrapped into [0, 24h): -2h becomes 22h and 26h becomes 2h, so two offsets
        // a whole day apart compare equal.
        this.sessionStartOffset = Normalize(sessionStartOffset);
        this.sessionTimeZone = sessionTimeZone;
    }

    public BarPeriodAlignmentMode Mode => mode;

    public TimeSpan SessionStartOffset => sessionStartOffset;

    public TimeZoneInfo? SessionTimeZone => sessionTimeZone;

    public static BarPeriodAlignment Utc { get; } = new(
        BarPeriodAlignmentMode.UtcMidnight,
        TimeSpan.Zero);

    public static BarPeriodAlignment FixedSession(TimeSpan sessionStartOffset)
        => new(BarPeriodAlignmentMode.FixedSessionStart, sessionStartOffset);

    /// <summary>
    /// In this mode the stored offset drives GetSessionOpenUtcOffset and daily buckets, while
    /// intraday buckets and their ends use the fixed 22:00 or 21:00 UTC open chosen by the US
    /// daylight-saving check.
    /// </summary>
    public static BarPeriodAlignment CTrader(TimeSpan dailySessionStartOffset)
        => new(BarPeriodAlignmentMode.CTraderUsDst, dailySessionStartOffset);

    public static BarPeriodAlignment NewYorkEquityCalendar { get; } = new(
        BarPeriodAlignmentMode.NewYorkEquityCalendar,
        TimeSpan.Zero);

    public static BarPeriodAlignment CTraderCalendar { get; } = new(
        BarPeriodAlignmentMode.CTraderTradingCalendar,
        TimeSpan.FromHours(17));

    public static DateOnly GetCTraderTradingDate(DateTime timestampUtc)
    {
        return CTraderTradingCalendarRules.GetTradingDate(timestampUtc);
    }

    public static DateTime GetCTraderTradingDateOpenUtc(DateOnly tradingDate)
    {
        return CTraderTradingCalendarRules.GetTradingDateOpenUtc(tradingDate);
    }

    /// <summary>
    /// The key is the UTC calendar date on which the timestamp's trading date opens, returned as
    /// midnight with Kind Utc.
    /// </summary>
    public static DateTime GetCTraderDailyKeyUtc(DateTime timestampUtc)
    {
        return DateTime.SpecifyKind(
            GetCTraderTradingDateOpenUtc(GetCTraderTradingDate(timestampUtc)).Date,
            DateTimeKind.Utc);
    }

    public static (DateTime StartUtc, DateTime EndUtc) GetCTraderDailyKeyPeriodUtc(
        DateOnly dailyKey)
    {
        // The inverse of GetCTraderDailyKeyUtc treats the key as the day before the trading date,
        // so the period runs from that trading date's open to the next trading date's open.
        var tradingDate = dailyKey.AddDays(1);
        return (
            GetCTraderTradingDateOpenUtc(tradingDate),
            GetCTraderTradingDateOpenUtc(tradingDate.AddDays(1)));
    }

    public static BarPeriodAlignment LocalSession(
        TimeZoneInfo timeZone,
        TimeSpan localSessionOpen)
    {
        // The exception thrown here names timeZone, not the constructor's sessionTimeZone.
        ArgumentNullException.ThrowIfNull(timeZone);
        return new BarPeriodAlignment(
            BarPeriodAlignmentMode.LocalSessionOpen,
            localSessionOpen,
            timeZone);
    }

    public static BarPeriodAlignment CmeGlobex { get; } = LocalSession(
        CmeGlobexSession.ChicagoTimeZone,
        CmeGlobexSession.SessionOpenLocal);

    /// <summary>
    /// Returns this alignment's trading-day open offset for a timestamp.
    /// </summary>
    public TimeSpan GetSessionOpenUtcOffset(DateTime timestampUtc)
    {
        if (timestampUtc.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException(
                "Timestamp must use DateTimeKind.Utc.",
                nameof(timestampUtc));
        }

        // UtcMidnight and the New York calendar report a zero offset, and CTraderUsDst reports its
        // stored offset here, not the DST-dependent open used for intraday buckets.
        switch (Mode)
        {
            case BarPeriodAlignmentMode.UtcMidnight:
            case BarPeriodAlignmentMode.NewYorkEquityCalendar:
                return TimeSpan.Zero;
            case BarPeriodAlignmentMode.FixedSessionStart:
            case BarPeriodAlignmentMode.CTraderUsDst:
                return SessionStartOffset;
            case BarPeriodAlignmentMode.LocalSessionOpen:
                return this.GetLocalSessionOpenOffset(timestampUtc);
            case BarPeriodAlignmentMode.CTraderTradingCalendar:
                // Only the time of day of the trading date's open is returned; its date is
                // dropped.
                return GetCTraderTradingDateOpenUtc(GetCTraderTradingDate(timestampUtc))
                    .TimeOfDay;
            default:
                return SessionStartOffset;
        }
    }

    /// <summary>
    /// Returns the UTC instant where the period enclosing the timestamp opens.
    /// </summary>
    public DateTime GetPeriodStart(Timeframe timeframe, DateTime timestampUtc)
    {
        if (timeframe.IsTick)
            throw new ArgumentException(
                "Tick data is event-based and cannot be derived from a calendar period.",
                nameof(timeframe));

        if (timestampUtc.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException(
                "Timestamp must use DateTimeKind.Utc.",
                nameof(timestampUtc));
        }

        // The calendar floors only take Day, Week and Month; intraday timeframes in these modes
        // fall through to the unit switch below.
        if (this.UsesNewYorkEquityCalendar(timeframe))
        {
            return FloorToNewYorkEquityCalendarPeriod(
                timeframe,
                UsEquityCalendarRules.GetNewYorkDateLabel(timestampUtc));
        }

        if (this.UsesCTraderTradingCalendar(timeframe))
        {
            return FloorToCTraderTradingCalendarPeriod(
                timeframe,
                GetCTraderTradingDate(timestampUtc));
        }

        // Week and Month floors are static and ignore the mode's offset, so they always open at
        // UTC midnight on a Monday or on a month's first day.
        return timeframe.Unit switch
        {
            Timeframe.TimeframeUnit.Second => FloorToOffsetInterval(timeframe.ToTimeSpan(), timestampUtc),
            Timeframe.TimeframeUnit.Minute => FloorToOffsetInterval(timeframe.ToTimeSpan(), timestampUtc),
            Timeframe.TimeframeUnit.Hour => FloorToOffsetInterval(timeframe.ToTimeSpan(), timestampUtc),
            Timeframe.TimeframeUnit.Day => FloorToDailyPeriod(timeframe.Value, timestampUtc),
            Timeframe.TimeframeUnit.Week => FloorToWeeklyPeriod(timeframe.Value, timestampUtc),
            Timeframe.TimeframeUnit.Month => FloorToMonthlyPeriod(timeframe.Value, timestampUtc),
            _ => throw new InvalidOperationException($"{timeframe} is not supported."),
        };
    }

    /// <summary>
    /// Returns the period-start key for the bar in the matching timeframe.
    /// </summary>
    public DateTime GetPeriodStart(Timeframe timeframe, Bar source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // A daily-or-longer source bar's timestamp date is used directly as its New York date
        // label instead of being converted from an instant.
        if (this.UsesNewYorkEquityCalendar(timeframe) &&
            source.Timeframe is { IsIntraday: false, IsTick: false })
        {
            // Kind must be Utc because the floor reruns GetPeriodStart on the Utc alignment, which
            // rejects other kinds.
            return FloorToNewYorkEquityCalendarPeriod(
                timeframe,
                DateTime.SpecifyKind(source.Timestamp.Date, DateTimeKind.Utc));
        }

        // Intraday or tick source bars, and all non-cTrader modes, go through the timestamp
        // overload.
        if (!this.UsesCTraderTradingCalendar(timeframe) ||
            source.Timeframe is not { IsIntraday: false, IsTick: false })
        {
            return GetPeriodStart(timeframe, source.Timestamp);
        }

        // A daily-or-longer source bar is stamped with its daily key, so adding one day recovers
        // its trading date, matching GetCTraderDailyKeyPeriodUtc.
        return FloorToCTraderTradingCalendarPeriod(
            timeframe,
            DateOnly.FromDateTime(source.Timestamp).AddDays(1));
    }

    /// <summary>
    /// Returns the exclusive UTC end of a period opening at the instant supplied.
    /// </summary>
    public DateTime GetPeriodEnd(Timeframe timeframe, DateTime periodStartUtc)
    {
        if (this.UsesNewYorkEquityCalendar(timeframe))
        {
            // The start's UTC date is taken as the label, one timeframe is added, and the result
            // is turned into that later label's New York midnight.
            return UsEquityCalendarRules.GetNewYorkMidnightUtc(
                timeframe.AddTo(periodStartUtc.Date));
        }

        if (this.UsesCTraderTradingCalendar(timeframe))
        {
            return CTraderTradingCalendarRules.GetPeriodEndUtc(
                timeframe,
                periodStartUtc);
        }

        var periodEndUtc = timeframe.AddTo(periodStartUtc);

        // Intraday buckets restart at every shifted day, so the last bucket of a day ends there.
        if (timeframe.Unit is
                Timeframe.TimeframeUnit.Second or
                Timeframe.TimeframeUnit.Minute or
                Timeframe.TimeframeUnit.Hour)
        {
            // Example: fixed 17:00 offset, 7-hour bars, start 14:00 UTC. The end would be 21:00,
            // but shifting back gives the previous day, whose next open is 17:00 today, so the end
            // becomes 17:00.
            var offset = GetLocalTradingDateOpenUtc(periodStartUtc);
            var nextDayStartUtc = (periodStartUtc - offset).Date.AddDays(1) + offset;
            if (periodEndUtc > nextDayStartUtc)
                periodEndUtc = nextDayStartUtc;
        }

        return periodEndUtc;
    }

    /// <summary>
    /// True only in New York calendar mode for Day, Week or Month timeframes; the cTrader predicate
    /// below has the same shape.
    /// </summary>
    private bool UsesNewYorkEquityCalendar(Timeframe timeframe)
    {
        var newYorkSession =
            Mode == BarPeriodAlignmentMode.NewYorkEquityCalendar;

        newYorkSession =
            newYorkSession &&
            timeframe.Unit is
                Timeframe.TimeframeUnit.Day or
                Timeframe.TimeframeUnit.Week or
                Timeframe.TimeframeUnit.Month;

        return newYorkSession;
    }

    private bool UsesCTraderTradingCalendar(Timeframe timeframe)
    {
        var useCTrader =
            Mode == BarPeriodAlignmentMode.CTraderTradingCalendar;

        useCTrader =
            useCTrader &&
            timeframe.Unit is
                Timeframe.TimeframeUnit.Day or
                Timeframe.TimeframeUnit.Week or
                Timeframe.TimeframeUnit.Month;

        return useCTrader;
    }

    private static DateTime FloorToCTraderTradingCalendarPeriod(
        Timeframe timeframe,
        DateOnly tradingDate)
    {
        // Example: 3-day bars, trading date 4 days after the epoch. Floor(4 / 3) = 1 gives the
        // date 3 days after the epoch, and the bar opens at that trading date's open.
        if (timeframe.Unit == Timeframe.TimeframeUnit.Day)
        {
            var periodIndex = checked(FloorDiv(
                tradingDate.DayNumber - UnixDate.DayNumber,
                timeframe.Value));

            var periodDate = UnixDate.AddDays(checked(periodIndex * timeframe.Value));
            return GetCTraderTradingDateOpenUtc(periodDate);
        }

        if (timeframe.Unit == Timeframe.TimeframeUnit.Week)
        {
            // Trading dates are grouped into Monday-based weeks, then into runs of N weeks counted
            // from 1970-01-05; the bar opens at the open of that Monday's trading date.
            var mondayIndex = checked(FloorDiv(tradingDate.DayNumber - MondayDate.DayNumber, 7));
            var periodIndex = checked(FloorDiv(mondayIndex, timeframe.Value));
            var periodDate = MondayDate.AddDays(checked(periodIndex * timeframe.Value * 7));
            return GetCTraderTradingDateOpenUtc(periodDate);
        }

        var monthIndex = checked((tradingDate.Year - 1) * 12 + tradingDate.Month - 1);

        // monthIndex is never negative because years start at 1, so plain division already floors.
        var completeMonthIndex = checked(
            monthIndex / timeframe.Value * timeframe.Value);

        var month = new DateOnly(
            completeMonthIndex / 12 + 1,
            completeMonthIndex % 12 + 1,
            1);

        return GetCTraderTradingDateOpenUtc(month);
    }

    private static DateTime FloorToNewYorkEquityCalendarPeriod(
        Timeframe timeframe,
        DateTime timestampUtc)
    {
        // The date label is floored with UTC midnight, Monday weeks and month starts, then that
        // floored label is turned into a UTC instant.
        return UsEquityCalendarRules.GetNewYorkMidnightUtc(
            Utc.GetPeriodStart(timeframe, timestampUtc));
    }

    private DateTime FloorToOffsetInterval(TimeSpan interval, DateTime timestampUtc)
    {
        // The timestamp is shifted back by the day open, its time of day is floored to whole
        // intervals from the shifted midnight, then shifted forward. Example: 17:00 offset, 7h
        // interval, 15:00 UTC gives local 22:00 of the day before, 3 intervals, and a start at
        // 14:00 UTC.
        var offset = GetLocalTradingDateOpenUtc(timestampUtc);

        var localTimestamp = timestampUtc - offset;
        var remainder = localTimestamp.TimeOfDay;
        var completeIntervals = remainder.Ticks / interval.Ticks;

        return localTimestamp.Date
            .AddTicks(completeIntervals * interval.Ticks) +
            offset;
    }

    private TimeSpan GetLocalTradingDateOpenUtc(DateTime timestampUtc)
    {
        // Returns an offset from UTC midnight, not an instant; both cTrader modes start from 22:00
        // UTC.
        var offset = Mode switch
        {
            BarPeriodAlignmentMode.UtcMidnight or
            BarPeriodAlignmentMode.NewYorkEquityCalendar =>
                TimeSpan.Zero,
            BarPeriodAlignmentMode.FixedSessionStart =>
                SessionStartOffset,
            BarPeriodAlignmentMode.LocalSessionOpen =>
                this.GetLocalSessionOpenOffset(timestampUtc),
            BarPeriodAlignmentMode.CTraderUsDst or
            BarPeriodAlignmentMode.CTraderTradingCalendar =>
                TimeSpan.FromHours(22),
            _ =>
                throw new InvalidOperationException(
                    $"{Mode} is not a supported alignment."),
        };

        // During US daylight saving the cTrader open moves one hour earlier, to 21:00 UTC.
        if (Mode is BarPeriodAlignmentMode.CTraderUsDst or
                BarPeriodAlignmentMode.CTraderTradingCalendar &&
            IsDaylightSavingTimeUs(timestampUtc))
        {
            return TimeSpan.FromHours(21);
        }

        return offset;
    }

    /// <summary>
    /// Returns the UTC time of day where the local trading session enclosing the timestamp opens.
    /// </summary>
    private TimeSpan GetLocalSessionOpenOffset(DateTime timestampUtc)
    {
        if (SessionTimeZone is null)
        {
            throw new InvalidOperationException(
                "A session time zone is required for local session alignment.");
        }

        // Example: an open of 17:00 local in a zone at UTC-6 gives 23:00 UTC; after a daylight
        // shift to UTC-5 it gives 22:00.
        var localTimestamp = TimeZoneInfo.ConvertTimeFromUtc(timestampUtc, SessionTimeZone);
        var sessionOpen = DateTime.SpecifyKind(
            localTimestamp.Date + SessionStartOffset,
            DateTimeKind.Unspecified);

        // A local time before the open belongs to the session that opened the previous local day.
        if (localTimestamp.TimeOfDay < SessionStartOffset)
            sessionOpen = sessionOpen.AddDays(-1);

        // An open that falls in a spring-forward gap does not exist locally, so it is moved one
        // hour later before conversion.
        if (SessionTimeZone.IsInvalidTime(sessionOpen))
            sessionOpen = sessionOpen.AddHours(1);

        return TimeZoneInfo.ConvertTimeToUtc(sessionOpen, SessionTimeZone).TimeOfDay;
    }

    /// <summary>
    /// Counts consecutive day buckets from the Unix epoch, shifted by the session open.
    /// </summary>
    private DateTime FloorToDailyPeriod(
        int dayCount,
        DateTime timestampUtc)
    {
        // CTraderUsDst and FixedSessionStart both use the stored offset; the calendar modes never
        // reach here for Day timeframes.
        var offset = Mode switch
        {
            BarPeriodAlignmentMode.UtcMidnight => TimeSpan.Zero,
            BarPeriodAlignmentMode.LocalSessionOpen => this.GetLocalSessionOpenOffset(timestampUtc),
            _ => SessionStartOffset,
        };

        var localTimestamp = timestampUtc - offset;
        var daySpan = localTimestamp.Date - Unix;
        // FloorDiv keeps days before the epoch on the right side. Example: 2-day bars, one day
        // before the epoch, gives FloorDiv(-1, 2) = -1, so the bar opens 2 days before the epoch.
        var periodCount = FloorDiv(daySpan.Days, dayCount);

        return Unix.AddDays(checked(periodCount * dayCount)) + offset;
    }

    /// <summary>
    /// Counts consecutive Monday-Sunday week buckets from the Unix-week origin.
    /// </summary>
    private static DateTime FloorToWeeklyPeriod(int weekCount, DateTime timestampUtc)
    {
        // Example: 3 days before 1970-01-05 gives FloorDiv(-3, 7) = -1, so the bar still opens on
        // the preceding Monday.
        var daySpan = timestampUtc.Date - Monday;
        var mondayBasedWeek = FloorDiv(daySpan.Days, 7);
        var periodCount = FloorDiv(mondayBasedWeek, weekCount);

        return Monday.AddDays(checked(periodCount * weekCount * 7));
    }

    /// <summary>
    /// Counts consecutive calendar months from January of year 1.
    /// </summary>
    private static DateTime FloorToMonthlyPeriod(int monthCount, DateTime timestampUtc)
    {
        // Groups are counted from January of year 1, so counts that divide 12 restart each
        // January. Example: 3-month bars map May (index 4 within its year) to April, while a
        // 5-month group can span two years.
        var monthIndex = checked(
            (timestampUtc.Year - 1) * 12 + timestampUtc.Month - 1);

        var completeMonthIndex = checked(
            monthIndex / monthCount * monthCount);

        var year = completeMonthIndex / 12 + 1;
        var month = completeMonthIndex % 12 + 1;

        return new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    private static int FloorDiv(int value, int divisor)
    {
        // Math.DivRem truncates toward zero; a negative remainder means the true floor is one
        // lower, for example -4 / 7 gives 0 with remainder -4, so the result is -1.
        var quotient = Math.DivRem(value, divisor, out var remainder);

        if (remainder >= 0)
        {
            return quotient;
        }

        return quotient - 1;
    }

    private static TimeSpan Normalize(TimeSpan value)
    {
        // The C# remainder keeps the dividend's sign, so negative results are lifted by one day.
        var ticks = value.Ticks % TimeSpan.TicksPerDay;

        if (ticks < 0)
            ticks += TimeSpan.TicksPerDay;

        return TimeSpan.FromTicks(ticks);
    }

    /// <summary>
    /// Returns whether the timestamp falls within US daylight saving time.
    /// </summary>
    private static bool IsDaylightSavingTimeUs(DateTime timestampUtc)
    {
        var year = timestampUtc.Year;

        // Start: 2nd Sunday of March at 7:00 AM UTC ------->
        var daylightSavingTimeStart = new DateTime(
            year,
            3,
            1,
            7,
            0,
            0,
            DateTimeKind.Utc);

        // (0 - dayOfWeek + 7) % 7 is the number of days to the next Sunday, or 0 on a Sunday.
        // Example: March 1 on a Wednesday (3) moves 4 days to March 5.
        daylightSavingTimeStart = daylightSavingTimeStart.AddDays(
            (0 - (int)daylightSavingTimeStart.DayOfWeek + 7) % 7);

        // One more week turns the first Sunday into the second; in that example, March 12 at 07:00
        // UTC.
        daylightSavingTimeStart = daylightSavingTimeStart.AddDays(7);

        // End: 1st Sunday of November at 6:00 AM UTC --------->
        var daylightSavingTimeEnd = new DateTime(
            year,
            11,
            1,
            6,
            0,
            0,
            DateTimeKind.Utc);

        // The same formula gives the first Sunday of November at 06:00 UTC.
        daylightSavingTimeEnd = daylightSavingTimeEnd.AddDays(
            (0 - (int)daylightSavingTimeEnd.DayOfWeek + 7) % 7);

        // The range is half-open: the start instant counts as daylight time and the end instant
        // does not.
        return
            timestampUtc >= daylightSavingTimeStart &&
            timestampUtc < daylightSavingTimeEnd;
    }

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(BarPeriodAlignment));
        builder.Append(" { ");

        // TryAppend always returns true, so a space always sits before the closing brace.
        if (this.TryAppend(builder))
            builder.Append(' ');

        builder.Append('}');
        return builder.ToString();
    }

    private bool TryAppend(StringBuilder builder)
    {
        builder.Append($"{nameof(Mode)}=");
        builder.Append(Mode) ;
        builder.Append($", {nameof(SessionStartOffset)}=");
        builder.Append($"{SessionStartOffset.ToString()}, ");
        builder.Append($"{nameof(SessionTimeZone)}=");
        // A null zone appends nothing, leaving the text ending after the equals sign.
        builder.Append(SessionTimeZone);
        return true;
    }

    public static bool operator !=(BarPeriodAlignment left, BarPeriodAlignment right)
    {
        return !(left == right);
    }

    public static bool operator ==(BarPeriodAlignment left, BarPeriodAlignment right)
    {
        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Hashes the same three fields with the same default comparers that Equals uses, so equal
        // values give equal hashes.
        return unchecked(
            (EqualityComparer<BarPeriodAlignmentMode>.Default.GetHashCode(mode) * -1521134295 +
             EqualityComparer<TimeSpan>.Default.GetHashCode(sessionStartOffset)) * -1521134295 +
            EqualityComparer<TimeZoneInfo?>.Default.GetHashCode(sessionTimeZone!));
    }

    public override bool Equals(object? obj)
    {
        return obj is BarPeriodAlignment alignment && this.Equals(alignment);
    }

    public bool Equals(BarPeriodAlignment other)
    {
        // Equality needs the same mode, the same normalized offset and equal zones by the default
        // comparer; two null zones count as equal.
        return EqualityComparer<BarPeriodAlignmentMode>.Default.Equals(mode, other.mode) &&
               EqualityComparer<TimeSpan>.Default.Equals(sessionStartOffset, other.sessionStartOffset) &&
               EqualityComparer<TimeZoneInfo?>.Default.Equals(sessionTimeZone, other.sessionTimeZone);
    }
}
