namespace WELVORO.Api.Models;

/// <summary>The kinds of <see cref="TradingCalendarSessionDto"/>.</summary>
public static class TradingCalendarSessionKinds
{
    public const string Regular = "regular";
    public const string Break = "break";
}
