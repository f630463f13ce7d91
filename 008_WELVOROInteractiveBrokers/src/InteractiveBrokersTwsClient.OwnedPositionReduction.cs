/*
 * Partial class code for reducing positions this client owns, plus related helpers. Public reduce
 * calls either take a prebuilt exit plan or build one from entry order ids, then run it through an
 * executor inside BrokerSubmissionGuard. Fill amounts merge tracked order state with matching
 * execution records, and protection levels on a position are copied from its working stop and
 * limit orders. Shared state includes pendingOrders, brokerOrdersById, orderLinkStore,
 * ignoredRequestIds and the trade-print handler delegate, which is updated without locks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using OpenAPI.Net;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    /// <summary>
    /// Internal accessor over the closeFillWait field, so the wait can be changed at run time.
    /// </summary>
    internal TimeSpan CloseFillWait { get => closeFillWait; set => closeFillWait = value; }

    /// <summary>
    /// Returns the larger of two figures: the Filled value on the tracked broker order, and the sum
    /// over matching execution records. Taking the maximum means whichever source is further ahead
    /// wins, for example 30 tracked against 50 executed gives 50.
    /// </summary>
    private decimal GetFilledAmount(int orderId)
    {
        TrackedOrder order;
        decimal filled;
        OrderRecord pending;
        decimal executed;
        NativeOrderMatcher matcher;
        matcher = new NativeOrderMatcher();
        matcher.NativeOrderId = orderId;
        matcher.Client = this;
        order = brokerOrdersById.GetValueOrDefault((long)matcher.NativeOrderId);
        filled = order is not null ? order.Filled : decimal.Zero;
        // A pending record supplies the conid and reference ahead of the tracked order.
        if (pendingOrders.TryGetValue(matcher.NativeOrderId, out pending))
        {
            matcher.Conid = pending.Conid;
            matcher.Reference = pending.Reference;
        }
        else
        {
            // Without a pending record, an order placed under another TWS client id or account, or
            // an order not tracked at all, gets only its tracked fill (zero if untracked). No
            // execution records are summed for it.
            if (order is null || order.ClientId != configuration.TwsClientId || order.Account != AccountCode)
            {
                return filled;
            }
            matcher.Conid = order.Conid;
            matcher.Reference = order.Reference;
        }
        executed = contractsBySymbol.Values.Where(matcher.IsNativeMatch).Sum(DelegateCache.ExecutionPriceSelector ?? (DelegateCache.ExecutionPriceSelector = new Func<ExecutionRecord, decimal>(DelegateCache.Instance.SelectExecutionAmount)));
        return Math.Max(filled, executed);
    }

    /// <summary>
    /// Fills in StopLoss, TakeProfit, Label and Comment on the position from its working protection
    /// orders and its latest order link, in place.
    /// </summary>
    private void SyncProtectionLevels(ProtoOAPosition position)
    {
        LiveBrokerProtectionOrder[] stopOrders;
        LiveBrokerProtectionOrder[] limitOrders;
        LiveBrokerProtectionOrder[] workingOrders;
        OrderBracket link;
        PositionSideMatcher matcher;
        matcher = new PositionSideMatcher();
        matcher.Position = position;
        workingOrders = GetWorkingProtectionOrders(matcher.Position.PositionId).Where(matcher.IsBuyMatch).ToArray();
        stopOrders = workingOrders.Where(DelegateCache.ProtectionOrderFilter ?? (DelegateCache.ProtectionOrderFilter = new Func<LiveBrokerProtectionOrder, bool>(DelegateCache.Instance.IsStopProtection))).ToArray();
        limitOrders = workingOrders.Where(DelegateCache.ActiveProtectionOrderFilter ?? (DelegateCache.ActiveProtectionOrderFilter = new Func<LiveBrokerProtectionOrder, bool>(DelegateCache.Instance.IsLimitProtection))).ToArray();
        // A stop level is set only if the stops together cover the whole position volume and all
        // share one price. For example, volume 100 with stops of 60 and 40 at the same price sets
        // StopLoss; two different prices leave it unchanged.
        if (stopOrders.Sum(DelegateCache.ProtectionOrderConidSelector ?? (DelegateCache.ProtectionOrderConidSelector = new Func<LiveBrokerProtectionOrder, long>(DelegateCache.Instance.GetStopVolume))) >= matcher.Position.TradeData.Volume &&
            stopOrders.Select(DelegateCache.ProtectionOrderPriceSelector ?? (DelegateCache.ProtectionOrderPriceSelector = new Func<LiveBrokerProtectionOrder, decimal?>(DelegateCache.Instance.GetStopPrice))).Distinct().Count() == 1)
        {
            matcher.Position.StopLoss = (double)stopOrders[0].StopPrice!.Value;
        }
        // The same coverage and single-price rule is applied to limit orders for TakeProfit.
        if (limitOrders.Sum(DelegateCache.ProtectionOrderKeySelector ?? (DelegateCache.ProtectionOrderKeySelector = new Func<LiveBrokerProtectionOrder, long>(DelegateCache.Instance.GetLimitVolume))) >= matcher.Position.TradeData.Volume &&
            limitOrders.Select(DelegateCache.ProtectionOrderQuantitySelector ?? (DelegateCache.ProtectionOrderQuantitySelector = new Func<LiveBrokerProtectionOrder, decimal?>(DelegateCache.Instance.GetLimitPrice))).Distinct().Count() == 1)
        {
            matcher.Position.TakeProfit = (double)limitOrders[0].LimitPrice!.Value;
        }
        // Only the last link for this position and side is used, and missing label or comment
        // values fall back to the fixed literal.
        link = orderLinkStore.GetLinksByConid(matcher.Position.PositionId, (int)matcher.Position.TradeData.TradeSide).LastOrDefault();
        if (link is not null)
        {
            matcher.Position.TradeData.Label = link.Label ?? "ar5e";
            matcher.Position.TradeData.Comment = link.Comment ?? "ar5e";
        }
    }

    /// <summary>
    /// Builds a closed position with zero volume and no prices, stamped with the current time.
    /// </summary>
    private static ProtoOAPosition CreatePosition(long positionId, ProtoOATradeSide tradeSide)
    {
        ProtoOAPosition position = new ProtoOAPosition
        {
            PositionId = positionId,
            PositionStatus = ProtoOAPositionStatus.PositionStatusClosed,
            UtcLastUpdateTimestamp = Now,
            TradeData = BuildTradeData(positionId, tradeSide, 0L, null, null)
        };
        return position;
    }

    /// <summary>
    /// Wraps each entry order id as an owned entry and leaves the optional plan fields unset or
    /// zero. A null id list throws before any plan is built.
    /// </summary>
    public Task<ProtoOAExecutionEvent> ReduceOwnedPositionAsync(long symbolId, ProtoOATradeSide closingSide, long volume, IReadOnlyList<long> entryOrderIds, string? label = null, string? comment = null, CancellationToken cancellationToken = default)
    {
        if (entryOrderIds is null)
        {
            throw new ArgumentNullException("a12");
        }
        LiveBrokerOwnedEntry[] entries = entryOrderIds.Select(CreateOwnedEntry).ToArray();
        LiveBrokerOwnedExitPlan<ProtoOATradeSide> plan = new LiveBrokerOwnedExitPlan<ProtoOATradeSide>(symbolId, closingSide, volume, default(long?), 0L, entries, label, comment, default(bool?));
        return ReduceOwnedPositionAsync(plan, cancellationToken);
    }

    /// <summary>
    /// The executor captures the plan, the client and the token, so everything ExecuteExitPlanAsync
    /// needs travels with the delegate passed to the guard.
    /// </summary>
    public Task<ProtoOAExecutionEvent> ReduceOwnedPositionAsync(LiveBrokerOwnedExitPlan<ProtoOATradeSide> plan, CancellationToken cancellationToken = default)
    {
        ExitPlanExecutor executor = new ExitPlanExecutor();
        executor.ExitPlan = plan;
        executor.Client = this;
        executor.CancelToken = cancellationToken;
        return BrokerSubmissionGuard.RunAsync<ProtoOAExecutionEvent>(new Func<Action, Task<ProtoOAExecutionEvent>>(executor.ExecuteExitPlanAsync), true);
    }

    /// <summary>
    /// Starts a background task for the request id at most once.
    /// </summary>
    private void ScheduleReduction(int requestId)
    {
        AsyncStreamStarter starter;
        starter = new AsyncStreamStarter();
        starter.client = this;
        starter.key = requestId;
        // After disposal, no new work is started.
        if (isDisposed)
        {
            return;
        }
        // TryAdd fails for an id that was seen before, so repeat calls are dropped. The id stays
        // in the set, so it is never scheduled again.
        if (!ignoredRequestIds.TryAdd(starter.key, 0))
        {
            return;
        }
        // Fire-and-forget: the returned task is not awaited, so the caller does not see its
        // failures here.
        Task.Run(new Func<Task>(starter.StartAsync));
    }

    /// <summary>
    /// The result comes only from the link store's allocated volume for the entry orders and
    /// closeOrderId; positionId is not used.
    /// </summary>
    private long GetOwnedVolume(long positionId, IReadOnlyList<long> entryOrderIds, long closeOrderId = 0L)
    {
        return orderLinkStore.GetTotalAllocatedVolume(entryOrderIds, closeOrderId);
    }

    /// <summary>
    /// Add and remove use compare-and-swap loops. If another thread replaced the handler between
    /// the read and the swap, the loop retries with the new value, so concurrent subscribers are
    /// not lost.
    /// </summary>
    public event EventHandler<TradePrintBatch> TradePrintsReceived
    {
        add
        {
            EventHandler<TradePrintBatch>? current;
            EventHandler<TradePrintBatch>? previous;
            EventHandler<TradePrintBatch>? combined;
            current = this.tradePrintHandlers;
            do
            {
                previous = current;
                combined = (EventHandler<TradePrintBatch>?)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref this.tradePrintHandlers, combined, previous);
            }
            while (current != previous);
        }
        remove
        {
            EventHandler<TradePrintBatch>? current;
            EventHandler<TradePrintBatch>? previous;
            EventHandler<TradePrintBatch>? reduced;
            current = this.tradePrintHandlers;
            do
            {
                previous = current;
                reduced = (EventHandler<TradePrintBatch>?)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref this.tradePrintHandlers, reduced, previous);
            }
            while (current != previous);
        }
    }
}
