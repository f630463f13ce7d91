namespace WELVORO.Api.Models;

/// <summary>
/// One segment of a trading day: its kind (see <see cref="TradingCalendarSessionKinds"/>), "HH:mm"
/// start and end in the market's zone, and the day offset of its start (-1 when it opens the evening before).
/// </summary>
public sealed record TradingCalendarSessionDto(string Kind, string Start, string End, int StartDayOffset);
