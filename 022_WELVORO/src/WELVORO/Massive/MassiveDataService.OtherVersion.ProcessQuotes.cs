/*
 * Reads a filtered quote-source receipt from disk and checks it against the expected cohort hash,
 * source key, New York date and UTC window before returning a catalog of per-symbol bindings. The
 * checks run at three levels: the receipt and its source artifact, then each symbol's trade
 * archive and page chain, then that symbol's manifest and compact blocks. Record counts, hashes,
 * timestamps and byte totals must agree across these levels, and any disagreement throws the
 * exception built by CreateInvalidDateException for the date. Symbols whose unavailable scopes
 * have no provider interval are returned as pending, and their blocks are not read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Data.Loading;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// The order of windowsBySymbol's keys matters: it must equal the order of the source's
    /// symbols. provider may be null, in which case every interval lookup yields null.
    /// </summary>
    private async Task<FilteredSourceCatalog> ProcessQuotesAsync(string receiptPath, DateTime nyDate, (DateTime StartUtc, DateTime EndUtc) window, string sourceKey, Dictionary<string, IReadOnlyList<SecurityWindowGroup>> windowsBySymbol, string cohortSha256, LoadOptions provider, CancellationToken cancellationToken)
    {
        var receiptBytes = await File.ReadAllBytesAsync(receiptPath, cancellationToken).ConfigureAwait(false);
        var receipt = JsonSerializer.Deserialize<MassiveFilteredSourceReceipt>(receiptBytes, jsonOptions)
            ?? throw CreateInvalidDateException(nyDate, Resources.Messages.ReceiptUnreadable());
        // Every per-symbol map in the receipt must hold exactly this many entries, and
        // ManifestHashes must hold 2n+1; for example, 3 symbols require 7 manifest hashes.
        var symbolCount = windowsBySymbol.Count;
        if (receipt.Version != 1
            || receipt.CohortSha256 != cohortSha256
            || receipt.SourceFingerprintId != sourceKey
            || receipt.SelectedRecords != receipt.SelectedSymbolRecords.Values.Sum()
            || receipt.SelectedSymbolRecords.Count != symbolCount
            || receipt.Source.Symbols.Count != symbolCount
            || receipt.TradeSourceOverrides.Count != symbolCount
            || receipt.ManifestHashes.Count != (2 * symbolCount) + 1
            || !IsReceiptUsable(receipt.Source, nyDate, window, sourceKey, receipt.SelectedRecords))
            throw CreateInvalidDateException(nyDate, Resources.Messages.FilteredReceiptMismatch());

        // The loaded source must repeat the receipt's key, date, window, cohort and record total,
        // and must list its symbols in the same order as windowsBySymbol.
        var source = await LoadSourceArtifactAsync<ArchiveLoadResult>(receipt, receipt.Source, nyDate, cancellationToken).ConfigureAwait(false);
        if (source.Version != 1
            || source.ObjectKey != sourceKey
            || source.SourceNyDate != nyDate
            || source.StartUtc != window.StartUtc
            || source.EndUtc != window.EndUtc
            || source.CohortSha256 != cohortSha256
            || source.Records != receipt.SelectedRecords
            || source.Symbols.Count != symbolCount
            || !source.Symbols.Select(static entry => entry.Symbol).SequenceEqual(windowsBySymbol.Keys))
            throw CreateInvalidDateException(nyDate, Resources.Messages.FilteredSourceMismatch());

        // seenLedgers spans all symbols, so each distinct ledger file is read and hashed at most
        // once per call.
        var seenLedgers = new HashSet<string>(StringComparer.Ordinal);
        var bindings = new Dictionary<string, ReceiptBinding>(StringComparer.Ordinal);
        var pendingSymbols = new HashSet<string>(StringComparer.Ordinal);
        // Starts from the source's stored bytes and adds each symbol's total, so the final sum can
        // be compared with the receipt's SelectedBytes.
        var selectedBytes = receipt.Source.StoredBytes;
        foreach (var entry in source.Symbols)
        {
            // A symbol's record count must match in the selected map, the source map and its trade
            // receipt, and that trade receipt must cover this one symbol only.
            if (!receipt.SelectedSymbolRecords.TryGetValue(entry.Symbol, out var selectedRecords)
                || selectedRecords != entry.Records
                || !receipt.Source.Symbols.TryGetValue(entry.Symbol, out var sourceRecords)
                || sourceRecords != selectedRecords
                || !receipt.TradeSourceOverrides.TryGetValue(entry.Symbol, out var tradeReceipt)
                || tradeReceipt.Symbols.Count != 1
                || !tradeReceipt.Symbols.TryGetValue(entry.Symbol, out var tradeRecords)
                || tradeRecords != selectedRecords
                || tradeReceipt.Sha256 != entry.SourceSha256
                || tradeReceipt.SourcePath != entry.SourcePath)
                throw CreateInvalidDateException(nyDate, string.Concat(Resources.Messages.SymbolReceiptMismatch(), entry.Symbol));

            // The usability key for a trade receipt joins the source key, the symbol and the
            // archive generation with the separator.
            var tradeArchive = await LoadSourceArtifactAsync<ArchiveBlock>(receipt, tradeReceipt, nyDate, cancellationToken).ConfigureAwait(false);
            if (tradeArchive.Version != 1
                || tradeArchive.Symbol != entry.Symbol
                || tradeArchive.SourceNyDate != nyDate
                || !Guid.TryParseExact(tradeArchive.Generation, Resources.Messages.GuidFormat(), out _)
                || tradeArchive.ObjectKey != tradeReceipt.ObjectKey
                || tradeArchive.SourceOrdinalBasis != Resources.Messages.SourceOrdinalBasis()
                || tradeArchive.CohortSha256 != cohortSha256
                || tradeArchive.Records != selectedRecords
                || !tradeArchive.Scopes.Select(static segment => segment.Scope).SequenceEqual(windowsBySymbol[entry.Symbol])
                || !IsReceiptUsable(tradeReceipt, nyDate, window, string.Concat(sourceKey, Resources.Messages.KeySeparator(), entry.Symbol, Resources.Messages.KeySeparator(), tradeArchive.Generation), selectedRecords))
                throw CreateInvalidDateException(nyDate, string.Concat(Resources.Messages.TradeArchiveMismatch(), entry.Symbol));

            // These counters persist across all scopes of the symbol, so the timestamp ordering
            // check also applies at the boundaries between scopes.
            long recordCount = 0;
            long? firstNs = null;
            long? lastNs = null;
            foreach (var segment in tradeArchive.Scopes)
            {
                var interval = provider?.FindInterval(entry.Symbol, Resources.Messages.TradesDataset(), segment.Scope.FromUtc, segment.Scope.ToUtc);
                // A scope with a ledger hash is an unavailable scope: it needs a valid hash, a
                // non-blank reason and no pages.
                if (segment.LedgerSha256 != null)
                {
                    if (!IsSha256Hex2(segment.LedgerSha256)
                        || string.IsNullOrWhiteSpace(segment.UnavailableReason)
                        || segment.Pages.Count != 0)
                        throw CreateInvalidDateException(nyDate, string.Concat(Resources.Messages.UnavailableScopeInvalid(), entry.Symbol));
                    // With no provider interval, the symbol becomes pending and the ledger is not
                    // checked. A symbol can be added more than once, and the set ignores the
                    // repeats.
                    if (interval == null)
                    {
                        pendingSymbols.Add(entry.Symbol);
                        continue;
                    }
                    // The ledger is not re-hashed when it is the provider's own hash or has
                    // already been checked for an earlier scope.
                    if (segment.LedgerSha256 == provider.Sha256 || !seenLedgers.Add(segment.LedgerSha256))
                        continue;
                    // The ledger directory sits two levels above the receipt file. A receipt at
                    // root/a/r.json gives root/<ledger dir>/<hash><ext>.
                    var ledgerPath = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(receiptPath)), Resources.Messages.LedgerDirectory(), string.Concat(segment.LedgerSha256, Resources.Messages.LedgerExtension()));
                    var ledgerBytes = await File.ReadAllBytesAsync(ledgerPath, cancellationToken).ConfigureAwait(false);
                    if (MassiveQuoteArchive.ComputeSha256Hex(ledgerBytes) != segment.LedgerSha256)
                        throw CreateInvalidDateException(nyDate, Resources.Messages.ProviderLedgerHashMismatch());
                    continue;
                }

                // An available scope must have no unavailable reason and between 1 and 4096 pages.
                if (segment.UnavailableReason != null || segment.Pages.Count == 0 || segment.Pages.Count > 4096)
                    throw CreateInvalidDateException(nyDate, string.Concat(Resources.Messages.ScopePagesInvalid(), entry.Symbol));

                var fromNs = CompactTradeArchive.ToNs(segment.Scope.FromUtc);
                var toNs = CompactTradeArchive.ToNs(segment.Scope.ToUtc);
                var requestIdentities = new HashSet<string>(StringComparer.Ordinal);
                // Pages form a chain. Page numbers run 1, 2, 3 and so on, request identities are
                // unique within the scope, each continuation identity equals the next page's
                // request identity, and the last page's continuation is null.
                for (var pageIndex = 0; pageIndex < segment.Pages.Count; pageIndex++)
                {
                    var page = segment.Pages[pageIndex];
                    var nextRequestIdentity = pageIndex + 1 >= segment.Pages.Count ? null : segment.Pages[pageIndex + 1].RequestIdentitySha256;
                    if (page.Number != pageIndex + 1
                        || !IsSha256Hex2(page.RequestIdentitySha256)
                        || !IsSha256Hex2(page.ResponseSha256)
                        || !requestIdentities.Add(page.RequestIdentitySha256)
                        || page.ContinuationIdentitySha256 != nextRequestIdentity
                        || page.Records < 0
                        || page.Records > 50000)
                        throw CreateInvalidDateException(nyDate, string.Concat(Resources.Messages.PageIdentityInvalid(), entry.Symbol));

                    // A page with no records is allowed only as the final page of a scope, and it
                    // must carry no timestamps.
                    if (page.Records == 0)
                    {
                        if (pageIndex != segment.Pages.Count - 1 || page.FirstNs.HasValue || page.LastNs.HasValue)
                            throw CreateInvalidDateException(nyDate, string.Concat(Resources.Messages.PageTimestampsInvalid(), entry.Symbol));
                        continue;
                    }

                    // If the provider reports an interval for this scope, a page that holds
                    // records is rejected.
                    if (interval != null)
                        throw CreateInvalidDateException(nyDate, string.Concat(Resources.Messages.UnavailablePageHasRecords(), entry.Symbol));
                    if (!page.FirstNs.HasValue || !page.LastNs.HasValue)
                        throw CreateInvalidDateException(nyDate, string.Concat(Resources.Messages.PageTimestampsInvalid(), entry.Symbol));

                    var first = page.FirstNs.Value;
                    var last = page.LastNs.Value;
                    // Timestamps must fall in the half-open range [fromNs, toNs), with first ≤
                    // last. They must also not go backwards from the previous page's last
                    // timestamp. For example, if the previous last is 100, a first of 100 passes
                    // and a first of 99 throws.
                    if (first < fromNs
                        || last >= toNs
                        || first > last
                        || (lastNs.HasValue && first < lastNs.Value))
                        throw CreateInvalidDateException(nyDate, string.Concat(Resources.Messages.PageTimestampsInvalid(), entry.Symbol));

                    // checked makes a sum that overflows a long throw instead of wrapping.
                    recordCount = checked(recordCount + page.Records);
                    // firstNs is set once, from the first non-empty page, while lastNs follows the
                    // latest page.
                    firstNs ??= first;
                    lastNs = last;
                }
            }

            // If a symbol has no timestamped records, both range values stay null and the trade
            // receipt must match that.
            if (recordCount != selectedRecords || firstNs != tradeReceipt.FirstNs || lastNs != tradeReceipt.LastNs)
                throw CreateInvalidDateException(nyDate, string.Concat(Resources.Messages.SymbolRecordsMismatch(), entry.Symbol));

            // The expected manifest path is built from the archive root, the symbol and the date
            // directory, plus the generation with the manifest extension, and it is then made
            // relative.
            var expectedManifestPath = ToRelativeArchivePath(Path.Combine(CompactTradeArchive.DirectoryFor(CompactTradeArchive.Root(archiveRoot), entry.Symbol, DateOnly.FromDateTime(nyDate)), string.Concat(tradeArchive.Generation, Resources.Messages.ManifestExtension())));
            if (entry.ManifestPath != expectedManifestPath)
                throw CreateInvalidDateException(nyDate, string.Concat(Resources.Messages.ManifestMismatch(), entry.Symbol));

            var manifestBytes = await ReadFilteredArchiveAsync(receipt, entry.ManifestPath, entry.ManifestSha256, nyDate, cancellationToken).ConfigureAwait(false);
            var manifest = CompactTradeArchive.ReadManifest(manifestBytes);
            var expectedWindows = windowsBySymbol[entry.Symbol].Select(ToSelectionWindow);
            // Unavailable windows are the ledger-backed scopes in scope order. Both sequences are
            // lazy and are enumerated only by the SequenceEqual checks below.
            var unavailableWindows = tradeArchive.Scopes.Where(static segment => segment.LedgerSha256 != null).Select(static segment => ToSelectionWindow(segment.Scope));
            if (manifest.Symbol != entry.Symbol
                || manifest.Generation != tradeArchive.Generation
                || manifest.SourceObjectKey != tradeReceipt.ObjectKey
                || manifest.SourceSha256 != tradeReceipt.Sha256
                || manifest.SourceRecords != tradeReceipt.Records
                || manifest.Records != selectedRecords
                || manifest.SourceOrdinalBasis != Resources.Messages.SourceOrdinalBasis()
                || manifest.SelectionFingerprint != receipt.CohortSha256
                || manifest.StartUtc != window.StartUtc
                || manifest.EndUtc != window.EndUtc
                || manifest.Transport != Resources.Messages.TradeTransport()
                || manifest.SelectionWindows == null
                || !manifest.SelectionWindows.SequenceEqual(expectedWindows)
                || manifest.UnverifiedSelectionWindows == null
                || !manifest.UnverifiedSelectionWindows.SequenceEqual(unavailableWindows))
                throw CreateInvalidDateException(nyDate, string.Concat(Resources.Messages.ManifestMismatch(), entry.Symbol));

            var firstBlock = manifest.Blocks.FirstOrDefault();
            var lastBlock = manifest.Blocks.LastOrDefault();
            // An empty block list is accepted only when no page supplied timestamps. Otherwise the
            // first and last blocks must match the range gathered from the pages.
            if ((firstBlock == null ? firstNs.HasValue : firstBlock.FirstNs != firstNs)
                || (lastBlock == null ? lastNs.HasValue : lastBlock.LastNs != lastNs))
                throw CreateInvalidDateException(nyDate, string.Concat(Resources.Messages.BlockRangeMismatch(), entry.Symbol));

            var archiveDirectory = Path.GetDirectoryName(ResolveArchivePath(entry.ManifestPath));
            var decodeBlocks = !pendingSymbols.Contains(entry.Symbol);
            long sourceOrdinal = 0;
            // Block ordinals must be contiguous from 0. A first block with 10 records must span
            // ordinals 0 to 9, and the next block must start at 10.
            foreach (var block in manifest.Blocks)
            {
                if (block.FirstSourceOrdinal != sourceOrdinal || block.LastSourceOrdinal != sourceOrdinal + block.Records - 1L)
                    throw CreateInvalidDateException(nyDate, string.Concat(Resources.Messages.BlockOrdinalMismatch(), entry.Symbol));
                sourceOrdinal = checked(sourceOrdinal + block.Records);
                // Blocks are read only for symbols that are not pending. The value returned by the
                // read is not kept.
                if (decodeBlocks)
                    await CompactTradeArchive.ReadBlockAsync(archiveDirectory, block, cancellationToken).ConfigureAwait(false);
            }

            // A symbol's stored bytes are its trade receipt's stored bytes, plus the manifest
            // length, plus the sum of its block lengths. For example, 1000 + 200 + (300 + 400) =
            // 1900.
            var storedBytes = checked(tradeReceipt.StoredBytes + manifestBytes.Length + manifest.Blocks.Sum(static block => block.Length));
            bindings.Add(entry.Symbol, new ReceiptBinding(entry, tradeReceipt, storedBytes));
            selectedBytes = checked(selectedBytes + storedBytes);
        }

        // After every symbol is bound, the byte total must equal the receipt's. The source's
        // overall first and last timestamps must also equal the minimum and maximum across all
        // trade receipts.
        if (selectedBytes != receipt.SelectedBytes
            || receipt.Source.FirstNs != receipt.TradeSourceOverrides.Values.Min(static value => value.FirstNs)
            || receipt.Source.LastNs != receipt.TradeSourceOverrides.Values.Max(static value => value.LastNs))
            throw CreateInvalidDateException(nyDate, Resources.Messages.SelectedBytesMismatch());

        // The catalog carries the receipt, one binding per symbol and the set of symbols left
        // pending.
        return new FilteredSourceCatalog(receipt, bindings, pendingSymbols);
    }
}
