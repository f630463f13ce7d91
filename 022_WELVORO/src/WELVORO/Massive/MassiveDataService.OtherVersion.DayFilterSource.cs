/*
 * Builds one day's filtered quote archive, using a SourceArchiveLoader context to carry inputs,
 * scan state and streams between this method and the loader's own methods. An earlier receipt can
 * be continued, or it can supply the source hash that picks the archive key. An archive already
 * marked complete returns its retained receipt. Otherwise the clipped windows are scanned in
 * parallel into a delete-on-close scratch file, and each segment's pages are read back one by one,
 * checked, decompressed and appended to the archive. Per-segment entries go into a run report
 * named by its own hash, and a receipt is built from that report.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Archive;
using Resources;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Returns null in three cases: a prior receipt could not be continued while started is true,
    /// the archive load yields null, or requireExistingSource is set but no prior source hash was
    /// found.
    /// </summary>
    private async Task<MassiveFilteredSourceReceipt?> FilterSourceAsync(
        DateTime dayUtc,
        IReadOnlyList<MassiveArchiveSecurityWindow> windows,
        string producer,
        string archiveRoot,
        bool started,
        long bytesRead,
        SemaphoreSlim semaphore,
        Task pendingTask,
        CancellationToken cancellationToken,
        LoadOptions options,
        bool resume,
        bool requireExistingSource)
    {
        // All arguments are copied onto the context first, because the loader's methods
        // (LoadArchiveAsync, ProcessSourcesAsync, FilterReceiptAsync) read them from there rather
        // than taking parameters.
        var context = new SourceArchiveLoader();
        context.Semaphore = semaphore;
        context.Manifest9 = options;
        context.SourceKey = archiveRoot;
        context.Cancellation = cancellationToken;
        context.HasCompleted = started;
        context.Owner = this;
        context.ProviderName = producer;
        context.StartDate = dayUtc;
        context.RecordCount = bytesRead;
        context.PendingTask = pendingTask;

        // ErrorMessage holds the receipt path despite its name: SourceKey / dataset folder / day
        // formatted with the invariant culture plus a suffix, so the path is the same on any
        // machine locale.
        context.ErrorMessage = Path.Combine(
            context.SourceKey,
            ArchiveLayout.bI(),
            string.Concat(context.StartDate.ToString(ArchiveLayout.W(), CultureInfo.InvariantCulture), ArchiveLayout.Br()));
        context.Version2 = null;
        // The resume branch runs only when a receipt for this day already exists. A receipt that
        // deserializes to null is treated as corrupt and throws instead of being skipped.
        if (resume && File.Exists(context.ErrorMessage))
        {
            var existingBytes = await File.ReadAllBytesAsync(context.ErrorMessage, context.Cancellation).ConfigureAwait(false);
            var existing = JsonSerializer.Deserialize<MassiveFilteredSourceReceipt>(existingBytes, jsonOptions)
                ?? throw new InvalidDataException(ArchiveLayout.kH());
            var continued = await ContinueFilterAsync(
                existing,
                context.StartDate,
                windows,
                context.ProviderName,
                context.SourceKey,
                context.PendingTask,
                context.Manifest9,
                context.Cancellation).ConfigureAwait(false);
            if (continued != null)
            {
                return continued;
            }
            // When ContinueFilterAsync gives nothing and the run is already marked started, the
            // day is abandoned rather than rebuilt.
            if (context.HasCompleted)
            {
                return null;
            }
            // Remembering the earlier source hash makes the rebuild load the archive keyed by that
            // hash instead of a fresh one.
            context.Version2 = existing.Source.Sha256;
        }

        var range = GetDayRange(context.StartDate, ArchiveLayout.bI());
        // Windows are grouped by ticker and ordered ordinally, so the SelectionWindows dictionary
        // and the per-symbol counts built later have one entry per ticker.
        var groups = windows
            .GroupBy(DelegateCache.Instance.WindowSymbolTicker, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .ToArray();
        context.SelectionWindows = groups.ToDictionary(
            g => g.Key,
            DelegateCache.Instance.BuildQuoteWindows,
            StringComparer.Ordinal);
        // The windows are clipped to the day's coverage range; the clipped list sets the parallel
        // scan's index range and the order of segments in the report.
        context.bit = ClipWindows(windows, range.Item1, range.Item2);
        context.CacheRoot = BuildDatePrefix(context.StartDate);

        // Key choice: the prior source hash wins; a plain resume reuses the bare date prefix; a
        // fresh run appends a new GUID so it cannot collide with an earlier archive for the same
        // day.
        string objectKey;
        if (context.Version2 != null)
        {
            objectKey = context.BuildCacheKey(context.Version2);
        }
        else if (resume)
        {
            objectKey = context.CacheRoot;
        }
        else
        {
            objectKey = $"{context.CacheRoot}{ArchiveLayout.O()}{Guid.NewGuid().ToString(ArchiveLayout.gw())}";
        }

        // The timer starts before the archive load, so both reported durations include load time.
        context.Timer = Stopwatch.StartNew();
        context.Archive5 = await context.LoadArchiveAsync(objectKey).ConfigureAwait(false);
        // await using accepts a null resource, so the null check inside is reached without a
        // disposal error.
        await using (context.Archive5)
        {
            if (context.Archive5 == null)
            {
                return null;
            }
            if (context.Archive5.IsAlreadyComplete)
            {
                return await context.FilterReceiptAsync(
                    context.Archive5.RetainedSourceReceipt,
                    context.Archive5.RetainedSelectedCounts).ConfigureAwait(false);
            }
            // This check comes after the completeness check, so a complete archive is still
            // returned even when no prior source exists.
            if (requireExistingSource && context.Version2 == null)
            {
                return null;
            }

            context.Tag = Path.Combine(context.SourceKey, ArchiveLayout.kh());
            Directory.CreateDirectory(context.Tag);
            // Buffer size 1 turns off FileStream buffering, which fits the direct RandomAccess
            // reads below. DeleteOnClose means the scratch file disappears when this using block
            // ends, so every page must be read back inside it.
            context.OutputStream = new FileStream(
                Path.Combine(context.Tag, $"{Guid.NewGuid().ToString(ArchiveLayout.gw())}{ArchiveLayout.Ji()}"),
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                1,
                FileOptions.DeleteOnClose | FileOptions.RandomAccess | FileOptions.Asynchronous);
            await using (context.OutputStream)
            {
                // Offset7 is reset before the scan, and its value afterwards is written into the
                // report. Results has one slot per clipped window, filled by index during the
                // parallel scan.
                context.Offset7 = 0L;
                context.Results = new ArchiveSummary[context.bit.Count];
                await Parallel.ForEachAsync(
                    Enumerable.Range(0, context.bit.Count),
                    new ParallelOptions { MaxDegreeOfParallelism = 16, CancellationToken = context.Cancellation },
                    context.ProcessSourcesAsync).ConfigureAwait(false);

                var scanSeconds = context.Timer.Elapsed.TotalSeconds;
                // Every grouped ticker starts at zero, so symbols with no ticks still appear in
                // the receipt with a count of 0.
                var symbolCounts = context.SelectionWindows.Keys.ToDictionary(k => k, _ => 0L, StringComparer.Ordinal);
                var pending = new List<object>(context.Results.Length);
                var records = 0L;
                long? firstNs = null;
                long? lastNs = null;
                // Reusable 16-byte key: SIP nanoseconds in bytes 0–7 and the sequence number in
                // bytes 8–15, both little-endian.
                var ordering = new byte[16];

                // Segments are processed in Results index order, one at a time, so record indexes
                // and the report entries are deterministic even though the scan ran in parallel.
                foreach (var segment in context.Results)
                {
                    var scope = segment.Scope;
                    var fromNs = MassiveQuoteArchive.ToUnixNanoseconds(scope.FromUtc);
                    var toNs = MassiveQuoteArchive.ToUnixNanoseconds(scope.ToUtc);
                    using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                    {
                        var segmentStart = records;
                        // Pages are walked last to first, and each page's records last to first.
                        // For pages [a,b] and [c,d], ticks are appended as d,c,b,a, with indexes
                        // records, records+1 and so on, and the ordering hash follows the same
                        // sequence.
                        foreach (var page in segment.Pages.AsEnumerable().Reverse())
                        {
                            var buffer = new byte[page.Length];
                            var read = 0;
                            // One read may return fewer bytes than asked, so the loop continues at
                            // page.Offset + read. A zero-byte read means the page runs past the
                            // end of the file, which is treated as corruption.
                            while (read < buffer.Length)
                            {
                                var count = await RandomAccess.ReadAsync(
                                    context.OutputStream.SafeFileHandle,
                                    buffer.AsMemory(read),
                                    page.Offset + read,
                                    context.Cancellation).ConfigureAwait(false);
                                if (count == 0)
                                {
                                    throw new InvalidDataException(ArchiveLayout.kI());
                                }
                                read += count;
                            }
                            // Each page's bytes must match the SHA-256 recorded for it before they
                            // are decompressed.
                            if (MassiveQuoteArchive.ComputeSha256Hex(buffer) != page.Sha256)
                            {
                                throw new InvalidDataException(ArchiveLayout.ki());
                            }

                            await using (var gzip = new GZipStream(new MemoryStream(buffer, false), CompressionMode.Decompress))
                            {
                                using var document = await JsonDocument.ParseAsync(gzip, default, context.Cancellation).ConfigureAwait(false);
                                var elements = document.RootElement.EnumerateArray().ToArray();
                                // Every page must be a JSON array holding exactly page.Records
                                // elements.
                                if (elements.Length != page.Records)
                                {
                                    throw new InvalidDataException(ArchiveLayout.kJ());
                                }
                                for (var index = page.Records - 1; index >= 0; index--)
                                {
                                    var tick = ParseQuoteTick(elements[index], scope.Symbol, fromNs, toNs, null);
                                    var sipNs = tick.SipTimestampNanoseconds.Value;
                                    // Only the ordering key is hashed, not the full tick, so
                                    // segmentSha fingerprints the sequence of (timestamp,
                                    // sequence) pairs.
                                    BinaryPrimitives.WriteInt64LittleEndian(ordering, sipNs);
                                    BinaryPrimitives.WriteInt64LittleEndian(ordering.AsSpan(8), tick.SequenceNumber.Value);
                                    hasher.AppendData(ordering);
                                    firstNs = firstNs.HasValue ? Math.Min(firstNs.Value, sipNs) : sipNs;
                                    lastNs = lastNs.HasValue ? Math.Max(lastNs.Value, sipNs) : sipNs;
                                    // records is a running index across all segments, not per
                                    // segment, and it becomes the day's total once the loop ends.
                                    await context.Archive5.AppendTickAsync(scope.Symbol, tick, records++, context.Cancellation).ConfigureAwait(false);
                                }
                            }
                        }

                        // Appended ticks for the segment must equal the count the scan recorded
                        // for it.
                        if (records - segmentStart != segment.Records)
                        {
                            throw new InvalidDataException(ArchiveLayout.kj());
                        }

                        // The indexer throws if scope.Symbol is not one of the grouped tickers.
                        symbolCounts[scope.Symbol] += segment.Records;
                        var segmentSha = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
                        // With no manifest, or no unavailable interval for this symbol and span,
                        // the segment counts as normal data.
                        var unavailable = context.Manifest9?.FindInterval(scope.Symbol, ArchiveLayout.bI(), scope.FromUtc, scope.ToUtc);
                        if (unavailable == null)
                        {
                            pending.Add(new PageCacheKey<string, DateTime, DateTime, string, long, int, long, string, int, string, IEnumerable<RecordDigest<int, string>>>(
                                scope.Symbol,
                                scope.FromUtc,
                                scope.ToUtc,
                                scope.SecurityIdentity,
                                segment.Records,
                                0,
                                segment.ConditionsChecked,
                                ArchiveLayout.KL(),
                                segment.Pages.Count,
                                segmentSha,
                                segment.Pages.Select(DelegateCache.Instance.ToRecordDigest)));
                        }
                        else if (segment.Records == 0L)
                        {
                            // A segment inside a manifest-declared unavailable interval is
                            // accepted only if it is empty; its entry records the manifest hash
                            // and the interval's reason.
                            pending.Add(new ExportRequest<string, DateTime, DateTime, string, long, bool, string, string, int, string, IEnumerable<RecordDigest<int, string>>>(
                                scope.Symbol,
                                scope.FromUtc,
                                scope.ToUtc,
                                scope.SecurityIdentity,
                                segment.Records,
                                false,
                                context.Manifest9.Sha256,
                                unavailable.Reason,
                                segment.Pages.Count,
                                segmentSha,
                                segment.Pages.Select(DelegateCache.Instance.ToRecordHash)));
                        }
                        else
                        {
                            // Ticks found inside an interval the manifest marks unavailable stop
                            // the whole day with an error naming the symbol, day and count.
                            throw new InvalidDataException(
                                $"{ArchiveLayout.kK()}{scope.Symbol}{ArchiveLayout.kk()}{context.StartDate.ToString(ArchiveLayout.W())}{ArchiveLayout.kL()}{ArchiveLayout.kl()}{segment.Records.ToString(ArchiveLayout.DR())}{ArchiveLayout.kM()}");
                        }
                    }
                }

                // The report lists the run's constants, the coverage range, the total records, the
                // scan-only and total seconds, the Offset7 value and one entry per segment.
                var report = JsonSerializer.SerializeToUtf8Bytes(
                    new SyncRunReport<int, string, string, string, string, DateTime, string, DateTime, DateTime, long, string, double, double, long, List<object>>(
                        1,
                        ArchiveLayout.bj(),
                        ArchiveLayout.bI(),
                        ArchiveLayout.bK(),
                        ArchiveLayout.km(),
                        context.StartDate,
                        context.ProviderName,
                        range.Item1,
                        range.Item2,
                        records,
                        ArchiveLayout.kN(),
                        scanSeconds,
                        context.Timer.Elapsed.TotalSeconds,
                        context.Offset7,
                        pending),
                    jsonOptions);
                var reportSha = MassiveQuoteArchive.ComputeSha256Hex(report);
                // The report file is named by the SHA-256 of its own bytes under a per-day folder,
                // so identical reports map to the same path.
                var reportPath = Path.Combine(
                    context.SourceKey,
                    ArchiveLayout.dD(),
                    context.StartDate.ToString(ArchiveLayout.W(), CultureInfo.InvariantCulture),
                    string.Concat(reportSha, ArchiveLayout.Br()));
                await WriteBytesAsync(reportPath, report, context.Cancellation).ConfigureAwait(false);

                // The receipt's ObjectKey is the bare date prefix even when the archive was loaded
                // under a GUID or hash key. FirstNs and LastNs stay null if the day produced no
                // ticks.
                return await context.FilterReceiptAsync(
                    new MassiveMarketArchiveReceipt
                    {
                        Transport = ArchiveLayout.bK(),
                        Dataset = ArchiveLayout.bI(),
                        DayUtc = context.StartDate,
                        CoverageStartUtc = range.Item1,
                        CoverageEndUtc = range.Item2,
                        ObjectKey = context.CacheRoot,
                        SourcePath = ToRelativeArchivePath(reportPath),
                        Sha256 = reportSha,
                        StoredBytes = report.Length,
                        Records = records,
                        Symbols = symbolCounts,
                        FirstNs = firstNs,
                        LastNs = lastNs,
                        VerifiedAtUtc = DateTime.UtcNow
                    },
                    symbolCounts).ConfigureAwait(false);
            }
        }
    }
}
