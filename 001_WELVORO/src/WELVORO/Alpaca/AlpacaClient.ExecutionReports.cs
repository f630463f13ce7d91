/*
 * Handles Alpaca order-update stream messages and feeds them into local order, fill and protection
 * state. HandleExecutionReport checks the event type, the order object and the symbol, then parses
 * an OrderSnapshot. While no session exists, fill events are buffered by TryApplyExecution instead
 * of being applied. Otherwise ProcessFill, order-waiter completion and, outside crypto mode, fill
 * indexing and protection restoration run in order. Small helpers look up protection limit prices,
 * build placeholder execution events and create waiter completion sources.
 */
using System.Net;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using Orders;
using Messages = Resources.Messages;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IDisposable,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerLatestQuoteSource,
    ILiveBrokerCapabilityGate,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// Takes the first working protection order whose limit-price presence matches readTakeProfit
    /// and whose parent is an entry order in the catalog. A missing parent id becomes 0. Returns
    /// null when nothing matches, including when the catalog is empty.
    /// </summary>
    private decimal? GetProtectionLimitPrice(long brokerPositionId, bool readTakeProfit, IReadOnlyList<RemainingEntry> positionCatalog)
    {
        var brokerPositionIds = positionCatalog.Select(entry => entry.EntryOrderId).ToHashSet();
        return GetWorkingProtectionOrders(brokerPositionId)
            .FirstOrDefault(order => order.LimitPrice.HasValue == readTakeProfit &&
                brokerPositionIds.Contains(order.ParentOrderId ?? 0L))
            ?.LimitPrice;
    }

    /// <summary>
    /// With a live position, the event converts it using default protection levels. Without one, it
    /// carries a stand-alone position with zero volume under the given id.
    /// </summary>
    private ProtoOAExecutionEvent BuildExecutionEvent(long brokerPositionId, ProtoOATradeSide volumeSide, Position? livePosition)
        => new()
        {
            ExecutionType = ProtoOAExecutionType.OrderFilled,
            Position = livePosition is not null ? ToProtoOAPosition(livePosition, default(ProtectionLevels)) : new ProtoOAPosition
                {
                    PositionId = brokerPositionId,
                    TradeData = new ProtoOATradeData { SymbolId = brokerPositionId, TradeSide = volumeSide, Volume = 0L }
                },
            ErrorCode = "ORDER_REJECTED"
        };

    /// <summary>
    /// Asynchronous continuations keep awaiting code from running inline on the thread that
    /// completes the source.
    /// </summary>
    private static TaskCompletionSource<bool> CreateCompletionSource()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void HandleExecutionReport(JsonElement message)
    {
        // The event code is trimmed and lower-cased before comparison, and codes outside the known
        // set throw.
        var eventType = GetRequiredMessageString(message, Messages.cE(), Messages.ce()).Trim().ToLowerInvariant();
        if (!KnownCashFlowCodes.Contains(eventType))
            throw new WebSocketException(Messages.cF() + eventType + Messages.I());
        if (!message.TryGetProperty(Messages.cf(), out var orderElement) || orderElement.ValueKind != JsonValueKind.Object)
            throw new WebSocketException(Messages.cG());
        var symbol = NormalizeSymbol(GetRequiredString(orderElement, Messages.D(), Messages.cg()), GetOptionalString(orderElement, Messages.e()));
        // Non-crypto symbols are dropped silently.
        if (!IsCryptoSymbol(symbol))
            return;
        var isFillEvent = eventType == Messages.J() || eventType == Messages.j();
        // In crypto mode, a fill whose symbol lacks the expected suffix resets client state with
        // the same exception before throwing it.
        if (UseCrypto && isFillEvent && !symbol.EndsWith(Messages.aG(), StringComparison.Ordinal))
        {
            var mismatch = new WebSocketException(
                $"{Messages.aa()}{eventType}{Messages.cH()}{symbol}{Messages.ch()}" + Messages.cI());
            ResetState(mismatch);
            throw mismatch;
        }

        OrderSnapshot order;
        try
        {
            // A null parse and an API exception both surface as WebSocketException, with the API
            // error kept as the inner exception.
            order = ParseOrder(orderElement, null, null, false) ?? throw new WebSocketException(Messages.ci());
        }
        catch (AlpacaApiException ex)
        {
            throw new WebSocketException(Messages.cJ(), ex);
        }
        var timestamp = ReadNullableUtcTimestamp(message, Messages.U()) ?? order.UpdatedAtUtc;
        var executionId = GetOptionalMessageString(message, Messages.cj());
        // Fill events must carry an execution id. Other events fall back to a second field, which
        // may be null.
        if (isFillEvent && string.IsNullOrWhiteSpace(executionId))
            throw new WebSocketException(Messages.aa() + eventType + Messages.cK());
        var executionIdentity = executionId ?? GetOptionalMessageString(message, Messages.ck());
        // True only when the event was buffered, so nothing else applies yet.
        if (TryApplyExecution(eventType, order, timestamp, executionIdentity, message))
            return;
        if (!ProcessFill(order, eventType, timestamp, executionIdentity, message, out var drainExecutions))
            return;

        // For these two event codes, an error is raised and any waiter for the order is faulted.
        // TrySetException does nothing if the waiter already completed.
        if (eventType == Messages.cL() || eventType == Messages.cl())
        {
            var orderId = HashOrderId(order.AlpacaOrderId);
            var errorCode = eventType.ToUpperInvariant();
            RaiseOrderError(errorCode,
                $"{Messages.cM()}{eventType.Replace('_', ' ')}{Messages.cm()}{orderId}{Messages.cN()}{order.OrderStatus}{Messages.By()}");
            if (orderWaiters.TryGetValue(orderId, out var waiter))
                waiter.TrySetException(new AlpacaApiException(
                    $"{Messages.cM()}{eventType}{Messages.cm()}{orderId}{Messages.cn()}", default(HttpStatusCode?), null));
        }
        else if (drainExecutions)
        {
            DrainExecutions();
        }
        CompleteOrderWaiter(order);
        // Crypto mode skips close-order fill indexing and protection restoration.
        if (UseCrypto)
            return;

        var closeOrderId = HashOrderId(order.AlpacaOrderId);
        var finished = IsOrderFinished(order);
        // Finished orders are recorded even with zero fill, so the index can mark them done.
        if (order.FilledQuantity > decimal.Zero || finished)
            orderIndex.ApplyFill(closeOrderId, order.FilledQuantity, finished);
        if (!finished)
            return;
        // The restore is not awaited, so the handler returns without waiting for it.
        if (orderIndex.GetPendingFollowUps(null).Any(closeRecord => closeRecord.CloseOrderId == closeOrderId))
            _ = RestoreProtectionsAfterCloseAsync(closeOrderId, CancellationToken.None);
    }

    private bool TryApplyExecution(string eventType, OrderSnapshot order, DateTime timestamp, string executionIdentity, JsonElement payload)
    {
        if (eventType != Messages.J() && eventType != Messages.j())
            return false;
        // Example: a buy fill of 2 with position 5 gives previous 3, and a sell fill of 2 with
        // position -1 gives previous 1.
        var filledQuantity = GetPositiveDecimal(payload, Messages.N(), Messages.cO());
        var positionQuantity = ParseDecimal(payload, Messages.co(), Messages.cO());
        var signedQuantity = order.Side == ProtoOATradeSide.Buy ? filledQuantity : -filledQuantity;
        var previousQuantity = positionQuantity - signedQuantity;
        var symbolId = ResolveSymbolId(order.Symbol);
        lock (syncRoot)
        {
            // With an active session, returning false lets the caller process the event directly.
            if (hasSession)
                return false;
            // The buffer is capped at 1024 events, and one more throws.
            if (bufferedExecutionEvents.Count >= 1024)
                throw new WebSocketException(Messages.cP());
            // Clone detaches the payload from its JsonDocument so it stays valid after the handler
            // returns.
            bufferedExecutionEvents.Add(new BufferedExecutionEvent(eventType, order, timestamp, executionIdentity, payload.Clone(),
                symbolId, previousQuantity, positionQuantity, DateTime.UtcNow));
            // Checked arithmetic throws on overflow instead of wrapping the revision counter.
            positionRevision = checked(positionRevision + 1L);
            return true;
        }
    }
}
