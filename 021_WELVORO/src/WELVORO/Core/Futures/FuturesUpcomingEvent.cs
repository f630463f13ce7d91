namespace WELVORO.Core.Futures;

/// <summary>
/// One upcoming contractual event on a futures contract, projected onto
/// the trading-day grid.
/// </summary>
/// <param name="Kind">
/// <c>"Roll"</c>, <c>"LastTrade"</c>, <c>"FirstNotice"</c>,
/// <c>"LastSafeDay"</c>.
/// </param>
/// <param name="Contract">The contract this event belongs to.</param>
/// <param name="AtUtc">The instant of this event, in UTC.</param>
/// <param name="TradingDate">The trading date of this event.</param>
/// <param name="DaysAway">
/// Whole trading sessions between the current session date and this
/// event's date.
/// </param>
/// <param name="NextContract">
/// The successor contract the operator would switch to, or
/// <c>null</c> when there is none.
/// </param>
public sealed record FuturesUpcomingEvent(
    string Kind,
    string Contract,
    DateTime AtUtc,
    DateOnly TradingDate,
    int DaysAway,
    string? NextContract);

/// <summary>
/// How many trading sessions ahead of a contract's relevant date each
/// kind of upcoming event is announced.
/// </summary>
/// <param name="RollTradingDays">
/// Trading sessions before a contract's roll date that the roll is
/// announced.
/// </param>
/// <param name="LastTradeTradingDays">
/// Trading sessions before a contract's last trade date that it is
/// announced.
/// </param>
/// <param name="FirstNoticeTradingDays">
/// Trading sessions before a contract's first notice day that it is
/// announced.
/// </param>
/// <param name="LastSafeDayTradingDays">
/// Trading sessions before a contract's last safe day that it is
/// announced.
/// </param>
public sealed record FuturesUpcomingEventWindows(
    int RollTradingDays = 5,
    int LastTradeTradingDays = 3,
    int FirstNoticeTradingDays = 3,
    int LastSafeDayTradingDays = 3);
