/*
 * Applies a protection plan to one Alpaca position and reports the outcome as a ProtoOA execution
 * event. OrderAllocator's plan decides which pending legs are patched in place, which are
 * cancelled and which exits are resubmitted. Every resulting protection level is validated before
 * the first broker call, so a rejected level stops the run before any order changes. Broker calls
 * then run in a fixed order: patches, then cancellations, then resubmissions.
 */
using OpenAPI.Net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// Returns an error event, rather than throwing, when the plan needs patches or resubmissions
    /// but completed is false; refusals, invalid levels and unsupported fractional exits throw
    /// InvalidOperationException.
    /// </summary>
    private async Task<ProtoOAExecutionEvent> SubmitOrderAsync(
        Orders.Position position,
        long positionId,
        IReadOnlyList<Orders.RemainingEntry> requests,
        IReadOnlyList<Orders.BrokerOrder> positions,
        decimal? requestedVolume,
        decimal? protectionPrice,
        bool isReduceOnly,
        bool isNativeProtection,
        decimal remainingVolume,
        Action callback,
        ProtectionMode? requestedSide,
        CancellationToken cancel,
        bool completed)
    {
        // The resizeProtectionAfterOutsideTrade member is handed to the allocator together with
        // the call's own arguments.
        var reductionContext = Orders.OrderAllocator.BuildProtectionPlan(requests, positions, requestedVolume, protectionPrice, isReduceOnly, isNativeProtection, remainingVolume, resizeProtectionAfterOutsideTrade);
        if (!string.IsNullOrWhiteSpace(reductionContext.RefusalReason))
            throw new InvalidOperationException(reductionContext.RefusalReason);
        // Only patches and resubmissions are gated by completed; a plan that just cancels legs
        // still proceeds.
        if (!completed && (reductionContext.Resubmissions.Length != 0 || reductionContext.InPlacePatches.Length != 0))
            return CreatePositionErrorEvent(positionId, Resources.Messages.ProtectionResizeUnavailable());

        // ValidateProtectionLevels receives the position's own side, not the side of the exit
        // orders.
        ProtoOATradeSide side = position.IsShort ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;
        if (!reductionContext.IsNoOp)
        {
            CancelScope cancelScope = new CancelScope();
            // Order ids of every leg the plan cancels, shared with each ClosureScope below.
            cancelScope.OrderIds = reductionContext.LegsToCancel.SelectMany(DelegateCache.Instance.GetAllLegOrderIds).ToHashSet();
            foreach (Orders.ExitPlan resubmission in reductionContext.Resubmissions)
            {
                ClosureScope scope = new ClosureScope();
                scope.OrderIds = cancelScope;
                scope.EntryOrder = resubmission;
                Orders.BrokerOrder[] ownedEntries = positions.Where(scope.MatchesOwnedEntry).ToArray();
                // A level the plan leaves unset falls back to the first owned entry carrying that
                // price, so validation checks the pair rather than only the changed side.
                decimal? stopLoss = scope.EntryOrder.StopLoss ?? ownedEntries.FirstOrDefault(DelegateCache.Instance.HasStopPrice)?.StopPrice;
                decimal? takeProfit = scope.EntryOrder.TakeProfit ?? ownedEntries.FirstOrDefault(DelegateCache.Instance.HasLimitPrice)?.LimitPrice;
                ValidateProtectionLevels(side, new ProtectionLevels(stopLoss, takeProfit));
                // Short exits must be whole quantities: 2.5 throws, 3 passes.
                if (position.IsShort && HasFraction(scope.EntryOrder.Quantity))
                    throw new InvalidOperationException(Resources.Messages.ShortFractionalExitUnsupported());
                // A fractional quantity is refused only when the plan itself sets both stop and
                // take-profit; fallback levels from owned entries do not count here.
                if (scope.EntryOrder.StopLoss.HasValue && scope.EntryOrder.TakeProfit.HasValue && HasFraction(scope.EntryOrder.Quantity))
                    throw new InvalidOperationException(Resources.Messages.FractionalBracketExitUnsupported());
            }

            // Patches are validated per entry order: a group's own stop or limit wins, and open
            // entries with a remainder fill any gap.
            foreach (IGrouping<long, Orders.OrderDetails> group in reductionContext.InPlacePatches.GroupBy(DelegateCache.Instance.GetEntryOrderIdOfPending))
            {
                OpenEntryGroupMatcher matcher = new OpenEntryGroupMatcher();
                matcher.EntryGroup = group;
                Orders.BrokerOrder[] openEntries = positions.Where(matcher.HasOpenRemainder).ToArray();
                decimal? stopLoss = matcher.EntryGroup.FirstOrDefault(DelegateCache.Instance.HasStopPricePendingOrder)?.StopPrice
                    ?? openEntries.FirstOrDefault(DelegateCache.Instance.HasStopPriceAlternate)?.StopPrice;
                decimal? takeProfit = matcher.EntryGroup.FirstOrDefault(DelegateCache.Instance.HasLimitPricePendingOrder)?.LimitPrice
                    ?? openEntries.FirstOrDefault(DelegateCache.Instance.HasLimitPriceAlternate)?.LimitPrice;
                ValidateProtectionLevels(side, new ProtectionLevels(stopLoss, takeProfit));
            }
        }

        // ToDictionary throws on a duplicate order id, so positions must list each broker order
        // once; the map is passed to ReduceLegsAsync.
        Dictionary<long, Orders.BrokerOrder> pendingOrders = positions.ToDictionary(DelegateCache.Instance.GetOrderIdOfPositionB);
        // The callback runs at most once, just before the first broker mutation, and only that
        // first call receives requestedSide. For example, with two patches and one cancel, the
        // first patch gets requestedSide, while the second patch and the cancel get null. A no-op
        // plan never invokes the callback.
        bool hasFinished = false;
        ProtectionMode? sideOverride = requestedSide;
        if (!reductionContext.IsNoOp)
        {
            foreach (Orders.OrderDetails currentLeg in reductionContext.InPlacePatches)
            {
                ProtectionMode? legMode = hasFinished ? null : sideOverride;
                if (!hasFinished)
                {
                    callback();
                    hasFinished = true;
                    sideOverride = null;
                }
                // Only the prices the leg carries are sent; a leg with neither yields an empty
                // body.
                Dictionary<string, object> body = new Dictionary<string, object>();
                if (currentLeg.StopPrice.HasValue)
                    body["stop_price"] = FormatValidatedPrice(currentLeg.StopPrice.Value);
                if (currentLeg.LimitPrice.HasValue)
                    body["limit_price"] = FormatValidatedPrice(currentLeg.LimitPrice.Value);
                Orders.OrderSnapshot snapshot = await SendPayloadAsync(currentLeg.AlpacaOrderId, body, cancel, legMode).ConfigureAwait(false);
                // Each returned snapshot is applied to its leg before the next patch is sent.
                ApplyOrderEvent(currentLeg, snapshot);
            }

            if (reductionContext.LegsToCancel.Length != 0)
            {
                ProtectionMode? cancelMode = hasFinished ? null : sideOverride;
                if (!hasFinished)
                {
                    callback();
                    hasFinished = true;
                    sideOverride = null;
                }
                var reduction = await ReduceLegsAsync(reductionContext.LegsToCancel, cancel, cancelMode, null, pendingOrders).ConfigureAwait(false);
                // A positive first result from ReduceLegsAsync aborts the run with a message
                // naming the symbol; patches already sent stay applied.
                if (reduction.Item1 > 0m)
                    throw new InvalidOperationException(Resources.Messages.CancelFilledPrefix() + position.Symbol + Resources.Messages.CancelFilledSuffix());
            }

            foreach (Orders.ExitPlan protectionOrder in reductionContext.Resubmissions)
            {
                ProtectionMode? orderMode = hasFinished ? null : sideOverride;
                if (!hasFinished)
                {
                    callback();
                    hasFinished = true;
                    sideOverride = null;
                }
                // Each exit is placed against its original entry order id with the plan's own
                // levels, without the owned-entry fallbacks used during validation.
                await PlaceOrderAsync(position, protectionOrder.EntryOrderId, protectionOrder.Quantity, new ProtectionLevels(protectionOrder.StopLoss, protectionOrder.TakeProfit), orderMode, cancel).ConfigureAwait(false);
            }
        }

        // Current levels are read from requests so that a side the plan did not touch is reported
        // as it stands.
        decimal? existingStopPrice = FindProtectionStopPrice(positionId, position.IsShort, requests);
        decimal? existingLimitPrice = GetProtectionLimitPrice(positionId, position.IsShort, requests);
        bool stopChanged = reductionContext.Resubmissions.Any(DelegateCache.Instance.HasStopLossLevel)
            || reductionContext.InPlacePatches.Any(DelegateCache.Instance.HasStopPricePendingAlternate2);
        bool takeProfitChanged = reductionContext.Resubmissions.Any(DelegateCache.Instance.HasTakeProfitLevel)
            || reductionContext.InPlacePatches.Any(DelegateCache.Instance.HasLimitPricePendingAlternate);
        // isReduceOnly and isNativeProtection blank the reported stop and take-profit outright.
        // Otherwise, a side touched by any plan entry reports requestedVolume or protectionPrice,
        // and an untouched side reports the existing level.
        decimal? resultStopLoss = isReduceOnly ? null : (stopChanged ? requestedVolume : existingStopPrice);
        decimal? resultTakeProfit = isNativeProtection ? null : (takeProfitChanged ? protectionPrice : existingLimitPrice);

        // A flat position becomes a zero-volume stub keyed by positionId, with SymbolId also set
        // to positionId, instead of going through ToProtoOAPosition.
        ProtoOAPosition updatedPosition = position.Quantity > 0m
            ? ToProtoOAPosition(position, new ProtectionLevels(resultStopLoss, resultTakeProfit))
            : new ProtoOAPosition
            {
                PositionId = positionId,
                TradeData = new ProtoOATradeData
                {
                    SymbolId = positionId,
                    TradeSide = position.IsShort ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy,
                    Volume = 0L
                }
            };
        // OrderReplaced is reported whether or not any broker call was made, including for a no-op
        // plan.
        return new ProtoOAExecutionEvent
        {
            ExecutionType = ProtoOAExecutionType.OrderReplaced,
            Position = updatedPosition
        };
    }
}
