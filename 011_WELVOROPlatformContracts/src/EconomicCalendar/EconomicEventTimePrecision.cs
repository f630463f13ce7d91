/*
 * Tells event times given exactly apart from those known only by date.
 */
namespace WELVORO.Platform.Contracts.EconomicCalendar;

public static class EconomicEventTimePrecision
{
    public const string Exact = "exact";
    /// <summary>
    /// Written in camelCase, unlike the hyphenated category names.
    /// </summary>
    public const string DateOnly = "dateOnly";
}
