/*
 * Names the three importance levels (low, medium and high) as lowercase string constants.
 */
namespace WELVORO.Platform.Contracts.EconomicCalendar;

public static class EconomicEventImportance
{
    public const string Low = "low";
    public const string Medium = "medium";
    public const string High = "high";
}
