/*
 * Rebuilds per-deal execution events for a broker order and validates a contract lookup by conid.
 * GetOrderExecutionsAsync reads the last six days of deals, keeps and orders the ones for the
 * order, checks their volume against the order, then emits one cumulative event per deal,
 * attaching the newest matching position to the final event and refreshing positionCache from
 * orderCache. GetConidTextAsync requires exactly one returned item whose conid matches, and
 * returns its symbol only if it is one of two accepted values and its currency matches the
 * snapshot's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using Trading;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Broker API facade implemented on Interactive Brokers Client Portal HTTP methods.
/// </summary>
public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<global::OpenAPI.Net.ProtoOAExecutionEvent, global::OpenAPI.Net.ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<global::OpenAPI.Net.ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
	private async Task<IReadOnlyList<ProtoOAExecutionEvent>> GetOrderExecutionsAsync(ProtoOAOrder order, CancellationToken cancellationToken)
	{
		var context = new OrderDealMatcher();
		context.Order = order;
		// An accepted order with no executed volume, whether tracked locally or on the order
		// itself, has nothing to report, so the method returns null.
		if (order.OrderStatus == ProtoOAOrderStatus.OrderStatusAccepted && GetExecutedVolume(order.OrderId) == 0L && order.ExecutedVolume == 0L)
		{
			return null;
		}

		bool isTerminal = order.OrderStatus is ProtoOAOrderStatus.OrderStatusFilled
			or ProtoOAOrderStatus.OrderStatusRejected
			or ProtoOAOrderStatus.OrderStatusExpired
			or ProtoOAOrderStatus.OrderStatusCancelled;

		DateTimeOffset now = DateTimeOffset.UtcNow;
		// Only deals from the six days ending now are seen.
		IReadOnlyList<ProtoOADeal> dealResult = await GetDealsAsync(now.AddDays(-6d).ToUnixTimeMilliseconds(), now.ToUnixTimeMilliseconds(), cancellationToken, order.OrderId);
		// Deals are sorted by timestamp and then by deal id, so the running executed volume below
		// builds up in a fixed order.
		List<ProtoOADeal> deals = dealResult
			.Where(context.IsDealForOrder)
			.OrderBy(DelegateCache.Instance.GetDealTimestamp)
			.ThenBy(DelegateCache.Instance.GetDealIdValue)
			.ToList();

		long dealVolume = deals.Sum(DelegateCache.Instance.GetDealVolume);
		// Deals summing to more than the requested volume are treated as inconsistent data, and
		// the method throws.
		if (dealVolume > order.TradeData.Volume)
		{
			throw new InvalidDataException($"{Resources.Messages.Or()}{order.OrderId}{Resources.Messages.OS()}");
		}

		// For a filled order the deals must cover the full requested volume; for any other status
		// they must match the order's reported executed volume.
		long expectedVolume = order.OrderStatus == ProtoOAOrderStatus.OrderStatusFilled
			? order.TradeData.Volume
			: order.ExecutedVolume;
		// A terminal order whose deals do not yet add up yields null. For example, a filled order
		// of 100 with deals totalling 60 returns null.
		if (isTerminal && dealVolume != expectedVolume)
		{
			return null;
		}

		// A terminal order with no deals reaches this point only when its expected volume is zero,
		// and it is reported as one OrderAccepted event.
		if (deals.Count == 0)
		{
			return isTerminal
				? new ProtoOAExecutionEvent[] { BuildExecutionEvent(order, ProtoOAExecutionType.OrderAccepted) }
				: null;
		}

		IReadOnlyList<ProtoOAPosition> positions = await GetPositionsAsync(cancellationToken);
		ProtoOAPosition position = positions
			.Where(context.IsPositionForSymbol)
			.OrderByDescending(DelegateCache.Instance.GetPositionUpdateTime)
			.FirstOrDefault();

		// The position keeps its side and volume, but its symbol, label and comment are taken from
		// the cached request.
		if (position?.TradeData != null && orderCache.TryGetValue(order.OrderId, out CachedOrderRequest request))
		{
			position.TradeData = BuildTradeData(request.SymbolId, position.TradeData.TradeSide, position.TradeData.Volume, request.Label, request.Comment);
			positionCache[position.PositionId] = new EntryOrderRequest(request.SymbolId, position.TradeData.TradeSide, position.TradeData.Volume, request.Label, request.Comment, (decimal)position.Price, null, null);
		}

		var events = new List<ProtoOAExecutionEvent>();
		long executedVolume = 0L;
		for (int i = 0; i < deals.Count; i++)
		{
			// The checked addition throws if the running total overflows.
			executedVolume = checked(executedVolume + deals[i].FilledVolume);
			bool isLast = i == deals.Count - 1;
			// With deals of 30 and 70 on a filled order of 100, the first event is a partial fill
			// at 30 with Accepted status. The second is OrderFilled at 100 with Filled status and
			// carries the position.
			var eventOrder = new ProtoOAOrder(order)
			{
				OrderStatus = isLast && isTerminal ? order.OrderStatus : ProtoOAOrderStatus.OrderStatusAccepted,
				ExecutedVolume = executedVolume
			};
			if (position != null)
			{
				eventOrder.PositionId = position.PositionId;
			}

			events.Add(new ProtoOAExecutionEvent
			{
				ExecutionType = isLast && order.OrderStatus == ProtoOAOrderStatus.OrderStatusFilled
					? ProtoOAExecutionType.OrderFilled
					: ProtoOAExecutionType.OrderPartialFill,
				Order = eventOrder,
				Deal = deals[i],
				Position = isLast ? position : null
			});
		}

		return events;
	}

	private async Task<string> GetConidTextAsync(PositionSnapshot contract, long conid, CancellationToken cancellationToken)
	{
		using JsonDocument document = await SendDocumentRequestAsync(HttpMethod.Get, $"{Resources.Messages.Os()}{conid}", null, cancellationToken).ConfigureAwait(false);
		// A root that is not an object falls through to the generic exception at the end.
		if (document.RootElement.ValueKind == JsonValueKind.Object)
		{
			if (!document.RootElement.TryGetProperty(Resources.Messages.OT(), out JsonElement items))
			{
				throw new InteractiveBrokersApiException(Resources.Messages.Ou(), null, null);
			}

			// Zero items, several items or a non-array also fall through and throw.
			if (items.ValueKind == JsonValueKind.Array && items.GetArrayLength() == 1)
			{
				JsonHolder holder = default;
				holder.Payload = items[0];
				long? itemConid = GetNullableLongProperty(holder.Payload, new string[] { Resources.Messages.DG(), Resources.Messages.Oq() });
				if (itemConid != conid)
				{
					throw new InteractiveBrokersApiException(Resources.Messages.OU(), null, null);
				}

				string symbol = ReadUniqueString(new string[] { Resources.Messages.DR(), Resources.Messages.Dq(), Resources.Messages.Db() }, holder.Payload);
				bool isKnownSymbol = symbol == Resources.Messages.Df() || symbol == Resources.Messages.eL();
				if (isKnownSymbol && ReadUniqueString(new string[] { Resources.Messages.DD() }, holder.Payload) == contract.Currency?.ToUpperInvariant())
				{
					return symbol;
				}
			}
		}

		throw new InteractiveBrokersApiException(Resources.Messages.Ot(), null, null);
	}
}
