using System.Text.Json;
using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

public static partial class CryptoDataPaths
{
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
        var resolution = identity.Resolution == "Day_1" ? Timeframe.Daily : Timeframe.Minute;
        long written = MergeArchiveBarsAsync(path, new Symbol(identity.Instrument, AssetClass.Equity, Market.InteractiveBrokers),
            resolution, bars, CancellationToken.None).GetAwaiter().GetResult();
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
        File.Exists(path) ? (long)AmmbHeaderReader.Read(path).RecordCount : 0;

    /// <summary>
    /// Rewrites the AMMB archive at path through AmmbTradeBarWriter with the bars it holds plus
    /// the incoming ones, which replace stored bars of the same time. The symbol only labels the
    /// bars read back. Returns the number of incoming bars.
    /// </summary>
    internal static async Task<long> MergeArchiveBarsAsync(string path, Symbol symbol, Timeframe resolution,
        IEnumerable<CryptoArchiveBar> bars, CancellationToken cancellationToken)
    {
        var merged = new SortedDictionary<DateTime, Bar>();
        if (File.Exists(path))
            await foreach (var stored in BinaryBarReader.ReadBarsAsync(symbol, path, DateTime.UnixEpoch,
                DateTime.MaxValue.AddDays(-1), TimeZoneInfo.Utc, null, cancellationToken).ConfigureAwait(false))
                merged[stored.Timestamp] = stored;
        long incoming = 0;
        foreach (var bar in bars)
        {
            var timestamp = DateTimeOffset.FromUnixTimeMilliseconds(bar.OpenTimeMs).UtcDateTime;
            merged[timestamp] = new Bar(symbol, timestamp, bar.Open, bar.High, bar.Low, bar.Close,
                checked((long)bar.Volume), resolution);
            incoming++;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await AmmbTradeBarWriter.WriteAsync(path, merged.Values.ToList(),
            resolution == Timeframe.Daily ? AmmbBarFileTimeframe.Daily : AmmbBarFileTimeframe.Minute,
            GetDataBasis(InteractiveBrokersProvider), cancellationToken).ConfigureAwait(false);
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
