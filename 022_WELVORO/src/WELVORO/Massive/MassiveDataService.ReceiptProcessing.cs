/*
 * Updates a filtered-source receipt and appends buffered rows to a compact trade archive.
 * ProcessReceiptAsync records a SHA-256 hex hash for each manifest file and for the source
 * receipt, then sets the selected byte total. QueueFilteredFetchAsync records one more hash, but
 * only when the report lists unavailable ranges. WriteManifestAsync turns the row dictionaries
 * into one archive block and empties the caller's buffer.
 */
using System.Buffers;
using System.IO.Hashing;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.Versioning;
using System.Runtime.InteropServices.Marshalling;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Records the content hash of every published manifest and of the
    /// source receipt itself, then totals the selected bytes.
    /// </summary>
    private async Task ProcessReceiptAsync(
        MassiveFilteredSourceReceipt receipt,
        global::Archive.ArchiveLoader.ReceiptManifestState state,
        CancellationToken cancellationToken)
    {
        // The source receipt is hashed last, after the published manifests. Assigning by indexer
        // means that a repeated relative path keeps the hash of its last occurrence.
        foreach (var manifestPath in state.PublishedManifests.Concat(new[] { state.SourceReceiptPath }))
        {
            var path = await ResolveTickerAsync(manifestPath, cancellationToken).ConfigureAwait(false);
            receipt.ManifestHashes[ToRelativeArchivePath(path)] = MassiveQuoteArchive.ComputeSha256Hex(
                await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false));
        }

        using var document = JsonDocument.Parse(
            await File.ReadAllBytesAsync(state.SourceReceiptPath, cancellationToken).ConfigureAwait(false));
        // The total is the sum that SumNestedProperty gives for each array element, plus the size
        // of the receipt file on disk.
        receipt.SelectedBytes = document.RootElement
                .GetProperty(global::Resources.Messages.KS())
                .EnumerateArray()
                .Sum(SumNestedProperty)
            + new FileInfo(state.SourceReceiptPath).Length;
    }

    /// <summary>
    /// Resolves the archive files for the provider-unavailable ranges and
    /// records the resulting hash in the receipt.
    /// </summary>
    private async Task QueueFilteredFetchAsync(
        MassiveFilteredSourceReceipt receipt,
        global::Archive.ReconciliationReport report,
        string prefix,
        DateTime since,
        string root,
        string label,
        LoadOptions options,
        CancellationToken cancellationToken)
    {
        if (options is null)
            return;

        var unavailable = report.Unavailable;
        // When nothing is unavailable, the method returns without adding a hash to the receipt.
        if (unavailable is null || unavailable.Count <= 0)
            return;

        var (key, hash) = await ResolveArchiveFiles(
                prefix, root, label, since, options, unavailable, cancellationToken)
            .ConfigureAwait(false);
        receipt.ManifestHashes[key] = hash;
    }

    /// <summary>
    /// Appends the buffered rows as one block to the compact trade archive,
    /// with the fixed columns first and any extra columns in ordinal order.
    /// </summary>
    private async Task WriteManifestAsync(
        string archivePath,
        CompactTradeArchive.Manifest manifest,
        List<Dictionary<string, string>> rows,
        CancellationToken cancellationToken)
    {
        var builder = new ArchiveRowBuilder();
        if (rows.Count == 0)
            return;

        EnsureFreeSpace(archivePath, FilteredArchiveDiskReserve);
        // The fixed columns come first, then the other keys, distinct and in ordinal order. For
        // example, columns [a, b] with row keys {b, z, c} give a, b, c, z.
        builder.Values = columnNames
            .Concat(rows
                .SelectMany<Dictionary<string, string>, string>(DictionaryKeys)
                .Distinct(StringComparer.Ordinal)
                .Except(columnNames, StringComparer.Ordinal)
                .Order(StringComparer.Ordinal))
            .ToArray();
        // Row numbering continues from the records already in the manifest.
        builder.RowIndex = manifest.Records;

        var blockRows = rows.Select(builder.BuildRow).ToArray();
        await CompactTradeArchive.AppendBlockAsync(
                archivePath, manifest, builder.Values, blockRows,
                FilteredArchiveCompression, cancellationToken)
            .ConfigureAwait(false);
        // The buffer is cleared only after the append succeeds, so the rows remain if the append
        // throws.
        rows.Clear();
    }
}
