using Microsoft.Extensions.Options;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;

namespace Validation;

/// <summary>
/// The screener stream feeds a chart source can start from: the markets with local bars, the
/// signed-in cTrader accounts and the enabled screener venues, with the default mark and depth venues.
/// </summary>
internal static class ScreenerStreamFeedCatalog
{
    public static async Task<ScreenerFeedCatalogResponse> ListAsync(
        IOptions<WelvoroConfiguration> settings,
        TradingVenueCatalogService venueCatalog,
        LiveTradingService liveTrading,
        LiveBrokerAccountCatalogService brokerAccounts,
        CancellationToken cancellationToken)
    {
        var configuration = settings.Value;
        var accounts = await ScreenerFeedAssembler.GetCTraderScreenerSourcesAsync(brokerAccounts, cancellationToken, account => new ScreenerFeedEntry
        {
            Market = LiveAccountKey.Build(TradingVenueIds.CTrader, account.IsDemo, account.AccountId!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            Label = $"cTrader {(account.IsDemo ? "Demo" : "Live")} #{account.AccountId}",
            ProviderId = TradingVenueIds.CTrader,
            AssetClass = "forex",
        }).ConfigureAwait(false);
        return new ScreenerFeedCatalogResponse
        {
            Feeds = ScreenerFeedAssembler.BuildFeedEntries(configuration, venueCatalog.GetCatalog(), accounts),
            DefaultMarkVenueIds = venueCatalog.GetDefaultMarkVenueIds(configuration),
            DefaultDepthVenueIds = venueCatalog.GetDefaultDepthVenueIds(configuration),
        };
    }
}
