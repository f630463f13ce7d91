/*
 * A trading-hours definition whose weekly schedule and holidays start as empty lists and whose
 * source and status default to static fallback values.
 */
namespace WELVORO.Api.Models;

public sealed record TradingHoursDefinitionDto
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Timezone { get; init; } = string.Empty;
    public string Source { get; init; } = "static_fallback";
    public string Status { get; init; } = "canonical_fallback";
    public List<WeeklyIntervalDto> WeeklySchedule { get; init; } = [];
    public List<HolidayEntryDto> Holidays { get; init; } = [];
    public DateTime? ScheduleAsOfUtc { get; init; }
}
