/*
 * Plain JSON-serializable records for manual-forward chart settings and a per-configuration
 * summary, with no behaviour of their own. The two chart records reject unknown JSON properties,
 * while the summary record keeps the default handling and skips them.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

/// <summary>
/// With Disallow, System.Text.Json throws a JsonException for any input property that matches no
/// member, so a misspelled key fails deserialization instead of being silently dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ManualForwardChartConfiguration
{
    public string Version { get; init; } = "1.0";

    public string PrimaryPanelTitle { get; init; } = "Price";

    public string OverviewPanelTitle { get; init; } = "Overview";

    public string VolumePanelTitle { get; init; } = "Volume";

    public string DrawdownPanelTitle { get; init; } = "Drawdown";

    /// <summary>
    /// Unlike the other panel titles this has no default, so it stays null unless the input
    /// supplies it.
    /// </summary>
    public string? EquityPanelTitle { get; init; }

    public List<ManualForwardChartIndicatorConfiguration> Indicators { get; init; } = [];

    /// <summary>
    /// Values stay raw JsonElement, so each entry keeps its JSON kind (number, string, object) and
    /// must be read by kind.
    /// </summary>
    public Dictionary<string, System.Text.Json.JsonElement> Parameters { get; init; } = [];
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ManualForwardChartIndicatorConfiguration
{
    public string? Id { get; init; }

    public string? Type { get; init; }

    public string? PanelId { get; init; }

    public string? PanelTitle { get; init; }

    public bool? Visible { get; init; }

    public int? FastPeriod { get; init; }

    public int? SlowPeriod { get; init; }

    public int? SignalPeriod { get; init; }

    public int? Period { get; init; }

    public decimal? StdDev { get; init; }

    public string? CalculationStyle { get; init; }

    public bool? IncludeInPriceScale { get; init; }

    public Dictionary<string, string>? Parameters { get; init; }
}

public sealed record ManualForwardConfigurationSummary
{
    public Guid? ConfigurationId { get; init; }

    public bool ExecutedInHistory { get; init; }

    public ManualForwardHistorySummary? LatestRun { get; init; }

    public Guid? BacktestConfigurationId { get; init; }

    public string Name { get; init; } = string.Empty;

    public string Symbol { get; init; } = string.Empty;

    public string PluginName { get; init; } = string.Empty;

    public int PluginVersion { get; init; }

    public DateTime DateFromUtc { get; init; }

    public DateTime DateToUtc { get; init; }

    public int Amount { get; init; }

    public int DataSourceValue { get; init; }

    public int TimeFrameValue { get; init; }

    public int StatusValue { get; init; }

    public bool IsActive { get; init; }

    public List<string> IndicatorTypes { get; init; } = [];

    public List<string> ParameterNames { get; init; } = [];

    public List<string> IndicatorPanelIds { get; init; } = [];

    public List<string> IndicatorPanelTitles { get; init; } = [];

    public DateTime? CreatedUtc { get; init; }

    public DateTime? LastRunUtc { get; init; }

    public int RunCount { get; init; }

    public string? LastRunTimeFrame { get; init; }

    public decimal? LastEquity { get; init; }

    /// <summary>
    /// Defaults to an empty instance, so History is non-null when absent, whereas LatestRun stays
    /// null.
    /// </summary>
    public ManualForwardHistorySummary History { get; init; } = new();
}
