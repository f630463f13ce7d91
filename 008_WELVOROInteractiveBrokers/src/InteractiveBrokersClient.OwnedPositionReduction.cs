/*
 * Reduces owned positions by building an exit plan from entry order ids and running it through the
 * submission guard, and records broker orders as they are reported. TrackOrder merges each
 * snapshot with any earlier one for the same id, clears its in-flight records in the link store,
 * and ties protective child orders to their entry link, so later lookups by entry id find them.
 * ApplyOrderLabels then caches the order as a closing request and copies the link's label and
 * comment onto it. Helpers convert volumes between order and contract digit precision and keep one
 * client order id per order id.
 */
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
 /// <summary>
 /// Builds a position whose SymbolId reuses the given id, with zero volume and the current UTC time
 /// in Unix milliseconds.
 /// </summary>
 private static ProtoOAPosition CreatePosition(long id, ProtoOATradeSide side) => new() { PositionId = id, TradeData = new() { SymbolId = id, TradeSide = side, Volume = 0L }, UtcLastUpdateTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };

 internal TimeSpan CloseFillWait
 {
  get => closeFillWait;
  set => closeFillWait = value;
 }

 public Task<ProtoOAExecutionEvent> ReduceOwnedPositionAsync(long symbolId, ProtoOATradeSide closingSide, long volume, IReadOnlyList<long> entryOrderIds, string? label = null, string? comment = null, CancellationToken cancellationToken = default)
 {
  ArgumentNullException.ThrowIfNull(entryOrderIds);
  // Each entry id becomes an owned entry; an empty list gives a plan with no entries, while null
  // throws above.
  var entries = entryOrderIds.Select(CreateOwnedEntry).ToArray();
  var plan = new LiveBrokerOwnedExitPlan<ProtoOATradeSide>(symbolId, closingSide, volume, null, 0, entries, label, comment, null);
  return ReduceOwnedPositionAsync(plan, cancellationToken);
 }

 public Task<ProtoOAExecutionEvent> ReduceOwnedPositionAsync(LiveBrokerOwnedExitPlan<ProtoOATradeSide> plan, CancellationToken cancellationToken = default)
 {
  var execution = new ExitPlanExecutionClosure { Client = this, Plan = plan, CancelToken = cancellationToken };
  // The closure carries the client, plan and token so the guard can run the exit as a single
  // delegate.
  return BrokerSubmissionGuard.RunAsync<ProtoOAExecutionEvent>(execution.ExecuteExitAsync, true);
 }

 private long ResolveEntryVolume(long conid, IReadOnlyList<long> entryOrderIds, long closeOrderId = 0L)
 {
  // The connection id is not used; the total comes from the link store's allocation for these
  // entries and this close order.
  return orderLinkStore.GetTotalAllocatedVolume(entryOrderIds, closeOrderId);
 }

 private static CachedOrderRequest ToProtectedOrder(Trading.OrderOwnership order)
 {
  // Side and order type are cast across enums, and SymbolId fills both symbol positions of the
  // request.
  return new CachedOrderRequest(order.SymbolId, (ProtoOATradeSide)order.Side, order.Volume, (ProtoOAOrderType)order.OrderType, order.Label, order.Comment, order.SymbolId, order.IsClosingOrder, false, null);
 }

 private static int ResolveVolumeDigits(Trading.OrderOwnership order, PositionSnapshot contract)
 {
  // An order's own digit count wins, and the contract's order digits are used only when it has
  // none.
  return order.VolumeDigits ?? contract.OrderVolumeDigits;
 }

 private static long? ComputeLotSize(Trading.OrderOwnership order, PositionSnapshot contract)
 {
  var digits = ResolveVolumeDigits(order, contract);
  // Volume is rescaled to the contract's VolumeDigits: with a divisor of 100, volume 200 gives 2,
  // while 150 gives null because it is not a whole lot.
  if (digits == contract.VolumeDigits) return order.Volume;
  // Checked arithmetic throws OverflowException rather than wrapping when scaling up a large
  // volume.
  if (contract.VolumeDigits > digits) return checked(order.Volume * PowerOfTen(contract.VolumeDigits - digits));
  var divisor = PowerOfTen(digits - contract.VolumeDigits);
  if (order.Volume % divisor == 0L) return order.Volume / divisor;
  return null;
 }

 private void TrackOrder(TrackedOrderSnapshot order)
 {
  if (trackedOrders.TryGetValue(order.OrderId, out var existing))
  {
   // Later reports may omit fields, so a blank or zero value keeps what the earlier snapshot held.
   order = order with
   {
    ParentOrderId = order.ParentOrderId > 0L ? order.ParentOrderId : existing.ParentOrderId,
    ClientOrderId = !string.IsNullOrWhiteSpace(order.ClientOrderId) ? order.ClientOrderId : existing.ClientOrderId,
    OcaGroupId = !string.IsNullOrWhiteSpace(order.OcaGroupId) ? order.OcaGroupId : existing.OcaGroupId
   };
  }
  trackedOrders[order.OrderId] = order;
  if (!string.IsNullOrWhiteSpace(order.ClientOrderId)) orderLinkStore.RemoveInFlight(order.ClientOrderId);
  orderLinkStore.RemoveInFlightByNativeOrderId(order.OrderId);

  if (order.ParentOrderId is long parentOrderId && parentOrderId > 0L)
  {
   if (orderLinkStore.TryGetLink(parentOrderId, out var link))
   {
    orderLinkStore.AddProtectionOrderId(link.EntryOrderId, order.Conid, link.Side, order.OrderId, link.Label, link.Comment);
    ApplyOrderLabels(order, link);
    return;
   }
   // A parent with no link is adopted only if it is tracked, on the opposite side, and either
   // order is accepted.
   if (!trackedOrders.TryGetValue(parentOrderId, out var parent) || parent.Side == order.Side) return;
   if (order.Status != ProtoOAOrderStatus.OrderStatusAccepted && parent.Status != ProtoOAOrderStatus.OrderStatusAccepted) return;
   var label = parent.ProtoOrder.TradeData?.Label;
   var comment = parent.ProtoOrder.TradeData?.Comment;
   // The parent's link is created before the child is added under it, so the lookup below can find
   // it.
   orderLinkStore.UpsertLink(parent.OrderId, parent.Conid, (int)parent.Side, label, comment);
   orderLinkStore.AddProtectionOrderId(parent.OrderId, order.Conid, (int)parent.Side, order.OrderId, label, comment);
   if (orderLinkStore.TryGetLink(parent.OrderId, out var parentLink)) ApplyOrderLabels(order, parentLink);
   return;
  }

  // Orders without a parent still receive labels when the store maps them as a close order of a
  // known entry.
  if (orderLinkStore.TryGetEntryIdForClose(order.OrderId, out var entryOrderId) && orderLinkStore.TryGetLink(entryOrderId, out var closeLink))
   ApplyOrderLabels(order, closeLink);
 }

 private void ApplyOrderLabels(TrackedOrderSnapshot order, OrderBracket link)
 {
  var label = !string.IsNullOrWhiteSpace(link.Label) ? link.Label : order.ProtoOrder.TradeData?.Label;
  var comment = !string.IsNullOrWhiteSpace(link.Comment) ? link.Comment : order.ProtoOrder.TradeData?.Comment;
  var orderType = order.OrderType;
  // Stop and stop-limit types, or raw types matching either message text, count as stop loss; all
  // others as take profit.
  var isStopOrder = orderType == ProtoOAOrderType.Stop || orderType == ProtoOAOrderType.StopLimit;
  var isStopLoss = isStopOrder
   || order.RawOrderType.Contains(Resources.Messages.Cu(), StringComparison.OrdinalIgnoreCase)
   || order.RawOrderType.Contains(Resources.Messages.Fu(), StringComparison.OrdinalIgnoreCase);
  orderCache[order.OrderId] = new CachedOrderRequest(order.Conid, order.Side, order.Volume, order.OrderType, label, comment, order.Conid, true, true, isStopLoss ? ProtectiveKind.StopLoss : ProtectiveKind.TakeProfit);
  order.ProtoOrder.ClosingOrder = true;
  if (order.ProtoOrder.TradeData == null) return;
  if (!string.IsNullOrWhiteSpace(label)) order.ProtoOrder.TradeData.Label = label;
  if (!string.IsNullOrWhiteSpace(comment)) order.ProtoOrder.TradeData.Comment = comment;
 }

 private void RegisterClientOrderId(long orderId, string clientOrderId)
 {
  if (string.IsNullOrWhiteSpace(clientOrderId)) return;
  // The first id stored for an order wins; repeating the same id is a no-op, and a different one
  // throws.
  if (clientIdsByOrderId.TryAdd(orderId, clientOrderId)) return;
  if (clientIdsByOrderId[orderId] != clientOrderId)
   throw new InvalidDataException($"{Resources.Messages.Fy()}{orderId}{Resources.Messages.FZ()}");
 }
}
