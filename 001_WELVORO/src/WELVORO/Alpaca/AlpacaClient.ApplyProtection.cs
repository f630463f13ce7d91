/*
 * Places stop-loss and take-profit orders for a position and reads JSON message arrays from a
 * WebSocket connection. ApplyProtectionAsync walks the protection orders in list order, first
 * taking off the quantity still pending close and then capping each order by a shared available
 * quantity. That available quantity shrinks as orders are placed, and a failed order is reported
 * without stopping the loop. WaitForJsonMessageAsync reads frames until one element passes a
 * filter and collects permitted side messages into a caller list. ReceiveMessagesAsync sends every
 * element to HandleMessage until cancellation.
 */
#pragma warning disable CS1591

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Orders;
using WebSocketErrors;

namespace WELVORO.Alpaca
{
    public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
    {
        private async Task ApplyProtectionAsync(Position position, IReadOnlyList<ProtectionOrder> orders, decimal remaining, CancellationToken cancellationToken)
        {
            var pendingClose = remaining;
            // Available quantity is clamped to the range zero to Quantity: Quantity 10 with
            // AvailableQuantity 12 gives 10, and AvailableQuantity -3 gives 0.
            var available = position.AvailableQuantity.HasValue
                ? Math.Min(position.Quantity, Math.Max(decimal.Zero, position.AvailableQuantity.Value))
                : position.Quantity;
            foreach (var order in orders)
            {
                var outstanding = order.RemainingQuantity;
                // A positive pending close is taken from the earliest orders first. With orders of
                // 4 and 6 and pendingClose 5, the first order becomes 0 and is skipped, and the
                // second becomes 5.
                if (pendingClose > decimal.Zero)
                {
                    var consumed = Math.Min(outstanding, pendingClose);
                    outstanding -= consumed;
                    pendingClose -= consumed;
                }
                else if (pendingClose < decimal.Zero)
                {
                    // A negative pending close is added to this order: pendingClose -2 on an order
                    // of 3 gives 5.
                    outstanding += -pendingClose;
                }
                outstanding = Math.Min(outstanding, available);
                if (outstanding <= decimal.Zero) continue;
                // An order with neither level is skipped, but it has still used up part of a
                // positive pending close.
                if (!order.StopLoss.HasValue && !order.TakeProfit.HasValue) continue;
                // The negative excess is cleared only here, after the skip checks. An order that
                // is skipped passes the excess on to the next order.
                if (pendingClose < decimal.Zero) pendingClose = decimal.Zero;
                try
                {
                    await PlaceOrderAsync(position, order.EntryOrderId, outstanding, new ProtectionLevels(order.StopLoss, order.TakeProfit), null, cancellationToken).ConfigureAwait(false);
                    // Available quantity drops only when placement succeeds, so a failed order's
                    // quantity stays open for later orders.
                    available = Math.Max(decimal.Zero, available - outstanding);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
                {
                    // Cancellation by this method's token propagates. Any other exception is
                    // logged and raised as an order error, and the loop moves on to the next
                    // order.
                    logger?.LogWarning(ex, Resources.Messages.LL(), position.Symbol, order.EntryOrderId);
                    RaiseOrderError(Resources.Messages.Ll(), $"{Resources.Messages.LM()}{position.Symbol}{Resources.Messages.Lm()}{order.EntryOrderId}{Resources.Messages.LN()}{ex.Message}");
                }
            }
        }

        private async Task<JsonElement> WaitForJsonMessageAsync(IWebSocketConnection transport, Func<JsonElement, bool> filter, CancellationToken cancellationToken, List<JsonElement> items)
        {
            // The byte count adds up over every frame read during one wait, so the limit caps the
            // total received, not the size of one frame.
            var receivedBytes = 0;
            while (true)
            {
                var message = await transport.AcceptAsync(cancellationToken).ConfigureAwait(false);
                ValidateCloseMessage(message, Resources.Messages.Ln());
                receivedBytes += message.Payload.Length;
                if (receivedBytes > 4194304)
                {
                    throw new WebSocketProtocolException(Resources.Messages.LO());
                }
                using var document = ParseJsonDocument(message.Payload, Resources.Messages.Lo());
                JsonElement? match = null;
                foreach (var element in EnumerateElements(document.RootElement, Resources.Messages.Lo()))
                {
                    // An error element anywhere in the frame ends the wait with an exception, even
                    // if a match came earlier in that frame.
                    if (TryReadErrorCode(element, out var code, out var errorMessage))
                    {
                        throw BuildErrorException(code, errorMessage, true);
                    }
                    if (filter(element))
                    {
                        // Two matching elements in one frame count as a protocol error.
                        if (match.HasValue)
                        {
                            throw new WebSocketProtocolException(Resources.Messages.LP());
                        }
                        // The element is cloned because the parsed document is disposed at the end
                        // of each frame.
                        match = element.Clone();
                        continue;
                    }
                    var type = GetRequiredMessageString(element, Resources.Messages.Dr(), Resources.Messages.Lp());
                    var expected = type == Resources.Messages.Ds()
                        || type == Resources.Messages.aS()
                        || type == Resources.Messages.Dt()
                        || (UseCrypto && (type == Resources.Messages.BD() || type == Resources.Messages.DT()));
                    // With a null list, any non-matching element is rejected. Otherwise only the
                    // listed types are kept, with two more allowed when UseCrypto is set.
                    if (items == null || !expected)
                    {
                        throw new WebSocketProtocolException(Resources.Messages.LQ() + type + Resources.Messages.I());
                    }
                    items.Add(element.Clone());
                }
                // The return comes after the whole frame is handled, so the elements after the
                // match are still collected.
                if (match.HasValue)
                {
                    return match.Value;
                }
            }
        }

        private async Task ReceiveMessagesAsync(IWebSocketConnection transport, CancellationToken cancellationToken)
        {
            // The loop also ends when AcceptAsync, close validation or parsing throws.
            while (!cancellationToken.IsCancellationRequested)
            {
                var message = await transport.AcceptAsync(cancellationToken).ConfigureAwait(false);
                ValidateCloseMessage(message, Resources.Messages.Ln());
                using var document = ParseJsonDocument(message.Payload, Resources.Messages.Lo());
                foreach (var element in EnumerateElements(document.RootElement, Resources.Messages.Lo()))
                {
                    // HandleMessage gets elements that are still tied to the live document, which
                    // is disposed once the frame is done.
                    HandleMessage(element);
                }
            }
        }
    }
}
