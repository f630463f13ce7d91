namespace WELVORO.Api.Models;

/// <summary>A generated trading calendar of one market over a date range, as written to and read from its file.</summary>
public sealed record TradingCalendarAutomatedCalendarFile
{
    public string Market { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string Timezone { get; init; } = string.Empty;
    public DateOnly CoverageStart { get; init; }
    public DateOnly CoverageEnd { get; init; }
    public DateTime GeneratedAtUtc { get; init; }
    public List<TradingCalendarAutomatedSessionRecord> Sessions { get; init; } = [];
}
