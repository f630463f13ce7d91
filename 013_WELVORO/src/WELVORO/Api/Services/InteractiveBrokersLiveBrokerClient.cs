/*
 * Wraps an Interactive Brokers client behind the broker-neutral live-broker interfaces, and builds
 * that wrapper from connection options. The factory normalizes the options, checks the provider
 * id, fills defaults into an InteractiveBrokersConfiguration, creates the underlying client and
 * picks the crypto or the standard adapter. The adapter forwards calls to the wrapped client and
 * copies the results into neutral records. It answers capability queries by probing that client.
 * On disposal it detaches its handlers from the client's events, then disposes the client when it
 * owns it.
 */
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.InteractiveBrokers;

namespace WELVORO.Api.Services;

/// <summary>
/// Adapts broker-neutral live traffic onto the proven Interactive Brokers TWS API integration.
/// </summary>
public partial class InteractiveBrokersLiveBrokerClient
    : ILiveBrokerClient,
      IDisposable,
      ILiveBrokerAccountValuesSource,
      ILiveBrokerEquityHistorySource,
      ILiveBrokerMarketDataRouteSource,
      ILiveBrokerSymbolSearchSource,
      ILiveBrokerExecutionFeeSource,
      ILiveBrokerMarketDataContinuitySource,
      ILiveBrokerPositionUnrealizedPnlSource,
      ILiveBrokerProtectionOrderSource,
      ILiveBrokerNativeProtectionExecutionSource,
      ILiveBrokerPositionProtectionCapabilities,
      ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
      ILiveBrokerAccountPositions,
      ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
      ILiveBrokerOwnedExitOrderProbe,
      ILiveBrokerProtectionResizePolicy,
      ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Wrapped client: every forwarded call, capability probe and event detachment in this class
    /// goes through it.
    /// </summary>
    private readonly IInteractiveBrokersClient _client;
    /// <summary>
    /// When true, Dispose also disposes the wrapped client. That cast requires the client to
    /// implement IDisposable, or it throws InvalidCastException.
    /// </summary>
    private readonly bool _ownsClient;
    /// <summary>
    /// Backing delegate stores for the events the adapter exposes, one field per event kind.
    /// </summary>
    private EventHandler<LiveBrokerAccountPosition>? _accountPositionChanged;
    private EventHandler<LiveBrokerPositionUnrealizedPnl>? _positionUnrealizedPnlChanged;
    private EventHandler<ProtoOASpotEvent>? _spotEventReceived;
    private EventHandler<ProtoOAExecutionEvent>? _executionEventReceived;
    private EventHandler<ProtoOAOrderErrorEvent>? _orderErrorEventReceived;
    private EventHandler<LiveBrokerMarketDataFault>? _marketDataStreamFaulted;

    /// <inheritdoc />
    public bool SupportsCapability(Type capabilityInterface)
    {
        // Optional capabilities are answered by probing the wrapped client. The adapter therefore
        // reports only what the client supports, even though this class implements every one of
        // these interfaces.
        if (capabilityInterface == typeof(ILiveBrokerAccountPositions))
            return LiveBrokerCapabilities.Supports<ILiveBrokerAccountPositions>(_client);
        if (capabilityInterface == typeof(ILiveBrokerPositionUnrealizedPnlSource))
            return LiveBrokerCapabilities.Supports<ILiveBrokerPositionUnrealizedPnlSource>(_client);
        if (capabilityInterface == typeof(ILiveBrokerProtectionOrderSource))
            return LiveBrokerCapabilities.Supports<ILiveBrokerProtectionOrderSource>(_client);
        if (capabilityInterface == typeof(ILiveBrokerNativeProtectionExecutionSource))
            return LiveBrokerCapabilities.Supports<ILiveBrokerNativeProtectionExecutionSource>(_client);
        // Protection amendment is answered by this class's own SupportsAmendPositionProtection
        // property, not by probing the client.
        if (capabilityInterface == typeof(ILiveBrokerPositionProtectionCapabilities))
            return SupportsAmendPositionProtection;
        if (capabilityInterface == typeof(ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>))
            return LiveBrokerCapabilities.Supports<
                ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>>(_client);
        if (capabilityInterface == typeof(ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>))
            return LiveBrokerCapabilities.Supports<
                ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>>(_client);
        if (capabilityInterface == typeof(ILiveBrokerOwnedExitOrderProbe))
            return LiveBrokerCapabilities.Supports<ILiveBrokerOwnedExitOrderProbe>(_client);
        if (capabilityInterface == typeof(ILiveBrokerProtectionResizePolicy))
            return LiveBrokerCapabilities.Supports<ILiveBrokerProtectionResizePolicy>(_client);
        if (capabilityInterface == typeof(ILiveBrokerMarketDataContinuitySource))
            return LiveBrokerCapabilities.Supports<ILiveBrokerMarketDataContinuitySource>(_client);
        if (capabilityInterface == typeof(ILiveBrokerExecutionFeeSource))
            return LiveBrokerCapabilities.Supports<ILiveBrokerExecutionFeeSource>(_client);
        // Any type not tested above is reported as supported, because every comparison fails and
        // control reaches this line. That covers ILiveBrokerSymbolSearchSource and also a null
        // argument.
        return true;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The three core handlers are removed unconditionally. The optional ones are removed only
        // when the client implements the matching interface, since otherwise that event does not
        // exist on it.
        _client.SpotEventReceived -= OnSpotEventReceived;
        _client.ExecutionEventReceived -= OnExecutionEventReceived;
        _client.OrderErrorEventReceived -= OnOrderErrorEventReceived;
        if (_client is ILiveBrokerMarketDataContinuitySource continuity)
            continuity.MarketDataStreamFaulted -= OnMarketDataStreamFaulted;
        if (_client is ILiveBrokerAccountPositions accountPositions)
            accountPositions.AccountPositionChanged -= OnAccountPositionChanged;
        if (_client is ILiveBrokerPositionUnrealizedPnlSource unrealizedPnl)
            unrealizedPnl.PositionUnrealizedPnlChanged -= OnPositionUnrealizedPnlChanged;
        // Ownership is checked last, so every handler is detached before the client is torn down.
        if (_ownsClient)
            ((IDisposable)_client).Dispose();
    }

    /// <inheritdoc />
    public async Task<LiveBrokerMarketDataRoute> ResolveMarketDataRouteAsync(
        string executionSymbol,
        CancellationToken cancellationToken)
    {
        // Each route field is copied one to one, including the security types and price magnifier
        // set in the initializer. The record then passes through EnsureValid, so whatever that
        // checks applies before any caller sees the route.
        var route = await _client.ResolveMarketDataRouteAsync(
            executionSymbol,
            cancellationToken).ConfigureAwait(false);
        return new LiveBrokerMarketDataRoute(
            route.ExecutionSymbol,
            route.ExecutionConid,
            route.DataSymbol,
            route.DataConid,
            route.AssetClass,
            route.Currency,
            route.Source,
            route.UsesUnderlying,
            route.Provenance)
        {
            ExecutionSecurityType = route.ExecutionSecurityType,
            DataSecurityType = route.DataSecurityType,
            PriceMagnifier = route.PriceMagnifier
        }
            .EnsureValid();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<LiveBrokerSymbolSearchResult>> SearchSymbolsAsync(
        string query,
        string? secType,
        CancellationToken cancellationToken)
    {
        // secType is passed through unchanged, including null. Only the symbol, asset class and
        // conid of each match are kept.
        var results = await _client.SearchContractsAsync(
            query,
            secType,
            cancellationToken).ConfigureAwait(false);
        // ToArray runs the projection once before returning; no matches give an empty array.
        return results.Select(result => new LiveBrokerSymbolSearchResult(
                result.Symbol,
                result.AssetClass,
                result.Conid))
            .ToArray();
    }
}

/// <summary>
/// Creates Interactive Brokers live-trading adapters for the broker-neutral API composition.
/// </summary>
public sealed partial class InteractiveBrokersLiveBrokerClientFactory : ILiveBrokerClientFactory
{
    /// <summary>
    /// Despite the field name, this holds a logger factory, and it is handed to every underlying
    /// client created here.
    /// </summary>
    private readonly Microsoft.Extensions.Logging.ILoggerFactory? _logger;
    /// <summary>
    /// The data directory and TWS assembly path are fixed per factory instance, so every created
    /// client shares them, unlike the per-request options.
    /// </summary>
    private readonly string? _dataDirectory;
    private readonly string? _twsApiAssemblyPath;

    /// <inheritdoc />
    public ILiveBrokerClient Create(LiveVenueConnectionOptions options)
    {
        // A null options object is treated as default options. Normalize runs before the provider
        // check, so the check sees the normalized ProviderId.
        var requested = (options ?? new LiveVenueConnectionOptions()).Normalize();
        // A provider that is not Interactive Brokers throws here, before any configuration or
        // client is built.
        if (!TradingVenueIds.IsInteractiveBrokers(requested.ProviderId))
            throw new InvalidOperationException(
                "Interactive Brokers client factory cannot create provider '" + requested.ProviderId + "'.");
        // Unset values default to a Web API (Client Portal Gateway) connection, port 7497, client id 1 and a 15-second
        // connect timeout. Each confirmation flag is enabled only by an explicit true, so null
        // means off.
        var configuration = new InteractiveBrokersConfiguration
        {
            ConnectionType = requested.ConnectionType ?? InteractiveBrokersConnectionTypes.WebApi,
            TwsHost = requested.TwsHost ?? InteractiveBrokersConnectionTypes.LocalTwsHost,
            TwsPort = requested.TwsPort ?? 7497,
            TwsClientId = requested.TwsClientId ?? 1,
            TwsApiAssemblyPath = _twsApiAssemblyPath,
            TwsConnectTimeoutSeconds = requested.TwsConnectTimeoutSeconds ?? 15,
            ConfirmPaperStopOrderDisclosure = requested.ConfirmPaperStopOrderDisclosure == true,
            ConfirmOrdersWithoutMarketData = requested.ConfirmOrdersWithoutMarketData == true,
            ResizeProtectionAfterOutsideTrade = requested.ResizeProtectionAfterOutsideTrade == true,
            BaseUrl = requested.BaseUrl ?? string.Empty,
            WebSocketUrl = requested.WebSocketUrl,
            AccountCode = requested.AccountCode ?? string.Empty,
            IsDemo = requested.IsDemo,
            AccessToken = requested.AccessToken,
            SessionCookie = requested.SessionCookie,
            CsrfToken = requested.CsrfToken,
            AllowInsecureTls = requested.AllowInsecureTls,
            CryptoOnly = requested.ProviderId == TradingVenueIds.InteractiveBrokersCrypto
        };
        // The underlying client is built before the adapter is chosen. A crypto request, for
        // example ProviderId equal to InteractiveBrokersCrypto, yields
        // InteractiveBrokersCryptoLiveBrokerClient, and any other accepted provider yields the
        // standard adapter.
        var client = InteractiveBrokersClientFactory.Create(
            configuration,
            _logger,
            _dataDirectory);
        if (configuration.CryptoOnly)
            return new InteractiveBrokersCryptoLiveBrokerClient(client);
        return new InteractiveBrokersLiveBrokerClient(client);
    }
}
