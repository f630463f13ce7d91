namespace WELVORO.Api.Models;

/// <summary>One calendar day: whether it trades, its sessions, and the holiday that closes it.</summary>
public sealed record TradingCalendarDayDto(
    DateOnly Date,
    bool IsBusinessDay,
    bool IsEarlyClose,
    string AcceptabilityStatus,
    IReadOnlyList<TradingCalendarSessionDto> Sessions)
{
    public DateOnly SessionDate => Date;
}
