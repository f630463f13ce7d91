/*
 * Describes one calendar data provider by its id, display name, source URL and region list, with
 * flags for which kinds of data it supplies; any flag left unset is false.
 */
using System.Collections.Generic;

namespace WELVORO.Platform.Contracts.EconomicCalendar;

public sealed class EconomicCalendarProviderDescriptorContract
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required string SourceUrl { get; init; }
    public required IReadOnlyList<string> Regions { get; init; }
    public bool SuppliesSchedule { get; init; }
    public bool SuppliesHistory { get; init; }
    public bool SuppliesActual { get; init; }
    public bool SuppliesPrevious { get; init; }
    public bool SuppliesConsensus { get; init; }
    public bool SuppliesForecast { get; init; }
}
