/*
 * Loads historical bars for one symbol and time frame from Interactive Brokers into a local
 * archive and returns how many bars were loaded. The work runs under an in-process lock keyed by
 * the data folder and a cross-process file lock. Requests whose UTC range is already recorded as
 * covered return without contacting the broker. Otherwise the bars are downloaded or fetched and
 * imported, and coverage is recorded with the earlier receipts. Crypto imports go to a temporary
 * archive, which is published on success and deleted in the finally block if still present.
 */
using WELVORO.Core.Concurrency;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Google.Protobuf;
using OpenAPI.Net;
using Trading;
using Symbol = WELVORO.Core.Models.Symbol;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersDataService : IDisposable
{
    /// <summary>
    /// Returns 0 when the computed range is empty, the range is already covered, or the broker
    /// returns no bars; otherwise it returns the downloaded or fetched bar count.
    /// </summary>
    public async Task<long> LoadBarsToDuckDbAsync(
        string symbolText,
        Timeframe resolution,
        DateTime fromDateUtc,
        DateTime toDateUtc,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        if (toDateUtc < fromDateUtc)
        {
            throw new ArgumentOutOfRangeException(
                nameof(toDateUtc),
                toDateUtc,
                "The end of the requested range precedes its start.");
        }

        // Only minute and daily bars are accepted, and other time frames throw before any lock is
        // taken.
        if (resolution != Timeframe.Minute && resolution != Timeframe.Daily)
        {
            throw new InvalidOperationException(
                $"Interactive Brokers historical data supports minute and daily bars only, not {resolution}.");
        }

        // The full path is used as the key, so two spellings of the same folder share one
        // in-process lock; the file lock then serializes with other processes.
        using var archiveScope = await archiveLocks.AcquireAsync(Path.GetFullPath(dataFolder), cancellationToken)
            .ConfigureAwait(false);
        using var dataLock = await CrossProcessFileLock.AcquireAsync(
            Path.Combine(dataFolder, ".history-data.lock"),
            "IBKR historical data session",
            cancellationToken).ConfigureAwait(false);

        // For a crypto symbol in a configuration that is not crypto-only, the broker route is
        // resolved and cached under the normalized instrument before the archive path is computed
        // and the route is validated.
        if (!configuration.CryptoOnly && ParseSymbol(symbolText).AssetClass == AssetClass.Crypto)
        {
            if (!await ConnectAsync(cancellationToken))
            {
                throw new InvalidOperationException("Unable to connect to Interactive Brokers.");
            }

            var route = await client.ResolveMarketDataRouteAsync(symbolText, cancellationToken).ConfigureAwait(false);
            routeCache[NormalizeInstrument(symbolText)] = route;
        }

        // The range comes from GetUtcRange for this resolution and can be inverted even when the
        // inputs are not, in which case nothing is loaded.
        var (rangeStart, rangeEnd) = GetUtcRange(fromDateUtc, toDateUtc, resolution);

        if (rangeEnd < rangeStart)
        {
            return 0;
        }

        var historyArchivePath = GetHistoryArchivePath(symbolText, resolution);
        var historyCoverageIdentity = GetHistoryCoverageIdentity(symbolText, resolution);
        await ValidateArchiveRouteAsync(symbolText, historyArchivePath, cancellationToken).ConfigureAwait(false);
        VerifySourceManifest(symbolText, historyArchivePath);

        if (MarketDataCoverage.Covers(historyArchivePath, historyCoverageIdentity, rangeStart, rangeEnd))
        {
            return 0;
        }

        // These earlier receipts are passed to each later coverage-recording or publishing call.
        var receipts = MarketDataCoverage.Read(historyArchivePath, historyCoverageIdentity);

        if (!await ConnectAsync(cancellationToken))
        {
            throw new InvalidOperationException("Unable to connect to Interactive Brokers.");
        }

        // Crypto-only configurations hand the whole download to DownloadHistoryInternalAsync with
        // the raw dates, then record the computed range with that method's count.
        if (configuration.CryptoOnly)
        {
            var downloadedCount = await DownloadHistoryInternalAsync(
                symbolText,
                resolution,
                fromDateUtc,
                toDateUtc,
                cancellationToken).ConfigureAwait(false);

            await MarketDataCoverage.RecordCompletedQueryAsync(
                historyArchivePath,
                historyCoverageIdentity,
                rangeStart,
                rangeEnd,
                downloadedCount,
                cancellationToken,
                receipts).ConfigureAwait(false);

            return downloadedCount;
        }

        var symbol = NormalizeSymbol(symbolText);
        var symbolId = await client.GetSymbolIdAsync(symbol, cancellationToken);

        // A missing or non-positive id counts as an unknown symbol.
        if (!symbolId.HasValue || symbolId.Value <= 0)
        {
            throw new InvalidOperationException($"Symbol not found: {symbol}.");
        }

        var lightSymbol = await client.GetSymbolDetailsAsync(symbolId.Value, cancellationToken)
                       ?? throw new InvalidOperationException($"Symbol details not found: {symbol}.");
        var instrument = ParseSymbol(symbol);

        // Minute equity requests are rejected only after the connection and the symbol lookup have
        // happened.
        if (resolution == Timeframe.Minute && instrument.AssetClass == AssetClass.Equity)
        {
            throw new NotSupportedException(
                $"Minute history from Interactive Brokers is not supported for {instrument}.");
        }

        var bars = await FetchHistoryBarsAsync(
            symbolId.Value,
            lightSymbol,
            resolution,
            fromDateUtc,
            toDateUtc,
            cancellationToken);

        // An empty result is still recorded as a completed query with zero bars, so the range
        // counts as covered, and the history is refreshed.
        if (bars.Count == 0)
        {
            await MarketDataCoverage.RecordCompletedQueryAsync(
                historyArchivePath,
                historyCoverageIdentity,
                rangeStart,
                rangeEnd,
                0,
                cancellationToken,
                receipts).ConfigureAwait(false);
            await RefreshHistoryAsync(symbolText, cancellationToken).ConfigureAwait(false);

            return 0;
        }

        // Only crypto imports get a temporary archive, whose unique suffix comes from a GUID
        // formatted as 32 hex digits.
        string? tempHistoryArchivePath = instrument.AssetClass == AssetClass.Crypto
            ? $"{historyArchivePath}.tmp-{Guid.NewGuid():N}"
            : null;

        var importer = new HistoricalBarImporter(
            dataFolder,
            instrument.AssetClass == AssetClass.Crypto ? "crypto" : "ibkr",
            tempHistoryArchivePath);
        var partitionKey = importer.BuildPartitionKey(instrument, resolution);

        using var partitionScope = await historyLocks.AcquireAsync(partitionKey, cancellationToken).ConfigureAwait(false);
        using var archiveLock = await CrossProcessFileLock.AcquireAsync(
            Path.Combine(dataFolder, ".history-data.lock"),
            $"IBKR historical data archive {partitionKey}",
            cancellationToken).ConfigureAwait(false);

        // The manifest is checked again now that the partition locks are held, before any import
        // writes.
        VerifySourceManifest(symbolText, historyArchivePath);

        try
        {
            // Daily bars of any class use ImportBarsAsync, minute crypto uses
            // ImportBarsAfterCheckAsync, and the remaining minute instruments, which are never
            // equities by this point, use ImportBarsForSymbolAsync with 0m.
            if (resolution == Timeframe.Daily)
            {
                await importer.ImportBarsAsync(instrument, bars, cancellationToken);
            }
            else if (instrument.AssetClass == AssetClass.Crypto)
            {
                await importer.ImportBarsAfterCheckAsync(instrument, bars, cancellationToken);
            }
            else
            {
                await importer.ImportBarsForSymbolAsync(instrument, bars, 0m, cancellationToken);
            }

            // The crypto temporary archive is published together with its coverage record; other
            // classes record coverage in place and refresh history.
            if (tempHistoryArchivePath is not null)
            {
                await PublishHistoryArchiveAsync(
                    tempHistoryArchivePath,
                    symbolText,
                    historyArchivePath,
                    historyCoverageIdentity,
                    rangeStart,
                    rangeEnd,
                    bars.Count,
                    receipts,
                    cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await MarketDataCoverage.RecordCompletedQueryAsync(
                    historyArchivePath,
                    historyCoverageIdentity,
                    rangeStart,
                    rangeEnd,
                    bars.Count,
                    cancellationToken,
                    receipts).ConfigureAwait(false);
                await RefreshHistoryAsync(symbolText, cancellationToken).ConfigureAwait(false);
            }

            return bars.Count;
        }
        finally
        {
            // This runs after success or failure and removes a leftover temporary file unless a
            // ".legacy" file exists beside the archive.
            if (tempHistoryArchivePath is not null
                && !File.Exists($"{historyArchivePath}.legacy")
                && File.Exists(tempHistoryArchivePath))
            {
                File.Delete(tempHistoryArchivePath);
            }
        }
    }
}
