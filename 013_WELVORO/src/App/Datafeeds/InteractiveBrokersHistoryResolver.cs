/*
 * Decides whether an Interactive Brokers history request can be served, returning Ready or a
 * Blocked result with a reason. It filters by timeframe and asset class, then builds a connection
 * configuration from the current settings. It then opens a data service for a single archive-path
 * lookup and disposes it afterwards. Configuration errors and the listed lookup exception types
 * become Blocked results instead of propagating.
 */
using System;
using System.Collections.Immutable;
using System.Text;
using WELVORO.Api.Services;
using WELVORO.Core;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.InteractiveBrokers;
using Microsoft.Extensions.Logging;
using WalkForwardAudit;

namespace App.Datafeeds;

internal sealed class InteractiveBrokersHistoryResolver : FeedItem
{
    private readonly Func<WelvoroConfiguration> _getConfig;
    private readonly Func<InteractiveBrokersGatewayAuthService> _authServiceFactory;
    private readonly ILoggerFactory? _loggerFactory;

    public DataSourceResult ResolveHistoryStatus(HistoryRequest subscription)
    {
        var resolution = subscription.Resolution;
        // Only Minute and Daily pass; for example an hourly request is blocked here before any
        // configuration is read.
        if (resolution != Timeframe.Minute && resolution != Timeframe.Daily)
        {
            return DataSourceResult.Blocked(Localization.Messages.InteractiveBrokersResolutionUnsupported());
        }

        var cryptoOnly = subscription.FeedId == FeedIds.InteractiveBrokersCrypto;
        // Minute forex history is blocked on the general feed, but the crypto feed skips this
        // check.
        if (!cryptoOnly
            && subscription.Symbol.AssetClass == AssetClass.Forex
            && subscription.Resolution == Timeframe.Minute)
        {
            return DataSourceResult.Blocked(Localization.Messages.InteractiveBrokersMinuteHistoryUnsupported());
        }

        InteractiveBrokersConfiguration ibConfig;
        // The try covers both reading the settings and building the connection configuration, so
        // an InvalidOperationException from either becomes a Blocked message.
        try
        {
            var cfg = _getConfig().InteractiveBrokers;
            // A missing or invalid settings block is blocked before any client is created.
            if (cfg is null || !cfg.IsValid)
            {
                return DataSourceResult.Blocked("Interactive Brokers is not configured for FX/commodity access.");
            }

            ibConfig = BuildConnectionConfig(cfg, cryptoOnly);
        }
        catch (InvalidOperationException ex)
        {
            return DataSourceResult.Blocked($"IB configuration error: {ex.Message}");
        }

        // A new data service is created on every call, and the finally block below releases it.
        var client = new InteractiveBrokersDataService(
            ibConfig,
            _getConfig().DataFolder,
            null,
            null);

        try
        {
            var available = client.GetHistoryArchivePath(subscription.Symbol.Ticker, subscription.Resolution);
            // As with the other resolvers, Ready requires the archive path reported by the service
            // to equal the request's path.
            return PathHelper.PathsEqual(available, subscription.Path)
                ? DataSourceResult.Ready
                : DataSourceResult.Blocked(
                    $"Interactive Brokers did not return usable history for '{subscription.Symbol.Ticker}' and could not use vendor-cache fallback.");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            // Only argument, invalid-operation and not-supported exceptions are turned into this
            // message, and any other exception type propagates to the caller.
            var message = new System.Text.StringBuilder("Interactive Brokers is unavailable for this ");
            message.Append(subscription.Symbol.Ticker);
            message.Append(": ");
            message.Append(ex.Message);
            return DataSourceResult.Blocked(message.ToString());
        }
        finally
        {
            // Runs on every exit from the try, including the early Ready or Blocked returns.
            client?.Dispose();
        }
    }

    private static InteractiveBrokersConfiguration BuildConnectionConfig(
        InteractiveBrokersApiConfiguration apiConfig,
        bool cryptoOnly,
        LiveVenueConnectionOptions? venue = null)
    {
        // Each venue value overrides the matching setting when both the venue and that value are
        // non-null. With no venue, as in ResolveHistoryStatus, every value comes from the API
        // settings. The assembly path always comes from the settings, and the base URL fallback is
        // resolved from the settings' own demo flag even when the venue sets IsDemo.
        var ibConfig = new InteractiveBrokersConfiguration
        {
            ConnectionType = venue?.ConnectionType ?? apiConfig.ConnectionType,
            TwsHost = venue?.TwsHost ?? apiConfig.TwsHost,
            TwsPort = venue?.TwsPort ?? apiConfig.TwsPort,
            TwsClientId = venue?.TwsClientId ?? apiConfig.TwsClientId,
            TwsConnectTimeoutSeconds = venue?.TwsConnectTimeoutSeconds ?? apiConfig.TwsConnectTimeoutSeconds,
            TwsApiAssemblyPath = apiConfig.TwsApiAssemblyPath,
            BaseUrl = venue?.BaseUrl ?? apiConfig.ResolveBaseUrl(apiConfig.IsDemo),
            AccountCode = venue?.AccountCode ?? apiConfig.AccountCode,
            IsDemo = venue?.IsDemo ?? apiConfig.IsDemo,
            AccessToken = venue?.AccessToken ?? apiConfig.AccessToken,
            SessionCookie = venue?.SessionCookie ?? apiConfig.SessionCookie,
            CsrfToken = venue?.CsrfToken ?? apiConfig.CsrfToken,
            AllowInsecureTls = venue?.AllowInsecureTls ?? apiConfig.AllowInsecureTls,
            CryptoOnly = cryptoOnly
        };
        return ibConfig;
    }
}
