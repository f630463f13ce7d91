/*
 * Rewrites a coverage archive file while holding two locks: an in-process lock keyed by the full
 * path, and a cross-process file lock in the archive's directory keyed by the SHA-256 hex of that
 * path. Each method reads the whole archive, builds new contents and writes them back before
 * releasing the locks, so a concurrent writer cannot slip in between the read and the write.
 * AddCoverageAsync cuts a UTC range out of entries with the same identity.
 * AddProvisionalCoverageAsync leaves entries untouched and extends the provisional list.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVORO.Core.Concurrency;
using App.Text;

namespace WELVORO.Data.Loading;

public static partial class MarketDataCoverage
{
    public static async Task AddCoverageAsync(
        MarketDataCoverageIdentity identity,
        DateTime fromUtc,
        DateTime toUtc,
        string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        EnsureUtcOrder(fromUtc, toUtc);
        // Normalising the path first gives relative and absolute spellings of one file the same
        // keys for both locks.
        path = Path.GetFullPath(path);
        using var handle = await archiveLock.AcquireAsync(path, cancellationToken).ConfigureAwait(false);
        using var fileLock = await CrossProcessFileLock
            .AcquireAsync(Path.Combine(Path.GetDirectoryName(path)!, StringTable.LoadString1139()), Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path))), cancellationToken)
            .ConfigureAwait(false);
        var document = ReadArchive(path);
        var retained = new List<FingerprintedCoverageEntry>();
        foreach (var entry in document.Entries)
        {
            if (entry.Identity != identity)
            {
                retained.Add(entry);
                continue;
            }

            // Ranges are inclusive at both ends, so only entries that share no instant with the
            // given range are kept whole.
            if (entry.Receipt.ToUtc < fromUtc || entry.Receipt.FromUtc > toUtc)
            {
                retained.Add(entry);
                continue;
            }

            // An overlapping entry is dropped, but its parts outside the range survive as trimmed
            // copies a tick past each bound. For example, an entry covering 1–10 cut by 4–6 leaves
            // two entries: 1 to just before 4, and just after 6 to 10.
            if (entry.Receipt.FromUtc < fromUtc)
            {
                retained.Add(entry with { Receipt = entry.Receipt with { ToUtc = fromUtc.AddTicks(-1) } });
            }

            if (entry.Receipt.ToUtc > toUtc)
            {
                retained.Add(entry with { Receipt = entry.Receipt with { FromUtc = toUtc.AddTicks(1) } });
            }
        }

        // The provisional list is written back unchanged.
        await WriteArchiveAsync(path, retained, document.Provisional, cancellationToken).ConfigureAwait(false);
    }

    public static async Task AddProvisionalCoverageAsync(
        MarketDataCoverageIdentity identity,
        MarketDataCoverageRange range,
        string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(range);
        EnsureUtcOrder(range.FromUtc, range.ToUtc);
        path = Path.GetFullPath(path);
        using var handle = await archiveLock.AcquireAsync(path, cancellationToken).ConfigureAwait(false);
        using var fileLock = await CrossProcessFileLock
            .AcquireAsync(Path.Combine(Path.GetDirectoryName(path)!, StringTable.LoadString1139()), Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path))), cancellationToken)
            .ConfigureAwait(false);
        var document = ReadArchive(path);
        await WriteArchiveAsync(path, document.Entries, AppendProvisional(document.Provisional, identity, range), cancellationToken).ConfigureAwait(false);
    }
}
