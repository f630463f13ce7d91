/*
 * Immutable record describing one data library file: identity, size, observation time span, schema
 * signature, and optional split, symbol and timeframe fields. Being a record, it gets init-only
 * properties and value equality.
 */
using System;

namespace WELVORO.Api.Models;

public sealed record DataLibraryFileDto
{
    /// <summary>
    /// Defaults to empty rather than null when not set, as do FileName and SchemaSignature.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    public string FileName { get; init; } = string.Empty;

    public long SizeBytes { get; init; }

    public long? LastModified { get; init; }

    public DateTime? ObservationStartTime { get; init; }

    public DateTime? ObservationEndTime { get; init; }

    public DateTime DiscoveredAt { get; init; }

    public string SchemaSignature { get; init; } = string.Empty;

    public int? TimeColumnIndex { get; init; }

    public bool? IsTrainValidationTestSplit { get; init; }

    public string? ExclusionReason { get; init; }

    public string? Symbol { get; init; }

    public string? Timeframe { get; init; }
}
