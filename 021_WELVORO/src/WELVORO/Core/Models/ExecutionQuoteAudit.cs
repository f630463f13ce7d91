namespace WELVORO.Core.Models;

using System;
using System.Globalization;
using System.Text.Json.Serialization;

/// <summary>
/// Records the source and quote evidence used for an execution-trade bid/ask snapshot.
/// </summary>
public sealed record ExecutionQuoteAudit
{
    /// <summary>
    /// Gets the approved quote source identity.
    /// </summary>
    public required string SourceIdentity { get; init; }

    /// <summary>
    /// Gets the exact captured source timestamp in nanoseconds.
    /// </summary>
    public required long SourceTimestampNanoseconds { get; init; }

    /// <summary>
    /// Gets the quote time expressed in UTC.
    /// </summary>
    public required DateTime QuoteTimeUtc { get; init; }

    /// <summary>
    /// Gets the best bid captured in the execution-trade snapshot.
    /// </summary>
    public required decimal Bid { get; init; }

    /// <summary>
    /// Gets the best ask captured in the execution-trade snapshot.
    /// </summary>
    public required decimal Ask { get; init; }

    /// <summary>
    /// Gets the bid size captured with the execution-trade snapshot.
    /// </summary>
    public required long BidSize { get; init; }

    /// <summary>
    /// Gets the ask size captured with the execution-trade snapshot.
    /// </summary>
    public required long AskSize { get; init; }

    /// <summary>
    /// Gets the snapshot eligibility policy assigned to this quote.
    /// </summary>
    public required string EligibilityPolicy { get; init; }

    /// <summary>
    /// Gets the age of the quote in seconds.
    /// </summary>
    public decimal QuoteAgeSeconds { get; init; }

    /// <summary>
    /// Gets the event timestamp in nanoseconds when available.
    /// </summary>
    [JsonNumberHandling(
        JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? EventTimestampNanoseconds { get; init; }

    /// <summary>
    /// Gets the event time expressed in UTC when available.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? EventTimeUtc { get; init; }

    /// <summary>
    /// Gets an opaque sequence ordinal for same-instant ordering when available.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? QuoteOrdinal { get; init; }

    /// <summary>
    /// Gets the basis for <see cref="QuoteOrdinal"/>, such as source, stream, and sequence.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? QuoteOrdinalBasis { get; init; }

    /// <summary>
    /// Gets the phase policy used while selecting this quote, such as entry versus exit.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhasePolicy { get; init; }

    /// <summary>
    /// Gets the exact source timestamp in nanoseconds as a decimal string when phase policy is present.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceTimestampNanosecondsExact
    {
        // Computed on every read and never stored, so it always mirrors SourceTimestampNanoseconds
        // and cannot drift from it. With no setter, System.Text.Json writes it but does not read
        // it back.
        get
        {
            // Without a phase policy this is null, and WhenWritingNull then leaves the field out
            // of the output. As a string it keeps all 64 bits for readers that parse JSON numbers
            // as doubles. Doubles are exact only up to 2^53 (about 9.007e15), and a nanosecond
            // timestamp near 1.7e18 is well past that. Invariant culture keeps plain digits with
            // no group separators.
            return PhasePolicy == null
                ? null
                : SourceTimestampNanoseconds.ToString(CultureInfo.InvariantCulture);
        }
    }
}
