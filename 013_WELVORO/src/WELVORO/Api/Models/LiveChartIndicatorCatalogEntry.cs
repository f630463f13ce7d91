using WELVORO.Algorithms;

namespace WELVORO.Api.Models;

/// <summary>One chart indicator a live chart or screener can add: its type, label and panel.</summary>
public sealed class LiveChartIndicatorCatalogEntry
{
    public string Type { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string DefaultPanelId { get; init; } = "main";
    public string? DefaultPanelTitle { get; init; }
    public IReadOnlyList<PluginIndicatorParameterDefinition> Parameters { get; init; } =
        Array.Empty<PluginIndicatorParameterDefinition>();
}
