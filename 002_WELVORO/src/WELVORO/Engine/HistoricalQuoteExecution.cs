/*
 * Defines two immutable audit records for a historical quote execution run: one counts why
 * complete quote inputs yielded no executed market quote, the other holds the run's source, mode,
 * quote counts and gap and age figures, and can nest the first.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using WELVORO.Core;
using WELVORO.Data;

namespace WELVORO.Engine;

/// <summary>Why complete historical quote inputs did not produce an executed market quote.</summary>
public sealed record HistoricalQuoteRejectionAudit
{
    public long Total { get; init; }

    public long MissingQuote { get; init; }

    public long InvalidQuote { get; init; }

    public long StaleQuote { get; init; }

    public long OutsideSession { get; init; }
}

/// <summary>
/// Counts the quote-loader decisions behind a historical execution run.
/// </summary>
public sealed record HistoricalQuoteExecutionAudit
{
    /// <summary>
    /// Marked required, so every object initializer must set this and Mode or the code does not
    /// compile.
    /// </summary>
    public required string SourceIdentity { get; init; }

    public required string Mode { get; init; }

    /// <summary>
    /// Defaults to the shared AuditReportLimits value unless an initializer sets another.
    /// </summary>
    public string ValuationModel { get; init; } = AuditReportLimits.ValuationModel;

    public string Limitation { get; init; }

    public string EligibilityPolicy { get; init; } = AuditReportLimits.EligibilityPolicy;

    public long ProcessedQuotes { get; init; }

    public long EligibleQuotes { get; init; }

    public long InvalidatedQuotes { get; init; }

    public long RequestedSymbolMinutes { get; init; }

    /// <summary>
    /// When null, this key is left out of written JSON instead of being written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? MaxQuoteGapSeconds { get; init; }

    public decimal MaximumObservedQuoteGapSeconds { get; init; }

    public long ContinuityOnlySymbolMinutes { get; init; }

    public long ContinuityOnlyObservations { get; init; }

    public long ContinuityOnlyInvalidations { get; init; }

    public decimal MaximumMarkQuoteAgeSeconds { get; init; }

    public long StaleMarkObservations { get; init; }

    /// <summary>
    /// Also omitted from written JSON when null; when set, the rejection counts appear as a nested
    /// object.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HistoricalQuoteRejectionAudit? MarketOrderRejections { get; init; }
}
