using WELVORO.Api.Services.Screener;
using Validation;

namespace WELVORO.Api.Services.Notifications;

/// <summary>The services the factory reads.</summary>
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

    /// <summary>The instruments a market's broker lists whose names match the query, by name and id.</summary>
    public Task<IReadOnlyDictionary<string, long>> GetInstrumentsAsync(string market, string query, CancellationToken cancellationToken)
        => LoadSymbolsAsync(market, cancellationToken, query);

    /// <summary>The kind of source a market resolves to (<see cref="AlertChartSourceTypes"/>).</summary>
    public string GetSourceType(string market)
    {
        if (SimulationMarketResolver.TryParseMarket(market, out _, out _))
            return AlertChartSourceTypes.Simulation;
        var providerId = liveTradingService.ResolveConnectionOptions(market).ProviderId;
        return providerId == WELVORO.Core.LiveBroker.TradingVenueIds.CTrader ? AlertChartSourceTypes.CTrader
            : providerId == AlertChartSourceTypes.Massive ? AlertChartSourceTypes.Massive
            : AlertChartSourceTypes.Provider;
    }
}
