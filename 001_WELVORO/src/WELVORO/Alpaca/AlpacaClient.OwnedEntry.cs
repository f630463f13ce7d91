/*
 * Reduces a position tied to a set of owned entry orders and submits the result.
 * RunOwnedEntryAsync checks its inputs, then, while holding the owner's stream gate, loads the
 * position and its orders and resolves the side. It builds protection orders, works out the
 * remaining volume per entry and one overall reduce volume, and passes everything to
 * owner.SubmitOrderAsync. EntryOrderFilter decides which protection orders refer to the requested
 * entry ids.
 */
using System.Linq;
using WELVORO.Core.LiveBroker;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerAccountValuesSource,
		ILiveBrokerEquityHistorySource,
		IDisposable,
		ILiveBrokerMinuteBarStream,
		ILiveBrokerMarketDataContinuitySource,
		ILiveBrokerLatestQuoteSource,
		ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerCapabilityGate,
		ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource,
		ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
		ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
		ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
	private sealed partial class AmendSubmission
	{
		/// <summary>
		/// Throws before taking the gate when UseCrypto is set or orderIds is null or empty.
		/// Otherwise it returns either a position error event or whatever SubmitOrderAsync
		/// produces.
		/// </summary>
		internal async Task<ProtoOAExecutionEvent> RunOwnedEntryAsync(Action callback)
		{
			long positionId = OrderId;
			if (owner.UseCrypto)
			{
				throw new NotSupportedException(Resources.Messages.ok());
			}
			if (orderIds == null || orderIds.Count == 0)
			{
				throw new ArgumentException(Resources.Messages.oL(), Resources.Messages.ol());
			}
			// quantity is null when reduceOnly is set or limitPrice is absent; otherwise it is
			// limitPrice validated as a decimal. price follows the same pattern with flag and
			// stopPrice.
			decimal? quantity = reduceOnly || !limitPrice.HasValue
					? null
					: owner.ToValidatedDecimal(limitPrice.Value, Resources.Messages.El());
			decimal? price = flag || !stopPrice.HasValue
					? null
					: owner.ToValidatedDecimal(stopPrice.Value, Resources.Messages.EM());
			SymbolEntry symbol = owner.GetPositionSymbol(positionId);
			string clientOrderId = symbol.Symbol.Ticker;
			// The gate covers every read and the submission. The finally block releases it, so an
			// exception or an early return never leaves it held.
			await owner.streamGate.WaitAsync(cancellation).ConfigureAwait(false);
			try
			{
				var probe = new EntryOrderFilter();
				owner.orderIndex.Load();
				Position order2 = await owner.FetchOrderAsync(positionId, cancellation)
						.ConfigureAwait(false);
				ProtectionMode request = owner.GetStateSnapshot();
				IReadOnlyList<OrderSnapshot> orders =
						await owner.QueryDealsAsync(cancellation, request).ConfigureAwait(false);
				owner.CancelOrders(orders);
				ProtoOATradeSide side = owner.ResolveExitSide(orderIds, clientOrderId, orders, order2);
				// exitSide is the opposite of side, so Sell gives Buy. BuildProtectionOrders
				// receives this opposite side.
				ProtoOATradeSide exitSide = side == ProtoOATradeSide.Sell
						? ProtoOATradeSide.Buy
						: ProtoOATradeSide.Sell;
				ValidateProtectionLevels(side, new ProtectionLevels(quantity, price));
				BrokerOrder[] protectionOrders =
						owner.BuildProtectionOrders(clientOrderId, orders, exitSide);
				// Ids kept by IsPositiveIdD have duplicates removed and are sorted ascending, so
				// {7, 3, 7} becomes [3, 7]. Index 0 is therefore the smallest id.
				long[] positiveIds = orderIds.Where(DelegateCache.Instance.IsPositiveIdD)
						.Distinct()
						.Order()
						.ToArray();
				probe.OrderIds = positiveIds.ToHashSet();
				bool hasMatchingProtection = protectionOrders.Any(probe.MatchesEntryOrder);
				bool hasPosition = order2 != null && order2.Quantity > 0m;
				// When there is neither an open quantity nor matching protection, an error event
				// is returned instead of an exception.
				if (!hasPosition && !hasMatchingProtection)
				{
					return owner.CreatePositionErrorEvent(positionId, Resources.Messages.ju());
				}
				Dictionary<long, decimal> ownedVolumes =
						(entries ?? Array.Empty<LiveBrokerOwnedEntry>())
						.Where(DelegateCache.Instance.HasOwnedOrderIdPositive)
						.GroupBy(DelegateCache.Instance.GetOwnedOrderId)
						.ToDictionary(DelegateCache.Instance.BuildDepthLevel,
							DelegateCache.Instance.AggregateOrders);
				Dictionary<long, OrderSnapshot> symbolOrders = owner.CollectSymbolOrders(clientOrderId);
				// Queried orders, including their legs, overwrite entries from CollectSymbolOrders
				// under the same hashed id, so the fresh query takes precedence.
				foreach (OrderSnapshot order in EnumerateWithLegs(orders))
				{
					symbolOrders[owner.HashOrderId(order.AlpacaOrderId)] = order;
				}
				var entriesToReduce = new List<RemainingEntry>();
				foreach (long entryOrderId in positiveIds)
				{
					var lookup = new OrderLookup();
					lookup.TargetEntryOrderId = entryOrderId;
					decimal remaining = owner.ComputeRemainingVolume(lookup.TargetEntryOrderId,
						clientOrderId, side, ownedVolumes, orders, protectionOrders);
					// An entry is skipped when nothing remains for it and every protection order
					// satisfies IsOtherEntryOrder.
					if (remaining <= 0m && protectionOrders.All(lookup.IsOtherEntryOrder))
					{
						continue;
					}
					long createdTicks;
					// Creation time is taken from orderIndex first, then from the submitted order,
					// and falls back to 0.
					if (owner.orderIndex.TryGetEntry(lookup.TargetEntryOrderId, out BracketOrder bracket))
					{
						createdTicks = bracket.CreatedTicks;
					}
					else if (symbolOrders.TryGetValue(lookup.TargetEntryOrderId,
						out OrderSnapshot submitted))
					{
						createdTicks = submitted.SubmittedAtUtc.Ticks;
					}
					else
					{
						createdTicks = 0L;
					}
					entriesToReduce.Add(new RemainingEntry(lookup.TargetEntryOrderId, remaining,
						createdTicks));
				}
				bool sameSide = hasPosition && order2.IsShort == (side == ProtoOATradeSide.Sell);
				// target is null when symbolId is absent and 0 when symbolId is not positive.
				// Otherwise it is the nano-unit value converted by FromNanoUnits.
				decimal? target = symbolId.HasValue
						? (symbolId.Value > 0L ? FromNanoUnits(symbolId.Value) : 0m)
						: null;
				// If every entry was skipped, the first id is still reduced. It uses target, or
				// else the position quantity on the same side, and the amount is capped by the
				// position quantity when sameSide.
				if (entriesToReduce.Count == 0 && positiveIds.Length > 0)
				{
					decimal fallback = target ?? (sameSide ? order2.Quantity : 0m);
					long firstId = positiveIds[0];
					long firstTicks;
					if (owner.orderIndex.TryGetEntry(firstId, out BracketOrder firstBracket))
					{
						firstTicks = firstBracket.CreatedTicks;
					}
					else if (symbolOrders.TryGetValue(firstId, out OrderSnapshot firstSubmitted))
					{
						firstTicks = firstSubmitted.SubmittedAtUtc.Ticks;
					}
					else
					{
						firstTicks = 0L;
					}
					entriesToReduce.Add(new RemainingEntry(firstId,
						sameSide ? Math.Min(fallback, order2.Quantity) : fallback, firstTicks));
				}
				decimal reduceVolume;
				// On the same side the volume never exceeds the open quantity: a target of 5
				// against a quantity of 3 gives 3.
				if (sameSide)
				{
					reduceVolume = target.HasValue
							? Math.Min(target.Value, order2.Quantity)
							: Math.Min(entriesToReduce.Sum(DelegateCache.Instance.GetRemainingOfReduction),
								order2.Quantity);
				}
				else
				{
					reduceVolume = target ??
							entriesToReduce.Sum(DelegateCache.Instance.GetRemainingOfReductionAlternate);
				}
				// Off the same side a new Position is built with a non-negative reduceVolume. Its
				// quantity is 0 when no position exists.
				Position targetPosition = sameSide
						? order2
						: new Position(clientOrderId, hasPosition ? Math.Max(0m, reduceVolume) : 0m,
							order2?.AverageEntryPrice ?? 0m, side == ProtoOATradeSide.Sell,
							hasPosition ? null : 0m);
				return await owner.SubmitOrderAsync(targetPosition, positionId, entriesToReduce,
					protectionOrders, quantity, price, reduceOnly, flag, reduceVolume, callback,
					request, cancellation, hasPosition).ConfigureAwait(false);
			}
			finally
			{
				owner.streamGate.Release();
			}
		}
	}

	/// <summary>
	/// Holds the requested entry ids for use as a LINQ predicate over protection orders.
	/// </summary>
	private sealed class EntryOrderFilter
	{
		public HashSet<long> OrderIds;

		internal bool MatchesEntryOrder(BrokerOrder order)
		{
			long? entryOrderId = order.EntryOrderId;
			// Orders without an EntryOrderId never match. OrderIds must be assigned before any
			// order that has an entry id is tested.
			if (!entryOrderId.HasValue)
			{
				return false;
			}
			return OrderIds.Contains(order.EntryOrderId.Value);
		}
	}
}
