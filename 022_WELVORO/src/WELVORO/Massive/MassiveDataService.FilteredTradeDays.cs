/*
 * Archives one UTC day of trade records for a single symbol and returns a receipt for it. Inputs
 * are checked first, and the selection windows are clipped to the day, deduplicated, sorted and
 * checked for overlap. Each window is then fetched page by page by following the next URL. Every
 * page is appended as a compact block, with row ordinals taken from one running counter, and its
 * hashes are logged. After all windows, a JSON source payload describing the run is written, the
 * manifest is filled from it and saved, and the saved manifest file is read back so its bytes can
 * be hashed and counted in the receipt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Data.Loading;
using Archive;

namespace WELVORO.Massive
{
    public sealed partial class MassiveDataService : IDisposable
    {
        private async Task<ArchivedReceiptRecord> ArchiveFilteredTradeDayAsync(
            string receiptRoot,
            DateTime dayUtc,
            string selectionFingerprint,
            IReadOnlyList<MassiveArchiveSecurityWindow> securityWindows,
            IReadOnlyList<ProbeRecord> probes,
            List<CompactTradeArchive.SelectionWindow>? unverifiedWindows,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The day must be exactly midnight with Kind Utc, and the fingerprint must be exactly
            // 64 characters long.
            if (dayUtc.Kind != DateTimeKind.Utc || dayUtc.TimeOfDay != TimeSpan.Zero || selectionFingerprint.Length != 64)
                throw new ArgumentException(Resources.Messages.Ky());
            // The list is checked for emptiness before index 0 is read; after that, every window
            // must carry the first window's symbol under ordinal comparison.
            if (securityWindows.Count == 0) throw new InvalidDataException(Resources.Messages.kC());
            var symbol = securityWindows[0].Symbol;
            if (securityWindows.Any(window => !string.Equals(window.Symbol, symbol, StringComparison.Ordinal)))
                throw new InvalidDataException(Resources.Messages.kC());

            var range = GetDayRange(dayUtc, Resources.Messages.bk());
            // Windows are clipped to the day range. For example, a window from 23:00 the day
            // before to 01:00 becomes [range.Item1, 01:00). The comparisons are strict, so a
            // window that only touches a bound (ToUtc equal to range.Item1) is dropped. Distinct
            // then removes clipped windows that compare equal.
            var windows = securityWindows
                .Where(window => window.FromUtc < range.Item2 && window.ToUtc > range.Item1)
                .Select(window => new CompactTradeArchive.SelectionWindow(
                    window.FromUtc > range.Item1 ? window.FromUtc : range.Item1,
                    window.ToUtc < range.Item2 ? window.ToUtc : range.Item2,
                    window.SecurityIdentity))
                .Distinct()
                .OrderBy(window => window.StartUtc)
                .ThenBy(window => window.EndUtc)
                .ToArray();

            // Probes are matched against the clipped windows, so each probe's FromUtc and ToUtc
            // must equal a clipped window's bounds exactly.
            if (probes.Any(probe => !string.Equals(probe.Symbol, symbol, StringComparison.Ordinal))
                || probes.Any(probe => !windows.Any(window => window.StartUtc == probe.FromUtc && window.EndUtc == probe.ToUtc)))
                throw new InvalidDataException(Resources.Messages.kb());
            if (windows.Length == 0) throw new InvalidDataException(Resources.Messages.KZ());
            // Because the windows are sorted, only neighbours need checking. [01:00,02:00)
            // followed by [02:00,03:00) passes, while [01:00,02:30) followed by [02:00,03:00)
            // throws.
            if (windows.Any(window => window.EndUtc <= window.StartUtc)
                || windows.Zip(windows.Skip(1)).Any(pair => pair.First.EndUtc > pair.Second.StartUtc))
                throw new InvalidDataException(Resources.Messages.KZ());

            var directory = ResolveSafePath(CompactTradeArchive.DirectoryFor(CompactTradeArchive.Root(archiveRoot), symbol, DateOnly.FromDateTime(dayUtc)));
            var manifest = new CompactTradeArchive.Manifest
            {
                Symbol = symbol,
                StartUtc = range.Item1,
                EndUtc = range.Item2,
                SelectionFingerprint = selectionFingerprint,
                SelectionWindows = windows.ToList(),
            };
            // A null list becomes empty so that the Contains check in the window loop always has a
            // list to search.
            manifest.UnverifiedSelectionWindows = unverifiedWindows ?? new List<CompactTradeArchive.SelectionWindow>();
            manifest.Transport = Resources.Messages.bK();
            manifest.SourceOrdinalBasis = Resources.Messages.kA();

            // The key embeds manifest.Generation, so it names this generation of the archive.
            var objectKey = string.Concat(
                Resources.Messages.ka(),
                dayUtc.ToString(Resources.Messages.W(), CultureInfo.InvariantCulture),
                Resources.Messages.dZ(),
                symbol,
                Resources.Messages.dZ(),
                manifest.Generation);
            var pages = new List<object>();
            // This value is shared across all windows and pages, so timestamps must never decrease
            // over the whole day. Starting at long.MinValue lets the first record pass.
            var previousNs = long.MinValue;
            long recordCount = 0;

            for (var windowIndex = 0; windowIndex < windows.Length; windowIndex++)
            {
                var window = windows[windowIndex];
                // Unverified windows stay in SelectionWindows and in the payload but are never
                // fetched.
                if (manifest.UnverifiedSelectionWindows.Contains(window)) continue;

                string? url = string.Concat(Resources.Messages.kB(), Uri.EscapeDataString(symbol));
                // The query parameters are sent only with a window's first request. They are set
                // to null after each page, so later pages use the server's next URL as given.
                IReadOnlyDictionary<string, string>? query = BuildQueryParameters(window.StartUtc, window.EndUtc);
                // Request keys seen within this window; a repeated key means the pagination is
                // looping, and the method throws.
                var requestKeys = new HashSet<string>(StringComparer.Ordinal);
                var pageCount = 0;
                var recordsBefore = recordCount;

                while (url != null)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    url = FilterUrlQuery(url);
                    var requestKey = BuildRequestUrl(url, query);
                    if (!requestKeys.Add(requestKey)) throw new InvalidDataException(Resources.Messages.Kz());
                    // Free space is checked before every request, not once per window.
                    EnsureFreeSpace(directory, FilteredArchiveDiskReserve);
                    pageCount++;
                    // Each window is limited to 4096 pages.
                    if (pageCount > 4096) throw new InvalidDataException(Resources.Messages.Kz());

                    using (var response = await RestClient.ExecuteAsync(url, query, cancellationToken).ConfigureAwait(false))
                    {
                        var root = response.Document.RootElement;
                        long? firstNs = null;
                        long? lastNs = null;
                        // A page must hold a results array of at most 50000 elements, the same
                        // figure the payload records as Limit.
                        if (!root.TryGetProperty(Resources.Messages.EN(), out var results)
                            || results.ValueKind != JsonValueKind.Array
                            || results.GetArrayLength() > 50000)
                            throw new InvalidDataException(Resources.Messages.kc());
                        var nextUrl = ApiClient.ReadStringValue(root);
                        // An empty page is allowed only as the last page; an empty page that still
                        // points to a next URL is rejected.
                        if (results.GetArrayLength() == 0 && nextUrl != null)
                            throw new InvalidDataException(Resources.Messages.kD());

                        var extraColumns = new SortedSet<string>(StringComparer.Ordinal);
                        var records = new List<Dictionary<string, string>>(results.GetArrayLength());
                        foreach (var element in results.EnumerateArray())
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var fields = FlattenJsonFields(element, symbol, out var timestamp, false);
                            // Each timestamp must lie in [StartUtc, EndUtc) of the window, in Unix
                            // nanoseconds, and must not fall below the previous record's
                            // timestamp.
                            if (timestamp < MassiveQuoteArchive.ToUnixNanoseconds(window.StartUtc)
                                || timestamp >= MassiveQuoteArchive.ToUnixNanoseconds(window.EndUtc)
                                || timestamp < previousNs)
                                throw new InvalidDataException(Resources.Messages.kd());
                            previousNs = timestamp;
                            lastNs = timestamp;
                            firstNs ??= timestamp;
                            // Fields outside columnNames are gathered in ordinal sorted order.
                            // This gives each page a fixed column layout: the known columns first,
                            // then any extras alphabetically.
                            foreach (var key in fields.Keys)
                                if (!columnNames.Contains(key, StringComparer.Ordinal)) extraColumns.Add(key);
                            records.Add(fields);
                        }

                        var columns = columnNames.Concat(extraColumns).ToArray();
                        // The column count plus one may not exceed 128, so a page can have at most
                        // 127 columns.
                        if (columns.Length + 1 > 128) throw new InvalidDataException(Resources.Messages.kE());
                        // The ++recordCount inside Select numbers rows globally, and ToArray makes
                        // it run here, before the block is appended. For example, a first page of
                        // 3 records gets ordinals 1 to 3, and the next page starts at 4.
                        var rows = records
                            .Select(fields => new CompactTradeArchive.Row(
                                ++recordCount,
                                columns.Select(column => fields.TryGetValue(column, out var value) ? value : null).ToArray()))
                            .ToArray();
                        ReserveDiskSpace(directory);
                        await CompactTradeArchive.AppendBlockAsync(directory, manifest, columns, rows, FilteredArchiveCompression, cancellationToken).ConfigureAwait(false);

                        // Each page entry keeps the SHA-256 of the raw response and of its results
                        // array, plus the filtered next request key, so the payload records how
                        // the pages link together.
                        pages.Add(new
                        {
                            Window = windowIndex,
                            Page = pageCount,
                            Records = records.Count,
                            FirstNs = firstNs?.ToString(CultureInfo.InvariantCulture),
                            LastNs = lastNs?.ToString(CultureInfo.InvariantCulture),
                            RequestKey = requestKey,
                            ResponseSha256 = MassiveQuoteArchive.ComputeSha256Hex(Encoding.UTF8.GetBytes(root.GetRawText())),
                            ResultsSha256 = MassiveQuoteArchive.ComputeSha256Hex(Encoding.UTF8.GetBytes(results.GetRawText())),
                            HasNext = nextUrl != null,
                            NextRequestKey = nextUrl == null ? null : BuildRequestUrl(FilterUrlQuery(nextUrl), null),
                        });
                        url = nextUrl;
                    }
                    query = null;
                }

                // A window that yielded no records is accepted only when a probe covers exactly
                // that window.
                if (recordCount == recordsBefore
                    && !probes.Any(probe => probe.FromUtc == window.StartUtc && probe.ToUtc == window.EndUtc))
                    throw new InvalidDataException(Resources.Messages.ke());
            }

            // The day as a whole must produce at least one record.
            if (recordCount == 0) throw new InvalidDataException(Resources.Messages.kF());
            cancellationToken.ThrowIfCancellationRequested();
            // Blocks is read from the manifest after all appends, so it lists every block written
            // above. CreatedAtUtc changes on every run, so the payload and its hash differ between
            // runs.
            var payload = JsonSerializer.SerializeToUtf8Bytes(new
            {
                SchemaVersion = 1,
                Format = Resources.Messages.bj(),
                Transport = Resources.Messages.bK(),
                Dataset = Resources.Messages.bk(),
                DayUtc = dayUtc,
                DateBasis = Resources.Messages.bL(),
                CoverageStartUtc = range.Item1,
                CoverageEndUtc = range.Item2,
                SelectionFingerprint = selectionFingerprint,
                Symbol = symbol,
                ObjectKey = objectKey,
                SourceOrdinalBasis = manifest.SourceOrdinalBasis,
                Ordering = Resources.Messages.EI(),
                SelectionWindows = windows,
                Probes = probes,
                Request = new
                {
                    Path = string.Concat(Resources.Messages.kB(), Uri.EscapeDataString(symbol)),
                    Sort = Resources.Messages.dO(),
                    Order = Resources.Messages.dN(),
                    Limit = 50000,
                },
                Source = Resources.Messages.Ea(),
                Policy = Resources.Messages.kf(),
                Records = recordCount,
                Pages = pages,
                Generation = manifest.Generation,
                Blocks = manifest.Blocks,
                CreatedAtUtc = DateTime.UtcNow,
            }, jsonOptions);

            var sourceSha256 = MassiveQuoteArchive.ComputeSha256Hex(payload);
            // The payload is stored under receiptRoot by date and symbol, with a file name taken
            // from the manifest generation.
            var sourcePath = ResolveSafePath(Path.Combine(
                receiptRoot,
                Resources.Messages.kG(),
                dayUtc.ToString(Resources.Messages.W(), CultureInfo.InvariantCulture),
                symbol,
                string.Concat(manifest.Generation, Resources.Messages.kg())));
            await WriteBytesAsync(sourcePath, payload, cancellationToken).ConfigureAwait(false);

            // These manifest fields are set only after the payload is written, so the saved
            // manifest names the exact bytes on disk.
            manifest.SourceSha256 = sourceSha256;
            manifest.SourceObjectKey = objectKey;
            manifest.SourceRecords = recordCount;
            await CompactTradeArchive.SaveAsync(manifest, directory, cancellationToken).ConfigureAwait(false);
            // SaveAsync leaves manifest.Records set, and it must agree with the ordinals assigned
            // here.
            if (manifest.Records != recordCount) throw new InvalidDataException(Resources.Messages.kF());

            var manifestPath = Path.Combine(directory, string.Concat(manifest.Generation, Resources.Messages.Kh()));
            // The manifest is read back from disk so that its hash and byte length describe the
            // file exactly as written.
            var manifestBytes = await File.ReadAllBytesAsync(manifestPath, cancellationToken).ConfigureAwait(false);
            // FirstNs comes from the first block and LastNs from the last block in manifest order.
            var receipt = new MassiveMarketArchiveReceipt
            {
                Transport = Resources.Messages.bK(),
                Dataset = Resources.Messages.bk(),
                DayUtc = dayUtc,
                DateBasis = Resources.Messages.bL(),
                CoverageStartUtc = range.Item1,
                CoverageEndUtc = range.Item2,
                ObjectKey = objectKey,
                SourcePath = ToRelativeArchivePath(sourcePath),
                Sha256 = sourceSha256,
                StoredBytes = payload.Length,
                Records = recordCount,
                FirstNs = manifest.Blocks[0].FirstNs,
                LastNs = manifest.Blocks[manifest.Blocks.Count - 1].LastNs,
                VerifiedAtUtc = DateTime.UtcNow,
                Symbols = new Dictionary<string, long>(StringComparer.Ordinal) { [symbol] = recordCount },
            };
            // The stored size adds every block's bytes, the manifest file and the payload inside
            // checked arithmetic, so an overflow throws instead of wrapping.
            return new ArchivedReceiptRecord(
                receipt,
                manifestPath,
                MassiveQuoteArchive.ComputeSha256Hex(manifestBytes),
                sourcePath,
                sourceSha256,
                recordCount,
                checked(manifest.Blocks.Sum(block => block.Bytes) + manifestBytes.Length + payload.Length));
        }
    }
}
