/*
 * Immutable record of one economic calendar event. Members marked required must be set in the
 * object initializer, and every property is init-only, so an instance cannot change after it is
 * built. Actual, Previous, Consensus and the forecast values and bounds are optional strings
 * rather than numbers, and several carry a matching source id. The record also stores when the
 * event was first seen, last seen and last changed, plus a revision number.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Platform.Contracts.EconomicCalendar;

public sealed class EconomicCalendarEventContract
{
    public required string Id { get; init; }
    public required string ProviderId { get; init; }
    public required string SourceEventId { get; init; }
    public string? CanonicalSeriesId { get; init; }
    public required string Title { get; init; }
    public string? Description { get; init; }
    public required string CountryCode { get; init; }
    public string? RegionCode { get; init; }
    public string? CurrencyCode { get; init; }
    public required DateTimeOffset ScheduledAtUtc { get; init; }
    /// <summary>
    /// TimePrecision, Status, Importance, ImportanceSource and Category are plain strings, and this
    /// type enforces no set of allowed values for them.
    /// </summary>
    public required string TimePrecision { get; init; }
    public required string Status { get; init; }
    public required string Importance { get; init; }
    public required string ImportanceSource { get; init; }
    public required string Category { get; init; }
    public string? ReferencePeriod { get; init; }
    public string? Actual { get; init; }
    public string? Previous { get; init; }
    public string? PreviousSourceId { get; init; }
    public string? Consensus { get; init; }
    public string? ConsensusSourceId { get; init; }
    public string? Forecast { get; init; }
    public string? ForecastSourceId { get; init; }
    public string? ForecastLowerBound { get; init; }
    public string? ForecastUpperBound { get; init; }
    public string? ForecastConfidence { get; init; }
    public int? ForecastSampleSize { get; init; }
    public DateTimeOffset? ForecastCalculatedAtUtc { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an initializer that omits it yields an empty collection rather
    /// than null.
    /// </summary>
    public IReadOnlyList<string> ForecastInputSourceIds { get; init; } = [];
    public required string SourceUrl { get; init; }
    public bool IsPreliminary { get; init; }
    public required DateTimeOffset FirstSeenAtUtc { get; init; }
    public required DateTimeOffset LastSeenAtUtc { get; init; }
    public required DateTimeOffset ChangedAtUtc { get; init; }
    public required long Revision { get; init; }
}
