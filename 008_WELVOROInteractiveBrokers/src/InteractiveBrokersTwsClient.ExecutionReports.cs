/*
 * Turns broker order reports into TrackedOrder records kept in brokerOrdersById.
 * ApplyExecutionReport reads contract, order and order-state objects through ValueReader and drops
 * reports for other accounts or disallowed security types. It works out a stable key for the order
 * and merges in the pending order, any existing record and matching executions from
 * contractsBySymbol. ApplyExecutionStatus only updates status, fill and average price on orders
 * already tracked. Both methods end the same way: store the record, then ReconcileOrder, SaveState
 * and ReportExecution.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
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
    /// <summary>
    /// With completed set, the order is matched by content rather than by id, the filled amount
    /// comes from the report, and the timestamp is parsed from the order state instead of taken
    /// from Now.
    /// </summary>
    private void ApplyExecutionReport(
        object contract,
        object order,
        object orderState,
        int orderId,
        bool completed = false)
    {
        // The context is filled in step by step, so each Matches predicate below sees only the
        // fields assigned before it is called.
        var context = new OrderFilterContext();
        context.Owner = this;
        context.Account = ValueReader.ReadText(order, Resources.Messages.Ht());
        var securityType = ValueReader.ReadText(contract, Resources.Messages.HF());
        // Both filters return before any lookup or state change, so reports they drop leave
        // nothing behind.
        if (context.Account != AccountCode)
            return;
        if (!IsAllowedSecurityType(securityType))
            return;
        var clientId = ValueReader.ToInt(ValueReader.ReadMember(order, Resources.Messages.HU()) ?? 0);
        context.PermId = ValueReader.ToLong(ValueReader.ReadMember(order, Resources.Messages.hQ()) ?? 0);
        context.Reference = ValueReader.ReadText(order, Resources.Messages.Hu());
        context.Conid = ValueReader.ToLong(ValueReader.ReadMember(contract, Resources.Messages.hq()));

        OrderRecord? pending = null;
        // A completed report that carries a reference may belong to one of this client's pending
        // orders; if one matches, its id and this client's id are used.
        if (completed && !string.IsNullOrEmpty(context.Reference))
        {
            pending = pendingOrders.Values.FirstOrDefault(context.Matches);
            if (pending != null)
            {
                orderId = pending.Id;
                clientId = configuration.TwsClientId;
            }
        }

        // A completed report with id 0 or int.MaxValue is treated as having no usable native id:
        // an already tracked order that matches is reused, otherwise the key is derived from
        // PermId alone.
        if (completed && (orderId == 0 || orderId == int.MaxValue))
        {
            var tracked = brokerOrdersById.Values.FirstOrDefault(context.Matches);
            if (tracked != null)
            {
                orderId = tracked.NativeId;
                clientId = tracked.ClientId;
                context.OrderId = tracked.Id;
            }
            else
            {
                context.OrderId = ComputeStableId($"{Resources.Messages.hR()}{context.PermId}");
            }
        }
        else
        {
            // Live reports need a positive native id; anything else is ignored.
            if (orderId <= 0)
                return;
            // This client's orders are keyed by their raw native id. Orders from any other client
            // id are keyed by ComputeStableId over a string built from client id, order id and
            // PermId.
            context.OrderId = clientId != configuration.TwsClientId
                ? ComputeStableId($"{Resources.Messages.hr()}{clientId}{Resources.Messages.o()}{orderId}{Resources.Messages.o()}{context.PermId}")
                : orderId;
        }

        var existing = brokerOrdersById.GetValueOrDefault(context.OrderId);
        var status = ValueReader.ReadText(orderState, Resources.Messages.hS());
        // If the first status member is blank, a second member is tried.
        if (string.IsNullOrWhiteSpace(status))
            status = ValueReader.ReadText(orderState, Resources.Messages.hs());
        // A pending order already marked Rejected overrides whatever status the broker reported.
        if (clientId == configuration.TwsClientId
            && pendingOrders.TryGetValue(orderId, out var known)
            && known.Rejected)
            status = Resources.Messages.hT();

        var quantity = ValueReader.ReadDecimal(order, Resources.Messages.Hv());
        decimal filled;
        // Live reports never change the filled amount; it only moves through execution status
        // updates or the execution sum below.
        if (completed)
        {
            var reportedFilled = ParseOptionalDecimal(ValueReader.ReadMember(order, Resources.Messages.ht()));
            filled = reportedFilled ?? existing?.Filled ?? decimal.Zero;
        }
        else
        {
            filled = existing?.Filled ?? decimal.Zero;
        }

        // A completed hU report with quantity 0 and filled 5 ends with quantity 5.
        if (completed
            && status == Resources.Messages.hU()
            && quantity == decimal.Zero
            && filled > decimal.Zero)
            quantity = filled;

        var type = ValueReader.ReadText(order, Resources.Messages.CD());
        // Limit is read only for types Cv and fL, stop only for Cu and fL; a missing, zero or
        // negative price becomes null.
        var limit = type == Resources.Messages.Cv() || type == Resources.Messages.fL()
            ? ParseOptionalDecimal(ValueReader.ReadMember(order, Resources.Messages.Hx()))
            : null;
        var stop = type == Resources.Messages.Cu() || type == Resources.Messages.fL()
            ? ParseOptionalDecimal(ValueReader.ReadMember(order, Resources.Messages.HY()))
            : null;
        double? limitPrice = limit > decimal.Zero ? (double)limit.Value : null;
        double? stopPrice = stop > decimal.Zero ? (double)stop.Value : null;

        var side = ValueReader.ReadText(order, Resources.Messages.HV());
        var tif = ValueReader.ReadText(order, Resources.Messages.Hw());
        var ocaGroup = ValueReader.ReadText(order, Resources.Messages.hu());
        var ocaType = ValueReader.ToInt(ValueReader.ReadMember(order, Resources.Messages.hV()) ?? 0);
        var outsideRth = Convert.ToBoolean(
            ValueReader.ReadMember(order, Resources.Messages.Cg()) ?? false,
            CultureInfo.InvariantCulture);
        var parentId = ValueReader.ToInt(ValueReader.ReadMember(order, Resources.Messages.hv()) ?? 0);
        // A missing parent id (0 or int.MaxValue) falls back to the pending order's parent.
        if (pending != null && (parentId == 0 || parentId == int.MaxValue))
            parentId = pending.ParentId;

        // Completed reports are never counted as unchanged. For live reports, Updated moves
        // forward only when at least one tracked field differs.
        var unchanged = !completed
            && existing != null
            && existing.Quantity == quantity
            && existing.Side == side
            && existing.Type == type
            && existing.Tif == tif
            && existing.Limit == limitPrice
            && existing.Stop == stopPrice
            && existing.Status == status
            && existing.Filled == filled
            && existing.ParentId == parentId
            && existing.OcaGroup == ocaGroup
            && existing.OcaType == ocaType
            && existing.OutsideRth == outsideRth;
        var updated = completed
            ? ParseUnixTimeMillis(ValueReader.ReadText(orderState, Resources.Messages.hW()))
            : unchanged ? existing!.Updated : Now;

        // Transmit comes from the pending order when there is one; otherwise the reported value is
        // used, defaulting to true.
        var transmit = pending == null
            ? Convert.ToBoolean(
                ValueReader.ReadMember(order, Resources.Messages.HX()) ?? true,
                CultureInfo.InvariantCulture)
            : pending.Transmit;
        // AverageFillPrice is carried over from the existing record, since this report does not
        // supply one.
        context.ExpectedRecord = new TrackedOrder(
            context.OrderId,
            orderId,
            context.Conid,
            securityType,
            context.Account,
            clientId,
            context.PermId,
            context.Reference,
            side,
            quantity,
            type,
            tif,
            limitPrice,
            stopPrice,
            status,
            filled,
            existing?.AverageFillPrice ?? decimal.Zero,
            updated,
            parentId,
            ocaGroup,
            ocaType,
            transmit,
            outsideRth,
            DateTime.UtcNow.Ticks);

        // A completed report that agrees with its pending order keeps the pending quantity.
        if (pending != null && completed && MatchesOrderStatus(pending, context.ExpectedRecord))
            context.ExpectedRecord = context.ExpectedRecord with { Quantity = pending.Quantity };

        // Quantity 10, filled 4, matching executions summing to 10: Filled becomes max(4, 10) =
        // 10, and status becomes hU. With quantity 0 the status is never changed here.
        var executions = contractsBySymbol.Values.Where(context.Matches).ToArray();
        if (executions.Length != 0)
        {
            var executed = Math.Max(
                context.ExpectedRecord.Filled,
                executions.Sum(DelegateCache.ExecutionAmountSelector ??= DelegateCache.Instance.GetExecutionQuantity));
            context.ExpectedRecord = context.ExpectedRecord with
            {
                Filled = executed,
                Status = executed >= context.ExpectedRecord.Quantity && context.ExpectedRecord.Quantity > decimal.Zero
                    ? Resources.Messages.hU()
                    : context.ExpectedRecord.Status
            };
        }

        // The record is stored before ReconcileOrder, SaveState and ReportExecution run, in the
        // same sequence ApplyExecutionStatus uses.
        brokerOrdersById[context.OrderId] = context.ExpectedRecord;
        ReconcileOrder(context.ExpectedRecord);
        SaveState();
        ReportExecution(context.ExpectedRecord);
    }

    /// <summary>
    /// Positional arguments: 0 is the native id, 1 the status, 2 the filled amount, 4 the average
    /// price, and 8 the client id when present, otherwise this client's id. Orders not already
    /// tracked are ignored.
    /// </summary>
    private void ApplyExecutionStatus(object[] args)
    {
        var context = new MessageContext();
        context.NativeId = ValueReader.ToInt(args[0]);
        context.ClientId = args.Length > 8 ? ValueReader.ToInt(args[8]) : configuration.TwsClientId;
        var existing = brokerOrdersById.Values.FirstOrDefault(context.Matches);
        if (existing is null)
            return;
        var status = ValueReader.ToInvariantString(args[1]);
        var filled = ValueReader.ToDecimal(args[2]);
        var average = ValueReader.ToDecimal(args[4]);
        // Updated stays put when status, fill and average price all match, while ObservedAt is
        // refreshed on every call.
        var unchanged = existing.Status == status
            && existing.Filled == filled
            && existing.AverageFillPrice == average;
        var updatedOrder = existing with
        {
            Status = status,
            Filled = filled,
            AverageFillPrice = average,
            Updated = unchanged ? existing.Updated : Now,
            ObservedAt = DateTime.UtcNow.Ticks
        };
        // The record is written back under its existing Id, which for other clients' orders is the
        // derived key rather than the native id.
        brokerOrdersById[updatedOrder.Id] = updatedOrder;
        ReconcileOrder(updatedOrder);
        SaveState();
        ReportExecution(updatedOrder);
    }
}
