namespace WELVORO.Core.Futures;

/// <summary>
/// One CME holiday row: a full closure, or an early close at <paramref name="EarlyCloseLocal"/>
/// Chicago time.
/// </summary>
public sealed record CmeHoliday(DateOnly TradingDate, CmeHolidayKind Kind, TimeSpan? EarlyCloseLocal, string Name);
