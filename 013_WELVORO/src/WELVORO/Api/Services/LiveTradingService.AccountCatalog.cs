namespace WELVORO.Api.Services;

/// <summary>What the host's factory (CreateLiveTradingService) hands the live service.</summary>
public sealed partial class LiveTradingService
{
    /// <summary>The broker account catalog that lists the cTrader accounts.</summary>
    public LiveBrokerAccountCatalogService? CTraderAccountCatalog { get; init; }

    /// <summary>A cTrader account's currency and balance as the catalog last loaded them (account id, demo flag), or null.</summary>
    public Func<long, bool, (string, decimal?)?>? CachedCTraderAccountBalanceLookup { get; init; }
}
