using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The chart indicators of the loaded plugins, one entry per indicator type, for the chart and
/// screener indicator pickers.
/// </summary>
public sealed class ChartIndicatorCatalogService(PluginAlgorithmLoader pluginLoader)
{
    /// <summary>
    /// Types are deduplicated ignoring case (the first plugin's definition wins) and ordered by
    /// label.
    /// </summary>
    public List<LiveChartIndicatorCatalogEntry> GetAll()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return pluginLoader.GetIndicatorCatalogEntries()
            .Where(entry => seen.Add(entry.Type))
            .Select(entry => new LiveChartIndicatorCatalogEntry
            {
                Type = entry.Type,
                Label = entry.Label,
                Description = entry.Description,
                DefaultPanelId = entry.DefaultPanelId,
                DefaultPanelTitle = entry.DefaultPanelTitle,
                Parameters = entry.Parameters
            })
            .OrderBy(entry => entry.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The catalog a worker serves at chart-indicator-catalog.</summary>
    public List<LiveChartIndicatorCatalogEntry> GetCatalog() => GetAll();
}
