using System;
using System.Collections.Generic;

namespace WELVORO.Api.Services.AccountFigures
{
    /// <summary>
    /// The figures are nullable so an unknown value stays apart from zero, as OpenPnlOf returns it.
    /// </summary>
    public sealed record AccountFiguresResult(
        string BalanceKind,
        decimal? Balance,
        decimal? Equity,
        decimal? OpenPnl,
        int? OpenPositions,
        IReadOnlyList<string> Notes,
        Models.AccountPeriodFigureDto Today,
        Models.AccountPeriodFigureDto Week,
        Models.AccountPeriodFigureDto Month);

    public sealed record AccountDayStartValue(
        string BalanceKind,
        DateTime AsOfUtc,
        decimal Value,
        string RecordedText,
        DateTime RecordedUtc,
        DateTime? CarriedFrom);

    public static class AccountPeriodFigures
    {
        /// <summary>
        /// Sum of open-position profit and loss across the visible positions.
        /// Returns null, not zero, when any position carries no value, so a book we
        /// cannot value reads as unknown rather than as flat.
        /// </summary>
        public static decimal? OpenPnlOf(IReadOnlyList<AccountOpenPosition>? positions)
        {
            // A null list reads as unknown, while an empty list falls through the loop and returns
            // 0, a flat book.
            if (positions is null) return null;

            decimal sum = 0m;
            foreach (var p in positions)
            {
                // One position without a value makes the whole sum unknown, even when every other
                // position is valued, since skipping it would understate the book.
                if (!p.UnrealizedPnl.HasValue) return null;
                sum += p.UnrealizedPnl.Value;
            }

            return sum;
        }

        /// <summary>A figure that waits for its source, with the reason it waits.</summary>
        public static Models.AccountPeriodFigureDto Loading(AccountPeriod period, DateTime startUtc, AccountDayConvention convention, string? reason) => new()
        {
            Period = PeriodId(period),
            Status = "loading",
            StartUtc = startUtc,
            StartLabel = AccountPeriodCalendar.Label(startUtc, convention),
            Reason = reason
        };

        /// <summary>The period's id as the figures carry it: today, week or month.</summary>
        public static string PeriodId(AccountPeriod period) => period.ToString().ToLowerInvariant();

        /// <summary>The change as a percentage of the start value; none when the start is zero.</summary>
        public static decimal? Percent(decimal change, decimal valueAtStart) =>
            valueAtStart == 0m ? null : Math.Round(change / valueAtStart * 100m, 4);
    }

    /// <summary>
    /// How the account day is cut: which clock, which offset the day rolls over at,
    /// and when the week rolls over. Keeping these together lets the clocks be
    /// changed in one place without reaching into the calculation.
    /// </summary>
    public sealed record AccountDayConvention(
        string Kind,
        string DayAnchor,
        string WeekAnchor,
        TimeSpan Offset,
        bool ToleratesServerOffsetSet)
    {
        public static AccountDayConvention MachineLocal { get; } =
            new("machine-local", "server short date", "server calendar week starting Monday", TimeSpan.Zero, false);
        public static AccountDayConvention Exchange { get; } =
            new("exchange", "exchange calendar day, rolling over at the named offset", "exchange calendar week starting Monday", TimeSpan.Zero, false);
        /// <summary>
        /// Server is the only convention that sets ToleratesServerOffsetSet; the other three leave
        /// it false.
        /// </summary>
        public static AccountDayConvention Server { get; } =
            new("server", "server calendar day, rolling over at the named offset", "server calendar week starting Monday", TimeSpan.Zero, true);

        /// <summary>
        /// This is the only convention with a nonzero Offset, minus five hours; the other three
        /// roll over at offset zero.
        /// </summary>
        public static AccountDayConvention UtcTradingDay { get; } =
            new("utc-trading-day", "CFD and FX trading day, 17:00 US Eastern", "equity weekly, no CFD venue", TimeSpan.FromHours(-5), false);

        /// <summary>
        /// The clock the day is read on: the machine's own zone for the machine-local convention,
        /// otherwise a fixed zone at Offset from UTC.
        /// </summary>
        public TimeZoneInfo Zone => Kind == MachineLocal.Kind
            ? TimeZoneInfo.Local
            : Offset == TimeSpan.Zero
                ? TimeZoneInfo.Utc
                : TimeZoneInfo.CreateCustomTimeZone(Kind, Offset, Kind, Kind);

        /// <summary>The local time of day the trading day rolls over at: 17:00 for the CFD and FX day, midnight otherwise.</summary>
        public TimeSpan Roll => Kind == UtcTradingDay.Kind ? TimeSpan.FromHours(17) : TimeSpan.Zero;

        /// <summary>The CFD and FX trading day runs on weekdays only.</summary>
        public bool WeekdaysOnly => Kind == UtcTradingDay.Kind;
    }

    /// <summary>
    /// The anchors the period figures are measured against, all in UTC and all in
    /// one convention. Pinned down as a record so the comparison is by value, not
    /// by reference.
    /// </summary>
    public sealed record AccountPeriodStarts(
        AccountDayConvention Convention,
        DateTime NowUtc,
        DateTime DayStartUtc,
        DateTime NextDayStartUtc,
        DateTime WeekStartUtc,
        DateTime MonthStartUtc);
}
