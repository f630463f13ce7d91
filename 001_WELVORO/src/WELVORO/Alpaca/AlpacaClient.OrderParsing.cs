/*
 * Turns Alpaca order JSON into validated OrderSnapshot records and registers crypto orders with
 * the client's order tracking. ParseOrder reads the order and any legs, rejecting malformed or
 * inconsistent data with AlpacaApiException. It then hands only the top-level order to
 * TrackOrderWithLegs, which walks the legs itself. Nearby helpers validate bar values, convert
 * prices to provider relative integers, queue rejection execution events, and map hashed numeric
 * order ids back to Alpaca order id strings.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.Engine.Native;
using Orders;

namespace WELVORO.Alpaca
{
    public sealed partial class AlpacaClient :
        ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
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
        /// Throws InvalidDataException for any rule it breaks. The high must be at least the larger
        /// of open and close, and the low at most the smaller. For example, open 10, close 12 and
        /// high 11 fails because 11 &lt; 12. Volume may be zero but not negative.
        /// </summary>
        private static void ValidateProtectionOrder(long timestamp, decimal open, decimal high, decimal low, decimal close, long volume)
        {
            if (timestamp <= 0)
                throw new InvalidDataException("Alpaca bar has an invalid timestamp.");
            if (open <= 0m || high <= 0m || low <= 0m || close <= 0m)
                throw new InvalidDataException("Alpaca bar has a non-positive price.");
            if (high < Math.Max(open, close) || low > Math.Min(open, close) || high < low)
                throw new InvalidDataException($"Alpaca bar has inconsistent prices: open {open}, high {high}, low {low}, close {close}.");
            if (volume < 0)
                throw new InvalidDataException($"Alpaca bar has invalid volume {volume}.");
        }
        /// <summary>
        /// The static form takes the digit count from the caller, while ToRelativePrice below uses
        /// this client's PriceDigits; both defer the conversion to NativeEngine.
        /// </summary>
        private static long ToRelativePriceWithDigits(decimal price, int digits) => NativeEngine.ToProviderRelativePrice(price, digits);
        private long ToRelativePrice(decimal price) => NativeEngine.ToProviderRelativePrice(price, this.PriceDigits);
        /// <summary>
        /// Builds an OrderRejected event that carries only the position id and error code, queues
        /// it, and returns the same instance so the caller can also hand it back directly.
        /// </summary>
        private ProtoOAExecutionEvent CreatePositionErrorEvent(long positionId, string errorCode)
        {
            ProtoOAExecutionEvent executionEvent = new()
            {
                ExecutionType = ProtoOAExecutionType.OrderRejected,
                ErrorCode = errorCode,
                Position = new ProtoOAPosition { PositionId = positionId }
            };
            this.QueueExecutionLocked(executionEvent);
            return executionEvent;
        }
        /// <summary>
        /// Same as CreatePositionErrorEvent, except the event is keyed by an order id instead of a
        /// position id.
        /// </summary>
        private ProtoOAExecutionEvent CreateOrderErrorEvent(long orderId, string errorCode)
        {
            ProtoOAExecutionEvent executionEvent = new()
            {
                ExecutionType = ProtoOAExecutionType.OrderRejected,
                ErrorCode = errorCode,
                Order = new ProtoOAOrder { OrderId = orderId }
            };
            this.QueueExecutionLocked(executionEvent);
            return executionEvent;
        }
        /// <summary>
        /// Looks up the Alpaca id stored by TrackOrderWithLegs under the hashed numeric id. When
        /// the id is unknown and required is false, it returns an empty string instead of throwing.
        /// </summary>
        private string GetAlpacaOrderId(long orderId, bool required = true)
        {
            if (alpacaOrderIds.TryGetValue(orderId, out string? alpacaOrderId)) return alpacaOrderId;
            if (!required) return string.Empty;
            throw new AlpacaApiException($"No Alpaca order id is associated with order {orderId}.");
        }
        /// <summary>
        /// Passes every order through ApplyClientOrderId, so the result has the same count and
        /// order as the input. The lookup is keyed by Alpaca order id without regard to case, so
        /// two inputs whose ids differ only in case make ToDictionary throw.
        /// </summary>
        private static IReadOnlyList<OrderSnapshot> DeduplicateBySymbol(IReadOnlyList<OrderSnapshot> orders)
        {
            ClientOrderIdMapper mapper = new ClientOrderIdMapper();
            mapper.replacedOrders = orders.ToDictionary(order => order.AlpacaOrderId, StringComparer.OrdinalIgnoreCase);
            mapper.clientToAlpacaIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            mapper.pendingIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return orders.Select(mapper.ApplyClientOrderId).ToArray();
        }
        /// <summary>
        /// Legs are parsed recursively with track false and with this order's trimmed id and
        /// normalized symbol as parent values. Only the outermost call tracks, and
        /// TrackOrderWithLegs then visits the legs itself, so no leg is registered twice.
        /// </summary>
        private OrderSnapshot ParseOrder(JsonElement element, string? parentOrderId = null, string? parentSymbol = null, bool track = true)
        {
            if (element.ValueKind != JsonValueKind.Object)
                throw new AlpacaApiException("Expected an Alpaca order object.");
            string? orderId = GetOptionalString(element, "id");
            // A leg that omits its own symbol inherits the parent's symbol.
            string? rawSymbol = GetOptionalString(element, "symbol") ?? parentSymbol;
            if (string.IsNullOrWhiteSpace(orderId))
                throw new AlpacaApiException("Alpaca order omitted its id.");
            if (string.IsNullOrWhiteSpace(rawSymbol))
                throw new AlpacaApiException($"Alpaca order {orderId} omitted its symbol.");
            string symbol = NormalizeSymbol(rawSymbol, GetOptionalString(element, "asset_class"));

            List<OrderSnapshot> legs = new();
            if (element.TryGetProperty("legs", out JsonElement legsElement) && legsElement.ValueKind != JsonValueKind.Null)
            {
                if (legsElement.ValueKind != JsonValueKind.Array)
                    throw new AlpacaApiException($"Alpaca order {orderId} returned an invalid legs field.");
                foreach (JsonElement legElement in legsElement.EnumerateArray())
                {
                    OrderSnapshot? leg = this.ParseOrder(legElement, orderId.Trim(), symbol, track: false);
                    if (leg != null) legs.Add(leg);
                }
                // Leg ids are compared without regard to case, matching the comparer used
                // elsewhere for Alpaca ids.
                IGrouping<string, OrderSnapshot>? duplicate = legs.GroupBy(leg => leg.AlpacaOrderId, StringComparer.OrdinalIgnoreCase).FirstOrDefault(group => group.Count() > 1);
                if (duplicate != null)
                    throw new AlpacaApiException($"Alpaca order {orderId} contains duplicate leg {duplicate.Key}.");
            }

            // A missing or null qty counts as zero, which sends the order into the rejection
            // branch below. Notional-sized orders get their own message there.
            bool hasQuantity = element.TryGetProperty("qty", out JsonElement quantityElement) && quantityElement.ValueKind != JsonValueKind.Null;
            decimal quantity = hasQuantity ? GetRequiredDecimal2(element, "qty") : 0m;
            if (quantity <= 0m)
            {
                decimal notional = GetDecimal(element, "notional");
                if (notional > 0m)
                    throw new AlpacaApiException($"Alpaca order {orderId} uses notional amount {notional}; only quantity-based orders are supported.");
                throw new AlpacaApiException($"Alpaca order {orderId} has no positive quantity.");
            }
            decimal filledQuantity = GetRequiredDecimal2(element, "filled_qty");
            string? status = GetOptionalString(element, "status");
            // Either test marks a partial fill. For example, qty 10 with filled_qty 4 counts as
            // partially filled even when the status still reads "new".
            bool partiallyFilled = string.Equals(status, "partially_filled", StringComparison.OrdinalIgnoreCase)
                || (filledQuantity > 0m && filledQuantity < quantity);

            // Submission and update times are required for every order. A fill time is required
            // only when the status is exactly "filled", compared without regard to case.
            DateTime? submittedAt = ReadNullableUtcTimestamp(element, "submitted_at");
            if (!submittedAt.HasValue)
                throw new AlpacaApiException($"Alpaca order {orderId} omitted its submission timestamp.");
            DateTime? updatedAt = ReadNullableUtcTimestamp(element, "updated_at");
            if (!updatedAt.HasValue)
                throw new AlpacaApiException($"Alpaca order {orderId} omitted its update timestamp.");
            DateTime? filledAt = ReadNullableUtcTimestamp(element, "filled_at");
            bool filled = string.Equals(status, "filled", StringComparison.OrdinalIgnoreCase);
            if (filled && !filledAt.HasValue)
                throw new AlpacaApiException($"Alpaca filled order {orderId} omitted its fill timestamp.");

            decimal? averagePrice = GetOptionalDecimal(element, "filled_avg_price");
            // Any filled or partially filled order must report both a positive filled quantity and
            // a positive average price. Otherwise a snapshot with an unusable fill would be
            // produced.
            if ((filled || partiallyFilled) && (filledQuantity <= 0m || !averagePrice.HasValue || averagePrice.GetValueOrDefault() <= 0m))
                throw new AlpacaApiException($"Alpaca order {orderId} reports a fill without a positive filled quantity and average fill price.");

            string? orderType = GetOptionalString(element, "type");
            OrderSnapshot order = new OrderSnapshot(
                orderId.Trim(),
                symbol,
                quantity,
                filledQuantity,
                ParseTradeSide(GetOptionalString(element, "side")),
                ParseOrderType(orderType),
                ParseOrderStatus(status),
                GetOptionalDecimal(element, "limit_price"),
                GetOptionalDecimal(element, "stop_price"),
                averagePrice,
                submittedAt.GetValueOrDefault(),
                updatedAt.GetValueOrDefault(),
                filledAt,
                GetOptionalString(element, "client_order_id"),
                partiallyFilled,
                GetOptionalString(element, "order_class"),
                GetOptionalString(element, "time_in_force"),
                GetOptionalString(element, "replaced_by"),
                parentOrderId,
                legs,
                status,
                orderType,
                false);
            // Only the top-level parse reaches this point with track true.
            if (track)
                this.TrackOrderWithLegs(order);
            return order;
        }
        /// <summary>
        /// Orders on non-crypto symbols are ignored entirely. Unfinished orders store their
        /// hashed-id to Alpaca-id mapping so GetAlpacaOrderId can find them later. Finished orders
        /// add no mapping, but an existing entry is not removed here.
        /// </summary>
        private void TrackOrderWithLegs(OrderSnapshot order)
        {
            if (!this.IsCryptoSymbol(order.Symbol))
                return;

            long orderId = this.HashOrderId(order.AlpacaOrderId);
            if (!IsOrderFinished(order))
                alpacaOrderIds[orderId] = order.AlpacaOrderId;
            ProtectionState state = this.ResolveOrder(order, orderId);
            this.SyncOrder(order, state, false);
            if (order.Legs != null)
            {
                // Legs are tracked before the parent's submission is recorded, so each leg's state
                // is synced and recorded first.
                foreach (OrderSnapshot leg in order.Legs) this.TrackOrderWithLegs(leg);
            }
            this.RecordOrderSubmission(order, orderId);
        }
    }
}
