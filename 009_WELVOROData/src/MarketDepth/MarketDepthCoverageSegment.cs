namespace WELVORO.Data.MarketDepth;

/// <summary>Contiguous valid post-open record span recovered from a raw market-depth file.</summary>
public sealed record MarketDepthCoverageSegment(DateTime StartUtc, DateTime EndUtc)
{
    /// <summary>
    /// Subtraction ignores DateTimeKind, and the span is negative if EndUtc precedes StartUtc.
    /// </summary>
    public TimeSpan Duration => EndUtc - StartUtc;
}
