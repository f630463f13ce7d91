/*
 * Names the four states an economic event can hold, as lowercase string constants. No order
 * between the states is defined here.
 */
namespace WELVORO.Platform.Contracts.EconomicCalendar;

public static class EconomicEventStatuses
{
    public const string Scheduled = "scheduled";
    public const string Published = "published";
    public const string Cancelled = "cancelled";
    public const string Withdrawn = "withdrawn";
}
