namespace WELVORO.Api.Models;

/// <summary>The calendar days of one market over a date range.</summary>
public sealed record TradingCalendarRangeResponse(string Market, DateOnly From, DateOnly To, IReadOnlyList<TradingCalendarDayDto> Days);
