/*
 * Maps a market string to a source key and loads an account's symbol-to-id table. Both methods
 * resolve connection options through the live trading service. Symbol loading borrows a client
 * from the market data hub, and the using scope releases it when the call ends, including on
 * exceptions.
 */
using WELVORO.Api.Services.Screener;
using WELVORO.Core.LiveBroker;
using Localization;
using Validation;

namespace WELVORO.Api.Services.Notifications;

public sealed partial class StandaloneAlertDataSourceFactory
{
    private LiveTradingService liveTradingService;
    private StandaloneAlertMarketDataHub marketDataHub;
    private ScreenerManager screenerManager;

    internal string ResolveSourceKey(string market)
    {
        // Plain and seeded simulation markets both collapse to one key, so the seed never
        // distinguishes sources.
        if (SimulationMarketResolver.TryParseMarket(market, out _, out _))
        {
            return Messages.SimulationMarket();
        }

        WELVORO.Core.LiveBroker.LiveVenueConnectionOptions options = liveTradingService.ResolveConnectionOptions(market);
        string providerId = options.ProviderId;

        // Both account providers share one prefix, so the same account id through either provider
        // yields the same key.
        if (providerId == Messages.AccountSourceProvider() || providerId == Messages.AlternateAccountSourceProvider())
        {
            return $"{Messages.AccountSourcePrefix()}{options.AccountId}";
        }

        if (providerId == Messages.QualifiedSourceProvider())
        {
            return Messages.QualifiedSourcePrefix() + DescribeConnection(options);
        }

        if (providerId == "massive")
        {
            return "massive";
        }

        return options.ProviderId;
    }

    internal async Task<IReadOnlyDictionary<string, long>> LoadSymbolsAsync(
        string accountKey,
        CancellationToken cancellationToken,
        string? symbolName)
    {
        WELVORO.Core.LiveBroker.LiveVenueConnectionOptions options = liveTradingService.ResolveConnectionOptions(accountKey);
        using StandaloneAlertMarketDataHub.SubscriptionReleaser subscription =
            await marketDataHub.AcquireAsync(options, cancellationToken).ConfigureAwait(false);

        IReadOnlyDictionary<string, long> symbols =
            await subscription.Client.LoadSymbolsAsync(cancellationToken).ConfigureAwait(false);
        // A non-empty full table is returned as it is. An empty one falls through to a lookup by
        // the given name.
        if (symbols.Count > 0)
        {
            return symbols;
        }

        if (!string.IsNullOrWhiteSpace(symbolName))
        {
            long? symbolId = await subscription.Client.GetSymbolIdAsync(symbolName.Trim(), cancellationToken).ConfigureAwait(false);
            if (symbolId.HasValue)
            {
                // The key is trimmed and upper-cased, so " eurusd " is stored as "EURUSD".
                return new Dictionary<string, long>
                {
                    [symbolName.Trim().ToUpperInvariant()] = symbolId.GetValueOrDefault()
                };
            }
        }

        // No symbols together with a blank or unknown name gives an empty dictionary rather than
        // null.
        return new Dictionary<string, long>();
    }
}
