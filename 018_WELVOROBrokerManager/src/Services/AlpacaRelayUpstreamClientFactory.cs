/*
 * Builds relay upstream clients from connect requests and reuses Alpaca connections between
 * requests with matching credentials. Create turns the request into a configuration and hashes
 * credential material into two keys, one for trading and one for market data. Under
 * sharedLeaseLock it reuses or creates a SharedAlpacaStream and a ClientLease for those keys, then
 * takes a reference on each. Every lease is created with a callback into this factory, which
 * disposes it and drops it from its dictionary once its reference count is zero. The request's
 * crypto setting chooses between the crypto client and the general client.
 */
using System.Security.Cryptography;
using System.Text;
using WELVORO.Alpaca;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed class AlpacaRelayUpstreamClientFactory : IRelayUpstreamClientFactory
{
    /// <summary>
    /// Separates the fields hashed into lease keys: key "ab" with secret "c" and key "a" with
    /// secret "bc" give different material.
    /// </summary>
    private const char CredentialSeparator = '\u001f';

    private readonly ILoggerFactory loggerFactory;
    /// <summary>
    /// Guards both dictionaries and the reference-taking in Create; both idle-disposal callbacks
    /// take the same lock.
    /// </summary>
    private readonly object sharedLeaseLock = new();
    /// <summary>
    /// Keys are hex SHA-256 digests, so API keys and secrets never appear as plain text in these
    /// dictionaries.
    /// </summary>
    private readonly Dictionary<string, SharedAlpacaStream> marketDataLeases = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ClientLease> tradingLeases = new(StringComparer.Ordinal);
    private readonly string dataFolder;
    private readonly Func<AlpacaApiConfiguration, AlpacaClient> clientFactory;

    public AlpacaRelayUpstreamClientFactory(ILoggerFactory loggerFactory, string? dataFolder = null)
        : this(loggerFactory, dataFolder, null)
    {
    }

    internal AlpacaRelayUpstreamClientFactory(
        ILoggerFactory loggerFactory,
        string? dataFolder,
        Func<AlpacaApiConfiguration, AlpacaClient>? clientFactory)
    {
        this.loggerFactory = loggerFactory;
        // A blank or whitespace folder falls back to the current working directory at construction
        // time.
        this.dataFolder = string.IsNullOrWhiteSpace(dataFolder)
            ? Directory.GetCurrentDirectory()
            : dataFolder;
        // The default builds a real AlpacaClient using the folder after that fallback; the
        // internal constructor accepts a replacement.
        this.clientFactory = clientFactory ?? (configuration => new AlpacaClient(
            configuration,
            this.dataFolder,
            this.loggerFactory));
    }

    public IRelayUpstreamClient Create(LiveBrokerConnectRequest request)
    {
        var configuration = CreateConfiguration(request);
        // Market data uses the same configuration as trading; the second name only marks which
        // side's hash and lease it feeds.
        var marketDataConfiguration = configuration;

        // The trading key also covers crypto or equity, paper or live, and the trading URLs, so
        // one API key used for paper and live gets two trading clients but can share a market-data
        // stream.
        var tradingCredentialHash = TradingCredentialHash(configuration, request.IsDemo);
        var marketDataCredentialHash = CredentialHash(marketDataConfiguration);
        // The normalized REST base URL is not part of the market-data key; it is checked against
        // an existing stream instead.
        var normalizedMarketDataBaseUrl = AlpacaApiConfiguration.NormalizeMarketDataBaseUrl(
            marketDataConfiguration.ResolveMarketDataBaseUrl());
        // True only when this call built the stream, so a later failure disposes just that one and
        // never a stream other clients share.
        var disposeMarketDataOnFailure = false;

        SharedAlpacaStream marketDataLease;
        ClientLease tradingLease;
        lock (sharedLeaseLock)
        {
            if (!marketDataLeases.TryGetValue(marketDataCredentialHash, out marketDataLease!))
            {
                marketDataLease = new SharedAlpacaStream(
                    clientFactory(marketDataConfiguration),
                    normalizedMarketDataBaseUrl,
                    () => DisposeMarketDataLeaseIfIdle(marketDataCredentialHash),
                    loggerFactory.CreateLogger<SharedAlpacaStream>());
                disposeMarketDataOnFailure = true;
            }
            else if (!string.Equals(
                    marketDataLease.MarketDataBaseUrl,
                    normalizedMarketDataBaseUrl,
                    StringComparison.Ordinal))
            {
                // Requests with the same key, secret, websocket URL and feed but a different REST
                // base URL cannot share one stream, so the second request fails instead of using
                // the first one's URL.
                throw new InvalidOperationException(
                    $"The Alpaca market data connection for websocket '{marketDataConfiguration.ResolveMarketDataWebSocketUrl()}' " +
                    $"and feed '{marketDataConfiguration.ResolveMarketDataFeed()}' is already shared with base URL " +
                    $"'{marketDataLease.MarketDataBaseUrl}', which differs from the requested base URL '{normalizedMarketDataBaseUrl}'.");
            }

            try
            {
                if (!tradingLeases.TryGetValue(tradingCredentialHash, out tradingLease!))
                {
                    tradingLease = new ClientLease(
                        clientFactory(configuration),
                        () => DisposeTradingLeaseIfIdle(tradingCredentialHash));
                }
            }
            catch
            {
                // The new stream is not registered yet, so nothing else can release it.
                if (disposeMarketDataOnFailure)
                {
                    marketDataLease.Dispose();
                }

                throw;
            }

            // A new stream is registered only after the trading side has succeeded.
            if (disposeMarketDataOnFailure)
            {
                marketDataLeases[marketDataCredentialHash] = marketDataLease;
            }

            tradingLeases[tradingCredentialHash] = tradingLease;
            // References are taken inside the lock, so an idle callback, which checks the count
            // under the same lock, cannot dispose a lease that was just handed out.
            marketDataLease.AddLease();
            tradingLease.Retain();
        }

        // The crypto client gets no extended-hours or resize-protection argument; its base is
        // built with extended hours off.
        if (configuration.UseCrypto)
        {
            return new AlpacaCryptoRelayUpstreamClient(
                tradingLease,
                marketDataLease,
                loggerFactory.CreateLogger<AlpacaRelayUpstreamClient>());
        }

        // UseCrypto is always false at this point, so resize protection is dropped only for
        // market-data-only requests.
        return new AlpacaRelayUpstreamClient(
            tradingLease,
            marketDataLease,
            request.EnableExtendedHours,
            loggerFactory.CreateLogger<AlpacaRelayUpstreamClient>(),
            configuration.UseCrypto || request.MarketDataOnly
                ? null
                : request.ResizeProtectionAfterOutsideTrade);
    }

    /// <summary>
    /// Venue defaults come from ForVenue; each URL and feed is resolved from the request's override
    /// or that default. Each resolved value is copied into both the live and paper fields, so later
    /// parameterless Resolve calls return it whatever the mode.
    /// </summary>
    private static AlpacaApiConfiguration CreateConfiguration(LiveBrokerConnectRequest request)
    {
        var configuration = new AlpacaApiConfiguration().ForVenue(request.ProviderId);
        var baseUrl = configuration.ResolveTradingBaseUrl(request.IsDemo, request.BaseUrl);
        var webSocketUrl = configuration.ResolveTradingWebSocketUrl(request.IsDemo, request.WebSocketUrl);
        var marketDataBaseUrl = configuration.ResolveMarketDataBaseUrl(request.MarketDataBaseUrl);
        // Resolved before the websocket URL, which depends on the feed.
        var marketDataFeed = configuration.ResolveMarketDataFeed(request.IsDemo, request.MarketDataFeed);
        var marketDataWebSocketUrl = configuration.ResolveMarketDataWebSocketUrl(
            request.IsDemo,
            marketDataFeed,
            request.MarketDataWebSocketUrl);

        // Key and secret are trimmed, so whitespace around them does not create separate leases.
        return new AlpacaApiConfiguration
        {
            UseCrypto = configuration.UseCrypto,
            CryptoMarketDataWebSocketUrl = marketDataWebSocketUrl,
            ApiKey = request.ApiKey?.Trim(),
            ApiSecret = request.ApiSecret?.Trim(),
            LiveTradingBaseUrl = baseUrl,
            PaperTradingBaseUrl = baseUrl,
            LiveTradingWebSocketUrl = webSocketUrl,
            PaperTradingWebSocketUrl = webSocketUrl,
            MarketDataBaseUrl = marketDataBaseUrl,
            LiveMarketDataWebSocketUrl = marketDataWebSocketUrl,
            PaperMarketDataWebSocketUrl = marketDataWebSocketUrl,
            DefaultMarketDataFeed = marketDataFeed,
            EnableExtendedHours = request.EnableExtendedHours,
            ResizeProtectionAfterOutsideTrade = configuration.UseCrypto
                ? false
                : request.ResizeProtectionAfterOutsideTrade ?? false
        };
    }

    private static string CredentialHash(AlpacaApiConfiguration configuration)
    {
        var material = string.Join(
            CredentialSeparator,
            configuration.ApiKey,
            configuration.ApiSecret,
            configuration.ResolveMarketDataWebSocketUrl(),
            configuration.ResolveMarketDataFeed());

        return HashMaterial(material);
    }

    private static string TradingCredentialHash(AlpacaApiConfiguration configuration, bool isDemo)
    {
        var material = string.Join(
            CredentialSeparator,
            configuration.UseCrypto ? "crypto" : "equity",
            configuration.ApiKey,
            configuration.ApiSecret,
            isDemo ? "paper" : "live",
            configuration.ResolveTradingBaseUrl(),
            configuration.ResolveTradingWebSocketUrl());

        return HashMaterial(material);
    }

    /// <summary>
    /// Returns 64 uppercase hex characters of the SHA-256 of the UTF-8 material.
    /// </summary>
    private static string HashMaterial(string material)
    {
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Does nothing if the key is gone or the stream still holds references. Removal sits in
    /// finally, so a throwing Dispose still drops the entry; disposal runs while the lock is held.
    /// </summary>
    private void DisposeMarketDataLeaseIfIdle(string credentialHash)
    {
        lock (sharedLeaseLock)
        {
            if (!marketDataLeases.TryGetValue(credentialHash, out var marketDataLease)
                || marketDataLease.GetReferenceCount() > 0)
            {
                return;
            }

            try
            {
                marketDataLease.Dispose();
            }
            finally
            {
                marketDataLeases.Remove(credentialHash);
            }
        }
    }

    /// <summary>
    /// Unlike the market-data path, the entry is removed under the lock and the client is disposed
    /// after the lock is released.
    /// </summary>
    private void DisposeTradingLeaseIfIdle(string credentialHash)
    {
        ClientLease? idleTradingLease = null;
        lock (sharedLeaseLock)
        {
            if (!tradingLeases.TryGetValue(credentialHash, out var tradingLease)
                || tradingLease.GetReferenceCount() > 0)
            {
                return;
            }

            idleTradingLease = tradingLease;
            tradingLeases.Remove(credentialHash);
        }

        idleTradingLease.Dispose();
    }
}
