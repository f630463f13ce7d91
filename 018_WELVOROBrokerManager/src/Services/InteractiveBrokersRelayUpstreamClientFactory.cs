/*
 * Builds an Interactive Brokers relay upstream client from a connect request. Request fields left
 * null are replaced with fixed defaults, and the constructor's data folder and API assembly path
 * are passed through. When the provider id normalizes to one particular venue, the result is a
 * crypto variant that adds time-in-force order placement by forwarding to the wrapped client.
 */
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed class InteractiveBrokersRelayUpstreamClientFactory : IRelayUpstreamClientFactory
{
    private readonly ILoggerFactory loggerFactory;
    private readonly string? dataFolder;
    /// <summary>
    /// Copied unchanged into each configuration; null leaves the assembly path unset.
    /// </summary>
    private readonly string? twsApiAssemblyPath;

    public InteractiveBrokersRelayUpstreamClientFactory(
        ILoggerFactory loggerFactory,
        string? dataFolder = null,
        string? twsApiAssemblyPath = null)
    {
        this.loggerFactory = loggerFactory;
        this.dataFolder = dataFolder;
        this.twsApiAssemblyPath = twsApiAssemblyPath;
    }

    public IRelayUpstreamClient Create(LiveBrokerConnectRequest request)
    {
        // Defaults apply only where the request leaves a value null: a request with no port,
        // client id or timeout gets port 7497, client id 1 and a 15-second connect timeout. Resize
        // protection is on only when the request is not market-data-only and the flag is exactly
        // true, so null counts as false.
        var configuration = new WELVORO.InteractiveBrokers.InteractiveBrokersConfiguration
        {
            ConnectionType = request.ConnectionType ?? hd.jz.Hg(),
            TwsHost = request.TwsHost ?? hd.jz.x(),
            TwsPort = request.TwsPort ?? 7497,
            TwsClientId = request.TwsClientId ?? 1,
            TwsConnectTimeoutSeconds = request.TwsConnectTimeoutSeconds ?? 15,
            ConfirmPaperStopOrderDisclosure = request.ConfirmPaperStopOrderDisclosure ?? false,
            ConfirmOrdersWithoutMarketData = request.ConfirmOrdersWithoutMarketData ?? false,
            ResizeProtectionAfterOutsideTrade = !request.MarketDataOnly &&
                request.ResizeProtectionAfterOutsideTrade == true,
            BaseUrl = request.BaseUrl ?? string.Empty,
            WebSocketUrl = request.WebSocketUrl,
            AccountCode = request.AccountCode ?? string.Empty,
            IsDemo = request.IsDemo,
            AccessToken = request.AccessToken,
            SessionCookie = request.SessionCookie,
            CsrfToken = request.CsrfToken,
            AllowInsecureTls = request.AllowInsecureTls,
            CryptoOnly = TradingVenueIds.TryNormalize(request.ProviderId, out var providerId) &&
                         providerId == hd.jz.gw(),
            TwsApiAssemblyPath = twsApiAssemblyPath
        };

        // The data folder is handed on as given, including null.
        var client = WELVORO.InteractiveBrokers.InteractiveBrokersClientFactory.Create(
            configuration,
            loggerFactory,
            dataFolder);
        // Uses the CryptoOnly flag computed above, so a provider id that fails to normalize falls
        // through to the plain relay client.
        return configuration.CryptoOnly
            ? new InteractiveBrokersCryptoRelayUpstreamClient(client)
            : new InteractiveBrokersRelayUpstreamClient(client);
    }
}

/// <summary>
/// Returned by the factory only for crypto-only configurations, adding time-in-force ordering on
/// top of the base relay behaviour.
/// </summary>
public sealed class InteractiveBrokersCryptoRelayUpstreamClient : InteractiveBrokersRelayUpstreamClient,
    WELVORO.Alpaca.ILiveBrokerTimeInForceOrders,
    ILiveBrokerTimeInForceCapability
{
    public InteractiveBrokersCryptoRelayUpstreamClient(WELVORO.InteractiveBrokers.IInteractiveBrokersClient client)
        : base(client)
    {
    }

    /// <summary>
    /// Exposes the client's crypto-specific time-in-force list.
    /// </summary>
    public IReadOnlyList<string> SupportedTimeInForce => Client.SupportedCryptoTimeInForce;

    public Task<ProtoOAExecutionEvent> PlaceOrderWithTimeInForceAsync(
        long symbolId,
        ProtoOAOrderType orderType,
        ProtoOATradeSide side,
        long volume,
        string timeInForce,
        double? limitPrice = null,
        double? stopPrice = null,
        string? label = null,
        string? comment = null,
        CancellationToken cancellationToken = default)
    {
        // Forwards every argument unchanged; no check on timeInForce happens at this layer.
        return Client.PlaceOrderWithTimeInForceAsync(
            symbolId,
            orderType,
            side,
            volume,
            timeInForce,
            limitPrice,
            stopPrice,
            label,
            comment,
            cancellationToken);
    }
}
