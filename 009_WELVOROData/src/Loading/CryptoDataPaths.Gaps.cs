using System.Globalization;
using System.Text.Json;

namespace WELVORO.Data.Loading;

public static partial class CryptoDataPaths
{
    private const string BarRowsHeader = "TimestampUtc,Open,High,Low,Close,Volume";
    private static readonly SemaphoreSlim providerHydrationLock = new(1, 1);

    /// <summary>
    /// One provider hydration at a time in this process; the lock is released on dispose.
    /// </summary>
    public static IDisposable AcquireProviderHydrationLock(CancellationToken cancellationToken)
    {
        providerHydrationLock.Wait(cancellationToken);
        return new HydrationLease();
    }

    public static string GetCoveragePath(string archivePath) => archivePath + ".coverage-marker.json";

    /// <summary>
    /// Merges the bars into the archive and records in its coverage marker that from..to was
    /// hydrated from source. With no bars the window stays a gap unless the provider confirmed
    /// it empty; collapseAdjacentEvidence joins covered ranges that touch. Returns the rows written.
    /// </summary>
    public static long UpsertMarketDataWithCoverage(string path, IEnumerable<CryptoArchiveBar> bars,
        MarketDataCoverageIdentity identity, string source, DateTime fromUtc, DateTime toUtc, uint recordedBarCount,
        bool collapseAdjacentEvidence, bool providerConfirmedEmptyACatalogedGap)
    {
        long written = MergeBarRows(path, bars);
        var coveragePath = GetCoveragePath(path);
        var covered = new List<MarketDataCoverageRange>();
        var gaps = new List<MarketDataCoverageRange>();
        if (MarketDataCoverageMarker.TryRead(coveragePath, out var previous) && previous.Identity == identity)
        {
            covered.AddRange(previous.Covered);
            gaps.AddRange(previous.Segments.Where(gap => gap.ToUtc < fromUtc || gap.FromUtc > toUtc));
        }
        covered.Add(new MarketDataCoverageRange(fromUtc, toUtc));
        if (recordedBarCount == 0 && !providerConfirmedEmptyACatalogedGap)
            gaps.Add(new MarketDataCoverageRange(fromUtc, toUtc));
        covered.Sort((left, right) => left.FromUtc.CompareTo(right.FromUtc));
        var merged = new List<MarketDataCoverageRange>();
        foreach (var range in covered)
        {
            var last = merged.Count == 0 ? null : merged[^1];
            var joinUpTo = last is null ? DateTime.MinValue : collapseAdjacentEvidence && last.ToUtc < DateTime.MaxValue ? last.ToUtc.AddTicks(1) : last.ToUtc;
            if (last is not null && range.FromUtc <= joinUpTo)
                merged[^1] = last with { ToUtc = range.ToUtc > last.ToUtc ? range.ToUtc : last.ToUtc };
            else
                merged.Add(range);
        }
        var marker = new MarketDataCoverageMarker(Path.GetFullPath(path), identity, source, true,
            (ulong)CountNormalizedFileRows(path), merged, gaps);
        File.WriteAllText(coveragePath, JsonSerializer.Serialize(marker));
        return written;
    }

    public static long CountNormalizedFileRows(string path) =>
        File.Exists(path) ? File.ReadLines(path).Skip(1).LongCount(line => line.Length != 0) : 0;

    /// <summary>
    /// Writes the archive as CSV rows in timestamp order; an incoming bar replaces a stored one
    /// with the same timestamp. Returns the number of incoming rows.
    /// </summary>
    internal static long MergeBarRows(string path, IEnumerable<CryptoArchiveBar> bars)
    {
        var rows = new SortedDictionary<long, string>();
        if (File.Exists(path))
            foreach (var line in File.ReadLines(path).Skip(1).Where(line => line.Length != 0))
                rows[DateTimeOffset.Parse(line[..line.IndexOf(',')], CultureInfo.InvariantCulture).ToUnixTimeMilliseconds()] = line;
        long incoming = 0;
        foreach (var bar in bars)
        {
            rows[bar.OpenTimeMs] = string.Join(',',
                DateTimeOffset.FromUnixTimeMilliseconds(bar.OpenTimeMs).UtcDateTime.ToString("o", CultureInfo.InvariantCulture),
                bar.Open.ToString(CultureInfo.InvariantCulture), bar.High.ToString(CultureInfo.InvariantCulture),
                bar.Low.ToString(CultureInfo.InvariantCulture), bar.Close.ToString(CultureInfo.InvariantCulture),
                bar.Volume.ToString(CultureInfo.InvariantCulture));
            incoming++;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllLines(path, rows.Values.Prepend(BarRowsHeader));
        return incoming;
    }

    private sealed class HydrationLease : IDisposable
    {
        private int released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref released, 1) == 0)
                providerHydrationLock.Release();
        }
    }
}
