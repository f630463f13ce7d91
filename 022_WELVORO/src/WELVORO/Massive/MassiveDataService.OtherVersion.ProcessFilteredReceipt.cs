/*
 * Merges fresh per-symbol trade selections into a filtered-source receipt. Sources are grouped by
 * symbol, and each group is queried with that symbol's security windows and optional selection
 * windows. The result's source, record count, manifest and receipt hashes and stored bytes are
 * then written into the receipt. A symbol already present may only be replaced if its earlier
 * count was zero, and its zero-record manifests are dropped first.
 */
using System.IO;
using System.Linq;
using WELVORO.Data.Loading;
using Archive;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private async Task ProcessFilteredReceiptAsync(
        MassiveFilteredSourceReceipt receipt,
        IReadOnlyList<ProbeRecord> sources,
        IReadOnlyList<MassiveArchiveSecurityWindow> securityWindows,
        string archivePath,
        CancellationToken cancellationToken,
        Dictionary<string, List<CompactTradeArchive.SelectionWindow>> selectionsBySymbol)
    {
        // An empty source list leaves the receipt untouched, including SelectedRecords.
        if (sources.Count == 0)
        {
            return;
        }

        // Only trades-dataset receipts are accepted, and any other dataset throws before the
        // receipt changes.
        if (receipt.Source.Dataset != Resources.Messages.TradesDataset())
        {
            throw new InvalidDataException(Resources.Messages.UnexpectedSourceDataset());
        }

        // Ordinal grouping keeps symbols that differ only by case as separate groups.
        foreach (var group in sources.GroupBy(source => source.Symbol, StringComparer.Ordinal))
        {
            var windows = securityWindows
                .Where(window => window.Symbol == group.Key)
                .ToArray();

            var record = await QueryWindowsAsync(
                receipt.Source.DayUtc,
                windows,
                receipt.CohortSha256,
                archivePath,
                group.ToArray(),
                cancellationToken,
                selectionsBySymbol?.GetValueOrDefault(group.Key)).ConfigureAwait(false);

            // A prior nonzero count for this symbol is treated as a duplicate selection.
            if (receipt.SelectedSymbolRecords.TryGetValue(group.Key, out var existingRecords))
            {
                if (existingRecords != 0L)
                {
                    throw new InvalidDataException(Resources.Messages.DuplicateSymbolSelection());
                }

                // Copying the keys to an array lets entries be removed from ManifestHashes inside
                // the loop.
                var manifestPaths = receipt.ManifestHashes.Keys.Where(EndsWithDefaultSuffix).ToArray();
                for (var index = 0; index < manifestPaths.Length; index++)
                {
                    var manifestPath = manifestPaths[index];
                    var manifest = await CompactTradeArchive
                        .ReadManifestAsync(ResolveArchivePath(manifestPath), cancellationToken)
                        .ConfigureAwait(false);

                    if (manifest.Symbol != group.Key)
                    {
                        continue;
                    }

                    // A matching manifest that still holds records conflicts with the replacement
                    // and throws.
                    if (manifest.Records != 0L)
                    {
                        throw new InvalidDataException(Resources.Messages.NonEmptyManifestConflict());
                    }

                    receipt.ManifestHashes.Remove(manifestPath);
                }
            }

            receipt.TradeSourceOverrides[group.Key] = record.Source;
            receipt.SelectedSymbolRecords[group.Key] = record.Records;
            receipt.ManifestHashes[ToRelativeArchivePath(record.ImmutableManifestPath)] = record.ManifestSha256;
            receipt.ManifestHashes[ToRelativeArchivePath(record.ReceiptPath)] = record.ReceiptSha256;
            // Checked addition throws on overflow rather than wrapping.
            receipt.SelectedBytes = checked(receipt.SelectedBytes + record.StoredBytes);
        }

        // The total is summed over every symbol in the receipt, so earlier entries count too.
        receipt.SelectedRecords = receipt.SelectedSymbolRecords.Values.Sum();
    }
}
