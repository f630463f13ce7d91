using WELVORO.Api.Services.Screener;

namespace WELVORO.Api.Services.Notifications;

/// <summary>The factory's other half: the services it reads.</summary>
public sealed partial class StandaloneAlertDataSourceFactory
{
    public StandaloneAlertDataSourceFactory(LiveTradingService liveTradingService, StandaloneAlertMarketDataHub marketDataHub, ScreenerManager screenerManager)
    {
        this.liveTradingService = liveTradingService;
        this.marketDataHub = marketDataHub;
        this.screenerManager = screenerManager;
    }

    /// <summary>The account a connection trades, as a live account key: provider, paper or live, and account.</summary>
    private static string DescribeConnection(WELVORO.Core.LiveBroker.LiveVenueConnectionOptions options)
        => LiveAccountKey.Build(options.ProviderId, options.IsDemo,
            string.IsNullOrWhiteSpace(options.AccountCode) ? options.AccountId.ToString(System.Globalization.CultureInfo.InvariantCulture) : options.AccountCode);
}
