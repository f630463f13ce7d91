/*
 * Immutable record for one indexed stream's samples, with optional first and last timestamps and
 * sequence.
 */
namespace Analytics.Series;

internal sealed record SeriesItem(
    StreamIdentity Stream,
    int Index,
    long? FirstTimestamp,
    long? LastTimestamp,
    long? Sequence,
    IReadOnlyList<SeriesSample> Samples);
