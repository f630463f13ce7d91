/*
 * Names the low, medium and high forecast confidence levels, using the same strings as importance.
 */
namespace WELVORO.Platform.Contracts.EconomicCalendar;

public static class EconomicForecastConfidence
{
    public const string Low = "low";
    public const string Medium = "medium";
    public const string High = "high";
}
