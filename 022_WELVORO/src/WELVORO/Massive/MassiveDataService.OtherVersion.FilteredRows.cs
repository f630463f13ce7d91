/*
 * Verifies every archive listed in a filtered-source receipt against its expected SHA-256 hash,
 * then collects date ranges parsed from those archives whose paths lie under the vendor or base
 * quote cache.
 */
#nullable enable

using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Archive;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private async Task<IReadOnlyList<SecurityDateRange>> FetchFilteredRowsAsync(
        MassiveFilteredSourceReceipt receipt,
        string assetType,
        DateTime tradingDate,
        string symbol,
        string hashMismatchMessage,
        CancellationToken cancellationToken)
    {
        var ranges = new List<SecurityDateRange>();
        foreach ((string relativePath, string expectedHash) in receipt.ManifestHashes)
        {
            // The whole compressed file is read into memory so the same bytes are both hashed and
            // parsed.
            byte[] compressedArchive = await File.ReadAllBytesAsync(ResolveArchivePath(relativePath), cancellationToken)
                .ConfigureAwait(false);
            // One mismatched archive aborts the whole fetch, and ranges gathered from earlier
            // archives are discarded.
            if (MassiveQuoteArchive.ComputeSha256Hex(compressedArchive) != expectedHash)
            {
                throw new InvalidDataException(hashMismatchMessage);
            }

            // Backslashes become forward slashes so Windows-style paths still match the cache path
            // fragments under ordinal comparison.
            bool isVendor = relativePath.Replace('\\', '/')
                .Contains(WelvoroManagedSourcePolicy.VendorQuoteCacheRelativePath, StringComparison.Ordinal);
            bool isNative = relativePath.Replace('\\', '/')
                .Contains(WelvoroManagedSourcePolicy.BaseQuoteCacheRelativePath, StringComparison.Ordinal);
            // Archives outside both caches are hash-checked but add no rows; isNative tells the
            // parser which cache the archive came from.
            if (isVendor | isNative)
            {
                ParseSnapshotRows(
                    compressedArchive,
                    isNative,
                    assetType,
                    tradingDate,
                    symbol,
                    ranges);
            }
        }

        // Ranges from every matching archive share one list, and an empty manifest yields an empty
        // list.
        return ranges;
    }
}
