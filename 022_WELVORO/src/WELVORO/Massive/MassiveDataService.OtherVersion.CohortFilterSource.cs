/*
 * Builds, or reuses from disk, a per-day cohort receipt that ties each source symbol's filtered
 * trade archive to one cohort hash. Security windows are grouped by symbol, and a cached cohort
 * file is reused whole only when it lists no symbols to refresh. Otherwise symbols are processed
 * in parallel through a shared ArchiveFetchContext and the prerequisite task is awaited. The
 * results are then gathered in ticker order into a new receipt, which is written back to the
 * cohort path.
 */
using System.Diagnostics;
using System.Globalization;
using WELVORO.Data.Loading;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private async Task<MassiveFilteredSourceReceipt> FilterSourceAsync(
        DateTime cohortStartDateUtc,
        IReadOnlyList<MassiveArchiveSecurityWindow> securityWindows,
        string dataDirectory,
        string cohortSha256,
        bool force,
        SemaphoreSlim gate,
        Task prerequisite,
        CancellationToken cancellationToken,
        LoadOptions options)
    {
        // One context object carries the gate, dates, prefix, catalog and grouped windows, so the
        // parallel workers at the ForAsync call all share the same state.
        ArchiveFetchContext context = new ArchiveFetchContext();
        context.Gate4 = gate;
        context.Service = this;
        context.StartDate = cohortStartDateUtc;
        context.Scope3 = cohortSha256;
        context.StoragePlan = options;

        cancellationToken.ThrowIfCancellationRequested();
        Stopwatch stopwatch = Stopwatch.StartNew();
        context.DateRange = GetDayRange(context.StartDate, "massive-cohorts");
        string day = context.StartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        context.Prefix = "massive-cohort-" + day;
        string cohortPath = Path.Combine(dataDirectory, "massive-cohorts", day + ".massive-cohort.json");

        // Grouping and then sorting with ordinal comparison gives each symbol exactly one key in a
        // fixed order, so ticker indexes stay stable across runs.
        context.GroupedWindows = securityWindows
            .GroupBy(static w => w.SourceSymbol, StringComparer.Ordinal)
            .OrderBy(static g => g.Key, StringComparer.Ordinal)
            .ToDictionary(static g => g.Key, context.GroupToWindows, StringComparer.Ordinal);

        FilteredSourceCatalog? catalog = null;
        // With force set, the cached file is never read, Catalog stays null, and every symbol is
        // rebuilt.
        if (!force && File.Exists(cohortPath))
            catalog = await ProcessQuotesAsync(cohortPath, context.StartDate, context.DateRange, context.Prefix, context.GroupedWindows, context.Scope3, context.StoragePlan, cancellationToken).ConfigureAwait(false);
        context.Catalog = catalog;

        // Only a catalog whose RefreshSymbols exists and is empty is reused as is; a null
        // RefreshSymbols also falls through to a rebuild.
        if (context.Catalog is not null && context.Catalog.RefreshSymbols is { Count: 0 })
        {
            // Manifest pointers are restored only after the prerequisite finishes, which matches
            // the order on the rebuild path.
            await prerequisite.WaitAsync(cancellationToken).ConfigureAwait(false);
            foreach (ReceiptBinding cached in context.Catalog.Symbols.Values)
                await WELVORO.Data.Loading.CompactTradeArchive.RestoreVerifiedManifestPointerAsync(ResolveArchivePath(cached.Binding.ManifestPath), cancellationToken).ConfigureAwait(false);
            return context.Catalog.Receipt;
        }

        context.Tickers = context.GroupedWindows.Keys.ToArray();
        context.Sources = new ArchiveRequest[context.Tickers.Length];
        // Each worker fills only its own index in Sources; a slot left null is later served from
        // the cached catalog entry for that symbol.
        await Parallel.ForAsync(0, context.Tickers.Length, new ParallelOptions { MaxDegreeOfParallelism = 16, CancellationToken = cancellationToken }, context.ProcessSourcesAsync).ConfigureAwait(false);
        await prerequisite.WaitAsync(cancellationToken).ConfigureAwait(false);
        string sourceDirectory = Path.Combine(dataDirectory, MassiveDataPaths.SourcesRoot, day);

        MassiveFilteredSourceReceipt cohortReceipt = new MassiveFilteredSourceReceipt();
        cohortReceipt.CohortSha256 = context.Scope3;
        cohortReceipt.SourceFingerprintId = context.Prefix;
        List<SymbolArchiveBinding> captureBindings = new List<SymbolArchiveBinding>(context.Sources.Length);

        for (int i = 0; i < context.Tickers.Length; i++)
        {
            string symbol = context.Tickers[i];
            ArchiveRequest? request = context.Sources[i];
            ReceiptBinding entry;
            if (request is not null)
            {
                entry = await ReadSecurityWindowsAsync(request, context.StartDate, context.DateRange, context.Scope3, sourceDirectory, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // A null request is read here only through a non-null Catalog, because the slot is
                // meant to mean the cached entry is still valid.
                entry = context.Catalog!.Symbols[symbol];
                await WELVORO.Data.Loading.CompactTradeArchive.RestoreVerifiedManifestPointerAsync(ResolveArchivePath(entry.Binding.ManifestPath), cancellationToken).ConfigureAwait(false);
            }

            captureBindings.Add(entry.Binding);
            cohortReceipt.TradeSourceOverrides.Add(symbol, entry.Source);
            cohortReceipt.SelectedSymbolRecords.Add(symbol, entry.Binding.Records);
            cohortReceipt.ManifestHashes.Add(entry.Binding.SourcePath, entry.Binding.SourceSha256);
            cohortReceipt.ManifestHashes.Add(entry.Binding.ManifestPath, entry.Binding.ManifestSha256);
            // checked makes an overflowing record or byte total throw OverflowException instead of
            // wrapping to a negative count.
            cohortReceipt.SelectedRecords = checked(cohortReceipt.SelectedRecords + entry.Binding.Records);
            cohortReceipt.SelectedBytes = checked(cohortReceipt.SelectedBytes + entry.Bytes);
        }

        ArchiveLoadResult loadResult = new ArchiveLoadResult(
            1,
            context.Scope3,
            context.StartDate,
            context.DateRange.Item1,
            context.DateRange.Item2,
            context.Prefix,
            cohortReceipt.SelectedRecords,
            captureBindings);
        // Casting to long? makes Min and Max return null rather than throw when there are no
        // symbols, for example when securityWindows is empty.
        cohortReceipt.Source = await CreateReceiptAsync(
            sourceDirectory,
            MassiveDataPaths.TradeProviderRoot,
            context.Prefix,
            loadResult,
            context.StartDate,
            context.DateRange,
            cohortReceipt.SelectedRecords,
            cohortReceipt.SelectedSymbolRecords,
            cohortReceipt.TradeSourceOverrides.Values.Min(static r => (long?)r.FirstTimestampNanos),
            cohortReceipt.TradeSourceOverrides.Values.Max(static r => (long?)r.LastTimestampNanos),
            cancellationToken).ConfigureAwait(false);

        // The receipt's own source file is hashed and counted only after it is created, so
        // SelectedBytes covers the symbol archives plus this file.
        cohortReceipt.ManifestHashes.Add(cohortReceipt.Source.SourcePath, cohortReceipt.Source.Sha256);
        cohortReceipt.SelectedBytes = checked(cohortReceipt.SelectedBytes + cohortReceipt.Source.StoredBytes);
        // The elapsed time includes both the parallel processing and the wait on the prerequisite.
        cohortReceipt.CaptureSeconds = stopwatch.Elapsed.TotalSeconds;
        // The receipt is written to the same cohortPath that later non-forced calls pass to
        // ProcessQuotesAsync.
        await StoreReceiptAsync(cohortPath, cohortReceipt, cancellationToken).ConfigureAwait(false);

        return cohortReceipt;
    }
}
