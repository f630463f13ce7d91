/*
 * Checks that every security window in a download cohort is backed by local archive data for each
 * requested day, then writes a JSON receipt. The receipt lists the covered days, the days that
 * overlap provider outages, and any zero-trade runs. For quote ticks, it checks each symbol's
 * daily manifest against the SHA-256 fingerprint of the cohort's selection file. For trades, it
 * reconciles each partition's current selection with that day's filtered source receipt and checks
 * fingerprints, scope overlap, source identity and block sizes. Any mismatch throws
 * InvalidDataException before the report is written.
 */
using System.Globalization;
using System.Text.Json;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;
using Resources;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private async Task DownloadCohortAsync(MassiveDownloadRequest request, MassiveArchiveCohort cohort, string directory, CancellationToken cancellationToken, LoadOptions? loadOptions)
    {
        // Groups windows by symbol using ordinal comparison. The same index addresses
        // availableDays and unavailableDays, so report rows come out grouped by symbol.
        IGrouping<string, MassiveArchiveSecurityWindow>[] groupedWindows = cohort.Windows.GroupBy(static window => window.Symbol, StringComparer.Ordinal).ToArray();
        List<object>[] availableDays = groupedWindows.Select(static _ => new List<object>()).ToArray();
        List<object>[] unavailableDays = groupedWindows.Select(static _ => new List<object>()).ToArray();
        bool quotes = request.Resolution == MassiveDownloadResolution.QuoteTick;
        DateTime fromDate = NormalizeDownloadDateUtc(request.FromDate);
        DateTime toDate = NormalizeDownloadDateUtc(request.ToDate);
        string dataset = quotes ? Messages.QuoteDataset() : Messages.TradeDataset();
        // Every quote and trade manifest must carry this fingerprint of the selection file's exact
        // bytes, which ties archived data to this selection.
        byte[] selectionBytes = await File.ReadAllBytesAsync(Path.Combine(directory, Messages.SelectionFileName()), cancellationToken).ConfigureAwait(false);
        string fingerprint = MassiveQuoteArchive.ComputeSha256Hex(selectionBytes);
        // For quotes, every calendar day is included at both ends: a range from the 3rd to the 5th
        // gives offsets 0 to 2, so three days. Trade days come from EnumerateDays instead.
        IEnumerable<DateTime> days = quotes
            ? Enumerable.Range(0, (toDate.Date - fromDate.Date).Days + 1).Select(offset => fromDate.AddDays(offset))
            : EnumerateDays(fromDate, toDate, Messages.TradeDataset());

        foreach (DateTime day in days)
        {
            // Loaded lazily the first time a symbol needs it on this day, then shared by the
            // remaining symbols, and reset for each new day.
            MassiveFilteredSourceReceipt? receipt = null;
            (DateTime Start, DateTime End) bounds = quotes ? default : GetDayRange(day, Messages.TradeDataset());
            for (int index = 0; index < groupedWindows.Length; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                IGrouping<string, MassiveArchiveSecurityWindow> group = groupedWindows[index];
                string symbol = group.Key;
                List<object> rows = availableDays[index];
                if (quotes)
                {
                    // Both comparisons are strict, so a window that ends exactly at midnight does
                    // not cover the following day.
                    if (!group.Any(window => window.FromUtc < day.AddDays(1) && window.ToUtc > day))
                    {
                        continue;
                    }

                    MassiveQuoteArchive.ArchiveManifest quoteManifest = await global::Archive.ArchiveLoader.OpenManifestAsync(QuoteArchiveDirectory, symbol, day, fingerprint, cancellationToken).ConfigureAwait(false)
                        ?? throw new InvalidDataException($"{Messages.MissingQuoteManifestMessage()}{symbol}{Messages.MessageDaySeparator()}{day.ToString(Messages.DayFormat())}{Messages.MessageEnd()}");
                    // Rejects the manifest unless it is the execution-core kind and every one of
                    // its sources carries this cohort's fingerprint.
                    if (!MassiveQuoteArchive.IsExecutionCoreDescriptor(quoteManifest) || quoteManifest.Sources.Any(source => source.SelectionFingerprint != fingerprint))
                    {
                        throw new InvalidDataException(Messages.QuoteManifestMismatchMessage());
                    }

                    var quoteDay = new { symbol, utcDay = day, records = quoteManifest.Records, manifestSha256 = quoteManifest.ContentSha256 };
                    // Takes the first outage that matches the symbol and dataset and overlaps the
                    // day. A null ToUtc counts as open-ended. With no loadOptions there is never
                    // an outage.
                    MassiveProviderUnavailableInterval? quoteOutage = loadOptions?.Intervals.FirstOrDefault(interval => interval.Symbol == symbol && interval.Dataset == dataset && interval.FromUtc < day.AddDays(1) && (interval.ToUtc is null || interval.ToUtc > day));
                    if (quoteOutage is null)
                    {
                        rows.Add(quoteDay);
                    }
                    else
                    {
                        // A day under an outage goes only to the unavailable list. It keeps the
                        // manifest details and adds the outage span and reason.
                        unavailableDays[index].Add(new { quoteDay.symbol, quoteDay.utcDay, quoteDay.records, quoteDay.manifestSha256, fromUtc = quoteOutage.FromUtc, toUtc = quoteOutage.ToUtc, reason = quoteOutage.Reason });
                    }

                    continue;
                }

                (DateTime Start, DateTime End)[] ranges = group
                    .Where(window => window.FromUtc < bounds.End && window.ToUtc > bounds.Start)
                    .Select(window => (LaterOf(window.FromUtc, bounds.Start), window.ToUtc < bounds.End ? window.ToUtc : bounds.End))
                    .ToArray();
                // Each overlapping window is clipped to the day's bounds. At the end, a window
                // ending at 17:00 against a bounds end of 16:00 gives 16:00. At the start,
                // clipping goes through LaterOf. Symbols with no overlap are skipped before any
                // file is touched.
                if (ranges.Length == 0)
                {
                    continue;
                }

                string partitionDirectory = CompactTradeArchive.DirectoryFor(CompactTradeArchive.Root(archiveRoot), symbol, DateOnly.FromDateTime(day));
                string currentPath = Path.Combine(partitionDirectory, Messages.CurrentSelectionFileName());
                if (!File.Exists(currentPath))
                {
                    throw new InvalidDataException($"{Messages.MissingTradeSelectionMessage()}{symbol}{Messages.MessageDaySeparator()}{day.ToString(Messages.DayFormat())}{Messages.MessageEnd()}");
                }

                if (receipt is null)
                {
                    byte[] receiptBytes = await File.ReadAllBytesAsync(Path.Combine(directory, Messages.TradeDataset(), day.ToString(Messages.DayFormat(), CultureInfo.InvariantCulture) + Messages.JsonExtension()), cancellationToken).ConfigureAwait(false);
                    receipt = JsonSerializer.Deserialize<MassiveFilteredSourceReceipt>(receiptBytes, jsonOptions) ?? throw new InvalidDataException(Messages.InvalidFilteredReceiptMessage());
                }

                // A per-symbol override in the receipt takes precedence over the receipt's shared
                // source.
                MassiveMarketArchiveReceipt source = receipt.TradeSourceOverrides.GetValueOrDefault(symbol) ?? receipt.Source;
                CompactTradeArchive.CurrentSelection selection = await CompactTradeArchive.ReadCurrentPartitionsAsync(currentPath, cancellationToken).ConfigureAwait(false);
                // The match needs this fingerprint and effective ranges equal to the clipped
                // windows in the same order. SingleOrDefault throws if two partitions match.
                CompactTradeArchive.CurrentPartition? partition = selection.Partitions.SingleOrDefault(candidate => candidate.Manifest.SelectionFingerprint == fingerprint && CompactTradeArchive.GetEffectiveSelectionRanges(candidate.Manifest, bounds.Start, bounds.End).SequenceEqual(ranges));
                if (partition is null)
                {
                    // Fallback path: finds the receipt's manifest entry that resolves into this
                    // partition directory. A default pair with a null Key means no entry matched,
                    // and SingleOrDefault throws if several match.
                    KeyValuePair<string, string> manifestHash = receipt.ManifestHashes.SingleOrDefault(entry => string.Equals(Path.GetDirectoryName(ResolveArchivePath(entry.Key)), partitionDirectory, StringComparison.Ordinal));
                    if (manifestHash.Key is null)
                    {
                        throw new InvalidDataException(Messages.TradeSelectionMismatchMessage());
                    }

                    byte[] manifestBytes = await File.ReadAllBytesAsync(ResolveArchivePath(manifestHash.Key), cancellationToken).ConfigureAwait(false);
                    // The manifest bytes must hash to the value recorded in the receipt, so a
                    // rewritten manifest is rejected.
                    if (CompactTradeArchive.Hash(manifestBytes) != manifestHash.Value)
                    {
                        throw new InvalidDataException(Messages.ManifestHashMismatchMessage());
                    }

                    // Rereads the selection using the recorded manifest bytes. Single throws
                    // unless exactly one partition results.
                    CompactTradeArchive.CurrentSelection recorded = await CompactTradeArchive.ReadCurrentPartitionsAsync(currentPath, manifestBytes, cancellationToken).ConfigureAwait(false);
                    CompactTradeArchive.CurrentPartition recordedPartition = recorded.Partitions.Single();
                    partition = recordedPartition;
                    IEnumerable<(DateTime, DateTime)> recordedRanges = CompactTradeArchive.GetEffectiveSelectionRanges(recordedPartition.Manifest, bounds.Start, bounds.End);
                    (DateTime Start, DateTime End)[] otherScopes = selection.Partitions
                        .Where(candidate => candidate.Sha256 != recordedPartition.Sha256)
                        .SelectMany(candidate => CompactTradeArchive.GetEffectiveSelectionRanges(candidate.Manifest, bounds.Start, bounds.End))
                        .ToArray();
                    if (recordedPartition.Manifest.SelectionFingerprint != fingerprint)
                    {
                        throw new InvalidDataException(Messages.TradeSelectionMismatchMessage());
                    }

                    // Half-open overlap test. A recorded range 10:00–11:00 against another
                    // partition's 10:30–12:00 overlaps and throws, while 11:00–12:00 only touches
                    // and passes.
                    if (recordedRanges.Any(range => otherScopes.Any(scope => scope.Start < range.Item2 && range.Item1 < scope.End)))
                    {
                        throw new InvalidDataException(Messages.TradeSelectionMismatchMessage());
                    }
                }

                CompactTradeArchive.Manifest tradeManifest = partition.Manifest;
                // The partition must derive from the exact source object named in the receipt,
                // matching its hash, key and record count.
                if (tradeManifest.SourceSha256 != source.Sha256 || tradeManifest.SourceObjectKey != source.ObjectKey || tradeManifest.SourceRecords != source.Records)
                {
                    throw new InvalidDataException(Messages.TradeSourceMismatchMessage());
                }

                foreach (CompactTradeArchive.Block block in tradeManifest.Blocks)
                {
                    string blockPath = Path.Combine(partitionDirectory, block.Path);
                    // Checks only that each block file exists and has its recorded size. Block
                    // contents are not hashed here.
                    if (!File.Exists(blockPath) || new FileInfo(blockPath).Length != block.Bytes)
                    {
                        throw new InvalidDataException(Messages.TradeBlockMismatchMessage());
                    }
                }

                var tradeDay = new { symbol, nyDay = day, records = tradeManifest.Records, manifestSha256 = partition.Sha256 };
                // Trade outages are looked up over the trading bounds rather than the UTC day.
                MassiveProviderUnavailableInterval? tradeOutage = loadOptions?.FindInterval(symbol, dataset, bounds.Start, bounds.End);
                if (tradeOutage is null)
                {
                    rows.Add(tradeDay);
                }
                else
                {
                    // Unlike quote entries, trade outage entries record only the reason, not the
                    // outage span.
                    unavailableDays[index].Add(new { tradeDay.symbol, tradeDay.nyDay, tradeDay.records, tradeDay.manifestSha256, reason = tradeOutage.Reason });
                }
            }
        }

        // Quote downloads skip the zero-trade audit. Trade downloads audit the directory, passing
        // 5 as the second argument.
        IReadOnlyList<MassiveZeroTradeRun> zeroTradeRuns = quotes
            ? Array.Empty<MassiveZeroTradeRun>()
            : await AuditZeroTradeRunsAsync(directory, 5, cancellationToken).ConfigureAwait(false);
        // Only runs that IsKnownMassiveZeroTradeRun accepts are logged. Every audited run still
        // goes into the report.
        foreach (MassiveZeroTradeRun run in zeroTradeRuns.Where(static run => IsKnownMassiveZeroTradeRun(run)))
        {
            logger?.LogWarning(Messages.ZeroTradeRunWarning(), run.Symbol, run.Sessions, run.FirstSession, run.LastSession);
        }

        var report = new
        {
            createdUtc = DateTime.UtcNow,
            resolution = request.Resolution,
            fromDate,
            toDate,
            days = availableDays.SelectMany(static dayRows => dayRows),
            providerUnavailableLedgerSha256 = loadOptions?.Sha256,
            unavailableDays = unavailableDays.SelectMany(static dayRows => dayRows),
            zeroTradeRuns
        };
        // A fresh GUID in the name keeps repeated downloads of the same resolution from
        // overwriting earlier receipts.
        string reportPath = Path.Combine(directory, request.Resolution.ToString() + Messages.ReceiptFileInfix() + Guid.NewGuid().ToString(Messages.GuidFormat()) + Messages.JsonExtension());
        // The report is serialized through AmmbAtomicFileWriter, which receives the target path, a
        // stream-writing callback and the cancellation token.
        await AmmbAtomicFileWriter.WriteAsync(reportPath, (stream, token) => JsonSerializer.SerializeAsync(stream, report, jsonOptions, token), cancellationToken).ConfigureAwait(false);
    }
}
