/*
 * Defines immutable API records for pre-screening schedules. A definition bundles sources,
 * filters, a combine mode, a target and a schedule. Each filter carries both a nullable Value and
 * an optional RightMetric.
 */
using WELVORO.Screener.Models;

namespace WELVORO.Api.Models;

/// <summary>API request/response shapes for pre-screening schedules.</summary>
public sealed record ScreenerPrescreenFilter(
    string Column,
    ScreenerPrescreenMetric Metric,
    ScreenerComparator Comparator,
    double? Value,
    ScreenerPrescreenMetric? RightMetric = null);

/// <summary>
/// Record equality compares Columns by reference, so two targets with equal column lists are
/// unequal unless they share one List instance.
/// </summary>
public sealed record ScreenerPrescreenTarget(
    string Kind,
    List<ScreenerColumnSpec> Columns,
    string? Universe,
    int? Limit,
    string? UploadDir,
    bool RenderTextReport,
    bool RenderPayload);

/// <summary>
/// The same reference equality applies to Times.
/// </summary>
public sealed record ScreenerPrescreenSchedule(
    bool Enabled,
    string Mode,
    int IntervalMinutes,
    string? Time,
    string? Day,
    List<int> Times);

/// <summary>
/// Only the last four members have defaults, so callers must supply the first nine.
/// </summary>
public sealed record ScreenerPrescreenDefinition(
    string Name,
    string? Description,
    List<ScreenerPrescreenSource> Sources,
    List<ScreenerPrescreenFilter> Filters,
    ScreenerCombine Combine,
    string? CustomExpression,
    int ProducesCap,
    ScreenerPrescreenTarget Target,
    ScreenerPrescreenSchedule Schedule,
    DateTime? ValidFromUtc = null,
    DateTime? ValidToUtc = null,
    ScreenerPrescreenRunSummary? LastRun = null,
    DateTime? UpdatedAtUtc = null);
