/*
 * Small helper classes hold captured state and expose instance methods that serve as predicates,
 * selectors and callbacks for lambdas elsewhere in the partial InteractiveBrokersClient. They
 * filter completion keys, account-value entries by prefix, pending protection targets, tracked
 * orders by parent and conid, order references by native id, and protection orders by side and
 * price. AmendProtectionState carries the parameters of a protection amend together with cached
 * delegates. Its lookups read the owning client's orderLinkStore and trackedOrders, so Owner must
 * be assigned before any of those methods run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WELVORO.Core.LiveBroker;
using Trading;

namespace WELVORO.InteractiveBrokers
{
    public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
    {
        /// <summary>
        /// Complete sets IsCompleted before invoking OnComplete, so the callback already sees the
        /// filter as completed. OnComplete must be assigned first, or the invocation throws a
        /// NullReferenceException.
        /// </summary>
        private sealed class CompletionFilter
        {
            public Action OnComplete;
            public bool IsCompleted;
            public string ExpectedKey;
            public long ExpectedId;
            public Func<(long, long?, string), bool> KeyPredicate;

            internal void Complete()
            {
                IsCompleted = true;
                OnComplete();
            }

            /// <summary>
            /// Only the third tuple element is compared, ordinally and case-sensitively. For
            /// example, (5, null, "X") matches ExpectedKey "X" whatever its id.
            /// </summary>
            internal bool MatchesKey((long, long?, string) key)
            {
                return string.Equals(key.Item3, ExpectedKey, StringComparison.Ordinal);
            }

            /// <summary>
            /// Only the first tuple element is checked, and the result is true when it is not
            /// ExpectedId.
            /// </summary>
            internal bool DiffersFromId((long, long?, string) key)
            {
                return key.Item1 != ExpectedId;
            }
        }

        private sealed class PrefixFilter
        {
            public string Prefix;

            /// <summary>
            /// An entry matches if its key equals Prefix or begins with Prefix followed by the aE()
            /// separator, both ignoring case. A key that starts with Prefix but lacks that
            /// separator does not match.
            /// </summary>
            internal bool MatchesPrefix(KeyValuePair<string, AccountValues> entry)
            {
                if (string.Equals(entry.Key, Prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
                return entry.Key.StartsWith(Prefix + Resources.Messages.aE(), StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class PendingProtection
        {
            public (long, long?, string) Target;

            /// <summary>
            /// The second element of the four-part target is compared ordinally with the string
            /// third element of Target.
            /// </summary>
            internal bool MatchesTarget((string, string, long, double) target)
            {
                return string.Equals(target.Item2, Target.Item3, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Shared by reference through ParentOrderFilter.ConidSource, so a later write to Conid is
        /// seen by that filter's next comparison.
        /// </summary>
        private sealed class ConidHolder
        {
            public long Conid;
        }

        private sealed class ParentOrderFilter
        {
            public long ParentOrderId;
            public ConidHolder ConidSource;
            public Func<TrackedOrderSnapshot, bool> Predicate;

            /// <summary>
            /// The conid is checked before the parent id, and both must match. ConidSource must be
            /// non-null.
            /// </summary>
            internal bool MatchesParentOrder(TrackedOrderSnapshot order)
            {
                if (order.Conid != ConidSource.Conid)
                    return false;
                return order.ParentOrderId == ParentOrderId;
            }
        }

        private sealed class NativeOrderFilter
        {
            public long NativeOrderId;

            internal bool MatchesNativeOrder(OrderReference reference)
            {
                // Only references whose Kind equals the hm() string exactly are considered, and
                // those must also carry the same native id.
                if (!string.Equals(reference.Kind, Resources.Messages.hm(), StringComparison.Ordinal))
                    return false;
                return reference.NativeOrderId == NativeOrderId;
            }
        }

        private sealed class PositionSideFilter
        {
            public ProtoOAPosition Position;

            internal bool MatchesPositionSide(LiveBrokerProtectionOrder order)
            {
                // Matches orders on the side that closes the position. For a Sell position the
                // expression is true, so only buy orders match; for any other side only sell
                // orders match.
                return order.IsBuy == (Position.TradeData.TradeSide == ProtoOATradeSide.Sell);
            }
        }

        private sealed class PriceSelector
        {
            /// <summary>
            /// HasPrice and SelectPrice read the same field for a given flag, so an order that
            /// passes HasPrice always yields a non-null SelectPrice.
            /// </summary>
            public bool UseStopPrice;

            internal bool HasPrice(LiveBrokerProtectionOrder order)
            {
                decimal? price = UseStopPrice ? order.StopPrice : order.LimitPrice;
                return price.HasValue;
            }

            internal decimal? SelectPrice(LiveBrokerProtectionOrder order)
            {
                if (UseStopPrice)
                    return order.StopPrice;
                return order.LimitPrice;
            }
        }

        private sealed partial class AmendProtectionState
        {
            public InteractiveBrokersClient Owner;
            public bool ClearStopLoss;
            public double? StopLoss;
            public bool ClearTakeProfit;
            public double? TakeProfit;
            public CancellationToken CancellationToken;
            public long PositionId;
            public IReadOnlyList<long> OrderIds;
            public IReadOnlyList<LiveBrokerOwnedEntry> OwnedEntries;
            public long? HolderVolume;
            /// <summary>
            /// OrderPredicate and FilledOrderPredicate are filled lazily with ??= on first use, so
            /// a delegate assigned beforehand takes precedence and is reused.
            /// </summary>
            public Func<ProtoOAPosition, bool> PositionPredicate;
            public Func<long, OrderBracket> EntryLookup;
            public Func<OrderBracket, bool> EntryPredicate;
            public Func<OrderBracket, LiveBrokerOwnedEntry> EntrySelector;
            public Func<long, bool> OrderPredicate;
            public Func<LiveBrokerOwnedEntry, bool> OwnedEntryPredicate;
            public Func<long, bool> FilledOrderPredicate;
            public Func<OrderBracket, bool> EntryFilter;
            public Func<OrderBracket, LiveBrokerOwnedEntry> EntryMapper;
            public Func<ProtoOAPosition, bool> PositionFilter;

            internal bool IsPosition(ProtoOAPosition position)
            {
                return position.PositionId == PositionId;
            }

            internal OrderBracket FindEntry(long orderId)
            {
                OrderBracket bracket;
                // Returns null when no bracket is linked to the order id.
                if (!Owner.orderLinkStore.TryGetLink(orderId, out bracket)) return null;
                return bracket;
            }

            /// <summary>
            /// An untracked entry counts as active. A tracked entry is inactive only when it is
            /// Accepted with zero executed volume: Accepted with 0 gives false, and Accepted with
            /// 100 gives true.
            /// </summary>
            internal bool IsEntryActive(OrderBracket bracket)
            {
                TrackedOrderSnapshot order;
                if (!Owner.trackedOrders.TryGetValue(bracket.EntryOrderId, out order)) return true;
                return order.Status != ProtoOAOrderStatus.OrderStatusAccepted || order.ExecutedVolume > 0L;
            }

            internal LiveBrokerOwnedEntry ToOwnedEntry(OrderBracket bracket)
            {
                // Pairs the entry order id with the executed volume that the owning client reports
                // for it.
                return new LiveBrokerOwnedEntry(bracket.EntryOrderId, Owner.GetExecutedVolume(bracket.EntryOrderId));
            }

            /// <summary>
            /// Any positive filled volume returns true. With no fill, the result is true only if
            /// some linked protection order is tracked as Accepted. For example, FilledVolume 0
            /// with protection ids [7, 8], where 8 is Accepted, returns true.
            /// </summary>
            internal bool HasOpenExits(LiveBrokerOwnedEntry entry)
            {
                if (entry.FilledVolume <= 0L)
                    return Owner.orderLinkStore.GetProtectionOrderIds(entry.OrderId).Any(OrderPredicate ??= IsOrderFilled);
                return true;
            }

            internal bool IsOrderFilled(long orderId)
            {
                TrackedOrderSnapshot order;
                if (Owner.trackedOrders.TryGetValue(orderId, out order))
                    return order.Status == ProtoOAOrderStatus.OrderStatusAccepted;
                return false;
            }

            internal bool HasFilledChild(OrderBracket bracket)
            {
                // Uses the same Accepted-child test as the unfilled branch of HasOpenExits, keyed
                // by the bracket's entry order and cached in FilledOrderPredicate.
                return Owner.orderLinkStore.GetProtectionOrderIds(bracket.EntryOrderId).Any(FilledOrderPredicate ??= IsOrderFilledStatus);
            }

            internal bool IsOrderFilledStatus(long orderId)
            {
                TrackedOrderSnapshot order;
                if (Owner.trackedOrders.TryGetValue(orderId, out order))
                    return order.Status == ProtoOAOrderStatus.OrderStatusAccepted;
                return false;
            }

            internal LiveBrokerOwnedEntry BuildOwnedEntry(OrderBracket bracket)
            {
                // Produces the same value as ToOwnedEntry.
                return new LiveBrokerOwnedEntry(bracket.EntryOrderId, Owner.GetExecutedVolume(bracket.EntryOrderId));
            }

            internal bool MatchesPositionId(ProtoOAPosition position)
            {
                // Uses the same PositionId comparison as IsPosition.
                return position.PositionId == PositionId;
            }
        }
    }
}
