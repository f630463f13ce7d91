/*
 * Folds incoming execution details and commission reports for this account into shared state. An
 * execution is filtered by account and security type and given an order id. It is then stored
 * under its execution id in contractsBySymbol and applied to a matching entry in brokerOrdersById.
 * After that it is handed to a request tracker, marked in claimStates, or claimed with a
 * historical-bar fetch. A commission report is stored once per execution id in claimSlots under
 * cacheLock and then goes through the same TryAcquireClaim path. Claim states 2 and 3 in
 * claimStates connect the two handlers.
 */
using System;
using System.Linq;
using System.Threading;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe
    ,ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    /// <summary>
    /// Records one execution for this account and folds it into the matching tracked order.
    /// While a request collects executions, a fill is handed to its tracker; otherwise it is
    /// claimed directly.
    /// </summary>
    private void HandleExecutionDetail(int requestId, object contract, object execution)
    {
        // Executions whose text member does not equal AccountCode are dropped before anything is
        // stored.
        if (ValueReader.ReadText(execution, Resources.Messages.hw()) != AccountCode)
            return;
        if (!IsAllowedSecurityType(ValueReader.ReadText(contract, Resources.Messages.HF())))
            return;

        var brokerOrderId = ValueReader.ToInt(ValueReader.ReadMember(execution, Resources.Messages.bD()));
        var clientId = ValueReader.ToInt(ValueReader.ReadMember(execution, Resources.Messages.HU()));
        // A missing perm id becomes 0, so the stable-id key can still be built.
        var permId = ValueReader.ToLong(ValueReader.ReadMember(execution, Resources.Messages.hQ()) ?? (object)0);
        var execId = ValueReader.ReadText(execution, Resources.Messages.hX());
        // The execution id keys contractsBySymbol, claimStates and claimSlots, so an execution
        // without one cannot be tracked and is dropped.
        if (string.IsNullOrWhiteSpace(execId))
            return;

        LiveSymbolTracker? tracker = null;
        // Counts as in flight when a non-negative request id has a tracker, or when the session
        // reports the request; in the second case tracker stays null.
        var inFlight = (requestId >= 0 && ordersByRequestId.TryGetValue(requestId, out tracker)) ||
            session.HasInFlightRequest(requestId);

        var reference = ValueReader.ReadText(execution, Resources.Messages.Hu());
        var conid = ValueReader.ToLong(ValueReader.ReadMember(contract, Resources.Messages.hq()));
        // A pending entry with this broker id but a different reference or conid means the broker
        // id now belongs to another order.
        var reused = pendingOrders.TryGetValue(brokerOrderId, out var pending) &&
            (pending.Reference != reference || pending.Conid != conid);
        // Foreign-client or reused ids are hashed from client id, broker id and perm id to avoid
        // clashing with this client's own ids; a same-client, non-reused fill keeps its broker id,
        // for example 15.
        long orderId = clientId != configuration.TwsClientId || reused
            ? ComputeStableId($"{Resources.Messages.hr()}{clientId}{Resources.Messages.o()}{brokerOrderId}{Resources.Messages.o()}{permId}")
            : brokerOrderId;

        var record = new ExecutionRecord(
            execId,
            orderId,
            conid,
            ValueReader.ReadText(contract, Resources.Messages.HF()),
            AccountCode,
            ValueReader.ReadText(execution, Resources.Messages.bI()),
            ValueReader.ReadDecimal(execution, Resources.Messages.hx()),
            ValueReader.ReadDecimal(execution, Resources.Messages.hY()),
            ParseUnixTimeMillis(ValueReader.ReadText(execution, Resources.Messages.hy())),
            brokerOrderId,
            clientId,
            reference);
        // isNew is read before the store so a repeated delivery is recognised, though the record
        // is overwritten either way.
        var isNew = !contractsBySymbol.ContainsKey(execId);
        contractsBySymbol[execId] = record;

        // Conid, account, client id and reference must all match, so a different order under the
        // same id is not updated.
        if (brokerOrdersById.TryGetValue(orderId, out var order) &&
            order.Conid == record.Conid &&
            order.Account == record.Account &&
            order.ClientId == record.ClientId &&
            order.Reference == record.Reference)
        {
            // A cumulative filled value from the execution wins; otherwise stored quantities for
            // this order are summed, e.g. 3 + 2 = 5, and Math.Max keeps an existing 6.
            var filled = ParseOptionalDecimal(ValueReader.ReadMember(execution, Resources.Messages.hZ()))
                ?? contractsBySymbol.Values.Where(value => value.OrderId == orderId).Sum(value => value.Quantity);
            // Only a new execution may move Updated forward.
            var updated = isNew ? Math.Max(order.Updated, record.Timestamp) : order.Updated;
            order = order with
            {
                Filled = Math.Max(order.Filled, filled),
                AverageFillPrice = ParseOptionalDecimal(ValueReader.ReadMember(execution, Resources.Messages.hz())) ?? order.AverageFillPrice,
                Updated = updated,
                ObservedAt = DateTime.UtcNow.Ticks,
            };
            // A zero-quantity order is never marked complete by this check.
            if (order.Filled >= order.Quantity && order.Quantity > 0m)
                order = order with { Status = Resources.Messages.hU() };
            brokerOrdersById[orderId] = order;
            ReconcileOrder(order);
            ReportExecution(order);
        }

        if (!inFlight)
        {
            // Outside a request, bars are refetched for new executions or claim states 2 and 3,
            // and the per-conid count is raised to at least 1, not incremented.
            var replay = isNew || (claimStates.TryGetValue(execId, out var claim) && claim is 2 or 3);
            SaveState();
            TryAcquireClaim(execId, true, true);
            if (replay)
                FetchHistoricalBarsAsync(record.Conid, record.OrderId,
                    executionCounts.AddOrUpdate(record.Conid, 1L, (_, count) => Math.Max(count, 1L)));
            return;
        }

        if (tracker != null)
        {
            var deferred = false;
            // While the tracker's Flag is unset the execution is deferred. New ones at or after
            // nextAllowedTimeMs get state 3 and join NewlyLive; the rest get 2. TryAdd never
            // overwrites an existing state.
            lock (tracker.Sync)
            {
                if (!tracker.Flag)
                {
                    tracker.Count++;
                    if (isNew && record.Timestamp >= nextAllowedTimeMs)
                    {
                        if (claimStates.TryAdd(execId, 3))
                            tracker.NewlyLive.Add((execId, record.Conid, record.OrderId));
                    }
                    else
                    {
                        claimStates.TryAdd(execId, 2);
                    }
                    deferred = true;
                }
            }
            if (deferred)
                return;
        }

        // Reached with no tracker or with Flag set; repeated or too-early executions get state 2
        // and no fetch.
        if (!isNew || record.Timestamp < nextAllowedTimeMs)
        {
            claimStates.TryAdd(execId, 2);
            return;
        }

        // Bars are fetched only if the claim is acquired, and the per-conid count then grows by
        // one, for example 2 to 3.
        SaveState();
        if (TryAcquireClaim(execId, false, false))
            FetchHistoricalBarsAsync(record.Conid, record.OrderId,
                executionCounts.AddOrUpdate(record.Conid, 1L, (_, count) => count + 1));
    }

    /// <summary>
    /// Stores one commission report per execution id; an identical repeat is ignored.
    /// </summary>
    private void HandlePositionUpdate(object report)
    {
        var execId = ValueReader.ReadText(report, Resources.Messages.hX());
        // The second member is read only when the first has no value; with neither, nothing is
        // stored.
        var commission = ParseOptionalDecimal(ValueReader.ReadMember(report, Resources.Messages.IA()))
            ?? ParseOptionalDecimal(ValueReader.ReadMember(report, Resources.Messages.Ia()));
        if (!commission.HasValue)
            return;

        var record = new CommissionRecord(execId, commission.Value, ValueReader.ReadText(report, Resources.Messages.HG()));
        lock (cacheLock)
        {
            // The check and the store share cacheLock, so an equal repeat is skipped.
            if (claimSlots.TryGetValue(execId, out var existing) && existing == record)
                return;
            claimSlots[execId] = record;
        }

        // State is saved only for a known execution with no tracked requests and lifecycleState 0,
        // and, under claim state 2, only when MatchesOrder holds; the claim attempt runs
        // regardless.
        if (contractsBySymbol.TryGetValue(execId, out var execution) &&
            ordersByRequestId.IsEmpty &&
            Volatile.Read(ref lifecycleState) == 0 &&
            (!claimStates.TryGetValue(execId, out var claim) || claim != 2 || MatchesOrder(execution)))
        {
            SaveState();
        }
        TryAcquireClaim(execId, false, false);
    }
}
