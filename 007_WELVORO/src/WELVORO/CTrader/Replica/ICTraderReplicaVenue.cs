/*
 * Defines a trading venue contract for one account, expressed in OpenAPI protocol messages. It
 * covers connecting, symbol lookup, order, deal and cash-flow history, spot subscriptions and
 * trade actions. Spot, execution and order-error messages are pushed through events, while each
 * trade call returns an execution event as a Task. Bars and ticks come back as async streams.
 */
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Models;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;

namespace WELVORO.CTrader.Replica;

public interface ICTraderReplicaVenue
{
    long AccountId { get; }

    event EventHandler<ProtoOASpotEvent> SpotEventReceived;
    event EventHandler<ProtoOAExecutionEvent> ExecutionEventReceived;
    event EventHandler<ProtoOAOrderErrorEvent> OrderErrorEventReceived;

    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CTraderReplicaSymbol>> GetKnownSymbolsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable id means callers must handle a name with no matching symbol.
    /// </summary>
    Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken cancellationToken = default);
    Task<ProtoOASymbol> GetSymbolDetailsAsync(long symbolId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The limit defaults to 250 here and for recent deals; cash-flow history takes no limit.
    /// </summary>
    Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(
        long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(
        long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ProtoOADepositWithdraw>> GetCashFlowHistoryAsync(
        long fromTimestamp, long toTimestamp, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a sequence of ids so several symbols subscribe together.
    /// </summary>
    Task SubscribeSpotsAsync(IEnumerable<long> symbolIds, bool includeTimestamp = true,
        CancellationToken cancellationToken = default);
    Task UnsubscribeSpotsAsync(IEnumerable<long> symbolIds, CancellationToken cancellationToken = default);
    Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default);
    Task<ProtoOATrader> GetTraderAsync(CancellationToken cancellationToken = default);
    Task<string> GetAccountCurrencyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Only symbol, side and volume are required; label, comment, protection and extended hours
    /// default to null.
    /// </summary>
    Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(
        long symbolId, ProtoOATradeSide side, long volume, string? label = null, string? comment = null,
        BrokerEntryProtection? entryProtection = null, bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Both prices are optional; the signature does not tie either one to a given orderType.
    /// </summary>
    Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(
        long symbolId, ProtoOAOrderType orderType, ProtoOATradeSide side, long volume, double? limitPrice = null,
        double? stopPrice = null,
        string? label = null, string? comment = null, BrokerEntryProtection? entryProtection = null,
        bool? enableExtendedHours = null, CancellationToken cancellationToken = default);

    Task<ProtoOAExecutionEvent> ClosePositionAsync(
        long positionId, long? volume = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Separate clear flags exist beside the nullable levels, so removal is expressed apart from a
    /// null value.
    /// </summary>
    Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(
        long positionId, double? stopLoss = null, double? takeProfit = null,
        bool clearStopLoss = false, bool clearTakeProfit = false, CancellationToken cancellationToken = default);

    Task<ProtoOAExecutionEvent> AmendPendingOrderAsync(
        long orderId, double? limitPrice = null, double? stopPrice = null,
        CancellationToken cancellationToken = default);

    Task<ProtoOAExecutionEvent> CancelOrderAsync(long orderId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Async streaming lets a caller consume a long range incrementally or stop early.
    /// </summary>
    IAsyncEnumerable<ProtoOATrendbar> GetTrendbarsAsync(
        long symbolId, ProtoOATrendbarPeriod period, long fromTimestamp, long toTimestamp,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Prices in ticks are integers, whereas order prices elsewhere are doubles.
    /// </summary>
    IAsyncEnumerable<(long Timestamp, long Price)> GetTickDataAsync(
        long symbolId, ProtoOAQuoteType quoteType, long fromTimestamp, long toTimestamp,
        CancellationToken cancellationToken = default);
}
