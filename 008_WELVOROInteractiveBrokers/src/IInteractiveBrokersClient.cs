/*
 * Declares everything a broker connection offers the rest of the program. That covers connecting,
 * resolving and describing symbols, reading order, deal, position and account state, streaming
 * prices and history, and placing, amending and cancelling orders. Results use the Proto* message
 * shapes, so callers handle the same types whichever client implements the interface. Pushed
 * messages arrive through three events, and every other operation is awaited through a task that
 * takes an optional cancellation token. Implementations are disposable, so the owner must dispose
 * the connection when done.
 */
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// An Interactive Brokers connection as the live adapter, the broker manager's relay and the
/// data service use it: the Client Portal client or the TWS client that
/// InteractiveBrokersClientFactory creates.
/// </summary>
public interface IInteractiveBrokersClient : IDisposable
{
    /// <summary>
    /// The three events report spot, execution and order-error messages as they arrive. This is
    /// separate from the execution events that the order methods return when awaited.
    /// </summary>
    event EventHandler<ProtoOASpotEvent> SpotEventReceived;

    event EventHandler<ProtoOAExecutionEvent> ExecutionEventReceived;

    event EventHandler<ProtoOAOrderErrorEvent> OrderErrorEventReceived;

    bool IsConnected { get; }

    /// <summary>
    /// The account is exposed both as a numeric AccountId and as a string AccountCode.
    /// </summary>
    long AccountId { get; }

    string AccountCode { get; }

    /// <summary>
    /// Both are plain strings that identify the active backend.
    /// </summary>
    string BackendName { get; }

    string BackendVersion { get; }

    /// <summary>
    /// A read-only list of strings. PlaceOrderWithTimeInForceAsync takes its time in force as a
    /// plain string of this kind.
    /// </summary>
    IReadOnlyList<string> SupportedCryptoTimeInForce { get; }

    Task ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Market data has its own connect call, separate from ConnectAsync.
    /// </summary>
    Task ConnectMarketDataAsync(CancellationToken cancellationToken = default);

    Task ForceReconnectAsync(CancellationToken cancellationToken = default);

    Task<InteractiveBrokersMarketDataRoute> ResolveMarketDataRouteAsync(string executionSymbol, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InteractiveBrokersSymbolSearchResult>> SearchContractsAsync(string query, string? assetClass = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The id and name lookups return nullable results, so they can report no match.
    /// </summary>
    Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken cancellationToken = default);

    Task<string?> GetSymbolNameAsync(long symbolId, CancellationToken cancellationToken = default);

    Task<ProtoOASymbol?> GetSymbolDetailsAsync(long symbolId, CancellationToken cancellationToken = default);

    Task<LiveBrokerQuantityContract> GetQuantityContractAsync(long symbolId, CancellationToken cancellationToken = default);

    Task<LiveBrokerPriceContract> GetPriceContractAsync(long symbolId, CancellationToken cancellationToken = default);

    /// <summary>
    /// limit defaults to 250 in both history calls.
    /// </summary>
    Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default);

    /// <summary>
    /// includeTimestamp defaults to true.
    /// </summary>
    Task SubscribeSpotsAsync(IEnumerable<long> symbolIds, bool includeTimestamp = true, CancellationToken cancellationToken = default);

    Task UnsubscribeSpotsAsync(IEnumerable<long> symbolIds, CancellationToken cancellationToken = default);

    Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default);

    Task<ProtoOATrader> GetTraderAsync(CancellationToken cancellationToken = default);

    Task<string?> GetAccountCurrencyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Volumes are longs here, as are all quantities in this interface, while prices and protection
    /// levels are optional doubles.
    /// </summary>
    Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(long symbolId, ProtoOATradeSide side, long volume, string? label = null, string? comment = null,
        double? stopLoss = null, double? takeProfit = null, bool? enableExtendedHours = null, CancellationToken cancellationToken = default);

    Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(long symbolId, ProtoOAOrderType orderType, ProtoOATradeSide side, long volume,
        double? limitPrice = null, double? stopPrice = null, string? label = null, string? comment = null, bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default);

    Task<ProtoOAExecutionEvent> PlaceOrderWithTimeInForceAsync(long symbolId, ProtoOAOrderType orderType, ProtoOATradeSide side, long volume,
        string timeInForce, double? limitPrice = null, double? stopPrice = null, string? label = null, string? comment = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// ClosePositionAsync leaves volume optional. ClosePositionVolumeAsync requires a volume and
    /// the side the caller expects the position to have.
    /// </summary>
    Task<ProtoOAExecutionEvent> ClosePositionAsync(long positionId, long? volume = null, CancellationToken cancellationToken = default);

    Task<ProtoOAExecutionEvent> ClosePositionVolumeAsync(long positionId, long volume, ProtoOATradeSide expectedSide, CancellationToken cancellationToken = default);

    /// <summary>
    /// The clear flags are separate parameters from the optional stop-loss and take-profit values.
    /// </summary>
    Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(long positionId, double? stopLoss = null, double? takeProfit = null,
        bool clearStopLoss = false, bool clearTakeProfit = false, CancellationToken cancellationToken = default);

    Task<ProtoOAExecutionEvent> AmendPendingOrderAsync(long orderId, double? limitPrice = null, double? stopPrice = null, CancellationToken cancellationToken = default);

    Task<ProtoOAExecutionEvent> CancelOrderAsync(long orderId, CancellationToken cancellationToken = default);

    /// <summary>
    /// History comes back as async streams, read with await foreach and stopped through the token.
    /// </summary>
    IAsyncEnumerable<ProtoOATrendbar> GetTrendbarsAsync(long symbolId, ProtoOATrendbarPeriod period, long fromTimestamp, long toTimestamp,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Each tick is a plain pair of a timestamp and a price, both stored as long.
    /// </summary>
    IAsyncEnumerable<(long Timestamp, long Price)> GetTickDataAsync(long symbolId, ProtoOAQuoteType quoteType, long fromTimestamp, long toTimestamp,
        CancellationToken cancellationToken = default);
}
