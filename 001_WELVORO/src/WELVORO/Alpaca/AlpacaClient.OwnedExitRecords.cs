/*
 * Part of AlpacaClient. It decides whether an order in a given raw status still counts as
 * unfilled, maps order snapshots to BrokerOrder values, and builds one EntryFillState per owned
 * entry in an exit plan. BuildOwnedExitRecords combines orders gathered for the symbol, the
 * supplied snapshots with their legs, and the orderIndex's protection and close records. From
 * these it works out each entry's source, protected and closed quantities. Order ids are matched
 * through HashOrderId, so both snapshot and index lookups use the same long key.
 */
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using Orders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient
    : ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
      ILiveBrokerAccountValuesSource,
      ILiveBrokerEquityHistorySource,
      IDisposable,
      ILiveBrokerMinuteBarStream,
      ILiveBrokerMarketDataContinuitySource,
      ILiveBrokerLatestQuoteSource,
      ILiveBrokerCapabilityGate,
      ILiveBrokerPositionProtectionCapabilities,
      ILiveBrokerNativeProtectionExecutionSource,
      ILiveBrokerProtectionOrderSource,
      ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
      ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
      ILiveBrokerOwnedExitOrderProbe,
      ILiveBrokerProtectionResizePolicy
{
	/// <summary>
	/// Returns true only for orders whose raw status matches Resources.Messages.Cz(), whose class
	/// is not CR, and which are not children of a protective order. For these, it judges from the
	/// parent or entry chain whether the order is still unfilled.
	/// </summary>
	private bool IsOrderFinished(OrderSnapshot order, IReadOnlyList<OrderSnapshot> orders)
	{
		if (!string.Equals(order.RawStatus, Resources.Messages.Cz(), StringComparison.OrdinalIgnoreCase))
			return false;
		string orderClass = order.OrderClass?.Trim().ToLowerInvariant();
		if (string.Equals(orderClass, Resources.Messages.CR(), StringComparison.OrdinalIgnoreCase))
			return false;
		if (!string.IsNullOrWhiteSpace(order.ParentAlpacaOrderId))
		{
			string cursor = order.ParentAlpacaOrderId;
			var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			OrderSnapshot parent = null;
			int steps = 0;
			// Follows the parent's replace chain from one version to the next. The loop stops
			// after 8 hops, on a repeated id (a cycle), at a version with no replacement, or at a
			// version that already has fills. For example, with unfilled P replaced by Q and Q not
			// replaced, parent ends as Q.
			while (steps < 8 && !string.IsNullOrWhiteSpace(cursor) && visited.Add(cursor))
			{
				long parentId = HashOrderId(cursor);
				if (orderIndex.TryGetOrder(parentId, out OrderRecord parentRecord) && parentRecord.IsProtectiveOrder)
					return false;
				// The supplied list wins over trackedOrders, and trackedOrders is read only under
				// syncRoot.
				parent = orders.FirstOrDefault(candidate => string.Equals(candidate.AlpacaOrderId, cursor, StringComparison.OrdinalIgnoreCase));
				if (parent == null)
				{
					lock (syncRoot)
					{
						if (trackedOrders.TryGetValue(parentId, out TrackedOrder tracked))
							parent = tracked.Snapshot;
					}
				}
				string replacement = parent?.ReplacedByAlpacaOrderId;
				if (string.IsNullOrWhiteSpace(replacement))
					replacement = orderIndex.TryGetOrder(parentId, out OrderRecord indexed) ? indexed.ReplacedByAlpacaOrderId : null;
				if (string.IsNullOrWhiteSpace(replacement))
					break;
				if (parent != null && parent.FilledQuantity > decimal.Zero)
					break;
				cursor = replacement;
				++steps;
			}
			// With a usable parent, the answer comes from the parent alone. A parent that passes
			// the one-argument IsOrderFinished check must have no fill at all. Any other parent
			// need only be short of its full quantity.
			if (parent != null && !string.Equals(parent.OrderClass?.Trim(), Resources.Messages.CR(), StringComparison.OrdinalIgnoreCase))
				return IsOrderFinished(parent)
					? parent.FilledQuantity <= decimal.Zero
					: parent.FilledQuantity < parent.Quantity;
		}
		// orderClass is already trimmed and lower-cased here, so it is compared exactly with CQ
		// and Cq.
		if (orderClass != Resources.Messages.CQ() && orderClass != Resources.Messages.Cq())
			return false;
		if (!orderIndex.TryGetEntryOrderId(HashOrderId(order.AlpacaOrderId), out long entryOrderId))
			return false;
		if (!orderIndex.TryGetOrder(entryOrderId, out OrderRecord record))
			return false;
		// Walks the entry's replacement records while the current record has no fill. The seen set
		// stops a cycle. The final record's fill then decides the result.
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		while (record.FilledQuantity <= decimal.Zero
			&& !string.IsNullOrWhiteSpace(record.ReplacedByAlpacaOrderId)
			&& seen.Add(record.ReplacedByAlpacaOrderId)
			&& orderIndex.TryGetOrderByAlpacaId(record.ReplacedByAlpacaOrderId, out OrderRecord replacementRecord))
		{
			record = replacementRecord;
		}
		return record.FilledQuantity <= decimal.Zero;
	}

	/// <summary>
	/// isRestingType falls back to the Limit or Stop enum only when there is no raw type string.
	/// isOpen treats a missing status as open, and it accepts status cD only for preserved
	/// unobserved snapshots.
	/// </summary>
	private static BrokerOrder BuildOrderSnapshot(OrderSnapshot order, long orderId, string groupKey, long? parentOrderId, bool isManaged, bool isSuperseded)
	{
		string orderType = order.RawOrderType?.Trim().ToLowerInvariant();
		bool isStopType =
			order.OrderType == ProtoOAOrderType.Stop ||
			order.OrderType == ProtoOAOrderType.StopLimit ||
			string.Equals(orderType, Resources.Messages.bW(), StringComparison.OrdinalIgnoreCase);
		bool isRestingType;
		if (string.IsNullOrWhiteSpace(orderType))
			isRestingType =
				order.OrderType == ProtoOAOrderType.Limit ||
				order.OrderType == ProtoOAOrderType.Stop;
		else
			isRestingType =
				orderType == Resources.Messages.cb() ||
				orderType == Resources.Messages.cC();
		string status = order.RawStatus?.Trim().ToLowerInvariant();
		bool isOpen =
			string.IsNullOrEmpty(status) ||
			status == Resources.Messages.cc() ||
			status == Resources.Messages.Cz() ||
			status == Resources.Messages.bm() ||
			(status == Resources.Messages.cD() && order.IsPreservedUnobservedSnapshot);
		return new BrokerOrder(
			orderId,
			order.AlpacaOrderId,
			groupKey,
			parentOrderId,
			order.Side == ProtoOATradeSide.Buy,
			order.Quantity,
			order.FilledQuantity,
			order.StopPrice,
			order.LimitPrice,
			isStopType,
			isRestingType,
			isManaged,
			HasFraction(order.Quantity),
			isSuperseded,
			isOpen);
	}

	/// <summary>
	/// Produces one record for each distinct positive entry OrderId in the plan. The first
	/// occurrence of a duplicate id wins.
	/// </summary>
	private EntryFillState[] BuildOwnedExitRecords(LiveBrokerOwnedExitPlan<ProtoOATradeSide> plan, string symbol, ProtoOATradeSide side, IReadOnlyList<OrderSnapshot> orders, IReadOnlyList<BrokerOrder> brokerOrders)
	{
		// Supplied orders and their legs overwrite the symbol-wide collection under the same
		// hashed id.
		Dictionary<long, OrderSnapshot> ordersById = CollectSymbolOrders(symbol);
		foreach (OrderSnapshot order in EnumerateWithLegs(orders))
			ordersById[HashOrderId(order.AlpacaOrderId)] = order;
		var records = new List<EntryFillState>(plan.Entries.Count);
		foreach (LiveBrokerOwnedEntry entry in plan.Entries.Where(x => x.OrderId > 0L).DistinctBy(x => x.OrderId))
		{
			decimal sourceQuantity;
			// The plan's FilledVolume is in nano units and takes precedence. The snapshot fill is
			// used only when that volume is zero or negative.
			if (entry.FilledVolume > 0L)
				sourceQuantity = FromNanoUnits(entry.FilledVolume);
			else if (ordersById.TryGetValue(entry.OrderId, out OrderSnapshot sourceOrder))
				sourceQuantity = sourceOrder.FilledQuantity;
			else
				sourceQuantity = decimal.Zero;

			// countedIds is shared by both loops. A child BrokerOrder already counted through the
			// index adds nothing a second time.
			decimal protectedQuantity = decimal.Zero;
			long[] protectionOrderIds = orderIndex.GetProtectionOrderIds(entry.OrderId);
			var countedIds = new HashSet<long>();
			for (int i = 0; i < protectionOrderIds.Length; ++i)
			{
				long protectionOrderId = protectionOrderIds[i];
				if (countedIds.Add(protectionOrderId))
					protectedQuantity += GetFilledQuantity(protectionOrderId, ordersById);
			}
			foreach (BrokerOrder child in brokerOrders.Where(x => x.EntryOrderId == entry.OrderId))
			{
				if (countedIds.Add(child.OrderId))
					protectedQuantity += child.FilledQuantity;
			}

			decimal closedQuantity = decimal.Zero;
			CloseAllocation[] closeAllocations = orderIndex.GetCloseAllocations(entry.OrderId);
			for (int i = 0; i < closeAllocations.Length; ++i)
			{
				CloseAllocation allocation = closeAllocations[i];
				decimal closeFilled = GetFilledQuantity(allocation.CloseOrderId, ordersById);
				bool closeTerminal = IsOrderTerminal(allocation.CloseOrderId, ordersById);
				// An allocation whose close order is terminal counts only what filled, capped at
				// the allocated volume. A non-terminal one counts the full allocated volume. For
				// example, with volume 5 and 3 filled, the result is 3 if terminal and 5 if not.
				closedQuantity += closeTerminal
					? Math.Min(allocation.Volume, closeFilled)
					: Math.Max(Math.Min(allocation.Volume, closeFilled), allocation.Volume);
			}

			// With no known fill, the source falls back to the largest child order quantity. If
			// there is none, it uses the plan's CloseVolume.
			if (sourceQuantity <= decimal.Zero)
			{
				decimal childQuantity = brokerOrders
					.Where(x => x.EntryOrderId == entry.OrderId)
					.Select(x => x.Quantity)
					.DefaultIfEmpty(decimal.Zero)
					.Max();
				sourceQuantity = childQuantity > decimal.Zero
					? childQuantity
					: FromNanoUnits(plan.CloseVolume);
			}

			// The bracket's creation time is preferred, then the entry snapshot's submit time.
			// When neither exists, the value is 0.
			long createdTicks;
			if (orderIndex.TryGetEntry(entry.OrderId, out BracketOrder bracket))
				createdTicks = bracket.CreatedTicks;
			else if (ordersById.TryGetValue(entry.OrderId, out OrderSnapshot entryOrder))
				createdTicks = entryOrder.SubmittedAtUtc.Ticks;
			else
				createdTicks = 0L;

			records.Add(new EntryFillState(entry.OrderId, sourceQuantity, protectedQuantity, closedQuantity, createdTicks));
		}
		return records.ToArray();
	}
}
