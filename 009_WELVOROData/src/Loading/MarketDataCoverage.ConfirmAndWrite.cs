/*
 * Parses a serialized coverage archive, checks it against the archive file on disk, and rewrites
 * the coverage. All checks run before anything is written, while both an in-process lock and a
 * cross-process file lock are held. The checks cover the version, the stored SHA-256, the file's
 * stability and each entry's UTC fields. Unexpired entries and the merged provisional records then
 * go to WriteArchiveAsync.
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
    /// <summary>
    /// Validates a serialized coverage archive against the archive file on disk and rewrites the
    /// coverage, keeping only the confirmations whose recheck time still lies ahead.
    /// </summary>
    public static async Task ConfirmAndWriteAsync(
        string path,
        byte[] archiveJson,
        CancellationToken cancellationToken)
    {
        CoverageArchive old = JsonSerializer.Deserialize<CoverageArchive>(archiveJson, MarketDataCoverage.jsonOptions)
            ?? throw new InvalidDataException(StringTable.LoadString1137());
        if (old.Version != 1 || old.Entries == null)
            throw new InvalidDataException(StringTable.LoadString1138());
        // Normalizing first makes both lock keys agree for different spellings of the same file;
        // the cross-process lock is named by the hex SHA-256 of this full path.
        path = Path.GetFullPath(path);
        using IDisposable archiveMutex = await MarketDataCoverage.archiveLock
            .AcquireAsync(path, cancellationToken)
            .ConfigureAwait(false);
        using CrossProcessFileLock fileMutex = await CrossProcessFileLock
            .AcquireAsync(Path.Combine(Path.GetDirectoryName(path)!, StringTable.LoadString1139()),
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path))),
                cancellationToken)
            .ConfigureAwait(false);
        ArchiveFingerprint? oldArchive = MarketDataCoverage.ComputeArchiveFingerprint(path);
        if (old.ArchiveSha256 != null
            && (oldArchive is null
                || !string.Equals(MarketDataCoverage.ComputeFileHash(path), old.ArchiveSha256, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException(StringTable.LoadString1140());
        // The fingerprint is taken again after hashing, so a file that changed during the hash
        // check raises IOException instead of being accepted.
        if (MarketDataCoverage.ComputeArchiveFingerprint(path) != oldArchive)
            throw new IOException(StringTable.LoadString1141());
        var writable = new List<FingerprintedCoverageEntry>();
        foreach (CoverageEntry confirmation in old.Entries)
        {
            MarketDataCoverageIdentity oldIdentity = confirmation?.Identity
                ?? throw new InvalidDataException(StringTable.LoadString1142());
            MarketDataCoverageReceipt receipt = confirmation.Receipt
                ?? throw new InvalidDataException(StringTable.LoadString1142());
            MarketDataCoverage.EnsureUtcOrder(receipt.FromUtc, receipt.ToUtc);
            // An entry with a positive observation count needs both an existing archive and a
            // stored hash; a zero-count entry is allowed without either.
            if (receipt.ObservationCount < 0
                || receipt.ConfirmedAtUtc.Kind != DateTimeKind.Utc
                || receipt.RecheckAfterUtc.Kind != DateTimeKind.Utc
                || receipt.ObservationCount > 0 && (oldArchive is null || old.ArchiveSha256 is null))
                throw new InvalidDataException(StringTable.LoadString1143());
            // Expired entries are dropped silently, but only after passing validation, so a
            // malformed expired entry still fails the whole call.
            if (receipt.RecheckAfterUtc <= DateTime.UtcNow)
                continue;
            // Zero-count entries get a null fingerprint, so they are stored without any tie to the
            // archive file.
            writable.Add(new FingerprintedCoverageEntry(oldIdentity, receipt,
                receipt.ObservationCount == 0 ? null : oldArchive));
        }
        // A null provisional list counts as empty; each record needs an identity and ordered UTC
        // bounds before merging.
        foreach (ProvisionalRecord confirmation in (old.Provisional ?? Array.Empty<ProvisionalRecord>()))
        {
            MarketDataCoverageIdentity identity = confirmation?.Identity
                ?? throw new InvalidDataException(StringTable.LoadString1144());
            MarketDataCoverage.EnsureUtcOrder(confirmation.FromUtc, confirmation.ToUtc);
        }
        await MarketDataCoverage
            .WriteArchiveAsync(path, writable, MarketDataCoverage.MergeProvisional(old.Provisional ?? Array.Empty<ProvisionalRecord>()), cancellationToken)
            .ConfigureAwait(false);
    }
}
