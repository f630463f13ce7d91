using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Screener.Models;

namespace WELVORO.Api.Services.Notifications;

/// <summary>
/// Positional record, so equality compares the list and dictionary members by reference, not by
/// contents; requests built from separate but equal lists are unequal.
/// </summary>
public sealed partial record NotificationChartCaptureRequest(
    string Symbol,
    DateTime BucketUtc,
    string? AssetClass,
    string? PreviousMode,
    string? PreviousState,
    string? CurrentMode,
    string? CurrentState,
    string? PreviousDirection,
    string? CurrentDirection,
    string? Timeframe,
    string? ScreenerName,
    int LookbackBars,
    IReadOnlyList<NotificationChartBar> RecentBars,
    IReadOnlyList<NotificationChartIndicatorSpec> RequestedIndicators,
    IReadOnlyList<ChartIndicatorDefinition> AppliedIndicatorDefinitions,
    IReadOnlyList<ChartIndicatorSeriesDto> FallbackIndicatorSeries,
    ScreenerRowSpec OriginalScreenerRow,
    IReadOnlyDictionary<string, string> IndicatorParamsJson);
