namespace WELVORO.Api.Models;

/// <summary>Whether a calendar day may be used as a trading session.</summary>
public static class TradingCalendarAcceptabilityStatuses
{
    public const string GloballyAcceptable = "globally_acceptable";
    public const string Closed = "closed";
}
