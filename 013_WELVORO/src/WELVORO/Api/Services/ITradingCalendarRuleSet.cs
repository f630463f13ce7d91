using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>The rules of one market's trading calendar: its trading days over a range, and the sessions of a day.</summary>
public interface ITradingCalendarRuleSet
{
    string Market { get; }

    TradingCalendarAutomatedCalendarFile Generate(DateOnly startDate, DateOnly endDate);

    IReadOnlyList<TradingCalendarSessionDto> BuildSessions(DateOnly date, string open, string close, bool isEarlyClose);
}
