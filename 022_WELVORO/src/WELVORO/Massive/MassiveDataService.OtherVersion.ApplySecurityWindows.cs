/*
 * Checks a filtered source receipt's archive against its security windows. For trade datasets, it
 * scans day scopes, waits for the supplied task and then certifies that scan. Next, it reads each
 * manifest whose key matches the layout's prefix and suffix, checks it against its symbol's
 * source, and walks its decoded rows against that symbol's scopes. With force set, it waits for
 * the task again and restores each manifest pointer.
 */
using System.IO.Compression;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.Data.Loading;
using System.Net.WebSockets;
using System.Buffers;
using Archive;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private async Task ApplySecurityWindowsAsync(
        MassiveFilteredSourceReceipt receipt, IReadOnlyList<MassiveArchiveSecurityWindow> windows, Task task,
        CancellationToken cancellationToken, IReadOnlyDictionary<string, ArchiveSlice[]>? scopesBySymbol, bool force)
    {
        if (receipt.Source.Dataset == Resources.ArchiveLayout.TradesDataset())
        {
            // The scan session is disposed only after certification, so it stays open while the
            // task finishes.
            await using (ArchiveLoader archiveSession = await ScanDayScopesAsync(receipt, windows, scopesBySymbol, cancellationToken)
                .ConfigureAwait(false))
            {
                await task.WaitAsync(cancellationToken).ConfigureAwait(false);
                await archiveSession.CertifyAsync(null, null, cancellationToken, null).ConfigureAwait(false);
            }
        }
        // Keys are matched with ordinal comparison and resolved to paths once; the same paths are
        // reused for the pointer restore under force.
        string[] pointerPaths = receipt.ManifestHashes.Keys.Where(key => key.StartsWith(Resources.ArchiveLayout.ManifestKeyPrefix(), StringComparison.Ordinal) &&
            key.EndsWith(Resources.ArchiveLayout.ManifestKeySuffix(), StringComparison.Ordinal))
            .Select(ResolveArchivePath).ToArray();
        foreach (string manifestPath in pointerPaths)
        {
            CompactTradeArchive.Manifest manifest = await CompactTradeArchive.ReadManifestAsync(manifestPath, cancellationToken).ConfigureAwait(false);
            MassiveMarketArchiveReceipt source =
                receipt.TradeSourceOverrides.GetValueOrDefault(manifest.Symbol) ?? receipt.Source;
            // Any mismatch throws and stops the method before later manifests are read.
            if (manifest.SourceSha256 != source.Sha256 || manifest.SourceObjectKey != source.ObjectKey ||
                manifest.SourceRecords != source.Records || manifest.SelectionFingerprint != receipt.CohortSha256)
                throw new InvalidDataException(Resources.ArchiveLayout.ManifestSourceMismatch());
            ArchiveSlice[]? scopes = scopesBySymbol?.GetValueOrDefault(manifest.Symbol);
            foreach (CompactTradeArchive.Block block in manifest.Blocks)
            {
                ExactColumnBlock.Decoded decoded = await CompactTradeArchive.ReadBlockAsync(Path.GetDirectoryName(manifestPath)!, block, cancellationToken).ConfigureAwait(false);
                // Rows are walked only when a symbol has two or more scopes and at least one lacks
                // rows; the block is still read first.
                if (scopes is null || scopes.Length <= 1 || scopes.All(RowsPresent))
                    continue;
                int timestampIndex = Array.IndexOf(decoded.Columns, Resources.ArchiveLayout.TimestampColumn());
                for (int rowIndex = 0; rowIndex < decoded.Rows.Length; rowIndex++)
                {
                    string[] row = decoded.Rows[rowIndex];
                    IsTimestampInScopes(scopes, long.Parse(row[timestampIndex], CultureInfo.InvariantCulture));
                }
            }
        }
        if (force)
        {
            await task.WaitAsync(cancellationToken).ConfigureAwait(false);
            foreach (string pointerPath in pointerPaths)
                await CompactTradeArchive.RestoreVerifiedManifestPointerAsync(pointerPath, cancellationToken).ConfigureAwait(false);
        }
    }
}
