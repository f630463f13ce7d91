/*
 * Builds a coverage identity for an Alpaca crypto archive from its path and data basis, and uses
 * it to read, record and check query ranges through MarketDataCoverage. Read merges the recorded
 * ranges, WriteAsync records a completed query and then, if the archive exists, rewrites a JSON
 * sidecar from a fresh Read, and Covers checks a span against the same identity.
 */
using System.Text.Json;

namespace WELVORO.Data.Loading;

/// <summary>Coverage bookkeeping for crypto history archives.
/// Shared by ingestion and reads.</summary>
public static class CryptoHistoryCoverage
{
    /// <summary>Describes the exact archive scope.</summary>
    public static MarketDataCoverageIdentity Identity(string archivePath, string dataBasis = "ALPACA_CRY09")
    {
        // A basis that parses is normalized through GetDataBasis; otherwise the caller's string is
        // used unchanged.
        var parsed = CryptoDataPaths.TryParseDataBasis(dataBasis, out var market, out _);
        // The source kind comes from the parent directory name: one ending in "prepared" gives
        // prepared-crypto, one ending in "enriched" gives enriched-crypto, and anything else gives
        // raw-crypto.
        return new MarketDataCoverageIdentity(
            "alpaca",
            "crypto",
            parsed ? CryptoDataPaths.GetDataBasis(market) : dataBasis,
            Path.GetFileNameWithoutExtension(archivePath),
            Path.GetDirectoryName(archivePath)!.EndsWith("prepared", StringComparison.OrdinalIgnoreCase) ? "prepared-crypto" :
            Path.GetDirectoryName(archivePath)!.EndsWith("enriched", StringComparison.OrdinalIgnoreCase) ? "enriched-crypto" : "raw-crypto",
            Path.GetFileName(Path.GetDirectoryName(archivePath))!,
            "OpenTimeMs");
    }

    /// <summary>Reads the recorded coverage ranges, merging adjacent and overlapping ones.</summary>
    public static IReadOnlyList<CryptoHistoryRange> Read(string archivePath, string dataBasis = "ALPACA_CRY09")
    {
        if (!File.Exists(archivePath)) return [];
        CryptoDataPaths.RequireDataBasis(archivePath, dataBasis);
        var ranges = new List<CryptoHistoryRange>();
        foreach (var record in MarketDataCoverage.Read(archivePath, Identity(archivePath, dataBasis)))
        {
            // A record opens a new range only when it starts more than one tick after the last
            // range ends. For example, if the last range ends at tick 100, a record starting at
            // 101 extends it and one starting at 102 opens a new range. A record that ends inside
            // the last range leaves it unchanged.
            if (ranges.Count == 0 || record.FromUtc.Ticks - ranges[^1].ToUtc.Ticks > 1)
                ranges.Add(new(record.FromUtc, record.ToUtc));
            else if (record.ToUtc > ranges[^1].ToUtc)
                ranges[^1] = ranges[^1] with { ToUtc = record.ToUtc };
        }
        return ranges;
    }

    /// <summary>Records a completed query, keeping the existing ranges.</summary>
    public static Task WriteAsync(string archivePath, DateTime fromUtc, DateTime toUtc, CancellationToken token, string dataBasis = "ALPACA_CRY09") =>
        WriteAsync(archivePath, fromUtc, toUtc, token, dataBasis, true, null);
    /// <summary>Records one completed query range.
    /// Rewrites the coverage file beside the archive.</summary>
    public static async Task WriteAsync(
        string archivePath,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken token,
        string dataBasis,
        bool preserveExistingRanges,
        long? observationCount = null)
    {
        // An explicit observationCount wins; otherwise the count is the archive header's
        // RecordCount, or 0 when the archive is missing.
        var count = !observationCount.HasValue && File.Exists(archivePath) ? AmmbHeaderReader.Read(archivePath).RecordCount : observationCount ?? 0;
        // When preserveExistingRanges is false, an empty receipt array is passed in place of null.
        await MarketDataCoverage.RecordCompletedQueryAsync(
            archivePath, Identity(archivePath, dataBasis), fromUtc, toUtc, count, token,
            preserveExistingRanges ? null : Array.Empty<MarketDataCoverageReceipt>()).ConfigureAwait(false);
        if (File.Exists(archivePath))
        {
            CryptoDataPaths.RequireDataBasis(archivePath, dataBasis);
            // The sidecar's ranges are read after recording, so they include the range just
            // written.
            var provenance = JsonSerializer.SerializeToUtf8Bytes(new
            {
                schema = 2,
                dataBasis,
                coverageRanges = Read(archivePath, dataBasis)
            });
            await AmmbAtomicFileWriter.WriteAsync(archivePath + ".coverage.json", (stream, cancellation) => stream.WriteAsync(provenance, cancellation).AsTask(), token)
                .ConfigureAwait(false);
        }
    }

    /// <summary>True only for this exact Alpaca crypto archive.</summary>
    public static bool Covers(string archivePath, DateTime fromUtc, DateTime toUtc, string dataBasis = "ALPACA_CRY09") =>
        MarketDataCoverage.Covers(archivePath, Identity(archivePath, dataBasis), fromUtc, toUtc);
}
