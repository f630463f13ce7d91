namespace WELVORO.Api.Services.AccountFigures;

using System.Globalization;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;

/// <summary>
/// The equity-history calculation's result building, its week and month figures and its
/// boundary rule: a daily history point counts only when it stands exactly at a period close.
/// </summary>
public static partial class EquityHistoryPeriodCalculator
{
    /// <summary>The note that names the history point a period starts from.</summary>
    private static string BoundaryNote(LiveBrokerEquityPoint point, string brokerName) =>
        brokerName + " daily equity at " + point.TimeUtc.ToString("u", CultureInfo.InvariantCulture);

    private sealed partial class ComputeState
    {
        public AccountPeriodFigureDto MissingEquityFigure =>
            AccountPeriodFigures.Loading(AccountPeriod.Today, Starts.DayStartUtc, Convention, BrokerName + " reports no equity yet.");

        public AccountPeriodFigureDto MissingHistoryFigure =>
            AccountPeriodFigures.Loading(AccountPeriod.Today, Starts.DayStartUtc, Convention, BrokerName + " equity history is not read yet.");

        /// <summary>A result whose today figure is the one given and whose week and month wait for history.</summary>
        public AccountFiguresResult BuildResult(AccountPeriodFigureDto today) => new(
            Basis,
            StartValue,
            CurrentEquity,
            Values.OpenPnl,
            null,
            Notes,
            today,
            AccountPeriodFigures.Loading(AccountPeriod.Week, Starts.WeekStartUtc, Convention, today.Reason),
            AccountPeriodFigures.Loading(AccountPeriod.Month, Starts.MonthStartUtc, Convention, today.Reason));

        public bool IsBoundaryPoint(LiveBrokerEquityPoint point) => point.TimeUtc == PeriodCloseUtc;

        /// <summary>
        /// A week or month figure starts from the daily history point at the close before the
        /// period's start; without one it stays loading.
        /// </summary>
        public AccountPeriodFigureDto PeriodFigure(AccountPeriod period)
        {
            var startUtc = period == AccountPeriod.Week ? Starts.WeekStartUtc : Starts.MonthStartUtc;
            var closeUtc = AccountPeriodCalendar.CloseAtOrBefore(startUtc, Convention);
            var point = HistoryReadAtUtc >= closeUtc
                ? DailyEquity.FirstOrDefault(p => p.TimeUtc == closeUtc)
                : null;
            return point is null
                ? AccountPeriodFigures.Loading(period, startUtc, Convention, BrokerName + " equity history has no point at " + AccountPeriodCalendar.Label(startUtc, Convention))
                : BuildFigures(period, startUtc, point.Equity, point.TimeUtc, EquityReadAtUtc, [BoundaryNote(point, BrokerName)]);
        }
    }
}

/// <summary>
/// The balance side of a broker's reported values: which balance it reports, that balance, and
/// the notes that go with them.
/// </summary>
public static class BrokerValuesPeriodCalculator
{
    /// <summary>The broker's balance kind, or the default when it names none.</summary>
    public static string BalanceBasis(LiveBrokerAccountValues values, string defaultBasis) =>
        string.IsNullOrWhiteSpace(values.BalanceKind) ? defaultBasis : values.BalanceKind;

    /// <summary>The balance the broker reports.</summary>
    public static decimal? Balance(LiveBrokerAccountValues values, string basis) => values.Balance;

    /// <summary>A note when the broker reports no balance; none otherwise.</summary>
    public static IReadOnlyList<string> MissingBalanceNotes(LiveBrokerAccountValues values, string basis, decimal? startValue, string brokerName) =>
        startValue.HasValue ? [] : [brokerName + " reports no " + basis + "."];
}
