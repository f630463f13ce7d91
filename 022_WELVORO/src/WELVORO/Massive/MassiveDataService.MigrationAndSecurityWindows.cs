/*
 * Handles three jobs in this part of the market data service. It turns a date into distinct text
 * forms across the invariant culture and a set of cached formats. It finishes a tick migration
 * session. It binds a compact trade archive to its receipt. FinalizeMigrationAsync reads coverage
 * receipts before completing the archive, keeps them if the archive is rewritten, then records
 * coverage query by query. ReadSecurityWindowsAsync creates a receipt, stores its hash in the
 * manifest and saves it, then hashes the saved generation file to build the binding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Yields lazily: the invariant text first, then each text from DateFormats.Value in order,
    /// skipping any that matches an earlier one under ordinal comparison.
    /// </summary>
    internal static IEnumerable<string> EnumerateCalendarDateTexts(DateTime date)
    {
        string invariantText = date.ToString(Resources.Messages.W(), CultureInfo.InvariantCulture);
        yield return invariantText;

        HashSet<string> seenValues = new HashSet<string>(StringComparer.Ordinal) { invariantText };
        foreach (DateTimeFormatInfo formatInfo in DateFormats.Value)
        {
            Calendar calendar = formatInfo.Calendar;
            // Skips calendars that cannot represent the date, because formatting outside a
            // calendar's supported range throws ArgumentOutOfRangeException.
            if (date < calendar.MinSupportedDateTime || date > calendar.MaxSupportedDateTime)
            {
                continue;
            }

            string text = date.ToString(Resources.Messages.W(), formatInfo);
            if (seenValues.Add(text))
            {
                yield return text;
            }
        }
    }

    private async Task FinalizeMigrationAsync(Symbol symbol, MigrationSession session, CancellationToken cancellationToken)
    {
        if (session.Queries.Any(DelegateCache.Instance.BroughtRows))
        {
            // TryAdd leaves an existing entry unchanged, so finalizing the same ticker again does
            // not fail.
            pendingKeys.TryAdd(symbol.Ticker, 0);
        }

        string archivePath = BuildArchiveFilePath(symbol, MassiveDownloadResolution.Tick);
        MarketDataCoverageIdentity identity = CreateCoverageIdentity(symbol, MassiveDownloadResolution.Tick);
        // Receipts are read before CompleteAsync because completing may rewrite the archive, and
        // these are the receipts preserved afterwards.
        IReadOnlyList<MarketDataCoverageReceipt> receipts = MarketDataCoverage.Read(archivePath, identity, null);

        if (await session.Archive.CompleteAsync(cancellationToken).ConfigureAwait(false))
        {
            await MarketDataCoverage.PreserveAfterArchiveRewriteAsync(archivePath, identity, receipts, cancellationToken, null).ConfigureAwait(false);
        }

        foreach ((DateTime queryStartUtc, DateTime queryEndInclusiveUtc, long expectedRecords) in session.Queries)
        {
            await DownloadCoverageAsync(symbol, MassiveDownloadResolution.Tick, queryStartUtc, queryEndInclusiveUtc, expectedRecords, receipts, cancellationToken).ConfigureAwait(false);
            // Re-reads the receipts so the next query's coverage call sees what the previous call
            // wrote.
            receipts = MarketDataCoverage.Read(archivePath, identity, null);
        }
    }

    private async Task<ReceiptBinding> ReadSecurityWindowsAsync(ArchiveRequest request, DateTime day, (DateTime Start, DateTime EndInclusive) range, string label, string archivePath, CancellationToken cancellationToken)
    {
        CompactTradeArchive.Manifest manifest = request.Manifest;
        ArchiveBlock committedReceipt = new ArchiveBlock(1, label, day, manifest.Symbol, manifest.SourceObjectKey, manifest.Generation, manifest.SourceOrdinalBasis, manifest.Records, request.Scopes);

        MassiveMarketArchiveReceipt receipt = await CreateReceiptAsync<ArchiveBlock>(
            Path.Combine(archivePath, manifest.Symbol),
            Resources.Messages.NB(),
            manifest.SourceObjectKey,
            committedReceipt,
            day,
            range,
            manifest.Records,
            new Dictionary<string, long>(StringComparer.Ordinal) { [manifest.Symbol] = manifest.Records },
            manifest.Blocks.FirstOrDefault()?.FirstNs,
            manifest.Blocks.LastOrDefault()?.LastNs,
            cancellationToken).ConfigureAwait(false);

        // The receipt hash must be in the manifest before SaveAsync so that the saved manifest
        // carries it.
        manifest.SourceSha256 = receipt.Sha256;
        manifest.SourceRecords = manifest.Records;
        await CompactTradeArchive.SaveAsync(manifest, request.Directory, cancellationToken).ConfigureAwait(false);

        string filePath = Path.Combine(request.Directory, manifest.Generation + Resources.Messages.Kh());
        // Reads the generation file only after saving, so the hash covers the bytes just written.
        byte[] array = await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false);

        SymbolArchiveBinding data = new SymbolArchiveBinding(manifest.Symbol, manifest.Records, receipt.SourcePath, receipt.Sha256, ToRelativeArchivePath(filePath), MassiveQuoteArchive.ComputeSha256Hex(array));
        // The checked sum throws OverflowException instead of wrapping. For example, 1000 stored
        // bytes plus a 200-byte file plus blocks counting 300 and 500 gives 2000.
        return new ReceiptBinding(data, receipt, checked(receipt.StoredBytes + array.Length + manifest.Blocks.Sum(DelegateCache.Instance.BlockByteCount)));
    }
}
