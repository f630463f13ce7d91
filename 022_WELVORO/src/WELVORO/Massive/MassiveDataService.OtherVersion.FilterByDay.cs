/*
 * Builds or resumes a filtered receipt for one dataset day. The receipt path doubles as a resume
 * marker. When resumption is allowed and a receipt exists, it is checked and its rows are handed
 * to the commit or persist step. Otherwise the method waits on pendingTask and probes the REST
 * service for each symbol's windows, clipped to the day. It then writes the probe results as a
 * payload file named by its SHA-256. Next it either certifies a quote archive or saves one compact
 * trade manifest per symbol, recording every manifest's hash. The receipt is stored last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;
using Archive;
using Resources;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private async Task<MassiveFilteredSourceReceipt> FilterByDayAsync(
        string sourceName, DateTime startDate,
        IReadOnlyList<MassiveArchiveSecurityWindow> windows,
        string symbol15, string outputName, bool includeAdjusted,
        Task pendingTask, CancellationToken cancelToken, LoadOptions? context)
    {
        // The receipt path is built from symbol15, the dataset and the formatted day. It is the
        // same path that StoreReceiptAsync writes at the end, so a finished run leaves the file
        // that a later call detects here.
        var lastKey = Path.Combine(symbol15, sourceName, string.Concat(startDate.ToString(Messages.W(), CultureInfo.InvariantCulture), Messages.Br()));
        // Resumption happens only when includeAdjusted is true. With it false, an existing receipt
        // is ignored and the day is rebuilt, with a fresh GUID directory below.
        if (includeAdjusted && File.Exists(lastKey))
        {
            var bytes = await File.ReadAllBytesAsync(lastKey, cancelToken).ConfigureAwait(false);
            // A file that deserializes to null is rejected rather than treated as absent.
            var previousReceipt = JsonSerializer.Deserialize<MassiveFilteredSourceReceipt>(bytes, jsonOptions)
                ?? throw new InvalidDataException(Messages.nO());
            // The stored receipt must match this call's cohort, dataset and day. It must also
            // carry the transport and zero record count that the fresh path writes. Any mismatch
            // throws instead of silently rebuilding.
            if (previousReceipt.CohortSha256 != outputName
                || previousReceipt.Source.Transport != Messages.bK()
                || previousReceipt.Source.Records != 0L
                || previousReceipt.Source.Dataset != sourceName
                || previousReceipt.Source.DayUtc != startDate)
                throw new InvalidDataException(Messages.no());
            var rows = await FetchFilteredRowsAsync(previousReceipt, sourceName, startDate, outputName, Messages.nP(), cancelToken).ConfigureAwait(false);
            var scopes = GroupScopesBySymbol(sourceName, startDate, windows);
            // pendingTask is not awaited on this branch; it is passed on to the commit or persist
            // step together with the stored receipt.
            return sourceName == Messages.bI()
                ? await CommitFilteredSourceAsync(previousReceipt, windows, scopes, rows, lastKey, symbol15, pendingTask, context, cancelToken).ConfigureAwait(false)
                : await PersistFilteredSourceAsync(previousReceipt, windows, scopes, rows, lastKey, symbol15, pendingTask, context, cancelToken).ConfigureAwait(false);
        }

        // On the fresh path, no REST request starts until pendingTask finishes. Cancellation ends
        // only the wait, not that task.
        await pendingTask.WaitAsync(cancelToken).ConfigureAwait(false);
        var range = GetDayRange(startDate, sourceName);
        // Windows are grouped per symbol with ordinal comparison, so symbols differing only in
        // case stay separate and one symbol may own several windows.
        var windowsByKey = windows
            .GroupBy(window => window.SymbolOrTicker, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        var items = new List<object>();
        var entries = new List<ProbeRecord>();
        var results = new List<object>();
        // Only one of these two selection maps exists for a given dataset. The other is null, so
        // the later `?.` calls skip it.
        Dictionary<string, List<MassiveQuoteArchive.SelectionWindow>>? selectionsByKey = sourceName == Messages.bI()
            ? windowsByKey.Keys.ToDictionary(symbol => symbol, _ => new List<MassiveQuoteArchive.SelectionWindow>(), StringComparer.Ordinal)
            : null;
        Dictionary<string, List<CompactTradeArchive.SelectionWindow>>? compactSelectionsByKey = sourceName == Messages.bk()
            ? windowsByKey.Keys.ToDictionary(symbol => symbol, _ => new List<CompactTradeArchive.SelectionWindow>(), StringComparer.Ordinal)
            : null;

        foreach (var (key, keyWindows) in windowsByKey)
        {
            // The overlap test is strict, so a window that merely touches a day boundary is
            // skipped. With a day range of 00:00 to 24:00, a window from 23:00 to 01:00 the next
            // day passes and is clipped to 23:00 to 24:00 by the next two lines.
            foreach (var currentWindow in keyWindows.Where(window => window.ToUtc > range.Item1 && window.FromUtc < range.Item2))
            {
                var windowStart = currentWindow.FromUtc > range.Item1 ? currentWindow.FromUtc : range.Item1;
                var windowEnd = currentWindow.ToUtc < range.Item2 ? currentWindow.ToUtc : range.Item2;
                // Without a context, no interval is found and every window is probed.
                var interval = context?.FindInterval(key, sourceName, windowStart, windowEnd);
                if (interval != null)
                {
                    // context is non-null here because interval could only come from it. The
                    // exclusion records the clipped window, the context hash and the interval's
                    // reason.
                    results.Add(new LedgerExclusion<string, DateTime, DateTime, string, string>(key, windowStart, windowEnd, context!.Sha256, interval.Reason));
                    // Excluded windows still enter the compact selection lists; they later become
                    // the manifest's unverified windows.
                    compactSelectionsByKey?[key].Add(new CompactTradeArchive.SelectionWindow(windowStart, windowEnd, currentWindow.SecurityIdentity));
                    continue;
                }

                var query = BuildQueryParameters(windowStart, windowEnd);
                query[Messages.@do()] = Messages.Mg();
                // The symbol is escaped before it is appended, so reserved characters cannot alter
                // the request path.
                var manifestName = string.Concat(Messages.np(), sourceName == Messages.bI() ? Messages.nQ() : Messages.bT(), Messages.dZ(), Uri.EscapeDataString(key));
                using (var response = await RestClient.ExecuteAsync(manifestName, query, cancelToken).ConfigureAwait(false))
                {
                    var root = response.Document.RootElement;
                    // The response must hold an array with at most one element; anything else
                    // aborts the whole day.
                    if (!root.TryGetProperty(Messages.EN(), out var resultArray)
                        || resultArray.ValueKind != JsonValueKind.Array
                        || resultArray.GetArrayLength() > 1)
                        throw new InvalidDataException(Messages.nq());
                    // For the compact-trade dataset, a single result is recorded as a probe that
                    // carries the SHA-256 of the raw response JSON.
                    if (resultArray.GetArrayLength() == 1 && sourceName == Messages.bk())
                    {
                        entries.Add(new ProbeRecord(key, windowStart, windowEnd, currentWindow.SecurityIdentity, MassiveQuoteArchive.ComputeSha256Hex(Encoding.UTF8.GetBytes(root.GetRawText()))));
                        continue;
                    }
                    // In every other case the array must be empty and no string value may be
                    // present. For example, a one-element response for the quote dataset throws.
                    if (resultArray.GetArrayLength() != 0 || ApiClient.ReadStringValue(root) != null)
                        throw new InvalidDataException($"{Messages.nR()}{sourceName}{Messages.aA()}{startDate.ToString(Messages.W())}{Messages.nr()}{key}{Messages.nS()}");
                    // The raw empty response is kept as evidence. For the quote dataset, the
                    // clipped window also becomes a selection passed to CertifyAsync.
                    items.Add(new ProviderResponseRecord<string, DateTime, DateTime, string, string>(key, windowStart, windowEnd, manifestName, root.GetRawText()));
                    selectionsByKey?[key].Add(new MassiveQuoteArchive.SelectionWindow(windowStart, windowEnd));
                }
            }
        }

        // The payload gains an exclusion list only when exclusions exist. Its flag is true only
        // when every list it carries is empty.
        byte[] payload = results.Count != 0
            ? JsonSerializer.SerializeToUtf8Bytes(
                new QueryKey<string, string, DateTime, string, bool, List<object>, List<ProbeRecord>, List<object>>(
                    outputName, sourceName, startDate, Messages.EI(),
                    items.Count == 0 && entries.Count == 0 && results.Count == 0,
                    items, entries, results),
                jsonOptions)
            : JsonSerializer.SerializeToUtf8Bytes(
                new CohortSnapshot<string, string, DateTime, string, bool, List<object>, List<ProbeRecord>>(
                    outputName, sourceName, startDate, Messages.EI(),
                    items.Count == 0 && entries.Count == 0,
                    items, entries),
                jsonOptions);
        // The payload's SHA-256 names the stored file, so identical probe results map to the same
        // file name.
        var filePath = MassiveQuoteArchive.ComputeSha256Hex(payload);
        var fileName = Path.Combine(symbol15, Messages.ns(), sourceName, string.Concat(startDate.ToString(Messages.W(), CultureInfo.InvariantCulture), Messages.BR(), filePath, Messages.Br()));
        await WriteBytesAsync(fileName, payload, cancelToken).ConfigureAwait(false);

        // Coverage is the day range and Records is zero, which is exactly what the resume check
        // above requires.
        var marketReceipt = new MassiveMarketArchiveReceipt
        {
            Transport = Messages.bK(),
            Dataset = sourceName,
            DayUtc = startDate,
            CoverageStartUtc = range.Item1,
            CoverageEndUtc = range.Item2,
            DateBasis = Messages.bL(),
            ObjectKey = string.Concat(Messages.nT(), startDate.ToString(Messages.W(), CultureInfo.InvariantCulture)),
            Sha256 = filePath,
            SourcePath = ToRelativeArchivePath(fileName),
            StoredBytes = payload.Length,
            Records = 0L,
            VerifiedAtUtc = DateTime.UtcNow
        };
        marketReceipt.Symbols = windowsByKey.Keys.ToDictionary(symbol => symbol, _ => 0L, StringComparer.Ordinal);

        // With resumption on, the directory name is fixed per day. Otherwise a new GUID makes it
        // unique per call. For the quote dataset, the payload hash is appended as well.
        var archiveDirectory = string.Concat(
            Messages.mp(),
            startDate.ToString(Messages.W(), CultureInfo.InvariantCulture),
            includeAdjusted ? Messages.DJ() : string.Concat(Messages.lK(), Guid.NewGuid().ToString(Messages.gw())));
        if (sourceName == Messages.bI())
            archiveDirectory = string.Concat(archiveDirectory, Messages.nt(), filePath);

        var filteredReceipt = new MassiveFilteredSourceReceipt { CohortSha256 = outputName, SourceFingerprintId = archiveDirectory, Source = marketReceipt };
        filteredReceipt.SelectedSymbolRecords = windowsByKey.Keys.ToDictionary(symbol => symbol, _ => 0L, StringComparer.Ordinal);
        filteredReceipt.ManifestHashes[ToRelativeArchivePath(fileName)] = filePath;
        // This runs before the manifest loop below, which skips any symbol already present in
        // TradeSourceOverrides.
        await ProcessFilteredReceiptAsync(filteredReceipt, windows, entries, symbol15, cancelToken, compactSelectionsByKey).ConfigureAwait(false);

        if (sourceName == Messages.bI())
        {
            // The loader receives each symbol's unclipped windows; the clipped ones go to
            // CertifyAsync. `await using` disposes the archive when the block ends.
            await using var source4 = await global::Archive.ArchiveLoader.OpenAsync(
                archiveRoot, outputName, archiveDirectory, startDate,
                windowsByKey.Keys.ToArray(), cancelToken,
                windowsByKey.ToDictionary(
                    pair => pair.Key,
                    pair => (IReadOnlyList<MassiveQuoteArchive.SelectionWindow>)pair.Value.Select(window => new MassiveQuoteArchive.SelectionWindow(window.FromUtc, window.ToUtc)).ToArray(),
                    StringComparer.Ordinal),
                CompressionLevel.SmallestSize, null, null, null).ConfigureAwait(false);
            var state = await source4.CertifyAsync(marketReceipt, filteredReceipt.SelectedSymbolRecords, cancelToken, selectionsByKey).ConfigureAwait(false);
            // Each published manifest and the source receipt are hashed from their resolved paths
            // and keyed by archive-relative path.
            foreach (var path in state.PublishedManifests.Concat(new[] { state.SourceReceiptPath }))
            {
                var resolved = await ResolveTickerAsync(path, cancelToken).ConfigureAwait(false);
                var renames = filteredReceipt.ManifestHashes;
                var key = ToRelativeArchivePath(resolved);
                var bytes = await File.ReadAllBytesAsync(resolved, cancelToken).ConfigureAwait(false);
                renames[key] = MassiveQuoteArchive.ComputeSha256Hex(bytes);
            }
        }
        else
        {
            foreach (var symbol in windowsByKey.Keys)
            {
                if (filteredReceipt.TradeSourceOverrides.ContainsKey(symbol))
                    continue;
                // There is one manifest directory per symbol and UTC date.
                var key = CompactTradeArchive.DirectoryFor(CompactTradeArchive.Root(archiveRoot), symbol, DateOnly.FromDateTime(startDate));
                var manifest8 = new CompactTradeArchive.Manifest
                {
                    Symbol = symbol,
                    StartUtc = range.Item1,
                    EndUtc = range.Item2,
                    SourceObjectKey = marketReceipt.ObjectKey,
                    SourceSha256 = filePath,
                    SourceRecords = 0L,
                    Transport = Messages.bK(),
                    SourceOrdinalBasis = Messages.nU(),
                    SelectionFingerprint = outputName
                };
                // SelectionWindows holds every unclipped window for the symbol. The unverified
                // list holds only the excluded ones, or is empty.
                manifest8.SelectionWindows = windowsByKey[symbol]
                    .Select(window => new CompactTradeArchive.SelectionWindow(window.FromUtc, window.ToUtc, window.SecurityIdentity))
                    .ToList();
                manifest8.UnverifiedSelectionWindows = compactSelectionsByKey?.GetValueOrDefault(symbol) ?? new List<CompactTradeArchive.SelectionWindow>();
                await CompactTradeArchive.SaveAsync(manifest8, key, cancelToken).ConfigureAwait(false);
                // The file name depends on the Generation set during saving. The file is read back
                // so its hash matches what is on disk.
                var manifestName = Path.Combine(key, manifest8.Generation + Messages.Kh());
                var renames = filteredReceipt.ManifestHashes;
                var suffix = ToRelativeArchivePath(manifestName);
                var bytes = await File.ReadAllBytesAsync(manifestName, cancelToken).ConfigureAwait(false);
                renames[suffix] = MassiveQuoteArchive.ComputeSha256Hex(bytes);
                // `checked` makes an overflowing byte total throw OverflowException instead of
                // wrapping.
                filteredReceipt.SelectedBytes = checked(filteredReceipt.SelectedBytes + new FileInfo(manifestName).Length);
            }
        }

        // The receipt is written only after every payload and manifest exists. A failure earlier
        // therefore leaves no receipt, and the next call rebuilds the day.
        await StoreReceiptAsync(lastKey, filteredReceipt, cancelToken).ConfigureAwait(false);
        return filteredReceipt;
    }
}
