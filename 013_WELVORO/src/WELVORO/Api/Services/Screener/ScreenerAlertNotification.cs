/*
 * Carries what is needed to send one screener alert: the screener that fired, the alert and its
 * rule, the matching row, chart bars with indicator specs and series, optional context and reply
 * actions.
 */
using WELVORO.Algorithms;
using WELVORO.Api.Services.Notifications;
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using WELVORO.Screener.Models;

namespace WELVORO.Api.Services.Screener;

public sealed record ScreenerAlertNotification(
    string ScreenerId,
    string ScreenerName,
    ScreenerAlertEvent Alert,
    AlertRule Rule,
    ScreenerRowSpec Row,
    IReadOnlyList<Bar> ChartBars,
    IReadOnlyList<NotificationChartIndicatorSpec> ChartIndicators,
    IReadOnlyList<ChartIndicatorDefinition>? ChartIndicatorDefinitions,
    IReadOnlyList<ChartIndicatorSeriesDto>? IndicatorSeries,
    IReadOnlyDictionary<string, string>? Context,
    IReadOnlyList<NotificationReplyAction> ReplyActions);
