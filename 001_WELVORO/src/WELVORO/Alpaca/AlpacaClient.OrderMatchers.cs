/*
 * Nested helper classes of AlpacaClient that hold captured values in public fields and expose
 * predicate or builder methods over them, so each must be filled in before its method runs. Order
 * snapshots are filtered by symbol, side, unfinished state and whether Client.HasReplacement
 * reports a replacement for the hashed Alpaca id. Broker orders are filtered by entry order id and
 * remaining quantity, and protection orders by side, price presence and parent id. The two
 * submission holders pass their fields to Client.SubmitOrderAsync, resolve the returned order
 * snapshot and convert it into a ProtoOAExecutionEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Orders;
using Resources;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : global::WELVORO.Core.LiveBroker.ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
    global::WELVORO.Core.LiveBroker.ILiveBrokerAccountValuesSource,
    global::WELVORO.Core.LiveBroker.ILiveBrokerEquityHistorySource,
    IDisposable,
    global::WELVORO.Core.LiveBroker.ILiveBrokerMinuteBarStream,
    global::WELVORO.Core.LiveBroker.ILiveBrokerMarketDataContinuitySource,
    global::WELVORO.Core.LiveBroker.ILiveBrokerLatestQuoteSource,
    global::WELVORO.Core.LiveBroker.ILiveBrokerCapabilityGate,
    global::WELVORO.Core.LiveBroker.ILiveBrokerPositionProtectionCapabilities,
    global::WELVORO.Core.LiveBroker.ILiveBrokerNativeProtectionExecutionSource,
    global::WELVORO.Core.LiveBroker.ILiveBrokerProtectionOrderSource,
    global::WELVORO.Core.LiveBroker.ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    global::WELVORO.Core.LiveBroker.ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    global::WELVORO.Core.LiveBroker.ILiveBrokerOwnedExitOrderProbe,
    global::WELVORO.Core.LiveBroker.ILiveBrokerProtectionResizePolicy
{
    private sealed partial class ClosureScope
    {
        /// <summary>
        /// True only when all three checks pass: the entry id matches EntryOrder, some quantity
        /// remains, and the order id is not already in OrderIds. For example, an order of the right
        /// entry with RemainingQuantity 0 is rejected before the set lookup.
        /// </summary>
        internal bool MatchesOwnedEntry(BrokerOrder order)
        {
            if (order.EntryOrderId != EntryOrder.EntryOrderId)
                return false;
            if (order.RemainingQuantity <= decimal.Zero)
                return false;
            // Orders whose ids are already in the OrderIds set are excluded, so the same order is
            // not matched twice against this scope.
            return !OrderIds.OrderIds.Contains(order.OrderId);
        }
    }

    private sealed class OpenEntryGroupMatcher
    {
        public IGrouping<long, OrderDetails> EntryGroup;

        /// <summary>
        /// EntryGroup must be assigned before this is called, because its Key is the entry order id
        /// compared here; a zero or negative remainder counts as closed.
        /// </summary>
        internal bool HasOpenRemainder(BrokerOrder order)
        {
            if (order.EntryOrderId != EntryGroup.Key)
                return false;
            return order.RemainingQuantity > decimal.Zero;
        }
    }

    private sealed class CloseOrderMatcher
    {
        public long? CloseOrderId;

        /// <summary>
        /// A null CloseOrderId acts as a wildcard that matches every record; otherwise the ids must
        /// be equal.
        /// </summary>
        internal bool MatchesCloseOrder(CloseOrderRecord record)
        {
            if (!CloseOrderId.HasValue)
                return true;
            return record.CloseOrderId == CloseOrderId.Value;
        }

        /// <summary>
        /// Applies exactly the same rule as MatchesCloseOrder, so either can serve as the
        /// predicate.
        /// </summary>
        internal bool MatchesCloseOrderCheck(CloseOrderRecord record)
        {
            if (!CloseOrderId.HasValue)
                return true;
            return record.CloseOrderId == CloseOrderId.Value;
        }
    }

    /// <summary>
    /// Client and Side must be set before the side predicates run. MatchesSideOpen and
    /// MatchesSideClosed apply identical checks: same side, not finished, and no replacement
    /// recorded.
    /// </summary>
    private sealed class BuildContext
    {
        public string Symbol;
        public ProtoOATradeSide Side;
        public AlpacaClient Client;
        public Func<OrderSnapshot, bool> SymbolPredicate;
        public Func<OrderSnapshot, bool> SideOpenPredicate;
        public Func<OrderSnapshot, bool> SideClosedPredicate;

        internal bool MatchesSymbol(OrderSnapshot order)
        {
            // Ordinal case-insensitive, so a snapshot symbol "aapl" matches a Symbol of "AAPL".
            return string.Equals(order.Symbol, Symbol, StringComparison.OrdinalIgnoreCase);
        }

        internal bool MatchesSideOpen(OrderSnapshot order)
        {
            if (order.Side != Side)
                return false;
            if (IsOrderFinished(order))
                return false;
            // The Alpaca string id is hashed to the client's numeric id form before the
            // replacement lookup.
            return !Client.HasReplacement(Client.HashOrderId(order.AlpacaOrderId));
        }

        internal bool MatchesSideClosed(OrderSnapshot order)
        {
            if (order.Side != Side)
                return false;
            if (IsOrderFinished(order))
                return false;
            return !Client.HasReplacement(Client.HashOrderId(order.AlpacaOrderId));
        }
    }

    private sealed class OrderIdMatcher
    {
        public string AlpacaOrderId;
        public Func<OrderSnapshot, bool> OrderIdPredicate;

        internal bool MatchesAlpacaOrderId(OrderSnapshot order)
        {
            // Alpaca ids are compared ignoring case, so ids that differ only in letter case are
            // treated as the same order.
            return string.Equals(order.AlpacaOrderId, AlpacaOrderId, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ExitAccumulator
    {
        public LiveBrokerOwnedEntry LiveEntry;
        public Func<BrokerOrder, bool> EntryPredicate;

        /// <summary>
        /// Matches purely on entry id; unlike ClosureScope it does not look at remaining quantity.
        /// </summary>
        internal bool MatchesLiveEntry(BrokerOrder order)
        {
            return order.EntryOrderId == LiveEntry.OrderId;
        }

        internal bool MatchesLiveEntryCheck(BrokerOrder order)
        {
            return order.EntryOrderId == LiveEntry.OrderId;
        }
    }

    private sealed class EntryIdMatcher
    {
        public long EntryId;

        internal bool MatchesEntryId(BrokerOrder order)
        {
            return order.EntryOrderId == EntryId;
        }
    }

    private sealed class SendRequestDraft
    {
        public string Query;

        internal HttpRequestMessage BuildSearchRequest()
        {
            // The query is trimmed and then URI-escaped before being appended to the base from
            // Messages.JW(), so "  ab c " becomes "ab%20c". Query must be non-null, or Trim
            // throws.
            return new HttpRequestMessage(HttpMethod.Get, Messages.JW() + Uri.EscapeDataString(Query.Trim()));
        }
    }

    private sealed class AssetRequest
    {
        public string AssetPath;

        internal HttpRequestMessage BuildAssetRequest()
        {
            // AssetPath is appended as-is, with no trimming or escaping, so it must already be in
            // URI-safe form.
            return new HttpRequestMessage(HttpMethod.Get, Messages.JW() + AssetPath);
        }
    }

    private sealed class BuyProtectionStopMatcher
    {
        public bool IsBuy;
        public HashSet<long> ParentOrderIds;

        /// <summary>
        /// The side must equal IsBuy and a stop price must be present. A 0 in ParentOrderIds acts
        /// as a wildcard that accepts any parent, including none. Otherwise the order's parent must
        /// be in the set: with {5}, parent 5 passes and a null parent fails.
        /// </summary>
        internal bool MatchesBuyProtectionStop(LiveBrokerProtectionOrder order)
        {
            if (order.IsBuy != IsBuy)
                return false;
            if (!order.StopPrice.HasValue)
                return false;
            if (ParentOrderIds.Contains(0L))
                return true;
            var parentOrderId = order.ParentOrderId;
            return parentOrderId.HasValue && ParentOrderIds.Contains(parentOrderId.Value);
        }
    }

    private sealed class PriceLookupContext
    {
        public bool IsBuy;
        public HashSet<long> ParentOrderIds;

        /// <summary>
        /// Uses the same rule as the stop matcher, but requires a limit price instead; the side
        /// check compares against the IsBuy field, whatever value it holds.
        /// </summary>
        internal bool MatchesSellProtectionLimit(LiveBrokerProtectionOrder order)
        {
            if (order.IsBuy != IsBuy)
                return false;
            if (!order.LimitPrice.HasValue)
                return false;
            if (ParentOrderIds.Contains(0L))
                return true;
            var parentOrderId = order.ParentOrderId;
            return parentOrderId.HasValue && ParentOrderIds.Contains(parentOrderId.Value);
        }
    }

    private sealed class CloseOrderIdMatcher
    {
        public long CloseOrderId;

        internal bool MatchesCloseOrderId(CloseOrderRecord record)
        {
            return record.CloseOrderId == CloseOrderId;
        }
    }

    private sealed class OrderGroup
    {
        public Dictionary<string, OrderSnapshot> OrdersByAlpacaId;

        internal bool IsNotInOrders(OrderSnapshot order)
        {
            // True for snapshots whose Alpaca id is not a key of OrdersByAlpacaId, so it selects
            // orders missing from that map.
            return !OrdersByAlpacaId.ContainsKey(order.AlpacaOrderId);
        }
    }

    private sealed class DealCursor
    {
        public Dictionary<long, DealExecution> EntriesById;

        internal bool IsStaleEntry(KeyValuePair<long, DealExecution> entry)
        {
            // An entry is stale when its key is absent from EntriesById or when the stored
            // execution differs under DealExecution's != operator; an equal stored value returns
            // false.
            if (EntriesById.TryGetValue(entry.Key, out var existing))
                return existing != entry.Value;
            return true;
        }
    }

    private sealed class PlaceOrderState
    {
        public AlpacaClient Client;
        public long PositionId;
        public ProtoOATradeSide Side;
        public long Quantity;
        public ProtoOAOrderType OrderType;
        public double? LimitPrice;
        public double? StopPrice;
        public string Label;
        public string Comment;
        public CancellationToken CancellationToken;
        public string Tag;

        /// <summary>
        /// Crypto mode is rejected before any position lookup. Quantity is converted from nano
        /// units, and Tag is trimmed and lowercased, so Tag must be non-null.
        /// </summary>
        internal async Task<ProtoOAExecutionEvent> SubmitOrderAsync(Action callback)
        {
            if (Client.UseCrypto)
                throw new NotSupportedException(Messages.oS());

            var symbolEntry = Client.GetPositionSymbol(PositionId);
            var submitted = await Client.SubmitOrderAsync(
                symbolEntry.Symbol.Ticker,
                Side,
                FromNanoUnits(Quantity),
                FormatOrderType(OrderType),
                LimitPrice,
                StopPrice,
                Label,
                Comment,
                false,
                CancellationToken,
                default(ProtectionLevels),
                null,
                Tag.Trim().ToLowerInvariant(),
                null,
                false,
                callback).ConfigureAwait(false);
            var order = Client.ResolveOrderSnapshot(submitted, out _, false);
            // Only market orders carry the position id into the event; limit and stop orders
            // produce an event with a null position.
            long? positionId = OrderType == ProtoOAOrderType.Market ? PositionId : null;
            return Client.ToExecutionEvent(order, positionId, default(ProtectionLevels));
        }
    }

    private sealed class ClosePositionStateHolder
    {
        public AlpacaClient Client;
        public long PositionId;
        public double? Quantity;
        public double? LimitPrice;
        public long Price;
        public ProtoOATradeSide Side;
        public string Label;
        public string Comment;
        public bool? UseDefaults;
        public CancellationToken CancellationToken;

        /// <summary>
        /// Resolves the position's ticker and validates it for crypto, submits a closing order,
        /// then converts the resolved snapshot into an event tied to PositionId.
        /// </summary>
        internal async Task<ProtoOAExecutionEvent> ClosePositionAsync(Action callback)
        {
            var ticker = Client.GetPositionSymbol(PositionId).Symbol.Ticker;
            Client.ValidateCryptoSymbol(ticker);
            // In crypto mode only a full close with no limit price is allowed; setting either
            // optional value throws.
            if (Client.UseCrypto && (Quantity.HasValue || LimitPrice.HasValue))
                throw new NotSupportedException(Messages.os());

            var protection = Client.AreOptionalTimestampsClose(Quantity, LimitPrice);
            // The submitted volume comes from Price through FromNanoUnits, not from Quantity.
            // Quantity only feeds the protection value and the crypto check.
            var volume = FromNanoUnits(Price);
            // The order type is fixed to Messages.Ly() with no limit or stop prices, whatever
            // LimitPrice holds.
            var submitted = await Client.SubmitOrderAsync(
                ticker,
                Side,
                volume,
                Messages.Ly(),
                null,
                null,
                Label,
                Comment,
                UseDefaults,
                CancellationToken,
                protection,
                null,
                null,
                null,
                false,
                callback).ConfigureAwait(false);
            var order = Client.ResolveOrderSnapshot(submitted, out _, false);
            return Client.ToExecutionEvent(order, PositionId, protection);
        }
    }

    private sealed partial class OrderSubmitter
    {
        /// <summary>
        /// These fields match ClosePositionStateHolder's, with the order type, stop price and
        /// take-profit price added.
        /// </summary>
        public AlpacaClient Client;
        public long PositionId;
        public double? Quantity;
        public double? LimitPrice;
        public long Price;
        public ProtoOAOrderType OrderType;
        public ProtoOATradeSide Side;
        public double? StopPrice;
        public double? TakeProfitPrice;
        public string Label;
        public string Comment;
        public bool? UseDefaults;
        public CancellationToken CancellationToken;
    }
}
