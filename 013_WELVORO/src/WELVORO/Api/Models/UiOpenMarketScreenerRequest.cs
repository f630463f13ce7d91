/*
 * Immutable request data for opening a market screener, holding a required key, a screener
 * configuration, a title that may be null, and optional layout, module, column, alert, sort and
 * refresh settings.
 */
namespace WELVORO.Api.Models;

/// <summary>
/// Only Key, Config and Title must be passed. Omitted options stay null, except AutoConnect, which
/// defaults to true, and BypassMarketAvailabilityGate, which defaults to false.
/// </summary>
public sealed record UiOpenMarketScreenerRequest(
    string Key,
    WELVORO.Screener.Models.ScreenerConfig Config,
    string? Title,
    string? PluginId = null,
    string? LayoutId = null,
    UiChartTemplateRequest? ChartTemplate = null,
    bool AutoConnect = true,
    string? Module = null,
    string? SourceModule = null,
    List<string>? ModuleTags = null,
    List<UiMarketScreenerSymbolGroupRequest>? SymbolGroups = null,
    List<UiMarketScreenerColumnRequest>? SharedColumns = null,
    List<WELVORO.Screener.Models.AlertRule>? Alerts = null,
    List<WELVORO.Screener.Models.ConditionalFormatRule>? ConditionalFormattingRules = null,
    WELVORO.Screener.Models.ScreenerSortSpec? Sort = null,
    WELVORO.Screener.Models.ScreenerRefreshMode? RefreshMode = null,
    bool? KeepAlive = null,
    int? RefreshIntervalSeconds = null,
    string? FilterName = null,
    bool BypassMarketAvailabilityGate = false);
