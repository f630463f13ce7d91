/*
 * Holds inspection results for one raw market-depth file as an immutable record, with required
 * identity and size fields and optional timestamp and coverage data.
 */
namespace WELVORO.Data.MarketDepth;

/// <summary>Portable inspection metadata for one raw market-depth file.</summary>
public sealed record MarketDepthRecordingFileSummary
{
    public required DateOnly Date { get; init; }
    public required string Path { get; init; }
    public required string Provider { get; init; }
    public required string Symbol { get; init; }
    public required int Levels { get; init; }
    public required long Bytes { get; init; }
    public required long ValidBytes { get; init; }
    public required long Records { get; init; }
    /// <summary>
    /// Nullable and not required, so a summary can be built without first or last timestamps.
    /// </summary>
    public DateTime? FirstTimestampUtc { get; init; }
    public DateTime? LastTimestampUtc { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null when the initializer leaves coverage out.
    /// </summary>
    public IReadOnlyList<MarketDepthCoverageSegment> Coverage { get; init; }
        = Array.Empty<MarketDepthCoverageSegment>();
}
