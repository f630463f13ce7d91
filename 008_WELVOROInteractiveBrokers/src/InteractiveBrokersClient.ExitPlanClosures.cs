/*
 * Holds the captured state and predicates for the client's exit-plan and protection-amend work,
 * with each small class standing in for a lambda body that needs shared fields.
 * AmendProtectionScope carries a callback, a set of order ids and a holder that the cancel, filter
 * and modify helpers read through their Context field. ExitPlanExecutionClosure validates an owned
 * exit plan and then hands it to ReduceOwnedPositionCoreAsync. ExitOrderContext and
 * ExitCloseContext then work on that plan: they refill entry volumes, record a CloseOrder
 * follow-up and feed a synthetic OrderAccepted execution event into ProcessExecution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient
{
    /// <summary>
    /// Shared state for one amend pass, reached by the other helpers through their Context field.
    /// </summary>
    private sealed class AmendProtectionScope
    {
        public Action Callback;
        public HashSet<long> OrderIds;
        public AmendProtectionState Holder;
    }

    private sealed class CancelContext
    {
        public Dictionary<long, long> FilledVolumes;
        public AmendProtectionScope Context;

        /// <summary>
        /// Prefers a positive volume from FilledVolumes and otherwise asks the owner for the
        /// executed volume. For example, a stored 0 or a missing id falls through to
        /// GetExecutedVolume, while a stored 200 is used as is.
        /// </summary>
        internal LiveBrokerOwnedEntry ResolveEntry(long orderId)
        {
            var volume = FilledVolumes.TryGetValue(orderId, out var filled) && filled > 0L
                ? filled
                : Context.Holder.Owner.GetExecutedVolume(orderId);
            return new LiveBrokerOwnedEntry(orderId, volume);
        }
    }

    private sealed class EntryMatchClosure
    {
        public LiveBrokerOwnedEntry Entry;

        internal bool Matches(Trading.OrderSnapshot order)
        {
            return order.EntryOrderId == Entry.OrderId;
        }
    }

    private sealed class GroupedOrderFilter
    {
        public IGrouping<long, AddLeg> Group;
        public AmendProtectionScope Context;
        public Func<Trading.OrderSnapshot, bool> Predicate;

        /// <summary>
        /// Splits one group's orders by whether their own id is in Context.OrderIds.
        /// MatchesUnfilledOrder is the exact complement for the same entry id.
        /// </summary>
        internal bool MatchesFilledOrder(Trading.OrderSnapshot order)
        {
            return order.EntryOrderId == Group.Key && Context.OrderIds.Contains(order.OrderId);
        }

        internal bool MatchesUnfilledOrder(Trading.OrderSnapshot order)
        {
            return order.EntryOrderId == Group.Key && !Context.OrderIds.Contains(order.OrderId);
        }
    }

    private sealed class OrderContext
    {
        public Trading.OrderSnapshot Position;

        internal bool MatchesOrder(ModifyLeg leg)
        {
            return leg.OrderId == Position.OrderId;
        }
    }

    private sealed class ModifyContext
    {
        public ModifyLeg Target;
        public AmendProtectionScope Context;

        /// <summary>
        /// Any order whose status is not Accepted counts as a match without a price check. An
        /// Accepted order matches only if the price for the leg's role equals Target.Price exactly:
        /// the stop price for the stop-loss role and the limit price for every other role. A
        /// missing price never matches.
        /// </summary>
        internal bool IsMatchingOrder(ProtoOAOrder order)
        {
            if (order.OrderStatus != ProtoOAOrderStatus.OrderStatusAccepted)
            {
                return true;
            }
            if (Target.Role == Resources.Messages.StopLossRole())
            {
                return order.HasStopPrice && order.StopPrice == Target.Price;
            }
            return order.HasLimitPrice && order.LimitPrice == Target.Price;
        }
    }

    private sealed class AccountContext
    {
        public bool Completed;
        public ModifyContext Predicate;

        /// <summary>
        /// Completed is set before the callback runs, so code that reads it during or after the
        /// callback sees true even if the callback throws.
        /// </summary>
        internal void RunCallback()
        {
            Completed = true;
            Predicate.Context.Callback();
        }
    }

    private sealed class PnlContext
    {
        public long VolumeToRemove;

        /// <summary>
        /// Clamps at zero instead of going negative. For example, a volume of 300 with 500 to
        /// remove gives 0, while 300 with 100 gives 200.
        /// </summary>
        internal ReplacementOrder ReduceVolume(ReplacementOrder order)
        {
            return new ReplacementOrder(order.Role, order.Price, Math.Max(0L, order.Volume - VolumeToRemove));
        }
    }

    private sealed class ExitPlanExecutionClosure
    {
        public InteractiveBrokersClient Client;
        public LiveBrokerOwnedExitPlan<ProtoOATradeSide> Plan;
        public CancellationToken CancelToken;

        /// <summary>
        /// Checks happen before any broker call, so a rejected plan leaves no side effects.
        /// Crypto-only configurations are refused outright.
        /// </summary>
        internal async Task<ProtoOAExecutionEvent> ExecuteExitAsync(Action callback)
        {
            Client.ThrowIfDisposed();
            ArgumentNullException.ThrowIfNull(Plan, "plan");
            if (Client.configuration.CryptoOnly)
            {
                throw new NotSupportedException("Standalone exit-order flatten is unavailable for crypto cTrader accounts.");
            }
            // An opposite held volume of zero is allowed, but the symbol id and close volume must
            // be positive. The plan needs 1 to 500 entries with positive order ids, and the
            // Distinct count catches duplicates. For example, ids {5, 5} give 1 distinct id
            // against 2 entries and throw.
            if (Plan.SymbolId <= 0
                || Plan.CloseVolume <= 0
                || Plan.OppositeHeldVolume < 0
                || Plan.ClosingSide is not (ProtoOATradeSide.Buy or ProtoOATradeSide.Sell)
                || Plan.Entries.Count is < 1 or > 500
                || Plan.Entries.Any(entry => entry.OrderId <= 0)
                || Plan.Entries.Select(entry => entry.OrderId).Distinct().Count() != Plan.Entries.Count)
            {
                throw new ArgumentException(Resources.Messages.InvalidOwnedExitPlan());
            }
            return await Client.ReduceOwnedPositionCoreAsync(Plan, false, callback, CancelToken).ConfigureAwait(false);
        }
    }

    private sealed class ExitOrderContext
    {
        public LiveBrokerOwnedExitPlan<ProtoOATradeSide> Plan;
        public InteractiveBrokersClient Client;
        public bool IsReversal;
        public PositionSnapshot Context;
        public Action Callback;

        internal bool IsPlanPosition(ProtoOAPosition position)
        {
            return position.PositionId == Plan.SymbolId;
        }

        /// <summary>
        /// Returns false only for a tracked entry that is still Accepted with no executed volume.
        /// Untracked entries and those in any other status count as filled.
        /// </summary>
        internal bool HasFilledEntry(OrderBracket bracket)
        {
            if (Client.trackedOrders.TryGetValue(bracket.EntryOrderId, out var order)
                && order.Status == ProtoOAOrderStatus.OrderStatusAccepted)
            {
                return order.ExecutedVolume > 0L;
            }
            return true;
        }

        internal LiveBrokerOwnedEntry CreateEntry(OrderBracket bracket)
        {
            return new LiveBrokerOwnedEntry(bracket.EntryOrderId, Client.GetExecutedVolume(bracket.EntryOrderId));
        }

        /// <summary>
        /// Keeps a positive recorded volume as it is and refetches from the client only when the
        /// volume is zero or negative.
        /// </summary>
        internal LiveBrokerOwnedEntry RefreshEntry(LiveBrokerOwnedEntry entry)
        {
            if (entry.FilledVolume <= 0L)
            {
                return new LiveBrokerOwnedEntry(entry.OrderId, Client.GetExecutedVolume(entry.OrderId));
            }
            return entry;
        }

        internal bool MatchesPosition(ProtoOAPosition position)
        {
            return position.PositionId == Plan.SymbolId;
        }

        internal bool MatchesPlanPosition(ProtoOAPosition position)
        {
            return position.PositionId == Plan.SymbolId;
        }
    }

    private sealed partial class ExitCloseContext
    {
        public long? ClosingVolumeOverride;
        public LiveBrokerOwnedEntry[] Entries;
        public long RemainingVolume;
        public long OppositeVolume;
        public long CloseVolume;
        public long OrderKey;
        public ProtoOAOrder ExistingOrder;
        public ProtoOAExecutionEvent ExecutionEvent;
        public ProtoOATradeSide ClosingSide;
        public ProtoOATradeSide PositionSide;
        public ExitOrderContext PlanMatcher;

        /// <summary>
        /// Builds no broker request here: the close is acknowledged locally, and the returned task
        /// is already complete when the method returns.
        /// </summary>
        internal Task<ProtoOAExecutionEvent> ExecuteCloseAsync(CancellationToken cancellationToken)
        {
            var client = PlanMatcher.Client;
            // The follow-up record is stored before the synthetic acceptance is processed, so it
            // already exists when ProcessExecution runs. It carries the entries as DTOs, the
            // current UTC ticks, the remaining and opposite volumes and the reversal flag.
            client.orderLinkStore.SetFollowUp(new CloseOrder(
                OrderKey,
                PlanMatcher.Plan.SymbolId,
                (int)PlanMatcher.Plan.ClosingSide,
                ClosingVolumeOverride,
                Entries.Select(entry => new LiveBrokerOwnedEntryDto { OrderId = entry.OrderId, FilledVolume = entry.FilledVolume }).ToArray(),
                DateTime.UtcNow.Ticks,
                RemainingVolume,
                PlanMatcher.IsReversal,
                OppositeVolume,
                null));
            client.EnsureSubscription(OrderKey);
            // Reuses ExistingOrder when one is given and otherwise builds a fresh order from
            // orderCache at OrderKey, which must already hold that key.
            var order = ExistingOrder ?? BuildOrder(
                OrderKey,
                PlanMatcher.Context,
                client.orderCache[OrderKey],
                ProtoOAOrderStatus.OrderStatusAccepted,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                null,
                null,
                null);
            // Forces Accepted status on a new ProtoOAOrder made from the chosen order, whatever
            // status that order had before.
            order = new ProtoOAOrder(order) { OrderStatus = ProtoOAOrderStatus.OrderStatusAccepted };
            var executionEvent = new ProtoOAExecutionEvent
            {
                ExecutionType = ProtoOAExecutionType.OrderAccepted,
                Order = order
            };
            return Task.FromResult(client.ProcessExecution(executionEvent));
        }
    }
}
