/*
 * Immutable record holding one instrument's quote audit: observation, accepted and skipped counts,
 * last timestamps, terminal flags, suppressed bar counts per timeframe, and intervals. Each
 * required member must be set in the object initializer when it is created.
 */
namespace WELVORO.Engine;

public sealed record TickQuoteQualityAudit
{
    public required string InstrumentId { get; init; }
    public required string Policy { get; init; }
    public required long SourceObservationCount { get; init; }
    public required long AcceptedQuoteCount { get; init; }
    public required long SkippedQuoteCount { get; init; }
    /// <summary>
    /// Unlike the counts, these two timestamps are nullable and not required, so they stay null
    /// unless the creator sets them.
    /// </summary>
    public DateTime? LastSourceObservationUtc { get; init; }
    public DateTime? LastAcceptedQuoteUtc { get; init; }
    public required bool IncompleteTerminalQuote { get; init; }
    public required bool TerminalLiquidationDeferred { get; init; }
    public required bool HasUnobservedDrawdown { get; init; }
    public required IReadOnlyDictionary<string, long> SuppressedSignalBarsByTimeframe { get; init; }
    public required IReadOnlyList<TickQuoteQualityInterval> Intervals { get; init; }
}
