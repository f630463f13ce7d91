/*
 * Immutable data shapes for notification charts: an indicator specification with string
 * parameters, one UTC-timestamped OHLC bar, and a per-session snapshot that bundles bars,
 * indicator definitions and series for one provider and asset.
 */
using WELVORO.Algorithms;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services.Notifications;

public sealed record NotificationChartIndicatorSpec(
    string Id,
    string IndicatorType,
    string? Key,
    string? Label,
    IReadOnlyDictionary<string, string> Parameters);

public sealed record NotificationChartBar(DateTime TimestampUtc, decimal Open, decimal High, decimal Low, decimal Close);

public sealed record NotificationSessionChartSnapshot(
    string SessionId,
    string ProviderName,
    string AssetSymbol,
    IReadOnlyList<NotificationChartBar> Bars,
    IReadOnlyList<ChartIndicatorDefinition> Indicators,
    IReadOnlyList<ChartIndicatorSeriesDto> Series);
