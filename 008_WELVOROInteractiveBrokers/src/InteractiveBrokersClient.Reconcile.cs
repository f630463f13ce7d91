/*
 * Builds a reconcile response holding open orders and positions after connecting and draining
 * pending events. It first gathers the native order ids this client owns from closed orders,
 * tracked orders, positions and the order link store, then reads open orders and fetches any
 * locally known order missing from that list. It waits for unresolved mutations to settle before
 * subscribing to owned orders and reading positions.
 */
using Google.Protobuf;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : WELVORO.Core.LiveBroker.ILiveBrokerAccountPositions, WELVORO.Core.LiveBroker.ILiveBrokerAccountValuesSource, WELVORO.Core.LiveBroker.ILiveBrokerEquityHistorySource, WELVORO.InteractiveBrokers.IInteractiveBrokersClient, IDisposable, WELVORO.InteractiveBrokers.IInteractiveBrokersProtectedOrders, WELVORO.Core.LiveBroker.ILiveBrokerPositionProtectionCapabilities, WELVORO.Core.LiveBroker.ILiveBrokerPositionUnrealizedPnlSource, WELVORO.Core.LiveBroker.ILiveBrokerProtectionOrderSource, WELVORO.Core.LiveBroker.ILiveBrokerNativeProtectionExecutionSource, WELVORO.Core.LiveBroker.ILiveBrokerExecutionFeeSource, WELVORO.Core.LiveBroker.ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, WELVORO.Core.LiveBroker.ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, WELVORO.Core.LiveBroker.ILiveBrokerOwnedExitOrderProbe, WELVORO.Core.LiveBroker.ILiveBrokerProtectionResizePolicy, WELVORO.Core.LiveBroker.ILiveBrokerCapabilityGate
{
	public async Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		ThrowIfDisposed();
		await ConnectAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		// Draining before the id sets are built lets events already received update the local maps
		// that feed them.
		await DrainEventsAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		// Owned native ids; tracked orders count here only when they carry a client order id, and
		// follow-ups only when their close order id is positive.
		HashSet<long> hashSet = closedOrders.Keys.Concat(from item in trackedOrders.Values
		where !string.IsNullOrWhiteSpace(item.ClientOrderId)
		select item.OrderId).Concat(from item in positionsByKey.Values
		where item.NativeOrderId.HasValue
		select item.NativeOrderId.Value).Concat(from item in orderLinkStore.GetInFlightByConid(null)
		where item.NativeOrderId.HasValue
		select item.NativeOrderId.Value).Concat(from item in orderLinkStore.GetFollowUpsByConid(null)
		where item.CloseOrderId > 0
		select item.CloseOrderId).ToHashSet();
		// Client order ids are compared ordinally, so ids differing only in case stay distinct.
		HashSet<string> hashSet2 = (from item in positionsByKey.Values
		where !string.IsNullOrWhiteSpace(item.ClientOrderId)
		select item.ClientOrderId).Concat(from item in orderLinkStore.GetInFlightByConid(null)
		where !string.IsNullOrWhiteSpace(item.ClientOrderId)
		select item.ClientOrderId).ToHashSet(StringComparer.Ordinal);
		IReadOnlyList<ProtoOAOrder> orders = await GetOpenOrdersAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		List<ProtoOAOrder> list = orders.ToList();
		HashSet<long> knownOrderIds = list.Select((ProtoOAOrder item) => item.OrderId).ToHashSet();
		// Widens the owned set by client id, covering orders whose native id is known only via a
		// position, a tracked order or the id map.
		if (hashSet2.Count > 0)
		{
			foreach (string clientOrderId in hashSet2)
			{
				if (!positionsByKey.TryGetValue(clientOrderId, out var value))
				{
					continue;
				}
				if (value.NativeOrderId.HasValue && value.NativeOrderId.Value > 0)
				{
					hashSet.Add(value.NativeOrderId.Value);
				}
			}
			foreach (TrackedOrderSnapshot trackedOrder in trackedOrders.Values)
			{
				if (string.IsNullOrWhiteSpace(trackedOrder.ClientOrderId) || !hashSet2.Contains(trackedOrder.ClientOrderId))
				{
					continue;
				}
				hashSet.Add(trackedOrder.OrderId);
			}
			foreach (KeyValuePair<long, string> clientIdByOrderId in clientIdsByOrderId)
			{
				if (!string.IsNullOrWhiteSpace(clientIdByOrderId.Value) && hashSet2.Contains(clientIdByOrderId.Value))
				{
					hashSet.Add(clientIdByOrderId.Key);
				}
			}
		}
		// Orders known locally but absent from the open-order list are fetched one by one, each id
		// once.
		foreach (long num in orderLinkStore.GetInFlightByConid(null).Where(x => x.NativeOrderId > 0).Select(x => x.NativeOrderId!.Value)
			.Concat(from x in trackedOrders.Values
				where x.OrderId > 0
				select x.OrderId)
			.Distinct()
			.Where((long id) => !knownOrderIds.Contains(id))
			.ToArray())
		{
			ProtoOAOrder protoOAOrder = await GetOrderAsync(num, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			// A null fetch is skipped, and Add returning false keeps an order already listed from
			// being added twice.
			if (protoOAOrder != null && knownOrderIds.Add(protoOAOrder.OrderId))
			{
				list.Add(protoOAOrder);
			}
		}
		// Subscriptions and the position read wait until no mutation is unresolved.
		await EnsureNoUnresolvedMutationAsync(cancellationToken, null).ConfigureAwait(continueOnCapturedContext: false);
		// Only owned orders are subscribed; other open orders are still returned in the response.
		foreach (ProtoOAOrder item4 in list.Where((ProtoOAOrder order) => hashSet.Contains(order.OrderId)))
		{
			EnsureSubscription(item4.OrderId);
		}
		IReadOnlyList<ProtoOAPosition> readOnlyList = await GetPositionsAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		ProtoOAReconcileRes result = new ProtoOAReconcileRes();
		result.Order.AddRange(list);
		result.Position.AddRange(readOnlyList);
		return result;
	}
}
