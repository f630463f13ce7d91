/*
 * Amends pending orders on the broker and defines small helpers that build HTTP requests or match
 * fee activity to an order. AmendPendingOrderAsync validates the new prices, then either patches
 * the order or just fetches it. When a patch gives the order a new id, it moves the stored
 * protection state to that id and marks the old tracked order as replaced under both state locks.
 * It returns an OrderReplaced event or a general execution event.
 * OrderSubmitter.ReducePositionAsync resolves the position's symbol and submits the order through
 * the client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate
    , ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// Only the prices that are supplied go into the patch body. With neither price, no request is
    /// sent and the current order is fetched and reported instead.
    /// </summary>
    public async Task<ProtoOAExecutionEvent> AmendPendingOrderAsync(long orderId, double? limitPrice = null, double? stopPrice = null, CancellationToken cancellationToken = default)
    {
        string alpacaOrderId = GetAlpacaOrderId(orderId, true);
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        if (stopPrice.HasValue)
        {
            // Each price is checked by ToValidatedDecimal and then formatted. The parameter name
            // goes into the check, so a failure identifies which price was rejected.
            parameters[Resources.Messages.StopPriceKey()] = FormatValidatedPrice(ToValidatedDecimal(stopPrice.Value, Resources.Messages.StopPriceParameter()));
        }

        if (limitPrice.HasValue)
        {
            parameters[Resources.Messages.LimitPriceKey()] = FormatValidatedPrice(ToValidatedDecimal(limitPrice.Value, Resources.Messages.LimitPriceParameter()));
        }

        // For crypto, the existing order is fetched first so its symbol can be checked before any
        // patch is sent. A missing order throws AlpacaApiException.
        if (UseCrypto && parameters.Count > 0)
        {
            OrderSnapshot current = await FetchOrderRecordAsync(orderId, cancellationToken).ConfigureAwait(false)
                ?? throw new AlpacaApiException($"{Resources.Messages.OrderNotFoundPrefix()}{orderId}{Resources.Messages.OrderNotFoundSuffix()}", null, null);
            ValidateCryptoSymbol(current.Symbol);
        }

        // The protection state is read under the old id before the patch, and a default value is
        // used when none is stored. It is later copied to the replacement id.
        ProtectionState protection = pendingOrders.TryGetValue(orderId, out ProtectionState existing) ? existing : default(ProtectionState);
        OrderSnapshot order;
        if (parameters.Count != 0)
        {
            order = await SendPayloadAsync(alpacaOrderId, parameters, cancellationToken, null).ConfigureAwait(false);
        }
        else
        {
            order = await FetchOrderRecordAsync(orderId, cancellationToken).ConfigureAwait(false)
                ?? throw new AlpacaApiException($"{Resources.Messages.OrderNotFoundPrefix()}{orderId}{Resources.Messages.OrderNotFoundSuffix()}", null, null);
        }

        // The broker id returned for the order is hashed into the numeric id space. If it differs
        // from orderId, the broker has created a replacement order.
        long newOrderId = HashOrderId(order.AlpacaOrderId);
        if (parameters.Count > 0)
        {
            // Copying the state under the new id keeps its label and comment attached after
            // replacement. When no label is stored, the position note falls back to the client
            // order id.
            pendingOrders[newOrderId] = protection;
            RecordPositionNote(order.Symbol, order.Side, newOrderId, protection.Label ?? order.ClientOrderId, protection.Comment, order.UpdatedAtUtc);
            if (newOrderId != orderId)
            {
                // The bracket index is relinked only for non-crypto orders that have an entry
                // under the old id.
                if (!UseCrypto && orderIndex.TryGetEntry(orderId, out BracketOrder _))
                {
                    orderIndex.RelinkEntry(orderId, newOrderId, order.AlpacaOrderId);
                }

                // Takes stateLock before syncRoot, so the tracked snapshot, stream generation and
                // revision change together.
                lock (stateLock)
                {
                    lock (syncRoot)
                    {
                        // Only an unfinished tracked order is rewritten. It becomes cancelled with
                        // a replaced raw status and points to the new broker id, and it is kept
                        // through a healthy reconcile. The checked increment throws
                        // OverflowException instead of wrapping.
                        if (trackedOrders.TryGetValue(orderId, out TrackedOrder tracked) && !IsOrderFinished(tracked.Snapshot))
                        {
                            OrderSnapshot replaced = tracked.Snapshot with { OrderStatus = ProtoOAOrderStatus.OrderStatusCancelled, RawStatus = Resources.Messages.ReplacedStatus(), ReplacedByAlpacaOrderId = order.AlpacaOrderId };
                            tracked.Snapshot = replaced;
                            tracked.LastStreamGeneration = streamGeneration;
                            tracked.PreserveAcrossHealthyReconcile = true;
                            orderRevision = checked(orderRevision + 1L);
                            PruneRecentOrders(orderId, tracked.Snapshot.SubmittedAtUtc);
                        }
                    }
                }
            }
        }

        OrderSnapshot resolved = ResolveOrderSnapshot(order, out bool _, false);
        // An accepted order with no partial fill is reported as OrderReplaced. Any other resolved
        // state goes through ToExecutionEvent with empty protection levels.
        if (resolved.OrderStatus == ProtoOAOrderStatus.OrderStatusAccepted && !resolved.IsPartiallyFilled)
        {
            return new ProtoOAExecutionEvent
            {
                ExecutionType = ProtoOAExecutionType.OrderReplaced,
                Order = ToProtoOAOrder(resolved),
            };
        }

        return ToExecutionEvent(resolved, null, default(ProtectionLevels));
    }

    private sealed partial class OrderSubmitter
    {
        /// <summary>
        /// Crypto symbols are validated, and crypto requests that set Quantity or LimitPrice are
        /// refused with NotSupportedException. The protection levels built from Quantity and
        /// LimitPrice are sent with the submission and attached to the returned event, so both use
        /// the same values.
        /// </summary>
        internal async Task<ProtoOAExecutionEvent> ReducePositionAsync(Action callback)
        {
            SymbolEntry entry = Client.GetPositionSymbol(PositionId);
            string symbol = entry.Symbol.Ticker;
            Client.ValidateCryptoSymbol(symbol);
            if (Client.UseCrypto && (Quantity.HasValue || LimitPrice.HasValue))
            {
                throw new NotSupportedException(Resources.Messages.CryptoProtectionNotSupported());
            }

            ProtectionLevels protection = Client.AreOptionalTimestampsClose(Quantity, LimitPrice);
            decimal volume = ToNanoUnits(Price);
            string orderType = FormatOrderType(OrderType);
            OrderSnapshot submitted = await Client.SubmitOrderAsync(
                symbol,
                Side,
                volume,
                orderType,
                StopPrice,
                TakeProfitPrice,
                Label,
                Comment,
                UseDefaults,
                CancellationToken,
                protection,
                default(ProtectionMode?),
                null,
                null,
                false,
                callback).ConfigureAwait(false);
            OrderSnapshot resolved = Client.ResolveOrderSnapshot(submitted, out bool _, false);
            return Client.ToExecutionEvent(resolved, null, protection);
        }
    }

    /// <summary>
    /// The id is escaped with Uri.EscapeDataString, so reserved characters such as slashes stay
    /// inside one path segment between the prefix and suffix.
    /// </summary>
    private sealed class ApiRequest
    {
        public string EscapedId;

        internal HttpRequestMessage BuildRequest()
        {
            return new HttpRequestMessage(HttpMethod.Get, Resources.Messages.ApiPathPrefix() + Uri.EscapeDataString(EscapedId) + Resources.Messages.ApiPathSuffix());
        }
    }

    private sealed class OrderPageFilter
    {
        public DateTime? SinceUtc;

        /// <summary>
        /// The bound is inclusive. SinceUtc.Value throws InvalidOperationException when SinceUtc is
        /// null, so the field must be set before this is called.
        /// </summary>
        internal bool IsSubmittedSince(BrokerOrderRecord record)
        {
            return record.SubmittedAtUtc >= SinceUtc.Value;
        }
    }

    private sealed class OrderLookupRequest
    {
        public string OrderIdEscaped;

        internal HttpRequestMessage BuildRequest()
        {
            // The order id is escaped and appended to the lookup prefix. Nothing follows it.
            return new HttpRequestMessage(HttpMethod.Get, Resources.Messages.LookupPathPrefix() + Uri.EscapeDataString(OrderIdEscaped));
        }
    }

    private sealed class RawGetRequest
    {
        /// <summary>
        /// RawPath is appended without escaping, so the caller must supply an already encoded path
        /// and query.
        /// </summary>
        public string RawPath;

        internal HttpRequestMessage BuildRequest()
        {
            return new HttpRequestMessage(HttpMethod.Get, Resources.Messages.ApiPathPrefix() + RawPath);
        }
    }

    /// <summary>
    /// Sends Body as UTF-8 JSON in a POST to a single fixed path.
    /// </summary>
    private sealed class BodyContext
    {
        public string Body;

        internal HttpRequestMessage BuildRequest()
        {
            return new HttpRequestMessage(HttpMethod.Post, Resources.Messages.PostPath())
            {
                Content = new StringContent(Body, Encoding.UTF8, Resources.Messages.JsonMediaType()),
            };
        }
    }

    private sealed class PatchOrderRequest
    {
        /// <summary>
        /// Path is appended to the API prefix unescaped, just as in RawGetRequest.
        /// </summary>
        public string Path;

        public string Body;

        internal HttpRequestMessage BuildRequest()
        {
            return new HttpRequestMessage(HttpMethod.Patch, Resources.Messages.ApiPathPrefix() + Path)
            {
                Content = new StringContent(Body, Encoding.UTF8, Resources.Messages.JsonMediaType()),
            };
        }
    }

    private sealed class DeleteOrderRequest
    {
        /// <summary>
        /// Path is appended unescaped and no body is sent.
        /// </summary>
        public string Path;

        internal HttpRequestMessage BuildRequest()
        {
            return new HttpRequestMessage(HttpMethod.Delete, Resources.Messages.ApiPathPrefix() + Path);
        }
    }

    private sealed class CryptoFeeEvidenceMatcher
    {
        public OrderSnapshot Order;

        public DateTime ExpectedTime;

        /// <summary>
        /// A fee activity matches only when its order id equals the order's broker id under ordinal
        /// comparison and its transaction time equals ExpectedTime exactly. The tuple's bool is not
        /// examined.
        /// </summary>
        internal bool MatchesEvidence(ValueTuple<AlpacaCryptoFeeActivity, bool> evidence)
        {
            return string.Equals(evidence.Item1.OrderId, Order.AlpacaOrderId, StringComparison.Ordinal)
                && evidence.Item1.TransactionTimeUtc == ExpectedTime;
        }
    }
}
