using System;
using System.Collections.Generic;

namespace WELVORO.Platform.Contracts.EconomicCalendar;

/// <summary>
/// Trailing actual-vs-actual evaluation for an economic WELVORO model.
/// </summary>
public sealed class EconomicForecastEvaluationResponse
{
    /// <summary>
    /// Every initializer must set the required members, and System.Text.Json rejects a payload that
    /// omits any of them.
    /// </summary>
    public required string ModelId { get; init; }
    public required DateTimeOffset TrainingThroughUtc { get; init; }
    public required DateTimeOffset HoldoutFromUtc { get; init; }
    public required DateTimeOffset HoldoutToUtc { get; init; }
    public required int TrainingSampleSize { get; init; }
    /// <summary>
    /// All four results share one contract type, so they can be compared field by field.
    /// </summary>
    public required EconomicForecastAccuracyContract Welvoro { get; init; }
    public required EconomicForecastAccuracyContract RobustV1Baseline { get; init; }
    public required EconomicForecastAccuracyContract PreviousValueBaseline { get; init; }
    public required EconomicForecastAccuracyContract ExternalConsensus { get; init; }
    public required IReadOnlyDictionary<string, int> ModelVariantCounts { get; init; }
    public required string MetricDefinition { get; init; }
}

/// <summary>
/// A supplementary market-forecast comparison: a published forecast set against a scheduled
/// benchmark value once the benchmark is available.
/// </summary>
public sealed class EconomicForecastCrossCheckContract
{
    public required string EventId { get; init; }
    public required string ProviderId { get; init; }
    public required string Title { get; init; }
    public required string CountryCode { get; init; }
    public string? CurrencyCode { get; init; }
    public required DateTimeOffset ScheduledAtUtc { get; init; }
    /// <summary>
    /// Forecast is text, not a number. The numeric comparison is carried only in the difference
    /// fields.
    /// </summary>
    public required string Forecast { get; init; }
    public required string ForecastSourceId { get; init; }
    public string? BenchmarkEventId { get; init; }
    public string? BenchmarkProviderId { get; init; }
    public string? BenchmarkSourceId { get; init; }
    public string? BenchmarkValue { get; init; }
    public required string Status { get; init; }
    /// <summary>
    /// These are nullable, like the benchmark fields, so a check can be sent before any benchmark
    /// value exists.
    /// </summary>
    public double? AbsoluteDifference { get; init; }
    public double? RelativeDifference { get; init; }
    public string? Note { get; init; }
    public required DateTimeOffset CheckedAtUtc { get; init; }
}

/// <summary>Response wrapper for the supplementary market cross-check endpoint.</summary>
public sealed class EconomicForecastCrossChecksResponse
{
    public required DateTimeOffset FromUtc { get; init; }
    public required DateTimeOffset ToUtc { get; init; }
    public required IReadOnlyList<EconomicForecastCrossCheckContract> CrossChecks { get; init; }
}

/// <summary>
/// A lightweight server-push message for a calendar revision. It carries identifiers of the
/// changed events rather than the whole event set.
/// </summary>
public sealed class EconomicCalendarUpdatedPushContract
{
    /// <summary>
    /// Type and Topic have defaults and are not required, so a sender supplies only the revision
    /// data. An object initializer can still override either value.
    /// </summary>
    public string Type { get; init; } = "economic_calendar_updated";
    public string Topic { get; init; } = "economic-calendar";
    public required long Revision { get; init; }
    public required IReadOnlyList<string> ChangedEventIds { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
}
