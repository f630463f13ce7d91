/*
 * Works out the account's change for today from broker account values, a daily equity history and
 * cash flows, and returns it with the balance basis, start value and notes. Compute fills one
 * ComputeState step by step and returns early when equity or history is missing. It then picks the
 * day's start equity: first the broker's own day-start value, then a history boundary point, and
 * otherwise a loading figure. BuildFigures turns the chosen start value into a change net of cash
 * flows, and the week and month figures come from PeriodFigure on the same state.
 */
namespace WELVORO.Api.Services.AccountFigures;

using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;

public static partial class EquityHistoryPeriodCalculator
{
    public const string Source = "Alpaca account and portfolio history";

    public const string InteractiveBrokersNavSource = "IB PortfolioAnalyst daily NAV";

    /// <summary>
    /// Throws when values or starts is null, or when brokerName is null or blank.
    /// </summary>
    public static AccountFiguresResult Compute(
        LiveBrokerAccountValues values,
        IReadOnlyList<LiveBrokerEquityPoint>? dailyEquity,
        IReadOnlyList<LiveBrokerAccountCashFlow>? cashFlows,
        DateTime? historyReadAtUtc,
        string brokerName,
        AccountPeriodStarts starts,
        DateTime? equityReadAtUtc = null)
    {
        var state = new ComputeState();
        state.Values = values;
        state.Starts = starts;
        state.BrokerName = brokerName;
        state.HistoryReadAtUtc = historyReadAtUtc;

        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(starts);
        ArgumentException.ThrowIfNullOrWhiteSpace(brokerName);

        state.Convention = starts.Convention;
        state.Basis = BrokerValuesPeriodCalculator.BalanceBasis(values, Localization.Messages.co());
        state.StartValue = BrokerValuesPeriodCalculator.Balance(values, state.Basis);
        state.CurrentEquity = values.Equity;
        state.Notes = BrokerValuesPeriodCalculator.MissingBalanceNotes(values, state.Basis, state.StartValue, brokerName);

        // Every figure needs current equity, so without it the result carries only the
        // missing-equity figure.
        if (!state.CurrentEquity.HasValue)
            return state.BuildResult(state.MissingEquityFigure);

        // A null list means the history could not be read, which is different from an empty list;
        // an empty list reaches the boundary search and ends in a loading figure.
        if (dailyEquity is null || cashFlows is null)
            return state.BuildResult(state.MissingHistoryFigure);

        // A default AsOfUtc counts as unset, so the caller's time is used instead; if both are
        // missing, BuildFigures returns a loading figure.
        state.EquityReadAtUtc = values.AsOfUtc == default ? equityReadAtUtc : values.AsOfUtc;
        state.EquityNow = state.CurrentEquity.Value;
        state.DailyEquity = dailyEquity;
        state.CashFlows = cashFlows;
        state.PeriodStartUtc = starts.DayStartUtc;
        // This close time is the boundary that history points are matched against, and it is also
        // the cutoff for cash flows when the broker's day-start value is used.
        state.PeriodCloseUtc = AccountPeriodCalendar.CloseAtOrBefore(state.PeriodStartUtc, state.Convention);

        // A history read before the close cannot hold the boundary point yet, so the list is only
        // searched once the read time is at or past it.
        LiveBrokerEquityPoint? boundaryPoint = state.HistoryReadAtUtc >= state.PeriodCloseUtc
            ? state.DailyEquity.FirstOrDefault(state.IsBoundaryPoint)
            : null;

        // The broker's day-start equity is used only when its timestamp is exactly the computed
        // close; any other time falls through to the history.
        if (values.DayStartEquity is { } dayStartEquity && values.DayStartUtc == state.PeriodCloseUtc)
        {
            state.Figures = state.BuildFigures(AccountPeriod.Today, state.PeriodStartUtc, dayStartEquity, state.PeriodCloseUtc, state.EquityReadAtUtc, Array.Empty<string>());
        }
        else if (boundaryPoint is not null)
        {
            // Cash flows are counted from the boundary point's own time, so the change lines up
            // with the equity value that was actually recorded.
            state.Figures = state.BuildFigures(AccountPeriod.Today, state.PeriodStartUtc, boundaryPoint.Equity, boundaryPoint.TimeUtc, state.EquityReadAtUtc, [BoundaryNote(boundaryPoint, state.BrokerName)]);
        }
        else
        {
            state.Figures = AccountPeriodFigures.Loading(
                AccountPeriod.Today,
                state.PeriodStartUtc,
                state.Convention,
                Localization.Messages.bjl() + state.BrokerName + Localization.Messages.bKY() + AccountPeriodCalendar.Label(state.PeriodStartUtc, state.Convention));
        }

        return new AccountFiguresResult(
            state.Basis,
            state.StartValue,
            state.CurrentEquity,
            values.OpenPnl,
            null,
            state.Notes,
            state.Figures,
            state.PeriodFigure(AccountPeriod.Week),
            state.PeriodFigure(AccountPeriod.Month));
    }

    private sealed partial class ComputeState
    {
        public string Basis;
        public decimal? StartValue;
        public decimal? CurrentEquity;
        public LiveBrokerAccountValues Values;
        public IReadOnlyList<string> Notes;
        public AccountPeriodStarts Starts;
        public AccountDayConvention Convention;
        public string BrokerName;
        public DateTime? EquityReadAtUtc;
        public IReadOnlyList<LiveBrokerAccountCashFlow> CashFlows;
        /// <summary>
        /// EquityNow is the non-null current equity, set only after the missing-equity check, so
        /// BuildFigures must not run before that check.
        /// </summary>
        public decimal EquityNow;
        public DateTime PeriodCloseUtc;
        public DateTime PeriodStartUtc;
        public AccountPeriodFigureDto Figures;
        public IReadOnlyList<LiveBrokerEquityPoint> DailyEquity;
        public DateTime? HistoryReadAtUtc;

        internal AccountPeriodFigureDto BuildFigures(AccountPeriod period, DateTime startUtc, decimal valueAtStart, DateTime cashFlowsAfterUtc, DateTime? sourceTimeUtc, IReadOnlyList<string> notes)
        {
            // If the equity was read before the period began, no change can be measured, so a
            // loading figure is returned.
            if (EquityReadAtUtc is not { } equityReadAtUtc || equityReadAtUtc < startUtc)
                return AccountPeriodFigures.Loading(period, startUtc, Convention, Localization.Messages.bjl() + BrokerName + Localization.Messages.EzP());

            // The window excludes the cutoff and includes the read time, so a flow at exactly the
            // cutoff counts as part of the start value. For example, a start of 10000, a current
            // value of 10600 and a 500 deposit inside the window give a change of 100.
            var flows = CashFlows.Where(f => f.TimeUtc > cashFlowsAfterUtc && f.TimeUtc <= equityReadAtUtc).ToList();
            var cashFlowTotal = flows.Sum(f => f.Amount);
            var change = EquityNow - valueAtStart - cashFlowTotal;

            return new AccountPeriodFigureDto
            {
                Period = AccountPeriodFigures.PeriodId(period),
                Status = Localization.Messages.aFW(),
                StartUtc = startUtc,
                StartLabel = AccountPeriodCalendar.Label(startUtc, Convention),
                Change = change,
                ChangePercent = AccountPeriodFigures.Percent(change, valueAtStart),
                ValueAtStart = valueAtStart,
                OpenPnlAtStartSource = Localization.Messages.BiT(),
                CashFlows = cashFlowTotal,
                CashFlowCount = flows.Count,
                ValueNow = EquityNow,
                Source = Localization.Messages.Ezp(),
                SourceTimeUtc = sourceTimeUtc,
                Notes = notes
            };
        }
    }
}
