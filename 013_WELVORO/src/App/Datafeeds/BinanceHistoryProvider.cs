/*
 * Decides whether a Binance history request can be served, returning Ready or Indeterminate with a
 * localized reason. Checks run in order: ticks are refused, the account's configuration is
 * resolved, second bars are refused for one profile, and the profile taken from the configured
 * base URL must map to the same provider as the request's account.
 */
using WELVORO.Core.Configuration;
using WELVORO.Data.Loading;
using Localization;
using Microsoft.Extensions.Logging;
using WalkForwardAudit;

namespace App.Datafeeds;

internal sealed partial class BinanceHistoryProvider : FeedItem
{
    private readonly Func<WelvoroConfiguration> _configurationAccessor;
    private readonly ILoggerFactory _loggerFactory;

    public DataSourceResult ResolveSource(HistoryRequest request)
    {
        if (request.Resolution.IsTick)
            return DataSourceResult.Indeterminate(Messages.BinanceTicksUnsupported());

        BinanceApiConfiguration configuration;
        try
        {
            configuration = ResolveConfiguration(request);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Only argument and invalid-operation failures become an Indeterminate reason carrying
            // the exception message; any other exception reaches the caller.
            return DataSourceResult.Indeterminate(
                $"{Messages.BinanceAccountPrefix()}{request.AccountId}{Messages.BinanceAccountUnresolved()}{ex.Message}{Messages.SentenceEnd()}");
        }

        string profile = BinanceApiConfiguration.ProfileFromBaseUrl(configuration.ResolveBaseUrl());

        if (request.Resolution.IsSecond && profile == Messages.BinanceNoSecondBarsProfile())
            return DataSourceResult.Indeterminate(Messages.BinanceSecondBarsUnavailable());

        // Both sides go through GetBinanceProvider before an ordinal, case-sensitive comparison,
        // so differing raw strings still match when they map to one provider.
        if (string.Equals(
                CryptoDataPaths.GetBinanceProvider(profile),
                CryptoDataPaths.GetBinanceProvider(request.AccountId),
                StringComparison.Ordinal))
        {
            return DataSourceResult.Ready;
        }

        return DataSourceResult.Indeterminate(Messages.BinanceAccountPrefix() + profile + Messages.BinanceProviderMismatch());
    }
}
