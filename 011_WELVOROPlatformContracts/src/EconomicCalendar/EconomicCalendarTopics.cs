/*
 * Holds the economic calendar topic name as a compile-time string constant.
 */
namespace WELVORO.Platform.Contracts.EconomicCalendar;

public static class EconomicCalendarTopics
{
    public const string EconomicCalendar = "economic-calendar";
}
