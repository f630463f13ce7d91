/*
 * Every field is init-only and all but SegmentCount are nullable, so a missing timestamp, result
 * or import bound stays distinct from a real value.
 */
using System;

namespace WELVORO.Api.Models;

/// <summary>
/// Persisted state of trading-calendar automation execution.
/// </summary>
public sealed record TradingCalendarAutomationStatusRecord
{
    public string? CalendarId { get; init; }
    public DateTime? LastCheckUtc { get; init; }
    public DateTime? LastSuccessUtc { get; init; }
    public DateTime? NextScheduledRunUtc { get; init; }
    public string? Result { get; init; }
    public DateOnly? ImportedThroughYearStart { get; init; }
    public DateOnly? ImportedThroughYearEnd { get; init; }
    public DateTime? ImportedThroughCoveredUtcEnd { get; init; }
    /// <summary>
    /// Unlike the other fields, this count is not nullable, so a record without it set reports 0.
    /// </summary>
    public int SegmentCount { get; init; }
    public DateTime? AutomatedGeneratedAtUtc { get; init; }
}
