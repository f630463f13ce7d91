/*
 * Fingerprints archive files and validates UTC ranges for coverage tracking.
 * ReadRecordedIdentities takes the entries from ReadEntries, keeps only their identities and drops
 * duplicates. A fingerprint combines the file length, UTC write and creation ticks, and a SHA-256
 * of at most the first 256 bytes, so a change is caught without reading the whole file.
 * ComputeFileHash reads the entire file when a full content hash is needed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Core.Concurrency;
using App.Text;

namespace WELVORO.Data.Loading;
public static partial class MarketDataCoverage
{
    /// <summary>
    /// Keys are compared ordinally ignoring case.
    /// </summary>
    private static readonly KeyedAsyncLock archiveLock = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions jsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Length, timestamps and SHA-256 of the first bytes of one archive; used to detect a changed file.</summary>
    private sealed record ArchiveFingerprint(long Length, long LastWriteTicks, long CreationTicks, string HeaderHash);

    /// <summary>Pairs a recorded identity and its receipt with the fingerprint of the archive it was read from.</summary>
    private sealed record FingerprintedCoverageEntry(MarketDataCoverageIdentity Identity, MarketDataCoverageReceipt Receipt, ArchiveFingerprint Archive);

    /// <summary>Returns distinct recorded identities in first-appearance order.</summary>
    public static IReadOnlyList<MarketDataCoverageIdentity> ReadRecordedIdentities(string archivePath) =>
        ReadEntries(archivePath).Select(static entry => entry.Identity).Distinct().ToArray();

    private static void EnsureUtcOrder(DateTime fromUtc, DateTime toUtc)
    {
        // Throws if either bound is not UTC-kind or the range is reversed; equal bounds pass.
        if (fromUtc.Kind != DateTimeKind.Utc || toUtc.Kind != DateTimeKind.Utc || toUtc < fromUtc)
            throw new ArgumentException(StringTable.LoadText774());
    }

    private static ArchiveFingerprint? ComputeArchiveFingerprint(string archivePath)
    {
        // A missing archive yields null instead of an exception.
        if (!File.Exists(archivePath)) return null;
        // Read, write and delete sharing let the file be fingerprinted while another process holds
        // it open.
        using var file = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var info = new FileInfo(archivePath);
        // A file shorter than 256 bytes is hashed whole, and an empty file hashes zero bytes.
        var bytes = new byte[Math.Min(256L, file.Length)];
        file.ReadExactly(bytes);
        return new ArchiveFingerprint(file.Length, info.LastWriteTimeUtc.Ticks, info.CreationTimeUtc.Ticks, Convert.ToHexString(SHA256.HashData(bytes)));
    }

    private static string ComputeFileHash(string path)
    {
        // Uses a 1 MiB buffer with a sequential-scan hint, since every byte of the file is hashed.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        return Convert.ToHexString(SHA256.HashData(file));
    }
}
