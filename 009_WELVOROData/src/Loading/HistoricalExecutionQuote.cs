using WELVORO.Core.Models;
using System;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Linq;

namespace WELVORO.Data.Loading;

/// <summary>
/// A normalized historical top-of-book execution quote used by downstream replay/execution evaluation.
/// </summary>
/// <remarks>
/// Only records with exactly one trade-through-exempt condition and the eligible classification permit
/// replay eligibility; crossed and zero-priced quotes remain representable for diagnostics.
/// Source timestamps are kept as exact 64-bit Unix nanosecond integers.
/// </remarks>
public sealed record HistoricalExecutionQuote
{
    /// <summary>
    /// Also the default for Classification, so a quote built without setting Classification passes
    /// the classification check. The comparison in IsEligible is ordinal and case-sensitive.
    /// </summary>
    private const string EligibleClassification = "CTA/UTP";
    /// <summary>
    /// Must be the only entry in Conditions. Any extra condition, an empty list or a different case
    /// makes the quote ineligible.
    /// </summary>
    private const string ExemptCondition = "R";

    /// <summary>Execution symbol being evaluated.</summary>
    public required Symbol Symbol { get; init; }

    /// <summary>Durable source integrity identifier, when available.</summary>
    public string? SourceIdentity { get; init; }

    /// <summary>
    /// Original source record ordinal when a durable identifier is unavailable.
    /// Pair with SourceOrdinalBasis.
    /// </summary>
    public long? SourceRecordOrdinal { get; init; }

    /// <summary>Basis for SourceRecordOrdinal.</summary>
    public string? SourceOrdinalBasis { get; init; }

    /// <summary>Exact exchange timestamp as 64-bit Unix nanoseconds.</summary>
    public required long SourceTimestampNanoseconds { get; init; }

    /// <summary>
    /// UTC timestamp derived from SourceTimestampNanoseconds.
    /// This conversion truncates the source nanoseconds to DateTime ticks;
    /// use SourceTimestampNanoseconds when exact nanosecond values are needed.
    /// </summary>
    public DateTime TimestampUtc => DateTime.UnixEpoch.AddTicks(SourceTimestampNanoseconds / 100);

    /// <summary>Best bid. Zero means the quote is ineligible.</summary>
    public required decimal Bid { get; init; }

    /// <summary>Best ask. A crossed market means the quote is ineligible.</summary>
    public required decimal Ask { get; init; }

    /// <summary>
    /// Must be positive for eligibility. Zero or negative sizes are still stored, so such quotes
    /// stay available for diagnostics.
    /// </summary>
    public required long BidSize { get; init; }

    /// <summary>
    /// Same rule as BidSize. One empty side makes the whole quote ineligible.
    /// </summary>
    public required long AskSize { get; init; }

    /// <summary>Ordered source report conditions. A single exact trade-through-exempt indicator is eligible.</summary>
    public IReadOnlyList<string> Conditions { get; init; } = [];

    /// <summary>Calculation classification from the source distribution.</summary>
    public string Classification { get; init; } = EligibleClassification;

    /// <summary>True only when the quote is executable.</summary>
    public bool IsEligible =>
        Bid > 0 &&
        Ask >= Bid &&
        BidSize > 0 &&
        AskSize > 0 &&
        Conditions.Count == 1 &&
        Conditions[0] == ExemptCondition &&
        Classification == EligibleClassification;
}
