/*
 * Names the four outcomes of a forecast cross-check (aligned, review, incompatible and
 * unavailable) as lowercase string constants.
 */
namespace WELVORO.Platform.Contracts.EconomicCalendar;

public static class EconomicForecastCrossCheckStatuses
{
    public const string Aligned = "aligned";
    public const string Review = "review";
    public const string Incompatible = "incompatible";
    public const string Unavailable = "unavailable";
}
