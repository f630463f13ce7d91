/*
 * Filters one archived daily flat-file object down to the rows that fall in a cohort's per-symbol
 * security windows, and records the outcome as a filtered source receipt written under the output
 * root. A shared load context holds the per-symbol windows, slices, selected-row counters, block
 * directories and manifests, and is filled in before any source bytes are read. When a receipt
 * already exists and no refresh is forced, the work goes to FilterReceiptAsync. Quote datasets
 * open an archive loader that may report an already complete publication, which is then only
 * re-exported and re-certified. Otherwise the source is read from a local file, a temporary
 * download or a direct stream, checked against any sidecar receipt, exported, and then saved as
 * compact manifests or certified through the loader.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using WELVORO.Data.Loading;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Returns the receipt for one archive object. The caller-supplied prerequisite task is awaited
    /// only after the source has been read (or the retained publication found), and just before any
    /// export, so reading can overlap with that earlier work while export cannot.
    /// </summary>
    private async Task<MassiveFilteredSourceReceipt> FilterSourceAsync(
        MassiveArchiveObject archiveObject,
        IReadOnlyList<MassiveArchiveSecurityWindow> windows,
        string cohortSha256,
        string outputRoot,
        bool forceRefresh,
        Task prerequisite,
        SemaphoreSlim downloadThrottle,
        CancellationToken cancellationToken,
        LoadOptions options)
    {
        // The path context ties the object, the cohort fingerprint and this service together, and
        // it resolves each symbol's block directory further down.
        var pathContext = new ArchivePathContext
        {
            Archive3 = archiveObject,
            SelectionFingerprint = cohortSha256,
            Service = this,
            Cancellation = cancellationToken,
        };
        var loadContext = new ArchiveLoadContext
        {
            Context = pathContext,
        };
        // The flat-file client must be installed before anything else runs, so even a reuse of an
        // existing receipt throws here when the client is absent.
        var flatFileClient = FlatFileClient ?? throw new InvalidOperationException(
            "The Massive flat-file client is not installed for filtered materialization.");

        // The day range is later written into the market receipt as its coverage start and end.
        loadContext.Range = GetDayRange(archiveObject.DayUtc, archiveObject.Dataset);
        // Windows are grouped by symbol with ordinal keys. For example, three windows for symbols
        // A, A and B give two keys: A with a two-element array and B with one.
        loadContext.WindowsBySymbol = windows
            .GroupBy(DelegateCache.Instance.WindowDisplaySymbol, StringComparer.Ordinal)
            .ToDictionary(static group => group.Key, static group => group.ToArray(), StringComparer.Ordinal);
        loadContext.Slices = GroupScopesBySymbol(archiveObject.Dataset, archiveObject.DayUtc, windows);
        // Each symbol's selected-row counter starts at 0. These values are later summed into
        // SelectedRecords and compared with each manifest's record count, so every key must be
        // present before rows are read.
        loadContext.Offsets = loadContext.WindowsBySymbol.Keys
            .ToDictionary(static symbol => symbol, static _ => 0L, StringComparer.Ordinal);
        // One block directory per symbol, computed up front. It is both where manifests are saved
        // and where their receipt files are looked up afterwards.
        loadContext.BlockKeys = loadContext.WindowsBySymbol.Keys
            .ToDictionary(static symbol => symbol, pathContext.GetDirectory, StringComparer.Ordinal);
        loadContext.Manifests = loadContext.WindowsBySymbol.Keys
            .ToDictionary(static symbol => symbol, loadContext.BuildManifest, StringComparer.Ordinal);

        // The receipt lives at outputRoot/dataset/ followed by the formatted day and the receipt
        // suffix. It is checked here for reuse and written at the end of both the retained and the
        // fresh path.
        var receiptPath = Path.Combine(
            outputRoot,
            archiveObject.Dataset,
            archiveObject.DayUtc.ToString(Resources.Messages.ReceiptDayFormat(), CultureInfo.InvariantCulture)
                + Resources.Messages.ReceiptFileSuffix());
        // The fingerprint hashes the object key joined to the stored byte count, so a listing
        // whose size changes gets a new fingerprint even when the key stays the same.
        var sourceFingerprintId = MassiveQuoteArchive.ComputeSha256Hex(Encoding.UTF8.GetBytes(
            archiveObject.ObjectKey
            + Resources.Messages.FingerprintSeparator()
            + archiveObject.StoredBytes.ToString(CultureInfo.InvariantCulture)));
        if (forceRefresh)
        {
            // A forced refresh appends a fresh GUID to the hash, so each forced run produces a
            // fingerprint distinct from earlier ones, even for an unchanged object.
            sourceFingerprintId = sourceFingerprintId
                + Resources.Messages.RefreshSeparator()
                + Guid.NewGuid().ToString(Resources.Messages.CompactGuidFormat());
        }

        // Reuse is skipped entirely when forceRefresh is set, even if a receipt file exists.
        if (!forceRefresh && File.Exists(receiptPath))
        {
            // A file that deserializes to null is rejected here rather than being passed on to
            // FilterReceiptAsync.
            var existingReceipt = JsonSerializer.Deserialize<MassiveFilteredSourceReceipt>(
                await File.ReadAllBytesAsync(receiptPath, cancellationToken).ConfigureAwait(false),
                jsonOptions)
                ?? throw new InvalidDataException("Filtered source voucher is empty.");
            return await FilterReceiptAsync(
                existingReceipt,
                archiveObject,
                windows,
                cohortSha256,
                outputRoot,
                receiptPath,
                prerequisite,
                cancellationToken,
                options).ConfigureAwait(false);
        }

        // Only the quote dataset gets an archive loader, built with per-symbol expected record
        // counts and a quote sink fed by the slices. For every other dataset Options stays null,
        // and that null later selects the compact-manifest branch.
        loadContext.Options = archiveObject.Dataset == Resources.Messages.QuoteDataset()
            ? await global::Archive.ArchiveLoader.OpenAsync(
                archiveRoot,
                cohortSha256,
                sourceFingerprintId,
                archiveObject.DayUtc,
                loadContext.WindowsBySymbol.Keys.ToArray(),
                cancellationToken,
                loadContext.WindowsBySymbol.ToDictionary(
                    static pair => pair.Key,
                    DelegateCache.Instance.ManifestRecordCount,
                    StringComparer.Ordinal),
                FilteredArchiveCompression,
                CreateQuoteSink(loadContext.Slices),
                null,
                ReserveDiskSpace).ConfigureAwait(false)
            : null;

        // The finally block disposes the loader on every exit from here, whether by return or by
        // exception.
        try
        {
            // A loader reporting an already complete publication lets the source read be skipped,
            // but only after the retained source receipt passes the checks below.
            if (loadContext.Options is not null && loadContext.Options.IsAlreadyComplete)
            {
                var retainedSource = loadContext.Options.RetainedSourceReceipt
                    ?? throw new InvalidDataException("The complete filtered publication has no retained source voucher.");
                // The retained receipt must match the current listing on both key and stored size;
                // any difference throws instead of reusing stale output.
                if (retainedSource.ObjectKey != archiveObject.ObjectKey
                    || retainedSource.StoredBytes != archiveObject.StoredBytes)
                {
                    throw new InvalidDataException("Filtered source voucher disagrees with its object listing.");
                }

                // The retained per-symbol counts are copied into a new ordinal dictionary. They
                // take the place of the counters the source read would have produced.
                var retainedCounts = loadContext.Options.RetainedSelectedCounts?
                    .ToDictionary(static pair => pair.Key, static pair => pair.Value, StringComparer.Ordinal)
                    ?? throw new InvalidDataException("Filtered source voucher has no diagnostic proof counts.");

                await prerequisite.WaitAsync(cancellationToken).ConfigureAwait(false);
                // The export is run again from the retained counts, and its certified quotes are
                // passed to CertifyAsync. No market receipt or fresh counts are given, because no
                // source was read.
                var retainedReport = await ExportSessionAsync(
                    archiveObject.Dataset,
                    archiveObject.DayUtc,
                    loadContext.Slices,
                    retainedCounts,
                    cohortSha256,
                    outputRoot,
                    cancellationToken,
                    null,
                    options).ConfigureAwait(false);
                var retainedState = await loadContext.Options.CertifyAsync(
                    null,
                    null,
                    cancellationToken,
                    retainedReport.CertifiedQuotes).ConfigureAwait(false);

                // SelectedRecords is the sum of the retained counts. For example, {A: 10, B: 5}
                // gives 15.
                var retainedReceipt = new MassiveFilteredSourceReceipt
                {
                    CohortSha256 = cohortSha256,
                    SourceFingerprintId = loadContext.Options.SourceFingerprintId,
                    Source = retainedSource,
                    SelectedRecords = retainedCounts.Values.Sum(),
                    SelectedSymbolRecords = retainedCounts,
                };
                await ProcessReceiptAsync(retainedReceipt, retainedState, cancellationToken).ConfigureAwait(false);

                // Proof hashes from the export are written into the receipt's ManifestHashes,
                // keyed by symbol.
                foreach (var (symbol, hash) in retainedReport.Proofs)
                    retainedReceipt.ManifestHashes[symbol] = hash;

                await QueueFilteredFetchAsync(
                    retainedReceipt,
                    retainedReport,
                    archiveObject.Dataset,
                    archiveObject.DayUtc,
                    cohortSha256,
                    outputRoot,
                    options,
                    cancellationToken).ConfigureAwait(false);
                await StoreReceiptAsync(receiptPath, retainedReceipt, cancellationToken).ConfigureAwait(false);
                return retainedReceipt;
            }

            // These accumulators are filled by ReadRowsAsync while rows stream in, so they are
            // reset here, before any of the three read paths begins.
            loadContext.LoadedCounts = new Dictionary<string, long>(StringComparer.Ordinal);
            loadContext.SourceCounts = new Dictionary<string, long>(StringComparer.Ordinal);
            loadContext.Rows = new List<CompactTradeArchive.Row>(50000);
            loadContext.CurrentSymbol = null;
            loadContext.ColumnNames = Array.Empty<string>();
            loadContext.TotalRows = 0L;
            loadContext.MinTicks = null;
            loadContext.MaxTicks = null;

            // This local copy of the source is keyed by dataset and day. When it exists, it is
            // read instead of downloading the object.
            var sourcePath = Path.Combine(
                archiveRoot,
                Resources.Messages.TransferFolder(),
                Resources.Messages.FlatFileFolder(),
                Resources.Messages.SourceFolder(),
                archiveObject.Dataset,
                archiveObject.DayUtc.ToString(Resources.Messages.SourceDayFormat(), CultureInfo.InvariantCulture)
                    + Resources.Messages.SourceFileSuffix());

            MassiveMarketArchiveReceipt marketReceipt;
            // The keyed lock is held while the source is read and the market receipt is built, and
            // it is released before the prerequisite wait, so the local copy and its sidecar are
            // not read by two calls at once under this lock.
            using (await AcquireKeyedLockAsync(
                sourcePath,
                archiveObject.Dataset,
                archiveObject.DayUtc,
                cancellationToken).ConfigureAwait(false))
            {
                var sourceExists = File.Exists(sourcePath);
                long sourceBytes;
                string sourceSha256;
                if (sourceExists)
                {
                    // Sequential, asynchronous read with a 1 MiB buffer (1 << 20 bytes).
                    await using var sourceStream = new FileStream(
                        sourcePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read,
                        1 << 20,
                        FileOptions.SequentialScan | FileOptions.Asynchronous);
                    using var sourceReader = new global::Archive.ArchiveReader(
                        sourceStream,
                        archiveObject.StoredBytes,
                        0,
                        null);
                    // The reader is drained after the rows are read, and only then are BytesRead
                    // and Sha256 taken. This way the size and hash recorded for the source are
                    // read after both calls finish.
                    await loadContext.ReadRowsAsync(sourceReader, cancellationToken).ConfigureAwait(false);
                    await sourceReader.DrainAsync(cancellationToken).ConfigureAwait(false);
                    sourceBytes = sourceReader.BytesRead;
                    sourceSha256 = sourceReader.Sha256;
                }
                else if (flatFileClient.UsesFilteredArchiveWorkingFile)
                {
                    // Downloads to a uniquely named working file in the transfer directory. The
                    // directory is created first in case it does not exist yet.
                    var transferDirectory = FilteredTransferDirectory;
                    Directory.CreateDirectory(transferDirectory);
                    var workingPath = Path.Combine(
                        transferDirectory,
                        Guid.NewGuid().ToString(Resources.Messages.CompactGuidFormat())
                            + Resources.Messages.WorkingFileSuffix());
                    // Write and Delete sharing lets the download open the same path while this
                    // handle stays open, and DeleteOnClose removes the file when this stream is
                    // disposed.
                    await using var workingStream = new FileStream(
                        workingPath,
                        FileMode.CreateNew,
                        FileAccess.ReadWrite,
                        FileShare.Read | FileShare.Write | FileShare.Delete,
                        1 << 20,
                        FileOptions.DeleteOnClose | FileOptions.SequentialScan | FileOptions.Asynchronous);

                    // The throttle limits concurrent downloads. It is released in finally, so a
                    // failed or cancelled download does not keep its slot, and it is not held
                    // while the downloaded rows are read.
                    await downloadThrottle.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        // The free-space check asks for the reserve plus the object size. The
                        // addition is checked, so an overflowing sum throws instead of wrapping
                        // around.
                        EnsureFreeSpace(workingPath, checked(FilteredArchiveDiskReserve + archiveObject.StoredBytes));
                        await flatFileClient.StartObjectDownload(
                            archiveObject.ObjectKey,
                            workingPath,
                            cancellationToken,
                            FilteredArchiveDiskReserve).ConfigureAwait(false);
                    }
                    finally
                    {
                        downloadThrottle.Release();
                    }

                    // Reading starts from offset 0 of the file the download wrote.
                    workingStream.Position = 0L;
                    using var workingReader = new global::Archive.ArchiveReader(
                        workingStream,
                        archiveObject.StoredBytes,
                        0,
                        null);
                    await loadContext.ReadRowsAsync(workingReader, cancellationToken).ConfigureAwait(false);
                    await workingReader.DrainAsync(cancellationToken).ConfigureAwait(false);
                    sourceBytes = workingReader.BytesRead;
                    sourceSha256 = workingReader.Sha256;
                }
                else
                {
                    // In streaming mode, rows are read inside ProcessObjectStreamAsync, so the
                    // throttle slot is held for the whole download and read, not just the
                    // transfer.
                    await downloadThrottle.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        var streamed = await flatFileClient.ProcessObjectStreamAsync<bool>(
                            archiveObject.ObjectKey,
                            archiveObject.StoredBytes,
                            loadContext.ReadRowsAsync,
                            cancellationToken).ConfigureAwait(false);
                        sourceBytes = streamed.Bytes;
                        sourceSha256 = streamed.Sha256;
                    }
                    finally
                    {
                        downloadThrottle.Release();
                    }
                }

                // A sidecar receipt next to the source path, if one exists, must agree with what
                // was just measured.
                var sidecarPath = sourcePath + Resources.Messages.ReceiptExtension();
                if (File.Exists(sidecarPath))
                {
                    var storedReceipt = JsonSerializer.Deserialize<MassiveMarketArchiveReceipt>(
                        await File.ReadAllBytesAsync(sidecarPath, cancellationToken).ConfigureAwait(false),
                        jsonOptions)
                        ?? throw new InvalidDataException(Resources.Messages.EmptyMarketReceipt());
                    // Any difference in dataset, key, size, hash, total rows, symbol count, or any
                    // symbol that IsChanged flags makes the read fail rather than go on with a
                    // source that does not match the sidecar.
                    if (storedReceipt.Dataset != archiveObject.Dataset
                        || storedReceipt.ObjectKey != archiveObject.ObjectKey
                        || storedReceipt.StoredBytes != sourceBytes
                        || storedReceipt.Sha256 != sourceSha256
                        || storedReceipt.Records != loadContext.TotalRows
                        || storedReceipt.Symbols.Count != loadContext.LoadedCounts.Count
                        || storedReceipt.Symbols.Any(loadContext.IsChanged))
                    {
                        throw new InvalidDataException(Resources.Messages.MarketReceiptMismatch());
                    }
                }

                // The source path is recorded as "missing" when the object was downloaded or
                // streamed rather than read from the local copy.
                marketReceipt = new MassiveMarketArchiveReceipt
                {
                    Dataset = archiveObject.Dataset,
                    DayUtc = archiveObject.DayUtc,
                    CoverageStartUtc = loadContext.Range.Item1,
                    CoverageEndUtc = loadContext.Range.Item2,
                    DateBasis = "Federal source-host calendar day",
                    ObjectKey = archiveObject.ObjectKey,
                    SourcePath = sourceExists ? ToRelativeArchivePath(sourcePath) : "missing",
                    StoredBytes = sourceBytes,
                    Sha256 = sourceSha256,
                    Records = loadContext.TotalRows,
                    FirstNs = loadContext.MinTicks,
                    LastNs = loadContext.MaxTicks,
                    GzipValidationPolicy = Resources.Messages.GzipValidationPolicy(),
                    VerifiedAtUtc = DateTime.UtcNow,
                    Symbols = loadContext.LoadedCounts,
                };
            }

            await prerequisite.WaitAsync(cancellationToken).ConfigureAwait(false);
            // The per-symbol counters dictionary itself is stored as SelectedSymbolRecords, and
            // their sum becomes SelectedRecords.
            var filteredReceipt = new MassiveFilteredSourceReceipt
            {
                CohortSha256 = cohortSha256,
                SourceFingerprintId = sourceFingerprintId,
                Source = marketReceipt,
                SelectedRecords = loadContext.Offsets.Values.Sum(),
                SelectedSymbolRecords = loadContext.Offsets,
            };
            var report = await ExportSessionAsync(
                archiveObject.Dataset,
                archiveObject.DayUtc,
                loadContext.Slices,
                loadContext.Offsets,
                cohortSha256,
                outputRoot,
                cancellationToken,
                null,
                options).ConfigureAwait(false);

            // Proof hashes from the export are written into the receipt's ManifestHashes, keyed by
            // symbol.
            foreach (var (symbol, hash) in report.Proofs)
                filteredReceipt.ManifestHashes[symbol] = hash;

            await QueueFilteredFetchAsync(
                filteredReceipt,
                report,
                archiveObject.Dataset,
                archiveObject.DayUtc,
                cohortSha256,
                outputRoot,
                options,
                cancellationToken).ConfigureAwait(false);
            await ProcessFilteredReceiptAsync(
                filteredReceipt,
                windows,
                report.TradeRepairs,
                outputRoot,
                cancellationToken,
                report.WithheldTrades).ConfigureAwait(false);

            // Non-quote datasets have no loader, so each symbol's compact manifest is checked,
            // completed and saved here.
            if (loadContext.Options is null)
            {
                foreach (var (symbol, manifest) in loadContext.Manifests)
                {
                    // A manifest whose record count differs from the rows counted for its symbol
                    // stops the whole call before anything is saved for that symbol.
                    if (manifest.Records != loadContext.Offsets[symbol])
                        throw new InvalidDataException("A compact archive manifest disagrees with measured selected rows.");

                    manifest.SourceSha256 = marketReceipt.Sha256;
                    // Symbols listed in TradeSourceOverrides keep their existing SourceRecords;
                    // all other symbols take the total row count of the source.
                    if (!filteredReceipt.TradeSourceOverrides.ContainsKey(symbol))
                        manifest.SourceRecords = loadContext.TotalRows;
                    // Windows withheld by the export are stored as unverified; a symbol with no
                    // withheld entry gets an empty list.
                    manifest.UnverifiedSelectionWindows = report.WithheldTrades?.GetValueOrDefault(symbol)
                        ?? new List<CompactTradeArchive.SelectionWindow>();
                    await CompactTradeArchive.SaveAsync(manifest, loadContext.BlockKeys[symbol], cancellationToken)
                        .ConfigureAwait(false);

                    // The manifest's receipt file is named from its generation and sits in the
                    // symbol's block directory.
                    var manifestPath = Path.Combine(
                        loadContext.BlockKeys[symbol],
                        manifest.Generation + Resources.Messages.ReceiptExtension());
                    // SelectedBytes grows by each block's size plus the manifest file's length.
                    // The sum is checked, so an overflow throws.
                    filteredReceipt.SelectedBytes = checked(filteredReceipt.SelectedBytes
                        + manifest.Blocks.Sum(DelegateCache.Instance.BlockBytes)
                        + new FileInfo(manifestPath).Length);
                    // The manifest file's hash is keyed by its archive-relative path, alongside
                    // the per-symbol proof hashes added earlier.
                    filteredReceipt.ManifestHashes[ToRelativeArchivePath(manifestPath)] = MassiveQuoteArchive.ComputeSha256Hex(
                        await File.ReadAllBytesAsync(manifestPath, cancellationToken).ConfigureAwait(false));
                }
            }
            else
            {
                // For quotes, certification gets the market receipt, the measured counts and the
                // export's certified quotes. The receipt then takes the loader's fingerprint id in
                // place of the one computed above.
                var manifestState = await loadContext.Options.CertifyAsync(
                    marketReceipt,
                    loadContext.Offsets,
                    cancellationToken,
                    report.CertifiedQuotes).ConfigureAwait(false);
                filteredReceipt.SourceFingerprintId = loadContext.Options.SourceFingerprintId;
                await ProcessReceiptAsync(filteredReceipt, manifestState, cancellationToken).ConfigureAwait(false);
            }

            // The receipt is stored only after all the steps above succeed. A failure earlier
            // leaves no new receipt file for the next run to reuse.
            await StoreReceiptAsync(receiptPath, filteredReceipt, cancellationToken).ConfigureAwait(false);
            return filteredReceipt;
        }
        finally
        {
            if (loadContext.Options is not null)
            {
                // The loader is disposed even when the retained path returned early or any step
                // threw.
                await loadContext.Options.DisposeAsync();
            }
        }
    }
}
