/*
 * Reports a finished forecast recalculation: whether anything changed, the new revision, counts of
 * changed events, forecasts, cross-checks and reviews, and the completion time.
 */
using System;

namespace WELVORO.Platform.Contracts.EconomicCalendar;

public sealed class EconomicForecastRecalculationResponse
{
    public required bool Changed { get; init; }
    public required long Revision { get; init; }
    public required int ChangedEventCount { get; init; }
    public required int ForecastCount { get; init; }
    public required int CrossCheckCount { get; init; }
    public required int ReviewCount { get; init; }
    public required DateTimeOffset CompletedAtUtc { get; init; }
}
