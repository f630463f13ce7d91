using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Api.Services;

/// <summary>
/// The members that pieces .35, .37, .38, .40-.43, .45-.47, .50 and .52 call and that no file
/// declares, written from those calls.
/// </summary>
public sealed partial class LiveTradingService
{
    // ---- quotes (piece .50) ----

    /// <summary>A buy is priced at the ask, a sell at the bid; any other side at the mid.</summary>
    private static decimal SelectSidePrice(string side, decimal bid, decimal ask)
    {
        if (string.Equals(side, nameof(OrderDirection.Buy), StringComparison.OrdinalIgnoreCase))
            return ask;
        if (string.Equals(side, nameof(OrderDirection.Sell), StringComparison.OrdinalIgnoreCase))
            return bid;
        return (bid + ask) / 2m;
    }

    /// <summary>
    /// A spot is accepted unless it is older than the last one the session accepted; a timestamp
    /// of zero or less is never accepted.
    /// </summary>
    private static bool IsSpotTimestampAccepted(LiveSessionEntry session, long symbolId, long timestamp)
    {
        if (timestamp <= 0)
            return false;
        DateTime observedUtc = DateTimeOffset.FromUnixTimeMilliseconds(timestamp).UtcDateTime;
        return session.LastAcceptedSpotTimestampUtc is not DateTime lastAccepted || observedUtc >= lastAccepted;
    }

    /// <summary>A shared spot is fresh when it has a timestamp that was accepted and the session's live input is not stale.</summary>
    private static bool IsSharedSpotFresh(LiveSessionEntry session, long? timestamp, bool accepted)
        => timestamp.HasValue && accepted && !session.IsLiveInputStale;

    /// <summary>
    /// The connection options for venueId: the request's broker options when they name it,
    /// else the fallback, else bare options naming the venue.
    /// </summary>
    private static LiveVenueConnectionOptions ResolveVenueOptions(LiveSessionStartRequest request, string? venueId, LiveVenueConnectionOptions? fallback)
    {
        LiveVenueConnectionOptions? requested = request?.BrokerVenueOptions;
        if (requested is not null && (string.IsNullOrWhiteSpace(venueId) || string.Equals(requested.ProviderId, venueId, StringComparison.OrdinalIgnoreCase)))
            return requested;
        return fallback ?? new LiveVenueConnectionOptions { ProviderId = venueId ?? string.Empty };
    }

    /// <summary>Subscribes the session's symbol again, so the venue sends a current spot.</summary>
    private static async Task RefreshBrokerQuoteAsync(LiveSessionEntry session, CancellationToken cancellationToken)
    {
        ILiveBrokerClient client = session.MarketDataClient ?? session.BrokerClient;
        await client.SubscribeSpotsAsync(new[] { session.BrokerSymbolId }, true, cancellationToken).ConfigureAwait(false);
    }

    // ---- data loaders (piece .52) ----

    /// <summary>The adjustment modes of the Alpaca stock history that the loader choice reads.</summary>
    private static class HistoricalAdjustmentModes
    {
        public const string Raw = "raw";
    }

    /// <summary>A blank mode is raw; any other is trimmed and lower-cased.</summary>
    private static string ResolveAlpacaHistoricalAdjustment(string? historicalAdjustmentMode)
        => string.IsNullOrWhiteSpace(historicalAdjustmentMode)
            ? HistoricalAdjustmentModes.Raw
            : historicalAdjustmentMode.Trim().ToLowerInvariant();

    /// <summary>
    /// Alpaca stock bars for an adjusted mode: the market folders that the Alpaca data sync fills
    /// for the options' feed, read as closed bars only.
    /// </summary>
    private IDataLoader CreateRealTimeAlpacaStockMarketDataLoader(LiveVenueConnectionOptions options, string adjustment, bool closedBarsOnly)
        => new EquityDataLoader(
            TradingConfiguration.DataFolder,
            null,
            TradingVenueDataPaths.ResolveEquityMarketFolders(
                TradingVenueIds.Alpaca,
                TradingConfiguration.DataFolder,
                options.MarketDataFeed ?? TradingConfiguration.Alpaca?.DefaultMarketDataFeed));

    /// <summary>The futures venues read their contract's files as they are; no roll stitching stands in this build.</summary>
    private static IDataLoader WrapFuturesDataLoader(LiveVenueConnectionOptions options, IDataLoader loader) => loader;

    /// <summary>The data subfolder of a fallback venue: its credential profile, else its provider id.</summary>
    private static string ResolveCredentialProfileName(LiveVenueConnectionOptions options)
        => string.IsNullOrWhiteSpace(options.ProfileId) ? options.ProviderId : options.ProfileId;

    /// <summary>The Binance history folder of the options' endpoint: testnet for the paper endpoint, else global.</summary>
    private static string ResolveBinanceHistoricalMarket(LiveVenueConnectionOptions options)
    {
        string profile = BinanceApiConfiguration.ProfileFromBaseUrl(new BinanceApiConfiguration().ResolveBaseUrl(options.IsDemo, options.BaseUrl));
        return CryptoDataPaths.GetBinanceProvider(profile == "paper" ? "testnet" : "global");
    }
}
