/*
 * Abstracts one upstream broker account connection, expressed in cTrader Open API message types.
 * It covers connection, symbol and contract lookup, history, spot subscriptions, order and
 * position commands, and streamed trendbars and ticks, plus events for unsolicited spot, execution
 * and order-error messages. Three members have default bodies: EntryProtectionCapabilities reports
 * None, and GetExpectedMarginAsync and ClosePositionVolumeAsync throw NotSupportedException, so
 * implementations opt in by overriding them. The factory builds one client per connect request.
 * Its default method decides whether the hosted Connect service applies from the request's client
 * secret alone.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Api.Connect;

namespace WELVORO.BrokerManager.Services;

public interface IRelayUpstreamClient : IDisposable
{
    /// <summary>
    /// These events carry messages pushed by the broker, as opposed to the replies returned from
    /// the awaited methods below.
    /// </summary>
    event EventHandler<ProtoOASpotEvent>? SpotEventReceived;
    event EventHandler<ProtoOAExecutionEvent>? ExecutionEventReceived;
    event EventHandler<ProtoOAOrderErrorEvent>? OrderErrorEventReceived;

    bool IsConnected { get; }
    long AccountId { get; }
    string AccountIdentifier { get; }
    /// <summary>
    /// Implementations without an override advertise no entry protection support.
    /// </summary>
    EntryProtectionCapabilities EntryProtectionCapabilities => EntryProtectionCapabilities.None;

    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task ConnectMarketDataAsync(CancellationToken cancellationToken = default);
    Task ReconnectAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The id is nullable here, while the reverse lookup GetSymbolNameAsync returns a non-null
    /// string.
    /// </summary>
    Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken cancellationToken = default);
    Task<string> GetSymbolNameAsync(long symbolId, CancellationToken cancellationToken = default);
    Task<ProtoOASymbol> GetSymbolDetailsAsync(long symbolId, CancellationToken cancellationToken = default);
    Task<LiveBrokerQuantityContract> GetQuantityContractAsync(long symbolId, CancellationToken cancellationToken = default);
    Task<LiveBrokerPriceContract> GetPriceContractAsync(long symbolId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both history calls take a timestamp range plus a limit defaulting to 250.
    /// </summary>
    Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default);
    Task SubscribeSpotsAsync(IEnumerable<long> symbolIds, bool includeTimestamp = true, CancellationToken cancellationToken = default);
    Task UnsubscribeSpotsAsync(IEnumerable<long> symbolIds, CancellationToken cancellationToken = default);

    Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default);
    Task<ProtoOATrader> GetTraderAsync(CancellationToken cancellationToken = default);
    Task<string> GetAccountCurrencyAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// This throws unless an implementation overrides it, so callers must be ready for
    /// NotSupportedException.
    /// </summary>
    Task<ProtoOAExpectedMarginRes> GetExpectedMarginAsync(
        long symbolId,
        IReadOnlyCollection<long> volumes,
        CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Expected margin is not supported by this Broker Manager client.");
    /// <summary>
    /// Every parameter after volume is optional and defaults to null.
    /// </summary>
    Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(
        long symbolId,
        ProtoOATradeSide side,
        long volume,
        string? label = null,
        string? comment = null,
        BrokerEntryProtection? entryProtection = null,
        bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default);
    Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(
        long symbolId,
        ProtoOAOrderType orderType,
        ProtoOATradeSide side,
        long volume,
        double? limitPrice = null,
        double? stopPrice = null,
        string? label = null,
        string? comment = null,
        BrokerEntryProtection? entryProtection = null,
        bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default);
    Task<ProtoOAExecutionEvent> ClosePositionAsync(long positionId, long? volume = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike ClosePositionAsync, volume is required and an expected side is passed. The default
    /// body throws NotSupportedException.
    /// </summary>
    Task<ProtoOAExecutionEvent> ClosePositionVolumeAsync(
        long positionId,
        long volume,
        ProtoOATradeSide expectedSide,
        CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Verified close-by-volume is not supported by this Broker Manager client.");
    /// <summary>
    /// The clear flags are separate inputs from the nullable prices, so leaving out a value and
    /// clearing it are expressed differently.
    /// </summary>
    Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(long positionId, double? stopLoss = null, double? takeProfit = null, bool clearStopLoss = false, bool clearTakeProfit = false, CancellationToken cancellationToken = default);
    Task<ProtoOAExecutionEvent> AmendPendingOrderAsync(long orderId, double? limitPrice = null, double? stopPrice = null, CancellationToken cancellationToken = default);
    Task<ProtoOAExecutionEvent> CancelOrderAsync(long orderId, CancellationToken cancellationToken = default);
    Task ResetSimulationStateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Results stream as an IAsyncEnumerable, so a consumer can stop early or cancel without
    /// waiting for the whole range.
    /// </summary>
    IAsyncEnumerable<ProtoOATrendbar> GetTrendbarsAsync(long symbolId, ProtoOATrendbarPeriod period, long fromTimestamp, long toTimestamp, CancellationToken cancellationToken = default);

    IAsyncEnumerable<(long Timestamp, long Price)> GetTickDataAsync(long symbolId, ProtoOAQuoteType quoteType, long fromTimestamp, long toTimestamp, CancellationToken cancellationToken = default);
}

public interface IRelayUpstreamClientFactory
{
    IRelayUpstreamClient Create(LiveBrokerConnectRequest request);
    /// <summary>
    /// The decision uses only request.ClientSecret, passed to CTraderConnect.UsesConnectService.
    /// </summary>
    public bool UsesHostedCTraderConnect(LiveBrokerConnectRequest request) => CTraderConnect.UsesConnectService(request.ClientSecret);
}
