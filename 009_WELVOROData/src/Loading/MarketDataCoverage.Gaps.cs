namespace WELVORO.Data.Loading;

public static partial class MarketDataCoverage
{
    /// <summary>
    /// Why the marker does not cover from..to for identity, or empty when it does. A grid other
    /// than zero ignores missing ranges holding no grid point; verifyArchive also asks for the
    /// archive file.
    /// </summary>
    public static string DescribeGap(MarketDataCoverageIdentity identity, DateTime fromUtc, DateTime toUtc,
        MarketDataCoverageMarker? marker, TimeSpan grid = default, bool verifyArchive = true)
    {
        if (marker is null) return "coverage marker is missing or unreadable";
        if (marker.Identity != identity) return "coverage marker belongs to another feed";
        if (verifyArchive && !File.Exists(marker.ArchivePath)) return "archive is missing";
        var missing = GetUncoveredRanges(fromUtc, toUtc, marker.Covered.Select(range =>
            new MarketDataCoverageReceipt(range.FromUtc, range.ToUtc, 0, DateTime.MinValue, DateTime.MaxValue)));
        if (grid > TimeSpan.Zero) missing = WithoutRangesOffGrid(missing, grid);
        if (missing.Count != 0) return $"{missing.Count} range(s) not covered, first {missing[0].FromUtc:o}..{missing[0].ToUtc:o}";
        var gap = marker.Segments.FirstOrDefault(block => block.FromUtc <= toUtc && block.ToUtc >= fromUtc);
        return gap is null ? string.Empty : $"provider left a gap {gap.FromUtc:o}..{gap.ToUtc:o}";
    }

    public static bool TryGetBlock(MarketDataCoverageMarker marker, int gap, out long fromTicks, out long toTicks)
    {
        bool found = gap >= 0 && gap < marker.Segments.Count;
        fromTicks = found ? marker.Segments[gap].FromUtc.Ticks : 0;
        toTicks = found ? marker.Segments[gap].ToUtc.Ticks : 0;
        return found;
    }
}
