using System.Text.Json;

namespace WELVORO.Data.Loading;

/// <summary>
/// The coverage marker beside a hydrated archive (CryptoDataPaths.GetCoveragePath): the ranges a
/// provider covered, the gap blocks it left (Segments) and the archive's row count at that time.
/// </summary>
public sealed record MarketDataCoverageMarker(
    string ArchivePath,
    MarketDataCoverageIdentity Identity,
    string Source,
    bool Verified,
    ulong NativeRecordedBarCount,
    IReadOnlyList<MarketDataCoverageRange> Covered,
    IReadOnlyList<MarketDataCoverageRange> Segments)
{
    /// <summary>A missing, unreadable or incomplete marker reads as none.</summary>
    public static bool TryRead(string path, out MarketDataCoverageMarker marker)
    {
        marker = null!;
        try
        {
            if (!File.Exists(path)) return false;
            var read = JsonSerializer.Deserialize<MarketDataCoverageMarker>(File.ReadAllText(path));
            if (read is null || read.Identity is null || read.Covered is null || read.Segments is null) return false;
            marker = read;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>True when gap block number gap overlaps fromTicks..toTicks (inclusive).</summary>
    public bool CoversArchiveRange(long fromTicks, long toTicks, int gap) =>
        MarketDataCoverage.TryGetBlock(this, gap, out var blockFrom, out var blockTo)
        && blockFrom <= toTicks && blockTo >= fromTicks;
}
