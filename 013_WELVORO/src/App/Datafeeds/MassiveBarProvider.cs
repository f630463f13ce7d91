/*
 * Checks, downloads and supplements Massive.com history for a request. `LoadHistory` rejects quote
 * ticks, validates that an API key resolves, and reports ready when the service's archive path
 * matches the request. `DownloadAsync` fetches bars for one symbol. `EnsureCorporateActionsAsync`
 * fetches corporate actions only when the local store does not already cover the range. The
 * service comes from `getService` on each call and may be null when Massive.com is not configured.
 */
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using WELVORO.Massive;
using Validation;
using WELVORO.Api.Services;
using WalkForwardAudit;

namespace App.Datafeeds;

internal sealed class MassiveBarProvider(Func<WelvoroConfiguration> getConfig, Func<MassiveDataService?> getService) : FeedItem
{
    public DataSourceResult LoadHistory(HistoryRequest instrument)
    {
        // Quote ticks are rejected before any key or service lookup.
        if (instrument.QuoteTicks)
            return DataSourceResult.Unsupported("Massive.com quote ticks are not supported. Use trade ticks for a complete tick archive.");
        try
        {
            // The key is resolved only to confirm that one is available, and the result is
            // discarded. A missing Massive section is checked with a default configuration.
            MassiveApiKeyResolver.Resolve(getConfig().Massive ?? new MassiveApiConfiguration());
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            return DataSourceResult.Unsupported("Save the Massive.com API key in WELVORO settings and verify that its plan includes the requested ticks, minutes, market data, and corporate actions.");
        }

        var service = getService();
        // A missing service gives the same advice as an unresolvable key.
        if (service is null)
            return DataSourceResult.Unsupported("Save the Massive.com API key in WELVORO settings and verify that its plan includes the requested ticks, minutes, market data, and corporate actions.");

        try
        {
            // For tick resolution, a request that targets the symbol's archive directory under the
            // data folder also counts as ready, as well as an exact archive path match.
            var archivePath = service.GetHistoryArchivePath(instrument.Symbol.Ticker, instrument.Resolution);
            var resolution = instrument.Resolution;
            return PathHelper.PathsEqual(archivePath, instrument.Path)
                ? DataSourceResult.Ready
                : resolution.IsTick && PathHelper.PathsEqual(ArchiveRecords.BuildDirectoryPath(getConfig().DataFolder, instrument.Symbol.Ticker), instrument.Path)
                    ? DataSourceResult.Ready
                    : DataSourceResult.Unsupported($"Massive.com cannot yet download this HMAX archive for {instrument.Symbol.Ticker}.");
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // Argument or state errors raised while building paths become an Unsupported result
            // carrying the exception message.
            return DataSourceResult.Unsupported($"Massive.com cannot download {instrument.Symbol.Ticker}: {exception.Message}");
        }
    }

    public async Task<long> DownloadAsync(string symbol, Timeframe resolution, DateTime fromUtc, DateTime toUtc, HistoryRequest instrument, CancellationToken cancellationToken)
    {
        // Here, unlike in `LoadHistory`, a missing service throws.
        var service = getService() ?? throw new InvalidOperationException("Massive.com is not configured.");
        // Resolution comes from the `resolution` parameter. Corporate actions are not refreshed
        // here because `EnsureCorporateActionsAsync` fetches them separately.
        var result = await service.DownloadAsync(new MassiveDownloadRequest
        {
            Symbols = [instrument.Symbol.Ticker],
            Resolution = MassiveDataService.ToDownloadResolution(resolution),
            FromDate = fromUtc,
            ToDate = toUtc,
            ResumeIfPossible = true,
            RefreshCorporateActions = false,
            MaxDegreeOfParallelism = 1
        }, progress: null, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Errors are joined with newlines into one exception.
        if (!result.Success)
            throw new InvalidOperationException(PathHelper.Join(result.Errors, Environment.NewLine));
        return result.TotalBars;
    }

    public async Task EnsureCorporateActionsAsync(string symbol, DateTime fromUtc, DateTime toUtc, string feed, DateTime? cutoff, CancellationToken cancellationToken)
    {
        // The start time is converted to a trading date, which is used both for the coverage check
        // and for the fetch.
        var tradingRange = MassiveCorporateActionsStore.TradingDate(fromUtc);
        var store = new MassiveCorporateActionsStore(getConfig().DataFolder);
        // When the local store already covers the range, this returns without needing a configured
        // service.
        if (store.CoversRange(symbol, tradingRange, toUtc, feed, cutoff))
            return;
        var service = getService() ?? throw new InvalidOperationException("Massive.com is not configured.");
        await service.EnsureCorporateActionsAsync(symbol, tradingRange, toUtc, feed, cancellationToken, cutoff).ConfigureAwait(false);
    }
}
