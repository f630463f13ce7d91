/*
 * Tracks one position close, from its exit order through to the execution event reported for it.
 * CloseRequest decides whether linked entry orders still hold fills and records their filled
 * volumes, and CloseContext holds the state of a single exit order. BuildExecutionEventAsync swaps
 * the exit's in-flight marker for a follow-up CloseOrder record, and ResolveExecutionAsync later
 * removes both. Before returning, ResolveExecutionAsync reads positions, maps the order status to
 * an execution type, caches the position, counts the execution and raises the client's execution
 * handler. NotifyExitAsync submits further exit orders only for volume filled beyond the baseline.
 */
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using Trading;
namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient
    : ILiveBrokerAccountPositions,
        IInteractiveBrokersClient,
        IDisposable,
        ILiveBrokerAccountValuesSource,
        ILiveBrokerEquityHistorySource,
        ILiveBrokerExecutionFeeSource,
        ILiveBrokerMarketDataContinuitySource,
        ILiveBrokerPositionUnrealizedPnlSource,
        IInteractiveBrokersProtectedOrders,
        ILiveBrokerPositionProtectionCapabilities,
        ILiveBrokerNativeProtectionExecutionSource,
        ILiveBrokerProtectionOrderSource,
        ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
        ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
        ILiveBrokerOwnedExitOrderProbe,
        ILiveBrokerProtectionResizePolicy,
        ILiveBrokerCapabilityGate,
        ILiveBrokerTradePrintStream

{
    private sealed partial class CloseRequest
    {
        /// <summary>
        /// An entry counts as open unless its order is known and terminal. A known, terminal entry
        /// still counts as open if any amount was filled, so only terminal orders with no fill are
        /// dropped.
        /// </summary>
        internal bool IsStillOpen(OrderBracket link)
        {
            if (Client.brokerOrdersById.TryGetValue(link.EntryOrderId, out var order)
                && IsTerminalOrderStatus(order.Status))
                return Client.GetFilledAmount((int)link.EntryOrderId) > decimal.Zero;
            return true;
        }

        /// <summary>
        /// The filled amount goes through ToExactLong with the factor 1000000000L, the same factor
        /// every filled-volume conversion in this file uses.
        /// </summary>
        internal LiveBrokerOwnedEntry BuildOwnedEntry(OrderBracket link)
            => new LiveBrokerOwnedEntry(link.EntryOrderId,
                ToExactLong(Client.GetFilledAmount((int)link.EntryOrderId), 1000000000L));

        internal LiveBrokerOwnedEntry RefreshOwnedEntry(LiveBrokerOwnedEntry entry)
        {
            // Only entries with a zero or negative volume are re-read, so an already positive
            // recorded volume is kept as it is.
            if (entry.FilledVolume <= 0L)
                return new LiveBrokerOwnedEntry(entry.OrderId,
                    ToExactLong(Client.GetFilledAmount((int)entry.OrderId), 1000000000L));
            return entry;
        }

        internal bool MatchesPlanPosition(ProtoOAPosition position)
            => position.PositionId == ExitPlan.SymbolId;

        /// <summary>
        /// ResolveExecutionAsync uses this to pick the plan's position, comparing PositionId with
        /// ExitPlan.SymbolId.
        /// </summary>
        internal bool MatchesPlanSymbol(ProtoOAPosition position)
            => position.PositionId == ExitPlan.SymbolId;
    }

    private sealed partial class CloseContext
    {
        public int ExitOrderId;
        public OrderRecord ExitSnapshotState;
        public ProtoOAExecutionEvent? ExistingEvent;
        /// <summary>
        /// Key of this exit's in-flight marker in orderLinkStore; all three close methods remove it
        /// first.
        /// </summary>
        public string ExitKey;
        public long? ExpectedVolume;
        public LiveBrokerOwnedEntry[] OwnedEntries;
        public long RequestTicks;
        /// <summary>
        /// Filled volume, in the same scaled units, that NotifyExitAsync treats as already handled.
        /// </summary>
        public long BaselineVolume;
        public ProtoOATradeSide ClosingSide;
        public string ExitReason;
        public CloseRequest Scope;

        internal Task<ProtoOAExecutionEvent> BuildExecutionEventAsync(CancellationToken cancellationToken)
        {
            Scope.Client.orderLinkStore.RemoveInFlight(ExitKey);
            var gate = Scope.Client.orderLinkStore;
            // The follow-up keeps the exit order id, the symbol, the side as an int, DTO copies of
            // the owned entries, and both the current and the requested UTC ticks, so it can later
            // be matched by MatchesCloseOrder.
            gate.SetFollowUp(new CloseOrder(
                ExitOrderId,
                Scope.ExitPlan.SymbolId,
                (int)Scope.ExitPlan.ClosingSide,
                ExpectedVolume,
                OwnedEntries.Select(entry => new LiveBrokerOwnedEntryDto { OrderId = entry.OrderId, FilledVolume = entry.FilledVolume }).ToArray(),
                DateTime.UtcNow.Ticks,
                RequestTicks,
                Scope.IsFinal,
                BaselineVolume,
                null));

            var execution = ExistingEvent;
            // With no supplied event, an OrderAccepted event is built, and its Order stays null if
            // the exit order is not in brokerOrdersById.
            if (execution is null)
            {
                execution = new ProtoOAExecutionEvent
                {
                    ExecutionType = ProtoOAExecutionType.OrderAccepted,
                    Order = Scope.Client.brokerOrdersById.TryGetValue(ExitOrderId, out var order)
                        ? Scope.Client.BuildOrder(order)
                        : null
                };
            }
            return Task.FromResult(execution);
        }

        internal async Task NotifyExitAsync(CancellationToken cancellationToken)
        {
            var client = Scope.Client;
            client.orderLinkStore.RemoveInFlight(ExitKey);
            var filled = ToExactLong(client.GetFilledAmount(ExitOrderId), 1000000000L);
            // For example, a scaled fill of 3000000000 against a baseline of 1000000000 leaves
            // 2000000000 to submit, while any fill at or below the baseline gives zero and returns
            // early.
            var remaining = Math.Max(0L, filled - BaselineVolume);
            if (remaining <= 0L || OwnedEntries.Length == 0)
                return;
            await client.SubmitExitOrdersAsync(Scope.Context, ClosingSide, ExitReason, OwnedEntries,
                ExpectedVolume, RequestTicks, ExitOrderId, remaining, cancellationToken).ConfigureAwait(false);
        }

        internal async Task<ProtoOAExecutionEvent> ResolveExecutionAsync(CancellationToken cancellationToken)
        {
            var client = Scope.Client;
            client.orderLinkStore.RemoveInFlight(ExitKey);
            // Removing the follow-up ends tracking of this exit once it is resolved.
            client.orderLinkStore.RemoveFollowUp(ExitOrderId);

            ProtoOAPosition position;
            try
            {
                using var timeout = client.CreateTimedCancellationSource(TimeSpan.FromSeconds(10));
                var positions = await client.GetPositionsAsync(timeout.Token).ConfigureAwait(false);
                // With no match, a new position is built. SingleOrDefault throws when several
                // positions match, which sends control to the fallback below.
                position = positions.SingleOrDefault(Scope.MatchesPlanSymbol)
                    ?? CreatePosition(Scope.ExitPlan.SymbolId, ClosingSide);
            }
            catch (Exception ex) when (!client.cancellation.IsCancellationRequested)
            {
                // The fallback runs for any failure unless the client's own cancellation was
                // requested, in which case the exception propagates. It uses a clone of the cached
                // position, or a new one.
                client.logger?.LogWarning(ex, Resources.Messages.RK(), ExitOrderId);
                position = client.positionsById.TryGetValue(Scope.ExitPlan.SymbolId, out var cached)
                    ? cached.Clone()
                    : CreatePosition(Scope.ExitPlan.SymbolId, ClosingSide);
            }

            // The existing event is cloned so the caller's instance is not changed, and an unknown
            // exit order keeps its type or OrderFilled.
            var execution = ExistingEvent?.Clone()
                ?? new ProtoOAExecutionEvent { ExecutionType = ProtoOAExecutionType.OrderFilled };

            if (client.brokerOrdersById.TryGetValue(ExitOrderId, out var order))
            {
                execution.Order = client.BuildOrder(order);
                var filledAmount = client.GetFilledAmount(ExitOrderId);
                var status = order.Status;
                if (status == Resources.Messages.hU())
                    execution.ExecutionType = ProtoOAExecutionType.OrderFilled;
                else if (status == Resources.Messages.hT())
                    execution.ExecutionType = ProtoOAExecutionType.OrderRejected;
                else if (status == Resources.Messages.ID() || status == Resources.Messages.Id())
                    execution.ExecutionType = filledAmount > decimal.Zero
                        ? ProtoOAExecutionType.OrderPartialFill
                        : ProtoOAExecutionType.OrderCancelled;
                else
                    execution.ExecutionType = ProtoOAExecutionType.OrderFilled;
            }
            execution.Position = position;

            // The cache gets its own clone, so later edits to the returned position do not reach
            // it.
            client.positionsById[Scope.ExitPlan.SymbolId] = position.Clone();
            // The per-symbol execution count starts at 1 and increases by one on each call.
            client.executionCounts.AddOrUpdate(Scope.ExitPlan.SymbolId, 1L, (_, count) => count + 1);
            try
            {
                // The handler receives a separate clone, and a handler exception is logged and not
                // rethrown, so the event is still returned.
                client.executionEventHandler?.Invoke(client, execution.Clone());
            }
            catch (Exception ex)
            {
                client.logger?.LogWarning(ex, Resources.Messages.Rk(), ExitOrderId);
            }
            return execution;
        }

        /// <summary>
        /// A follow-up belongs to this context when its close order id equals ExitOrderId.
        /// </summary>
        internal bool MatchesCloseOrder(CloseOrder closeOrder)
            => closeOrder.CloseOrderId == ExitOrderId;
    }
}
