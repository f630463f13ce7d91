/*
 * Defines the contract for chart indicator plugins and the records they exchange: a catalog entry
 * describing the indicator, metadata on how its series are labelled and styled, and samples
 * holding a primary value plus named extra values per timestamp. A plugin creates one stream per
 * indicator definition and session calendar.
 */
using System.Linq;

namespace WELVORO.Algorithms;

public sealed record PluginIndicatorCatalogEntry
{
    public required string Type { get; init; }
    public required string Label { get; init; }
    public required string Description { get; init; }
    public string DefaultPanelId { get; init; } = "main";
    public string? DefaultPanelTitle { get; init; }
    public IReadOnlyList<PluginIndicatorParameterDefinition> Parameters { get; init; } =
        Array.Empty<PluginIndicatorParameterDefinition>();
}

public sealed record PluginIndicatorSeriesMetadata
{
    public required string IndicatorId { get; init; }
    public required string Type { get; init; }
    public string? ValueLabel { get; init; }
    public string? ValueStyle { get; init; }
    public bool IncludeInPriceScale { get; init; } = true;
    /// <summary>
    /// Key lookup ignores case only while the default dictionary is kept; a dictionary passed at
    /// init keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> ExtraValueLabels { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, string> ExtraValueStyles { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<string> ExtraValueOrder { get; init; } = Array.Empty<string>();
}

public sealed record PluginIndicatorSample
{
    public required DateTime Timestamp { get; init; }
    public decimal? Value { get; init; }
    public IReadOnlyDictionary<string, decimal> ExtraValues { get; init; } =
        new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
}

public interface IChartIndicatorPlugin
{
    string Type { get; }
    PluginIndicatorCatalogEntry Catalog { get; }
    IChartIndicatorStream CreateStream(
        ChartIndicatorDefinition indicator,
        IPluginIndicatorSessionCalendar sessionCalendar);

    int GetRequiredWarmupBars(ChartIndicatorDefinition indicator) => 0;
    /// <summary>
    /// Adds one bar beyond the warmup and floors the result at one. Warmup 20 gives 21, the default
    /// warmup of 0 gives 1, and a negative warmup of -5 also gives 1.
    /// </summary>
    int GetMinimumVisibleBars(ChartIndicatorDefinition indicator) => Math.Max(1, GetRequiredWarmupBars(indicator) + 1);
}
