/// <summary>The economic calendar handler's filter lists (GetEconomicCalendar).</summary>
public partial class Program
{
    /// <summary>A comma-separated list as a set, entries trimmed, blanks dropped, case ignored; none gives an empty set (no filter).</summary>
    private static HashSet<string> ParseSet(string? values) =>
        (values ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
