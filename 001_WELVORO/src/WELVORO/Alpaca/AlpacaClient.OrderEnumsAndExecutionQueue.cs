/*
 * Maps Alpaca order data to and from the Proto order types, and routes order and market events to
 * subscribers. ResolveOrder finds or builds the cached protection state for an order id and
 * records a position note for it. The Parse and Format helpers turn Alpaca strings into Proto
 * enums and back through the native engine mappings, and throw on values they can't map. Execution
 * events wait in a queue and are sent out one at a time under barLock. Spot and execution handlers
 * are each isolated, so one failing handler is logged and the rest still run.
 */
using System;
using System.Net;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.Engine.Native;
using OpenAPI.Net;
using Microsoft.Extensions.Logging;
using Orders;

namespace WELVORO.Alpaca;

/// <summary>
/// Alpaca 账户和执行侧最小客户端。
/// </summary>
public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// Tries four sources in order: the cached entry for the id, then a pending subscription keyed
    /// by the client order id, then the order index (skipped for crypto), then a fallback built
    /// from the snapshot. Each branch except the first records a position note.
    /// </summary>
    private ProtectionState ResolveOrder(OrderSnapshot order, long orderId)
    {
        if (pendingOrders.TryGetValue(orderId, out var existing))
        {
            return existing;
        }
        // TryRemoveSubscription takes the subscription out, so the state is moved into
        // pendingOrders and later updates for this id hit the first branch.
        if (!string.IsNullOrWhiteSpace(order.ClientOrderId) && TryRemoveSubscription(order.ClientOrderId, out var pending))
        {
            pendingOrders[orderId] = pending;
            RecordPositionNote(order.Symbol, order.Side, orderId, pending.Label, pending.Comment, order.UpdatedAtUtc);
            return pending;
        }
        // The index is searched by this id, or by the Alpaca id this order replaces, so a
        // replacement order keeps the label and comment of the order it replaced. A record is used
        // only if it has a label, a comment, or a protective or closing flag.
        if (!UseCrypto
            && (orderIndex.TryGetOrder(orderId, out var record)
                || (!string.IsNullOrWhiteSpace(order.ReplacesAlpacaOrderId) && orderIndex.TryGetOrderByAlpacaId(order.ReplacesAlpacaOrderId, out record)))
            && record != null
            && (!string.IsNullOrWhiteSpace(record.Label)
                || !string.IsNullOrWhiteSpace(record.Comment)
                || record.IsProtectiveOrder
                || record.IsClosingOrder))
        {
            // The record label wins for protective or closing orders, or when the snapshot has no
            // client id. Otherwise the client id is used. For example, a protective record
            // labelled "X" with client id "Y" gives "X", and a plain record with client id "Y"
            // gives "Y".
            var label = (record.IsProtectiveOrder || record.IsClosingOrder || string.IsNullOrWhiteSpace(order.ClientOrderId))
                        && !string.IsNullOrWhiteSpace(record.Label)
                ? record.Label
                : order.ClientOrderId;
            var created = new ProtectionState(
                label,
                !string.IsNullOrWhiteSpace(record.Comment) ? record.Comment : ParseBrokerTag(order.ClientOrderId),
                ResolveSymbolId(order.Symbol),
                order.Side,
                order.UpdatedAtUtc,
                record.IsClosingOrder,
                record.IsProtectiveOrder,
                0L);
            // GetOrAdd keeps an entry that is already stored for this id, so the note is written
            // from the stored state and not from the one just built.
            var stored = pendingOrders.GetOrAdd(orderId, created);
            RecordPositionNote(order.Symbol, order.Side, orderId, stored.Label, stored.Comment, order.UpdatedAtUtc);
            return stored;
        }
        // Nothing identifies this as a closing or protective order, so both flags are false and
        // the label and tag come only from the client order id.
        var fallback = new ProtectionState(
            order.ClientOrderId,
            ParseBrokerTag(order.ClientOrderId),
            ResolveSymbolId(order.Symbol),
            order.Side,
            order.UpdatedAtUtc,
            false,
            false,
            0L);
        var result = pendingOrders.GetOrAdd(orderId, fallback);
        RecordPositionNote(order.Symbol, order.Side, orderId, result.Label, result.Comment, order.UpdatedAtUtc);
        return result;
    }
    /// <summary>
    /// A null or blank type throws instead of defaulting, so an order is never silently treated as
    /// market.
    /// </summary>
    private static ProtoOAOrderType ParseOrderType(string? orderType)
    {
        if (string.IsNullOrWhiteSpace(orderType))
        {
            throw new AlpacaApiException(Resources.Messages.MissingOrderType(), null, null);
        }
        // Alpaca 返回 `trailing_stop` 下划线形式，按 STOP 处理。
        if (string.Equals(orderType, "trailing_stop", StringComparison.OrdinalIgnoreCase))
        {
            return ProtoOAOrderType.Stop;
        }
        // Only the four native types map through; any other type reported by the engine throws
        // with the raw string in the message.
        switch (NativeEngine.MapAlpacaOrderType(orderType))
        {
            case NativeProviderOrderType.Market:
                return ProtoOAOrderType.Market;
            case NativeProviderOrderType.Limit:
                return ProtoOAOrderType.Limit;
            case NativeProviderOrderType.Stop:
                return ProtoOAOrderType.Stop;
            case NativeProviderOrderType.StopLimit:
                return ProtoOAOrderType.StopLimit;
            default:
                throw new AlpacaApiException("Unsupported Alpaca order type: " + orderType + Resources.Messages.MessageSuffix(), null, null);
        }
    }
    /// <summary>
    /// Reverse of ParseOrderType for the four supported types. A parsed trailing_stop comes back
    /// here as Stop, so it is formatted as a plain stop code.
    /// </summary>
    private static string FormatOrderType(ProtoOAOrderType orderType)
    {
        NativeProviderOrderType nativeType;
        switch (orderType)
        {
            case ProtoOAOrderType.Market:
                nativeType = NativeProviderOrderType.Market;
                break;
            case ProtoOAOrderType.Limit:
                nativeType = NativeProviderOrderType.Limit;
                break;
            case ProtoOAOrderType.Stop:
                nativeType = NativeProviderOrderType.Stop;
                break;
            case ProtoOAOrderType.StopLimit:
                nativeType = NativeProviderOrderType.StopLimit;
                break;
            default:
                throw new NotSupportedException($"{Resources.Messages.UnsupportedOrderTypePrefix()}{orderType}{Resources.Messages.UnsupportedOrderTypeSuffix()}");
        }
        return NativeEngine.GetAlpacaOrderTypeCode(nativeType);
    }
    /// <summary>
    /// The accepted-override string is checked before the native mapping. Inside the Accepted case,
    /// the cancelled-override string is turned into Cancelled.
    /// </summary>
    private static ProtoOAOrderStatus ParseOrderStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            throw new AlpacaApiException(Resources.Messages.MissingOrderStatus(), null, null);
        }
        if (string.Equals(status, Resources.Messages.AcceptedStatusOverride(), StringComparison.OrdinalIgnoreCase))
        {
            return ProtoOAOrderStatus.OrderStatusAccepted;
        }
        switch (NativeEngine.MapAlpacaOrderStatus(status))
        {
            case NativeProviderOrderStatus.Accepted:
                return string.Equals(status, Resources.Messages.CancelledStatusOverride(), StringComparison.OrdinalIgnoreCase)
                    ? ProtoOAOrderStatus.OrderStatusCancelled
                    : ProtoOAOrderStatus.OrderStatusAccepted;
            case NativeProviderOrderStatus.Filled:
                return ProtoOAOrderStatus.OrderStatusFilled;
            case NativeProviderOrderStatus.Cancelled:
                return ProtoOAOrderStatus.OrderStatusCancelled;
            case NativeProviderOrderStatus.Expired:
                return ProtoOAOrderStatus.OrderStatusExpired;
            case NativeProviderOrderStatus.Rejected:
                return ProtoOAOrderStatus.OrderStatusRejected;
            default:
                throw new AlpacaApiException("Unsupported Alpaca order status: " + status + Resources.Messages.MessageSuffix(), null, null);
        }
    }
    private static ProtoOATradeSide ParseTradeSide(string? side)
    {
        // The input is trimmed and lower-cased before the exact comparison with the resource
        // values. A null side stays null, matches neither side and throws, showing "<null>".
        var normalized = side?.Trim().ToLowerInvariant();
        if (normalized == Resources.Messages.BuySide())
        {
            return ProtoOATradeSide.Buy;
        }
        if (normalized == Resources.Messages.SellSide())
        {
            return ProtoOATradeSide.Sell;
        }
        throw new AlpacaApiException("Unsupported Alpaca order side: " + (side ?? "<null>") + Resources.Messages.MessageSuffix(), null, null);
    }
    /// <summary>
    /// Only Buy and Sell have a string. Any other enum value throws ArgumentOutOfRangeException.
    /// </summary>
    private static string FormatTradeSide(ProtoOATradeSide side) => side switch
    {
        ProtoOATradeSide.Buy => Resources.Messages.BuySide(),
        ProtoOATradeSide.Sell => Resources.Messages.SellSide(),
        _ => throw new ArgumentOutOfRangeException(nameof(side), side, $"Unknown {nameof(ProtoOATradeSide)} value.")
    };
    /// <summary>
    /// A blank body is parsed as "{}", so the message falls back to the status text, e.g. status
    /// 422 gives "Alpaca API request failed with status 422.". The message is cut to 512 characters
    /// and the code to 128.
    /// </summary>
    private static AlpacaApiException BuildApiException(string responseBody, HttpStatusCode statusCode)
    {
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(responseBody) ? "{}" : responseBody);
            var root = document.RootElement;
            var message = GetOptionalString(root, "message") ?? GetOptionalString(root, "error") ?? $"Alpaca API request failed with status {(int)statusCode}.";
            return new AlpacaApiException(ContentReader.Truncate(message, 512), statusCode, ContentReader.Truncate(GetOptionalString(root, "code"), 128));
        }
        catch (JsonException)
        {
            // 脱敏：不把原始响应体塞进异常消息，只保留状态码。
            return new AlpacaApiException($"Alpaca API request failed with status {(int)statusCode} and an unreadable response body.", statusCode, null);
        }
    }
    private void RaiseOrderError(string errorCode, string description)
    {
        InvokeOrderErrorHandlers(new ProtoOAOrderErrorEvent { ErrorCode = errorCode, Description = description });
    }
    private void RaiseSpotEvent(ProtoOASpotEvent spotEvent)
    {
        // Takes a copy of the invocation list, so handlers added or removed during dispatch don't
        // change this pass. With no handlers the empty array skips the loop.
        var handlers = spotEventHandler?.GetInvocationList() ?? System.Array.Empty<Delegate>();
        for (var index = 0; index < handlers.Length; index++)
        {
            var handler = (EventHandler<ProtoOASpotEvent>)handlers[index];
            try
            {
                handler(this, spotEvent);
            }
            catch (Exception exception)
            {
                logger?.LogError(exception, "轮询订阅者处理 PriceUpdate 失败 | SymbolId={SymbolId}", spotEvent.SymbolId);
            }
        }
    }
    /// <summary>
    /// Adds to the queue without taking syncRoot and without draining. QueueExecutionLocked is the
    /// variant that takes the lock and then dispatches.
    /// </summary>
    private void EnqueueExecution(ProtoOAExecutionEvent executionEvent)
    {
        executionEvents.Enqueue(executionEvent);
    }
    private void QueueExecutionLocked(ProtoOAExecutionEvent executionEvent)
    {
        lock (syncRoot)
        {
            executionEvents.Enqueue(executionEvent);
        }
        DrainExecutions();
    }
    /// <summary>
    /// barLock makes sure only one thread dispatches at a time, so events are sent in queue order.
    /// syncRoot is held only while dequeuing, so handlers run without it and can queue more events,
    /// which this same loop then picks up.
    /// </summary>
    private void DrainExecutions()
    {
        lock (barLock)
        {
            while (true)
            {
                ProtoOAExecutionEvent dispatched;
                lock (syncRoot)
                {
                    if (executionEvents.Count == 0)
                    {
                        return;
                    }
                    dispatched = executionEvents.Dequeue();
                }
                // This call is outside syncRoot, so a slow handler doesn't block other threads
                // from queueing events.
                RaiseExecutionEvent(dispatched);
            }
        }
    }
    /// <summary>
    /// Each handler runs in its own try block. An exception is logged and the other handlers still
    /// get the event, so one subscriber can't stop the drain loop.
    /// </summary>
    private void RaiseExecutionEvent(ProtoOAExecutionEvent executionEvent)
    {
        var handlers = executionEventHandler?.GetInvocationList() ?? System.Array.Empty<Delegate>();
        for (var index = 0; index < handlers.Length; index++)
        {
            var handler = (EventHandler<ProtoOAExecutionEvent>)handlers[index];
            try
            {
                handler(this, executionEvent);
            }
            catch (Exception exception)
            {
                logger?.LogError(exception, "执行流回调失败");
            }
        }
    }
}
