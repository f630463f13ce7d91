/*
 * Record holding one exchange date's trading session, with init-only UTC open and close times.
 */
namespace WELVORO.Engine;

public sealed record EquityTradingSession
{
    public DateOnly Date
    {
        get;
        init;
    }
    public DateTime OpenUtc
    {
        get;
        init;
    }
    public DateTime CloseUtc
    {
        get;
        init;
    }
}
