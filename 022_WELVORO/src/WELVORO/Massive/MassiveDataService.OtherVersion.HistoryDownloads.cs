/*
 * Downloads Massive stock history into delivery files and serves live REST reads of bars, trades,
 * quotes and ticker reference data. A download request is first normalized and validated, then
 * waits for the provider lane and the download gate. Its tickers are checked against the catalog,
 * and then each symbol/resolution pair is processed: daily bars become one zip per symbol, while
 * second and minute bars are written as daily files, each gated by a receipt and a per-pair
 * delivery stream. A failure in one pair is kept as a diagnostic and the loop moves on. The bar
 * getters look in a disk cache under _cacheDirectory before calling the API and write fetched bars
 * back to it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Core.Massive;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

/// <summary>Context-aware service for Massive stock history, live REST reads, and WebSocket trade/quote streams.</summary>
public sealed partial class MassiveDataService : IDisposable
{

    /// <summary>
    /// Wraps one symbol and one resolution into a request with no progress callback and returns the
    /// result's Succeeded value; normalization and validation still happen in the full overload.
    /// </summary>
    public async Task<long> DownloadHistoryAsync(
        string symbolText,
        Timeframe resolution,
        DateTime fromDateUtc,
        DateTime toDateUtc,
        CancellationToken cancellationToken = default)
    {
        var result = await DownloadAsync(
            new MassiveDownloadRequest
            {
                Symbols = [symbolText],
                Resolutions = [resolution],
                FromDateUtc = fromDateUtc,
                ToDateUtc = toDateUtc
            },
            null,
            cancellationToken).ConfigureAwait(false);

        return result.Succeeded;
    }

    /// <summary>
    /// Forwards with no progress callback; the overloads chain down to the five-argument version,
    /// each supplying null for the callbacks it lacks.
    /// </summary>
    public Task<MassiveDownloadResult> DownloadAsync(
        MassiveDownloadRequest request,
        CancellationToken cancellationToken = default)
    {
        return DownloadAsync(request, null, cancellationToken);
    }

    /// <summary>
    /// Adds a progress callback but passes no lane callbacks.
    /// </summary>
    public Task<MassiveDownloadResult> DownloadAsync(
        MassiveDownloadRequest request,
        Action<MassiveDownloadProgressEvent>? onProgress,
        CancellationToken cancellationToken = default)
    {
        return DownloadAsync(request, onProgress, null, null, cancellationToken);
    }

    /// <summary>
    /// Cleans the request, then runs the whole download while holding both the provider lane turn
    /// and _downloadGate, so downloads through this service run one at a time. The lane callbacks
    /// fire only once both waits have succeeded and again just after the gate is released.
    /// </summary>
    public async Task<MassiveDownloadResult> DownloadAsync(
        MassiveDownloadRequest request,
        Action<MassiveDownloadProgressEvent>? onProgress,
        Action? onLaneEntered,
        Action? onLaneLeaving,
        CancellationToken cancellationToken = default)
    {
        // Blank entries are dropped and the rest are trimmed, upper-cased and de-duplicated
        // ordinally: [" aapl", "AAPL", ""] becomes ["AAPL"].
        var symbols = request.Symbols
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim().ToUpperInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Any timeframe other than one second, one minute or one day is dropped silently, so
        // [FiveMinute, OneDay, OneDay] becomes [OneDay].
        var resolutions = request.Resolutions
            .Where(value => value is Timeframe.OneMinute or Timeframe.OneSecond or Timeframe.OneDay)
            .Distinct()
            .ToList();

        // Validation runs after filtering, so a request made only of blank tickers or unsupported
        // timeframes still throws here, before any waiting.
        if (symbols.Count == 0)
        {
            throw new ArgumentException("At least one Massive ticker is required.", nameof(request));
        }

        if (resolutions.Count == 0)
        {
            throw new ArgumentException("At least one Massive resolution is required.", nameof(request));
        }

        // This first progress event fires before any gate is awaited and labels itself with the
        // first surviving resolution.
        onProgress?.Invoke(CreateProgressEvent(ToDownloadResolution(resolutions[0]), symbols.Count, "Connecting to Massive..."));

        // Records whether _downloadGate was actually acquired, so the finally block releases the
        // semaphore and calls the leaving callback only when the entry succeeded.
        var laneEntered = false;

        try
        {
            onProgress?.Invoke(CreateProgressEvent(ToDownloadResolution(resolutions[0]), symbols.Count, DownloadMessages.WaitingForOtherProviders));
            // The provider-wide turn is taken first and the local semaphore second; either wait
            // can throw on cancellation.
            await ActionLaneGate.WaitForTurnAsync(MassiveRequestScheduler.ProviderName, cancellationToken).ConfigureAwait(false);
            await _downloadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            // This is set only after both waits return. Cancellation during either wait therefore
            // leaves it false, and the semaphore is not released.
            laneEntered = true;
            // Exceptions from the caller's callback are swallowed so they cannot abort the
            // download or bypass the gate release.
            try { onLaneEntered?.Invoke(); } catch { }

            // The with-expression hands the cleaned lists down, so later code sees only
            // normalized, distinct tickers and supported resolutions.
            return await DownloadSymbolsAsync(
                    request with { Symbols = symbols, Resolutions = resolutions },
                    symbols,
                    onProgress,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            if (laneEntered)
            {
                // The gate is released before the leaving callback runs, so a waiting download may
                // start while that callback is still executing.
                _downloadGate.Release();
                try { onLaneLeaving?.Invoke(); } catch { }
            }

            ActionLaneGate.ReleaseTurn();
        }
    }

    /// <summary>
    /// Validates the tickers against the catalog, builds a receipt, then loops symbol by symbol
    /// and, within each symbol, resolution by resolution. For each pair it fetches bars, writes
    /// delivery files and reports progress. Finally it writes payment evidence and work-completion
    /// files when the receipt allows, and returns the totals together with the per-pair
    /// diagnostics.
    /// </summary>
    private async Task<MassiveDownloadResult> DownloadSymbolsAsync(
        MassiveDownloadRequest request,
        List<string> symbols,
        Action<MassiveDownloadProgressEvent>? onProgress,
        CancellationToken cancellationToken)
    {
        // Measured from here, so the reported start time also covers the catalog load and receipt
        // creation.
        var totalStopwatch = Stopwatch.StartNew();
        onProgress?.Invoke(CreateProgressEvent(ToDownloadResolution(request.Resolutions[0]), symbols.Count, "Loading Massive ticker catalog..."));
        var catalog = await GetSymbolsAsync(cancellationToken).ConfigureAwait(false);
        // Contains does a linear ordinal scan of the catalog for each requested symbol.
        var unknown = symbols
            .Where(symbol => !catalog.Contains(symbol, StringComparer.Ordinal))
            .ToList();
        // A single unknown ticker aborts the whole download before any file is written, and the
        // message lists every unknown ticker at once.
        if (unknown.Count > 0)
        {
            throw new InvalidOperationException("Unknown Massive ticker(s): " + string.Join(", ", unknown));
        }

        var files = new List<DownloadedArtifact>();
        var rows = 0L;
        var stocksFiles = 0;
        var stocksFileBytes = 0L;
        var stocksRows = 0L;
        // DateTime.MinValue serves as the marker for "no pair attempted yet"; the first attempted
        // pair replaces it with the current time.
        var stocksStartedUtc = DateTime.MinValue;
        var stocksFinishedUtc = DateTime.MinValue;
        // The "N" format yields 32 hex digits with no hyphens.
        var requestId = Guid.NewGuid().ToString("N");
        var resolutions = request.Resolutions.Distinct().ToList();
        // The payment byte figure is computed only when a payment schedule is requested; otherwise
        // 0 is passed to the receipt.
        var paymentBytes = request.GeneratePaymentSchedule
            ? CalculatePaymentBytes(symbols.Count, resolutions, request.FromDateUtc, request.ToDateUtc)
            : 0L;
        // One receipt is created per download and is consulted for every symbol/resolution pair
        // below.
        var receipt = await StockDownloadReceipt.TryCreateAsync(
            request.LoanServicingUrl,
            request.DistributorName,
            request.DistributorTaxId,
            request.GeneratePaymentSchedule,
            paymentBytes,
            cancellationToken).ConfigureAwait(false);
        var diagnostics = new List<string>();
        // Order is symbol-major: with [AAPL, MSFT] and [OneMinute, OneDay], the pairs run AAPL/1m,
        // AAPL/1d, MSFT/1m, MSFT/1d.
        foreach (var symbol in symbols)
        {
            foreach (var resolution in resolutions)
            {
                // This check sits outside the per-pair try, so cancellation between pairs ends the
                // whole method. Cancellation raised inside a fetch is caught below as a
                // diagnostic, and then this check stops the loop.
                cancellationToken.ThrowIfCancellationRequested();
                // Daily bars take a separate path that writes one zip per symbol; the path ends
                // with continue at the bottom of the block.
                if (resolution == Timeframe.OneDay)
                {
                    // For daily data the receipt is asked only about the "Massive" stream as a
                    // whole, with no symbol or resolution.
                    if (!receipt.AllowsStream("Massive"))
                    {
                        continue;
                    }

                    // The counter is bumped before fetching, so the "Downloading" event reports
                    // stocksFiles - 1 as completed.
                    stocksFiles++;
                    stocksStartedUtc = stocksStartedUtc == DateTime.MinValue
                        ? DateTime.UtcNow
                        : stocksStartedUtc;
                    // TotalSymbols is really the pair count. Two symbols and two resolutions give
                    // 4, and CurrentResolutionIndex is 1-based, so OneDay in [OneMinute, OneDay]
                    // reports 2.
                    onProgress?.Invoke(new MassiveDownloadProgressEvent
                    {
                        CurrentSymbol = symbol,
                        Resolution = ToDownloadResolution(resolution),
                        CurrentResolutionIndex = resolutions.IndexOf(resolution) + 1,
                        TotalResolutions = resolutions.Count,
                        CompletedSymbols = stocksFiles - 1,
                        TotalSymbols = symbols.Count * resolutions.Count,
                        Message = "Downloading " + MassiveRequestScheduler.ProviderName + " " + symbol + " " + resolution.ToGuiString()
                    });
                    try
                    {
                        var bars = await GetDailyBarsAsync(symbol, request.FromDateUtc, request.ToDateUtc, cancellationToken).ConfigureAwait(false);
                        // An empty response is turned into an exception so it takes the catch
                        // path, where it is recorded in diagnostics and reported as "Skipping".
                        if (bars.Count == 0)
                        {
                            throw new InvalidOperationException("Massive returned no bars.");
                        }

                        // Each pair gets its own delivery stream, which is told the total pair
                        // count.
                        var stream = await StockDownloadReceipt.TryCreateDeliveryStreamAsync(
                            MassiveRequestScheduler.ProviderName,
                            symbol,
                            resolution,
                            symbols.Count * resolutions.Count,
                            cancellationToken).ConfigureAwait(false);

                        // A refusing stream skips the pair only when the receipt is enabled; with
                        // a disabled receipt the file is written regardless of what the stream
                        // says.
                        if (receipt.Enabled && !stream.AllowsStream)
                        {
                            continue;
                        }

                        // The hash is built from the bars in memory before the zip is written, and
                        // the same value is stored in the artifact and passed to stream.Complete.
                        var sha256 = MassiveHistoryReceiptWriter.BuildFileSha(bars);
                        // The covered range is taken from the first and last bars as returned,
                        // reduced to their UTC calendar dates.
                        var firstDate = bars[0].TimestampUtc.ToUniversalTime().Date;
                        var lastDate = bars[^1].TimestampUtc.ToUniversalTime().Date;
                        var path = MassiveHistoryReceiptWriter.WriteDailyZipFile(request.DeliveryRootPath, symbol, bars, stream);
                        files.Add(DownloadedArtifact.CreateDailyZip(
                            path,
                            bars.Count,
                            symbol,
                            resolution,
                            firstDate,
                            lastDate,
                            sha256));
                        // The byte count is read back from disk after writing, so it reflects the
                        // zip's actual size.
                        stocksFileBytes += new FileInfo(path).Length;
                        stocksRows += bars.Count;
                        rows += bars.Count;

                        // The stream is completed only after the file exists and the totals have
                        // been updated.
                        stream.Complete(path, bars.Count, sha256);
                        onProgress?.Invoke(new MassiveDownloadProgressEvent
                        {
                            CurrentSymbol = symbol,
                            Resolution = ToDownloadResolution(resolution),
                            CurrentResolutionIndex = resolutions.IndexOf(resolution) + 1,
                            TotalResolutions = resolutions.Count,
                            CompletedSymbols = stocksFiles,
                            TotalSymbols = symbols.Count * resolutions.Count,
                            RowsWritten = stocksRows,
                            Message = symbol + " " + resolution.ToGuiString() + ": wrote " + bars.Count.ToString("N0", CultureInfo.InvariantCulture) + " record(s)"
                        });
                    }
                    catch (Exception exception)
                    {
                        // Any failure in this pair, including the empty-bars case and cancellation
                        // raised inside a fetch, is recorded as "symbol resolution: message" and
                        // the loop continues with the next pair.
                        diagnostics.Add(symbol + " " + resolution.ToGuiString() + ": " + exception.Message);
                        onProgress?.Invoke(new MassiveDownloadProgressEvent
                        {
                            CurrentSymbol = symbol,
                            Resolution = ToDownloadResolution(resolution),
                            CurrentResolutionIndex = resolutions.IndexOf(resolution) + 1,
                            TotalResolutions = resolutions.Count,
                            CompletedSymbols = stocksFiles,
                            TotalSymbols = symbols.Count * resolutions.Count,
                            Message = "Skipping " + symbol + " (" + resolution.ToGuiString() + "): " + exception.Message
                        });
                    }

                    // The finish time is moved forward after every attempted pair, so it ends up
                    // at the last attempt. It stays MinValue if nothing was ever attempted.
                    if (stocksStartedUtc != DateTime.MinValue)
                    {
                        stocksFinishedUtc = DateTime.UtcNow;
                    }

                    continue;
                }

                // Second and minute resolutions must map to a receipt resolution. A pair that
                // cannot be mapped is skipped before it is counted or reported.
                if (!ReceiptStreams.TryConvert(resolution, out var receiptResolution))
                {
                    continue;
                }

                // Unlike the daily path, this receipt check is made per symbol and per mapped
                // resolution.
                if (!receipt.AllowsStream("Massive", symbol, receiptResolution))
                {
                    continue;
                }

                stocksFiles++;
                stocksStartedUtc = stocksStartedUtc == DateTime.MinValue
                    ? DateTime.UtcNow
                    : stocksStartedUtc;
                onProgress?.Invoke(new MassiveDownloadProgressEvent
                {
                    CurrentSymbol = symbol,
                    Resolution = ToDownloadResolution(resolution),
                    CurrentResolutionIndex = resolutions.IndexOf(resolution) + 1,
                    TotalResolutions = resolutions.Count,
                    CompletedSymbols = stocksFiles - 1,
                    TotalSymbols = symbols.Count * resolutions.Count,
                    Message = "Downloading " + MassiveRequestScheduler.ProviderName + " " + symbol + " " + resolution.ToGuiString()
                });
                try
                {
                    // Only OneSecond and OneMinute reach this point, because OneDay branched off
                    // earlier and other timeframes were filtered out by the caller.
                    var bars = resolution == Timeframe.OneSecond
                        ? await GetSecondBarsAsync(symbol, request.FromDateUtc, request.ToDateUtc, cancellationToken).ConfigureAwait(false)
                        : await GetMinuteBarsAsync(symbol, request.FromDateUtc, request.ToDateUtc, cancellationToken).ConfigureAwait(false);

                    if (bars.Count == 0)
                    {
                        throw new InvalidOperationException("Massive returned no bars.");
                    }

                    // The stream is keyed by the mapped receipt resolution rather than the raw
                    // timeframe.
                    var stream = await StockDownloadReceipt.TryCreateDeliveryStreamAsync(
                        MassiveRequestScheduler.ProviderName,
                        symbol,
                        receiptResolution.Value,
                        symbols.Count * resolutions.Count,
                        cancellationToken).ConfigureAwait(false);

                    if (receipt.Enabled && !stream.AllowsStream)
                    {
                        continue;
                    }

                    // Bars are split into per-day files; the returned entries carry their paths so
                    // their sizes can be summed below.
                    var files_ForSymbol = MassiveHistoryReceiptWriter.WriteDailyFiles(
                        request.DeliveryRootPath,
                        symbol,
                        resolution,
                        bars,
                        stream);

                    // The size is totalled over every daily file written for this pair; for
                    // example, three files of 10, 12 and 8 KB add 30 KB.
                    var fileBytes_ = files_ForSymbol.Sum(file => new FileInfo(file.FilePath).Length);
                    stocksFileBytes += fileBytes_;
                    var rows_ = (long)bars.Count;
                    stocksRows += rows_;

                    onProgress?.Invoke(new MassiveDownloadProgressEvent
                    {
                        CurrentSymbol = symbol,
                        Resolution = ToDownloadResolution(resolution),
                        CurrentResolutionIndex = resolutions.IndexOf(resolution) + 1,
                        TotalResolutions = resolutions.Count,
                        CompletedSymbols = stocksFiles,
                        TotalSymbols = symbols.Count * resolutions.Count,
                        RowsWritten = stocksRows,
                        Message = symbol + " " + resolution.ToGuiString() + ": wrote " + rows_.ToString("N0", CultureInfo.InvariantCulture) + " row(s)"
                    });
                }
                catch (Exception exception)
                {
                    diagnostics.Add(symbol + " " + resolution.ToGuiString() + ": " + exception.Message);
                    onProgress?.Invoke(new MassiveDownloadProgressEvent
                    {
                        CurrentSymbol = symbol,
                        Resolution = ToDownloadResolution(resolution),
                        CurrentResolutionIndex = resolutions.IndexOf(resolution) + 1,
                        TotalResolutions = resolutions.Count,
                        CompletedSymbols = stocksFiles,
                        TotalSymbols = symbols.Count * resolutions.Count,
                        Message = "Skipping " + symbol + " (" + resolution.ToGuiString() + "): " + exception.Message
                    });
                }

                if (stocksStartedUtc != DateTime.MinValue)
                {
                    stocksFinishedUtc = DateTime.UtcNow;
                }
            }
        }

        // Both files stay null unless the receipt is enabled; the counts in the result depend on
        // whether each one was written.
        PaymentEvidenceFile? paymentEvidenceFile = null;
        WorkCompletionFile? workCompletionFile = null;
        if (receipt.Enabled)
        {
            // Payment evidence is written only when no payment schedule was requested.
            if (!request.GeneratePaymentSchedule)
            {
                paymentEvidenceFile = await receipt.TryWritePaymentEvidenceAsync(
                    request.DeliveryRootPath,
                    cancellationToken).ConfigureAwait(false);
            }

            // Work completion needs an invoice on the receipt, a written evidence file, at least
            // one collected artifact and at least one row. The hash covers the whole artifact
            // collection.
            if (receipt.HasInvoice && paymentEvidenceFile is not null && files.Count > 0 && stocksRows > 0)
            {
                var stocksSha = BuildFileCollectionSha(files);
                workCompletionFile = await receipt.TryWriteWorkCompletionAsync(
                    request.DeliveryRootPath,
                    "Massive",
                    files.Count,
                    stocksRows,
                    stocksSha,
                    cancellationToken).ConfigureAwait(false);
            }
        }

        var result = new MassiveDownloadResult(
            [
                new MassiveStockDownloadStreamResult(
                    "Massive",
                    stocksFiles,
                    stocksFileBytes,
                    stocksFiles - (paymentEvidenceFile is null ? 0 : 1) - (workCompletionFile is null ? 0 : 1),
                    stocksRows,
                    stocksStartedUtc,
                    stocksFinishedUtc)
            ],
            files,
            rows,
            DateTime.UtcNow - totalStopwatch.Elapsed,
            DateTime.UtcNow,
            requestId,
            paymentEvidenceFile,
            workCompletionFile,
            diagnostics);

        // The final event reports every pair as completed, whether or not some were skipped;
        // skipped pairs appear only in diagnostics.
        onProgress?.Invoke(new MassiveDownloadProgressEvent
        {
            TotalResolutions = resolutions.Count,
            CompletedSymbols = symbols.Count * resolutions.Count,
            TotalSymbols = symbols.Count * resolutions.Count,
            RowsWritten = rows,
            Finished = true,
            Message = "Massive fostered " + MassiveRequestScheduler.ProviderName + ": " + files.Count.ToString("N0", CultureInfo.InvariantCulture)
                + " file(s), " + rows.ToString("N0", CultureInfo.InvariantCulture) + " record(s)."
        });

        return result;
    }

    /// <summary>
    /// Pages through the active-stock reference listing and keeps one details entry per visible
    /// ticker. It then refetches, one ticker at a time, the entries that the checkpoint store
    /// flags, and returns the merged set.
    /// </summary>
    private async Task<IReadOnlyCollection<MassiveTickerDetails>> LoadAllTickerDetailsAsync(
        CancellationToken cancellationToken)
    {
        // The query asks for active stocks sorted ascending by ticker, 1000 per page.
        var request = BuildHttpRequest("https://api.massive.com/v3/reference/tickers");
        request.QueryParameters.Add(new KeyValuePair<string, string?>("market", "stocks"));
        request.QueryParameters.Add(new KeyValuePair<string, string?>("active", "true"));
        request.QueryParameters.Add(new KeyValuePair<string, string?>("order", "asc"));
        request.QueryParameters.Add(new KeyValuePair<string, string?>("sort", "ticker"));
        request.QueryParameters.Add(new KeyValuePair<string, string?>("limit", "1000"));

        // Keys are compared ordinally; if a ticker shows up on more than one page, the later
        // page's entry overwrites the earlier one.
        var detailsByTicker = new ConcurrentDictionary<string, MassiveTickerDetails>(StringComparer.Ordinal);
        // The page callback returns true after every page; the collected totals live in
        // detailsByTicker, so the return value of GetPagesAsync is discarded.
        _ = await GetPagesAsync(
            request,
            async (document, ct) =>
            {
                if (document.Root.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
                {
                    // Within a page, rows are parsed, inactive, blank and GUI-hidden tickers are
                    // dropped, and only the first row per ticker is kept.
                    var pageDetails = results.EnumerateArray()
                        .Select(MassiveTickerDetails.FromJson)
                        .Where(details => details.IsActive
                            && !string.IsNullOrWhiteSpace(details.Ticker)
                            && IsGuiVisibleStockSymbol(details.Ticker))
                        .GroupBy(details => details.Ticker, StringComparer.Ordinal)
                        .Select(group => group.First())
                        .ToArray();

                    foreach (var details in pageDetails)
                    {
                        detailsByTicker[details.Ticker] = details;
                        // Each kept entry is also queued to the checkpoint store, so the store
                        // receives rows as pages arrive rather than at the end.
                        MassiveTickerReferenceCheckpointStore.Enqueue(details);
                    }
                }

                // The status message shows the running total across all pages read so far, not the
                // size of this page.
                var count = detailsByTicker.Count;
                await MassiveDownloadStatusReporter.ReportAsync(
                        $"Reading active Massive ticker details: {count:N0} loaded...",
                        ct)
                    .ConfigureAwait(false);

                return true;
            },
            cancellationToken).ConfigureAwait(false);

        // Fetches one ticker's details and queues non-null results. A null result is passed on
        // through the null-forgiving return and is removed by the final filter.
        async Task<MassiveTickerDetails> FetchOneAsync(string? ticker, CancellationToken ct)
        {
            var details = await GetTickerDetailsAsync(ticker!, ct).ConfigureAwait(false);
            if (details is not null)
            {
                MassiveTickerReferenceCheckpointStore.Enqueue(details);
            }

            return details!;
        }

        var activeSymbols = detailsByTicker.Keys.ToHashSet(StringComparer.Ordinal);
        // Symbols whose page entry the checkpoint store flags with NeedsMarriageOrPorter are
        // refetched individually. Concurrency is capped by the plan's enrichment limit, and the
        // batch can stop early when a complete-window cancellation is requested.
        var missingDetails = await MassiveBoundedWorkGate.InvokeAsync(
            MassiveQuodeMetaceptionPlan.Distribution.MissingTickerEnrichmentConcurrencyLimit,
            activeSymbols.Where(symbol => !detailsByTicker.TryGetValue(symbol, out var cached)
                    || MassiveTickerReferenceCheckpointStore.NeedsMarriageOrPorter(cached))
                .ToArray(),
            FetchOneAsync,
            () => MassiveDownloadCancellation.IsCompleteWindowCancellationRequested,
            cancellationToken,
            requestOneSlotWork: false).ConfigureAwait(false);

        // The catalog is told which symbols are active before the merged list is returned.
        MassiveHistoricalSymbolCatalog.ForgetActiveOnlyDetails(activeSymbols);
        // Refetched details come first in the concatenation, so the GroupBy that keeps the first
        // entry prefers a refetched entry over its page copy for the same ticker.
        return missingDetails.Concat(detailsByTicker.Values)
            .Where(details => details is not null
                && details.IsActive
                && !string.IsNullOrWhiteSpace(details.Ticker)
                && IsGuiVisibleStockSymbol(details.Ticker))
            .GroupBy(details => details.Ticker, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
    }

    /// <summary>
    /// Runs the same paged query as the details loader but keeps only ticker names, using a
    /// byte-valued concurrent dictionary as a set.
    /// </summary>
    private async Task<IReadOnlyList<string>> ListTickerSymbolsAsync(CancellationToken cancellationToken)
    {
        var request = BuildHttpRequest("https://api.massive.com/v3/reference/tickers");
        request.QueryParameters.Add(new KeyValuePair<string, string?>("market", "stocks"));
        request.QueryParameters.Add(new KeyValuePair<string, string?>("active", "true"));
        request.QueryParameters.Add(new KeyValuePair<string, string?>("order", "asc"));
        request.QueryParameters.Add(new KeyValuePair<string, string?>("sort", "ticker"));
        request.QueryParameters.Add(new KeyValuePair<string, string?>("limit", "1000"));

        var symbolsByTicker = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        _ = await GetPagesAsync(
            request,
            async (document, ct) =>
            {
                if (document.Root.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
                {
                    foreach (var result in results.EnumerateArray())
                    {
                        var details = MassiveTickerDetails.FromJson(result);
                        // Inactive rows are skipped even though the query already asks for active
                        // tickers.
                        if (!details.IsActive)
                        {
                            continue;
                        }

                        var ticker = details.Ticker;
                        if (!string.IsNullOrWhiteSpace(ticker) && IsGuiVisibleStockSymbol(ticker))
                        {
                            symbolsByTicker[ticker] = 0;
                        }
                    }
                }

                var count = symbolsByTicker.Count;
                await MassiveDownloadStatusReporter.ReportAsync(
                        $"Reading active Massive tickers: {count:N0} loaded...",
                        ct)
                    .ConfigureAwait(false);

                return true;
            },
            cancellationToken).ConfigureAwait(false);

        // Ordinal sorting compares character codes, so "AA" comes before "AAPL" and "AAPL" before
        // "B".
        var symbols = symbolsByTicker.Keys.OrderBy(symbol => symbol, StringComparer.Ordinal).ToList();
        // An empty catalog is treated as an error rather than returned, so callers never receive
        // an empty symbol list.
        if (symbols.Count == 0)
        {
            throw new InvalidOperationException("Massive ticker catalog returned no stock symbols.");
        }

        // The symbols are registered with both stores before the stop check below, so a stop
        // request still leaves them registered.
        MassiveBlindSpotTickers.AddBlindSpot(symbols);
        MassiveNonDelayedUniversum.MergeVisible(symbols);
        MassiveDownloadCancellation.ThrowIfCompleteWindowStopRequested();
        return symbols;
    }

    /// <summary>
    /// Runs under _securityMasterGate so only one security-master download is active at a time. It
    /// streams symbols into a result object, which the enumerator also receives, and then posts the
    /// finished result.
    /// </summary>
    public async Task<MassiveSecurityMasterResult> DownloadSecurityMasterAsync(CancellationToken cancellationToken = default)
    {
        await _securityMasterGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var result = new MassiveSecurityMasterResult();
            await foreach (var symbol in DownloadSecurityMasterSymbolsAsync(result, cancellationToken).ConfigureAwait(false))
            {
                result.Add(symbol);
            }

            // Posting happens inside the gate, so a second caller waits until the post has also
            // finished.
            return await SecurityMasterTablePoster.PostAsync(result, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _securityMasterGate.Release();
        }
    }

    /// <summary>
    /// Returns one-minute bars from the disk cache when the ticker, timespan, multiplier and window
    /// match; otherwise fetches up to 50000 per request and caches the bars it fetched.
    /// </summary>
    public async Task<IReadOnlyList<MassiveAggregateBar>> GetMinuteBarsAsync(
        string ticker,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default)
    {
        const string timespan = "minute";
        var cached = await MassiveHistoryCache.TryGetAggregatesAsync(
                _cacheDirectory,
                ticker,
                timespan,
                1,
                fromUtc,
                toUtc,
                cancellationToken)
            .ConfigureAwait(false);

        if (cached is not null)
        {
            return cached;
        }

        // The cache end is computed from the requested window and AggregateDayPath before any bars
        // are fetched, so it does not depend on the response. The API call itself still uses the
        // raw toUtc.
        var canonicalTo = GetCacheableWindowEnd(fromUtc, toUtc, AggregateDayPath);

        var bars = await GetAggregatesAsync(
                ticker,
                multiplier: 1,
                timespan: timespan,
                fromUtc: fromUtc,
                toUtc: toUtc,
                limit: 50000,
                useLock: false,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // The write happens even when the fetch returned no bars, so an empty window can be served
        // from the cache afterwards.
        await MassiveHistoryCache.WriteAggregatesAsync(
                _cacheDirectory,
                ticker,
                timespan,
                1,
                fromUtc,
                canonicalTo,
                bars,
                cancellationToken)
            .ConfigureAwait(false);

        return bars;
    }

    /// <summary>
    /// Same flow as the minute getter, with the "second" timespan.
    /// </summary>
    public async Task<IReadOnlyList<MassiveAggregateBar>> GetSecondBarsAsync(
        string ticker,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default)
    {
        const string timespan = "second";
        var cached = await MassiveHistoryCache.TryGetAggregatesAsync(
                _cacheDirectory,
                ticker,
                timespan,
                1,
                fromUtc,
                toUtc,
                cancellationToken)
            .ConfigureAwait(false);

        if (cached is not null)
        {
            return cached;
        }

        var canonicalTo = GetCacheableWindowEnd(fromUtc, toUtc, AggregateDayPath);

        var bars = await GetAggregatesAsync(
                ticker,
                multiplier: 1,
                timespan: timespan,
                fromUtc: fromUtc,
                toUtc: toUtc,
                limit: 50000,
                useLock: false,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        await MassiveHistoryCache.WriteAggregatesAsync(
                _cacheDirectory,
                ticker,
                timespan,
                1,
                fromUtc,
                canonicalTo,
                bars,
                cancellationToken)
            .ConfigureAwait(false);

        return bars;
    }

    /// <summary>
    /// Daily bars use the paged request with DailyAggregateWindowLimit. The cache window is derived
    /// from the returned bars, and nothing is cached when the response is empty.
    /// </summary>
    public async Task<IReadOnlyList<MassiveAggregateBar>> GetDailyBarsAsync(
        string ticker,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default)
    {
        const string timespan = "day";
        var cached = await MassiveHistoryCache.TryGetAggregatesAsync(
                _cacheDirectory,
                ticker,
                timespan,
                1,
                fromUtc,
                toUtc,
                cancellationToken)
            .ConfigureAwait(false);

        if (cached is not null)
        {
            return cached;
        }

        var request = CreateAggregateRequest(
            ticker,
            multiplier: 1,
            timespan: timespan,
            fromUtc: fromUtc,
            toUtc: toUtc,
            limit: DailyAggregateWindowLimit);

        var bars = await GetPagesAsync(
            request,
            None,
            cancellationToken).ConfigureAwait(false);
        if (bars.Count > 0)
        {
            // Both cache bounds are computed from the requested window together with the bars
            // actually returned.
            var canonicalFrom = GetCacheableWindowStart(fromUtc, toUtc, bars);
            var canonicalTo = GetCacheableWindowEnd(fromUtc, toUtc, bars);
            await MassiveHistoryCache.WriteAggregatesAsync(
                    _cacheDirectory,
                    ticker,
                    timespan,
                    1,
                    canonicalFrom,
                    canonicalTo,
                    bars,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return bars;
    }

    /// <summary>
    /// Raw trade ticks over the window are returned unfiltered, paged under the request lock.
    /// </summary>
    public Task<IReadOnlyList<MassiveTradeTick>> GetTradeTicksAsync(
        string ticker,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default)
    {
        return GetPagesWithLockAsync(
            CreateTradeTickRequest(ticker, fromUtc, toUtc),
            MassiveTradeTick.FromJson,
            cancellationToken);
    }

    /// <summary>
    /// Trade ticks for live use. When delayed REST results are allowed, the delayed filter is
    /// applied and its output returned. Otherwise the realtime backfill filter, cut at toUtc,
    /// applies only while the setting requires realtime delivery.
    /// </summary>
    public async Task<IReadOnlyList<MassiveTradeTick>> GetLiveTradeTicksAsync(
        string ticker,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default,
        bool allowDelayedRestResults = false)
    {
        var ticks = await GetPagesWithLockAsync(
            CreateTradeTickRequest(ticker, fromUtc, toUtc),
            element => MassiveTradeTick.FromJson(element),
            cancellationToken).ConfigureAwait(false);

        if (allowDelayedRestResults)
        {
            return DeliverableMassiveResults.ForDelayedRestTradeTicks(ticks);
        }

        if (MassiveAppSettings.RequireRealtimeLiveDelivery)
        {
            ticks = DeliverableMassiveResults.ForRealtimeBackfillTradeTicks(ticks, toUtc);
        }

        return ticks;
    }

    /// <summary>
    /// Fetches aggregates under the lock and then applies either the delayed-results filter or the
    /// live filter. Only the filtered bars are cached, and only when ShouldCacheAggregatePage
    /// approves them.
    /// </summary>
    public async Task<IReadOnlyList<MassiveAggregateBar>> GetLiveAggregateBarsAsync(
        string ticker,
        int multiplier,
        string timespan,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default,
        bool allowDelayedResults = true,
        bool allowEmptyDelayedResults = false)
    {
        var bars = await GetPagesWithLockAsync(
            CreateAggregateRequest(
                ticker,
                multiplier: multiplier,
                timespan: timespan,
                fromUtc: fromUtc,
                toUtc: toUtc,
                limit: 50000),
            None,
            cancellationToken).ConfigureAwait(false);
        var deliverable = allowDelayedResults
            ? DeliverableMassiveResults.ForDelayedRestAggregateBars(
                ticker,
                multiplier,
                timespan,
                bars,
                allowEmptyDelayedResults)
            : DeliverableMassiveResults.ForLiveRestAggregateBars(ticker, multiplier, timespan, bars);

        if (ShouldCacheAggregatePage(deliverable, allowEmptyDelayedResults))
        {
            // The cache entry is keyed by the caller's multiplier and the exact requested window,
            // unlike the fixed multiplier of 1 used by the history getters.
            await MassiveHistoryCache.WriteAggregatesAsync(
                    _cacheDirectory,
                    ticker,
                    timespan,
                    multiplier,
                    fromUtc,
                    toUtc,
                    deliverable,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return deliverable;
    }

    /// <summary>
    /// Raw quote ticks over the window are returned unfiltered.
    /// </summary>
    public Task<IReadOnlyList<MassiveQuoteTick>> GetQuoteTicksAsync(
        string ticker,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default)
    {
        return GetPagesWithLockAsync(
            CreateQuoteTickRequest(ticker, fromUtc, toUtc),
            element => MassiveQuoteTick.FromJson(element),
            cancellationToken);
    }

    /// <summary>
    /// Quote ticks are filtered to realtime backfill results, cut at toUtc, only while the setting
    /// requires realtime delivery; otherwise they are returned as fetched.
    /// </summary>
    public async Task<IReadOnlyList<MassiveQuoteTick>> GetLiveBackfillQuoteTicksAsync(
        string ticker,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default,
        bool allowEmptyDelayedResults = false)
    {
        var ticks = await GetPagesWithLockAsync(
            CreateQuoteTickRequest(ticker, fromUtc, toUtc),
            element => MassiveQuoteTick.FromJson(element),
            cancellationToken).ConfigureAwait(false);

        if (MassiveAppSettings.RequireRealtimeLiveDelivery)
        {
            ticks = DeliverableMassiveResults.ForRealtimeBackfillQuoteTicks(
                ticks,
                toUtc,
                allowEmptyDelayedResults);
        }

        return ticks;
    }

    /// <summary>
    /// Returns the tick with the greatest TimestampUtc from the backfill call; MaxBy keeps the
    /// first of any ties.
    /// </summary>
    public async Task<MassiveQuoteTick?> GetLatestLiveBackfillQuoteTickAsync(
        string ticker,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default,
        bool allowEmptyDelayedResults = false)
    {
        var ticks = await GetLiveBackfillQuoteTicksAsync(
            ticker,
            fromUtc,
            toUtc,
            cancellationToken,
            allowEmptyDelayedResults).ConfigureAwait(false);

        return ticks.MaxBy(tick => tick.TimestampUtc);
    }

    /// <summary>
    /// Same selection applied to trade ticks, passing the delayed-results flag through.
    /// </summary>
    public async Task<MassiveTradeTick?> GetLatestLiveTradeTickAsync(
        string ticker,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default,
        bool allowDelayedRestResults = false)
    {
        var ticks = await GetLiveTradeTicksAsync(
            ticker,
            fromUtc,
            toUtc,
            cancellationToken,
            allowDelayedRestResults).ConfigureAwait(false);

        return ticks.MaxBy(tick => tick.TimestampUtc);
    }

    /// <summary>
    /// Reads the last NBBO quote for the normalized ticker and returns null when none is present or
    /// when its timestamp is more than five minutes from the local clock.
    /// </summary>
    public async Task<MassiveQuoteTick?> GetLatestStockQuoteAsync(
        string ticker,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var normalized = NormalizeStockTicker(ticker);
        var request = BuildHttpRequest("https://api.massive.com/v2/last/nbbo/" + normalized);

        var document = await SendWithLockAsync(request, MassiveHttpTimeout.Fast, cancellationToken).ConfigureAwait(false);
        var root = document.Root;
        // The count check applies only when resultsCount is present and parses as an int; if it is
        // absent, the results property decides the outcome.
        if (root.TryGetProperty("resultsCount", out var resultsCount) && resultsCount.TryGetInt32(out var count) && count <= 0)
        {
            return null;
        }

        if (!root.TryGetProperty("results", out var results))
        {
            return null;
        }

        if (results.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var quote = MassiveQuoteTick.FromJson(results);
        var min = TimeSpan.FromMinutes(-5);
        var max = TimeSpan.FromMinutes(5);
        // For a quote that is six minutes old, delta is -6 minutes, below min, so null is
        // returned; a quote two minutes old passes.
        var delta = quote.TimestampUtc - DateTime.UtcNow;
        return delta < min || delta > max ? null : quote;
    }

    /// <summary>
    /// Asks for at most one active common stock with this CUSIP and returns the first active result
    /// that has a non-blank ticker, or null otherwise.
    /// </summary>
    public async Task<string?> GetActiveTickerByCusipAsync(
        string cusip,
        CancellationToken cancellationToken = default)
    {
        const string endpoint = "https://api.massive.com/v3/reference/tickers";
        var request = BuildHttpRequest(endpoint);

        request.QueryParameters.Add(new KeyValuePair<string, string?>("market", "stocks"));
        request.QueryParameters.Add(new KeyValuePair<string, string?>("type", "CS"));
        request.QueryParameters.Add(new KeyValuePair<string, string?>("cusip", cusip));
        request.QueryParameters.Add(new KeyValuePair<string, string?>("active", "true"));
        request.QueryParameters.Add(new KeyValuePair<string, string?>("limit", "1"));

        var document = await SendWithLockAsync(request, MassiveHttpTimeout.Fast, cancellationToken).ConfigureAwait(false);
        if (!document.Root.TryGetProperty("results", out var results))
        {
            return null;
        }

        if (results.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var result in results.EnumerateArray())
        {
            var details = MassiveTickerDetails.FromJson(result);
            if (!details.IsActive)
            {
                continue;
            }

            var ticker = details.Ticker;
            if (!string.IsNullOrWhiteSpace(ticker))
            {
                return ticker;
            }
        }

        return null;
    }

    /// <summary>
    /// Fetches one ticker's details and retries on HTTP 429 after 1, 2 and then 5 seconds. Other
    /// failures propagate at once, and a response with no results object yields null.
    /// </summary>
    public async Task<MassiveTickerDetails?> GetTickerDetailsAsync(
        string ticker,
        CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeStockTicker(ticker);
        var delays = new[] { 1000, 2000, 5000 };

        // With three delays there are four attempts. A 429 on attempt 3 fails the filter (3 < 3 is
        // false), so that exception propagates, and the return after the loop is never reached.
        for (var attempt = 0; attempt <= delays.Length; attempt++)
        {
            try
            {
                // A new request object is built on every attempt.
                var request = BuildHttpRequest("https://api.massive.com/v3/reference/tickers/" + normalized);
                var document = await SendWithLockAsync(request, MassiveHttpTimeout.Fast, cancellationToken).ConfigureAwait(false);

                if (document.Root.TryGetProperty("results", out var results)
                    && results.ValueKind == JsonValueKind.Object)
                {
                    return MassiveTickerDetails.FromJson(results);
                }

                return null;
            }
            catch (HttpRequestException exception) when (
                exception.StatusCode == HttpStatusCode.TooManyRequests
                && attempt < delays.Length)
            {
                await Task.Delay(delays[attempt], cancellationToken).ConfigureAwait(false);
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves a ticker through the repository after normalizing it. A blank input, a missed
    /// lookup or any failure other than cancellation returns null, while cancellation is rethrown
    /// to the caller.
    /// </summary>
    public async Task<string?> ResolveStockTickerReferenceAsync(
        string ticker,
        CancellationToken cancellationToken,
        bool includeInactive = false)
    {
        if (string.IsNullOrWhiteSpace(ticker))
        {
            return null;
        }

        var normalized = WELVORO.Core.Repositories.TickerRepository.Normalize(ticker);

        try
        {
            // The { } pattern matches only a non-null result, so a null lookup falls through to
            // the final return.
            if (await WELVORO.Core.Repositories.TickerRepository.TryGetAsync(
                        normalized,
                        includeInactive,
                        cancellationToken)
                    .ConfigureAwait(false) is { } option)
            {
                return option;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
        }

        return null;
    }
}
