/*
 * Checks and downloads historical bars from Alpaca for a history request. `LoadBars` reports the
 * request as ready only when the archive path the Alpaca data service would write matches the
 * requested path. `DownloadAsync` then fills that archive. Both build their API configuration
 * through `TryCreateHistoryConfig`, which resolves settings and credentials through the supplied
 * delegates on every call, so later changes are picked up.
 */
using WELVORO.Alpaca;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Core.Security;
using App.Conversion;
using Microsoft.Extensions.Logging;
using WalkForwardAudit;
using WelvoroFeedIds = WELVORO.Core.LiveBroker.TradingVenueIds;

namespace App.Datafeeds;

internal sealed partial class AlpacaBarProvider(Func<WelvoroConfiguration> getConfig, Func<IBrokerCredentialService> getCredentials, ILoggerFactory logger) : FeedItem
{
    public DataSourceResult LoadBars(HistoryRequest instrument)
    {
        var feedLabel = NormalizeFeedLabel(instrument.FeedId);
        // Second-resolution requests are turned away before any credentials are resolved.
        if (instrument.Resolution.IsSecond)
            return DataSourceResult.Unsupported($"{feedLabel} does not provide second historical bars. Use Massive.com or another provider for this instrument.");
        // A configuration failure becomes an Unsupported result carrying the same message that
        // `DownloadAsync` would throw.
        if (!TryCreateHistoryConfig(instrument, out var configuration, out var error))
            return DataSourceResult.Unsupported(error!);
        using var service = new AlpacaDataService(configuration!, getConfig().DataFolder);
        // The service is asked where it would store this ticker and timeframe; any mismatch with
        // the requested path means Alpaca cannot produce that archive.
        return PathHelper.PathsEqual(service.GetHistoryArchivePath(instrument.Symbol.Ticker, ToAlpacaTimeframe(instrument)), instrument.Path) ? DataSourceResult.Ready : DataSourceResult.Unsupported($"{feedLabel} could not produce this HMAX archive for {instrument.Symbol.Ticker}.");
    }

    private bool TryCreateHistoryConfig(HistoryRequest instrument, out AlpacaApiConfiguration? configuration, out string? error)
    {
        var feedLabel = NormalizeFeedLabel(instrument.FeedId);
        try
        {
            // The crypto flag is true only when the feed id equals the Alpaca crypto venue id.
            configuration = BrokerConnectionFactory.ResolveAlpacaConfiguration(getConfig(), getCredentials(), instrument.FeedId == WelvoroFeedIds.AlpacaCrypto, true, null, null);
            // A market data feed override applies only to stock configurations and only when the
            // request names a non-blank feed, which is normalized first.
            if (!configuration.UseCrypto && !string.IsNullOrWhiteSpace(instrument.MarketDataFeed))
                configuration.DefaultMarketDataFeed = AlpacaStockFeeds.Normalize(instrument.MarketDataFeed);
            // Missing key or secret is reported as an error message rather than thrown.
            if (!configuration.IsValid)
            {
                error = $"{feedLabel} requires an API key and secret for historical data. Sign in to connect History, or save a separate data key in Settings, Alpaca API.";
                return false;
            }
            error = null;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Only these four exception types become an error result; any other exception reaches
            // the caller.
            configuration = null;
            error = $"{feedLabel} authorization is unavailable: {exception.Message}";
            return false;
        }
    }

    public async Task<long> DownloadAsync(string symbol, Timeframe resolution, DateTime fromUtc, DateTime toUtc, HistoryRequest instrument, CancellationToken cancellationToken)
    {
        // The configuration error is rethrown here, so callers should check `LoadBars` first.
        if (!TryCreateHistoryConfig(instrument, out var configuration, out var error))
            throw new InvalidOperationException(error);
        using var service = new AlpacaDataService(configuration!, getConfig().DataFolder, loggerFactory: null);
        // Ticker and timeframe come from the request object, not from the `symbol` and
        // `resolution` parameters, and one symbol is fetched with resume enabled.
        var result = await service.DownloadAsync(new AlpacaDownloadRequest
        {
            AssetClass = instrument.FeedId == WelvoroFeedIds.AlpacaCrypto ? AssetClass.Crypto : AssetClass.Equity,
            Symbols = [instrument.Symbol.Ticker],
            Resolution = ToAlpacaTimeframe(instrument),
            FromDate = fromUtc,
            ToDate = toUtc,
            ResumeIfPossible = true,
            MaxDegreeOfParallelism = 1
        }, cancellationToken).ConfigureAwait(false);
        // All reported errors are joined with newlines into a single exception message.
        if (!result.Success)
            throw new InvalidOperationException(PathHelper.Join(result.Errors, Environment.NewLine));
        return result.TotalBars;
    }
}
