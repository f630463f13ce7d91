/*
 * Sends new protection levels for a position through AmendOwnedProtectionAsync, then records the
 * returned order and any child legs in orderIndex and pendingOrders, both keyed by a hashed order
 * id. Positions with a positive id reuse the label and comment stored on their bracket entry.
 * Other positions get a label and comment built from the symbol. The snapshot then goes through
 * ResolveOrderSnapshot before it is returned.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using Orders;

namespace WELVORO.Alpaca
{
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
        /// volume, protection and mode pass unchanged to AmendOwnedProtectionAsync; a positionId of
        /// zero or less means the position has no tracked bracket entry.
        /// </summary>
        private async Task<OrderSnapshot> PlaceOrderAsync(Position position, long positionId, decimal volume, ProtectionLevels protection, ProtectionMode? mode, CancellationToken cancellationToken)
        {
            long symbolId = ResolveSymbolId(position.Symbol);
            // The exit side is the opposite of the position: a short exits with Buy and a long
            // exits with Sell.
            ProtoOATradeSide exitSide = position.IsShort ? ProtoOATradeSide.Buy : ProtoOATradeSide.Sell;
            string? label = null;
            string? comment = null;
            // If no bracket entry is found, label and comment stay null, which affects whether the
            // parent order gets a pendingOrders entry below.
            if (positionId > 0L && orderIndex.TryGetEntry(positionId, out BracketOrder bracket))
            {
                label = bracket.Label;
                comment = bracket.Comment;
            }

            OrderSnapshot order = await AmendOwnedProtectionAsync(position, volume, protection, mode, cancellationToken, label, comment, positionId).ConfigureAwait(false);
            // HashOrderId turns the Alpaca string id into the long key that both orderIndex and
            // pendingOrders use.
            long orderId = HashOrderId(order.AlpacaOrderId);
            // The order is treated as a parent when its class matches the resource string,
            // ignoring case, or when it has at least one leg; only then is its own Alpaca id
            // stored as parentAlpacaOrderId.
            bool hasLinkedLegs = string.Equals(order.OrderClass, Resources.Messages.CR(), StringComparison.OrdinalIgnoreCase)
                || (order.Legs != null && order.Legs.Count > 0);
            string? parentAlpacaOrderId = hasLinkedLegs ? order.AlpacaOrderId : null;

            if (positionId > 0L)
            {
                // An empty string is recorded when the bracket entry is missing.
                string entryAlpacaOrderId = orderIndex.TryGetEntry(positionId, out BracketOrder entry) ? entry.EntryAlpacaOrderId : string.Empty;
                // The entry side is coded as 2 for a short position and 1 for a long one.
                int entrySide = position.IsShort ? 2 : 1;
                orderIndex.AddProtectionOrder(positionId, entryAlpacaOrderId, symbolId, position.Symbol, entrySide, orderId, order.AlpacaOrderId, null, label, comment, parentAlpacaOrderId);
                // The parent order gets pending state only when it has a non-blank label or
                // comment, while every leg below always gets one.
                if (!string.IsNullOrWhiteSpace(label) || !string.IsNullOrWhiteSpace(comment))
                {
                    pendingOrders[orderId] = new ProtectionState(label, comment, symbolId, exitSide, order.UpdatedAtUtc, true, true, 0L);
                }

                if (order.Legs != null)
                {
                    foreach (OrderSnapshot leg in order.Legs)
                    {
                        long legId = HashOrderId(leg.AlpacaOrderId);
                        orderIndex.AddProtectionOrder(positionId, entryAlpacaOrderId, symbolId, position.Symbol, entrySide, legId, leg.AlpacaOrderId, order.AlpacaOrderId, label, comment, parentAlpacaOrderId);
                        // Each leg keeps its own side and update time rather than exitSide, and
                        // falls back to the parent's ClientOrderId when there is no label.
                        pendingOrders[legId] = new ProtectionState(label ?? order.ClientOrderId, comment, symbolId, leg.Side, leg.UpdatedAtUtc, true, true, 0L);
                    }
                }
            }
            else
            {
                // The symbol is prefixed with resource strings, so the label and comment are never
                // blank here and the parent order is always added to pendingOrders.
                string syntheticLabel = string.Concat(Resources.Messages.cA(), position.Symbol);
                string syntheticComment = string.Concat(Resources.Messages.ca(), position.Symbol);
                orderIndex.RecordProtectionOrder(orderId, order.AlpacaOrderId, symbolId, position.Symbol, null, parentAlpacaOrderId, syntheticLabel, syntheticComment);
                pendingOrders[orderId] = new ProtectionState(syntheticLabel, syntheticComment, symbolId, exitSide, order.UpdatedAtUtc, true, true, 0L);

                if (order.Legs != null)
                {
                    foreach (OrderSnapshot leg in order.Legs)
                    {
                        long legId = HashOrderId(leg.AlpacaOrderId);
                        orderIndex.RecordProtectionOrder(legId, leg.AlpacaOrderId, symbolId, position.Symbol, order.AlpacaOrderId, parentAlpacaOrderId, syntheticLabel, syntheticComment);
                        pendingOrders[legId] = new ProtectionState(syntheticLabel, syntheticComment, symbolId, leg.Side, leg.UpdatedAtUtc, true, true, 0L);
                    }
                }
            }

            // The out value is discarded, and the snapshot from the amend call is what the method
            // returns.
            ResolveOrderSnapshot(order, out _, false);
            return order;
        }
    }
}
