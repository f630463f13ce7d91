namespace WELVORO.Api.Models;

/// <summary>Whether a market's generated trading calendar is stored, and the dates it covers.</summary>
public sealed record TradingCalendarStatusResponse(
    string Market,
    bool IsReady,
    DateOnly? CoverageStart,
    DateOnly? CoverageEnd);
